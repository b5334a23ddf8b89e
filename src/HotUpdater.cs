/*
 * Checks a server manifest for a newer build and, on request, downloads it beside the running
 * executable, optionally checks its SHA-256, swaps it in by renaming and restarts.
 * CheckForUpdateAsync does its network work on the thread pool and only compares versions.
 * DownloadAndApplyUpdateAsync takes the manifest that check returned, reports progress text
 * through a callback and returns null or an error message instead of throwing. ShowUpdateDialog
 * only displays the manifest and does not start the install.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace NorleRio
{
    /// <summary>Outcome of one update check.</summary>
    public class UpdateCheckResult
    {
        /// <summary>False when the server could not be reached or answered nonsense.</summary>
        public bool Success { get; set; }
        /// <summary>
        /// Meaningful only when Success is true; false otherwise.
        /// </summary>
        public bool HasUpdate { get; set; }
        /// <summary>The server's latest manifest; set whenever Success is true.</summary>
        public UpdateManifest Manifest { get; set; }
    }

    /// <summary>
    /// 在线热更新：从云端 /api/update/latest 取最新清单，下载新的主程序替换当前 exe 后重启。
    /// </summary>
    public static class HotUpdater
    {
        /// <summary>The running version, as shown on the settings page.</summary>
        public const string CurrentVersion = "1.5.72";

        public static Task<UpdateCheckResult> CheckForUpdateAsync()
        {
            // All work runs on a pool thread and each exception becomes Success = false, so the
            // returned task does not fault.
            return Task.Run(() =>
            {
                UpdateCheckResult result = new UpdateCheckResult();
                try
                {
                    // TLS 1.2 is added to whatever protocols are already enabled rather than
                    // replacing them.
                    ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;
                    using (WebClient wc = new WebClient())
                    {
                        wc.Encoding = Encoding.UTF8;
                        string s = wc.DownloadString(CryptoLicense.GetServerBaseUrl() + "/api/update/latest");
                        UpdateManifest m = new JavaScriptSerializer().Deserialize<UpdateManifest>(s);
                        // A manifest without a version counts as a failed check and leaves Success
                        // false.
                        if (m == null || string.IsNullOrWhiteSpace(m.version))
                            return result;
                        result.Success = true;
                        result.Manifest = m;
                        result.HasUpdate = IsNewer(m.version, CurrentVersion);
                    }
                }
                catch { result.Success = false; }
                return result;
            });
        }

        /// <summary>True when remote (e.g. "1.6.0" or "v1.6.0") is a higher version than local.</summary>
        private static bool IsNewer(string remote, string local)
        {
            Version r, l;
            // Example: "v1.5.100" against "1.5.72" parses to 1.5.100 and 1.5.72 and compares part
            // by part, so 100 > 72 makes it newer, unlike a text comparison.
            if (!Version.TryParse((remote ?? "").Trim().TrimStart('v', 'V'), out r)) return false;
            // An unreadable remote never offers an update; an unreadable local version treats any
            // valid remote as newer.
            if (!Version.TryParse((local ?? "").Trim().TrimStart('v', 'V'), out l)) return true;
            return r > l;
        }

        /// <summary>
        /// Downloads manifest.url, checks sha256 when the manifest gives one, swaps it in for the
        /// running exe and restarts. Returns null on success, else the error text for the user.
        /// </summary>
        public static async Task<string> DownloadAndApplyUpdateAsync(UpdateManifest manifest, Action<string> progress)
        {
            if (manifest == null || string.IsNullOrWhiteSpace(manifest.url))
                return "更新清单无效：缺少下载地址";
            Action<string> report = progress ?? (_ => { });
            // The .new and .old files sit beside the running executable, so that folder must be
            // writable.
            string exePath = Process.GetCurrentProcess().MainModule.FileName;
            string newPath = exePath + ".new";
            string oldPath = exePath + ".old";
            try
            {
                string url = manifest.url;
                // A relative url is joined to the server base; "/files/app.exe" and
                // "files/app.exe" both give base + "/files/app.exe".
                if (!url.StartsWith("http://", StringComparison.OrdinalIgnoreCase) && !url.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
                    url = CryptoLicense.GetServerBaseUrl() + "/" + url.TrimStart('/');

                ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;
                report("正在下载更新 0%");
                using (WebClient wc = new WebClient())
                {
                    wc.DownloadProgressChanged += (s, e) => report("正在下载更新 " + e.ProgressPercentage + "%");
                    await wc.DownloadFileTaskAsync(new Uri(url), newPath);
                }

                // With no sha256 in the manifest the file is installed unchecked.
                if (!string.IsNullOrWhiteSpace(manifest.sha256))
                {
                    report("正在校验更新文件...");
                    // Hashing runs on a pool thread; the result is compared ignoring case and the
                    // manifest value's surrounding spaces.
                    string hash = await Task.Run(() => ComputeSha256Hex(newPath));
                    if (!string.Equals(hash, manifest.sha256.Trim(), StringComparison.OrdinalIgnoreCase))
                    {
                        File.Delete(newPath);
                        return "更新文件校验失败，请重试";
                    }
                }

                report("正在安装更新，即将重启...");
                // A running exe cannot be overwritten but can be renamed; the .old copy left by
                // the previous update is no longer in use and is removed first.
                if (File.Exists(oldPath)) File.Delete(oldPath);
                File.Move(exePath, oldPath);
                try
                {
                    // If the new file cannot be moved in, the old exe is renamed back before
                    // rethrowing, so a failed swap leaves the old version in place.
                    File.Move(newPath, exePath);
                }
                catch
                {
                    File.Move(oldPath, exePath);
                    throw;
                }

                // The new process starts before this one shuts down; shutdown is queued on the
                // dispatcher, so the caller still receives null first.
                Process.Start(new ProcessStartInfo(exePath) { UseShellExecute = true, WorkingDirectory = Path.GetDirectoryName(exePath) });
                if (Application.Current != null)
                    Application.Current.Dispatcher.BeginInvoke((Action)(() => Application.Current.Shutdown()));
                return null;
            }
            catch (Exception ex)
            {
                // Any failure removes a partial or rejected download; errors while deleting are
                // ignored.
                try { if (File.Exists(newPath)) File.Delete(newPath); } catch { }
                // The exception text goes into the returned message instead of being thrown.
                return "更新失败: " + ex.Message;
            }
        }

        private static string ComputeSha256Hex(string path)
        {
            using (SHA256 sha = SHA256.Create())
            using (FileStream fs = File.OpenRead(path))
            {
                // Two lowercase hex digits per byte, 64 characters for SHA-256, matching the
                // case-insensitive check above.
                byte[] h = sha.ComputeHash(fs);
                StringBuilder sb = new StringBuilder(h.Length * 2);
                foreach (byte b in h) sb.Append(b.ToString("x2"));
                return sb.ToString();
            }
        }

        /// <summary>Shows the new version and its notes; installing is left to the 「立即更新」 button.</summary>
        public static void ShowUpdateDialog(Window owner, UpdateManifest manifest)
        {
            // A null manifest shows nothing.
            if (manifest == null) return;
            Window dlg = new Window
            {
                Title = "发现新版本",
                Width = 420,
                SizeToContent = SizeToContent.Height,
                ResizeMode = ResizeMode.NoResize,
                WindowStartupLocation = owner != null ? WindowStartupLocation.CenterOwner : WindowStartupLocation.CenterScreen,
                Background = new SolidColorBrush(DarkTheme.BgSurface),
                ShowInTaskbar = false
            };
            if (owner != null) dlg.Owner = owner;

            StackPanel stack = new StackPanel { Margin = new Thickness(22, 18, 22, 18) };
            // A leading v is stripped so a manifest value of "v1.6.0" does not show as "vv1.6.0".
            stack.Children.Add(new TextBlock
            {
                Text = "🚀 新版本 v" + manifest.version.TrimStart('v', 'V') + "（当前 v" + CurrentVersion + "）",
                FontSize = 16, FontWeight = FontWeights.Bold, Foreground = new SolidColorBrush(DarkTheme.BrandGold),
                Margin = new Thickness(0, 0, 0, 10)
            });
            // Long notes scroll after 260 pixels instead of stretching the height-sized dialog.
            stack.Children.Add(new ScrollViewer
            {
                MaxHeight = 260,
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                Content = new TextBlock
                {
                    Text = string.IsNullOrWhiteSpace(manifest.notes) ? "修复若干问题，提升稳定性。" : manifest.notes,
                    FontSize = 12.5, TextWrapping = TextWrapping.Wrap, Foreground = new SolidColorBrush(DarkTheme.TextPrimary)
                }
            });
            stack.Children.Add(new TextBlock
            {
                Text = "点击设置页中的「立即更新」即可下载并自动重启。",
                FontSize = 11.5, Foreground = new SolidColorBrush(DarkTheme.TextMuted), Margin = new Thickness(0, 12, 0, 12)
            });
            // IsDefault and IsCancel together let both Enter and Esc close the dialog.
            Button okBtn = new Button
            {
                Content = "知道了", Padding = new Thickness(18, 5, 18, 5), HorizontalAlignment = HorizontalAlignment.Right,
                Background = new SolidColorBrush(DarkTheme.BrandGold), Foreground = new SolidColorBrush(Color.FromRgb(12, 14, 20)),
                BorderThickness = new Thickness(0), IsDefault = true, IsCancel = true
            };
            okBtn.Click += (s, e) => dlg.Close();
            stack.Children.Add(okBtn);
            dlg.Content = stack;
            // Modal: the call returns only after the dialog closes.
            dlg.ShowDialog();
        }
    }
}
