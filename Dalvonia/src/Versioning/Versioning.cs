/*
 * An interval pairs a count with its unit; a default BackupInterval is 0 Hours.
 */
namespace Dalvonia.Versioning
{
    public enum IntervalDescription
    {
        Hours = 0,
        Minutes = 1,
        Nextworkcopy = 2,
    }
    public struct BackupInterval
    {
        public int nInterval;
        public IntervalDescription enumIntervalDesc;
    }
}
