using System;
using System.Collections.Generic;
using System.IO;

namespace NorleRio
{
    /// <summary>One static candidate sent to the AI trainer generator.</summary>
    public class BinaryCandidateHint
    {
        public string Module;
        public string Arch;
        public string Symbol;
        public string Rva;
        public string AobPattern;
        public string ContextHex;
    }

    /// <summary>Local helpers that pick the game's executable from disk.</summary>
    public static class LocalBinaryAnalyzer
    {
        private static readonly string[] SkipNameParts =
        {
            "unins", "setup", "install", "redist", "vc_redist", "vcredist", "dxsetup", "crashhandler", "crashreport",
            "crashpad", "easyanticheat", "battleye", "beservice", "launcher", "updater", "bugreport", "cefprocess", "helper"
        };

        /// <summary>Process name as Process.GetProcessesByName takes it (file name without ".exe").</summary>
        public static string GetProcessLookupName(string exePath)
        {
            if (string.IsNullOrEmpty(exePath)) return "";
            return Path.GetFileNameWithoutExtension(exePath.Trim());
        }

        /// <summary>
        /// Picks the main game executable under gameDir: PE files of any size (LoadImage headersOnly)
        /// that are not installers, crash reporters, anti-cheat services or launchers; an Unreal
        /// "-Shipping.exe" wins, otherwise the largest file. Returns "" when none fits.
        /// </summary>
        public static string DetectMainGameExecutable(string gameDir, out string message, out string detail)
        {
            message = "";
            detail = "";
            if (string.IsNullOrEmpty(gameDir) || !Directory.Exists(gameDir))
            {
                message = "游戏目录不存在";
                return "";
            }

            string[] files;
            try { files = Directory.GetFiles(gameDir, "*.exe", SearchOption.AllDirectories); }
            catch (Exception ex)
            {
                message = "无法遍历游戏目录: " + ex.Message;
                return "";
            }

            string best = null;
            long bestScore = -1;
            var lines = new List<string>();
            foreach (string f in files)
            {
                string name = Path.GetFileName(f).ToLowerInvariant();
                bool skip = false;
                foreach (string s in SkipNameParts) if (name.Contains(s)) { skip = true; break; }
                if (skip) continue;

                long size;
                try { size = new FileInfo(f).Length; } catch { continue; }
                string err;
                var img = StaticPeAnalyzer.LoadImage(f, out err, true);
                if (img == null) continue;

                // Shipping builds rank above every other file; size ranks the rest.
                long score = size + (name.EndsWith("-shipping.exe") ? (1L << 40) : 0);
                lines.Add(Path.GetFileName(f) + " (" + (img.Is64Bit ? "x64" : "x86") + ", " + Math.Round(size / 1048576.0, 2) + " MB)");
                if (score > bestScore)
                {
                    bestScore = score;
                    best = f;
                }
            }

            detail = string.Join("\n", lines);
            if (best == null)
            {
                message = "未在游戏目录中找到可用的主程序";
                return "";
            }
            message = "已识别主程序: " + Path.GetFileName(best) + "（共 " + lines.Count + " 个候选）";
            return best;
        }
    }
}
