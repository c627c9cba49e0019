/*
 * Copies one file into a directory that acts as a rolling store capped by a file count.
 * CopyRollingFile checks the source and the target directory, then either overwrites or skips a
 * same-named copy, or adds the new copy. When the store already holds maxFileCount files matching
 * searchPattern, it also deletes the file FindOldFile picks by earliest creation time.
 * FindOldDateIndex runs the same earliest-wins search over an array of times and returns a
 * position instead of a path.
 */
using System;
using System.IO;

namespace RENRAVEL.Utils.SQLBackup
{
    static public class RollingFileController
    {
        static public void CopyRollingFile(string targetFileFullPath
            , string targetDirectoryFullPath
            , string searchPattern
            , bool isOverWrite
            , int maxFileCount)
        {
            try
            {
                // A missing source is not an error: the method returns without touching the target
                // directory.
                if (!File.Exists(targetFileFullPath)) return;
                if (!Directory.Exists(targetDirectoryFullPath)) Directory.CreateDirectory(targetDirectoryFullPath);

                // The list is taken before the copy, so the new file is not counted; with
                // maxFileCount 3 and three matching files, the new one is copied and the oldest of
                // the three is deleted.
                string[] filePath = Directory.GetFiles(targetDirectoryFullPath, searchPattern, System.IO.SearchOption.TopDirectoryOnly);
                string fileName = Path.GetFileName(targetFileFullPath);
                string oldFilePath;

                if (File.Exists(Path.Combine(targetDirectoryFullPath, fileName)))
                {
                    if (isOverWrite)
                    {
                        File.Copy(targetFileFullPath, Path.Combine(targetDirectoryFullPath, fileName), true);
                    }
                    // A same-named file never counts toward the limit: nothing is deleted, and
                    // without isOverWrite the existing copy is kept.
                    return;
                }
                else
                {
                    if (filePath.Length >= maxFileCount)
                    {
                        oldFilePath = FindOldFile(filePath);
                        File.Copy(targetFileFullPath, Path.Combine(targetDirectoryFullPath, fileName), true);
                        // The path is empty only when the list held no files, which reaches this
                        // branch only if maxFileCount is zero or less; then nothing is deleted.
                        if (!string.IsNullOrEmpty(oldFilePath)) File.Delete(oldFilePath);
                    }
                    else
                    {
                        File.Copy(targetFileFullPath, Path.Combine(targetDirectoryFullPath, fileName), true);
                    }
                }


            }
            catch
            {                
                throw;
            }
        }

        static public string FindOldFile(string[] filePath)
        {
            string resultFilePath=string.Empty;
            foreach (string path in filePath)
            {                
                // The first path seeds the result; later ones replace it only when strictly older,
                // so ties keep the earlier entry in the array.
                if (string.IsNullOrEmpty(resultFilePath))
                {
                    resultFilePath = path;
                }
                else
                {
                    DateTime fileDate = File.GetCreationTime(resultFilePath);
                    DateTime compareDate = File.GetCreationTime(path);

                    if (fileDate.CompareTo(compareDate) > 0)
                    {
                        resultFilePath = path;
                    }
                }
            }
            return resultFilePath;
        }

        static public int FindOldDateIndex(DateTime[] dateTime)
        {
            int indexResult = -1;
            DateTime resultDateTime = DateTime.Now;
            for (int indexCount = 0; indexCount < dateTime.Length; indexCount++)
            {
                // An empty array returns -1; for times {10:00, 08:00, 08:00} the result is 1,
                // because the strict comparison keeps the first of equal times.
                if (indexResult < 0)
                {
                    indexResult = indexCount;
                    resultDateTime = dateTime[indexCount];
                }
                else
                {
                    if (resultDateTime.CompareTo(dateTime[indexCount]) > 0)
                    {
                        indexResult = indexCount;
                        resultDateTime = dateTime[indexCount];
                    }
                }
            }
            return indexResult;
        }       
    }
}
