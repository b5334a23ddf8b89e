/*
 * Builds a WPF membership page entirely in code: a header with back, pause and order buttons,
 * three pricing tabs of selectable plan cards, a payment footer with a drawn QR-style block, and a
 * redeem box that shows license status. License state is read from CryptoLicense.LoadLocalLicense
 * whenever it is needed instead of being held in the panel. The constructor builds every control
 * first and only then starts a one-second DispatcherTimer and fills the status text, because both
 * of those write into controls that BuildUI creates. On each tick the license is reloaded, its
 * remaining seconds are worked out, one second is taken off unless the user has paused, and the
 * detail line is rewritten. Redeeming runs the online activation on a worker thread, then
 * refreshes the status and raises LicenseActivated.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using System.Threading.Tasks;

namespace NorleRio
{
    /// <summary>
    /// Self-contained user control; the host listens to BackRequested and LicenseActivated and
    /// calls StopCountdown when its window closes.
    /// </summary>
    public class MembershipPanel : UserControl
    {
        /// <summary>
        /// RefreshLicenseStatus recolors the badge text and border between an emerald activated
        /// look and an orange not-activated look.
        /// </summary>
        private TextBlock _statusBadgeText;
        private Border _statusBadgeBorder;
        /// <summary>
        /// Both RefreshLicenseStatus and each countdown tick that finds seconds remaining write
        /// this line, so whichever runs last decides what is shown.
        /// </summary>
        private TextBlock _detailText;
        /// <summary>
        /// Filled later from GetPointsBalance on a background task; it keeps its loading text if
        /// that task faults or is canceled.
        /// </summary>
        private TextBlock _pointsText;
        private TextBox _codeBox;
        private Button _btnRedeem;
        private TextBlock _redeemMsg;
        /// <summary>
        /// Lime is used for success (redeem button, caret, success message); orange is used for the
        /// not-activated badge.
        /// </summary>
        private static readonly System.Windows.Media.Color BrandLime   = System.Windows.Media.Color.FromRgb(0xA3, 0xE6, 0x35);
        private static readonly System.Windows.Media.Color BrandOrange = System.Windows.Media.Color.FromRgb(0xFF, 0x6B, 0x00);

        /// <summary>
        /// Only this panel instance holds the pause state; this code never writes it into the
        /// license, so a newly built panel starts out counting.
        /// </summary>
        private bool _isTimerPaused = false;
        private Border _pauseBtn;
        private TextBlock _pauseBtnText;

        // Pricing tab states
        private TextBlock _tabPauseText; private Border _tabPauseLine;
        private TextBlock _tabMonthlyText; private Border _tabMonthlyLine;
        private TextBlock _tabPointsText; private Border _tabPointsLine;
        private TextBlock _tabSubHint;
        /// <summary>
        /// Only one of the three grids is visible at a time; SwitchPricingTab picks by index 0 for
        /// pause plans, 1 for monthly plans and 2 for points packs.
        /// </summary>
        private Grid _pauseGrid, _monthlyGrid, _pointsGrid;
        private TextBlock _qrPriceText;
        /// <summary>
        /// Pairs a card's face border with the price string that is copied into the QR footer when
        /// that card is clicked.
        /// </summary>
        private class PlanCardRef { public Border Face; public string Price; }
        /// <summary>
        /// One list per grid, so a click restyles only the cards of its own tab and the other tabs
        /// keep their own highlighted card.
        /// </summary>
        private readonly List<PlanCardRef> _pauseCards   = new List<PlanCardRef>();
        private readonly List<PlanCardRef> _monthlyCards = new List<PlanCardRef>();
        private readonly List<PlanCardRef> _pointsCards  = new List<PlanCardRef>();

        /// <summary>
        /// Raised when the header back button is released; the panel itself does not navigate.
        /// </summary>
        public event Action BackRequested;
        /// <summary>
        /// Raised only after a successful online activation, with the LicenseInfo returned by
        /// TryActivateOnline.
        /// </summary>
        public event Action<LicenseInfo> LicenseActivated;

        /// <summary>
        /// Created on the UI thread, so its Tick runs on the dispatcher and can touch controls
        /// directly.
        /// </summary>
        private readonly DispatcherTimer _countdownTimer;

        /// <summary>
        /// BuildUI must come first: OnCountdownTick and RefreshLicenseStatus write to _detailText,
        /// _statusBadgeText and _pointsText, which are null until it runs.
        /// </summary>
        public MembershipPanel()
        {
            BuildUI();
            _countdownTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
            _countdownTimer.Tick += (s, e) => OnCountdownTick();
            _countdownTimer.Start();
            RefreshLicenseStatus();
        }

        /// <summary>Stops the countdown when the owning window closes.</summary>
        public void StopCountdown() { _countdownTimer.Stop(); }

        /// <summary>
        /// Returns the remaining seconds for hour-based licenses and fills RemainingSeconds on the
        /// passed object when it is not yet positive; a null license gives 0.
        /// </summary>
        private static int EnsureHoursSeconds(LicenseInfo lic)
        {
            if (lic == null) return 0;
            if (lic.RemainingSeconds > 0) return lic.RemainingSeconds;
            // Second source: an ExpiresAt such as "HOURS:3600" skips its six-character prefix and
            // parses 3600; a non-number or a value of zero or less falls through to the tier
            // check.
            if (!string.IsNullOrEmpty(lic.ExpiresAt) && lic.ExpiresAt.StartsWith("HOURS:", StringComparison.OrdinalIgnoreCase) && int.TryParse(lic.ExpiresAt.Substring(6), out int secs))
            {
                // The parsed value is stored on the object but not saved here; only the tier
                // fallback below saves.
                if (secs > 0) { lic.RemainingSeconds = secs; return secs; }
            }
            // Last source: a fixed hour total taken from the tier text, stored in seconds, for
            // example 180000 / 3600 = 50 hours and 3600000 / 3600 = 1000 hours.
            string tier = lic.Tier ?? "";
            if (tier.Contains("50小时")) lic.RemainingSeconds = 180000;
            else if (tier.Contains("600小时")) lic.RemainingSeconds = 2160000;
            else if (tier.Contains("1000小时")) lic.RemainingSeconds = 3600000;
            else if (tier.Contains("2000小时")) lic.RemainingSeconds = 7200000;
            // Saved only when a tier matched and produced a positive total; otherwise the old
            // non-positive value is returned and callers treat the license as not hour-based.
            if (lic.RemainingSeconds > 0) CryptoLicense.SaveLocalLicense(lic);
            return lic.RemainingSeconds;
        }

        /// <summary>
        /// Turns seconds into hours, minutes and seconds; 3725 gives h = 1, m = 125 / 60 = 2, s =
        /// 5, shown as "01小时02分05秒". D2 is only a minimum width, so 3600000 prints 1000 hours in
        /// four digits.
        /// </summary>
        private static string FormatCountdown(int totalSec)
        {
            // Zero or negative input shows an all-zero countdown instead of negative parts.
            if (totalSec <= 0) return "00小时00分00秒";
            int h = totalSec / 3600;
            int m = (totalSec % 3600) / 60;
            int s = totalSec % 60;
            return $"{h:D2}小时{m:D2}分{s:D2}秒";
        }

        /// <summary>
        /// Counts decremented ticks since the last save so that the license file is written once
        /// every ten of them, not on every tick.
        /// </summary>
        private int _tickSaveCounter = 0;

        private void OnCountdownTick()
        {
            // The license is reloaded from local storage on every tick instead of being kept in
            // memory between ticks.
            var lic = CryptoLicense.LoadLocalLicense();
            if (lic == null) return;
            int sec = EnsureHoursSeconds(lic);
            // Licenses with no hour balance (date-based, permanent or unknown tier) leave the
            // detail text as RefreshLicenseStatus wrote it.
            if (sec <= 0) return;

            // While paused the second is not subtracted, but the text below is still rewritten so
            // the paused suffix appears.
            if (!_isTimerPaused && sec > 0)
            {
                lic.RemainingSeconds = sec - 1;
                _tickSaveCounter++;
                // When the counter reaches 10 it is reset and the current object, including its
                // decremented RemainingSeconds, is saved.
                if (_tickSaveCounter >= 10) // Batch write every 10 seconds
                {
                    _tickSaveCounter = 0;
                    CryptoLicense.SaveLocalLicense(lic);
                }
            }

            // Same layout as the hour branch of RefreshLicenseStatus, built from the value after
            // this tick's decrement.
            string tierStr = NormalizeTierLabel(lic.Tier);
            _detailText.Text = $"当前会员：{tierStr}  |  剩余时长：{FormatCountdown(lic.RemainingSeconds)}{(_isTimerPaused ? "（已暂停）" : "（倒计时中）")}  |  激活码：{lic.Code}";
        }

        /// <summary>
        /// Maps raw tier text to a display title by substring; the order of checks matters, since
        /// the third branch also catches the bare word "游侠", so the higher ranger titles must be
        /// tested before it.
        /// </summary>
        private static string NormalizeTierLabel(string raw)
        {
            // A null tier becomes "VIP", which matches no branch and is returned unchanged, as is
            // any other unmatched text.
            string tier = raw ?? "VIP";
            if (tier.Contains("高级游侠") || tier.Contains("1000小时") || tier.Contains("2000小时") || tier.Contains("尊享卡")) return "高级游侠";
            if (tier.Contains("中级游侠") || tier.Contains("600小时") || tier.Contains("主力卡")) return "中级游侠";
            if (tier.Contains("初级游侠") || tier.Contains("50小时") || tier.Contains("体验卡") || tier.Contains("可暂停") || tier.Contains("游侠")) return "初级游侠";
            if (tier.Contains("勇者") || tier.Contains("月卡")) return "勇者";
            if (tier.Contains("骑士") || tier.Contains("季卡")) return "骑士";
            if (tier.Contains("领主") || tier.Contains("年卡")) return "领主";
            if (tier.Contains("王者") || tier.Contains("双年")) return "王者";
            if (tier.Contains("至尊") || tier.Contains("传奇") || tier.Contains("永久")) return "至尊传奇";
            return tier;
        }

        /// <summary>
        /// Sets the badge and detail text from the stored license and starts a points balance
        /// fetch; it runs from the constructor and again after each successful redeem.
        /// </summary>
        public void RefreshLicenseStatus()
        {
            var lic = CryptoLicense.LoadLocalLicense();
            if (lic != null)
            {
                string normalized = NormalizeTierLabel(lic.Tier);
                // Same emerald hue as the accent at low alpha (35 of 255), so the badge fill stays
                // faint beneath its solid emerald border.
                _statusBadgeBorder.Background = new SolidColorBrush(Color.FromArgb(35, 16, 185, 129)); // sleek frosted emerald
                _statusBadgeBorder.BorderBrush = new SolidColorBrush(DarkTheme.AccentEmerald);
                _statusBadgeText.Text = $"● 已激活 · {normalized}";
                _statusBadgeText.Foreground = new SolidColorBrush(DarkTheme.AccentEmerald);

                // A positive hour balance shows a countdown; otherwise the license is shown by its
                // ExpiresAt value.
                int sec = EnsureHoursSeconds(lic);
                if (sec > 0)
                {
                    _detailText.Text = $"当前会员：{normalized}  |  剩余时长：{FormatCountdown(sec)}{(_isTimerPaused ? "（已暂停）" : "（倒计时中）")}  |  激活码：{lic.Code}";
                }
                else
                {
                    // The literal "PERMANENT" is shown as permanent; any other value is printed
                    // after the expiry label as stored.
                    string expTxt = lic.ExpiresAt == "PERMANENT" ? "永久有效" : $"到期: {lic.ExpiresAt}";
                    _detailText.Text = $"当前会员：{normalized}  |  剩余/到期：{expTxt}  |  激活码：{lic.Code}";
                }
            }
            else
            {
                _statusBadgeBorder.Background = new SolidColorBrush(Color.FromArgb(35, 255, 107, 0)); // sleek frosted orange
                _statusBadgeBorder.BorderBrush = new SolidColorBrush(BrandOrange);
                _statusBadgeText.Text = "○ 未激活";
                _statusBadgeText.Foreground = new SolidColorBrush(BrandOrange);
                _detailText.Text = "当前状态：免费版（0 小时）  |  请扫码购买或输入激活码兑换时长 / 会员 / 积分";
            }

            // Kick off background thread fetch for live points balance
            if (_pointsText != null)
            {
                // GetPointsBalance runs on the thread pool and the continuation also runs off the
                // UI thread, so the text update has to be sent back through the Dispatcher.
                Task.Run(() => CryptoLicense.GetPointsBalance()).ContinueWith(t =>
                {
                    // Checking fault and cancellation first keeps t.Result from throwing; on
                    // failure the previous text stays.
                    if (!t.IsFaulted && !t.IsCanceled)
                    {
                        this.Dispatcher.BeginInvoke(new Action(() =>
                        {
                            // The count shown in parentheses is the balance divided by 10, the
                            // same ten points per use that the points pack texts list.
                            _pointsText.Text = $"⚡ 肆玩积分：{t.Result} 积分（可共创 {t.Result / 10} 次 · 本地化：轻量20 / 中型50 / 大型100 积分）";
                        }));
                    }
                });
            }
        }

        /// <summary>
        /// Creates the whole visual tree once; fields assigned here are the only handles later code
        /// uses to update the page.
        /// </summary>
        private void BuildUI()
        {
            // Root container
            var root = new Grid { Background = new SolidColorBrush(Color.FromRgb(5, 7, 11)), ClipToBounds = true };

            // Add stunning frosted background glowing aurora meshes (pinkish violet purple and aqua blue)
            var auroraTopLeft = new Border
            {
                Width = 680, Height = 520,
                HorizontalAlignment = HorizontalAlignment.Left, VerticalAlignment = VerticalAlignment.Top,
                Margin = new Thickness(-140, -140, 0, 0),
                IsHitTestVisible = false,
                Background = new RadialGradientBrush
                {
                    GradientOrigin = new Point(0.5, 0.5), Center = new Point(0.5, 0.5),
                    RadiusX = 0.5, RadiusY = 0.5,
                    GradientStops = new GradientStopCollection
                    {
                        new GradientStop(Color.FromArgb(95, 48, 32, 110), 0.0), // violet pink
                        new GradientStop(Color.FromArgb(35, 28, 21, 56), 0.55), // purple tint
                        new GradientStop(Color.FromArgb(0, 5, 7, 11), 1.0)      // transparent
                    }
                }
            };
            // The glow borders are added before the scroller so they draw behind it, and with hit
            // testing off they never take clicks; the negative margins push them past the edge,
            // where the root's ClipToBounds cuts them off.
            root.Children.Add(auroraTopLeft);

            var auroraBottomRight = new Border
            {
                Width = 640, Height = 480,
                HorizontalAlignment = HorizontalAlignment.Right, VerticalAlignment = VerticalAlignment.Bottom,
                Margin = new Thickness(0, 0, -120, -120),
                IsHitTestVisible = false,
                Background = new RadialGradientBrush
                {
                    GradientOrigin = new Point(0.5, 0.5), Center = new Point(0.5, 0.5),
                    RadiusX = 0.5, RadiusY = 0.5,
                    GradientStops = new GradientStopCollection
                    {
                        new GradientStop(Color.FromArgb(75, 11, 44, 52), 0.0), // teal blue
                        new GradientStop(Color.FromArgb(25, 11, 34, 40), 0.55), // teal tint
                        new GradientStop(Color.FromArgb(0, 5, 7, 11), 1.0)      // transparent
                    }
                }
            };
            root.Children.Add(auroraBottomRight);

            // Everything else sits in one scroller so the page can scroll vertically when the
            // window is shorter than the content.
            var scroller = new ScrollViewer { VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Padding = new Thickness(42, 24, 42, 28) };
            // MaxWidth caps the content at 1040 px on wide windows while it still stretches on
            // narrow ones.
            var mainWrapper = new StackPanel { MaxWidth = 1040, HorizontalAlignment = HorizontalAlignment.Stretch };

            // Header Row
            var topRow = new Grid { Margin = new Thickness(0, 0, 0, 26) };
            var titlePanel = new StackPanel { Orientation = Orientation.Horizontal, IsHitTestVisible = true };
            titlePanel.Children.Add(new Border 
            { 
                Width = 28, Height = 28, CornerRadius = new CornerRadius(14), 
                Background = new SolidColorBrush(Color.FromArgb(35, 250, 204, 21)), 
                BorderBrush = new SolidColorBrush(Color.FromArgb(140, 250, 204, 21)), 
                BorderThickness = new Thickness(1), Margin = new Thickness(0, 0, 10, 0),
                Child = new TextBlock { Text = "‹", FontSize = 16, Foreground = new SolidColorBrush(DarkTheme.BrandGold), HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, -2, 0, 0) }
            });
            titlePanel.Children.Add(new TextBlock { Text = "💎 续费会员", FontSize = 16, FontWeight = FontWeights.Bold, Foreground = new SolidColorBrush(DarkTheme.TextPrimary), VerticalAlignment = VerticalAlignment.Center });

            var backBtn = new Border
            {
                Background = Brushes.Transparent, CornerRadius = new CornerRadius(10),
                Padding = new Thickness(8, 6, 14, 6), Margin = new Thickness(0, 0, 0, 0),
                Cursor = Cursors.Hand, HorizontalAlignment = HorizontalAlignment.Left, VerticalAlignment = VerticalAlignment.Center,
                Child = titlePanel
            };
            backBtn.MouseEnter += (s, e) => backBtn.Background = new SolidColorBrush(Color.FromArgb(24, 255, 255, 255));
            backBtn.MouseLeave += (s, e) => backBtn.Background = Brushes.Transparent;
            // Marking the event handled stops the release from bubbling on to ancestors before the
            // host is told to go back.
            backBtn.MouseLeftButtonUp += (s, e) => { e.Handled = true; BackRequested?.Invoke(); };
            topRow.Children.Add(backBtn);

            var rightHeader = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right, VerticalAlignment = VerticalAlignment.Center };

            // Sleek interactive manual pause timer toggle button
            _pauseBtn = new Border
            {
                Background = new SolidColorBrush(Color.FromRgb(20, 34, 28)),
                BorderBrush = new SolidColorBrush(DarkTheme.AccentEmerald),
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(14),
                Padding = new Thickness(12, 6, 12, 6),
                Margin = new Thickness(0, 0, 10, 0),
                VerticalAlignment = VerticalAlignment.Center,
                Cursor = Cursors.Hand,
                ToolTip = "时长卡需要玩家手动暂停计时；不暂停则持续计时计费"
            };
            _pauseBtnText = new TextBlock
            {
                Text = "⏱ 计时中 · 点击手动暂停",
                FontSize = 11.5,
                FontWeight = FontWeights.SemiBold,
                VerticalAlignment = VerticalAlignment.Center,
                Foreground = new SolidColorBrush(DarkTheme.AccentEmerald)
            };
            _pauseBtn.Child = _pauseBtnText;
            // Each release flips the pause flag; the countdown text picks up the change on the
            // next tick.
            _pauseBtn.MouseLeftButtonUp += (s, e) => ToggleManualTimerPause();
            rightHeader.Children.Add(_pauseBtn);

            var myOrder = new Border 
            { 
                Background = new SolidColorBrush(Color.FromRgb(18, 22, 32)), 
                BorderBrush = new SolidColorBrush(DarkTheme.BorderSubtle), 
                BorderThickness = new Thickness(1), 
                CornerRadius = new CornerRadius(14), 
                Padding = new Thickness(14, 6, 14, 6),
                VerticalAlignment = VerticalAlignment.Center,
                Cursor = Cursors.Hand
            };
            myOrder.Child = new TextBlock { Text = "📄 我的订单", FontSize = 11.5, VerticalAlignment = VerticalAlignment.Center, Foreground = new SolidColorBrush(DarkTheme.TextMuted) };
            myOrder.MouseLeftButtonUp += (s, e) =>
            {
                // Reads the license fresh on every click, so the dialog reflects any redeem made
                // since the panel was built.
                var lic = CryptoLicense.LoadLocalLicense();
                string rows = lic != null 
                    ? $"当前激活码：{lic.Code}\n套餐类型：{lic.Tier ?? "VIP"}\n到期时间：{(lic.ExpiresAt == "PERMANENT" ? "永久有效" : lic.ExpiresAt)}"
                    : "暂无已激活的订单记录，请先扫码购买或兑换激活码。";
                ShowDarkInfoDialog("📄 我的订单", rows);
            };
            rightHeader.Children.Add(myOrder);

            topRow.Children.Add(rightHeader);
            mainWrapper.Children.Add(topRow);

            // Big pricing tabs
            var tabs = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 10) };
            // Visual order is monthly, pause, points, but tabIdx still maps to grid index, so the
            // first tab on screen is index 1; the monthly tab starts active to match the monthly
            // grid being the one visible.
            tabs.Children.Add(BuildBigTab("包月会员", "👍 超值推荐", active: true, tabIdx: 1, out _tabMonthlyText, out _tabMonthlyLine));
            tabs.Children.Add(BuildBigTab("可暂停会员", null, active: false, tabIdx: 0, out _tabPauseText, out _tabPauseLine));
            tabs.Children.Add(BuildBigTab("肆玩积分", "⚡ AI共创", active: false, tabIdx: 2, out _tabPointsText, out _tabPointsLine));
            mainWrapper.Children.Add(tabs);

            // Starting text matches the monthly tab; SwitchPricingTab replaces it on every switch.
            _tabSubHint = new TextBlock
            {
                Text = "包月/年卡有效期内不限时长畅玩，额外赠送大量肆玩 AI 积分",
                FontSize = 12.5,
                Foreground = new SolidColorBrush(Color.FromRgb(168, 178, 198)),
                Margin = new Thickness(0, 0, 0, 32)
            };
            mainWrapper.Children.Add(_tabSubHint);

            // --- 1. Pause grid ---
            _pauseGrid = CreateThreeColumnGrid();
            // Pause and points grids start collapsed because the monthly tab is active first.
            _pauseGrid.Visibility = Visibility.Collapsed;
            // Cards go in even columns 0, 2 and 4; the odd columns are the fixed 18 px gutters
            // from CreateThreeColumnGrid.
            AddPlanCard(_pauseGrid, 0, _pauseCards, "入门体验", "🏹 激活初级游侠称号", "50小时 28元", "0.56元/小时 · 赠30积分", "28", false);
            AddPlanCard(_pauseGrid, 2, _pauseCards, "更多人选择", "🎯 激活中级游侠称号", "600小时 68元", "0.11元/小时 · 赠100积分", "68", false);
            AddPlanCard(_pauseGrid, 4, _pauseCards, "1000小时 买一送一", "🦅 激活高级游侠称号", "2000小时 128元", "0.06元/小时 · 赠220积分", "128", true);
            mainWrapper.Children.Add(_pauseGrid);

            // --- 2. Monthly grid ---
            _monthlyGrid = CreateFiveColumnGrid();
            // The five-column grid has nine columns, so cards take 0, 2, 4, 6 and 8.
            _monthlyGrid.Visibility = Visibility.Visible;
            // Only the card passed true starts highlighted; the last argument is the price string
            // copied into the QR footer on click.
            AddPlanCard(_monthlyGrid, 0, _monthlyCards, "随开随用", "⚔\uFE0F 激活勇者称号", "30天 28元", "0.93元/天 · 赠50积分", "28", false);
            AddPlanCard(_monthlyGrid, 2, _monthlyCards, "立省 ¥16", "🛡\uFE0F 激活骑士称号", "90天 68元", "0.75元/天 · 赠150积分", "68", false);
            AddPlanCard(_monthlyGrid, 4, _monthlyCards, "4.9折 热销", "⚜\uFE0F 激活领主称号", "365天 168元", "0.46元/天 · 赠380积分", "168", true);
            AddPlanCard(_monthlyGrid, 6, _monthlyCards, "3.9折 超值", "💎 激活王者称号", "730天 268元", "0.37元/天 · 赠650积分", "268", false);
            AddPlanCard(_monthlyGrid, 8, _monthlyCards, "限时买断", "👑 激活至尊传奇称号", "永久 498元", "一次买断 · 赠1000积分", "498", false);
            mainWrapper.Children.Add(_monthlyGrid);

            // --- 3. Points grid ---
            _pointsGrid = CreateThreeColumnGrid();
            _pointsGrid.Visibility = Visibility.Collapsed;
            // The points packs share the same card builder and selection logic as the membership
            // plans.
            AddPlanCard(_pointsGrid, 0, _pointsCards, "体验入门", "肆玩积分补充包 · 本地化翻译通用", "300积分 15元", "可共创 30 次 (0.50元/次) · 约 6 款中型本地化", "15", false);
            AddPlanCard(_pointsGrid, 2, _pointsCards, "AI 热门包", "肆玩积分补充包 · 本地化翻译通用", "1000积分 38元", "可共创 100 次 (0.38元/次) · 约 20 款中型本地化", "38", false);
            AddPlanCard(_pointsGrid, 4, _pointsCards, "加赠 300 积分", "肆玩积分补充包 · 本地化翻译通用", "3000积分 98元", "可共创 300 次 (0.32元/次) · 约 60 款中型本地化", "98", true);
            mainWrapper.Children.Add(_pointsGrid);

            // Bottom checkout footer grid
            var checkout = new Grid { Margin = new Thickness(0, 34, 0, 0) };
            // Auto column for the QR block, a fixed 28 px gap, and the redeem box taking the
            // remaining width.
            checkout.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            checkout.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(28) });
            checkout.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

            var qrPayPanel = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
            // The margin is set after BuildQrGraphic returns because that method does not set one.
            var qrGraphic = BuildQrGraphic();
            qrGraphic.Margin = new Thickness(0, 0, 18, 0);
            qrPayPanel.Children.Add(qrGraphic);

            var payDescPanel = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
            // Updated by card clicks and tab switches; its starting text is a fixed value.
            _qrPriceText = new TextBlock { Text = "扫码支付：¥ 128", FontSize = 18, FontWeight = FontWeights.Bold, Foreground = new SolidColorBrush(DarkTheme.TextPrimary), Margin = new Thickness(0, 0, 0, 6) };
            payDescPanel.Children.Add(_qrPriceText);
            payDescPanel.Children.Add(new TextBlock { Text = "🟢 支持微信  /  🔵 支付宝扫码开通", FontSize = 12, Foreground = new SolidColorBrush(DarkTheme.TextMuted) });
            qrPayPanel.Children.Add(payDescPanel);
            Grid.SetColumn(qrPayPanel, 0);
            checkout.Children.Add(qrPayPanel);

            // --- Redeems container panel ---
            var redeemBox = new Border
            {
                Background = new SolidColorBrush(Color.FromArgb(190, 14, 18, 28)), // frosty black-blue
                BorderBrush = new SolidColorBrush(DarkTheme.BorderSubtle),
                BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(12),
                Padding = new Thickness(18, 14, 18, 14),
                VerticalAlignment = VerticalAlignment.Center
            };
            var redeemStack = new StackPanel();

            // Title / top status badge row
            var headerRow = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 6) };
            // Colors and text are left unset here; RefreshLicenseStatus fills them when the
            // constructor calls it.
            _statusBadgeBorder = new Border
            {
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(10),
                Padding = new Thickness(8, 2, 8, 2),
                Margin = new Thickness(0, 0, 10, 0)
            };
            _statusBadgeText = new TextBlock { FontSize = 11, FontWeight = FontWeights.Bold };
            _statusBadgeBorder.Child = _statusBadgeText;
            headerRow.Children.Add(_statusBadgeBorder);

            // Shows a loading text until the background fetch started by RefreshLicenseStatus
            // replaces it.
            _pointsText = new TextBlock { Text = "⚡ 肆玩积分余额：读取中...", FontSize = 11.5, FontWeight = FontWeights.SemiBold, Foreground = new SolidColorBrush(DarkTheme.BrandGold), VerticalAlignment = VerticalAlignment.Center };
            headerRow.Children.Add(_pointsText);
            redeemStack.Children.Add(headerRow);

            _detailText = new TextBlock { FontSize = 11.5, Foreground = new SolidColorBrush(DarkTheme.TextMuted), TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 10) };
            redeemStack.Children.Add(_detailText);

            // Star column for the code box, a 10 px gap, and an auto column sized to the redeem
            // button.
            var inputGrid = new Grid();
            inputGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            inputGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(10) });
            inputGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            var codeBorder = new Border
            {
                Background = new SolidColorBrush(DarkTheme.BgInput),
                BorderBrush = new SolidColorBrush(DarkTheme.BorderSubtle),
                BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(8), Height = 34,
                Padding = new Thickness(10, 0, 10, 0)
            };
            // Made transparent and borderless so the surrounding Border supplies the rounded input
            // look.
            _codeBox = new TextBox
            {
                Background = Brushes.Transparent, BorderThickness = new Thickness(0),
                Foreground = new SolidColorBrush(DarkTheme.TextPrimary), CaretBrush = new SolidColorBrush(BrandLime),
                FontFamily = new FontFamily("Consolas, Segoe UI"), FontSize = 12.5, VerticalContentAlignment = VerticalAlignment.Center
            };
            codeBorder.Child = _codeBox;
            Grid.SetColumn(codeBorder, 0);
            inputGrid.Children.Add(codeBorder);

            _btnRedeem = new Button
            {
                Content = "⚡ 兑换激活码",
                Padding = new Thickness(16, 6, 16, 6), FontSize = 12, FontWeight = FontWeights.Bold,
                Foreground = new SolidColorBrush(Color.FromRgb(10, 12, 16)), Background = new SolidColorBrush(BrandLime),
                BorderThickness = new Thickness(0), Cursor = Cursors.Hand
            };
            // The button is the only way to submit a code; pressing Enter in the box is not wired
            // to anything.
            _btnRedeem.Click += OnRedeemClick;
            Grid.SetColumn(_btnRedeem, 2);
            inputGrid.Children.Add(_btnRedeem);
            redeemStack.Children.Add(inputGrid);

            // Hidden until ShowRedeemMsg sets text and color; after that it stays visible.
            _redeemMsg = new TextBlock { FontSize = 11, Foreground = new SolidColorBrush(BrandLime), Margin = new Thickness(0, 6, 0, 0), Visibility = Visibility.Collapsed };
            redeemStack.Children.Add(_redeemMsg);

            redeemBox.Child = redeemStack;
            // Column 2, so the 28 px column 1 stays empty as the gap after the QR block.
            Grid.SetColumn(redeemBox, 2);
            checkout.Children.Add(redeemBox);

            mainWrapper.Children.Add(checkout);
            scroller.Content = mainWrapper;
            root.Children.Add(scroller);
            // Assigning Content last hands the finished tree to the control in one step.
            this.Content = root;
        }

        /// <summary>
        /// Flips the pause flag and recolors the header button: amber with a resume text when
        /// paused, emerald with a pause text when running.
        /// </summary>
        private void ToggleManualTimerPause()
        {
            _isTimerPaused = !_isTimerPaused;
            if (_isTimerPaused)
            {
                _pauseBtn.Background = new SolidColorBrush(Color.FromRgb(42, 30, 16)); // sleek tactical amber
                _pauseBtn.BorderBrush = new SolidColorBrush(DarkTheme.BrandGold);
                _pauseBtnText.Text = "⏸ 已手动暂停计时 · 点击恢复";
                _pauseBtnText.Foreground = new SolidColorBrush(DarkTheme.BrandGold);
            }
            else
            {
                _pauseBtn.Background = new SolidColorBrush(Color.FromRgb(20, 34, 28));
                _pauseBtn.BorderBrush = new SolidColorBrush(DarkTheme.AccentEmerald);
                _pauseBtnText.Text = "⏱ 计时中 · 点击手动暂停";
                _pauseBtnText.Foreground = new SolidColorBrush(DarkTheme.AccentEmerald);
            }
        }

        /// <summary>
        /// Three star columns with fixed 18 px gutters between them, giving five columns in all.
        /// </summary>
        private Grid CreateThreeColumnGrid()
        {
            var g = new Grid();
            g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(18) });
            g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(18) });
            g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            return g;
        }

        /// <summary>
        /// Adds a star column for each of five cards and a 14 px gutter after each except the last
        /// (i &lt; 4), giving nine columns.
        /// </summary>
        private Grid CreateFiveColumnGrid()
        {
            var g = new Grid();
            for (int i = 0; i < 5; i++)
            {
                g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                if (i < 4) g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(14) });
            }
            return g;
        }

        /// <summary>
        /// Builds one tab: an optional badge, the title and an underline, returning the title and
        /// underline through out parameters so SwitchPricingTab can restyle them later.
        /// </summary>
        private StackPanel BuildBigTab(string title, string badgeText, bool active, int tabIdx, out TextBlock textOut, out Border lineOut)
        {
            var sp = new StackPanel { Margin = new Thickness(0, 0, 28, 0), Cursor = Cursors.Hand };
            // Without a badge a 20 px spacer takes its place so every title sits at the same
            // height.
            if (!string.IsNullOrEmpty(badgeText))
            {
                var badge = new Border
                {
                    Background = new SolidColorBrush(Color.FromRgb(244, 114, 182)), // neon pink primary
                    CornerRadius = new CornerRadius(8, 8, 8, 2),
                    Padding = new Thickness(8, 2, 8, 2),
                    HorizontalAlignment = HorizontalAlignment.Left,
                    Margin = new Thickness(0, 0, 0, 4)
                };
                badge.Child = new TextBlock { Text = badgeText, FontSize = 10, FontWeight = FontWeights.Bold, Foreground = new SolidColorBrush(Colors.White) };
                sp.Children.Add(badge);
            }
            else sp.Children.Add(new Border { Height = 20 });

            // Active titles are white; inactive ones use the same grey that SwitchPricingTab
            // applies.
            textOut = new TextBlock { Text = title, FontSize = 24, FontWeight = FontWeights.Black, Foreground = new SolidColorBrush(active ? Colors.White : Color.FromRgb(125, 134, 152)) };
            sp.Children.Add(textOut);
            // Only the active tab's underline is visible; the others are collapsed and take no
            // space.
            lineOut = new Border
            {
                Height = 3, Width = 36, CornerRadius = new CornerRadius(1.5),
                Background = new SolidColorBrush(DarkTheme.BrandGold),
                HorizontalAlignment = HorizontalAlignment.Center,
                Margin = new Thickness(0, 6, 0, 0),
                Visibility = active ? Visibility.Visible : Visibility.Collapsed
            };
            sp.Children.Add(lineOut);
            // The tab index is captured in the closure, so each tab always switches to the grid it
            // was built for.
            sp.MouseLeftButtonUp += (s, e) => SwitchPricingTab(tabIdx);
            return sp;
        }

        /// <summary>
        /// Builds one plan card, registers it in its group list and wires the click that makes it
        /// the only highlighted card in that group and sets the footer price.
        /// </summary>
        private void AddPlanCard(Grid targetGrid, int col, List<PlanCardRef> group, string topPill, string subLabel, string mainTitle, string unitText, string priceVal, bool selected)
        {
            var cardContainer = new Grid { Cursor = Cursors.Hand };
            // The light shadow layer is offset 8 px right and down and drawn first, so it peeks
            // out from behind the face.
            var shadow = new Border 
            { 
                Background = new SolidColorBrush(Color.FromRgb(236, 240, 246)), 
                CornerRadius = new CornerRadius(12), 
                Margin = new Thickness(8, 8, -6, -6) 
            };
            cardContainer.Children.Add(shadow);

            // A thin border and clipping keep the tile overlay and the pill inside the rounded
            // corners.
            var face = new Border { CornerRadius = new CornerRadius(12), MinHeight = 158, ClipToBounds = true, BorderThickness = new Thickness(1.2), BorderBrush = new SolidColorBrush(Color.FromArgb(55, 255, 255, 255)) };
            // The starting colors come from the same method the click handler uses, so the first
            // highlight matches later ones.
            ApplyPlanCardStyle(face, selected);

            var innerGrid = new Grid();
            
            // Sleek Tactical Geometric Tile Overlay Layer
            innerGrid.Children.Add(new Border
            {
                Background = CreateGeometricTileBrush(),
                IsHitTestVisible = false
            });

            // An empty or null top pill leaves the card without a corner badge.
            if (!string.IsNullOrEmpty(topPill))
            {
                var pill = new Border
                {
                    Background = selected ? new LinearGradientBrush(Color.FromRgb(250, 204, 21), Color.FromRgb(249, 115, 22), 0) // yellow-to-orange gradient badge
                        : (System.Windows.Media.Brush)new SolidColorBrush(Color.FromArgb(220, 44, 52, 74)),
                    CornerRadius = new CornerRadius(11, 0, 10, 0),
                    Padding = new Thickness(12, 4, 12, 4),
                    HorizontalAlignment = HorizontalAlignment.Left,
                    VerticalAlignment = VerticalAlignment.Top,
                    IsHitTestVisible = false, // Allow clicks to pass through!
                    Child = new TextBlock { Text = topPill, FontSize = 11, FontWeight = FontWeights.Bold, Foreground = new SolidColorBrush(selected ? Color.FromRgb(12, 14, 20) : Color.FromRgb(225, 234, 248)) }
                };
                innerGrid.Children.Add(pill);
            }

            // The 34 px top margin keeps the text below the corner pill.
            var stack = new StackPanel { Margin = new Thickness(20, 34, 20, 18) };
            stack.Children.Add(new TextBlock { Text = subLabel, FontSize = 12, Foreground = new SolidColorBrush(Color.FromArgb(210, 255, 255, 255)), Margin = new Thickness(0, 0, 0, 6) });
            stack.Children.Add(new TextBlock { Text = mainTitle, FontSize = 24, FontWeight = FontWeights.Black, Foreground = new SolidColorBrush(Colors.White), Margin = new Thickness(0, 0, 0, 26) });
            stack.Children.Add(new TextBlock { Text = unitText, FontSize = 12, Foreground = new SolidColorBrush(Color.FromArgb(220, 235, 240, 250)) });
            innerGrid.Children.Add(stack);

            face.Child = innerGrid;
            cardContainer.Children.Add(face);

            // Stored so the click handler can find this card among its group by reference.
            var cardRef = new PlanCardRef { Face = face, Price = priceVal };
            group.Add(cardRef);

            // The handler is on the container, not the face; the overlay and pill have hit testing
            // off, so clicks on them still reach it.
            cardContainer.MouseLeftButtonUp += (s, e) =>
            {
                for (int i = 0; i < group.Count; i++)
                    ApplyPlanCardStyle(group[i].Face, group[i] == cardRef);
                // The price comes from the card's own stored value, not from the title text shown
                // on the card.
                _qrPriceText.Text = $"扫码支付：¥ {cardRef.Price}";
            };
            // Grid.SetColumn is set before the card is added so it lands in the requested column.
            Grid.SetColumn(cardContainer, col);
            targetGrid.Children.Add(cardContainer);
        }

        /// <summary>
        /// Builds a 28 by 28 pattern of three faint triangles that repeats across the card; the
        /// triangle from (0,28) through (14,24) to (28,28) is left unfilled so the card background
        /// shows there.
        /// </summary>
        private static DrawingBrush CreateGeometricTileBrush()
        {
            var group = new DrawingGroup();
            // Triangle Top (White overlay 18 alpha)
            var gTop = new GeometryGroup();
            // All three triangles meet at (14,24), splitting the tile into facets.
            gTop.Children.Add(Geometry.Parse("M 0,0 L 28,0 L 14,24 Z"));
            // Triangle Right (Dark overlay 16 alpha)
            var gRight = new GeometryGroup();
            gRight.Children.Add(Geometry.Parse("M 28,0 L 28,28 L 14,24 Z"));
            // Triangle Bottom Left (Whiteish 10 alpha)
            var gBottom = new GeometryGroup();
            gBottom.Children.Add(Geometry.Parse("M 0,0 L 14,24 L 0,28 Z"));

            group.Children.Add(new GeometryDrawing(new SolidColorBrush(Color.FromArgb(18, 255, 255, 255)), null, gTop));
            group.Children.Add(new GeometryDrawing(new SolidColorBrush(Color.FromArgb(16, 0, 0, 0)), null, gRight));
            group.Children.Add(new GeometryDrawing(new SolidColorBrush(Color.FromArgb(10, 255, 255, 255)), null, gBottom));

            // Absolute viewport units keep each tile 28 px whatever size the card is.
            return new DrawingBrush(group) { TileMode = TileMode.Tile, Viewport = new Rect(0, 0, 28, 28), ViewportUnits = BrushMappingMode.Absolute };
        }

        /// <summary>
        /// Replaces both brushes on every call: a purple-to-indigo gradient for the selected card,
        /// a near-black gradient with a fainter border for the rest.
        /// </summary>
        private static void ApplyPlanCardStyle(Border face, bool selected)
        {
            if (selected)
            {
                // Hero card (purple-violet gradient)
                face.Background = new LinearGradientBrush(Color.FromRgb(168, 85, 247), Color.FromRgb(99, 102, 241), 25);
                face.BorderBrush = new SolidColorBrush(Color.FromArgb(160, 216, 180, 254)); // soft lavender border highlight
            }
            else
            {
                // Inactive card (dark semi-frosted)
                face.Background = new LinearGradientBrush(Color.FromRgb(26, 30, 38), Color.FromRgb(16, 19, 25), 35);
                face.BorderBrush = new SolidColorBrush(Color.FromArgb(40, 255, 255, 255)); // faint white border highlight
            }
        }

        /// <summary>
        /// Draws a 15 by 15 block of dark cells on white: three 5 by 5 corner markers plus a
        /// pseudo-random fill, made of Borders placed in a star-sized grid.
        /// </summary>
        private Border BuildQrGraphic()
        {
            // The 7 px padding keeps a white margin around the cells inside the 96 px square.
            var border = new Border { Width = 96, Height = 96, Background = new SolidColorBrush(Colors.White), CornerRadius = new CornerRadius(8), Padding = new Thickness(7) };
            var grid = new Grid();
            // All rows and columns are equal stars, so each cell is about (96 - 14) / 15 px wide.
            int dim = 15;
            for (int i = 0; i < dim; i++)
            {
                grid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
                grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            }
            // A fixed seed makes the fill identical every time the panel is built.
            int seed = 1337;
            for (int r = 0; r < dim; r++)
            {
                for (int c = 0; c < dim; c++)
                {
                    // Top-left, top-right and bottom-left 5 by 5 blocks are marker areas; the
                    // bottom-right corner is filled like the rest.
                    bool inTL = r < 5 && c < 5, inTR = r < 5 && c >= dim - 5, inBL = r >= dim - 5 && c < 5;
                    bool fixedMarker;
                    // In a marker block only the outer ring and centre cell are dark; any other
                    // cell takes the next linear congruential step, where the mask keeps the seed
                    // non-negative so seed % 11 is 0 to 10 and values below 5 darken about 5 of
                    // every 11 cells.
                    if (inTL || inTR || inBL)
                    {
                        // Rows and columns in the last five are shifted to 0 to 4; with dim 15, r
                        // = 12 gives rLoc = 2.
                        int rLoc = r >= dim - 5 ? r - (dim - 5) : r, cLoc = c >= dim - 5 ? c - (dim - 5) : c;
                        fixedMarker = (rLoc == 0 || rLoc == 4 || cLoc == 0 || cLoc == 4 || (rLoc == 2 && cLoc == 2));
                    }
                    else { seed = seed * 1103515245 + 12345 & 0x7FFFFFFF; fixedMarker = (seed % 11 < 5); }

                    // Only dark cells get a Border; light cells are simply the white background.
                    if (fixedMarker)
                    {
                        var sq = new Border { Background = new SolidColorBrush(Color.FromRgb(10, 12, 18)) };
                        Grid.SetRow(sq, r); Grid.SetColumn(sq, c); grid.Children.Add(sq);
                    }
                }
            }
            border.Child = grid; return border;
        }

        /// <summary>
        /// Shows the grid for the given index, styles the matching tab as active and the others as
        /// inactive, and sets the hint and footer price for that tab.
        /// </summary>
        private void SwitchPricingTab(int tab)
        {
            // Any index other than 0, 1 or 2 collapses all three grids; the shown tabs only pass
            // those three.
            _pauseGrid.Visibility = tab == 0 ? Visibility.Visible : Visibility.Collapsed;
            _monthlyGrid.Visibility = tab == 1 ? Visibility.Visible : Visibility.Collapsed;
            _pointsGrid.Visibility = tab == 2 ? Visibility.Visible : Visibility.Collapsed;

            _tabPauseText.Foreground = new SolidColorBrush(tab == 0 ? Colors.White : Color.FromRgb(125, 134, 152));
            _tabPauseLine.Visibility = tab == 0 ? Visibility.Visible : Visibility.Collapsed;
            _tabMonthlyText.Foreground = new SolidColorBrush(tab == 1 ? Colors.White : Color.FromRgb(125, 134, 152));
            _tabMonthlyLine.Visibility = tab == 1 ? Visibility.Visible : Visibility.Collapsed;
            _tabPointsText.Foreground = new SolidColorBrush(tab == 2 ? Colors.White : Color.FromRgb(125, 134, 152));
            _tabPointsLine.Visibility = tab == 2 ? Visibility.Visible : Visibility.Collapsed;

            // The footer gets a fixed price per tab, not the price of whichever card is
            // highlighted in that tab's group.
            if (tab == 0)
            {
                _tabSubHint.Text = "会员时间按分钟计算，需玩家手动点击暂停计时，不暂停则一直计时计费";
                _qrPriceText.Text = "扫码支付：¥ 128";
            }
            else if (tab == 1)
            {
                _tabSubHint.Text = "有效期内不限时长畅玩，激活对应专属称号并赠送肆玩 AI 积分";
                _qrPriceText.Text = "扫码支付：¥ 168";
            }
            else
            {
                _tabSubHint.Text = "肆玩积分永久有效不清零，用于 AI 共创修改器与个性化规则生成";
                _qrPriceText.Text = "扫码支付：¥ 98";
            }
        }

        /// <summary>
        /// Validates the code, runs activation off the UI thread, then shows the outcome; as an
        /// async void handler, its caller does not wait for it.
        /// </summary>
        private async void OnRedeemClick(object sender, RoutedEventArgs e)
        {
            string trimmed = (_codeBox.Text ?? "").Trim();
            // Blank or whitespace-only input shows a red hint and makes no activation call.
            if (string.IsNullOrEmpty(trimmed)) { ShowRedeemMsg("请输入激活码或积分兑换码（例如 XR-XXXX-XXXX-XXXX）", false); return; }

            // Disabling the button for the call keeps a second click from starting a parallel
            // activation.
            _btnRedeem.IsEnabled = false; _btnRedeem.Content = "验证中...";
            string msg = null;
            LicenseInfo info = null;
            // Out parameters cannot be used across the lambda, so the worker collects result, info
            // and message into an anonymous object that await hands back on the UI thread.
            var res = await Task.Run(() => { string res_msg; LicenseInfo res_info; return new { Ok = CryptoLicense.TryActivateOnline(trimmed, out res_info, out res_msg), Info = res_info, Msg = res_msg }; });
            // Restored before the result is checked, so the button is usable again after both
            // success and failure.
            _btnRedeem.IsEnabled = true; _btnRedeem.Content = "⚡ 兑换激活码";
            info = res.Info; msg = res.Msg;

            if (res.Ok)
            {
                // The box is cleared and status refreshed before LicenseActivated fires, so
                // listeners see the panel already updated.
                ShowRedeemMsg("✓ " + msg, true); _codeBox.Text = ""; RefreshLicenseStatus();
                LicenseActivated?.Invoke(info);
            }
            else ShowRedeemMsg("✗ " + msg, false);
        }

        /// <summary>
        /// Green text for success, the danger color for failure; the message stays until the next
        /// call replaces it.
        /// </summary>
        private void ShowRedeemMsg(string text, bool ok)
        {
            _redeemMsg.Text = text;
            _redeemMsg.Foreground = new SolidColorBrush(ok ? BrandLime : DarkTheme.AccentDanger);
            _redeemMsg.Visibility = Visibility.Visible;
        }

        /// <summary>
        /// Shows a modal, borderless dark box with a title, body text and one close button, owned
        /// by the window holding this panel.
        /// </summary>
        private void ShowDarkInfoDialog(string title, string bodyText)
        {
            // Transparency with no chrome lets the rounded border below be the only visible frame;
            // height follows the content.
            var win = new Window
            {
                Title = title,
                Width = 400, SizeToContent = SizeToContent.Height,
                WindowStyle = WindowStyle.None, AllowsTransparency = true, Background = Brushes.Transparent,
                ResizeMode = ResizeMode.NoResize, ShowInTaskbar = false,
                WindowStartupLocation = WindowStartupLocation.CenterOwner,
                Owner = Window.GetWindow(this)
            };
            // The 10 px margin leaves a transparent edge inside the window around the rounded box.
            var border = new Border
            {
                Background = new SolidColorBrush(DarkTheme.BgSurface),
                BorderBrush = new SolidColorBrush(Color.FromArgb(140, 250, 204, 21)),
                BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(14), Margin = new Thickness(10),
                Padding = new Thickness(22, 18, 22, 18)
            };
            var stack = new StackPanel();
            stack.Children.Add(new TextBlock { Text = title, FontSize = 15, FontWeight = FontWeights.Bold, Foreground = new SolidColorBrush(DarkTheme.BrandGold), Margin = new Thickness(0, 0, 0, 12) });
            stack.Children.Add(new TextBlock { Text = bodyText, FontSize = 13, LineHeight = 20, Foreground = new SolidColorBrush(DarkTheme.TextPrimary), TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 18) });
            var btn = new Button { Content = "确定", Padding = new Thickness(20, 7, 20, 7), FontSize = 12.5, FontWeight = FontWeights.Bold, Background = new SolidColorBrush(DarkTheme.BrandGold), Foreground = new SolidColorBrush(Color.FromRgb(12, 14, 20)), BorderThickness = new Thickness(0), HorizontalAlignment = HorizontalAlignment.Right, Cursor = Cursors.Hand };
            btn.Click += (s, e) => win.Close();
            stack.Children.Add(btn);
            // ShowDialog blocks until the button closes the window.
            border.Child = stack; win.Content = border; win.ShowDialog();
        }
    }
}
