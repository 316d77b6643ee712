// Stands in for the backup ("XSP") server that Timeline.Online.XSPManager and the online handlers talk to.
// The result codes it sends, and the path key the client hashes paths with.
using System;
using System.Text;

namespace XspServer
{
    // Values copied from LanreNor.DalvoniaErrorCodes (Dalvonia/src/LanreNor/DalvoniaErrorCodes.cs),
    // named like its members. The client's enum may be renumbered: keep these equal to it.
    // Each XSPManager method reads its own family of names, so each action answers with that family.
    static class Codes
    {
        public const int Success = 0;                                   // every success name is 0
        public const int ACTIVATION_ERR_WRONG_USER_OR_PASS = 10;
        public const int AuthenticationError = 25;
        public const int AccessDenied = 14;
        public const int DalvoniaError_InternalException = InternalException;
        public const int DalvoniaError_InvalidPassword = InvalidPassword;
        public const int DalvoniaError_InvalidUser = AuthenticationError;
        public const int DalvoniaError_IOError = xspIOException;
        public const int DalvoniaError_MachineDeleted = MachineDeleted;
        public const int Done = Success;
        public const int ERROR_NOTEXIST_MACHINE = 85;
        public const int ERROR_OPERATION_IO = 86;
        public const int ERROR_OPERATION_SERVER = 87;
        public const int ERROR_SERVER = 92;
        public const int ERROR_WRONG_USER_OR_PASSWORD = 108;
        public const int FileNotFound = 118;
        public const int GENERAL_IO_ERROR = 127;
        public const int GeneralError = 137;
        public const int INVALID_MACHINENAME = 141;
        public const int INVALID_USERNAMENOTEXIST = 143;
        public const int INVALID_USERNAMERPASSWORD = 144;
        public const int IOError = 145;
        public const int IO_ERROR = 146;
        public const int InputOutputError = 148;
        public const int InternalException = 149;
        public const int InternalExceptionError = 150;
        public const int InvalidFunctionParameter = 152;
        public const int InvalidPassword = 153;
        public const int MachineDeleted = 164;
        public const int MachineNotFound = 165;
        public const int MisMatchAuthenticationError = 168;
        public const int ObjectInexistant = 175;
        public const int SERVER_ERROR_INTERNAL = 185;
        public const int UnExpectedError = 200;
        public const int XSPS_AUTHENTICATION_FAILED = 216;
        public const int XSPS_CANT_OPEN_FILE = 218;
        public const int XSPS_ERROR_INTERNAL_EXEPTION = 225;
        public const int XSPS_ERROR_MACHINE_DELETED = 227;
        public const int XSPS_ERROR_UNKNOWN_USER = 232;
        public const int xspIOException = 237;
        // The fail reason of a cold restore refused while earlier ones run (RestoreForm.PopulationProgress.cs); the enum has no name for it.
        public const int ColdJobsPending = 2042;
    }

    // The codes one family of actions answers with: unknown user, wrong password, unknown machine,
    // missing file or I/O failure, and internal failure.
    class Family
    {
        public int Ok, NoUser, BadPassword, NoMachine, NotFound, Internal;

        public Family(int ok, int noUser, int badPassword, int noMachine, int notFound, int intern)
        {
            Ok = ok; NoUser = noUser; BadPassword = badPassword; NoMachine = noMachine; NotFound = notFound; Internal = intern;
        }

