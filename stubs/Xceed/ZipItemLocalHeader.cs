// Stand-in for Xceed Zip for .NET (commercial): Xceed.Zip.ReaderWriter.ZipItemLocalHeader,
// the description of one entry that ZipWriter writes and ZipReader reads.
using Xceed.Compression;

namespace Xceed.Zip.ReaderWriter
{
    public class ZipItemLocalHeader
    {
        public CompressionLevel CompressionLevel { get; set; }

        public CompressionMethod CompressionMethod { get; set; }

        public string FileName { get; set; }

        public EncryptionMethod EncryptionMethod { get; set; }

        public string EncryptionPassword { get; set; }
    }
}
