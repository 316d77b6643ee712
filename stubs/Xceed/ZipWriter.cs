// Stand-in for Xceed Zip for .NET (commercial): Xceed.Zip.ReaderWriter.ZipWriter,
// which writes a zip entry by entry to a stream, over DotNetZip's Ionic.Zip.ZipOutputStream.
using System;
using System.IO;
using System.Text;

namespace Xceed.Zip.ReaderWriter
{
    public class ZipWriter : IDisposable
    {
        private Ionic.Zip.ZipOutputStream _zipStream;
        private bool _bClosed;

        public ZipWriter(Stream stream)
            : this(stream, false)
        {
        }

        /// <summary>
        /// With leaveOpen true the stream stays open after CloseZipFile.
        /// </summary>
        public ZipWriter(Stream stream, bool leaveOpen)
        {
            _zipStream = new Ionic.Zip.ZipOutputStream(stream, leaveOpen);
            _zipStream.EnableZip64 = Ionic.Zip.Zip64Option.AsNecessary;
        }

        /// <summary>
        /// Stored only: DotNetZip derives the WinZip AES key from the UTF-8 bytes of the password.
        /// </summary>
        public Encoding DefaultPasswordTextEncoding { get; set; }

        public void WriteItemLocalHeader(ZipItemLocalHeader header)
        {
            _zipStream.CompressionMethod = (Ionic.Zip.CompressionMethod)(int)header.CompressionMethod;
            _zipStream.CompressionLevel = (Ionic.Zlib.CompressionLevel)(int)header.CompressionLevel;

            if ((header.EncryptionMethod == EncryptionMethod.WinZipAes || header.EncryptionMethod == EncryptionMethod.AES256)
                && !String.IsNullOrEmpty(header.EncryptionPassword))
            {
                _zipStream.Password = header.EncryptionPassword;
                _zipStream.Encryption = Ionic.Zip.EncryptionAlgorithm.WinZipAes256;
            }
            else
            {
                _zipStream.Password = null;
            }

            // "\name" is an entry at the root of the archive.
            _zipStream.PutNextEntry(header.FileName.Replace('\\', '/').TrimStart('/'));
        }

        public void WriteItemData(byte[] buffer, int offset, int count)
        {
            _zipStream.Write(buffer, offset, count);
        }

        /// <summary>
        /// Ends the last entry and writes the archive's central directory.
        /// </summary>
        public void CloseZipFile()
        {
            if (_bClosed)
                return;
            _bClosed = true;
            _zipStream.Dispose();
        }

        public void Dispose()
        {
            CloseZipFile();
        }
    }
}
