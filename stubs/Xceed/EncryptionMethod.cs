// Stand-in for Xceed Zip for .NET (commercial): Xceed.Zip.EncryptionMethod.
// Both names give WinZip AES-256 encryption (see ZipWriter).
namespace Xceed.Zip
{
    public enum EncryptionMethod
    {
        WinZipAes = 1,
        AES256 = 2
    }
}
