using System;
using System.Collections.Generic;
using System.Linq;
using System.Web.Script.Serialization;
using BrimeZa;

namespace NorleRio
{
    /// <summary>
    /// The ids of the games the user starred for 「我的游戏」, kept per user.
    /// </summary>
    public static class FavoriteStore
    {
        private const string FileName = "favorites.json";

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
            try { _ids = new HashSet<string>(new JavaScriptSerializer().Deserialize<List<string>>(UserDataFile.ReadText(FileName) ?? "[]") ?? new List<string>()); }
            catch { }
            if (_ids == null) _ids = new HashSet<string>();
            return _ids;
        }

        private static void Save()
        {
            UserDataFile.WriteText(FileName, new JavaScriptSerializer().Serialize(_ids.ToList()));
        }
    }
}
