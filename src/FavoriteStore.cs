using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Web.Script.Serialization;
using BrimeZa;

namespace NorleRio
{
    /// <summary>
    /// The ids of the games the user starred for 「我的游戏」, kept per user.
    /// </summary>
    public static class FavoriteStore
    {
        private static readonly string FilePath = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "BrimeZa", "favorites.json");

        private static HashSet<string> _ids;
        private static bool _pruned;

        /// <summary>
        /// games is the catalogue. On the first call the stored ids of games no longer in it are
        /// dropped, so removed games do not linger in the saved list.
        /// </summary>
        public static bool IsFavorite(string id, List<GameEntry> games)
        {
            var ids = Load();
            if (!_pruned && games != null)
            {
                _pruned = true;
                if (ids.RemoveWhere(x => !games.Any(g => g.Id == x)) > 0) Save();
            }
            return !string.IsNullOrEmpty(id) && ids.Contains(id);
        }

        /// <summary>Stars or unstars the game and returns the new state.</summary>
        public static bool Toggle(string id)
        {
            var ids = Load();
            bool now = !ids.Remove(id);
            if (now) ids.Add(id);
            Save();
            return now;
        }

        /// <summary>Read from disk once; a missing or broken file starts an empty set.</summary>
        private static HashSet<string> Load()
        {
            if (_ids != null) return _ids;
            try
            {
                if (File.Exists(FilePath))
                    _ids = new HashSet<string>(new JavaScriptSerializer().Deserialize<List<string>>(File.ReadAllText(FilePath, Encoding.UTF8)) ?? new List<string>());
            }
            catch { }
            if (_ids == null) _ids = new HashSet<string>();
            return _ids;
        }

        private static void Save()
        {
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(FilePath));
                File.WriteAllText(FilePath, new JavaScriptSerializer().Serialize(_ids.ToList()), Encoding.UTF8);
            }
            catch { }
        }
    }
}
