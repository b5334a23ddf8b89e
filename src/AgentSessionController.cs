using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Interop;

namespace NorleRio
{
    /// <summary>
    /// AI 会话控制器：持有昵称、AI 会话绑定的主程序、悬浮 HUD 与 Ctrl+Shift+Y/N/H 全局热键。
    /// One instance per main window, reachable from the tool executor via Instance.
    /// </summary>
    public class AgentSessionController
    {
        public static AgentSessionController Instance { get; private set; }

        public string _nickname;
        public string _aiSessionExePath;
        public OverlayHudWindow _activeHudWindow;

        private readonly Window _owner;
        private readonly Action<string> _answerCallback;
        private readonly AgentHotkeyManager _hotkeys = new AgentHotkeyManager();
        private HwndSource _hwndSource;

        public AgentSessionController(Window owner, Action<string> answerCallback)
        {
            _owner = owner;
            _answerCallback = answerCallback;
            Instance = this;
        }

        /// <summary>Hooks WM_HOTKEY of the owner window and registers the HUD toggle (Ctrl+Shift+H).</summary>
        public void AttachWindow()
        {
            IntPtr hwnd = new WindowInteropHelper(_owner).Handle;
            if (hwnd == IntPtr.Zero) return;
            _hwndSource = HwndSource.FromHwnd(hwnd);
            if (_hwndSource != null) _hwndSource.AddHook(WndProc);
            _hotkeys.BindWindow(hwnd);
            _hotkeys.RegisterHudToggle(ToggleHud);
        }

        public void Detach()
        {
            _hotkeys.Dispose();
            if (_hwndSource != null) _hwndSource.RemoveHook(WndProc);
            _hwndSource = null;
            if (_activeHudWindow != null) { try { _activeHudWindow.Close(); } catch { } _activeHudWindow = null; }
            if (Instance == this) Instance = null;
        }

        private IntPtr WndProc(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
        {
            string answered;
            if (_hotkeys.HandleMessage(msg, wParam, out answered)) handled = true;
            return IntPtr.Zero;
        }

        /// <summary>Ctrl+Shift+Y / N answer the pending question with "是" / "否".</summary>
        public void RegisterConfirmHotkeys()
        {
            _hotkeys.RegisterConfirmHotkeys(_answerCallback);
            if (_activeHudWindow != null) _activeHudWindow.UpdateQuestion("AI 正在等待你的回复", "Ctrl+Shift+Y 是 / Ctrl+Shift+N 否");
        }

        public void UnregisterConfirmHotkeys()
        {
            _hotkeys.UnregisterConfirmHotkeys();
        }

        /// <summary>Trainer option hotkeys ("F6" with its toggle); replaces the previous set, an empty one releases them.</summary>
        public void RegisterTrainerHotkeys(IEnumerable<KeyValuePair<string, Action>> keys)
        {
            _hotkeys.RegisterFunctionKeys(keys);
        }

        /// <summary>
        /// Shows a status line in the HUD (created on demand). Safe from any thread.
        /// isQuestion also shows the text as a pending question; playSound plays the notify sound.
        /// </summary>
        public void SetStatus(string text, bool isQuestion, bool playSound)
        {
            _owner.Dispatcher.BeginInvoke(new Action(() =>
            {
                if (_activeHudWindow == null)
                {
                    if (!InGameBubbleSettings.ShowInGameBubble) return;
                    _activeHudWindow = new OverlayHudWindow();
                    _activeHudWindow.Closed += (s, e) => _activeHudWindow = null;
                    _activeHudWindow.Show();
                }
                _activeHudWindow.UpdateCountdown(text);
                if (isQuestion) _activeHudWindow.UpdateQuestion(text, "Ctrl+Shift+Y 是 / Ctrl+Shift+N 否");
                if (playSound) PlayNotifySound();
            }));
        }

        public void PlayNotifySound()
        {
            try { System.Media.SystemSounds.Asterisk.Play(); } catch { }
        }

        private void ToggleHud()
        {
            if (_activeHudWindow == null)
            {
                SetStatus("AI 助手待命中", false, false);
                return;
            }
            _activeHudWindow.SetState(_activeHudWindow.CurrentState == BubbleState.Expanded ? BubbleState.Collapsed : BubbleState.Expanded);
        }
    }
}
