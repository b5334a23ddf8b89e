using System;
using System.IO;
using System.Text;

namespace NorleRio
{
    /// <summary>
    /// The chosen system avatar, kept per user as the relative asset path
    /// (for example "avatars/avatar_03.png").
    /// </summary>
    public static class AvatarStore
    {
        private static readonly string FilePath = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "BrimeZa", "avatar.txt");

        /// <summary>The saved path, or null when none is saved or the file cannot be read.</summary>
        public static string LoadAvatarPath()
        {
            try
            {
                if (File.Exists(FilePath))
                {
                    string path = File.ReadAllText(FilePath, Encoding.UTF8).Trim();
                    if (path.Length > 0) return path;
                }
            }
            catch { }
            return null;
        }

        public static void SaveAvatarPath(string relPath)
        {
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(FilePath));
                File.WriteAllText(FilePath, relPath ?? "", Encoding.UTF8);
            }
            catch { }
        }
    }
}
