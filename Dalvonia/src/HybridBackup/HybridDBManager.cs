using System;
using System.Collections.Generic;
using System.Data.SQLite;
using Dalvonia.CommonTypes;

namespace Dalvonia.HybridBackup
{
    // The hybrid DB: one row per file copied into the hybrid folder (path hash, path, size, flags,
    // the time it was copied), read oldest first when the folder is purged. Inserts and deletes are
    // gathered in a transaction that ForceCommitTransactions commits.
    public class HybridDBManager
    {
        public class HybridFileInfo
        {
            public ulong FileID;
            public string Path;
            public ulong Flags;
            public ulong FileSize;
        }

        private const int MaxPendingWrites = 500;

        private readonly string _dbPath;
        private SQLiteConnection _conn;
        private SQLiteTransaction _transaction;
        private int _pendingWrites;
        private readonly object _lock = new object();

        public HybridDBManager(string dbPath)
        {
            _dbPath = dbPath;
        }

        private SQLiteConnection NewConnection()
        {
            var connectionStringBuilder = new SQLiteConnectionStringBuilder();
            connectionStringBuilder.Add("Data Source", _dbPath);
            return new SQLiteConnection(connectionStringBuilder.ConnectionString);
        }

        public bool CreateDB()
        {
            lock (_lock)
            {
                try
                {
                    using (SQLiteConnection conn = NewConnection())
                    {
                        conn.Open();
                        using (SQLiteCommand cmd = new SQLiteCommand("CREATE TABLE IF NOT EXISTS Files (FileID INTEGER PRIMARY KEY, Path TEXT, FileSize INTEGER, Flags INTEGER, BackupDate INTEGER);", conn))
                            cmd.ExecuteNonQuery();
                    }
                    return true;
                }
                catch (Exception ex)
                {
                    CoreStaticMembers.ologger.LogException("Failed creating hybrid DB: " + _dbPath, ex);
                    return false;
                }
            }
        }

        public bool ConnectDB()
        {
            lock (_lock)
            {
                if (_conn != null)
                    return true;
                try
                {
                    _conn = NewConnection();
                    _conn.Open();
                    using (SQLiteCommand cmd = new SQLiteCommand("CREATE TABLE IF NOT EXISTS Files (FileID INTEGER PRIMARY KEY, Path TEXT, FileSize INTEGER, Flags INTEGER, BackupDate INTEGER);", _conn))
                        cmd.ExecuteNonQuery();
                    return true;
                }
                catch (Exception ex)
                {
                    CoreStaticMembers.ologger.LogException("Failed connecting hybrid DB: " + _dbPath, ex);
                    _conn = null;
                    return false;
                }
            }
        }

        public void DisconnectDB()
        {
            lock (_lock)
            {
                if (_conn == null)
                    return;
                CommitPending();
                _conn.Close();
                _conn.Dispose();
                _conn = null;
            }
        }

        // Opens the write transaction when none is open.
        public void CheckInitWriters()
        {
            lock (_lock)
            {
                if (_conn != null && _transaction == null)
                {
                    _transaction = _conn.BeginTransaction(true);
                    _pendingWrites = 0;
                }
            }
        }

        // Commits the gathered writes; with bReopen a new transaction is opened for the next ones.
        public void ForceCommitTransactions(bool bReopen)
        {
            lock (_lock)
            {
                CommitPending();
                if (bReopen)
                    CheckInitWriters();
            }
        }

        private void CommitPending()
        {
            if (_transaction == null)
                return;
            _transaction.Commit();
            _transaction.Dispose();
            _transaction = null;
            _pendingWrites = 0;
        }

        public bool InsertFile(ulong hash, string path, ulong fileSize, int flags)
        {
            lock (_lock)
            {
                try
                {
                    if (_conn == null && !ConnectDB())
                        return false;
                    using (SQLiteCommand cmd = new SQLiteCommand("INSERT OR REPLACE INTO Files (FileID, Path, FileSize, Flags, BackupDate) VALUES (@id, @path, @size, @flags, @date);", _conn, _transaction))
                    {
                        cmd.Parameters.AddWithValue("@id", unchecked((long)hash));
                        cmd.Parameters.AddWithValue("@path", path);
                        cmd.Parameters.AddWithValue("@size", (long)fileSize);
                        cmd.Parameters.AddWithValue("@flags", (long)(uint)flags);
                        cmd.Parameters.AddWithValue("@date", DateTime.UtcNow.Ticks);
                        cmd.ExecuteNonQuery();
                    }
                    CountWrite();
                    return true;
                }
                catch (Exception ex)
                {
                    CoreStaticMembers.ologger.LogException("Failed inserting hybrid file: " + path, ex);
                    return false;
                }
            }
        }

