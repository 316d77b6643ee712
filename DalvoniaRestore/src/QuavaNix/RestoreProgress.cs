/*
 * The snapshot of a running restore that the window keeps for its host (GetProgressStats).
 */
namespace QuavaNix
{
    public enum RestoreProgressState
    {
        Idle,
        Calculating,
        Running,
        Finished
    }

    public class RestoreProgress
    {
        public RestoreProgressState progressState = RestoreProgressState.Idle;
        public string CurrentFile = "";
        public ulong FailedCount;
        public ulong FinishedCount;
        public ulong TotalCount;
        public int ProgressPercentage;
        public ulong FinishedSize;
        public ulong TotalSize;
        public ulong Speed;
        public string LogPath;
    }
}
