using System;
using System.Collections.Generic;

namespace NorleRio
{
    /// <summary>Rules that drop false candidates while tracking a progress value.</summary>
    public static class ProgressCandidateFilter
    {
        private static readonly string[] ExcludedModules =
        {
            "ntdll.dll", "kernel32.dll", "kernelbase.dll", "user32.dll", "win32u.dll", "gdi32.dll", "gdi32full.dll",
            "msvcrt.dll", "ucrtbase.dll", "combase.dll", "ws2_32.dll", "d3d9.dll", "d3d11.dll", "d3d12.dll", "dxgi.dll", "opengl32.dll"
        };

        private static readonly string[] ExcludedPrefixes = { "vcruntime", "msvcp", "api-ms-win-", "nvwgf", "nvoglv", "atidxx", "amdxx", "igd" };

        /// <summary>
        /// A value is a clock when, over at least 3 sampling steps, it moves by about one sampling
        /// interval every step (seconds, ±20 %) or by about the interval in milliseconds. The first
        /// two steps (initial scan value → streaming-scan value → first reading) are skipped since
        /// they are not on the sampling cadence.
        /// </summary>
        public static bool IsTimerHistory(List<double> hist, double intervalSeconds)
        {
            if (hist == null || hist.Count < 6 || intervalSeconds <= 0) return false;
            int sign = 0;
            bool sec = true, ms = true;
            for (int i = 3; i < hist.Count; i++)
            {
                double d = hist[i] - hist[i - 1];
                int s = Math.Sign(d);
                if (s == 0 || (sign != 0 && s != sign)) return false;
                sign = s;
                double a = Math.Abs(d);
                if (Math.Abs(a - intervalSeconds) > intervalSeconds * 0.2) sec = false;
                if (Math.Abs(a - intervalSeconds * 1000) > intervalSeconds * 200) ms = false;
            }
            return sec || ms;
        }

        /// <summary>System, C runtime and graphics-driver modules never hold the game's own writer.</summary>
        public static bool IsExcludedWriterModule(string moduleName)
        {
            if (string.IsNullOrEmpty(moduleName)) return false;
            string m = moduleName.Trim().ToLowerInvariant();
            foreach (string e in ExcludedModules) if (m == e) return true;
            foreach (string p in ExcludedPrefixes) if (m.StartsWith(p)) return true;
            return false;
        }

        /// <summary>Writes through RSP/ESP/RBP/EBP go to stack locals, not to the persistent value.</summary>
        public static bool IsStackAddressing(string disasmText)
        {
            if (string.IsNullOrEmpty(disasmText)) return false;
            string t = disasmText.ToLowerInvariant();
            return t.Contains("[rsp") || t.Contains("[esp") || t.Contains("[rbp") || t.Contains("[ebp");
        }
    }
}
