using System;
using System.Data.SQLite;
using Dalvonia;
using Dalvonia.BackupManager;
using Dalvonia.CommonTypes;
using LanreNor;

namespace Databases
{
    /// <summary>
    /// Keeps the state of a cold storage restore job in a SQLite database (CSRestore.db), so that
    /// the job can be resumed: the files to restore, the block-level pairs, the byte ranges of
    /// ranged files, the finished files and the files the server reported ready.
    /// </summary>
    public class CSDBManager
    {
        public delegate void FileInfoCallbackDelegate(ulong key, RestoreFileInfoItem item, bool bSuccess);
        public delegate void DeltaInfoCallbackDelegate(ulong sourceKey, ulong deltaKey, bool bHasBlock, bool isLinkedRestored, bool isAnyItemFinished, bool bSuccess);
        public delegate void FinishedInfoCallbackDelegate(RestoreWorkers.FinishedItems item, bool bSuccess);
        public delegate void LastReadyItemsCallbackDelegate(ulong key, bool bSuccess);
        public delegate void ChunksInfoCallbackDelegate(ulong fileID, ulong offsetID, RestoreChunkInfo item);

        public event FileInfoCallbackDelegate FInfoCallback;
        public event DeltaInfoCallbackDelegate DeltaInfCbk;
        public event FinishedInfoCallbackDelegate FinishedInfoCbk;
        public event LastReadyItemsCallbackDelegate LastReadyItemsCbk;
        public event ChunksInfoCallbackDelegate ChunksInfCbk;

        private readonly string _dbPath;
        private readonly object _lock = new object();
        private SQLiteConnection _connection;
        private SQLiteTransaction _transaction;

        public CSDBManager(string dbPath)
        {
            _dbPath = dbPath;
        }

        /// <summary>
        /// Creates the database file and its tables, does not stay connected
        /// </summary>
        public bool CreateDB()
        {
            var builder = new SQLiteConnectionStringBuilder { { "Data Source", _dbPath } };
            using (var connection = new SQLiteConnection(builder.ConnectionString))
            {
                connection.Open();
                string[] tables =
                {
                    "CREATE TABLE IF NOT EXISTS fileinfo (id INTEGER PRIMARY KEY, path TEXT, restorelocation TEXT, url TEXT, tempcache TEXT, tempdelta TEXT, sizeflat INTEGER, sizecomp INTEGER, fillsize INTEGER, csfileid INTEGER, moddate INTEGER, backupdate INTEGER, flags INTEGER, attributes INTEGER, ranged INTEGER, longpath INTEGER, deleteaftercopy INTEGER, fakecomplete INTEGER, restoresuccess INTEGER)",
                    "CREATE TABLE IF NOT EXISTS deltaitems (sourceid INTEGER PRIMARY KEY, deltaid INTEGER, hasblock INTEGER, linkedrestored INTEGER, anyfinished INTEGER)",
                    "CREATE TABLE IF NOT EXISTS chunkitems (offsetid INTEGER PRIMARY KEY, fileid INTEGER, rangestart INTEGER, rangeend INTEGER, finished INTEGER, url TEXT, tempcache TEXT)",
                    "CREATE TABLE IF NOT EXISTS finisheditems (id INTEGER PRIMARY KEY, path TEXT, success INTEGER, errorcode INTEGER)",
                    "CREATE TABLE IF NOT EXISTS csreadyitems (id INTEGER PRIMARY KEY)"
                };
                foreach (string sql in tables)
                {
                    using (var command = new SQLiteCommand(sql, connection))
                    {
                        command.ExecuteNonQuery();
                    }
                }
            }
            return true;
        }

        public bool ConnectDB()
        {
            lock (_lock)
            {
                var builder = new SQLiteConnectionStringBuilder { { "Data Source", _dbPath } };
                _connection = new SQLiteConnection(builder.ConnectionString);
                _connection.Open();
            }
            return true;
        }

