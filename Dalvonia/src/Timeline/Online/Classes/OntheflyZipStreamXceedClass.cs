using System;
using System.IO;
using System.Text;
using System.Xml;
using ZetaLongPaths;

namespace Timeline.Online.Classes
{
    // Where an interrupted on-the-fly compressed upload stopped (kept on disk to resume it).
    public class CompressedFileInfo
    {
        public string _sFilePath;
        public long _nCompressedStreamPosition;
        public long _nTotalBytesRead;
        public long _nCompressedChunckOffset;
        public string _sFileHash;

        public CompressedFileInfo(string sFilePath, long nCompressedStreamPosition, long nTotalBytesRead, long nCompressedChunckOffset, string sFileHash)
        {
            _sFilePath = sFilePath;
            _nCompressedStreamPosition = nCompressedStreamPosition;
            _nTotalBytesRead = nTotalBytesRead;
            _nCompressedChunckOffset = nCompressedChunckOffset;
            _sFileHash = sFileHash;
        }
    }

    // Compresses a file into memory as it is read, in the zip form the backup cache holds (one
    // Deflated entry named after the file, level 6, WinZip AES-256 with the account's encryption
    // password when the file is encrypted; written with DotNetZip, as stubs/Xceed's ZipWriter
    // writes the cached copies), so that XSPManager.UploadCompressdOntheFlyChunkes can upload the
    // compressed bytes chunk by chunk and drop what it has sent. The output cannot seek back, so
    // the entry's sizes follow its data; it has no Zip64 records, which a streaming zip reader
    // (the restore's) cannot read. The state of an unfinished upload (how many chunks went) is
    // kept beside the cached file, in "<file>.zstate".
    public class OntheflyZipStreamXceedClass
    {
        // The compressed bytes not yet sent; its length follows what is written (SetLength from
        // outside does nothing).
        public class CompressedOutputStream : MemoryStream
        {
            public override void SetLength(long value)
            {
            }

            internal void vReplaceContent(MemoryStream content)
            {
                base.SetLength(0);
                if (content != null)
                {
                    content.Seek(0, SeekOrigin.Begin);
                    content.CopyTo(this);
                }
            }
        }

        // What the zip writer writes to: it passes the bytes on to oCompressedOutputStream and
        // counts them, so that the zip's offsets are those of the whole compressed file although
        // the bytes already sent are dropped; it cannot seek (the entry's sizes follow its data).
        private class ForwardingStream : Stream
        {
            private readonly Stream _target;
            private long _written;

            public ForwardingStream(Stream target)
            {
                _target = target;
            }

            public override bool CanRead { get { return false; } }
            public override bool CanSeek { get { return false; } }
            public override bool CanWrite { get { return true; } }
            public override long Length { get { return _written; } }

            public override long Position
            {
                get { return _written; }
                set { throw new NotSupportedException(); }
            }

            public override void Write(byte[] buffer, int offset, int count)
            {
                _target.Write(buffer, offset, count);
                _written += count;
            }

            public override void Flush()
            {
                _target.Flush();
            }

            public override int Read(byte[] buffer, int offset, int count)
            {
                throw new NotSupportedException();
            }

            public override long Seek(long offset, SeekOrigin origin)
            {
                throw new NotSupportedException();
            }

            public override void SetLength(long value)
            {
                throw new NotSupportedException();
            }
        }

        public CompressedOutputStream oCompressedOutputStream;
        private Ionic.Zip.ZipOutputStream _writer;

