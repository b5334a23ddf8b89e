/*
 * Builds a scrollable settings page entirely in code and reports the user's choices to its host
 * through events rather than acting on them itself. The constructor calls BuildUI once, and
 * BuildUI runs again whenever a language button is clicked, replacing the whole page content with
 * a fresh tree built from the nickname kept in _initialNickname. Fields hold the elements that
 * UpdateNickname must reach after construction, plus the auto-scan flag, which survives rebuilds
 * because each new toggle is created from it. Avatar choices are saved through AvatarStore, the
 * bubble switch writes InGameBubbleSettings directly, and the update row runs a
 * check-then-download sequence held in a local of BuildUI.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;

namespace NorleRio
{
    // ==========================================
    // 设置面板
    // ==========================================
    public class SettingsPanel : UserControl
    {
        /// <summary>
        /// Kept on the control rather than inside BuildUI, so a language rebuild recreates the
        /// toggle in the state the user last set; it starts on.
        /// </summary>
        private bool _autoScanOnStart = true;
        /// <summary>
        /// These references are reassigned on every BuildUI call, so they always point at elements
        /// of the page currently shown, which is what UpdateNickname relies on.
        /// </summary>
        private TextBlock _cardNickname;
        private TextBlock _nickValueText;
        /// <summary>
        /// Swapped from the fallback glyph to an image brush when a gallery tile is clicked.
        /// </summary>
        private Border _profileAvatar;
        /// <summary>
        /// Updated by UpdateNickname and read by the language buttons, so a rebuild shows the
        /// latest nickname rather than the constructor argument.
        /// </summary>
        private string _initialNickname;

        /// <summary>
        /// BackRequested, LogoutRequested and AvatarChanged are raised from click handlers built in
        /// BuildUI, and the panel does no navigation itself. Subscribers stay attached across
        /// rebuilds because the events belong to the control, not to the rebuilt elements.
        /// </summary>
        public event Action BackRequested;
        public event Action<string> NicknameChanged;
        public event Action<string> AvatarChanged;
        public event Action LogoutRequested;

        /// <summary>
        /// BuildUI runs here so the element fields are set before any caller can reach
        /// UpdateNickname.
        /// </summary>
        public SettingsPanel(string initialNickname)
        {
            _initialNickname = initialNickname;
            BuildUI(initialNickname);
        }

        /// <summary>在 BuildUI 之外单独刷新昵称显示（无需重建整页）。</summary>
        public void UpdateNickname(string nickname)
        {
            // Stored first so a later language rebuild keeps the new name.
            _initialNickname = nickname;
            // Both labels are refreshed; the second one appends the localized locked suffix, the
            // same way BuildUI fills it.
            if (_cardNickname != null) _cardNickname.Text = nickname;
            if (_nickValueText != null) _nickValueText.Text = nickname + AppLang.T("nick_locked");
        }

        /// <summary>
        /// Creates every element anew and assigns the tree to Content only at the end, so calling
        /// it again discards the previous page, closes the avatar picker and clears any update
        /// state held in its locals.
        /// </summary>
        private void BuildUI(string initialNickname)
        {
            // Background glow: a radial gradient from a dark blue at a point 30% down the page out
            // to the theme's root color, reaching 80% of the area's size in each direction.
            var root = new System.Windows.Media.RadialGradientBrush(System.Windows.Media.Color.FromRgb(11, 19, 42), DarkTheme.BgRoot)
                { GradientOrigin = new System.Windows.Point(0.5, 0.3), Center = new System.Windows.Point(0.5, 0.3), RadiusX = 0.8, RadiusY = 0.8 };

            var scroll = new ScrollViewer
            {
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                Background = root, Padding = new Thickness(24, 16, 24, 24)
            };
            // Caps the content width at 640 and centers it, so wide windows leave side margins
            // instead of stretching the rows.
            var innerStack = new StackPanel { MaxWidth = 640, HorizontalAlignment = HorizontalAlignment.Center };

            // ── 返回头 ──────────────────────────────────
            var backHeader = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Margin = new Thickness(0, 0, 0, 22),
                Cursor = System.Windows.Input.Cursors.Hand
            };
            var backIconBorder = new Border
            {
                Width = 26, Height = 26, CornerRadius = new CornerRadius(13),
                BorderBrush = new SolidColorBrush(System.Windows.Media.Color.FromArgb(120, 250, 204, 21)),
                BorderThickness = new Thickness(1), Margin = new Thickness(0,0,10,0),
                Child = new TextBlock { Text = "‹", FontSize = 15, Foreground = new SolidColorBrush(DarkTheme.BrandGold), HorizontalAlignment = System.Windows.HorizontalAlignment.Center, VerticalAlignment = System.Windows.VerticalAlignment.Center, Margin = new Thickness(0,-2,0,0) }
            };
            backHeader.Children.Add(backIconBorder);
            // The header title is the localized text under the settings_tooltip key.
            backHeader.Children.Add(new TextBlock { Text = AppLang.T("settings_tooltip"), FontSize = 15, FontWeight = FontWeights.SemiBold, Foreground = new SolidColorBrush(DarkTheme.TextPrimary), VerticalAlignment = System.Windows.VerticalAlignment.Center });
            // The whole header row, icon and title together, is the click target; nothing happens
            // if no one has subscribed.
            backHeader.MouseLeftButtonUp += (s, e2) => { if (BackRequested != null) BackRequested(); };
            innerStack.Children.Add(backHeader);

            // ── 个人信息卡 ─────────────────────────────
            var profileCard = new Grid { Margin = new Thickness(0, 0, 0, 24), Width = 460, Height = 128 };
            // Pseudo-shadow: a pale panel added before the gradient card so it is drawn
            // underneath; its margin shifts it right and down, and the negative right and bottom
            // margins let it spill past the grid's 460 by 128 box.
            var shadowRect = new Border
            {
                Background = new SolidColorBrush(System.Windows.Media.Color.FromRgb(220, 226, 238)),
                CornerRadius = new CornerRadius(12), Margin = new Thickness(26, 18, -10, -10)
            };
            profileCard.Children.Add(shadowRect);
            var profileBorder = new Border
            {
                CornerRadius = new CornerRadius(12),
                Padding = new Thickness(22, 16, 22, 16),
                Background = new LinearGradientBrush(
                    System.Windows.Media.Color.FromRgb(64, 72, 236),
                    System.Windows.Media.Color.FromRgb(94, 62, 224), 25)
            };
            var profileContent = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = System.Windows.VerticalAlignment.Center };
            // The saved relative path is read once and used twice: to draw the card avatar and to
            // mark the matching gallery tile as current.
            string curAvatar = AvatarStore.LoadAvatarPath();
            // The wrapper, not the inner circle, receives the click that toggles the picker, so
            // the badge overlay is clickable too.
            var avatarWrap = new Grid { Width = 64, Height = 64, Margin = new Thickness(0, 0, 18, 0), Cursor = System.Windows.Input.Cursors.Hand, ToolTip = "点击选择系统头像" };
            _profileAvatar = new Border
            {
                Width = 62, Height = 62, CornerRadius = new CornerRadius(31),
                Background = new SolidColorBrush(System.Windows.Media.Color.FromRgb(18, 22, 34)),
                BorderBrush = new SolidColorBrush(DarkTheme.BrandGold), BorderThickness = new Thickness(2), ClipToBounds = true
            };
            // When the image cannot be loaded, the circle keeps its dark fill and shows a glyph
            // instead; a later successful gallery click clears that glyph.
            var avatarImg = AssetLoader.LoadImage(curAvatar, 128);
            if (avatarImg != null)
                _profileAvatar.Background = new ImageBrush(avatarImg) { Stretch = Stretch.UniformToFill };
            else
            {
                _profileAvatar.Child = new TextBlock { Text = "⚡", FontSize = 26, Foreground = new SolidColorBrush(DarkTheme.BrandGold),
                    HorizontalAlignment = System.Windows.HorizontalAlignment.Center, VerticalAlignment = System.Windows.VerticalAlignment.Center };
            }
            avatarWrap.Children.Add(_profileAvatar);
            // Small badge added after the avatar so it renders on top, pinned to the bottom-right
            // corner of the 64 by 64 wrapper.
            avatarWrap.Children.Add(new Border
            {
                Background = new SolidColorBrush(System.Windows.Media.Color.FromArgb(220, 14, 18, 27)),
                BorderBrush = new SolidColorBrush(DarkTheme.BrandGold), BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(8), Padding = new Thickness(5, 1, 5, 1),
                HorizontalAlignment = System.Windows.HorizontalAlignment.Right,
                VerticalAlignment = System.Windows.VerticalAlignment.Bottom,
                Child = new TextBlock { Text = "换头像", FontSize = 9, FontWeight = FontWeights.Bold, Foreground = new SolidColorBrush(DarkTheme.BrandGold) }
            });
            profileContent.Children.Add(avatarWrap);
            var infoStack = new StackPanel { VerticalAlignment = System.Windows.VerticalAlignment.Center };
            _cardNickname = new TextBlock
            {
                Text = initialNickname, FontSize = 22, FontWeight = FontWeights.Bold,
                Foreground = new SolidColorBrush(System.Windows.Media.Colors.White)
            };
            infoStack.Children.Add(_cardNickname);
            var bottomMetaRow = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 4, 0, 0) };
            bottomMetaRow.Children.Add(new Border
            {
                Background = new SolidColorBrush(System.Windows.Media.Color.FromRgb(15, 20, 32)),
                CornerRadius = new CornerRadius(8), Padding = new Thickness(8, 2, 8, 2), Margin = new Thickness(0, 0, 8, 0),
                Child = new TextBlock { Text = "本地离线版 · 永久", FontSize = 10.5, FontWeight = FontWeights.SemiBold, Foreground = new SolidColorBrush(DarkTheme.BrandGold) }
            });
            // The ID text is built from the machine name, so it differs per computer but not per
            // user.
            bottomMetaRow.Children.Add(new TextBlock
            {
                Text = "ID: XIRANG-" + Environment.MachineName, FontSize = 11,
                Foreground = new SolidColorBrush(System.Windows.Media.Color.FromArgb(200, 230, 235, 255)),
                VerticalAlignment = System.Windows.VerticalAlignment.Center
            });
            infoStack.Children.Add(bottomMetaRow);
            profileContent.Children.Add(infoStack);
            profileBorder.Child = profileContent;
            profileCard.Children.Add(profileBorder);

            // ── 头像选择面板（默认隐藏；点击头像切换显示/隐藏）──────────────
            var avatarPickerPanel = new Border
            {
                Width = 460, Background = new SolidColorBrush(DarkTheme.BgCard),
                BorderBrush = new SolidColorBrush(DarkTheme.BorderSubtle), BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(12), Padding = new Thickness(18, 14, 18, 14),
                Margin = new Thickness(0, -10, 0, 20), Visibility = Visibility.Collapsed
            };
            var apStack = new StackPanel();
            var apHeader = new Grid { Margin = new Thickness(0, 0, 0, 12) };
            apHeader.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            apHeader.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            apHeader.Children.Add(new TextBlock { Text = "选择系统头像（共 12 款 · 点击即生效）", FontSize = 13, FontWeight = FontWeights.SemiBold, Foreground = new SolidColorBrush(DarkTheme.TextPrimary), VerticalAlignment = System.Windows.VerticalAlignment.Center });
            var apCloseBtn = new TextBlock { Text = "收起 ▲", FontSize = 11.5, Foreground = new SolidColorBrush(DarkTheme.TextMuted), Cursor = System.Windows.Input.Cursors.Hand, VerticalAlignment = System.Windows.VerticalAlignment.Center };
            apCloseBtn.MouseLeftButtonUp += (s, e) => { avatarPickerPanel.Visibility = Visibility.Collapsed; };
            Grid.SetColumn(apCloseBtn, 1);
            apHeader.Children.Add(apCloseBtn);
            apStack.Children.Add(apHeader);
            // Six columns by two rows hold exactly the twelve tiles the loop creates.
            var gallery = new System.Windows.Controls.Primitives.UniformGrid { Columns = 6, Rows = 2 };
            // Collected so any tile's click handler can restyle every tile; the list is complete
            // before any click can happen.
            var avatarBorders = new List<Border>();
            for (int i = 1; i <= 12; i++)
            {
                // Zero-padded file names: i = 3 gives avatars/avatar_03.png, and i = 12 gives
                // avatars/avatar_12.png.
                string rel = string.Format("avatars/avatar_{0:D2}.png", i);
                var bi = AssetLoader.LoadImage(rel, 128);
                // Case-insensitive, so a stored path that differs only in letter case still
                // highlights its tile.
                bool isCur = string.Equals(curAvatar, rel, StringComparison.OrdinalIgnoreCase);
                var bd = new Border
                {
                    Width = 58, Height = 58, CornerRadius = new CornerRadius(12),
                    BorderBrush = new SolidColorBrush(isCur ? DarkTheme.BrandGold : DarkTheme.BorderSubtle),
                    BorderThickness = new Thickness(isCur ? 2.5 : 1),
                    Margin = new Thickness(0, 0, 0, 10), HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
                    ClipToBounds = true, Cursor = System.Windows.Input.Cursors.Hand, Tag = rel
                };
                // Tiles whose image fails to load still appear and stay clickable, drawn in the
                // surface color.
                bd.Background = bi != null ? (Brush)new ImageBrush(bi) { Stretch = Stretch.UniformToFill } : new SolidColorBrush(DarkTheme.BgSurface);
                // Per-iteration copy of the path for the click handler; the Tag holds the same
                // path so the selection loop can match tiles against it.
                string captured = rel;
                bd.MouseLeftButtonUp += (s, e) =>
                {
                    // The choice is persisted first, so it is saved even when the image then fails
                    // to load and the card keeps its previous look.
                    AvatarStore.SaveAvatarPath(captured);
                    var b2 = AssetLoader.LoadImage(captured, 128);
                    if (b2 != null) { _profileAvatar.Child = null; _profileAvatar.Background = new ImageBrush(b2) { Stretch = Stretch.UniformToFill }; }
                    // Only the tile whose Tag matches the chosen path gets the thick gold border;
                    // every other tile is reset to the thin subtle one.
                    foreach (var b in avatarBorders)
                    {
                        bool sel = string.Equals(b.Tag as string, captured, StringComparison.OrdinalIgnoreCase);
                        b.BorderBrush = new SolidColorBrush(sel ? DarkTheme.BrandGold : DarkTheme.BorderSubtle);
                        b.BorderThickness = new Thickness(sel ? 2.5 : 1);
                    }
                    // Listeners receive the relative path after the card and gallery already
                    // reflect it.
                    if (AvatarChanged != null) AvatarChanged(captured);
                };
                avatarBorders.Add(bd);
                gallery.Children.Add(bd);
            }
            apStack.Children.Add(gallery);
            avatarPickerPanel.Child = apStack;
            // Clicking the avatar toggles the picker, while the collapse link only hides it.
            avatarWrap.MouseLeftButtonUp += (s, e) =>
            {
                avatarPickerPanel.Visibility = avatarPickerPanel.Visibility == Visibility.Visible ? Visibility.Collapsed : Visibility.Visible;
            };
            innerStack.Children.Add(profileCard);
            innerStack.Children.Add(avatarPickerPanel);

            // ── 语言 ───────────────────────────────────
            var langPanel = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = System.Windows.VerticalAlignment.Center };
            // SupportedCodes and DisplayNames are read by the same index, so DisplayNames must
            // have at least as many entries as SupportedCodes.
            for (int i = 0; i < AppLang.SupportedCodes.Length; i++)
            {
                string code = AppLang.SupportedCodes[i];
                string name = AppLang.DisplayNames[i];
                // The active language's button is drawn gold with bold dark text; the comparison
                // ignores letter case.
                bool active = string.Equals(AppLang.Current, code, StringComparison.OrdinalIgnoreCase);
                var bBtn = new Button
                {
                    Content = name, Padding = new Thickness(9, 3, 9, 3),
                    Margin = new Thickness(i == 0 ? 0 : 6, 0, 0, 0),
                    FontSize = 11.5, FontWeight = active ? FontWeights.Bold : FontWeights.Normal,
                    Background = new SolidColorBrush(active ? DarkTheme.BrandGold : DarkTheme.BgInput),
                    Foreground = new SolidColorBrush(active ? System.Windows.Media.Color.FromRgb(12, 14, 20) : DarkTheme.TextPrimary),
                    BorderBrush = new SolidColorBrush(active ? DarkTheme.BrandGold : DarkTheme.BorderSubtle),
                    BorderThickness = new Thickness(1), Cursor = System.Windows.Input.Cursors.Hand
                };
                string capturedCode = code;
                // Switching language rebuilds the whole page so every string is fetched again
                // through AppLang.T; _initialNickname supplies the name because the constructor
                // argument may be stale by then.
                bBtn.Click += (s, e) => { AppLang.SetLanguage(capturedCode); BuildUI(_initialNickname); };
                langPanel.Children.Add(bBtn);
            }
            // Each settings row goes through CreateSettingRow, which pairs a label on the left
            // with the given element on the right.
            innerStack.Children.Add(CreateSettingRow(AppLang.T("lang_label"), langPanel));

            // ── 昵称 ───────────────────────────────────
            _nickValueText = new TextBlock { Text = initialNickname + AppLang.T("nick_locked"), FontSize = 12, Foreground = new SolidColorBrush(DarkTheme.TextPrimary), VerticalAlignment = System.Windows.VerticalAlignment.Center };
            // The nickname appears only as read-only text followed by the localized locked suffix;
            // this page offers no control to edit it.
            innerStack.Children.Add(CreateSettingRow(AppLang.T("nick_label"), _nickValueText));

            // ── 管理员权限 ─────────────────────────────
            bool isAdmin = IsRunAsAdmin();
            // Elevation is checked once per build, and the elevate button is added only when the
            // process is not already elevated.
            var permStack = new StackPanel { Orientation = Orientation.Horizontal };
            permStack.Children.Add(new TextBlock {
                Text = isAdmin ? AppLang.T("perm_admin") : AppLang.T("perm_std"),
                FontSize = 12, Foreground = new SolidColorBrush(isAdmin ? DarkTheme.AccentEmerald : DarkTheme.TextMuted),
                VerticalAlignment = System.Windows.VerticalAlignment.Center, Margin = new Thickness(0,0,10,0) });
            if (!isAdmin)
            {
                var permBtn = new Button {
                    Content = AppLang.T("perm_elevate"), Padding = new Thickness(10, 3, 10, 3), FontSize = 11.5,
                    Background = new SolidColorBrush(DarkTheme.BrandGold),
                    Foreground = new SolidColorBrush(System.Windows.Media.Color.FromRgb(12, 14, 20)),
                    BorderThickness = new Thickness(0), Cursor = System.Windows.Input.Cursors.Hand
                };
                permBtn.Click += (s, e) => RestartAsAdmin();
                permStack.Children.Add(permBtn);
            }
            innerStack.Children.Add(CreateSettingRow(AppLang.T("perm_label"), permStack));

            // ── 游戏启动后自动扫描（药丸开关）────────────
            var toggle = DarkTheme.CreatePillToggle(_autoScanOnStart, on => { _autoScanOnStart = on; });
            innerStack.Children.Add(CreateSettingRow(AppLang.T("auto_scan"), toggle));
            // This switch reads its starting state from InGameBubbleSettings.ShowInGameBubble and
            // writes changes straight back, so it needs no field of its own.
            var bubbleToggle = DarkTheme.CreatePillToggle(InGameBubbleSettings.ShowInGameBubble,
                on => { InGameBubbleSettings.ShowInGameBubble = on; });
            innerStack.Children.Add(CreateSettingRow("游戏内显示 AI 气泡", bubbleToggle));
            // ── 扫描目录 ─────────────────────────────────────────────
            innerStack.Children.Add(CreateSettingRow(AppLang.T("scan_dir"), new TextBlock
                { Text = "D:\\Games\\RTS  ·  D:\\Games\\FTG", FontSize = 12, Foreground = new SolidColorBrush(DarkTheme.AccentCyan) }));
            // ── 启动器版本 ─────────────────────────────────────────
            var verPanel = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = System.Windows.VerticalAlignment.Center };
            var verText = new TextBlock { Text = "v1.5.72 (x64)", FontSize = 12, Foreground = new SolidColorBrush(DarkTheme.TextPrimary), VerticalAlignment = System.Windows.VerticalAlignment.Center, Margin = new Thickness(0, 0, 10, 0) };
            // Starts empty and later shows check results, download progress or an error message.
            var updateStatus = new TextBlock { Text = "", FontSize = 11.5, Foreground = new SolidColorBrush(DarkTheme.TextMuted), VerticalAlignment = System.Windows.VerticalAlignment.Center, Margin = new Thickness(0, 0, 10, 0) };
            var checkUpdateBtn = new Button { Content = AppLang.T("check_update"), Padding = new Thickness(10, 3, 10, 3), FontSize = 11.5,
                Background = new SolidColorBrush(DarkTheme.BgInput), Foreground = new SolidColorBrush(DarkTheme.BrandGold),
                BorderBrush = new SolidColorBrush(DarkTheme.BorderSubtle), BorderThickness = new Thickness(1), Cursor = System.Windows.Input.Cursors.Hand };
            // Closure state for the button's two modes: null means the next click checks for an
            // update, non-null means the next click downloads that manifest. It exists only in
            // this build of the page, so a language switch returns the button to checking.
            UpdateManifest pendingManifest = null;
            checkUpdateBtn.Click += async (s, e) =>
            {
                if (pendingManifest != null)
                {
                    // Disabled during the download so repeated clicks cannot start a second one.
                    checkUpdateBtn.IsEnabled = false;
                    checkUpdateBtn.Content = AppLang.T("updating");
                    // Progress messages are posted through the Dispatcher, so the status label is
                    // updated on the UI thread whichever thread reports them. A null or empty
                    // result means success, and the button then stays disabled with its updating
                    // label.
                    string err = await HotUpdater.DownloadAndApplyUpdateAsync(pendingManifest, msg => Dispatcher.BeginInvoke((Action)(() => updateStatus.Text = msg)));
                    if (!string.IsNullOrEmpty(err))
                    {
                        updateStatus.Text = err;
                        updateStatus.Foreground = new SolidColorBrush(System.Windows.Media.Color.FromRgb(248, 113, 113));
                        checkUpdateBtn.IsEnabled = true;
                        // pendingManifest is kept, so the retry click downloads the same manifest
                        // again.
                        checkUpdateBtn.Content = AppLang.T("retry_update");
                    }
                    return;
                }
                // Check mode: the button is disabled while waiting and re-enabled after the await,
                // whatever the outcome.
                checkUpdateBtn.IsEnabled = false;
                updateStatus.Text = AppLang.T("checking");
                updateStatus.Foreground = new SolidColorBrush(DarkTheme.TextMuted);
                var result = await HotUpdater.CheckForUpdateAsync();
                checkUpdateBtn.IsEnabled = true;
                // A failed check leaves pendingManifest null, so the next click checks again.
                if (!result.Success)
                {
                    updateStatus.Text = AppLang.T("check_failed");
                    updateStatus.Foreground = new SolidColorBrush(System.Windows.Media.Color.FromRgb(248, 113, 113));
                }
                else if (result.HasUpdate)
                {
                    // Storing the manifest switches the button into download mode for the next
                    // click; the update dialog is also shown over the window that hosts this
                    // panel.
                    pendingManifest = result.Manifest;
                    updateStatus.Text = AppLang.T("found_update") + result.Manifest.version;
                    updateStatus.Foreground = new SolidColorBrush(DarkTheme.AccentEmerald);
                    checkUpdateBtn.Content = AppLang.T("update_now");
                    checkUpdateBtn.Background = new SolidColorBrush(DarkTheme.BrandGold);
                    checkUpdateBtn.Foreground = new SolidColorBrush(System.Windows.Media.Color.FromRgb(12, 14, 20));
                    HotUpdater.ShowUpdateDialog(Window.GetWindow(this), result.Manifest);
                }
                else
                {
                    updateStatus.Text = AppLang.T("up_to_date");
                    updateStatus.Foreground = new SolidColorBrush(DarkTheme.AccentEmerald);
                }
            };
            verPanel.Children.Add(verText);
            verPanel.Children.Add(updateStatus);
            verPanel.Children.Add(checkUpdateBtn);
            innerStack.Children.Add(CreateSettingRow(AppLang.T("cur_ver"), verPanel));

            // ── 打开目录 ─────────────────────────────────────────────
            var openDirBtn = new Button { Content = AppLang.T("open_dir"), Padding = new Thickness(12, 4, 12, 4), FontSize = 11.5,
                Foreground = new SolidColorBrush(DarkTheme.BrandGold), Background = new SolidColorBrush(DarkTheme.BgInput),
                BorderBrush = new SolidColorBrush(DarkTheme.BorderSubtle), BorderThickness = new Thickness(1), Cursor = System.Windows.Input.Cursors.Hand };
            // Opens the application folder in Explorer; any failure to start it is swallowed.
            openDirBtn.Click += (s, e) => { try { System.Diagnostics.Process.Start("explorer.exe", AppDomain.CurrentDomain.BaseDirectory); } catch { } };
            innerStack.Children.Add(CreateSettingRow(AppLang.T("app_loc"), openDirBtn));

            // ── 切换账户（退出回登录页）────────────────
            var logoutBtn = new Button { Content = AppLang.T("logout"), Padding = new Thickness(14, 5, 14, 5), FontSize = 12, FontWeight = FontWeights.SemiBold,
                Foreground = new SolidColorBrush(System.Windows.Media.Color.FromRgb(248, 113, 113)),
                Background = new SolidColorBrush(System.Windows.Media.Color.FromArgb(40, 248, 113, 113)),
                BorderBrush = new SolidColorBrush(System.Windows.Media.Color.FromArgb(90, 248, 113, 113)),
                BorderThickness = new Thickness(1), Cursor = System.Windows.Input.Cursors.Hand };
            // Only raises the event; returning to the login page is up to the subscriber.
            logoutBtn.Click += (s, e) => { if (LogoutRequested != null) LogoutRequested(); };
            innerStack.Children.Add(CreateSettingRow(AppLang.T("account_session"), logoutBtn));
            scroll.Content = innerStack;
            // Assigned last, replacing any page from an earlier build in one step.
            this.Content = scroll;
        }

        // ── 行构建器 ──
        private static Border CreateSettingRow(string label, UIElement rightContent)
        {
            // Every row is fixed at 540 wide regardless of window size, narrower than the 640 cap
            // on the stack.
            var border = new Border
            {
                Background = new SolidColorBrush(System.Windows.Media.Color.FromRgb(13,16,24)),
                BorderBrush = new SolidColorBrush(System.Windows.Media.Color.FromRgb(24,30,44)),
                BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(8),
                Padding = new Thickness(18, 12, 18, 12), Margin = new Thickness(0, 0, 0, 8),
                Width = 540
            };
            var grid = new Grid();
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            grid.Children.Add(new TextBlock { Text = label, FontSize = 13, Foreground = new SolidColorBrush(DarkTheme.TextPrimary), VerticalAlignment = System.Windows.VerticalAlignment.Center });
            // The caller's element goes in the auto-sized right column while the label takes the
            // remaining width; because it becomes a child of this grid, it must not already have a
            // parent panel.
            Grid.SetColumn(rightContent, 1);
            grid.Children.Add(rightContent);
            border.Child = grid;
            return border;
        }

        // ── 管理员权限检测 ──
        private static bool IsRunAsAdmin()
        {
            // Any failure while querying the identity is reported as not elevated.
            try
            {
                // The identity is disposed once the role check returns.
                using (var identity = System.Security.Principal.WindowsIdentity.GetCurrent())
                {
                    var principal = new System.Security.Principal.WindowsPrincipal(identity);
                    // Under User Account Control this checks the current token, so an
                    // administrator account running without elevation yields false.
                    return principal.IsInRole(System.Security.Principal.WindowsBuiltInRole.Administrator);
                }
            }
            catch { return false; }
        }

        /// <summary>
        /// Relaunches the current executable through the shell with the runas verb, which asks
        /// Windows for elevation.
        /// </summary>
        private static void RestartAsAdmin()
        {
            try
            {
                var psi = new System.Diagnostics.ProcessStartInfo
                {
                    FileName = System.Diagnostics.Process.GetCurrentProcess().MainModule.FileName,
                    Verb     = "runas",
                    UseShellExecute = true
                };
                // Shutdown comes after Start, so if the elevation prompt is declined or the launch
                // fails, Start throws, the catch swallows it and the current instance keeps
                // running.
                System.Diagnostics.Process.Start(psi);
                System.Windows.Application.Current.Shutdown();
            }
            catch { }
        }

    }
}
