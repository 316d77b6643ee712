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
