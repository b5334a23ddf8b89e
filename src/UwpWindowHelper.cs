/*
 * Decides through user32 whether a process owns the foreground window, either as its owner or as
 * the owner of one of its child windows, and reports the process id, process name, class and title
 * of the foreground window.
 */
using System;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text;

namespace NorleRio
{
    /// <summary>Foreground-window checks; UWP games run their window in ApplicationFrameHost, so its hosted child is checked too.</summary>
    public static class UwpWindowHelper
    {
        public static bool IsProcessInForeground(int pid)
        {
            IntPtr fgWnd;
            return IsProcessInForeground(pid, out fgWnd);
        }

        public static bool IsProcessInForeground(int pid, out IntPtr fgWnd)
        {
            fgWnd = GetForegroundWindow();
            // A missing foreground window or a pid of 0 or less gives false. The handle found is
            // still passed back through fgWnd.
            if (fgWnd == IntPtr.Zero || pid <= 0) return false;
            uint fgPid;
            GetWindowThreadProcessId(fgWnd, out fgPid);
            if (fgPid == (uint)pid) return true;

            // UWP: the frame window belongs to ApplicationFrameHost, the game's CoreWindow is its child.
            bool hosted = false;
            // The callback returns false at the first child window owned by pid, which ends the
            // enumeration; the captured flag carries the result out.
            EnumChildWindows(fgWnd, (h, l) =>
            {
                uint cp;
                GetWindowThreadProcessId(h, out cp);
                if (cp == (uint)pid) { hosted = true; return false; }
                return true;
            }, IntPtr.Zero);
            return hosted;
        }

        public static void GetForegroundWindowInfo(out uint pid, out string processName, out string className, out string title)
        {
            // Every out value is preset, so when there is no foreground window the caller gets pid
            // 0 and empty strings.
            pid = 0;
            processName = "";
            className = "";
            title = "";
            IntPtr h = GetForegroundWindow();
            if (h == IntPtr.Zero) return;
            GetWindowThreadProcessId(h, out pid);
            var sb = new StringBuilder(256);
            // The buffers hold 256 and 512 characters, so a longer class name or title comes back
            // truncated.
            if (GetClassName(h, sb, sb.Capacity) > 0) className = sb.ToString();
            sb = new StringBuilder(512);
            if (GetWindowText(h, sb, sb.Capacity) > 0) title = sb.ToString();
            // The process may have exited since its window was read; the name then stays "".
            try { processName = Process.GetProcessById((int)pid).ProcessName; } catch { }
        }

        /// <summary>
        /// Matches the callback that EnumChildWindows expects, where returning false stops the
        /// enumeration.
        /// </summary>
        private delegate bool EnumWindowsProc(IntPtr hWnd, IntPtr lParam);

        [DllImport("user32.dll")]
        private static extern IntPtr GetForegroundWindow();

        [DllImport("user32.dll")]
        private static extern uint GetWindowThreadProcessId(IntPtr hWnd, out uint lpdwProcessId);

        [DllImport("user32.dll")]
        private static extern bool EnumChildWindows(IntPtr hWndParent, EnumWindowsProc lpEnumFunc, IntPtr lParam);

        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        private static extern int GetClassName(IntPtr hWnd, StringBuilder lpClassName, int nMaxCount);

        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        private static extern int GetWindowText(IntPtr hWnd, StringBuilder lpString, int nMaxCount);
    }
}