        public bool DisconnectDB()
        {
            lock (_lock)
            {
                try
                {
                    if (_transaction != null)
                    {
                        _transaction.Commit();
                        _transaction = null;
                    }
                    if (_connection != null)
                    {
                        _connection.Close();
                        _connection = null;
                    }
                }
                catch (Exception ex)
                {
                    CoreStaticMembers.ologger.LogException("Failed closing restore DB", ex);
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Starts a transaction so that the many inserts of a job are written together
        /// </summary>
        public bool InitWriters()
        {
            lock (_lock)
            {
                if (_connection == null)
                    return false;
                if (_transaction == null)
                    _transaction = _connection.BeginTransaction();
            }
            return true;
        }

        public void ForceCommitTransactions(bool bStartNew)
        {
            lock (_lock)
            {
                if (_transaction != null)
                {
                    _transaction.Commit();
                    _transaction = null;
                }
                if (bStartNew && _connection != null)
                    _transaction = _connection.BeginTransaction();
            }
        }

        public bool InsertFileInfo(ulong key, RestoreFileInfoItem item)
        {
            return Execute("INSERT OR REPLACE INTO fileinfo VALUES (@id, @path, @restorelocation, @url, @tempcache, @tempdelta, @sizeflat, @sizecomp, @fillsize, @csfileid, @moddate, @backupdate, @flags, @attributes, @ranged, @longpath, @deleteaftercopy, @fakecomplete, @restoresuccess)",
                "@id", (long)key, "@path", item.FilePath, "@restorelocation", item.RestoreLocation, "@url", item.DownloadURL,
                "@tempcache", item.TempCacheLocation, "@tempdelta", item.TempDeltaRepository, "@sizeflat", (long)item.FileSizeFlat,
                "@sizecomp", (long)item.FileSizeCompressed, "@fillsize", (long)item.FillSize, "@csfileid", (long)item.CSFileID,
                "@moddate", item.ModDate.ToBinary(), "@backupdate", item.BackupDate.ToBinary(), "@flags", (long)item.Flags,
                "@attributes", item.FileAttributes, "@ranged", item.IsRangedFile, "@longpath", item.UseLongPathAsDest,
                "@deleteaftercopy", item.DeleteAfterCopy, "@fakecomplete", item.FakeComplete, "@restoresuccess", item.IsRestoreSuccess);
        }

        public bool InsertDeltaInfo(ulong key, RestoreWorkers.DeltaItem item)
        {
            return Execute("INSERT OR REPLACE INTO deltaitems VALUES (@sourceid, @deltaid, @hasblock, @linkedrestored, @anyfinished)",
                "@sourceid", (long)key, "@deltaid", (long)Platform.ComputeHash(key.ToString()), "@hasblock", item.HasBlockItem,
                "@linkedrestored", item.bIsLinkedItemRestoredSuccessfully, "@anyfinished", item.IsAnyItemFinished);
        }

        public bool InsertChunkItem(ulong fileID, ulong offsetID, RestoreChunkInfo item)
        {
            return Execute("INSERT OR REPLACE INTO chunkitems VALUES (@offsetid, @fileid, @rangestart, @rangeend, @finished, @url, @tempcache)",
                "@offsetid", (long)offsetID, "@fileid", (long)fileID, "@rangestart", (long)item.RangeStart, "@rangeend", (long)item.RangeEnd,
                "@finished", item.IsFinished, "@url", item.DownloadURL, "@tempcache", item.TempCacheLocation);
        }

        public bool InsertFinishedItemInfo(ulong key, RestoreWorkers.FinishedItems item)
        {
            return Execute("INSERT OR REPLACE INTO finisheditems VALUES (@id, @path, @success, @errorcode)",
                "@id", (long)key, "@path", item.ItemPath, "@success", item.IsSuccess, "@errorcode", (int)item.ErrorCode);
        }

        public bool InsertCSReadyItem(ulong key)
        {
            return Execute("INSERT OR REPLACE INTO csreadyitems VALUES (@id)", "@id", (long)key);
        }

        public bool RemoveCSReadyItem(ulong key)
        {
            return Execute("DELETE FROM csreadyitems WHERE id = @id", "@id", (long)key);
        }

        public bool ReadFileInfo()
        {
            return Read("SELECT * FROM fileinfo", r =>
            {
                RestoreFileInfoItem item = new RestoreFileInfoItem(false)
                {
                    FilePath = GetString(r, 1),
                    RestoreLocation = GetString(r, 2),
                    DownloadURL = GetString(r, 3),
                    TempCacheLocation = GetString(r, 4),
                    TempDeltaRepository = GetString(r, 5),
                    FileSizeFlat = (ulong)r.GetInt64(6),
                    FileSizeCompressed = (ulong)r.GetInt64(7),
                    FillSize = (ulong)r.GetInt64(8),
                    CSFileID = (ulong)r.GetInt64(9),
                    ModDate = DateTime.FromBinary(r.GetInt64(10)),
                    BackupDate = DateTime.FromBinary(r.GetInt64(11)),
                    Flags = (FileFlags.FlagsNumbers)(ulong)r.GetInt64(12),
                    FileAttributes = r.GetInt32(13),
                    IsRangedFile = r.GetBoolean(14),
                    UseLongPathAsDest = r.GetBoolean(15),
                    DeleteAfterCopy = r.GetBoolean(16),
                    FakeComplete = r.GetBoolean(17),
                    IsRestoreSuccess = r.GetBoolean(18)
                };
                if (FInfoCallback != null)
                    FInfoCallback((ulong)r.GetInt64(0), item, true);
            });
        }

        public bool ReadDeltaItems()
        {
            return Read("SELECT * FROM deltaitems", r =>
            {
                if (DeltaInfCbk != null)
                    DeltaInfCbk((ulong)r.GetInt64(0), (ulong)r.GetInt64(1), r.GetBoolean(2), r.GetBoolean(3), r.GetBoolean(4), true);
            });
        }

        public bool ReadChunksItems()
        {
            return Read("SELECT * FROM chunkitems", r =>
            {
                RestoreChunkInfo chunk = new RestoreChunkInfo
                {
                    RangeStart = (ulong)r.GetInt64(2),
                    RangeEnd = (ulong)r.GetInt64(3),
                    IsFinished = r.GetBoolean(4),
                    DownloadURL = GetString(r, 5),
                    TempCacheLocation = GetString(r, 6),
                    IsValid = true
                };
                if (ChunksInfCbk != null)
                    ChunksInfCbk((ulong)r.GetInt64(1), (ulong)r.GetInt64(0), chunk);
            });
        }

        public bool ReadFinishedItems()
        {
            return Read("SELECT * FROM finisheditems", r =>
            {
                RestoreWorkers.FinishedItems item = new RestoreWorkers.FinishedItems
                {
                    ItemPathHash = (ulong)r.GetInt64(0),
                    ItemPath = GetString(r, 1),
                    IsSuccess = r.GetBoolean(2),
                    ErrorCode = (RestoreErrors)r.GetInt32(3)
                };
                if (FinishedInfoCbk != null)
                    FinishedInfoCbk(item, true);
            });
        }

        public bool ReadLastReadyItems()
        {
            return Read("SELECT id FROM csreadyitems", r =>
            {
                if (LastReadyItemsCbk != null)
                    LastReadyItemsCbk((ulong)r.GetInt64(0), true);
            });
        }

        private static string GetString(SQLiteDataReader r, int i)
        {
            return r.IsDBNull(i) ? null : r.GetString(i);
        }

        private bool Execute(string sql, params object[] nameValues)
        {
            lock (_lock)
            {
                if (_connection == null)
                    return false;
                try
                {
                    using (var command = new SQLiteCommand(sql, _connection, _transaction))
                    {
                        for (int i = 0; i + 1 < nameValues.Length; i += 2)
                        {
                            command.Parameters.AddWithValue((string)nameValues[i], nameValues[i + 1] ?? DBNull.Value);
                        }
                        command.ExecuteNonQuery();
                    }
                    return true;
                }
                catch (Exception ex)
                {
                    CoreStaticMembers.ologger.LogException("Failed writing to restore DB: " + sql, ex);
                    return false;
                }
            }
        }

        private bool Read(string sql, Action<SQLiteDataReader> onRow)
        {
            lock (_lock)
            {
                if (_connection == null)
                    return false;
                try
                {
                    using (var command = new SQLiteCommand(sql, _connection, _transaction))
                    using (SQLiteDataReader reader = command.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            onRow(reader);
                        }
                    }
                    return true;
                }
                catch (Exception ex)
                {
                    CoreStaticMembers.ologger.LogException("Failed reading restore DB: " + sql, ex);
                    return false;
                }
            }
        }
    }
}
