using System;
using System.IO;
using System.Text;

namespace NorleRio
{
    /// <summary>
    /// Whether the AI bubble is shown over the game. Shared by the settings page and the overlay,
    /// kept per user; on by default.
    /// </summary>
    public static class InGameBubbleSettings
    {
        private static readonly string FilePath = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "BrimeZa", "ingame_bubble.txt");

        private static bool? _show;

        public static bool ShowInGameBubble
        {
            get
            {
                if (_show == null)
                {
                    _show = true;
                    try
                    {
                        if (File.Exists(FilePath))
                            _show = File.ReadAllText(FilePath, Encoding.UTF8).Trim() != "0";
                    }
                    catch { }
                }
                return _show.Value;
            }
            set
            {
                _show = value;
                try
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(FilePath));
                    File.WriteAllText(FilePath, value ? "1" : "0", Encoding.UTF8);
                }
                catch { }
            }
        }
    }
}