        // XSPManager.GeneralSoap.cs GeneralSOAPFunction and its callers (ActivationManager reads ACTIVATION_ERR_WRONG_USER_OR_PASS)
        public static readonly Family General = new Family(Codes.Success, Codes.ACTIVATION_ERR_WRONG_USER_OR_PASS, Codes.ACTIVATION_ERR_WRONG_USER_OR_PASS, Codes.MachineNotFound, Codes.ObjectInexistant, Codes.InternalException);
        // XSPManager.cs SendChunkes; the compressed path (XSPManager.OnTheFlyUpload.cs bParseResult) reads the same
        // values under its own names (AuthenticationError, InvalidPassword, MachineDeleted, xspIOException, InternalException)
        public static readonly Family Chunks = new Family(Codes.Success, Codes.DalvoniaError_InvalidUser, Codes.DalvoniaError_InvalidPassword, Codes.DalvoniaError_MachineDeleted, Codes.DalvoniaError_IOError, Codes.DalvoniaError_InternalException);
        // XSPManager.BatchUpload.cs SendFullFilesThread
        public static readonly Family FullFiles = new Family(Codes.Success, Codes.XSPS_ERROR_UNKNOWN_USER, Codes.XSPS_AUTHENTICATION_FAILED, Codes.XSPS_ERROR_MACHINE_DELETED, Codes.XSPS_CANT_OPEN_FILE, Codes.XSPS_ERROR_INTERNAL_EXEPTION);
        // XSPManager.ChunkedDownload.cs GetNormalFilesThread
        public static readonly Family Chunk = new Family(Codes.Success, Codes.INVALID_USERNAMERPASSWORD, Codes.INVALID_USERNAMERPASSWORD, Codes.MachineNotFound, Codes.GENERAL_IO_ERROR, Codes.SERVER_ERROR_INTERNAL);
        // XSPManager.BatchDownload.cs GetSmallFilesThread and DeleteFiles
        public static readonly Family SmallFiles = new Family(Codes.Success, Codes.MisMatchAuthenticationError, Codes.MisMatchAuthenticationError, Codes.MachineNotFound, Codes.InputOutputError, Codes.InternalExceptionError);
        // XSPManager.RemoveRename.cs RemoveFiles and RenameFiles (success is Done)
        public static readonly Family RemoveRename = new Family(Codes.Done, Codes.AuthenticationError, Codes.AuthenticationError, Codes.MachineNotFound, Codes.IOError, Codes.GeneralError);
        // XSPManager.DedupCheck.cs DeDuplicationCheck
        public static readonly Family Dedup = new Family(Codes.Success, Codes.ERROR_WRONG_USER_OR_PASSWORD, Codes.ERROR_WRONG_USER_OR_PASSWORD, Codes.ERROR_NOTEXIST_MACHINE, Codes.ERROR_OPERATION_IO, Codes.ERROR_OPERATION_SERVER);
        // XSPManager.NewFolders.cs newfolder and GetUserListOfFiles
        public static readonly Family Folders = new Family(Codes.Success, Codes.INVALID_USERNAMENOTEXIST, Codes.INVALID_USERNAMERPASSWORD, Codes.INVALID_MACHINENAME, Codes.IO_ERROR, Codes.ERROR_SERVER);
    }

    static class PathKey
    {
        // The server's form of a client path: separators '/', no ':' (C:\Data\a.txt -> C/Data/a.txt),
        // no leading '/' (/home/a.txt -> home/a.txt), the form ListFilesForView and ListFilesForDownload send.
        public static string Norm(string path)
        {
            return (path ?? "").Replace('\\', '/').Replace(":", "").TrimStart('/');
        }

        // The restore lists name paths by the client's hash of Norm(path): 64-bit MurmurHash
        // (MurmurHash64A, seed 0) of the UTF-16 bytes, of the path as it is or lower-cased
        // (HashGenerator / ManagedCPPDLL.MurWrapper).
        public static bool Matches(string normPath, ulong hash)
        {
            return Murmur(normPath) == hash || Murmur(normPath.ToLowerInvariant()) == hash;
        }

        public static ulong Murmur(string s)
        {
            const ulong m = 0xc6a4a7935bd1e995UL;
            const int r = 47;
            byte[] data = Encoding.Unicode.GetBytes(s);
            int length = data.Length;
            ulong h = (ulong)length * m;
            int blocks = length / 8;
            for (int i = 0; i < blocks; i++)
            {
                ulong k = BitConverter.ToUInt64(data, i * 8);
                k *= m;
                k ^= k >> r;
                k *= m;
                h ^= k;
                h *= m;
            }
            int tail = blocks * 8;
            for (int i = (length & 7) - 1; i >= 0; i--)
                h ^= (ulong)data[tail + i] << (8 * i);
            if ((length & 7) != 0)
                h *= m;
            h ^= h >> r;
            h *= m;
            h ^= h >> r;
            return h;
        }
    }
}
