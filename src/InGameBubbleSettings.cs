namespace NorleRio
{
    /// <summary>
    /// Whether the AI bubble is shown over the game. Shared by the settings page and the overlay,
    /// kept per user; on by default.
    /// </summary>
    public static class InGameBubbleSettings
    {
        private const string FileName = "ingame_bubble.txt";

        private static bool? _show;

        public static bool ShowInGameBubble
        {
            get
            {
                if (_show == null) _show = (UserDataFile.ReadText(FileName) ?? "").Trim() != "0";
                return _show.Value;
            }
            set
            {
                _show = value;
                UserDataFile.WriteText(FileName, value ? "1" : "0");
            }
        }
    }
}
