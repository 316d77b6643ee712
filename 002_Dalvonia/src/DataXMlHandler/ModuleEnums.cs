namespace Dalvonia.DataXMlHandler
{
    public enum FilesExtensionsTypes
    {
        OfficeFiles = 1,
        FinancialFiles = 2,
        Photoes = 3,
        Music = 4,
        Videos = 5,
        Misc = 6,
        Custom = 7,
        RAWImage = 8,
        GenerateThumbs = 9,
        NotSet = 10,
    }
}

namespace Dalvonia.HybridBackup
{
    public enum NetworkLocationsAccessErrorCodes
    {
        Success = 0,
        NotValidPath = 1,
        ConnectionAlreadyExist = 2,
        NotValidUsernameOrPassword = 3,
        AccessDenied = 4,
        Unknown = 5,
    }
}

namespace Dalvonia.Scheduler
{
    public enum ItemType
    {
        TypeFile = 0,
        TypeFolder = 1,
    }
}
