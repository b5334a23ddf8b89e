/*
 * Holds the shared dark palette as static colours and builds a clickable on/off pill from them.
 * CreatePillToggle keeps its state in a local captured by two closures: paint redraws the pill
 * from that state, and the click handler flips it, repaints and then reports the new value.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace NorleRio
{
    /// <summary>
    /// The dark palette shared by every window and panel, and the pill toggle built from it.
    /// </summary>
    public static class DarkTheme
    {
        public static readonly Color BgRoot = Color.FromRgb(7, 10, 18);
        public static readonly Color BgSurface = Color.FromRgb(14, 19, 30);
        public static readonly Color BgCard = Color.FromRgb(19, 25, 39);
        public static readonly Color BgInput = Color.FromRgb(24, 31, 48);
        public static readonly Color BorderSubtle = Color.FromRgb(38, 48, 70);
        public static readonly Color TextPrimary = Color.FromRgb(232, 237, 245);
        public static readonly Color TextMuted = Color.FromRgb(138, 150, 172);
        public static readonly Color BrandGold = Color.FromRgb(245, 190, 60);
        public static readonly Color AccentEmerald = Color.FromRgb(52, 211, 153);
        public static readonly Color AccentCyan = Color.FromRgb(34, 211, 238);
        public static readonly Color AccentDanger = Color.FromRgb(248, 113, 113);

        /// <summary>
        /// A rounded on/off switch. Each click flips it, redraws it and passes the new state on.
        /// </summary>
        public static Border CreatePillToggle(bool initial, Action<bool> onChanged)
        {
            // on lives only in the closures, so each pill keeps its own state without a field.
            bool on = initial;
            var knob = new Border { Width = 16, Height = 16, CornerRadius = new CornerRadius(8), Background = Brushes.White };
            // Corner radii are half the heights (22 → 11, 16 → 8) for round ends; padding 3 leaves
            // a 34 × 16 track, so the knob travels 18 pixels between sides.
            var pill = new Border
            {
                Width = 40, Height = 22, CornerRadius = new CornerRadius(11), Padding = new Thickness(3),
                VerticalAlignment = VerticalAlignment.Center, Cursor = System.Windows.Input.Cursors.Hand, Child = knob
            };
            Action paint = () =>
            {
                // A new brush is made on each paint; emerald means on, the border colour means
                // off.
                pill.Background = new SolidColorBrush(on ? AccentEmerald : BorderSubtle);
                knob.HorizontalAlignment = on ? HorizontalAlignment.Right : HorizontalAlignment.Left;
            };
            // The first paint sets the initial look without calling onChanged.
            paint();
            pill.MouseLeftButtonUp += (s, e) =>
            {
                on = !on;
                paint();
                // onChanged may be null; the pill still flips and repaints.
                if (onChanged != null) onChanged(on);
            };
            return pill;
        }
    }
}
