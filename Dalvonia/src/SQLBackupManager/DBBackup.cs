/*
 * Runs SQL Server backup, restore, recovery and catalog queries by building T-SQL text and
 * executing it over a new SqlConnection per call against the master catalog of the named server.
 * BuildConnectionString turns ServerAuth entries into connection strings and caches them per
 * server name. On a cache miss, GetConnectionString builds one from the static RestoreServer set
 * by FillServersList, or else from the server list loaded in the constructor. Each backup, restore
 * and query method first checks SQLServerInstalled and returns a failure value when it is false.
 * Identifiers pass through QuoteName and literals through EscapeLiteral before concatenation,
 * while name lookups use SqlCommand parameters, and long operations set static in-progress flags
 * on SQLBackupManager and RestoreWorkers.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.IO;
using ZetaLongPaths;
using Dalvonia.CommonTypes;
using LanreNor;
using System.Windows.Forms;

namespace Dalvonia.SQLBackupManager
{
    public class DBBackup
    {
        #region Events

        /// <summary>
        /// Signature for restore progress: cumulative progress, the size of the file being restored
        /// and its identifier, matching the FileSize and FileID that RestoreDB stores on
        /// RestoreWorkers.
        /// </summary>
        public delegate void DBRestoreProgressDelegate(ulong DBTotalProgress, ulong FileSize, ulong FileID);

        /// <summary>
        /// RestoreDB raises this with the FileID, true and the backup file path after the restore
        /// statement returns.
        /// </summary>
        public delegate void DBRestoreCompletedDelegate(ulong fileID, bool bSuccess, string RestoreLocation);

        /// <summary>
        /// RestoreDB raises this with the FileID, false and RestoreErrors.DB_CantRestore when any
        /// step inside its try block throws, opening the connection included.
        /// </summary>
        public delegate void DBRestoreErrorDelegate(ulong SourceFileId, bool bSuccess, RestoreErrors err);
        #endregion

        #region NodeType

        public enum NodeType
        {
            Root,
            Server,
            Database,
            Loading
        }
        #endregion

        #region Ev Delegates

        /// <summary>
        /// BackupDatabase raises this event only with 100, after the BACKUP statement returns;
        /// GetBKPPercentComplete reads the server's running figure instead.
        /// </summary>
        public delegate void BackupManagerProgress(double percent);
        public event BackupManagerProgress BackupManagerProgressEvent;

        public event DBRestoreProgressDelegate DBRestoreEventProgress;
        /// <summary>
        /// Both this and DBRestoreEventError are raised only by RestoreDB, after the restore
        /// statement returns or throws.
        /// </summary>
        public event DBRestoreCompletedDelegate DBRestoreEventCompleted;
        public event DBRestoreErrorDelegate DBRestoreEventError;
        #endregion

        #region Members

        /// <summary>
        /// Used only by the constructor, to load the saved server list.
        /// </summary>
        private ServerAuth authObject = new ServerAuth();
        /// <summary>
        /// Last string assigned by a BuildConnectionString overload; sConnectToServer reads it
        /// right after calling the single-server overload, so those two steps must stay in that
        /// order.
        /// </summary>
        private string connectionString;
        /// <summary>
        /// Reassigned by each command or query method inside a using block, so after each call it
        /// refers to a disposed connection.
        /// </summary>
        private SqlConnection sqlBackupConnection;
        private SqlConnection sqlProgressConnection;
        /// <summary>
        /// Loaded once in the constructor; GetConnectionString searches it by exact, case-sensitive
        /// ServerName when the cache has no entry and no RestoreServer is set.
        /// </summary>
        private List<ServerAuth> serversList;
        /// <summary>
        /// Static, so a server set through FillServersList is shared by every DBBackup instance and
        /// takes priority over serversList in GetConnectionString on any cache miss.
        /// </summary>
        private static ServerAuth RestoreServer;

        /// <summary>
        /// Set by the constructor from MSSQLVerifier; the backup, restore and query methods check
        /// it before touching a connection.
        /// </summary>
        public bool SQLServerInstalled { get; set; }

        //added to keep the created connection strings
        private Dictionary<string, string> connectionStringDictionary = new Dictionary<string, string>();

        private Dictionary<string, SqlConnection> DBProgressDictionary = new Dictionary<string, SqlConnection>();

        #endregion

        #region Constructors

        /// <summary>
        /// Loads saved servers and probes for a local SQL Server installation; local server
        /// enumeration runs only when the probe succeeds, and this class keeps no reference to the
        /// enumerator.
        /// </summary>
        public DBBackup()
        {
            serversList = authObject.LoadServers();
            SQLServerInstalled = MSSQLVerifier.IsMSSQLInstalled();
            if (SQLServerInstalled)
            {
                SQLEnumerate sqlEnumerate = new SQLEnumerate();
                sqlEnumerate.findLocalServers();                
            }                      
        }
        #endregion

        #region SqlHelpers

        /// <summary>
        /// Brackets an identifier for T-SQL and doubles each closing bracket, so "Sales]Db" becomes
        /// "[Sales]]Db]"; null becomes "[]".
        /// </summary>
        private static string QuoteName(string name)
        {
            return "[" + (name ?? string.Empty).Replace("]", "]]") + "]";
        }

        /// <summary>
        /// Doubles single quotes for use inside an N'...' literal, so "O'Neil.bak" becomes
        /// "O''Neil.bak"; null becomes an empty string.
        /// </summary>
        private static string EscapeLiteral(string value)
        {
            return (value ?? string.Empty).Replace("'", "''");
        }

        /// <summary>
        /// Hides the password for logging by cutting at the first "Password" in any case and
        /// appending a fixed mask, dropping everything after that point. Example: "Server=H;Initial
        /// Catalog=master;User ID =sa; Password =x" becomes "Server=H;Initial Catalog=master;User
        /// ID =sa; Password =****". Windows-authentication strings contain no "Password" and come
        /// back unchanged.
        /// </summary>
        private static string MaskPassword(string connString)
        {
            if (string.IsNullOrEmpty(connString))
                return connString;
            int passwordIndex = connString.IndexOf("Password", StringComparison.OrdinalIgnoreCase);
            return passwordIndex < 0 ? connString : connString.Substring(0, passwordIndex) + "Password =****";
        }

        #endregion

        #region FillServersList
       /// <summary>
       /// Stores the given auth object in the static RestoreServer and sets its ServerName to the
       /// name read from the database; from then on GetConnectionString resolves any uncached
       /// server name to this server.
       /// </summary>
       public static void FillServersList(ServerAuth _serverAuth,string serverNameFromDB)
        {           
            RestoreServer = _serverAuth;
            RestoreServer.ServerName = serverNameFromDB;
        }
        #endregion

        #region BuildConnectionString
        /// <summary>
        /// Builds and caches a master-catalog connection string for each listed server. It returns
        /// false at the first user-authentication entry that lacks a name or password, and entries
        /// added before that stay cached. Dictionary.Add throws if a server name is already cached,
        /// and with no catch here the exception reaches the caller.
        /// </summary>
        public bool BuildConnectionString(List<ServerAuth> serversList)
        {
            if (SQLServerInstalled)
            {
                foreach (var server in serversList)
                {
                    var serverName = server.ServerName;
                    // Default instances are addressed by host name alone, so "HOST\MSSQLSERVER"
                    // becomes "HOST"; the cache key still uses the unstripped ServerName.
                    if (Settings.GetInstance()._OnlineSettings.IsDefaultMSSQLInstance(serverName))
                        serverName = serverName.Replace(@"\MSSQLSERVER", "");

                    switch (server.AuthType)
                    {
                        case SharedClass.AuthenticationType.UserAuthentication:
                            if (string.IsNullOrEmpty(server.Username) || string.IsNullOrEmpty(server.Password))
                            {
                                CoreStaticMembers.ologger.LogError("Username and/or password were not set for SQL Server authentication");
                                return false;
                            }
                            connectionString = "Server=" + serverName + ";Initial Catalog=master" + ";User ID =" + server.Username + "; Password =" + server.Password;
                            // Keyed by the original ServerName, so lookups through
                            // GetConnectionString must use that unstripped name.
                            connectionStringDictionary.Add(server.ServerName, connectionString);
                            break;

                        case SharedClass.AuthenticationType.WindowsAuthentication:
                            // SSPI uses the identity of the running process, so no credentials are
                            // checked here; this branch does not update the connectionString
                            // field.
                            connectionStringDictionary.Add(server.ServerName, "Server=" + serverName + "; Initial Catalog=master" + ";Integrated Security = SSPI;");
                            break;
                    }
                }
                return true;
            }
            else
            {
                CoreStaticMembers.ologger.LogError("Microsoft SQL Server is not currently installed on this device");
                return false;
            }
        }

        /// <summary>
        /// Builds one server's connection string, stores it in connectionString and replaces any
        /// cached entry for the same ServerName. Missing credentials for user authentication return
        /// false before the cache is touched, so an older entry for that server stays. Any
        /// exception is logged and returned as false.
        /// </summary>
        public bool BuildConnectionString(ServerAuth _server)
        {
            if (SQLServerInstalled)
            {
                try
                {
                    var serverName = _server.ServerName;
                    if (Settings.GetInstance()._OnlineSettings.IsDefaultMSSQLInstance(serverName))
                        serverName = serverName.Replace(@"\MSSQLSERVER", "");
                    switch (_server.AuthType)
                    {
                        case SharedClass.AuthenticationType.UserAuthentication:

                            if (string.IsNullOrEmpty(_server.Username) || string.IsNullOrEmpty(_server.Password))
                            {
                                CoreStaticMembers.ologger.LogError("Username and/or password were not set for SQL Server authentication");
                                return false;
                            }
                            connectionString = "Server=" + serverName + ";Initial Catalog=master" + ";User ID =" + _server.Username + "; Password =" + _server.Password;
                            break;
                        case SharedClass.AuthenticationType.WindowsAuthentication:
                            connectionString = "Server=" + serverName + "; Initial Catalog=master" + ";Integrated Security = SSPI;";
                            break;
                    }
                    // Remove followed by Add lets the latest build win, where the list overload's
                    // bare Add throws on a repeated name.
                    if (connectionStringDictionary.ContainsKey(_server.ServerName))
                    {
                        connectionStringDictionary.Remove(_server.ServerName);
                        connectionStringDictionary.Add(_server.ServerName, connectionString);
                    }
                    else
                    {
                        connectionStringDictionary.Add(_server.ServerName, connectionString);
                    }
                    return true;
                }
                catch (Exception vEx)
                {
                    CoreStaticMembers.ologger.LogException(vEx.Message, vEx);
                    return false;
                }
            }
            else
            {
                CoreStaticMembers.ologger.LogError("Microsoft SQL Server is not currently installed on this device");
                return false;
            }
        }
        #endregion

        #region GetConnectionString

        /// <summary>
        /// Returns the cached string for serverName when present and non-empty. On a miss, it
        /// builds from RestoreServer if FillServersList has set one, returning that server's entry
        /// whatever serverName was. Otherwise it builds from the first serversList entry whose
        /// ServerName equals serverName. If that build fails for missing credentials and nothing
        /// was cached, the indexer throws KeyNotFoundException. With no match at all it returns an
        /// empty string, which a SqlConnection cannot open.
        /// </summary>
        public string GetConnectionString(string serverName)
        {
            if (connectionStringDictionary.ContainsKey(serverName) && !string.IsNullOrEmpty(connectionStringDictionary[serverName]))
                return connectionStringDictionary[serverName];
            if (RestoreServer != null)
            {
                this.BuildConnectionString(RestoreServer);
                return connectionStringDictionary[RestoreServer.ServerName];
            }
            else
            { 
                if (serversList != null)
                {
                    for (int iServersIndex = 0; iServersIndex < serversList.Count; iServersIndex++)
                    {
                        if (serversList[iServersIndex].ServerName.Equals(serverName))
                        {
                            this.BuildConnectionString(serversList[iServersIndex]);
                            return connectionStringDictionary[serverName];
                        }                        
                    }
                }                
            }
            return "";
        }

        #endregion

        #region OpenDBConnection

        public void OpenDBConnection(string serverName)
        {
        }

        #endregion

        #region CloseAllConnections

        public void CloseAllConnections()
        {
        }

        #endregion

        #region CloseDBConnection

        public void CloseDBConnection(string serverName)
        {
        }

        #endregion

        #region OpenProgressDBConnection

        public void OpenProgressDBConnection(string serverName)
        {
            return;
        }

        #endregion

        #region vCloseProgressDBConnection

        public void vCloseProgressDBConnection(string serverName)
        {
        }

        #endregion

        #region RecoverDatabase
        /// <summary>
        /// Brings a database left in the restoring state online with RESTORE ... WITH RECOVERY, the
        /// final step after restores made WITH NORECOVERY.
        /// </summary>
        public SharedClass.BkpRstrResult RecoverDatabase(string _databaseName, string serverName)
        {
            var result = new SharedClass.BkpRstrResult();
            if (SQLServerInstalled)
            {
                var databaseName = QuoteName(_databaseName);
                string command = "RESTORE DATABASE " + databaseName + " WITH RECOVERY";
                using (sqlBackupConnection = new SqlConnection(GetConnectionString(serverName)))
                {
                    SqlCommand cmd = new SqlCommand(command, sqlBackupConnection);
                    try
                    {
                        // Raised inside the try so the finally always clears it; if
                        // GetConnectionString or the SqlConnection constructor throws, that
                        // happens before the try, the flag is never raised and the exception
                        // reaches the caller.
                        SQLBackupManager.bIsDBBkpOperationInProgress = true;
                        sqlBackupConnection.Open();
                        cmd.ExecuteNonQuery();
                        result.bSuccess = true;
                        result.sErrorMsg = "Recover Database " + _databaseName + " Completed Successfuly";
                        return result;
                    }
                    catch (Exception vEx)
                    {
                        CoreStaticMembers.ologger.LogException(vEx.Message, vEx);
                        result.bSuccess = false;
                        result.sErrorMsg = vEx.Message;
                        return result;
                    }
                    finally
                    {
                        SQLBackupManager.bIsDBBkpOperationInProgress = false;
                    }
                }
            }
            else
            {
                CoreStaticMembers.ologger.LogError("Error : SQL Server not Installed");
                result.bSuccess = false;
                result.sErrorMsg = "Error : SQL Server not Installed";
                return result;
            }

        }

        #endregion

        #region BackupDatabase
        public SharedClass.BkpRstrResult BackupDatabase(string BackUpLocation, string DatabaseName,
           SharedClass.BackupType nBackupType, string BackUpFileName, string serverName, SharedClass.RecoveryState RecovState = SharedClass.RecoveryState.WithRecovery)
        {
            var result = new SharedClass.BkpRstrResult();
            if (SQLServerInstalled)
            {
                // Runs before the try, so a failure while creating the folder reaches the caller
                // instead of becoming a failed result.
                if (!ZlpIOHelper.DirectoryExists(BackUpLocation))
                    ZlpIOHelper.CreateDirectory(BackUpLocation);
                var databaseName = QuoteName(DatabaseName);
                string scriptBackupDb = "";
                if (nBackupType == SharedClass.BackupType.Trans)
                {
                    // BACKUP LOG is refused under the simple recovery model, hence SET RECOVERY
                    // FULL first; the database keeps the FULL setting after the backup.
                    scriptBackupDb = "USE master; ALTER DATABASE " + databaseName + " SET RECOVERY FULL; Select @@spid;  BACKUP LOG " + databaseName
                                 + " TO DISK = N'" + EscapeLiteral(BackUpLocation) + @"\" + EscapeLiteral(BackUpFileName) + "'";
                    if (RecovState == SharedClass.RecoveryState.WithNoRecovery)
                        scriptBackupDb += " WITH NORECOVERY";
                }
                else
                {
                    // Select @@spid returns the session id as a result set, which ExecuteNonQuery
                    // discards.
                    scriptBackupDb = "Select @@spid;  BACKUP DATABASE " + databaseName + " TO DISK = N'" + EscapeLiteral(BackUpLocation) + @"\" + EscapeLiteral(BackUpFileName) + "'";
                }
                if (nBackupType == SharedClass.BackupType.Diff)
                    scriptBackupDb += " WITH DIFFERENTIAL";

                try
                {
                    using (sqlBackupConnection = new SqlConnection(GetConnectionString(serverName)))
                    {
                        SqlCommand cmd = new SqlCommand(scriptBackupDb, sqlBackupConnection);
                        // Zero disables the command timeout, so a long backup is not cut off at
                        // the 30-second default.
                        cmd.CommandTimeout = 0;
                        // Shared through SQLBackupManager; the finally resets it whether the
                        // backup succeeds or throws.
                        SQLBackupManager.bIsDBBkpOperationInProgress = true;
                        CoreStaticMembers.ologger.LogToFile("set IsDBBkpOperationInProgress to true, there is an DB that is backing up, after that start executing backup command");
                        sqlBackupConnection.Open();
                        cmd.ExecuteNonQuery();
                        CoreStaticMembers.ologger.LogToFile("backup command executed successfuly");
                        BackupManagerProgressEvent?.Invoke(100);
                        CoreStaticMembers.ologger.LogToFile("backup progress = 100%");
                        result.bSuccess = true;
                        result.sErrorMsg = "Backup Operation Completed Successfuly";
                        return result;
                    }
                }
                catch (Exception vEx)
                {
                    CoreStaticMembers.ologger.LogException(vEx.Message, vEx);
                    result.bSuccess = false;
                    result.sErrorMsg = vEx.Message;
                    return result;
                }
                finally
                {
                    SQLBackupManager.bIsDBBkpOperationInProgress = false;
                }
            }
            else
            {
                CoreStaticMembers.ologger.LogException("Error : SQL Server not Installed");
                result.bSuccess = false;
                result.sErrorMsg = "Error : SQL Server not Installed";
                return result;
            }
        }

        #endregion

        #region RestoreFullDBIfDBnotExist
        /// <summary>
        /// Restores the first backup set in the file as the named database, moves its data and log
        /// files into a fixed default-instance DATA folder, and leaves it restoring (NORECOVERY) so
        /// differential or log backups can follow. The MOVE clauses use fixed logical file names,
        /// so the restore succeeds only for backups whose files carry those names. Returns a
        /// success message, the exception message, or an empty string when SQL Server is missing.
        /// </summary>
        public string RestoreFullDBIfDBnotExist(string Location, string DatabaseName, string serverName)
        {
            if (SQLServerInstalled)
            {
                // Both paths are built from the raw name before QuoteName runs, so Sales gives
                // ...\DATA\Sales.mdf and ...\DATA\Sales_log.ldf.
                string _mdfPath = @"C:\Program Files\Microsoft SQL Server\MSSQL11.MSSQLSERVER\MSSQL\DATA\" + DatabaseName + ".mdf";
                string _ldfPath = @"C:\Program Files\Microsoft SQL Server\MSSQL11.MSSQLSERVER\MSSQL\DATA\" + DatabaseName + "_log.ldf";
                DatabaseName = QuoteName(DatabaseName);
                string command;
                string databaseFileLogicalName = "examplebackuptest1";
                string logFileLogicalName = "examplebackuptest1_log";
                // STATS = 5 makes the server emit a progress message every 5 percent; NOUNLOAD is
                // a tape option and has no effect on disk files.
                command = "restore database " + DatabaseName + " from disk = N'" + EscapeLiteral(Location) + "' with file = 1, move N'" + databaseFileLogicalName
                        + "' to N'" + EscapeLiteral(_mdfPath) + "', move N'" + logFileLogicalName + "' to N'" + EscapeLiteral(_ldfPath) + "' ,norecovery ,nounload , STATS = 5";
                using (sqlBackupConnection = new SqlConnection(GetConnectionString(serverName)))
                {
                    SqlCommand cmd = new SqlCommand(command, sqlBackupConnection);
                    try
                    {
                        sqlBackupConnection.Open();
                        cmd.ExecuteNonQuery(); return "Full Restoration Done Successfully";
                    }
                    catch (Exception vEx) 
                    {
                        CoreStaticMembers.ologger.LogException(vEx.Message, vEx);
                        return vEx.Message;
                    }
                }
            }
            return string.Empty;
        }
        #endregion

        #region Restore
        /// <summary>
        /// Restores a full, differential or log backup from Location into the named database and
        /// raises the completion or error event for FileID. Complete and Diff produce the same
        /// RESTORE DATABASE text because that statement accepts both backup kinds, and Trans uses
        /// RESTORE LOG. When SQL Server is missing it returns a failure without raising any event.
        /// </summary>
        public SharedClass.BkpRstrResult RestoreDB(string Location, string _databaseName,
            string serverName, SharedClass.RestorationType RestoreType,
           bool WithReplace, bool WithKeepReplication, bool WithRestrictedUser,
           SharedClass.RecoveryState RecoverState, ulong FileSize, ulong FileID, string StandbyLocation = "")
        {
            var result = new SharedClass.BkpRstrResult();
            if (SQLServerInstalled)
            {
                var databaseName = QuoteName(_databaseName);
                var scriptRestoreDb = "";
                switch (RestoreType)
                {
                    case SharedClass.RestorationType.Complete:
                        scriptRestoreDb = "use master; restore database " + databaseName + " From disk = N'" + EscapeLiteral(Location) + "'";
                        break;
                    case SharedClass.RestorationType.Diff:
                        scriptRestoreDb = "use master; restore database " + databaseName + " FROM DISK = N'" + EscapeLiteral(Location) + "'";
                        break;
                    case SharedClass.RestorationType.Trans:
                        scriptRestoreDb = "use master;  restore log " + databaseName + " FROM DISK = N'" + EscapeLiteral(Location) + "'";
                        break;
                }
                // Selects the WITH clause: NORECOVERY keeps the database restoring for further
                // backups, STANDBY keeps it readable between restores using an undo file at
                // StandbyLocation, and any other state recovers it. Each branch opens a WITH, so
                // the options below are appended after a comma.
                switch (RecoverState)
                {
                    case SharedClass.RecoveryState.WithNoRecovery:
                        scriptRestoreDb += " with norecovery";
                        break;
                    case SharedClass.RecoveryState.WithStandBy:
                        scriptRestoreDb += " with standby = N'" + EscapeLiteral(StandbyLocation) + "'";
                        break;
                    default:
                        scriptRestoreDb += " with recovery";
                        break;
                }
                // Only the first true flag is applied, in the order replace, keep_replication,
                // restricted_user: with WithReplace and WithRestrictedUser both true, the script
                // ends in ", replace".
                if (WithReplace)
                    scriptRestoreDb += " , replace";
                else if (WithKeepReplication)
                    scriptRestoreDb += " , keep_replication";
                else if (WithRestrictedUser)
                    scriptRestoreDb += " , Restricted_User";
                try
                {
                    using (sqlBackupConnection = new SqlConnection(GetConnectionString(serverName)))
                    {
                        SqlCommand cmd = new SqlCommand(scriptRestoreDb, sqlBackupConnection);
                        cmd.CommandTimeout = 0;

                        // FileSize and FileID are static, so they describe the file from whichever
                        // call set them last; the flag is cleared in finally on success and
                        // failure.
                        RestoreWorkers.bIsDBRstrOperationInProgress = true;
                        RestoreWorkers.FileSize = FileSize;
                        RestoreWorkers.FileID = FileID;

                        sqlBackupConnection.Open();
                        cmd.ExecuteNonQuery();

                        // Resets the per-file running total once this file is done, before
                        // completion listeners run.
                        RestoreWorkers.TotalPerFile = 0;
                        DBRestoreEventCompleted?.Invoke(FileID, true, Location);

                        result.bSuccess = true;
                        result.sErrorMsg = "Restoration Operation Completed Successfully";
                        return result;
                    }
                }
                catch (Exception vEx)
                {
                    // Raised before logging, for any failure inside the try, including
                    // GetConnectionString and Open.
                    DBRestoreEventError?.Invoke(FileID, false, RestoreErrors.DB_CantRestore);
                    CoreStaticMembers.ologger.LogException(vEx.Message, vEx);
                    result.bSuccess = false;
                    result.sErrorMsg = vEx.Message;
                    return result;
                }
                finally
                {
                    RestoreWorkers.bIsDBRstrOperationInProgress = false;
                }
            }
            result.bSuccess = false;
            result.sErrorMsg = "SQL Server Is Not Installed";
            return result;
        }
        #endregion

        #region RestoreFullDB
        /// <summary>
        /// Restores a full backup over an existing database WITH REPLACE and RECOVERY, leaving it
        /// online; returns the success text, the exception message, or an empty string when SQL
        /// Server is missing.
        /// </summary>
        public string RestoreFullDB(string Location, string DatabaseName, string serverName)
        {
            if (SQLServerInstalled)
            {
                DatabaseName = QuoteName(DatabaseName);
                string command = "use master restore database" + DatabaseName + "from disk = N'" + EscapeLiteral(Location) + "' with replace, recovery";
                using (sqlBackupConnection = new SqlConnection(GetConnectionString(serverName)))
                {
                    SqlCommand cmd = new SqlCommand(command, sqlBackupConnection);
                    try
                    {
                        sqlBackupConnection.Open();
                        cmd.ExecuteNonQuery();
                        return "Full Restoration Done Successfully";
                    }
                    catch (Exception vEx)
                    {
                        CoreStaticMembers.ologger.LogException(vEx.Message, vEx);
                        return vEx.Message;
                    }
                }
            }
            return string.Empty;
        }
        #endregion

        #region RestoreDiffDB
        /// <summary>
        /// Applies a differential backup WITH NORECOVERY, so the database stays restoring for later
        /// log restores or RecoverDatabase. On failure it returns the full exception text from
        /// ToString, stack trace included, where several other methods return only Message.
        /// </summary>
        public string RestoreDiffDB(string Location, string DatabaseName, string serverName)
        {
            if (SQLServerInstalled)
            {
                DatabaseName = QuoteName(DatabaseName);
                string command = "use master RESTORE DATABASE " + DatabaseName + " FROM DISK = N'" + EscapeLiteral(Location) + @"' WITH norecovery";
                using (sqlBackupConnection = new SqlConnection(GetConnectionString(serverName)))
                {
                    SqlCommand cmd = new SqlCommand(command, sqlBackupConnection);
                    try
                    {
                        sqlBackupConnection.Open();
                        cmd.ExecuteNonQuery(); return "Diffrential Restoration Done Successfully";
                    }
                    catch (Exception vEx)
                    {
                        CoreStaticMembers.ologger.LogException(vEx.Message, vEx);
                        return vEx.ToString();
                    }
                }
            }
            return string.Empty;
        }

        #endregion

        #region RestoreTransDB
        /// <summary>
        /// Applies one log backup WITH NORECOVERY; log backups must be applied in sequence, and
        /// RecoverDatabase brings the database online afterwards. Failure text is the full ToString
        /// output.
        /// </summary>
        public string RestoreTransDB(string Location, string DatabaseName, string serverName)
        {
            if (SQLServerInstalled)
            {
                DatabaseName = QuoteName(DatabaseName);
                string command = "RESTORE LOG " + DatabaseName + " FROM DISK = N'" + EscapeLiteral(Location) + "' WITH norecovery";
                using (sqlBackupConnection = new SqlConnection(GetConnectionString(serverName)))
                {
                    SqlCommand cmd = new SqlCommand(command, sqlBackupConnection);
                    try
                    {
                        sqlBackupConnection.Open();
                        cmd.ExecuteNonQuery(); return "Transactional Restoration Done Successfully";
                    }
                    catch (Exception vEx)
                    {
                        CoreStaticMembers.ologger.LogException(vEx.Message, vEx);
                        return vEx.ToString();
                    }
                }
            }
            return string.Empty;
        }

        #endregion

        #region BackupTailLog
        /// <summary>
        /// Backs up the tail of the log to BackUpLocation, which here is the full file path, not a
        /// folder. WITH INIT overwrites backup sets already in that file, and CONTINUE_AFTER_ERROR
        /// lets the backup proceed when the database is damaged.
        /// </summary>
        public string BackupTailLog(string BackUpLocation, string DatabaseName, string serverName)
        {
            if (SQLServerInstalled)
            {
                DatabaseName = QuoteName(DatabaseName);
                string command = "Select @@spid;  BACKUP LOG " + DatabaseName + " TO DISK = N'" + EscapeLiteral(BackUpLocation) + @"'" + " with init , Continue_After_Error";
                using (sqlBackupConnection = new SqlConnection(GetConnectionString(serverName)))
                {
                    SqlCommand cmd = new SqlCommand(command, sqlBackupConnection);
                    try
                    {
                        sqlBackupConnection.Open();
                        cmd.ExecuteNonQuery();
                        return "Tail Log Backup Done Successfully";
                    }
                    catch (Exception vEx) { CoreStaticMembers.ologger.LogException(vEx.Message, vEx); return vEx.Message; }
                }
            }
            return string.Empty;
        }
        #endregion

        #region CloseConnsToDB
        /// <summary>
        /// Puts the database into single-user mode, rolling back and disconnecting other sessions
        /// at once, because restoring over an existing database needs exclusive access. The success
        /// text contains the bracketed name, for example "All Connections to [Sales]Database Closed
        /// Successfully".
        /// </summary>
        public string CloseConnsToDB(string DatabaseName, string serverName)
        {
            if (SQLServerInstalled)
            {
                DatabaseName = QuoteName(DatabaseName);
                string command = "alter database " + DatabaseName + " set single_user with rollback immediate";
                using (sqlBackupConnection = new SqlConnection(GetConnectionString(serverName)))
                {
                    SqlCommand cmd = new SqlCommand(command, sqlBackupConnection);
                    try
                    {
                        sqlBackupConnection.Open();
                        cmd.ExecuteNonQuery();
                        return "All Connections to " + DatabaseName + "Database Closed Successfully";
                    }
                    catch (Exception vEx)
                    {
                        CoreStaticMembers.ologger.LogException(vEx.Message, vEx);
                        return vEx.ToString();
                    }
                }
            }
            return string.Empty;
        }
        #endregion

        #region FillCBDatabases
        /// <summary>
        /// Lists user databases by name and id, leaving out the four system databases. Open runs
        /// outside the try, so connection failures reach the caller; a failing Fill is logged and
        /// returns the same table, which may be empty. Null means SQL Server is missing.
        /// </summary>
        public DataTable FillCBDatabases(string serverName)
        {
            if (SQLServerInstalled)
            {
                string command = "SELECT name, database_id FROM sys.databases Where [name] NOT IN ('master', 'tempdb', 'model', 'msdb')";
                using (sqlBackupConnection = new SqlConnection(GetConnectionString(serverName)))
                {
                    SqlCommand cmd = new SqlCommand(command, sqlBackupConnection);
                    cmd.CommandText = command;
                    sqlBackupConnection.Open();
                    SqlDataAdapter da = new SqlDataAdapter(cmd);
                    DataTable dt = new DataTable();

                    try
                    {
                        da.Fill(dt);
                        return dt;
                    }
                    catch (Exception vEx) { CoreStaticMembers.ologger.LogException(vEx.Message, vEx); return dt; }
                }
            }
            return null;
        }

        #endregion

        #region GetDBCreationDate
        /// <summary>
        /// Returns create_date for the database named Database as text, formatted by ToString under
        /// the current culture. It is empty when no row matches, when the query fails or when SQL
        /// Server is missing; failures at Open are not caught.
        /// </summary>
        public string GetDBCreationDate(string Database, string serverName)
        {
            if (SQLServerInstalled)
            {
                string command = "SELECT create_date FROM sys.databases where name = @name";
                using (sqlBackupConnection = new SqlConnection(GetConnectionString(serverName)))
                {
                    SqlCommand cmd = new SqlCommand(command, sqlBackupConnection);
                    cmd.CommandText = command;
                    cmd.Parameters.AddWithValue("@name", Database ?? string.Empty);
                    sqlBackupConnection.Open();
                    SqlDataAdapter da = new SqlDataAdapter(cmd);
                    DataTable dt = new DataTable();
                    string createDate = "";
                    try
                    {
                        da.Fill(dt);
                        if (dt != null && dt.Rows.Count > 0)
                            createDate = dt.Rows[0][0].ToString();
                    }
                    catch (Exception vEx) { CoreStaticMembers.ologger.LogException(vEx.Message, vEx); }
                    return createDate;
                }
            }
            return string.Empty;
        }

        #endregion

        #region GetDBsSize

        /// <summary>
        /// Returns each user database's name with the sum over all its sys.master_files rows, which
        /// cover data and log files. size counts 8 KB pages, so each page adds 8.0 * 1024 = 8192: a
        /// 128-page data file plus a 64-page log sums to 192 * 8192 = 1,572,864. Returns null when
        /// Fill fails or SQL Server is missing; Open sits outside the try.
        /// </summary>
        public DataTable GetDBsSize(string serverName)
        {
            if (SQLServerInstalled)
            {
                string command = "with fs as (select database_id, size* 8.0 * 1024 size from sys.master_files) select name, (select sum(size) from fs where fs.database_id = db.database_id) DataFileSizeMB from sys.databases db Where [name] NOT IN ('master', 'tempdb', 'model', 'msdb')";
                using (sqlBackupConnection = new SqlConnection(GetConnectionString(serverName)))
                {
                    SqlCommand cmd = new SqlCommand(command, sqlBackupConnection);
                    sqlBackupConnection.Open();
                    cmd.CommandText = command;
                    SqlDataAdapter da = new SqlDataAdapter(cmd);
                    DataTable dt = new DataTable();
                    try
                    {
                        da.Fill(dt);
                        return dt;
                    }
                    catch (Exception vEx)
                    {
                        CoreStaticMembers.ologger.LogException(vEx.Message, vEx);
                        return null;
                    }
                }
            }
            return null;
        }
        #endregion

        #region GetBKPPercentComplete
        /// <summary>
        /// Reads the server's percent_complete for a running backup of DBName, matched through
        /// DB_ID. Only requests whose command is 'BACKUP DATABASE' match, so log backups read as 0.
        /// With no running backup, a failed query or no SQL Server, the result is 0, and the first
        /// row wins if several match.
        /// </summary>
        public double GetBKPPercentComplete(string DBName, string serverName)
        {
            if (SQLServerInstalled)
            {
                string command = String.Format(
                 "SELECT percent_complete " +
                 "FROM sys.dm_exec_requests " +
                 "WHERE command In ('BACKUP DATABASE') and database_id = (select DB_ID (@dbName)) ");
                double Progresspercentage = 0.0;
                using (sqlBackupConnection = new SqlConnection(GetConnectionString(serverName)))
                {
                    SqlCommand cmd = new SqlCommand(command, sqlBackupConnection);
                    cmd.CommandText = command;
                    cmd.Parameters.AddWithValue("@dbName", DBName ?? string.Empty);
                    SqlDataAdapter da = new SqlDataAdapter(cmd);
                    DataTable dt = new DataTable();
                    try
                    {
                        sqlBackupConnection.Open();
                        da.Fill(dt);
                        if (dt != null && dt.Rows.Count > 0)
                            Progresspercentage = Convert.ToDouble(dt.Rows[0][0].ToString());
                        return Progresspercentage;
                    }
                    catch (Exception vEx)
                    {
                        CoreStaticMembers.ologger.LogException(vEx.Message, vEx);
                        return Progresspercentage;
                    }
                }
            }
            return 0;
        }

        #endregion

        #region GetRestorePercentComplete
        /// <summary>
        /// Same reading for restores but with no database filter: if several RESTORE DATABASE
        /// requests run on the server, the first returned row is reported whichever database it
        /// belongs to. Requests with the command 'RESTORE LOG' are not counted.
        /// </summary>
        public double GetRestorePercentComplete(string serverName)
        {
            if (SQLServerInstalled)
            {
                string command = String.Format(
                 "SELECT percent_complete " +
                 "FROM sys.dm_exec_requests " +
                 "WHERE command In ('RESTORE DATABASE')");
                double Progresspercentage = 0.0;
                using (sqlBackupConnection = new SqlConnection(GetConnectionString(serverName)))
                {
                    SqlCommand cmd = new SqlCommand(command, sqlBackupConnection);
                    SqlDataAdapter da = new SqlDataAdapter(cmd);
                    DataTable dt = new DataTable();
                    try
                    {
                        sqlBackupConnection.Open();
                        da.Fill(dt);
                        if (dt != null && dt.Rows.Count > 0)
                            Progresspercentage = Convert.ToDouble(dt.Rows[0][0].ToString());
                        return Progresspercentage;
                    }
                    catch (Exception vEx)
                    {
                        CoreStaticMembers.ologger.LogException(vEx.Message, vEx);
                        return Progresspercentage;
                    }
                }
            }
            return 0;
        }
        #endregion

        #region CheckIfDBNameUsed
        /// <summary>
        /// Reports whether a database named DBName exists on the server reached through the cached
        /// connection string. A failed query is logged and answered true, so an error counts as the
        /// name being taken; false is returned when SQL Server is missing.
        /// </summary>
        public bool CheckIfDBNameUsed(string serverName, string sLogin, string sPassword, string DBName)
        {
            if (SQLServerInstalled)
            {
                string command = "SELECT name, database_id FROM sys.databases where name = @name";
                using (sqlBackupConnection = new SqlConnection(GetConnectionString(serverName)))
                {
                    SqlCommand cmd = new SqlCommand(command, sqlBackupConnection);
                    cmd.CommandText = command;
                    cmd.Parameters.AddWithValue("@name", DBName ?? string.Empty);
                    SqlDataAdapter da = new SqlDataAdapter(cmd);
                    DataTable dt = new DataTable();
                    try
                    {
                        sqlBackupConnection.Open();
                        da.Fill(dt);
                        if (dt != null && dt.Rows.Count > 0)
                            return true;
                        else
                            return false;
                    }
                    catch (Exception vEx)
                    {
                        CoreStaticMembers.ologger.LogException(vEx.Message, vEx);
                        return true;
                    }
                }
            }

            return false;
        }


        #endregion

        #region sConnectToServer
        /// <summary>
        /// Tests a server's settings: it rebuilds the connection string through
        /// BuildConnectionString, which also refreshes the cache, logs it with the password masked,
        /// then opens and closes one connection. Success is reported only if Open completes, and
        /// exception messages are passed back in ResultMessage.
        /// </summary>
        public global::ConnectingData sConnectToServer(ServerAuth server)
        {
            var result = new global::ConnectingData();
            if (!SQLServerInstalled)
            {
                result.ResultMessage = "SQL Server isn't installed";
                result.IsSucceeded = false;
                return result;
            }
            if (!this.BuildConnectionString(server))
            {
                CoreStaticMembers.ologger.LogError("Failed creating connection string");
                result.ResultMessage = "Failed creating connection string";
                result.IsSucceeded = false;
                return result;
            }
            CoreStaticMembers.ologger.LogToFile("Connection string: " + MaskPassword(this.connectionString));
            // Reads the field that the BuildConnectionString call above just set, not the
            // dictionary entry.
            SqlConnection openConnection = new SqlConnection(this.connectionString);
            try
            {
                openConnection.Open();
                result.ResultMessage = "Connection Passed";
                result.IsSucceeded = true;
            }
            catch (Exception obx)
            {
                CoreStaticMembers.ologger.LogException(obx.Message, obx);
                result.ResultMessage = "An exception occured, the exception message is: " + obx.Message;
                result.IsSucceeded = false;
            }
            finally
            {
                // Closes only after a successful Open; after a failed Open the state is not Open.
                if (openConnection.State == ConnectionState.Open)
                {
                    openConnection.Close();
                }
            }
            return result;
        }
        #endregion

        #region KillSession
        public void KillSession(string serverName)
        {
        }

        #endregion
    }
}
