using System;
using System.IO;
using System.Text;

namespace NorleRio
{
    /// <summary>
    /// Small per-user files under LocalApplicationData\BrimeZa (the folder AppLang keeps its
    /// language in). Reading and writing never throw.
    /// </summary>
    public static class UserDataFile
    {
        private static string PathOf(string name)
        {
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "BrimeZa", name);
        }

        /// <summary>The file's text, or null when it is missing or cannot be read.</summary>
        public static string ReadText(string name)
        {
            try
            {
                string path = PathOf(name);
                return File.Exists(path) ? File.ReadAllText(path, Encoding.UTF8) : null;
            }
            catch { return null; }
        }

        public static void WriteText(string name, string text)
        {
            try
            {
                string path = PathOf(name);
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                File.WriteAllText(path, text ?? "", Encoding.UTF8);
            }
            catch { }
        }
    }
}
