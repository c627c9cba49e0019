/*
 * Backs up, restores and copies SQL Server databases by sending one T-SQL batch per call over a
 * connection built from a SQLServerInfo. Database names enter the text only through
 * QuoteIdentifier, while file paths travel as parameters, with null replaced by an empty string.
 * The restore and duplicate batches first switch the database to RESTRICTED_USER, rolling back
 * other sessions, and end by setting it back to MULTI_USER; on failure SetMultiUser reruns that
 * last step on the same connection before the error is rethrown. Each method closes and disposes
 * its connection in finally.
 */
using System;
using System.Text;
using System.Data.SqlClient;

namespace RENRAVEL.Utils.SQLBackup
{
    public class SQLBackupManager
    {
        public void BackupDatabase(SQLServerInfo serverInfo, string backupPath, string databaseName)
        {
            SqlConnection oConn = new SqlConnection(serverInfo.GetConnectionString());
            SqlCommand oComm = oConn.CreateCommand();
            // INIT overwrites backup sets already in the target file, so each run leaves one
            // backup there; SKIP bypasses expiration checks on those sets, and STATS sends
            // progress messages.
            oComm.CommandText = string.Format("BACKUP DATABASE {0} TO DISK = @backupPath WITH STATS, INIT, SKIP", QuoteIdentifier(databaseName));
            oComm.Parameters.AddWithValue("@backupPath", backupPath ?? string.Empty);
            // 0: no time limit, as backups of large databases can take hours.
            oComm.CommandTimeout = 0;
            oComm.CommandType = System.Data.CommandType.Text;
            try
            {                  
                oConn.Open();
                oComm.ExecuteNonQuery();
            }
            catch
            {

                // Writes a fixed message to the console, then rethrows the original exception
                // unchanged.
                Console.WriteLine("Processing Error");
                throw;
            }
            finally
            {
                if (oConn.State != System.Data.ConnectionState.Closed) oConn.Close();
                oConn.Dispose();
            }
        }
        public void RestoreDatabase(SQLServerInfo serverInfo, string backupPath, string databaseName)
        {
            SqlConnection oConn = new SqlConnection(serverInfo.GetConnectionString());
            SqlCommand oComm = oConn.CreateCommand();
            StringBuilder sb = new StringBuilder();
            // The session moves to master so this connection is not itself using the database
            // being restored.
            sb.AppendLine("USE MASTER");            
            sb.AppendLine(string.Format("ALTER DATABASE {0} SET RESTRICTED_USER WITH ROLLBACK IMMEDIATE", QuoteIdentifier(databaseName)));
            sb.AppendLine(string.Format("RESTORE DATABASE {0} FROM DISK=@backupPath WITH RECOVERY", QuoteIdentifier(databaseName)));
            sb.AppendLine(string.Format("ALTER DATABASE {0} SET MULTI_USER", QuoteIdentifier(databaseName)));
            oComm.CommandText = sb.ToString();
            oComm.Parameters.AddWithValue("@backupPath", backupPath ?? string.Empty);
            oComm.CommandTimeout = 0;
            oComm.CommandType = System.Data.CommandType.Text;
            try
            {
                oConn.Open();
                oComm.ExecuteNonQuery();
            }
            catch
            {
                // Reuses the failed command and its connection; if Open itself threw, the
                // connection is not open and SetMultiUser does nothing.
                SetMultiUser(oComm, databaseName);
                throw;
            }
            finally
            {
                if (oConn.State != System.Data.ConnectionState.Closed) oConn.Close();
                oConn.Dispose();
            }
        }

        public void duplicateDatabase(SQLServerInfo serverInfo, string backupFileName, string databaseName, string dataName, string logName)
        {
            SqlConnection oConn = new SqlConnection(serverInfo.GetConnectionString());
            SqlCommand oComm = oConn.CreateCommand();
            StringBuilder sb = new StringBuilder();
            sb.AppendLine("USE MASTER");
            sb.AppendLine(string.Format("ALTER DATABASE {0} SET RESTRICTED_USER WITH ROLLBACK IMMEDIATE", QuoteIdentifier(databaseName)));
            sb.AppendLine(string.Format("RESTORE DATABASE {0} FROM DISK=@backupFileName", QuoteIdentifier(databaseName)));
            // REPLACE lets the restore overwrite an existing database of this name, and the MOVE
            // clauses place the backup's logical files POPSR and POPSR_LOG at the paths given in
            // dataName and logName.
            sb.AppendLine(" WITH RECOVERY, REPLACE");
            sb.AppendLine(", MOVE 'POPSR' TO @dataName");
            sb.AppendLine(", MOVE 'POPSR_LOG' TO @logName");
            sb.AppendLine(string.Format("ALTER DATABASE {0} SET MULTI_USER", QuoteIdentifier(databaseName)));
            oComm.CommandText = sb.ToString();
            oComm.Parameters.AddWithValue("@backupFileName", backupFileName ?? string.Empty);
            oComm.Parameters.AddWithValue("@dataName", dataName ?? string.Empty);
            oComm.Parameters.AddWithValue("@logName", logName ?? string.Empty);
            oComm.CommandTimeout = 0;
            oComm.CommandType = System.Data.CommandType.Text;
            try
            {
                oConn.Open();
                oComm.ExecuteNonQuery();
            }
            catch
            {
                SetMultiUser(oComm, databaseName);
                throw;
            }
            finally
            {
                if (oConn.State != System.Data.ConnectionState.Closed) oConn.Close();
                oConn.Dispose();
            }
        }

        /// <summary>
        /// Runs the MULTI_USER line that a failed RESTORE never reached; the first error stays the
        /// caller's.
        /// </summary>
        private static void SetMultiUser(SqlCommand oComm, string databaseName)
        {
            if (oComm.Connection.State != System.Data.ConnectionState.Open) return;
            oComm.CommandText = string.Format("ALTER DATABASE {0} SET MULTI_USER", QuoteIdentifier(databaseName));
            try
            {
                // Any SqlException here is swallowed so the caller sees the restore's error rather
                // than this one; the command still carries its earlier parameters, which this text
                // does not use.
                oComm.ExecuteNonQuery();
            }
            catch (SqlException)
            {
            }
        }

        private static string QuoteIdentifier(string name)
        {
            // Wraps the name in brackets and doubles each closing bracket, so a]b becomes [a]]b]
            // and cannot end the identifier early; null gives [].
            return "[" + (name ?? string.Empty).Replace("]", "]]") + "]";
        }
    }
}
