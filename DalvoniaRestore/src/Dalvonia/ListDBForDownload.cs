/*
 * The backup files of the database being restored, by restore-list id, oldest first: filled by
 * PopulateFiles, marked complete as each file is downloaded, replayed in order by the database
 * restore.
 */
using System.Collections.Generic;

namespace Dalvonia
{
    public static class ListDBForDownload
    {
        public static Dictionary<ulong, RestoreWorkers.RestoreSQLItemInfo> _ListSQLBackupFiles = new Dictionary<ulong, RestoreWorkers.RestoreSQLItemInfo>();
    }
}
