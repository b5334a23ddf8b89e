using System;
using System.Collections.Generic;
using System.Linq;
using System.Web.Script.Serialization;

namespace NorleRio
{
    /// <summary>
    /// The game names the user has asked a trainer for (催更), kept per user so the urge button
    /// shows its requested state again after a restart.
    /// </summary>
    public static class RequestStore
    {
        private const string FileName = "requests.json";

        private static List<string> _requests;

        /// <summary>Blank names and names already stored (ignoring case and outer spaces) are skipped.</summary>
        public static void AddRequest(string gameName)
        {
            string name = (gameName ?? "").Trim();
            if (name.Length == 0 || IsRequested(name)) return;
            Load().Add(name);
            UserDataFile.WriteText(FileName, new JavaScriptSerializer().Serialize(_requests));
        }

        public static bool IsRequested(string gameName)
        {
            string name = (gameName ?? "").Trim();
            if (name.Length == 0) return false;
            return Load().Any(x => string.Equals(x, name, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>Read from disk once; a missing or broken file starts an empty list.</summary>
        private static List<string> Load()
        {
            if (_requests != null) return _requests;
            try { _requests = new JavaScriptSerializer().Deserialize<List<string>>(UserDataFile.ReadText(FileName) ?? "null"); }
            catch { }
            if (_requests == null) _requests = new List<string>();
            return _requests;
        }
    }
}
