using System;
using System.Data.Common;
using System.Data.SQLite;

namespace Dalvonia.RestoreManager
{
    /// <summary>
    /// Manages basic db connection and queries needed to create and fill a db time-snapshot
    /// </summary>
    class MiniDBManager
    {
        private readonly string _dbPath;
        private SQLiteConnection _connection;
        private SQLiteParameter _idParam;
        private SQLiteParameter _dateParam;
        private SQLiteParameter _sizeParam;
        private SQLiteParameter _flagsParam;
        private SQLiteParameter _pathParam;
        private SQLiteCommand _insertCommand;

        public struct DBItem
        {
            public string Hash;
            public DateTime ModDate;
            public ulong Size;
            public string Path;
            public Int64 Flags;
        }

        public MiniDBManager(string dbPath)
        {
            _dbPath = dbPath;
        }

        /// <summary>
        /// Does all the neccessary actions to create and init the database ..  doesnt not connect
        /// </summary>
        public bool CreateDB()
        {
            if (String.IsNullOrEmpty(_dbPath))
                return false;

            var connected = false;

            var sqLiteConnectionStringBuilder = new SQLiteConnectionStringBuilder {{"Data Source", _dbPath}};
            var connection = new SQLiteConnection(sqLiteConnectionStringBuilder.ConnectionString);

            try
            {
                connection.Open();
                connected = true;

                const string createDb = @"CREATE TABLE IF NOT EXISTS BackupSnapshot (hash TEXT PRIMARY KEY , moddate TEXT, size INTEGER ,ItemPath TEXT, flags INTEGER)";
                using (DbCommand command = new SQLiteCommand(connection))
                {
                    command.CommandText = createDb;
                    command.ExecuteNonQuery();
                }

                connection.Close();                  //close connection at the end

                return true;
            }
            catch (Exception e)
            {
                Dalvonia.CommonTypes.CoreStaticMembers.ologger.LogToFile("Failed creating database: " + _dbPath,GenieLog.LogActionStatus.Failure,GenieLog.LogActionType.Entry);
                Dalvonia.CommonTypes.CoreStaticMembers.ologger.LogToFile("Exception Message: " +e.Message, GenieLog.LogActionStatus.Failure, GenieLog.LogActionType.Entry);
                //cannot create table
            }

            if (connected)
                connection.Close();

            return false;
        }

        /// <summary>
        /// connects to DB using private variable dbPath
        /// </summary>
        public bool ConnectDB()
        {

            try
            {
                SQLiteConnectionStringBuilder sqLiteConnectionStringBuilder = new SQLiteConnectionStringBuilder
                {
                    { "Data Source", _dbPath }
                };

                _connection = new SQLiteConnection(sqLiteConnectionStringBuilder.ConnectionString);
                _connection.Open();
            }
            catch
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// used to close db connection, won't fail unless lock
        /// </summary>
        public bool DisconnectDB()
        {
            try
            {
                _connection.Close();
            }
            catch
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// need to call before doing heavy db works (100+ , etc)
        /// </summary>
        public bool BeginTransaction()
        {
            try
            {
                SQLiteCommand beginTransactionCommand = new SQLiteCommand("BEGIN", _connection);
                beginTransactionCommand.ExecuteNonQuery();
                beginTransactionCommand.Dispose();
            }
            catch
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// need to call when finished with transaction (DB closing tasks) , commits changes ...
        /// </summary>
        public bool EndTransaction()    //Commit
        {
            try
            {
                SQLiteCommand endTransactionCommand = new SQLiteCommand("END", _connection);
                endTransactionCommand.ExecuteNonQuery();
                endTransactionCommand.Dispose();
            }
            catch
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Sets up neccessary Objects to insert into DB, must be called prior to calling any InsertIntoDB calls
        /// </summary>
        public bool InitInsert()
        {
            _insertCommand = new SQLiteCommand("insert or replace into BackupSnapshot values(@hash,@moddate,@size ,@ItemPath, @flags)", _connection);

            _idParam = _insertCommand.CreateParameter();
            _idParam.ParameterName = "@hash";
            _insertCommand.Parameters.Add(_idParam);

            _dateParam = _insertCommand.CreateParameter();
            _dateParam.ParameterName = "@moddate";
            _insertCommand.Parameters.Add(_dateParam);

            _sizeParam = _insertCommand.CreateParameter();
            _sizeParam.ParameterName = "@size";
            _insertCommand.Parameters.Add(_sizeParam);

            _pathParam = _insertCommand.CreateParameter();
            _pathParam.ParameterName = "@ItemPath";
            _insertCommand.Parameters.Add(_pathParam);

            _flagsParam = _insertCommand.CreateParameter();
            _flagsParam.ParameterName = "@flags";
            _insertCommand.Parameters.Add(_flagsParam);
            
            return true;
        }

        /// <summary>
        /// Must be called to cleanup initialized Objects from table insertion
        /// </summary>
        public void DeInitInsert()
        {
            try
            {
                _insertCommand.Dispose();
            }
            catch { }
        }

        /// <summary>
        /// Must be called after calling InitInsert to get the Objects necssary to make inserts - takes a dbitem object with info about one file to insert
        /// </summary>
        public bool InsertInDB(DBItem item)
        {
            try
            {
                _idParam.Value = item.Hash;
                _dateParam.Value = item.ModDate.ToFileTimeUtc();        //store it as file time
                _sizeParam.Value = item.Size;
                _pathParam.Value = item.Path;
                _flagsParam.Value = item.Flags;

                _insertCommand.ExecuteNonQuery();
                return true;
            }
            catch (Exception e)
            {
                Dalvonia.CommonTypes.CoreStaticMembers.ologger.LogToFile("Failed inserting into DB", GenieLog.LogActionStatus.Failure, GenieLog.LogActionType.Entry);
                Dalvonia.CommonTypes.CoreStaticMembers.ologger.LogToFile("Exception: " +e.Message, GenieLog.LogActionStatus.Failure, GenieLog.LogActionType.Entry);
            }

            return false;
        }

     }
}
