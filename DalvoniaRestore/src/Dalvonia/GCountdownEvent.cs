/*
 * A countdown that a restore waits on: it starts at the number of files of a batch (or of the
 * whole restore), each finished file signals it once, and its handle is set when the count
 * reaches zero (at once for a count of zero).
 */
using System.Threading;

namespace Dalvonia
{
    public class GCountdownEvent
    {
        private long _count;
        private readonly ManualResetEvent _handle;

        public GCountdownEvent(long count)
        {
            _count = count > 0 ? count : 0;
            _handle = new ManualResetEvent(_count == 0);
        }

        public void Signal()
        {
            if (Interlocked.Read(ref _count) > 0 && Interlocked.Decrement(ref _count) == 0)
                _handle.Set();
        }

        public long GetRemainCount()
        {
            return Interlocked.Read(ref _count);
        }

        public WaitHandle GetHandle()
        {
            return _handle;
        }
    }
}
