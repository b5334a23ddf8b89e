namespace NorleRio
{
    /// <summary>
    /// The chosen system avatar, kept per user as the relative asset path
    /// (for example "avatars/avatar_03.png").
    /// </summary>
    public static class AvatarStore
    {
        private const string FileName = "avatar.txt";

        /// <summary>The saved path, or null when none is saved or the file cannot be read.</summary>
        public static string LoadAvatarPath()
        {
            string path = (UserDataFile.ReadText(FileName) ?? "").Trim();
            return path.Length > 0 ? path : null;
        }

        public static void SaveAvatarPath(string relPath)
        {
            UserDataFile.WriteText(FileName, relPath);
        }
    }
}
