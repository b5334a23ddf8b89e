/*
 * Builds the library half of the main window in code and switches between its three hosts:
 * libraryScroll, gamePage and pageHost. The constructor loads the embedded catalogue first, then
 * builds the top bar and the library stack from it, and then writes the language texts into the
 * controls those builders create. The nav tabs, the search box, the favourite stars and the
 * load-more button all change shared fields (_myGamesOnly, _searchQuery, _bannerIndex,
 * _allGamesVisibleCount) and then call RefreshHomeGrid to redraw. Settings and membership pages
 * cover whatever was showing, and _pageCoveredGame records which view to restore when they close.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using BrimeZa;

namespace NorleRio
{
    /// <summary>
    /// The library side of the main window: top bar, game catalogue, banners, favourites and
    /// the settings / membership pages hosted in pageHost.
    /// </summary>
    public partial class MainWindow : Window
    {
        /// <summary>
        /// The catalogue list. LoadGameCatalog replaces it only when the JSON has a Games array.
        /// Otherwise it stays an empty list, so later LINQ and foreach calls never see null.
        /// </summary>
        private List<GameEntry> _games = new List<GameEntry>();
        /// <summary>
        /// Filled once at load from the JSON banners. The favourites list beside it is rebuilt by
        /// RebuildMyGamesBanners instead.
        /// </summary>
        private List<BannerSlide> _homeBanners = new List<BannerSlide>();
        private List<BannerSlide> _myGamesBanners = new List<BannerSlide>();
        /// <summary>
        /// Position in whichever list GetActiveBanners returns. A tab click resets it to 0 because
        /// the two lists can differ in length.
        /// </summary>
        private int _bannerIndex;
        /// <summary>
        /// Trimmed copy of the search box text, updated on every keystroke before the grid refresh
        /// reads it.
        /// </summary>
        private string _searchQuery = "";
        private TextBox _searchBox;
        /// <summary>
        /// Category filter, starting at 全部.
        /// </summary>
        private string _selectedCategory = "全部";
        /// <summary>
        /// True while the 我的游戏 tab is active. It picks the banner list, decides which tab is
        /// highlighted, and tells a star click whether the grid must be rebuilt.
        /// </summary>
        private bool _myGamesOnly;
        // The full library shows this many games first, fewer than the 12 shipped ones; each 预览更多 click adds 15.
        private int _allGamesVisibleCount = 9;

        /// <summary>
        /// Controls built in code are kept here so refreshes and language switches can update them
        /// without rebuilding the library.
        /// </summary>
        private Border _heroBannerCard;
        private Image _heroBannerImg;
        private StackPanel _heroDots;
        private TextBlock _heroTitle, _heroTag, _heroSubtitle;
        private Button _btnUrgeSearch;
        private TextBlock _urgeSearchTitle;
        private Border _urgeSearchCard;
        private WrapPanel _categoryBar;
        private WrapPanel _libraryGrid;
        private Border _myGamesBar;
        private TextBlock _myGamesCountLbl;
        private Border _loadMoreCard;
        private TextBlock _loadMoreHint;
        private Button _loadMoreBtn;

        /// <summary>
        /// Each tab's label is its Border's Child TextBlock. ApplyLangTexts and StyleNavTabs cast
        /// Child back to TextBlock, so the child type must not change.
        /// </summary>
        private Border _navMyGamesTab, _navAllGamesTab;
        private Border _accountAvatar;
        private TextBlock _accountNickLbl;
        private StackPanel _accountBox;
        private TextBlock _searchHint, _myGamesTitleLbl;
        /// <summary>
        /// Created on the first ShowSettings and then reused, so its event handlers are attached
        /// only once.
        /// </summary>
        private SettingsPanel _settingsPanel;
        private MembershipPanel _membershipPanel;
        // Whether the game page was showing when a settings/membership page covered it.
        private bool _pageCoveredGame;

        /// <summary>
        /// Shape of the embedded games.json: the catalogue and the home banner slides.
        /// </summary>
        private class GameCatalogFile
        {
            public List<GameEntry> Games { get; set; }
            /// <summary>
            /// Banner entries are plain string dictionaries so that every key is optional.
            /// LoadGameCatalog supplies a default for each missing key.
            /// </summary>
            public List<Dictionary<string, string>> Banners { get; set; }
        }

        public MainWindow(AuthSession session)
        {
            // LoadGameCatalog runs before BuildLibrary because BuildLibrary's first
            // RefreshHomeGrid reads _games. ApplyLangTexts runs after the builders because it
            // writes into the tab labels, search hint, account box and title label they create.
            InitializeComponent();
            LoadGameCatalog();
            BuildTopBar(session);
            BuildLibrary();
            initChatPanel(session);
            BuildMembershipPanel();
            ApplyLangTexts();
            // The handler is held in a local so the Closed handler below can remove this exact
            // delegate. The event is reached through the AppLang type rather than an instance, so
            // without that removal a window closed by Logout would stay subscribed.
            Action<string> onLang = lang => ApplyLangTexts();
            AppLang.LanguageChanged += onLang;
            Closed += (s, e) => AppLang.LanguageChanged -= onLang;
        }

        /// <summary>
        /// Sets every text the main window takes from AppLang; runs again on each language switch.
        /// </summary>
        private void ApplyLangTexts()
        {
            ((TextBlock)_navAllGamesTab.Child).Text = AppLang.T("nav_all_games");
            ((TextBlock)_navMyGamesTab.Child).Text = AppLang.T("nav_my_games");
            _searchHint.Text = "🔍 " + AppLang.T("search_ph");
            _accountBox.ToolTip = AppLang.T("settings_tooltip");
            _myGamesTitleLbl.Text = "⭐ " + AppLang.T("nav_my_games");
            // The game page is redrawn only while a game is selected, so its texts follow the new
            // language too.
            if (selectedGameName != null) renderTrainerPage();
        }

        /// <summary>
        /// Reads the embedded games.json into _games and the home banners. Covers and banner art
        /// come from the Assets folder and stay null when missing.
        /// </summary>
        private void LoadGameCatalog()
        {
            string json;
            // GetManifestResourceStream returns null when no resource has exactly this name. In
            // that case the method returns with an empty catalogue and no home banners.
            using (var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("games.json"))
            {
                if (stream == null) return;
                using (var reader = new StreamReader(stream, Encoding.UTF8)) json = reader.ReadToEnd();
            }
            // JavaScriptSerializer maps JSON keys to the GameCatalogFile properties by name. A
            // JSON null gives a null file, which ends loading here.
            var file = new JavaScriptSerializer().Deserialize<GameCatalogFile>(json);
            if (file == null) return;
            if (file.Games != null) _games = file.Games;
            // Each cover is loaded once and cached on its entry. Poster cards and favourite
            // banners reuse CoverImage instead of reloading the file.
            foreach (var g in _games) g.CoverImage = AssetLoader.LoadImage(g.Cover, 360);

            if (file.Banners == null) return;
            // Keys missing from a slide fall back to empty text, no image, the two theme colours
            // for the tint, and a null target game. A tint string that ColorConverter cannot parse
            // throws, which stops loading at that slide.
            foreach (var b in file.Banners)
            {
                string v;
                _homeBanners.Add(new BannerSlide
                {
                    Title = b.TryGetValue("Title", out v) ? v : "",
                    Subtitle = b.TryGetValue("Subtitle", out v) ? v : "",
                    Tag = b.TryGetValue("Tag", out v) ? v : "",
                    Image = b.TryGetValue("Image", out v) ? AssetLoader.LoadImage(v, 0) : null,
                    TintStart = b.TryGetValue("TintStart", out v) ? (Color)ColorConverter.ConvertFromString(v) : DarkTheme.BgCard,
                    TintEnd = b.TryGetValue("TintEnd", out v) ? (Color)ColorConverter.ConvertFromString(v) : DarkTheme.BgSurface,
                    TargetGameId = b.TryGetValue("TargetGameId", out v) ? v : null
                });
            }
        }

        /// <summary>The slides of the current view: favourites in 我的游戏, the catalogue banners otherwise.</summary>
        private List<BannerSlide> GetActiveBanners()
        {
            return _myGamesOnly ? _myGamesBanners : _homeBanners;
        }

        /// <summary>
        /// One slide per favourite game, in catalogue order, and the count in the 我的游戏 bar.
        /// </summary>
        private void RebuildMyGamesBanners()
        {
            // Filtering _games keeps favourites in catalogue order rather than the order they were
            // starred. Every slide uses the same warm tint start, whatever colour the cover has.
            _myGamesBanners = _games
                .Where(g => FavoriteStore.IsFavorite(g.Id, _games))
                .Select(g => new BannerSlide
                {
                    Title = g.DisplayName,
                    Subtitle = g.EnglishName + " · " + g.Category,
                    Tag = g.IsSupported ? "⭐ 我的游戏 · 已支持修改器" : "⭐ 我的游戏 · 暂未支持",
                    Image = g.CoverImage,
                    TintStart = Color.FromRgb(40, 34, 12),
                    TintEnd = DarkTheme.BgSurface,
                    TargetGameId = g.Id
                })
                .ToList();
            _myGamesCountLbl.Text = "共 " + _myGamesBanners.Count + " 款 · 点击游戏卡片右上角的 ☆ 可加入或移出";
        }

        // ── 顶栏 ─────────────────────────────────────
        private void BuildTopBar(AuthSession session)
        {
            // When the logo image is missing, a gold text mark with the same right margin takes
            // its place, so the tabs keep their spacing.
            var logo = AssetLoader.LoadImage("logo_dark.png", 0);
            if (logo != null)
                navPanel.Children.Add(new Image { Source = logo, Height = 28, Margin = new Thickness(0, 0, 20, 0), VerticalAlignment = VerticalAlignment.Center });
            else
                navPanel.Children.Add(new TextBlock { Text = "BRIMEZA", FontSize = 18, FontWeight = FontWeights.Bold, Foreground = new SolidColorBrush(DarkTheme.BrandGold), Margin = new Thickness(0, 0, 20, 0), VerticalAlignment = VerticalAlignment.Center });

            // Both tabs must exist before StyleNavTabs runs, because it styles the pair together.
            _navAllGamesTab = CreateNavTab(false);
            _navMyGamesTab = CreateNavTab(true);
            navPanel.Children.Add(_navAllGamesTab);
            navPanel.Children.Add(_navMyGamesTab);
            StyleNavTabs();

            // The placeholder sits under the box and hides once there is text.
            var searchWrap = new Grid { Width = 300, Margin = new Thickness(16, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center };
            // The placeholder is kept both as a local, which the TextChanged lambda captures, and
            // in _searchHint, which ApplyLangTexts fills with localised text.
            var placeholder = _searchHint = new TextBlock
            {
                FontSize = 12.5, IsHitTestVisible = false,
                Foreground = new SolidColorBrush(DarkTheme.TextMuted), VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(11, 0, 0, 0)
            };
            _searchBox = new TextBox
            {
                Height = 32, FontSize = 12.5, Padding = new Thickness(8, 0, 8, 0), VerticalContentAlignment = VerticalAlignment.Center,
                Background = Brushes.Transparent, Foreground = new SolidColorBrush(DarkTheme.TextPrimary),
                BorderBrush = new SolidColorBrush(DarkTheme.BorderSubtle), BorderThickness = new Thickness(1),
                CaretBrush = new SolidColorBrush(DarkTheme.BrandGold)
            };
            _searchBox.TextChanged += (s, e) =>
            {
                // Visibility follows the raw text while the query is trimmed. Whitespace alone
                // therefore hides the placeholder but searches for an empty string.
                placeholder.Visibility = _searchBox.Text.Length == 0 ? Visibility.Visible : Visibility.Collapsed;
                _searchQuery = _searchBox.Text.Trim();
                // Typing on another page brings the library back to show the results.
                ShowLibrary();
                RefreshHomeGrid();
            };
            // The background goes on the wrapper because the TextBox is transparent. The
            // placeholder, added first and so drawn underneath, shows through the empty box.
            searchWrap.Background = new SolidColorBrush(DarkTheme.BgInput);
            searchWrap.Children.Add(placeholder);
            searchWrap.Children.Add(_searchBox);
            navPanel.Children.Add(searchWrap);

            var memberBtn = new Button
            {
                Content = "👑 会员中心", Padding = new Thickness(12, 5, 12, 5), Margin = new Thickness(0, 0, 12, 0), FontSize = 12, FontWeight = FontWeights.SemiBold,
                Background = new SolidColorBrush(DarkTheme.BgInput), Foreground = new SolidColorBrush(DarkTheme.BrandGold),
                BorderBrush = new SolidColorBrush(DarkTheme.BrandGold), BorderThickness = new Thickness(1), Cursor = Cursors.Hand
            };
            memberBtn.Click += (s, e) => ShowMembership();
            accountPanel.Children.Add(memberBtn);

            // Falls back to the username when the nickname is null, empty or only whitespace.
            string nick = string.IsNullOrWhiteSpace(session.Nickname) ? session.Username : session.Nickname;
            var account = _accountBox = new StackPanel { Orientation = Orientation.Horizontal, Cursor = Cursors.Hand, Background = Brushes.Transparent };
            _accountAvatar = new Border
            {
                Width = 30, Height = 30, CornerRadius = new CornerRadius(15), Margin = new Thickness(0, 0, 8, 0),
                BorderBrush = new SolidColorBrush(DarkTheme.BrandGold), BorderThickness = new Thickness(1.5)
            };
            // Must come after _accountAvatar is assigned, because SetAccountAvatar writes into
            // that field.
            SetAccountAvatar(AvatarStore.LoadAvatarPath());
            account.Children.Add(_accountAvatar);
            _accountNickLbl = new TextBlock { Text = nick, FontSize = 13, FontWeight = FontWeights.SemiBold, Foreground = new SolidColorBrush(DarkTheme.TextPrimary), VerticalAlignment = VerticalAlignment.Center };
            account.Children.Add(_accountNickLbl);
            account.MouseLeftButtonUp += (s, e) => ShowSettings();
            accountPanel.Children.Add(account);
        }

        /// <summary>
        /// myGames is captured per tab, so each tab's click sets _myGamesOnly to its own mode
        /// before restyling, showing the library and redrawing.
        /// </summary>
        private Border CreateNavTab(bool myGames)
        {
            var tab = new Border
            {
                Padding = new Thickness(14, 6, 14, 6), Margin = new Thickness(0, 0, 6, 0), CornerRadius = new CornerRadius(14),
                Cursor = Cursors.Hand, Child = new TextBlock { FontSize = 13 }
            };
            tab.MouseLeftButtonUp += (s, e) =>
            {
                _myGamesOnly = myGames;
                _bannerIndex = 0;
                StyleNavTabs();
                ShowLibrary();
                RefreshHomeGrid();
            };
            return tab;
        }

        private void StyleNavTabs()
        {
            foreach (var tab in new[] { _navAllGamesTab, _navMyGamesTab })
            {
                // A tab is active when "is the 我的游戏 tab" equals _myGamesOnly. With _myGamesOnly
                // false, the all-games tab gives (false == false), which is true, and the 我的游戏 tab
                // gives (true == false), which is false.
                bool active = (tab == _navMyGamesTab) == _myGamesOnly;
                tab.Background = new SolidColorBrush(active ? DarkTheme.BrandGold : Colors.Transparent);
                var label = (TextBlock)tab.Child;
                label.FontWeight = active ? FontWeights.Bold : FontWeights.Normal;
                label.Foreground = new SolidColorBrush(active ? Color.FromRgb(10, 12, 16) : DarkTheme.TextMuted);
            }
        }

        /// <summary>The picture fills the circle; without one a glyph is shown.</summary>
        private void SetAccountAvatar(string path)
        {
            var img = AssetLoader.LoadImage(path, 64);
            if (img != null)
            {
                // Clearing Child removes any ⚡ glyph left from an earlier call without a picture,
                // so the image shows unobstructed.
                _accountAvatar.Child = null;
                _accountAvatar.Background = new ImageBrush(img) { Stretch = Stretch.UniformToFill };
            }
            else
            {
                // This branch also runs when the avatar is changed to a path that fails to load,
                // replacing the old picture with the glyph.
                _accountAvatar.Background = new SolidColorBrush(DarkTheme.BgCard);
                _accountAvatar.Child = new TextBlock { Text = "⚡", FontSize = 13, Foreground = new SolidColorBrush(DarkTheme.BrandGold), HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
            }
        }

        // ── 游戏库 ───────────────────────────────────
        private void BuildLibrary()
        {
            // Children are added in display order, top to bottom: banner carousel, membership
            // promo, 我的游戏 bar, category bar, grid, search prompt, load-more.
            libraryHost.Children.Add(BuildHeroBannerCarousel());

            var promo = CreatePromoBanner("👑 开通会员 · 解锁全部修改器与 AI 共创", "按小时、包月或积分兑换，点击查看会员方案", Color.FromRgb(58, 44, 12), DarkTheme.BrandGold);
            promo.Margin = new Thickness(0, 14, 0, 14);
            promo.MouseLeftButtonUp += (s, e) => ShowMembership();
            libraryHost.Children.Add(promo);

            var barStack = new StackPanel();
            barStack.Children.Add(_myGamesTitleLbl = new TextBlock { FontSize = 15, FontWeight = FontWeights.Bold, Foreground = new SolidColorBrush(DarkTheme.TextPrimary) });
            _myGamesCountLbl = new TextBlock { FontSize = 11.5, Foreground = new SolidColorBrush(DarkTheme.TextMuted), Margin = new Thickness(0, 3, 0, 0) };
            barStack.Children.Add(_myGamesCountLbl);
            // Starts collapsed. The count label inside it is filled by RebuildMyGamesBanners.
            _myGamesBar = new Border { Child = barStack, Margin = new Thickness(0, 0, 0, 12), Visibility = Visibility.Collapsed };
            libraryHost.Children.Add(_myGamesBar);

            _categoryBar = new WrapPanel { Margin = new Thickness(0, 0, 0, 6) };
            // Filled before it is added to libraryHost.
            RefreshCategoryBar();
            libraryHost.Children.Add(_categoryBar);

            _libraryGrid = new WrapPanel();
            libraryHost.Children.Add(_libraryGrid);

            // Below the grid, so unsupported search hits stay listed above it.
            _urgeSearchCard = BuildUrgeSearchCard();
            libraryHost.Children.Add(_urgeSearchCard);

            var moreStack = new StackPanel { HorizontalAlignment = HorizontalAlignment.Center };
            _loadMoreHint = new TextBlock { FontSize = 11.5, Foreground = new SolidColorBrush(DarkTheme.TextMuted), HorizontalAlignment = HorizontalAlignment.Center, Margin = new Thickness(0, 0, 0, 8) };
            moreStack.Children.Add(_loadMoreHint);
            _loadMoreBtn = new Button
            {
                Padding = new Thickness(18, 6, 18, 6), FontSize = 12.5, HorizontalAlignment = HorizontalAlignment.Center, Cursor = Cursors.Hand,
                Background = new SolidColorBrush(DarkTheme.BgInput), Foreground = new SolidColorBrush(DarkTheme.BrandGold),
                BorderBrush = new SolidColorBrush(DarkTheme.BorderSubtle), BorderThickness = new Thickness(1)
            };
            // Each click widens the visible count by 15, for example 9 → 24 → 39, and then redraws
            // the grid.
            _loadMoreBtn.Click += (s, e) => { _allGamesVisibleCount += 15; RefreshHomeGrid(); };
            moreStack.Children.Add(_loadMoreBtn);
            _loadMoreCard = new Border { Child = moreStack, Margin = new Thickness(0, 6, 0, 20), Visibility = Visibility.Collapsed };
            libraryHost.Children.Add(_loadMoreCard);

            // The first fill runs only after every handle above exists, since the refresh may
            // touch any of them.
            RefreshHomeGrid();
        }

        /// <summary>
        /// A cover card: click opens the game page, the star adds or removes it from 我的游戏.
        /// </summary>
        private UIElement CreateGamePosterCard(GameEntry game)
        {
            var card = new Border
            {
                Width = 176, Margin = new Thickness(0, 0, 14, 14), CornerRadius = new CornerRadius(10), ClipToBounds = true,
                Background = new SolidColorBrush(DarkTheme.BgCard), BorderBrush = new SolidColorBrush(DarkTheme.BorderSubtle),
                BorderThickness = new Thickness(1), Cursor = Cursors.Hand
            };
            var stack = new StackPanel();
            var cover = new Grid { Height = 232 };
            // Covers missing at load time take the gradient branch.
            if (game.CoverImage != null)
            {
                cover.Children.Add(new Image { Source = game.CoverImage, Stretch = Stretch.UniformToFill });
            }
            else
            {
                // No cover: a gradient with the first character of the name.
                cover.Background = new LinearGradientBrush(Color.FromRgb(30, 38, 58), DarkTheme.BgCard, 90);
                cover.Children.Add(new TextBlock
                {
                    Text = string.IsNullOrEmpty(game.DisplayName) ? "?" : game.DisplayName.Substring(0, 1), FontSize = 54, FontWeight = FontWeights.Bold,
                    Foreground = new SolidColorBrush(Color.FromArgb(90, 245, 190, 60)), HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center
                });
            }
            cover.Children.Add(new Border
            {
                HorizontalAlignment = HorizontalAlignment.Left, VerticalAlignment = VerticalAlignment.Bottom, Margin = new Thickness(8),
                CornerRadius = new CornerRadius(8), Padding = new Thickness(8, 2, 8, 2),
                Background = new SolidColorBrush(game.IsSupported ? Color.FromArgb(220, 16, 120, 90) : Color.FromArgb(200, 40, 46, 60)),
                Child = new TextBlock { Text = game.IsSupported ? "✓ 已支持修改器" : "暂未支持", FontSize = 10.5, FontWeight = FontWeights.SemiBold, Foreground = Brushes.White }
            });
            // The favourite state is read once when the card is built. Later toggles change
            // starLbl in place instead of rebuilding the card.
            bool fav = FavoriteStore.IsFavorite(game.Id, _games);
            var starLbl = new TextBlock { Text = fav ? "★" : "☆", FontSize = 15, Foreground = new SolidColorBrush(DarkTheme.BrandGold), HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
            var star = new Border
            {
                Width = 28, Height = 28, CornerRadius = new CornerRadius(14), Margin = new Thickness(8),
                HorizontalAlignment = HorizontalAlignment.Right, VerticalAlignment = VerticalAlignment.Top,
                Background = new SolidColorBrush(Color.FromArgb(160, 12, 16, 24)), Child = starLbl, ToolTip = "加入/移出我的游戏"
            };
            star.MouseLeftButtonUp += (s, e) =>
            {
                // Handled keeps the click from also opening the game.
                e.Handled = true;
                // Toggle's returned value picks the new glyph.
                starLbl.Text = FavoriteStore.Toggle(game.Id) ? "★" : "☆";
                // In the 我的游戏 view the grid is rebuilt so an unstarred game disappears at once. In
                // the full library only the star glyph changes.
                if (_myGamesOnly) RefreshHomeGrid();
            };
            cover.Children.Add(star);
            stack.Children.Add(cover);

            var info = new StackPanel { Margin = new Thickness(10, 8, 10, 10) };
            info.Children.Add(new TextBlock { Text = game.DisplayName, FontSize = 13, FontWeight = FontWeights.Bold, Foreground = new SolidColorBrush(DarkTheme.TextPrimary), TextTrimming = TextTrimming.CharacterEllipsis });
            info.Children.Add(new TextBlock { Text = game.EnglishName, FontSize = 11, Foreground = new SolidColorBrush(DarkTheme.TextMuted), TextTrimming = TextTrimming.CharacterEllipsis, Margin = new Thickness(0, 2, 0, 0) });
            stack.Children.Add(info);
            card.Child = stack;

            card.MouseEnter += (s, e) => card.BorderBrush = new SolidColorBrush(DarkTheme.BrandGold);
            card.MouseLeave += (s, e) => card.BorderBrush = new SolidColorBrush(DarkTheme.BorderSubtle);
            // The card's own click opens the game page. A click on the star never gets here
            // because the star marks the event as handled.
            card.MouseLeftButtonUp += (s, e) => SwitchToGame(game);
            return card;
        }

        // ── 页面切换 ─────────────────────────────────
        private void ShowLibrary()
        {
            // The three hosts are mutually exclusive. Every page switch sets all three
            // visibilities.
            libraryScroll.Visibility = Visibility.Visible;
            gamePage.Visibility = Visibility.Collapsed;
            pageHost.Visibility = Visibility.Collapsed;
        }

        /// <summary>Covers the library or game page with a settings/membership page.</summary>
        private void ShowHostedPage(UIElement page)
        {
            // The covered view is recorded only when no hosted page is up yet. Going from settings
            // straight to membership therefore keeps the original view, instead of recording the
            // game page as hidden.
            if (pageHost.Visibility != Visibility.Visible) _pageCoveredGame = gamePage.Visibility == Visibility.Visible;
            pageHost.Content = page;
            pageHost.Visibility = Visibility.Visible;
            libraryScroll.Visibility = Visibility.Collapsed;
            gamePage.Visibility = Visibility.Collapsed;
        }

        /// <summary>Back from a hosted page returns to the view it covered.</summary>
        private void CloseHostedPage()
        {
            pageHost.Visibility = Visibility.Collapsed;
            // Clearing Content detaches the panel. Both panels are kept in fields, so the next
            // open reuses the same instance.
            pageHost.Content = null;
            if (_pageCoveredGame) gamePage.Visibility = Visibility.Visible;
            else libraryScroll.Visibility = Visibility.Visible;
        }

        private void ShowSettings()
        {
            if (_settingsPanel == null)
            {
                // The panel is seeded with the nickname currently shown in the top bar.
                _settingsPanel = new SettingsPanel(_accountNickLbl.Text);
                _settingsPanel.BackRequested += CloseHostedPage;
                // A nickname change updates the top-bar label, the panel's own copy, and
                // adg._nickname together.
                _settingsPanel.NicknameChanged += nick =>
                {
                    _accountNickLbl.Text = nick;
                    _settingsPanel.UpdateNickname(nick);
                    adg._nickname = nick;
                };
                // The same avatar method the top bar uses at startup, so a new picture or a failed
                // load behaves the same way.
                _settingsPanel.AvatarChanged += SetAccountAvatar;
                _settingsPanel.LogoutRequested += Logout;
            }
            ShowHostedPage(_settingsPanel);
        }

        /// <summary>Built with the window, so its countdown timer counts hour-plan time from the start.</summary>
        private void BuildMembershipPanel()
        {
            _membershipPanel = new MembershipPanel();
            _membershipPanel.BackRequested += CloseHostedPage;
            // Redeemed codes may add points, so the top bar balance is fetched again.
            _membershipPanel.LicenseActivated += lic => updateSubExpiry();
            // Stops the panel's countdown when the window closes, so the timer does not keep
            // running for a window that is gone.
            Closed += (s, e) => _membershipPanel.StopCountdown();
        }

        private void ShowMembership()
        {
            // Refreshed on every open, so the page shows the current licence rather than what it
            // showed when the window was built.
            _membershipPanel.RefreshLicenseStatus();
            ShowHostedPage(_membershipPanel);
        }

        /// <summary>
        /// Clears the saved account and asks for a login again. A new session gets a fresh main
        /// window; closing the dialog ends the program.
        /// </summary>
        private void Logout()
        {
            CryptoLicense.ClearAuth();
            // Hidden rather than closed, so the window can still be the owner of the new session
            // while the login dialog is modal.
            Hide();
            var auth = new AuthWindow();
            // ShowDialog returns a nullable bool. A closed or cancelled dialog gives false or null
            // and leads to shutdown.
            if (auth.ShowDialog() == true && auth.ResultSession != null)
            {
                var next = new MainWindow(auth.ResultSession);
                // Assigned before Close, so the application already points at the new window when
                // this one closes.
                Application.Current.MainWindow = next;
                // Closed first, so this window's hotkeys and timers are released before next registers its own.
                Close();
                next.Show();
            }
            else
            {
                Application.Current.Shutdown();
            }
        }
    }
}
