/*
 * A dark-styled modal folder chooser and a static text lookup for five interface languages. The
 * picker builds its whole UI in the constructor and then calls LoadDirectory. The drive buttons,
 * the up button, Enter in the path box and a double-click on the list also route through
 * LoadDirectory, which updates _currentPath. The up button and the OK button both read
 * _currentPath. AppLang reads a saved language code from a text file the first time Current is
 * read, and SetLanguage normalizes, stores and broadcasts a new code. T turns the current code
 * into a column index of the in-code table, then falls back to an embedded JSON resource and
 * finally to the key.
 */
using System;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Input;
using System.Windows.Shapes;
using System.Net.Security;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.IO;
using System.IO.Compression;
using System.Windows.Threading;
using System.Collections.Generic;
using System.Linq;
using System.Web.Script.Serialization;
using System.Windows.Documents;
using System.Windows.Media.Animation;

namespace NorleRio
{
    /// <summary>
    /// 深色自定义文件夹选择器（替代 Windows 原生选择器，风格统一）
    /// </summary>
    public class DarkFolderPicker : Window
    {
        /// <summary>
        /// Only the OK handler sets this, so it stays null after Cancel or the close button. When
        /// DialogResult is true it holds a non-empty path.
        /// </summary>
        public string SelectedPath { get; private set; }
        /// <summary>
        /// Shows the folder that is currently loaded, and also accepts a typed or pasted path that
        /// is opened on Enter.
        /// </summary>
        private TextBox _pathBox;
        private ListBox _dirList;
        /// <summary>
        /// Holds the last path that LoadDirectory accepted, which existed when it was accepted. It
        /// stays null if the start folder never loaded. The up button reads it, and OK uses it as
        /// the fallback result.
        /// </summary>
        private string _currentPath;

