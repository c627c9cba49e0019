/*
 * Parses the built connection string back with SqlConnectionStringBuilder and expects server,
 * user, database and a password holding ; and ' unchanged, plus a 30-second connect timeout.
 */
using System.Data.SqlClient;
using Xunit;

namespace RENRAVEL.Utils.SQLBackup.Tests
{
    public class SQLServerInfoTests
    {
        [Fact]
        public void GetConnectionString_CarriesTheLoginDetails()
        {
            SqlConnectionStringBuilder builder = new SqlConnectionStringBuilder(new SQLServerInfo("db.local,1433", "backup", "POPSR", "p;w'd").GetConnectionString());
            Assert.Equal(new object[] { "db.local,1433", "backup", "POPSR", "p;w'd", 30 }, new object[] { builder.DataSource, builder.UserID, builder.InitialCatalog, builder.Password, builder.ConnectTimeout });
        }
    }
}
