/*
 * Holds SQL Server login details fixed at construction and turns them into a connection string for
 * SQLBackupManager. Each GetConnectionString call builds a fresh SqlConnectionStringBuilder
 * through the virtual GetConnectionStringBuilder, so a subclass can change the settings used.
 */
using System.Data.SqlClient;

namespace RENRAVEL.Utils.SQLBackup
{
    public class SQLServerInfo
    {
        private string dataSource = string.Empty;
        private string loginid = string.Empty; 
        /// <summary>
        /// Used as the initial catalog, the database the connection opens in.
        /// </summary>
        private string category = string.Empty;
        private string loginpassword = string.Empty;

        public string DataSource
        {
            get { return dataSource; }
        }

        public string LoginID
        {
            get { return loginid; }
        }

        public string Category
        {
            get { return category; }
        }

        public string LoginPassword
        {
            get { return loginpassword; }
        }

        public SQLServerInfo(string dataSource, string loginid, string category, string loginpassword)
        {
            this.dataSource = dataSource;
            this.loginid = loginid;
            this.category = category;
            this.loginpassword = loginpassword;
        }

        protected virtual SqlConnectionStringBuilder GetConnectionStringBuilder()
        {
            SqlConnectionStringBuilder builder = new SqlConnectionStringBuilder();
            try
            {
                builder.DataSource = this.dataSource;
                builder.UserID = this.loginid;
                builder.InitialCatalog = this.category;
                builder.Password = this.loginpassword;
                // Seconds to wait while opening a connection before failing.
                builder.ConnectTimeout = 30;
                builder.AsynchronousProcessing = true;
                // Keeps the password in the connection's ConnectionString after it opens, instead
                // of stripping it.
                builder.PersistSecurityInfo = true;
            }
            catch
            {
                throw;
            }

            return builder;
        }

        public string GetConnectionString()
        {
            return this.GetConnectionStringBuilder().ToString();
        }
    }
}
