/*
 * Tests RollingFileController's archive copying and its oldest-file helpers, each test in its own
 * random temp folder with an archive subfolder. Write creates the named files a pause apart so
 * that their times rank them in the order written. It stores each file's own path as its content
 * so that a copy can be traced to its source. Archived gives the archive's file names sorted for
 * comparison.
 */
using System;
using System.IO;
using System.Threading;
using Xunit;

namespace RENRAVEL.Utils.SQLBackup.Tests
{
    public class RollingFileControllerTests
    {
        private readonly string folder = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());

        private string Archive
        {
            get { return Path.Combine(folder, "archive"); }
        }

        /// <summary>
        /// Writes the files a pause apart, oldest first: under Mono the creation time is the last write time.
        /// </summary>
        private string[] Write(params string[] names)
        {
            // CreateDirectory also makes the test folder, so names starting with archive/ land in
            // the archive.
            Directory.CreateDirectory(Archive);
            for (int i = 0; i < names.Length; i++)
            {
                Thread.Sleep(30);
                File.WriteAllText(names[i] = Path.Combine(folder, names[i]), names[i]);
            }
            return names;
        }

        private string[] Archived()
        {
            string[] names = Array.ConvertAll(Directory.GetFiles(Archive), Path.GetFileName);
            Array.Sort(names);
            return names;
        }

        [Fact]
        public void CopyRollingFile_CopiesIntoTheFolderItCreates()
        {
            string source = Write("new.bak")[0];
            // Write made the archive folder; removing it while it is still empty makes
            // CopyRollingFile create it.
            Directory.Delete(Archive);
            RollingFileController.CopyRollingFile(source, Archive, "*.bak", false, 3);
            Assert.Equal(source, File.ReadAllText(Path.Combine(Archive, "new.bak")));
        }

        [Fact]
        public void CopyRollingFile_AtTheCountDeletesTheOldestAndKeepsTheRest()
        {
            string[] paths = Write("archive/a.bak", "archive/b.bak", "archive/c.txt", "new.bak");
            RollingFileController.CopyRollingFile(paths[3], Archive, "*.bak", false, 2);
            // At the count of two .bak files, a.bak, the oldest, goes, while c.txt stays because
            // it is outside *.bak.
            Assert.Equal(new[] { "b.bak", "c.txt", "new.bak" }, Archived());
        }

        [Fact]
        public void CopyRollingFile_ReplacesASameNamedFileOnlyWithOverWrite()
        {
            string[] paths = Write("archive/a.bak", "archive/new.bak", "new.bak");
            RollingFileController.CopyRollingFile(paths[2], Archive, "*.bak", false, 2);
            Assert.Equal(paths[1], File.ReadAllText(paths[1]));
            RollingFileController.CopyRollingFile(paths[2], Archive, "*.bak", true, 2);
            Assert.Equal(paths[2], File.ReadAllText(paths[1]));
            // a.bak survives both calls even though two .bak files were already archived.
            Assert.Equal(new[] { "a.bak", "new.bak" }, Archived());
        }

        [Fact]
        public void CopyRollingFile_CopiesNothingFromAMissingSource()
        {
            RollingFileController.CopyRollingFile(Path.Combine(folder, "missing.bak"), Archive, "*.bak", false, 2);
            // Not even the archive folder is created.
            Assert.False(Directory.Exists(Archive));
        }

        [Fact]
        public void FindOld_GivesTheEarliest()
        {
            string[] paths = Write("b.bak", "a.bak", "c.bak");
            // b.bak was written first, so it is oldest wherever it sits in the array; among May 2,
            // 1 and 3 the earliest is index 1.
            Assert.Equal(paths[0], RollingFileController.FindOldFile(new[] { paths[2], paths[0], paths[1] }));
            Assert.Equal(1, RollingFileController.FindOldDateIndex(new[] { new DateTime(2024, 5, 2), new DateTime(2024, 5, 1), new DateTime(2024, 5, 3) }));
        }

        [Fact]
        public void FindOld_TieGoesToTheFirstAndEmptyGivesNothing()
        {
            DateTime day = new DateTime(2024, 5, 1);
            string[] paths = Write("a.bak", "b.bak");
            File.SetLastWriteTime(paths[0], day);
            File.SetLastWriteTime(paths[1], day);
            // With equal times the first entry wins: paths[1] here, and index 1 rather than 2
            // among the dates.
            Assert.Equal(paths[1], RollingFileController.FindOldFile(new[] { paths[1], paths[0] }));
            Assert.Equal(1, RollingFileController.FindOldDateIndex(new[] { day.AddDays(1), day, day }));
            Assert.Equal(string.Empty, RollingFileController.FindOldFile(new string[0]));
            Assert.Equal(-1, RollingFileController.FindOldDateIndex(new DateTime[0]));
        }
    }
}