        /// <summary>
        /// When owner is null the window centers on the screen instead of on the owner. A null
        /// title falls back to the default caption.
        /// </summary>
        public DarkFolderPicker(Window owner, string title, string initialPath = null)
        {
            Title = title ?? "选择游戏目录";
            Width = 540; Height = 460;
            WindowStartupLocation = owner != null ? WindowStartupLocation.CenterOwner : WindowStartupLocation.CenterScreen;
            Owner = owner;
            // WPF requires WindowStyle.None whenever AllowsTransparency is true. Together with the
            // transparent background, only the rounded Border below is visible, so the title row
            // has to supply dragging and closing itself.
            WindowStyle = WindowStyle.None;
            AllowsTransparency = true;
            Background = Brushes.Transparent;
            ResizeMode = ResizeMode.NoResize;
            FontFamily = new FontFamily("Microsoft YaHei UI, Segoe UI");

            var border = new Border
            {
                Background = new SolidColorBrush(DarkTheme.BgSurface),
                BorderBrush = new SolidColorBrush(Color.FromRgb(42, 54, 78)),
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(14),
                Padding = new Thickness(20, 16, 20, 18)
            };

            var root = new Grid();
            root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });   // 标题
            root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });   // 快捷盘符
            root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });   // 路径输入
            root.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) }); // 列表
            root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });   // 按钮栏

            // ---- 标题栏（可拖拽 + 关闭）----
            var titleRow = new Grid { Margin = new Thickness(0, 0, 0, 12), Background = Brushes.Transparent };
            // The Transparent background set on this grid makes its empty areas hit-testable, so a
            // press anywhere in the row starts DragMove, not only a press on the text.
            titleRow.MouseLeftButtonDown += (s, e) => { if (e.ButtonState == MouseButtonState.Pressed) this.DragMove(); };
            titleRow.Children.Add(new TextBlock
            {
                Text = "📁 " + (title ?? "选择游戏根目录文件夹"),
                FontSize = 14.5, FontWeight = FontWeights.Bold,
                Foreground = new SolidColorBrush(DarkTheme.BrandGold),
                VerticalAlignment = VerticalAlignment.Center
            });
            var closeBtn = new Button
            {
                Content = "✕", Width = 28, Height = 28,
                HorizontalAlignment = HorizontalAlignment.Right,
                Background = Brushes.Transparent,
                Foreground = new SolidColorBrush(DarkTheme.TextMuted),
                BorderThickness = new Thickness(0),
                FontSize = 13, Cursor = Cursors.Hand
            };
            // Setting DialogResult closes a window opened with ShowDialog. It is only valid for a
            // window shown modally, so callers must open the picker that way.
            closeBtn.Click += (s, e) => { this.DialogResult = false; this.Close(); };
            titleRow.Children.Add(closeBtn);
            Grid.SetRow(titleRow, 0); root.Children.Add(titleRow);

            // ---- 快捷盘符按钮 ----
            var drivePanel = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 10) };
            // Drives that are not ready, such as an empty optical drive, get no button. The list
            // is built once, so a drive attached later does not appear until a new picker is
            // created.
            foreach (var drive in DriveInfo.GetDrives().Where(d => d.IsReady))
            {
                // The variable is declared inside the loop, so each Click lambda captures its own
                // root. The button text drops the trailing backslash, so "C:\" shows as "C:".
                var d = drive.RootDirectory.FullName;
                var btn = new Button
                {
                    Content = d.TrimEnd('\\'),
                    Padding = new Thickness(10, 4, 10, 4),
                    Margin = new Thickness(0, 0, 6, 0),
                    FontSize = 11.5,
                    FontWeight = FontWeights.SemiBold,
                    Background = new SolidColorBrush(DarkTheme.BgCard),
                    Foreground = new SolidColorBrush(DarkTheme.AccentCyan),
                    BorderBrush = new SolidColorBrush(DarkTheme.BorderSubtle),
                    BorderThickness = new Thickness(1),
                    Cursor = Cursors.Hand
                };
                btn.Click += (s, e) => LoadDirectory(d);
                drivePanel.Children.Add(btn);
            }
            Grid.SetRow(drivePanel, 1); root.Children.Add(drivePanel);

            // ---- 路径输入栏（可粘贴 + 上级）----
            var pathGrid = new Grid { Margin = new Thickness(0, 0, 0, 10) };
            pathGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            pathGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(8) });
            pathGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

            var upBtn = new Button
            {
                Content = "⬆ 上级", Height = 32, Padding = new Thickness(10, 0, 10, 0),
                FontSize = 11.5,
                Background = new SolidColorBrush(DarkTheme.BgCard),
                Foreground = new SolidColorBrush(DarkTheme.TextPrimary),
                BorderBrush = new SolidColorBrush(DarkTheme.BorderSubtle),
                BorderThickness = new Thickness(1),
                Cursor = Cursors.Hand
            };
            upBtn.Click += (s, e) =>
            {
                try
                {
                    // Directory.GetParent returns null at a drive root, so the button does nothing
                    // there. If _currentPath is still null, the call throws and the empty catch
                    // absorbs it.
                    var parent = Directory.GetParent(_currentPath);
                    if (parent != null) LoadDirectory(parent.FullName);
                }
                catch { }
            };
            Grid.SetColumn(upBtn, 0); pathGrid.Children.Add(upBtn);

            _pathBox = new TextBox
            {
                Height = 32, VerticalContentAlignment = VerticalAlignment.Center,
                Padding = new Thickness(10, 0, 10, 0),
                FontSize = 12,
                Background = new SolidColorBrush(DarkTheme.BgInput),
                Foreground = new SolidColorBrush(DarkTheme.TextPrimary),
                BorderBrush = new SolidColorBrush(DarkTheme.BorderSubtle),
                BorderThickness = new Thickness(1),
                CaretBrush = new SolidColorBrush(DarkTheme.BrandGold)
            };
            _pathBox.KeyDown += (s, e) =>
            {
                if (e.Key == Key.Return)
                {
                    // The text is trimmed first, so " D:\Games " opens D:\Games. Text that is not
                    // an existing folder leaves the list and _currentPath unchanged but keeps the
                    // typed text visible.
                    var p = (_pathBox.Text ?? "").Trim();
                    if (Directory.Exists(p)) LoadDirectory(p);
                }
            };
            Grid.SetColumn(_pathBox, 2); pathGrid.Children.Add(_pathBox);
            Grid.SetRow(pathGrid, 2); root.Children.Add(pathGrid);

            // ---- 子目录列表 ----
            _dirList = new ListBox
            {
                Background = new SolidColorBrush(DarkTheme.BgInput),
                Foreground = new SolidColorBrush(DarkTheme.TextPrimary),
                BorderBrush = new SolidColorBrush(DarkTheme.BorderSubtle),
                BorderThickness = new Thickness(1),
                Padding = new Thickness(4),
                FontSize = 12.5,
                Margin = new Thickness(0, 0, 0, 14)
            };
            // Every item reserves a transparent one-pixel border, so the gold selection border
            // appears without shifting the layout. The selected fill is gold at alpha 40 out of
            // 255. The hover trigger is added last, so its background wins over the selected fill
            // while the pointer is over a selected item.
            var itemStyle = new Style(typeof(ListBoxItem));
            itemStyle.Setters.Add(new Setter(ListBoxItem.BackgroundProperty, Brushes.Transparent));
            itemStyle.Setters.Add(new Setter(ListBoxItem.BorderThicknessProperty, new Thickness(1)));
            itemStyle.Setters.Add(new Setter(ListBoxItem.BorderBrushProperty, Brushes.Transparent));
            var selectedTrigger = new Trigger { Property = ListBoxItem.IsSelectedProperty, Value = true };
            selectedTrigger.Setters.Add(new Setter(ListBoxItem.BackgroundProperty, new SolidColorBrush(Color.FromArgb(40, 250, 204, 21))));
            selectedTrigger.Setters.Add(new Setter(ListBoxItem.BorderBrushProperty, new SolidColorBrush(DarkTheme.BrandGold)));
            selectedTrigger.Setters.Add(new Setter(ListBoxItem.ForegroundProperty, new SolidColorBrush(DarkTheme.BrandGold)));
            itemStyle.Triggers.Add(selectedTrigger);
            var hoverTrigger = new Trigger { Property = ListBoxItem.IsMouseOverProperty, Value = true };
            hoverTrigger.Setters.Add(new Setter(ListBoxItem.BackgroundProperty, new SolidColorBrush(DarkTheme.BgCard)));
            itemStyle.Triggers.Add(hoverTrigger);
            _dirList.ItemContainerStyle = itemStyle;
            _dirList.MouseDoubleClick += (s, e) =>
            {
                // The first click of a double-click selects the item, so SelectedItem is the item
                // under the pointer. Its Tag holds the full path written by LoadDirectory.
                var item = _dirList.SelectedItem as ListBoxItem;
                if (item != null && item.Tag is string p) LoadDirectory(p);
            };
            Grid.SetRow(_dirList, 3); root.Children.Add(_dirList);

            // ---- 底部按钮栏 ----
            var btnRow = new Grid();
            btnRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            btnRow.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            var hint = new TextBlock
            {
                Text = "双击进入目录 · 单击选中后点「确认选择」",
                FontSize = 11, Foreground = new SolidColorBrush(DarkTheme.TextMuted),
                VerticalAlignment = VerticalAlignment.Center
            };
            btnRow.Children.Add(hint);

            var actionPanel = new StackPanel { Orientation = Orientation.Horizontal };
            var cancelBtn = new Button
            {
                Content = "取消", Height = 34, Padding = new Thickness(16, 0, 16, 0),
                Margin = new Thickness(0, 0, 8, 0), FontSize = 12,
                Background = new SolidColorBrush(DarkTheme.BgCard),
                Foreground = new SolidColorBrush(DarkTheme.TextMuted),
                BorderBrush = new SolidColorBrush(DarkTheme.BorderSubtle),
                BorderThickness = new Thickness(1),
                Cursor = Cursors.Hand
            };
            cancelBtn.Click += (s, e) => { this.DialogResult = false; this.Close(); };

            var okBtn = new Button
            {
                Content = "✓ 确认选择文件夹", Height = 34, Padding = new Thickness(18, 0, 18, 0),
                FontSize = 12, FontWeight = FontWeights.Bold,
                Background = new SolidColorBrush(DarkTheme.BrandGold),
                Foreground = new SolidColorBrush(Color.FromRgb(12, 14, 20)),
                BorderThickness = new Thickness(0),
                Cursor = Cursors.Hand
            };
            okBtn.Click += (s, e) =>
            {
                // If the selected folder still exists it is returned; otherwise the folder being
                // browsed is returned. For example, browsing D:\Games with "Foo" selected gives
                // D:\Games\Foo, and with nothing selected gives D:\Games.
                var selected = _dirList.SelectedItem as ListBoxItem;
                if (selected != null && selected.Tag is string p && Directory.Exists(p))
                    this.SelectedPath = p;
                else
                    this.SelectedPath = _currentPath;
                // The result is false only when both sources are empty, which can happen when no
                // start folder could be loaded.
                this.DialogResult = !string.IsNullOrEmpty(this.SelectedPath);
                this.Close();
            };
            actionPanel.Children.Add(cancelBtn);
            actionPanel.Children.Add(okBtn);
            Grid.SetColumn(actionPanel, 1); btnRow.Children.Add(actionPanel);
            Grid.SetRow(btnRow, 4); root.Children.Add(btnRow);

            border.Child = root;
            this.Content = border;

            // 初始路径：优先传入路径 -> D:\Games -> 我的电脑
            string start = !string.IsNullOrEmpty(initialPath) && Directory.Exists(initialPath) ? initialPath
                         : Directory.Exists("D:\\Games") ? "D:\\Games"
                         : Environment.GetFolderPath(Environment.SpecialFolder.MyComputer);
            if (string.IsNullOrEmpty(start) || !Directory.Exists(start))
            {
                // 退化：找到可访问的第一个盘符根
                var anyDrive = DriveInfo.GetDrives().FirstOrDefault(d => d.IsReady);
                // The first ready drive root is used here. "C:\" is only the last resort when no
                // drive is ready, and LoadDirectory ignores it if it does not exist.
                start = anyDrive != null ? anyDrive.RootDirectory.FullName : "C:\\";
            }
            LoadDirectory(start);
        }

        /// <summary>
        /// A null, empty or missing path is ignored and changes nothing. Otherwise the path and
        /// text box are updated before enumeration and the list is cleared. If enumeration then
        /// throws, for example on access denied, the user still sees the path and can go up, and
        /// any entries added before the exception stay in the list.
        /// </summary>
        private void LoadDirectory(string path)
        {
            if (string.IsNullOrEmpty(path) || !Directory.Exists(path)) return;
            _currentPath = path;
            _pathBox.Text = path;
            _dirList.Items.Clear();
            try
            {
                // Ordinal case-insensitive sorting orders "alpha", "Beta", "gamma" alphabetically,
                // instead of putting all upper-case names first.
                foreach (var dir in Directory.GetDirectories(path).OrderBy(x => x, StringComparer.OrdinalIgnoreCase))
                {
                    // Reading Attributes can throw for an individual folder. That exception goes
                    // to the outer catch, which ends the listing at that point.
                    var di = new DirectoryInfo(dir);
                    // 跳过隐藏/系统目录以免干扰
                    if ((di.Attributes & FileAttributes.Hidden) != 0) continue;
                    if ((di.Attributes & FileAttributes.System) != 0) continue;
                    _dirList.Items.Add(new ListBoxItem
                    {
                        Content = "📁  " + di.Name,
                        Tag = di.FullName,
                        Padding = new Thickness(8, 6, 8, 6),
                        Foreground = new SolidColorBrush(DarkTheme.TextPrimary)
                    });
                }
            }
            catch { /* 无权限则保持为空 */ }
        }
    }
    /// <summary>简易 i18n 管理器（5 语言）</summary>
    public static class AppLang
    {
        /// <summary>
        /// These are parallel arrays: DisplayNames[i] labels SupportedCodes[i]. The same order is
        /// used for the columns of Strings and for the index chosen in T.
        /// </summary>
        public static readonly string[] SupportedCodes = { "zh-CN", "zh-TW", "en", "ja", "ko" };
        public static readonly string[] DisplayNames = { "简体中文", "繁體中文", "English", "日本語", "한국어" };

        private static readonly string LangFilePath = System.IO.Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "BrimeZa", "language.txt");

        /// <summary>
        /// Null means the language has not been loaded yet. Current fills it from the file on first
        /// read, and SetLanguage overwrites it.
        /// </summary>
        private static string _current = null;
        public static string Current
        {
            get { if (_current == null) _current = LoadLanguage(); return _current; }
        }

        /// <summary>
        /// Reads the trimmed file text and returns the canonical spelling of a case-insensitive
        /// match, so "EN" or " ja\n" give "en" or "ja". A missing file, an unknown code or a read
        /// error all give "zh-CN". It does not set _current, so calling it directly does not change
        /// Current.
        /// </summary>
        public static string LoadLanguage()
        {
            try
            {
                if (File.Exists(LangFilePath))
                {
                    string code = File.ReadAllText(LangFilePath, Encoding.UTF8).Trim();
                    foreach (var c in SupportedCodes)
                        if (string.Equals(c, code, StringComparison.OrdinalIgnoreCase))
                            return c;
                }
            }
            catch { }
            return "zh-CN";
        }

        /// <summary>
        /// An unknown or null code becomes "zh-CN", because string.Equals with null returns false.
        /// _current is updated before the write, so Current reflects the choice even if saving
        /// fails. The event fires after the save attempt whether or not it succeeded, and also when
        /// the language did not change.
        /// </summary>
        public static void SetLanguage(string code)
        {
            string norm = "zh-CN";
            foreach (var c in SupportedCodes)
                if (string.Equals(c, code, StringComparison.OrdinalIgnoreCase)) { norm = c; break; }
            _current = norm;
            try
            {
                var dir = System.IO.Path.GetDirectoryName(LangFilePath);
                // The first save creates the folder under LocalApplicationData; WriteAllText alone
                // would fail if the folder were missing.
                if (!Directory.Exists(dir)) Directory.CreateDirectory(dir);
                File.WriteAllText(LangFilePath, norm, Encoding.UTF8);
            }
            catch { }
            LanguageChanged?.Invoke(norm);
        }

        /// <summary>
        /// Handlers receive the normalized code, never the raw argument. Being static, the event
        /// keeps its subscribers reachable until they unsubscribe.
        /// </summary>
        public static event Action<string> LanguageChanged;

        /// <summary>
        /// 5 语言翻译表（zh-CN / zh-TW / en / ja / ko）
        /// </summary>
        private static readonly System.Collections.Generic.Dictionary<string, string[]> Strings =
            new System.Collections.Generic.Dictionary<string, string[]>
        {
            { "nav_my_games",          new[]{"我的游戏","我的遊戲","My Games","マイゲーム","내 게임"} },
            { "nav_all_games",         new[]{"全部游戏","全部遊戲","All Games","すべてのゲーム","전체 게임"} },

            { "settings_title",        new[]{"设置","設定","Settings","設定","설정"} },
            { "settings_tooltip",      new[]{"设置与个人账号","設定與個人帳號","Settings & Account","設定とアカウント","설정 및 계정"} },
            { "lang_label",            new[]{"界面语言","介面語言","Language","表示言語","언어 설정"} },
            { "lang_hint",             new[]{"已保存（部分页面重启后生效）","已儲存（部分頁面重啟後生效）","Saved (restart app for full effect)","保存しました（一部は再起動後に反映）","저장됨 (일부는 재시작 후 적용)"} },
            { "nick_label",            new[]{"个人昵称","個人暱稱","Nickname","ニックネーム","닉네임"} },
            { "nick_locked",           new[]{"  (已锁定 · 不可修改)","  (已鎖定 · 不可修改)","  (Locked)","  (固定 · 変更不可)","  (잠금됨)"} },
            { "perm_label",            new[]{"权限状态","權限狀態","Privileges","管理者権限","권한 상태"} },
            { "perm_admin",            new[]{"已获取管理员权限","已取得管理員權限","Administrator","管理者権限あり","관리자 권한 획득"} },
            { "perm_std",              new[]{"当前为标准权限","目前為標準權限","Standard User","標準ユーザー","일반 사용자 권한"} },
            { "perm_elevate",          new[]{"立即提权","立即提權","Run as Admin","管理者として実行","관리자 권한 실행"} },
            { "auto_scan",             new[]{"启动时扫描本地游戏库","啟動時掃描本機遊戲庫","Scan local games on startup","起動時にローカルゲームをスキャン","시작 시 로컬 게임 스캔"} },
            { "scan_dir",              new[]{"游戏库扫描目录","遊戲庫掃描目錄","Game Library Folders","ゲームフォルダ","게임 라이브러리 폴더"} },
            { "cur_ver",               new[]{"当前版本","目前版本","Version","現在のバージョン","현재 버전"} },
            { "check_update",          new[]{"检查更新","檢查更新","Check Updates","アップデート確認","업데이트 확인"} },
            { "checking",              new[]{"正在检查...","正在檢查...","Checking...","確認中...","확인 중..."} },
            { "up_to_date",            new[]{"已是最新版本","已是最新版本","Up to date","最新バージョンです","최신 버전입니다"} },
            { "check_failed",          new[]{"检查失败","檢查失敗","Check failed","確認に失敗しました","확인 실패"} },
            { "found_update",          new[]{"发现新版本 v","發現新版本 v","New version v","新バージョン v","새 버전 v"} },
            { "update_now",            new[]{"立即更新","立即更新","Update Now","今すぐ更新","지금 업데이트"} },
            { "updating",              new[]{"更新中...","更新中...","Updating...","更新中...","업데이트 중..."} },
            { "retry_update",          new[]{"重试更新","重試更新","Retry","再試行","재시도"} },
            { "app_loc",               new[]{"程序位置","程式位置","Install Folder","インストール先","설치 위치"} },
            { "open_dir",              new[]{"打开程序目录","開啟程式目錄","Open Folder","フォルダを開く","폴더 열기"} },

            { "account_session",       new[]{"账号会话","帳號工作階段","Session","アカウント","계정 세션"} },
            { "logout",                new[]{"退出当前账号","登出目前帳號","Sign Out","ログアウト","로그아웃"} },

            { "offline_badge",         new[]{"本地离线版 · 永久","本機離線版 · 永久","Offline Edition","オフライン版 · 永久","오프라인 에디션"} },
            { "avatar_pick",           new[]{"选择系统头像（共 12 款 · 点击即生效）","選擇系統頭像（共 12 款 · 點擊即生效）","Choose Avatar (12 presets)","アバターを選択（全12種）","아바타 선택 (12종)"} },

            { "collapse",              new[]{"收起 ▲","收合 ▲","Collapse ▲","閉じる ▲","접기 ▲"} },
            { "search_ph",             new[]{"搜索游戏（支持中文/英文名）...","搜尋遊戲（支援中文/英文名）...","Search games...","ゲームを検索...","게임 검색..."} },

            { "start_cheat",           new[]{"⚡ 开始修改","⚡ 開始修改","⚡ Start","⚡ 開始","⚡ 시작"} },
            { "stop_cheat",            new[]{"⏹ 停止修改","⏹ 停止修改","⏹ Stop","⏹ 停止","⏹ 중지"} },
            { "launch_game",           new[]{"启动游戏","啟動遊戲","Launch","起動","게임 실행"} },
            { "changelog",             new[]{"📜 更新日志","📜 更新日誌","📜 Changelog","📜 更新履歴","📜 업데이트"} },
            { "game_translate",        new[]{"🌐 本地化语言","🌐 本地化語言","🌐 Localization","🌐 ローカライズ","🌐 현지화"} },
            { "more_versions",         new[]{"‹ 更多版本","‹ 更多版本","‹ Versions","‹ バージョン","‹ 버전"} },
            { "collapse_versions",     new[]{"› 收起","› 收合","› Hide","› 閉じる","› 접기"} },
            { "running_yes",           new[]{"● 已检测到游戏运行","● 已偵測到遊戲執行","● Running","● 起動中","● 실행 중"} },
            { "running_no",            new[]{"○ 未运行","○ 未執行","○ Not Running","○ 未起動","○ 미실행"} },
            { "ver_label",             new[]{"🔀 修改器版本：","🔀 修改器版本：","🔀 Version:","🔀 バージョン:","🔀 버전:"} },
            { "ver_std",               new[]{"标准版","標準版","Standard","標準版","표준 버전"} },
            { "ai_sum_prefix",         new[]{"✨ AI 特色总结：","✨ AI 特色總結：","✨ AI Summary: ","✨ AI 特徴: ","✨ AI 요약: "} },
            { "toggle_off",            new[]{"关闭","關閉","OFF","OFF","끄기"} },
            { "toggle_on",             new[]{"已开启","已開啟","ON","ON","켜짐"} },
            { "lock_wait",             new[]{"🔒 未检测到游戏运行，请先启动游戏；检测到运行后「开始修改」将自动亮起","🔒 未偵測到遊戲執行，請先啟動遊戲","🔒 Game not running. Launch the game first.","🔒 ゲームが起動していません。先にゲームを起動してください","🔒 게임이 실행되지 않았습니다. 먼저 게임을 실행해 주세요"} },
            { "lock_ready",            new[]{"🎮 已检测到游戏运行，点击上方亮起的「⚡ 开始修改」即可在软件内解锁全部功能","🎮 已偵測到遊戲執行，點擊上方「⚡ 開始修改」即可解鎖功能","🎮 Game detected! Click「⚡ Start」above to enable cheats.","🎮 ゲームを検出しました。上の「⚡ 開始」を押してください","🎮 게임 감지됨! 위「⚡ 시작」을 눌러 기능을 활성화하세요"} },
            { "vol_prefix",            new[]{"📦 体量: ","📦 體量: ","📦 Size: ","📦 容量: ","📦 분량: "} },

        };

        /// <summary>
        /// The embedded "strings.zh-CN.json" resource is read once, on the first key that Strings
        /// lacks. It is expected to be a flat JSON object mapping strings to strings. A missing
        /// resource yields an empty map, so T returns the key itself. A Deserialize exception would
        /// be cached by Lazy and rethrown on every later lookup.
        /// </summary>
        private static readonly System.Lazy<System.Collections.Generic.Dictionary<string, string>> ChineseStrings =
            new System.Lazy<System.Collections.Generic.Dictionary<string, string>>(() =>
            {
                using (var stream = System.Reflection.Assembly.GetExecutingAssembly()
                    .GetManifestResourceStream("strings.zh-CN.json"))
                {
                    if (stream == null)
                        return new System.Collections.Generic.Dictionary<string, string>();
                    using (var reader = new System.IO.StreamReader(stream, Encoding.UTF8))
                    {
                        var json = reader.ReadToEnd();
                        return new System.Web.Script.Serialization.JavaScriptSerializer()
                            .Deserialize<System.Collections.Generic.Dictionary<string, string>>(json);
                    }
                }
            });

        /// <summary>
        /// 根据当前语言返回翻译文本
        /// 缺失 key 则查内置中文资源，仍缺失则返回 key 自身
        /// </summary>
        public static string T(string key)
        {
            string[] arr;
            // TryGetValue throws on a null key, so callers must pass a non-null key.
            if (Strings.TryGetValue(key, out arr))
            {
                int idx;
                // Current is always one of SupportedCodes, so the default branch only handles
                // "zh-CN". For example, "logout" with "ja" selected gives index 3, which is
                // "ログアウト".
                switch (Current)
                {
                    case "zh-TW": idx = 1; break;
                    case "en":    idx = 2; break;
                    case "ja":    idx = 3; break;
                    case "ko":    idx = 4; break;
                    default:      idx = 0; break;
                }
                // A row with fewer than five entries falls back to column 0, the
                // simplified-Chinese text.
                if (idx < arr.Length) return arr[idx];
                return arr[0];
            }
            string zh;
            // This fallback ignores the chosen language and returns the resource's Chinese text.
            // If the resource also lacks the key, the key itself comes back, so T("foo") returns
            // "foo".
            return ChineseStrings.Value.TryGetValue(key, out zh) ? zh : key;
        }

        /// <summary>按当前语言取文本后以 string.Format 填入参数（{0}、{1}…）</summary>
        public static string TF(string key, params object[] args)
        {
            // The translated text is the format string, so a brace that is not a valid
            // placeholder, or a placeholder index with no matching argument, throws
            // FormatException.
            return string.Format(T(key), args);
        }
    }


}
