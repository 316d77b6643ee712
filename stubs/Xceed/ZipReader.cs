// Stand-in for Xceed Zip for .NET (commercial): Xceed.Zip.ReaderWriter.ZipReader,
// which reads a zip entry by entry from a stream, over DotNetZip's Ionic.Zip.ZipInputStream.
using System;
using System.IO;
using System.Text;

namespace Xceed.Zip.ReaderWriter
{
    public class ZipReader : IDisposable
    {
        private Ionic.Zip.ZipInputStream _zipStream;
        private string _sPassword;

        /// <summary>
        /// The stream is closed when the reader is disposed.
        /// </summary>
        public ZipReader(Stream stream, string password)
        {
            _sPassword = password;
            _zipStream = new Ionic.Zip.ZipInputStream(stream, false);
            if (!String.IsNullOrEmpty(password))
                _zipStream.Password = password;
        }

        /// <summary>
        /// Stored only: DotNetZip reads entries whatever version they say they need.
        /// </summary>
        public bool UseUnsafeCompressionMethodVersions { get; set; }

        public string EncryptionPassword
        {
            get { return _sPassword; }
        }

        /// <summary>
        /// Stored only: DotNetZip derives the WinZip AES key from the UTF-8 bytes of the password.
        /// </summary>
        public Encoding DefaultPasswordTextEncoding { get; set; }

        /// <summary>
        /// Moves to the next entry; null when there is none.
        /// </summary>
        public ZipItemLocalHeader ReadItemLocalHeader()
        {
            Ionic.Zip.ZipEntry entry = _zipStream.GetNextEntry();
            if (entry == null)
                return null;

            ZipItemLocalHeader header = new ZipItemLocalHeader();
            header.FileName = "\\" + entry.FileName.Replace('/', '\\');
            return header;
        }

        /// <summary>
        /// Reads the current entry's data; 0 at its end.
        /// </summary>
        public int ReadItemData(byte[] buffer, int offset, int count)
        {
            return _zipStream.Read(buffer, offset, count);
        }

        public void Dispose()
        {
            _zipStream.Dispose();
        }
    }
}
