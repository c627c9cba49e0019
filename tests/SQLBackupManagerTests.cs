/*
 * Each test gets a fresh temp data folder holding POPSR's data and log files and a copy database
 * with only a data file. A SqlServerStandIn on a free port serves them with a fixed test login.
 * The tests drive SQLBackupManager through it and check restored file contents, moved files and
 * the error numbers that come back.
 */
using System;
using System.Data.SqlClient;
using System.IO;
using RENRAVEL.Utils.SQLBackup.Stubs;
using Xunit;

namespace RENRAVEL.Utils.SQLBackup.Tests
{
    /// <summary>
    /// The library's calls against the SQL Server stand-in, over the databases POPSR and copy.
    /// </summary>
    public class SQLBackupManagerTests
    {
        private readonly string folder = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
        private readonly SqlServerStandIn server;
        private readonly SQLServerInfo serverInfo;
        private readonly SQLBackupManager manager = new SQLBackupManager();

        public SQLBackupManagerTests()
        {
            Directory.CreateDirectory(folder);
            File.WriteAllText(Data("POPSR.mdf"), "popsr data");
            File.WriteAllText(Data("POPSR_log.ldf"), "popsr log");
            File.WriteAllText(Data("copy.mdf"), "copy data");
            server = new SqlServerStandIn(0, folder, "backup", "s3cret");
            serverInfo = new SQLServerInfo("127.0.0.1," + server.Port, "backup", "master", "s3cret");
        }

        private string Data(string name)
        {
            return Path.Combine(folder, name);
        }

        private static int Number(Action call)
        {
            // Fails the test unless the call throws SqlException, and gives that exception's error
            // number.
            return Assert.Throws<SqlException>(call).Number;
        }

        [Fact]
        public void BackupThenRestore_BringsBackTheDataFile()
        {
            manager.BackupDatabase(serverInfo, Data("popsr.bak"), "POPSR");
            File.WriteAllText(Data("POPSR.mdf"), "changed");
            manager.RestoreDatabase(serverInfo, Data("popsr.bak"), "POPSR");
            // The backup was taken before the data file changed, so the restore must bring back
            // the original text.
            Assert.Equal("popsr data", File.ReadAllText(Data("POPSR.mdf")));
        }

        [Fact]
        public void DuplicateDatabase_MovesPopsrsFilesToTheGivenPaths()
        {
            manager.BackupDatabase(serverInfo, Data("popsr.bak"), "POPSR");
            manager.duplicateDatabase(serverInfo, Data("popsr.bak"), "copy", Data("copy2.mdf"), Data("copy2_log.ldf"));
            Assert.Equal("popsr data", File.ReadAllText(Data("copy2.mdf")));
            Assert.Equal("popsr log", File.ReadAllText(Data("copy2_log.ldf")));
        }

        [Fact]
        public void Errors_ComeBackAsSqlExceptionsWithTheServersNumber()
        {
            TextWriter console = Console.Out;
            StringWriter output = new StringWriter();
            Console.SetOut(output);
            int number = Number(() => manager.BackupDatabase(serverInfo, Data("none.bak"), "none"));
            Console.SetOut(console);
            Assert.Equal(911, number);
            Assert.Contains("Processing Error", output.ToString());
            manager.BackupDatabase(serverInfo, Data("popsr.bak"), "POPSR");
            Assert.Equal(3154, Number(() => manager.RestoreDatabase(serverInfo, Data("popsr.bak"), "copy")));
            // Even after a failed restore, no database may be left in RESTRICTED_USER.
            Assert.Empty(server.Restricted);
            manager.BackupDatabase(serverInfo, Data("copy.bak"), "copy");
            // duplicateDatabase works with POPSR's backup but not with copy's, whose logical files
            // are copy and copy_log, so a MOVE misses and gives 3234.
            Assert.Equal(3234, Number(() => manager.duplicateDatabase(serverInfo, Data("copy.bak"), "copy", Data("a.mdf"), Data("a.ldf"))));
            Assert.Empty(server.Restricted);
            Assert.Equal(18456, Number(() => manager.BackupDatabase(new SQLServerInfo(serverInfo.DataSource, "backup", "master", "wrong"), Data("x.bak"), "POPSR")));
        }
    }
}
