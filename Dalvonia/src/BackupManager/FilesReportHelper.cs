using System;
using System.Collections.Generic;

namespace Dalvonia.BackupManager
{
    // The report of a backup run: each file handled, with its outcome and flags.
    public class FilesReportHelper
    {
        public enum FileState
        {
            Success = 0,
            Failed = 1
        }

        public class FileEntry
        {
            public string Path;
            public FileState State;
            public FileFlags.FlagsNumbers Flags;
            public DateTime Time;
        }

        private readonly Dictionary<string, FileEntry> _files = new Dictionary<string, FileEntry>(StringComparer.OrdinalIgnoreCase);

        public void AddFile(string path, FileState state, FileFlags.FlagsNumbers flags)
        {
            lock (_files)
            {
                _files[path] = new FileEntry { Path = path, State = state, Flags = flags, Time = DateTime.Now };
            }
        }
    }
}
