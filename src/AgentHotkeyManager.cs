/*
 * Manages Win32 global hotkeys registered on one window handle: a Ctrl+Shift+H toggle, a
 * Ctrl+Shift+Y/N pair that answers one prompt, and a set of F1–F12 actions with no modifier.
 * Callers register through the Register methods and then forward the window's messages to
 * HandleMessage, which maps each WM_HOTKEY id back to its stored callback. The two flags and
 * _fkeys record what is live, so Unregister, BindWindow and Dispose can release those ids on the
 * current handle.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace NorleRio {

    /// <summary>
    /// Owns the global Ctrl+Shift hotkeys of one window handle. Y and N are one-shot per prompt,
    /// while H stays registered until unregistered. Trainer option hotkeys are F1–F12 without modifier.
    /// </summary>
    public class AgentHotkeyManager : IDisposable {
        /// <summary>
        /// Ids share one space on the window; function keys take HOTKEY_TRAINER_F1 + n − 1, so F12
        /// gets 9322 and stays clear of 9301–9303.
        /// </summary>
        public const int HOTKEY_AGENT_Y = 9301;
        public const int HOTKEY_AGENT_N = 9302;
        public const int HOTKEY_AGENT_H = 9303;
        public const int HOTKEY_TRAINER_F1 = 9311;
        /// <summary>
        /// MOD_CONTROL (0x0002) combined with MOD_SHIFT (0x0004), as RegisterHotKey expects.
        /// </summary>
        public const uint MOD_CONTROL_SHIFT = 0x0002 | 0x0004;
        /// <summary>
        /// F keys are consecutive virtual keys, so Fn is VK_F1 + n − 1; for example, F5 is 0x74.
        /// </summary>
        public const uint VK_Y = 0x59, VK_N = 0x4E, VK_H = 0x48, VK_F1 = 0x70;
        public const int WM_HOTKEY = 0x0312;

        [DllImport("user32.dll", SetLastError = true)]
        public static extern bool RegisterHotKey(IntPtr hWnd, int id, uint fsModifiers, uint vk);

        [DllImport("user32.dll", SetLastError = true)]
        public static extern bool UnregisterHotKey(IntPtr hWnd, int id);

        private IntPtr _hWnd;
        private Action<string> _answerCallback;
        private Action _toggleHudCallback;
        private bool _hRegistered;
        private bool _ynRegistered;
        private readonly Dictionary<int, Action> _fkeys = new Dictionary<int, Action>();

        public bool IsRegistered {
            get { return _hRegistered || _ynRegistered || _fkeys.Count > 0; }
        }

        public AgentHotkeyManager() { _hWnd = IntPtr.Zero; }
        public AgentHotkeyManager(IntPtr hWnd) { _hWnd = hWnd; }

        public void BindWindow(IntPtr hWnd) {
            // Ids must be released with the handle they were registered on, so changing handles
            // drops every registration first.
            if (IsRegistered && _hWnd != hWnd) Unregister();
            _hWnd = hWnd;
        }

        public bool RegisterHudToggle(Action toggleHudCallback) {
            // A null callback keeps the previous one. Without a handle, the callback is still
            // stored, but nothing is registered and the call returns false.
            if (toggleHudCallback != null) _toggleHudCallback = toggleHudCallback;
            if (_hWnd == IntPtr.Zero) return false;
            if (!_hRegistered)
                _hRegistered = RegisterHotKey(_hWnd, HOTKEY_AGENT_H, MOD_CONTROL_SHIFT, VK_H);
            return _hRegistered;
        }

        public void UnregisterHudToggle() {
            if (_hRegistered && _hWnd != IntPtr.Zero) {
                UnregisterHotKey(_hWnd, HOTKEY_AGENT_H);
                _hRegistered = false;
            }
            _toggleHudCallback = null;
        }

        public bool RegisterConfirmHotkeys(Action<string> answerCallback) {
            if (answerCallback != null) _answerCallback = answerCallback;
            if (_hWnd == IntPtr.Zero) return false;
            if (!_ynRegistered) {
                bool okY = RegisterHotKey(_hWnd, HOTKEY_AGENT_Y, MOD_CONTROL_SHIFT, VK_Y);
                bool okN = RegisterHotKey(_hWnd, HOTKEY_AGENT_N, MOD_CONTROL_SHIFT, VK_N);
                // The pair counts as registered if either key succeeded; unregistering later
                // releases both ids regardless.
                _ynRegistered = okY || okN;
            }
            return _ynRegistered;
        }

        public void UnregisterConfirmHotkeys() {
            _answerCallback = null;
            if (_ynRegistered && _hWnd != IntPtr.Zero) {
                UnregisterHotKey(_hWnd, HOTKEY_AGENT_Y);
                UnregisterHotKey(_hWnd, HOTKEY_AGENT_N);
                _ynRegistered = false;
            }
        }

        /// <summary>
        /// Registers each "F1".."F12" key with its action, replacing the previous set; keys that do
        /// not parse, repeat or fail to register are skipped.
        /// </summary>
        public void RegisterFunctionKeys(IEnumerable<KeyValuePair<string, Action>> keys) {
            UnregisterFunctionKeys();
            if (_hWnd == IntPtr.Zero) return;
            foreach (var k in keys) {
                int n;
                // Accepts "F1" to "F12" in either case. For example, "f3" gives n = 3, while
                // "F13", "Fx" and "F" are skipped.
                if (k.Key == null || k.Key.Length < 2 || char.ToUpperInvariant(k.Key[0]) != 'F' || !int.TryParse(k.Key.Substring(1), out n) || n < 1 || n > 12) continue;
                int id = HOTKEY_TRAINER_F1 + n - 1;
                // The first entry for a key wins, because a repeated id is already in _fkeys. A
                // failed registration adds no entry.
                if (!_fkeys.ContainsKey(id) && RegisterHotKey(_hWnd, id, 0, VK_F1 + (uint)n - 1)) _fkeys[id] = k.Value;
            }
        }

        public void UnregisterFunctionKeys() {
            // Uses the current _hWnd, which is correct because BindWindow unregisters before it
            // changes the handle.
            foreach (int id in _fkeys.Keys) UnregisterHotKey(_hWnd, id);
            _fkeys.Clear();
        }

        public bool Register(Action<string> answerCallback, Action toggleHudCallback = null) {
            bool ok = false;
            // Each part is tried on its own, and the result is true if either one registered.
            if (toggleHudCallback != null) ok = RegisterHudToggle(toggleHudCallback) || ok;
            if (answerCallback != null) ok = RegisterConfirmHotkeys(answerCallback) || ok;
            return ok;
        }

        public void Unregister() {
            UnregisterConfirmHotkeys();
            UnregisterHudToggle();
            UnregisterFunctionKeys();
        }

        public bool HandleMessage(int msg, IntPtr wParam, out string answered) {
            answered = null;
            if (msg != WM_HOTKEY) return false;
            int id = wParam.ToInt32();
            if (id == HOTKEY_AGENT_Y) {
                answered = "是";
                // The callback is captured before UnregisterConfirmHotkeys clears it. This makes
                // the prompt answer only once, and Y/N are already free when the callback runs.
                Action<string> cb = _answerCallback;
                UnregisterConfirmHotkeys();
                if (cb != null) cb(answered);
                return true;
            }
            if (id == HOTKEY_AGENT_N) {
                answered = "否";
                Action<string> cb = _answerCallback;
                UnregisterConfirmHotkeys();
                if (cb != null) cb(answered);
                return true;
            }
            Action fk;
            if (_fkeys.TryGetValue(id, out fk)) {
                fk();
                return true;
            }
            // H is only consumed while a toggle callback is set.
            if (id == HOTKEY_AGENT_H && _toggleHudCallback != null) {
                _toggleHudCallback();
                return true;
            }
            // Returning false tells the caller the message was not one of these hotkeys.
            return false;
        }

        public void Dispose() { Unregister(); }
    }
}
