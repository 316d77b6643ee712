using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;

namespace LanreNor
{
    // A read/seek Stream over either a COM IStream (as SharedWin32.SHCreateStreamOnFile gives) or an
    // ordinary .NET stream, so that the backup code reads both the same way.
    public class ComStreamWrapper : Stream
    {
        private IStream _comStream;
        private Stream _stream;

        public ComStreamWrapper(IStream comStream)
        {
            if (comStream == null)
                throw new ArgumentNullException("comStream");
            _comStream = comStream;
        }

        public ComStreamWrapper(Stream stream)
        {
            if (stream == null)
                throw new ArgumentNullException("stream");
            _stream = stream;
        }

        public override bool CanRead { get { return true; } }
        public override bool CanSeek { get { return true; } }
        public override bool CanWrite { get { return false; } }

        public override long Length
        {
            get
            {
                if (_stream != null)
                    return _stream.Length;
                System.Runtime.InteropServices.ComTypes.STATSTG stat;
                _comStream.Stat(out stat, 1);
                return stat.cbSize;
            }
        }

        public override long Position
        {
            get { return Seek(0, SeekOrigin.Current); }
            set { Seek(value, SeekOrigin.Begin); }
        }

        public override int Read(byte[] buffer, int offset, int count)
        {
            if (_stream != null)
                return _stream.Read(buffer, offset, count);
            byte[] data = offset == 0 ? buffer : new byte[count];
            IntPtr pRead = Marshal.AllocHGlobal(sizeof(int));
            try
            {
                _comStream.Read(data, count, pRead);
                int read = Marshal.ReadInt32(pRead);
                if (offset != 0)
                    Array.Copy(data, 0, buffer, offset, read);
                return read;
            }
            finally
            {
                Marshal.FreeHGlobal(pRead);
            }
        }

        public override long Seek(long offset, SeekOrigin origin)
        {
            if (_stream != null)
                return _stream.Seek(offset, origin);
            IntPtr pPos = Marshal.AllocHGlobal(sizeof(long));
            try
            {
                _comStream.Seek(offset, (int)origin, pPos);
                return Marshal.ReadInt64(pPos);
            }
            finally
            {
                Marshal.FreeHGlobal(pPos);
            }
        }

        public override void Flush()
        {
        }

        public override void SetLength(long value)
        {
            throw new NotSupportedException();
        }

        public override void Write(byte[] buffer, int offset, int count)
        {
            throw new NotSupportedException();
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                if (_stream != null)
                    _stream.Dispose();
                IDisposable d = _comStream as IDisposable;
                if (d != null)
                    d.Dispose();
                else if (_comStream != null && Marshal.IsComObject(_comStream))
                    Marshal.ReleaseComObject(_comStream);
            }
            _stream = null;
            _comStream = null;
            base.Dispose(disposing);
        }
    }
}

namespace LanreNor
{
    // A COM IStream over a .NET stream (what SharedWin32.SHCreateStreamOnFile returns).
    public class FileComStream : IStream, IDisposable
    {
        private Stream _stream;

        public FileComStream(Stream stream)
        {
            _stream = stream;
        }

        public void Read(byte[] pv, int cb, IntPtr pcbRead)
        {
            int total = 0;
            int read;
            while (total < cb && (read = _stream.Read(pv, total, cb - total)) > 0)
                total += read;
            if (pcbRead != IntPtr.Zero)
                Marshal.WriteInt32(pcbRead, total);
        }

        public void Write(byte[] pv, int cb, IntPtr pcbWritten)
        {
            _stream.Write(pv, 0, cb);
            if (pcbWritten != IntPtr.Zero)
                Marshal.WriteInt32(pcbWritten, cb);
        }

        public void Seek(long dlibMove, int dwOrigin, IntPtr plibNewPosition)
        {
            long pos = _stream.Seek(dlibMove, (SeekOrigin)dwOrigin);
            if (plibNewPosition != IntPtr.Zero)
                Marshal.WriteInt64(plibNewPosition, pos);
        }

        public void SetSize(long libNewSize)
        {
            _stream.SetLength(libNewSize);
        }

        public void CopyTo(IStream pstm, long cb, IntPtr pcbRead, IntPtr pcbWritten)
        {
            throw new NotSupportedException();
        }

        public void Commit(int grfCommitFlags)
        {
            _stream.Flush();
        }

        public void Revert()
        {
            throw new NotSupportedException();
        }

        public void LockRegion(long libOffset, long cb, int dwLockType)
        {
            throw new NotSupportedException();
        }

        public void UnlockRegion(long libOffset, long cb, int dwLockType)
        {
            throw new NotSupportedException();
        }

        public void Stat(out System.Runtime.InteropServices.ComTypes.STATSTG pstatstg, int grfStatFlag)
        {
            pstatstg = new System.Runtime.InteropServices.ComTypes.STATSTG();
            pstatstg.type = 2;
            pstatstg.cbSize = _stream.Length;
        }

        public void Clone(out IStream ppstm)
        {
            throw new NotSupportedException();
        }

        public void Dispose()
        {
            if (_stream != null)
                _stream.Dispose();
            _stream = null;
        }
    }
}
