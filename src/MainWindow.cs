/*
 * Builds and drives the main window's home page: a hero carousel of banner slides with arrows and
 * dots, a category chip bar, a request card for searches with no supported result, promo banner
 * cards and the filtered grid of game posters. Shared fields hold the live controls (_heroTitle,
 * _heroDots, _urgeSearchCard and others) and the view state (_bannerIndex, _searchQuery,
 * _selectedCategory, _myGamesOnly). Most click handlers change that state and then call a render
 * or refresh method that rebuilds the affected controls from it. BuildHeroBannerCarousel and
 * BuildUrgeSearchCard must run before RenderHeroBanner, UpdateSearchUrgeState or RefreshHomeGrid,
 * because those methods write into the controls the builders create without null checks.
 * RefreshHomeGrid is the central redraw: it filters _games, shows the current slide, caps the
 * preview and decides whether the request card appears.
 */
using Iced.Intel;
using Microsoft.Win32;
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace NorleRio
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Creates the carousel controls once and stores the ones that change per slide in fields.
        /// Slide content is filled in later by RenderHeroBanner. The returned grid stacks the card,
        /// both arrows and the dot strip in one cell.
        /// </summary>
        private UIElement BuildHeroBannerCarousel()
        {
            // The fixed 276 height matches the banner image height, so the art fills the card
            // vertically.
            var root = new System.Windows.Controls.Grid
            {
                Height = 276,
                Margin = new Thickness(0, 2, 0, 0)
            };

            // The dark background colour (8, 12, 22) is reused by every overlay gradient below, so
            // faded edges blend into the card instead of showing a seam. ClipToBounds keeps the
            // art inside the rounded corners.
            _heroBannerCard = new System.Windows.Controls.Border
            {
                CornerRadius = new CornerRadius(12),
                BorderBrush = new SolidColorBrush(DarkTheme.BorderSubtle),
                BorderThickness = new Thickness(1),
                Background = new SolidColorBrush(System.Windows.Media.Color.FromRgb(8, 12, 22)),
                ClipToBounds = true,
                Cursor = System.Windows.Input.Cursors.Hand
            };
            // Layers share a single grid cell and draw in insertion order: art first, then the
            // text panel on top.
            var layers = new System.Windows.Controls.Grid();

            // Right-aligned, so the art sits on the right and leaves the left side to the text
            // panel.
            var artMask = new System.Windows.Controls.Grid
            {
                HorizontalAlignment = System.Windows.HorizontalAlignment.Right,
                VerticalAlignment = System.Windows.VerticalAlignment.Center,
                ClipToBounds = true
            };

            // Uniform stretch keeps the aspect ratio. With Height 276 and MaxWidth 860, a wide
            // image is scaled down to fit 860 wide rather than being cropped.
            _heroBannerImg = new System.Windows.Controls.Image
            {
                Height = 276,
                MaxWidth = 860,
                Stretch = System.Windows.Media.Stretch.Uniform,
                HorizontalAlignment = System.Windows.HorizontalAlignment.Right,
                VerticalAlignment = System.Windows.VerticalAlignment.Center,
                OpacityMask = new LinearGradientBrush(new GradientStopCollection
                {
                    new GradientStop(System.Windows.Media.Color.FromArgb(0, 0, 0, 0), 0.0),
                    new GradientStop(System.Windows.Media.Color.FromArgb(255, 0, 0, 0), 0.16),
                    new GradientStop(System.Windows.Media.Color.FromArgb(255, 0, 0, 0), 0.88),
                    new GradientStop(System.Windows.Media.Color.FromArgb(0, 0, 0, 0), 1.0)
                }, new Point(0, 0.5), new Point(1, 0.5))
            };
            // HighQuality scaling is set because Uniform stretch usually resizes the bitmap.
            System.Windows.Media.RenderOptions.SetBitmapScalingMode(_heroBannerImg, System.Windows.Media.BitmapScalingMode.HighQuality);
            // The image goes in first, so the two gradient borders added after it draw over it.
            artMask.Children.Add(_heroBannerImg);
            // Vertical vignette: about 92% opaque (alpha 235) at the top and bottom edges, clear
            // from 20% to 80% of the height. It is hit-test invisible, so clicks still reach the
            // card.
            artMask.Children.Add(new System.Windows.Controls.Border
            {
                IsHitTestVisible = false,
                Background = new LinearGradientBrush(new GradientStopCollection
                {
                    new GradientStop(System.Windows.Media.Color.FromArgb(235, 8, 12, 22), 0.0),
                    new GradientStop(System.Windows.Media.Color.FromArgb(0, 8, 12, 22), 0.2),
                    new GradientStop(System.Windows.Media.Color.FromArgb(0, 8, 12, 22), 0.8),
                    new GradientStop(System.Windows.Media.Color.FromArgb(235, 8, 12, 22), 1.0)
                }, new Point(0.5, 0), new Point(0.5, 1))
            });
            // Horizontal vignette: darkest on the left edge (alpha 245, clear by 22%) and lighter
            // on the right (alpha 210 from 85%). It adds to the image's own opacity mask.
            artMask.Children.Add(new System.Windows.Controls.Border
            {
                IsHitTestVisible = false,
                Background = new LinearGradientBrush(new GradientStopCollection
                {
                    new GradientStop(System.Windows.Media.Color.FromArgb(245, 8, 12, 22), 0.0),
                    new GradientStop(System.Windows.Media.Color.FromArgb(0, 8, 12, 22), 0.22),
                    new GradientStop(System.Windows.Media.Color.FromArgb(0, 8, 12, 22), 0.85),
                    new GradientStop(System.Windows.Media.Color.FromArgb(210, 8, 12, 22), 1.0)
                }, new Point(0, 0.5), new Point(1, 0.5))
            });
            // Added before the text panel, so the text gradient draws over the left part of the
            // art.
            layers.Children.Add(artMask);

            // Fully opaque for the first 26% of the width, about 41% opaque (alpha 105) at 48%,
            // and clear at the right edge. Text therefore sits on solid colour while the art shows
            // through on the right.
            var textPanel = new System.Windows.Controls.Border
            {
                Background = new LinearGradientBrush(new GradientStopCollection
                {
                    new GradientStop(System.Windows.Media.Color.FromArgb(255, 8, 12, 22), 0.0),
                    new GradientStop(System.Windows.Media.Color.FromArgb(255, 8, 12, 22), 0.26),
                    new GradientStop(System.Windows.Media.Color.FromArgb(105, 8, 12, 22), 0.48),
                    new GradientStop(System.Windows.Media.Color.FromArgb(0, 8, 12, 22), 1.0)
                }, new Point(0, 0.5), new Point(1, 0.5)),
                Padding = new Thickness(56, 20, 56, 20)
            };

            // MaxWidth 500 keeps long subtitles wrapping within the opaque left area.
            var textStack = new StackPanel
            {
                VerticalAlignment = System.Windows.VerticalAlignment.Center,
                HorizontalAlignment = System.Windows.HorizontalAlignment.Left,
                MaxWidth = 500
            };

            // Gold pill around the slide's tag text. Its dark foreground is set on _heroTag below.
            var tagBorder = new System.Windows.Controls.Border
            {
                Background = new SolidColorBrush(DarkTheme.BrandGold),
                CornerRadius = new CornerRadius(10),
                Padding = new Thickness(10, 3, 10, 3),
                HorizontalAlignment = System.Windows.HorizontalAlignment.Left,
                Margin = new Thickness(0, 0, 0, 8)
            };
            // Text is assigned per slide by RenderHeroBanner.
            _heroTag = new TextBlock
            {
                FontSize = 11,
                FontWeight = FontWeights.Bold,
                Foreground = new SolidColorBrush(System.Windows.Media.Color.FromRgb(10, 12, 16))
            };
            tagBorder.Child = _heroTag;
            textStack.Children.Add(tagBorder);

            // Holds the slide title; RenderHeroBanner replaces it on every slide change.
            _heroTitle = new TextBlock
            {
                FontSize = 22,
                FontWeight = FontWeights.Bold,
                Foreground = new SolidColorBrush(DarkTheme.TextPrimary),
                Margin = new Thickness(0, 0, 0, 6)
            };
            textStack.Children.Add(_heroTitle);

            // Wraps, so a long subtitle grows the stack downward instead of being cut off
            // sideways.
            _heroSubtitle = new TextBlock
            {
                FontSize = 12.5,
                Foreground = new SolidColorBrush(System.Windows.Media.Color.FromRgb(200, 212, 230)),
                TextWrapping = System.Windows.TextWrapping.Wrap,
                Margin = new Thickness(0, 0, 0, 12)
            };
            textStack.Children.Add(_heroSubtitle);

            // Static call-to-action pill with no handler of its own. A click on it bubbles up to
            // the card's handler.
            var status = new System.Windows.Controls.Border
            {
                Background = new SolidColorBrush(DarkTheme.BrandGold),
                CornerRadius = new CornerRadius(14),
                Padding = new Thickness(16, 6, 16, 6),
                HorizontalAlignment = System.Windows.HorizontalAlignment.Left,
                Child = new TextBlock
                {
                    Text = "⚡ 立即查看",
                    FontSize = 12,
                    FontWeight = FontWeights.Bold,
                    Foreground = new SolidColorBrush(System.Windows.Media.Color.FromRgb(10, 12, 16))
                }
            };
            textStack.Children.Add(status);

            textPanel.Child = textStack;
            layers.Children.Add(textPanel);

            _heroBannerCard.Child = layers;
            // The whole card acts as the slide's link. The handler re-reads the active banners at
            // click time and clamps _bannerIndex the same way RenderHeroBanner does, so a shrunken
            // list cannot cause an out-of-range index.
            _heroBannerCard.MouseLeftButtonUp += (s, e) =>
            {
                var banners = GetActiveBanners();
                if (banners.Count == 0) return;
                if (_bannerIndex >= banners.Count) _bannerIndex = 0;
                var slide = banners[_bannerIndex];
                // A slide with no target is display-only.
                if (string.IsNullOrEmpty(slide.TargetGameId)) return;
                // Targets prefixed "steam:" are resolved by name, not by Id, with a
                // case-insensitive prefix check.
                if (slide.TargetGameId.StartsWith("steam:", StringComparison.OrdinalIgnoreCase))
                {
                    // The limit of 3 keeps any later colons in the name. For example,
                    // "steam:10:Foo: Bar" gives ["steam", "10", "Foo: Bar"]. With only two parts,
                    // the slide title is used as the name.
                    var parts = slide.TargetGameId.Split(new[] { ':' }, 3);
                    string steamName = parts.Length >= 3 ? parts[2] : slide.Title;
                    // The first game whose display or English name contains the name,
                    // case-insensitively, wins. The order of _games decides which one is picked
                    // when several match.
                    var steamTarget = _games.FirstOrDefault(x => x.DisplayName.IndexOf(steamName, StringComparison.OrdinalIgnoreCase) >= 0 || x.EnglishName.IndexOf(steamName, StringComparison.OrdinalIgnoreCase) >= 0);
                    if (steamTarget != null)
                    {
                        SwitchToGame(steamTarget);
                    }
                    else if (_searchBox != null)
                    {
                        _searchBox.Text = steamName;
                        _searchQuery = steamName;
                        RefreshHomeGrid();
                    }
                    return;
                }
                // Other targets must equal a game Id exactly. An unknown Id does nothing.
                var target = _games.FirstOrDefault(x => x.Id == slide.TargetGameId);
                if (target != null) SwitchToGame(target);
            };
            root.Children.Add(_heroBannerCard);

            // The arrows are added after the card, so they sit above it in the grid and receive
            // clicks over the card's area. delta is -1 for the left arrow and +1 for the right.
            var leftArrow = CreateCarouselArrow("‹", System.Windows.HorizontalAlignment.Left, () => NextBanner(-1));
            root.Children.Add(leftArrow);
            var rightArrow = CreateCarouselArrow("›", System.Windows.HorizontalAlignment.Right, () => NextBanner(1));
            root.Children.Add(rightArrow);

            // Empty here; RenderHeroBanner fills it with one dot per active banner.
            _heroDots = new StackPanel
            {
                Orientation = System.Windows.Controls.Orientation.Horizontal,
                HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
                VerticalAlignment = System.Windows.VerticalAlignment.Bottom,
                Margin = new Thickness(0, 0, 0, 10)
            };
            root.Children.Add(_heroDots);

            return root;
        }

        /// <summary>
        /// Builds a 30×30 round button. The text is centred and nudged up 2 pixels, which helps the
        /// glyph look vertically centred.
        /// </summary>
        private System.Windows.Controls.Border CreateCarouselArrow(string text, System.Windows.HorizontalAlignment align, Action onClick)
        {
            var arrow = new System.Windows.Controls.Border
            {
                Width = 30,
                Height = 30,
                CornerRadius = new CornerRadius(15),
                HorizontalAlignment = align,
                VerticalAlignment = System.Windows.VerticalAlignment.Center,
                Margin = new Thickness(12, 0, 12, 0),
                Background = new SolidColorBrush(System.Windows.Media.Color.FromArgb(140, 12, 16, 24)),
                BorderBrush = new SolidColorBrush(System.Windows.Media.Color.FromArgb(90, 255, 255, 255)),
                BorderThickness = new Thickness(1),
                Cursor = System.Windows.Input.Cursors.Hand,
                Child = new TextBlock
                {
                    Text = text,
                    FontSize = 16,
                    Foreground = new SolidColorBrush(DarkTheme.TextPrimary),
                    HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
                    VerticalAlignment = System.Windows.VerticalAlignment.Center,
                    Margin = new Thickness(0, -2, 0, 0)
                }
            };
            // Hover brightens the background. MouseLeave sets back the same colour used at
            // creation, so both values must be changed together.
            arrow.MouseEnter += (s, e) => arrow.Background = new SolidColorBrush(System.Windows.Media.Color.FromArgb(210, 30, 38, 54));
            arrow.MouseLeave += (s, e) => arrow.Background = new SolidColorBrush(System.Windows.Media.Color.FromArgb(140, 12, 16, 24));
            arrow.MouseLeftButtonUp += (s, e) =>
            {
                // Marking the event handled stops it from bubbling further up to the root grid and
                // its ancestors.
                e.Handled = true;
                if (onClick != null) onClick();
            };
            return arrow;
        }

        /// <summary>
        /// Moves the carousel by delta and wraps at both ends. With 3 banners, index 0 and delta
        /// -1: (0 - 1 + 3) % 3 = 2, the last slide. Adding Count keeps the dividend non-negative as
        /// long as delta is at least -Count and the index is in range.
        /// </summary>
        private void NextBanner(int delta)
        {
            var banners = GetActiveBanners();
            if (banners.Count == 0) return;
            _bannerIndex = (_bannerIndex + delta + banners.Count) % banners.Count;
            RenderHeroBanner();
        }

        /// <summary>
        /// Shows the slide at _bannerIndex and rebuilds the dot strip. An empty banner list leaves
        /// the previous content in place. An index past the end, for example after the list shrank,
        /// resets to the first slide.
        /// </summary>
        private void RenderHeroBanner()
        {
            var banners = GetActiveBanners();
            if (banners.Count == 0) return;
            if (_bannerIndex >= banners.Count) _bannerIndex = 0;
            var slide = banners[_bannerIndex];

            _heroTag.Text = slide.Tag;
            _heroTitle.Text = slide.Title;
            _heroSubtitle.Text = slide.Subtitle;
            // With art, the card uses the solid dark background that the overlays blend into.
            if (slide.Image != null)
            {
                _heroBannerImg.Source = slide.Image;
                _heroBannerImg.Visibility = System.Windows.Visibility.Visible;
                _heroBannerCard.Background = new SolidColorBrush(System.Windows.Media.Color.FromRgb(8, 12, 22));
            }
            else
            {
                _heroBannerImg.Source = null;
                _heroBannerImg.Visibility = System.Windows.Visibility.Collapsed;
                // Without art, the image is collapsed and the card shows the slide's own tint as a
                // gradient at a 20 degree angle.
                _heroBannerCard.Background = new LinearGradientBrush(slide.TintStart, slide.TintEnd, 20);
            }

            // Dots are rebuilt on every render, so their count and highlight always follow the
            // current banner list and index.
            _heroDots.Children.Clear();
            for (int i = 0; i < banners.Count; i++)
            {
                // Copied per iteration: a for-loop variable is shared by all lambdas, so without
                // the copy every dot would jump to the index Count.
                int idx = i;
                // The current slide's dot is a 20-pixel gold pill; the others are 7-pixel
                // translucent white circles.
                bool current = (i == _bannerIndex);
                var dot = new System.Windows.Controls.Border
                {
                    Width = current ? 20 : 7,
                    Height = 7,
                    CornerRadius = new CornerRadius(3.5),
                    Background = new SolidColorBrush(current ? DarkTheme.BrandGold : System.Windows.Media.Color.FromArgb(110, 255, 255, 255)),
                    Margin = new Thickness(3, 0, 3, 0),
                    Cursor = System.Windows.Input.Cursors.Hand
                };
                dot.MouseLeftButtonUp += (s, e) => { _bannerIndex = idx; RenderHeroBanner(); };
                _heroDots.Children.Add(dot);
            }
        }

        /// <summary>
        /// Rebuilds every chip from scratch so only the selected one is highlighted. Called again
        /// from its own click handler after the selection changes.
        /// </summary>
        private void RefreshCategoryBar()
        {
            _categoryBar.Children.Clear();
            // Labels double as filter keys. RefreshHomeGrid treats "全部", "已支持修改器" and "暂未支持"
            // specially and compares every other label with a game's Category exactly.
            string[] categories = { "全部", "ACT 动作游戏", "AVG 冒险游戏", "FPS 第一人称射击", "FTG 格斗游戏", "RAC 赛车游戏", "RPG 角色扮演", "RTS 即时战略", "SIM 模拟游戏", "SLG 策略模拟", "STG 射击游戏", "已支持修改器", "暂未支持" };

            foreach (var cat in categories)
            {
                string captured = cat;
                bool active = (_selectedCategory == cat);
                var chip = new System.Windows.Controls.Border
                {
                    Background = new SolidColorBrush(active ? DarkTheme.BrandGold : DarkTheme.BgSurface),
                    BorderBrush = new SolidColorBrush(active ? DarkTheme.BrandGold : DarkTheme.BorderSubtle),
                    BorderThickness = new Thickness(1),
                    CornerRadius = new CornerRadius(14),
                    Padding = new Thickness(14, 5, 14, 5),
                    Margin = new Thickness(0, 0, 8, 8),
                    Cursor = System.Windows.Input.Cursors.Hand,
                    Child = new TextBlock
                    {
                        Text = cat,
                        FontSize = 12,
                        FontWeight = active ? FontWeights.Bold : FontWeights.Normal,
                        Foreground = new SolidColorBrush(active ? System.Windows.Media.Color.FromRgb(10, 12, 16) : DarkTheme.TextMuted)
                    }
                };
                // A click stores the chip's label as the selection, redraws the chips to move the
                // highlight, then refilters the grid.
                chip.MouseLeftButtonUp += (s, e) =>
                {
                    _selectedCategory = captured;
                    RefreshCategoryBar();
                    RefreshHomeGrid();
                };
                _categoryBar.Children.Add(chip);
            }
        }

        /// <summary>
        /// Builds the request card, collapsed until RefreshHomeGrid decides to show it. Column 0
        /// takes the remaining width for the text; column 1 sizes to the button.
        /// </summary>
        private Border BuildUrgeSearchCard()
        {
            var card = new Border
            {
                Background = new SolidColorBrush(DarkTheme.BgCard),
                BorderBrush = new SolidColorBrush(DarkTheme.BorderSubtle),
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(10),
                Padding = new Thickness(18, 14, 18, 14),
                Margin = new Thickness(0, 0, 0, 14),
                Visibility = Visibility.Collapsed
            };
            var g = new Grid();
            g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            g.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            var info = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
            _urgeSearchTitle = new TextBlock
            {
                FontSize = 13.5,
                FontWeight = FontWeights.Bold,
                Foreground = new SolidColorBrush(DarkTheme.TextPrimary)
            };
            info.Children.Add(_urgeSearchTitle);
            info.Children.Add(new TextBlock
            {
                Text = "该游戏目前暂未支持专属修改器，点击右侧按钮可催更适配。",
                FontSize = 11.5,
                Foreground = new SolidColorBrush(DarkTheme.TextMuted),
                Margin = new Thickness(0, 3, 0, 0)
            });
            Grid.SetColumn(info, 0);
            g.Children.Add(info);

            _btnUrgeSearch = new Button
            {
                Content = "🔔 催更",
                Padding = new Thickness(16, 7, 16, 7),
                FontSize = 12.5,
                FontWeight = FontWeights.Bold,
                Foreground = new SolidColorBrush(System.Windows.Media.Color.FromRgb(10, 12, 16)),
                Background = new SolidColorBrush(DarkTheme.BrandGold),
                BorderThickness = new Thickness(0),
                Cursor = System.Windows.Input.Cursors.Hand
            };
            // Does nothing for a blank query. Otherwise it records the request locally, starts the
            // send on the thread pool without awaiting it, and updates the button from the stored
            // state right away. The task's result and any exception are not observed here.
            _btnUrgeSearch.Click += (s, e) =>
            {
                if (!string.IsNullOrWhiteSpace(_searchQuery))
                {
                    RequestStore.AddRequest(_searchQuery);
                    _ = Task.Run(() => CryptoLicense.SendUrgeAsync(_searchQuery, "", "催更"));
                    UpdateSearchUrgeState();
                }
            };
            Grid.SetColumn(_btnUrgeSearch, 1);
            g.Children.Add(_btnUrgeSearch);
            card.Child = g;
            return card;
        }

        /// <summary>
        /// Collapses the card when the query is blank. Otherwise it only relabels and recolours the
        /// button from RequestStore: emerald "✓ 已催更" once requested, gold "🔔 催更" before. Showing
        /// the card is left to RefreshHomeGrid.
        /// </summary>
        private void UpdateSearchUrgeState()
        {
            if (string.IsNullOrWhiteSpace(_searchQuery))
            {
                _urgeSearchCard.Visibility = Visibility.Collapsed;
                return;
            }
            bool requested = RequestStore.IsRequested(_searchQuery);
            _btnUrgeSearch.Content = requested ? "✓ 已催更" : "🔔 催更";
            _btnUrgeSearch.Background = new SolidColorBrush(requested ? DarkTheme.AccentEmerald : DarkTheme.BrandGold);
        }

        /// <summary>
        /// Builds a 72-pixel card with a horizontal gradient (angle 0) from bgColor into the card
        /// colour. The border is the accent colour at alpha 100 and the subtitle uses the accent at
        /// full strength.
        /// </summary>
        private Border CreatePromoBanner(string title, string subtitle, System.Windows.Media.Color bgColor, System.Windows.Media.Color accent)
        {
            var card = new Border
            {
                Height = 72,
                CornerRadius = new CornerRadius(10),
                BorderBrush = new SolidColorBrush(System.Windows.Media.Color.FromArgb(100, accent.R, accent.G, accent.B)),
                BorderThickness = new Thickness(1),
                Padding = new Thickness(16, 10, 16, 10),
                Cursor = System.Windows.Input.Cursors.Hand,
                Background = new LinearGradientBrush(bgColor, DarkTheme.BgCard, 0)
            };
            var stack = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
            stack.Children.Add(new TextBlock
            {
                Text = title,
                FontSize = 13.5,
                FontWeight = FontWeights.Bold,
                Foreground = new SolidColorBrush(DarkTheme.TextPrimary)
            });
            stack.Children.Add(new TextBlock
            {
                Text = subtitle,
                FontSize = 11.5,
                Foreground = new SolidColorBrush(accent),
                Margin = new Thickness(0, 4, 0, 0)
            });
            card.Child = stack;
            return card;
        }

        /// <summary>
        /// Redraws the whole home view from the current state. The hero card is hidden when there
        /// are no banners, and the category bar is always collapsed here. The "my games" bar
        /// follows _myGamesOnly.
        /// </summary>
        private void RefreshHomeGrid()
        {
            _libraryGrid.Children.Clear();
            // The my-games banners are rebuilt before the banner list is read just below.
            if (_myGamesOnly) RebuildMyGamesBanners();

            var banners = GetActiveBanners();
            if (_heroBannerCard != null)
            {
                _heroBannerCard.Visibility = banners.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
                if (banners.Count > 0)
                {
                    if (_bannerIndex >= banners.Count) _bannerIndex = 0;
                    RenderHeroBanner();
                }
            }
            if (_categoryBar != null) _categoryBar.Visibility = Visibility.Collapsed;
            if (_myGamesBar != null) _myGamesBar.Visibility = _myGamesOnly ? Visibility.Visible : Visibility.Collapsed;

            // Search is a case-insensitive substring match on the display or English name, and an
            // empty query matches all. In my-games mode only favourites pass and the category is
            // ignored. Otherwise the selected chip decides.
            var filtered = _games.Where(g =>
            {
                if (_myGamesOnly)
                {
                    if (!FavoriteStore.IsFavorite(g.Id, _games)) return false;
                }
                bool isSupported = g.IsSupported;
                bool matchSearch = string.IsNullOrEmpty(_searchQuery)
                    || g.DisplayName.IndexOf(_searchQuery, StringComparison.OrdinalIgnoreCase) >= 0
                    || g.EnglishName.IndexOf(_searchQuery, StringComparison.OrdinalIgnoreCase) >= 0;

                if (!matchSearch) return false;
                if (_myGamesOnly) return true;

                switch (_selectedCategory)
                {
                    case "全部": return true;
                    case "已支持修改器": return isSupported;
                    case "暂未支持": return !isSupported;
                    default: return g.Category == _selectedCategory;
                }
            }).ToList();

            var wall = filtered;
            // The preview cap applies only to the full, unsearched library. Searches and my-games
            // mode show every match and hide the load-more card.
            if (!_myGamesOnly && string.IsNullOrEmpty(_searchQuery))
            {
                // Supported games come first, then games with a cover. OrderByDescending on a bool
                // puts true before false.
                var ordered = filtered
                    .OrderByDescending(g => g.IsSupported)
                    .ThenByDescending(g => g.CoverImage != null)
                    .ToList();
                wall = ordered.Take(_allGamesVisibleCount).ToList();

                if (_loadMoreCard != null)
                {
                    // The button offers at most 15 more. For example, 40 games with 24 shown
                    // leaves 16, labelled "+15".
                    int leftover = ordered.Count - wall.Count;
                    if (leftover > 0)
                    {
                        _loadMoreHint.Text = $"共收录 {ordered.Count} 款游戏，当前预览前 {wall.Count} 款 · 建议在顶部直接搜索游戏名";
                        _loadMoreBtn.Content = $"▼ 预览更多 (+{Math.Min(15, leftover)})";
                        _loadMoreCard.Visibility = Visibility.Visible;
                    }
                    else
                    {
                        _loadMoreCard.Visibility = Visibility.Collapsed;
                    }
                }
            }
            else if (_loadMoreCard != null)
            {
                _loadMoreCard.Visibility = Visibility.Collapsed;
            }

            // Posters are created only for the capped list, while the counts above use the full
            // ordered list.
            foreach (var game in wall) _libraryGrid.Children.Add(CreateGamePosterCard(game));

            bool listEmpty = filtered.Count == 0;
            // The request card appears when nothing matched at all, or when a search found games
            // but none of them is supported. Its title differs by whether a search is active.
            if (listEmpty || (!string.IsNullOrEmpty(_searchQuery) && !filtered.Any(g => g.IsSupported)))
            {
                _urgeSearchTitle.Text = string.IsNullOrEmpty(_searchQuery)
                    ? "当前列表暂无游戏，可前往「全部游戏」或点击右侧催更"
                    : "没有找到「" + _searchQuery + "」的已支持修改器";
                _urgeSearchCard.Visibility = Visibility.Visible;
                UpdateSearchUrgeState();
            }
            else
            {
                _urgeSearchCard.Visibility = Visibility.Collapsed;
            }
        }
    }
}
