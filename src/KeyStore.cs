/*
 * Reads, writes and deletes one key text file under the user's application data folder. IO and
 * access errors become an empty string, false or nothing, instead of exceptions.
 */
using System;
using System.IO;

namespace PlannerV
{
    // 키는 사용자 앱 데이터 폴더의 PlannerV\key.txt 한 파일에 둔다.
    internal static class KeyStore
    {
        private static string FilePath
        {
            get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "PlannerV", "key.txt"); }
        }

        public static string Load()
        {
            // Trimming lets a file that ends in a newline still load.
            try { return File.Exists(FilePath) ? File.ReadAllText(FilePath).Trim() : ""; }
            catch (IOException) { return ""; }
            catch (UnauthorizedAccessException) { return ""; }
        }

        public static bool Save(string key)
        {
            try
            {
                // Creates the folder first; if a file already has that folder's name, this throws
                // IOException and Save returns false.
                Directory.CreateDirectory(Path.GetDirectoryName(FilePath));
                File.WriteAllText(FilePath, key);
                return true;
            }
            catch (IOException) { return false; }
            catch (UnauthorizedAccessException) { return false; }
        }

        public static void Clear()
        {
            try { File.Delete(FilePath); }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
        }
    }
}
