/*
 * Enumerations for three namespaces: extension categories and Data.xml item kinds,
 * network-location access results, and scheduler item kinds.
 */
namespace Dalvonia.DataXMlHandler
{
    /// <summary>
    /// Numbering starts at 1, so default(FilesExtensionsTypes) is 0, which has no name; NotSet is
    /// 10.
    /// </summary>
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

    // The kind of a Data.xml item, as its "type" attribute writes it (0 file, 1 folder).
    public enum ITEM_TYPE : ushort
    {
        FILE = 0,
        DIR = 1,
        NOT_EXISTS = 2,
    }
}

namespace Dalvonia.HybridBackup
{
    public enum NetworkLocationsAccessErrorCodes
    {
        Success = 0,
        /// <summary>
        /// An alias of Success; both are 0 and compare equal.
        /// </summary>
        NOERROR = Success,
        NotValidPath = 1,
        ConnectionAlreadyExist = 2,
        NotValidUsernameOrPassword = 3,
        AccessDenied = 4,
        Unknown = 5,
    }
}

namespace Dalvonia.Scheduler
{
    /// <summary>
    /// A separate type from Dalvonia.BackupManager.ItemType despite the equal values, so converting
    /// between them needs a cast.
    /// </summary>
    public enum ItemType
    {
        TypeFile = 0,
        TypeFolder = 1,
    }
}
