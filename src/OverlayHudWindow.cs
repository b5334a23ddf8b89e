/*
 * Shows a borderless, transparent, always-on-top window over the game that holds a status line and
 * an optional question line. It takes no focus and can be dragged. The static CurrentInstance
 * points to the most recently constructed window and is cleared when that window closes. SetState
 * shows or hides the window, and showing is further gated by
 * InGameBubbleSettings.ShowInGameBubble. UpdateQuestion brings a collapsed window back to Expanded
 * when a question arrives.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace NorleRio
{
    /// <summary>悬浮 HUD 的展开状态</summary>
    public enum BubbleState
    {
        Expanded,
        /// <summary>
        /// Collapsed only hides the window, so the instance and its CurrentInstance reference stay
        /// alive.
        /// </summary>
        Collapsed
    }

    /// <summary>
    /// Topmost overlay that mirrors the agent's progress and questions over the game.
    /// Only one instance is live at a time (CurrentInstance).
    /// </summary>
    public class OverlayHudWindow : Window
    {
        /// <summary>
        /// Each construction replaces this reference, and closing clears it only if it still points
        /// to the closing window.
        /// </summary>
        public static OverlayHudWindow CurrentInstance { get; private set; }

        /// <summary>
        /// Starts as Expanded, but the constructor does not call Show, so the window stays
        /// invisible until it is shown.
        /// </summary>
        public BubbleState CurrentState { get; private set; }

        private readonly TextBlock _statusLbl;
        private readonly TextBlock _questionLbl;
        private readonly Border _body;

        public OverlayHudWindow()
        {
            WindowStyle = WindowStyle.None;
            AllowsTransparency = true;
            Background = Brushes.Transparent;
            Topmost = true;
            ShowInTaskbar = false;
            // Keeps focus with the game when the HUD appears.
            ShowActivated = false;
            ResizeMode = ResizeMode.NoResize;
            SizeToContent = SizeToContent.WidthAndHeight;
            WindowStartupLocation = WindowStartupLocation.Manual;
            // 340 of stack width plus 24 of padding and 2 of border is 366, which leaves about 14
            // px between the HUD and the right edge of the work area.
            Left = SystemParameters.WorkArea.Right - 380;
            Top = SystemParameters.WorkArea.Top + 40;
            FontFamily = new FontFamily("Microsoft YaHei UI, Segoe UI");

            var stack = new StackPanel { Width = 340 };
            _statusLbl = new TextBlock { FontSize = 12, Foreground = new SolidColorBrush(DarkTheme.TextPrimary), TextWrapping = TextWrapping.Wrap };
            _questionLbl = new TextBlock { FontSize = 12.5, FontWeight = FontWeights.SemiBold, Foreground = new SolidColorBrush(DarkTheme.BrandGold), TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 6, 0, 0), Visibility = Visibility.Collapsed };
            stack.Children.Add(_statusLbl);
            stack.Children.Add(_questionLbl);
            _body = new Border
            {
                Background = new SolidColorBrush(Color.FromArgb(225, 14, 19, 30)),
                BorderBrush = new SolidColorBrush(DarkTheme.BorderSubtle),
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(10),
                Padding = new Thickness(12, 8, 12, 8),
                Child = stack
            };
            Content = _body;
            // Dragging moves the HUD; DragMove needs the left button down.
            MouseLeftButtonDown += (s, e) => { if (e.ButtonState == System.Windows.Input.MouseButtonState.Pressed) DragMove(); };
            CurrentState = BubbleState.Expanded;
            CurrentInstance = this;
            Closed += (s, e) => { if (CurrentInstance == this) CurrentInstance = null; };
        }

        /// <summary>Shows the progress / status line.</summary>
        public void UpdateCountdown(string text)
        {
            // Null is shown as empty text.
            _statusLbl.Text = text ?? "";
        }

        /// <summary>Shows a pending question with its hotkey hint; empty text hides it.</summary>
        public void UpdateQuestion(string question, string hint)
        {
            if (string.IsNullOrEmpty(question))
            {
                _questionLbl.Text = "";
                _questionLbl.Visibility = Visibility.Collapsed;
                return;
            }
            // The hint goes on a second line. For example, "Continue?" with hint "F8" gives
            // "Continue?\nF8".
            _questionLbl.Text = question + (string.IsNullOrEmpty(hint) ? "" : "\n" + hint);
            _questionLbl.Visibility = Visibility.Visible;
            if (CurrentState == BubbleState.Collapsed) SetState(BubbleState.Expanded);
        }

        public void SetState(BubbleState state)
        {
            CurrentState = state;
            if (state == BubbleState.Expanded)
            {
                // With the setting off, the state becomes Expanded but the window is neither shown
                // nor hidden.
                if (InGameBubbleSettings.ShowInGameBubble) Show();
            }
            else
            {
                Hide();
            }
        }
    }
}
