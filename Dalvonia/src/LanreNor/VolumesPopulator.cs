using System;
using System.Collections.Generic;
using Dalvonia;

namespace LanreNor
{
    // The volumes of this machine: volume device id (\\?\volume{...}\) against drive letter.
    public class VolumesPopulator
    {
        private static readonly VolumesPopulator instance = new VolumesPopulator();
        private Dictionary<string, string> volumes;

        public static VolumesPopulator Instance()
        {
            return instance;
        }

        public void LoadVolumes()
        {
            volumes = LocalDrivesDetection.GetVolumes();
        }

        // True for a path given by volume device id (\\?\Volume{...}\...).
        public bool IsVolumePath(string path)
        {
            return !string.IsNullOrEmpty(path) && path.StartsWith(@"\\?\volume{", StringComparison.OrdinalIgnoreCase);
        }

        // The path with its volume device id replaced by the volume's drive letter; unchanged when
        // the volume is not mounted here.
        public string GetPath(string path)
        {
            if (volumes == null)
                LoadVolumes();
            foreach (KeyValuePair<string, string> volume in volumes)
            {
                string id = volume.Key.EndsWith("\\") ? volume.Key : volume.Key + "\\";
                if (path.StartsWith(id, StringComparison.OrdinalIgnoreCase))
                    return LanreNor.PathHelper.AddBS(volume.Value) + path.Substring(id.Length);
                if (string.Equals(path, volume.Key.TrimEnd('\\'), StringComparison.OrdinalIgnoreCase))
                    return LanreNor.PathHelper.AddBS(volume.Value);
            }
            return path;
        }

        // Drive letter ("e:") to volume device id.
        public Dictionary<string, string> GetVolumesLetterKey()
        {
            if (volumes == null)
                LoadVolumes();
            Dictionary<string, string> byLetter = new Dictionary<string, string>();
            foreach (KeyValuePair<string, string> volume in volumes)
                byLetter[volume.Value.TrimEnd('\\', '/').ToLower()] = volume.Key;
            return byLetter;
        }
    }
}