        public OntheflyZipStreamXceedClass(bool bEncrypted, string sFileName)
        {
            oCompressedOutputStream = new CompressedOutputStream();
            _writer = new Ionic.Zip.ZipOutputStream(new ForwardingStream(oCompressedOutputStream), true);
            _writer.EnableZip64 = Ionic.Zip.Zip64Option.Never;
            _writer.CompressionMethod = Ionic.Zip.CompressionMethod.Deflate;
            _writer.CompressionLevel = Ionic.Zlib.CompressionLevel.Level6;
            string sPassword = bEncrypted ? Dalvonia.Settings.GetInstance()._OnlineSettings.EncryptionPassword : null;
            if (!string.IsNullOrEmpty(sPassword))
            {
                _writer.Password = sPassword;
                _writer.Encryption = Ionic.Zip.EncryptionAlgorithm.WinZipAes256;
            }
            _writer.PutNextEntry(string.IsNullOrEmpty(sFileName) ? "file" : sFileName);
        }

        private static string sStatePath(string sFilePath)
        {
            return sFilePath + ".zstate";
        }

        // Loads the state of an earlier, unfinished upload of this file; false when there is none.
        public bool oReadRemaingFromDisk(string sFilePath, out CompressedFileInfo compressedFileInfo)
        {
            compressedFileInfo = new CompressedFileInfo(sFilePath, 0, 0, 0, string.Empty);
            try
            {
                if (!ZlpIOHelper.FileExists(sStatePath(sFilePath)))
                    return false;
                XmlDocument doc = new XmlDocument();
                doc.Load(sStatePath(sFilePath));
                XmlNode node = doc.SelectSingleNode("CompressedFileInfo");
                compressedFileInfo = new CompressedFileInfo(sFilePath,
                    Convert.ToInt64(node.SelectSingleNode("CompressedStreamPosition").InnerText),
                    Convert.ToInt64(node.SelectSingleNode("TotalBytesRead").InnerText),
                    Convert.ToInt64(node.SelectSingleNode("CompressedChunckOffset").InnerText),
                    node.SelectSingleNode("FileHash").InnerText);
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        public void vCompress(byte[] baBuffer, int nCount)
        {
            _writer.Write(baBuffer, 0, nCount);
        }

        // Ends the entry and the zip: its closing records go to the output after its current bytes.
        public void vCloseCompressedStream()
        {
            if (_writer != null)
                _writer.Dispose();
        }

        public void vClear()
        {
            _writer = null;
            if (oCompressedOutputStream != null)
                oCompressedOutputStream.Dispose();
        }

        // Keeps only oRemainingStream (the compressed bytes after the chunk just sent) in the
        // output, and, for a chunk that was sent, records how far the upload got.
        public void vResetZipMemoryStream(int nPosition, MemoryStream oRemainingStream, CompressedFileInfo compressedFileInfo, bool bSaveState)
        {
            oCompressedOutputStream.vReplaceContent(oRemainingStream);
            if (bSaveState && compressedFileInfo != null && !string.IsNullOrEmpty(compressedFileInfo._sFilePath))
            {
                try
                {
                    XmlDocument doc = new XmlDocument();
                    XmlElement root = doc.CreateElement("CompressedFileInfo");
                    doc.AppendChild(root);
                    vAddNode(doc, root, "CompressedStreamPosition", compressedFileInfo._nCompressedStreamPosition.ToString());
                    vAddNode(doc, root, "TotalBytesRead", compressedFileInfo._nTotalBytesRead.ToString());
                    vAddNode(doc, root, "CompressedChunckOffset", compressedFileInfo._nCompressedChunckOffset.ToString());
                    vAddNode(doc, root, "FileHash", compressedFileInfo._sFileHash ?? string.Empty);
                    doc.Save(sStatePath(compressedFileInfo._sFilePath));
                }
                catch (Exception)
                {
                }
            }
        }

        private static void vAddNode(XmlDocument doc, XmlElement parent, string name, string value)
        {
            XmlElement e = doc.CreateElement(name);
            e.InnerText = value;
            parent.AppendChild(e);
        }

        public void vDeleteStateFilesOnComplete(string sFilePath)
        {
            try
            {
                ZlpIOHelper.DeleteFile(sStatePath(sFilePath));
            }
            catch (Exception)
            {
            }
        }
    }
}
