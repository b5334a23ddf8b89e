using System.Windows.Media;

namespace BrimeZa
{
    /// <summary>
    /// One game of the library catalogue (src/games.json). CoverImage is loaded from Cover at
    /// start and stays null when the cover file is missing.
    /// </summary>
    public class GameEntry
    {
        public string Id { get; set; }
        public string DisplayName { get; set; }
        public string EnglishName { get; set; }
        /// <summary>Must equal one of the category chip texts, e.g. "RPG 角色扮演".</summary>
        public string Category { get; set; }
        /// <summary>Process name without ".exe", as Process.GetProcessesByName takes it.</summary>
        public string ProcessName { get; set; }
        public bool IsSupported { get; set; }
        /// <summary>Cover path relative to the assets folder.</summary>
        public string Cover { get; set; }
        public ImageSource CoverImage { get; set; }
    }
}
