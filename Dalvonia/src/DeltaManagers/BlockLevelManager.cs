using System.IO;

namespace Dalvonia.DeltaManagers
{
    // Chooses the block-level engine of a file: rdiff signatures and deltas (RSyncManager) when the
    // rdiff program is there, otherwise xdelta against a base copy (xdeltaManager) when xdelta is.
    public static class BlockLevelManager
    {
        public enum BlockLevelType
        {
            Rsync = 0,
            XDelta = 1
        }

        public static BlockLevelType GetBlockLevelType(string sFilePath)
        {
            Settings settings = Settings.GetInstance();
            if (!File.Exists(settings._DalvoniaPaths.RSyncExecPath) && File.Exists(settings._DalvoniaPaths.xDeltaExecPath))
                return BlockLevelType.XDelta;
            return BlockLevelType.Rsync;
        }
    }
}
