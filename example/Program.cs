/*
 * Backs up a database, copies the backup into an archive folder capped at maxFileCount files of
 * its extension, then prints each archived file's name and size.
 */
using System;
using System.IO;

namespace RENRAVEL.Utils.SQLBackup.Example
{
    /// <summary>
    /// Arguments: server login password database backupFile archiveFolder maxFileCount
    /// </summary>
    class Program
    {
        static void Main(string[] args)
        {
            // SQLServerInfo takes server, login, database, password, hence args[3] before args[2].
            SQLServerInfo serverInfo = new SQLServerInfo(args[0], args[1], args[3], args[2]);
            new SQLBackupManager().BackupDatabase(serverInfo, args[4], args[3]);
            RollingFileController.CopyRollingFile(args[4], args[5], "*" + Path.GetExtension(args[4]), false, int.Parse(args[6]));
            foreach (string path in Directory.GetFiles(args[5]))
            {
                Console.WriteLine("{0}  {1} bytes", Path.GetFileName(path), new FileInfo(path).Length);
            }
        }
    }
}