        public bool DeleteFile(ulong fileID)
        {
            return Delete("DELETE FROM Files WHERE FileID = @key;", unchecked((long)fileID));
        }

        public bool DeleteFile(string path)
        {
            return Delete("DELETE FROM Files WHERE Path = @key COLLATE NOCASE;", path);
        }

        // With bIsFolder every entry under the folder goes.
        public bool DeleteFile(string path, bool bIsFolder)
        {
            if (!bIsFolder)
                return DeleteFile(path);
            string folder = LanreNor.PathHelper.AddBS(path);
            return Delete("DELETE FROM Files WHERE substr(lower(Path), 1, length(@key)) = lower(@key);", folder);
        }

        private bool Delete(string sql, object key)
        {
            lock (_lock)
            {
                try
                {
                    if (_conn == null && !ConnectDB())
                        return false;
                    using (SQLiteCommand cmd = new SQLiteCommand(sql, _conn, _transaction))
                    {
                        cmd.Parameters.AddWithValue("@key", key);
                        cmd.ExecuteNonQuery();
                    }
                    CountWrite();
                    return true;
                }
                catch (Exception ex)
                {
                    CoreStaticMembers.ologger.LogException("Failed deleting hybrid DB entry: " + key, ex);
                    return false;
                }
            }
        }

        private void CountWrite()
        {
            if (_transaction != null && ++_pendingWrites >= MaxPendingWrites)
                ForceCommitTransactions(true);
        }

        public bool GetTotalSize(out ulong totalSize)
        {
            totalSize = 0;
            lock (_lock)
            {
                try
                {
                    bool bOwnConnection = _conn == null;
                    SQLiteConnection conn = bOwnConnection ? NewConnection() : _conn;
                    try
                    {
                        if (bOwnConnection)
                            conn.Open();
                        using (SQLiteCommand cmd = new SQLiteCommand("SELECT IFNULL(SUM(FileSize), 0) FROM Files;", conn, _transaction))
                            totalSize = Convert.ToUInt64(cmd.ExecuteScalar());
                    }
                    finally
                    {
                        if (bOwnConnection)
                            conn.Dispose();
                    }
                    return true;
                }
                catch (Exception ex)
                {
                    CoreStaticMembers.ologger.LogException("Failed reading hybrid DB size", ex);
                    return false;
                }
            }
        }

        // Every file of the DB keyed by the time it was copied (oldest first), and their total size.
        public bool ReadFileInfo(out SortedDictionary<DateTime, HybridFileInfo> files, out ulong totalSize)
        {
            files = new SortedDictionary<DateTime, HybridFileInfo>();
            totalSize = 0;
            lock (_lock)
            {
                try
                {
                    if (_conn == null && !ConnectDB())
                        return false;
                    using (SQLiteCommand cmd = new SQLiteCommand("SELECT FileID, Path, FileSize, Flags, BackupDate FROM Files;", _conn, _transaction))
                    using (SQLiteDataReader reader = cmd.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            HybridFileInfo info = new HybridFileInfo
                            {
                                FileID = unchecked((ulong)reader.GetInt64(0)),
                                Path = reader.GetString(1),
                                FileSize = (ulong)reader.GetInt64(2),
                                Flags = (ulong)reader.GetInt64(3)
                            };
                            DateTime date = new DateTime(reader.GetInt64(4), DateTimeKind.Utc);
                            while (files.ContainsKey(date))
                                date = date.AddTicks(1);
                            files.Add(date, info);
                            totalSize += info.FileSize;
                        }
                    }
                    return true;
                }
                catch (Exception ex)
                {
                    CoreStaticMembers.ologger.LogException("Failed reading hybrid DB", ex);
                    return false;
                }
            }
        }
    }
}
