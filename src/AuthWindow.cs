/*
 * Runs a borderless modal sign-in dialog with two panels that share one window: a login/register
 * form and a nickname form for first-time accounts. Submitting the form runs CryptoLicense.Login
 * or CryptoLicense.Register on a worker thread and waits for the returned session. If that session
 * has no locked, non-blank nickname, the form is swapped for the nickname panel, and
 * CryptoLicense.SetNickname is called for the same username. ResultSession and DialogResult = true
 * are set together on success, while the close button sets DialogResult = false.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace NorleRio
{
    public class AuthWindow : Window
    {
        /// <summary>
        /// Decides whether submitting calls Register or Login. Only SetMode changes it, and it
        /// starts false to match the login tab being styled active.
        /// </summary>
        private bool _isRegisterMode = false;
        private Button _tabLogin, _tabRegister;
        private TextBox _userBox;
        private PasswordBox _passBox;
        private Button _submitBtn;
        private TextBlock _errorText;
        private StackPanel _authPanel, _nickPanel;
        private TextBox _nickBox;
        private TextBlock _nickErr;
        private Button _nickConfirmBtn;

        /// <summary>
        /// Pool of prefixes that GenerateRandomNick picks from at random.
        /// </summary>
        private static readonly string[] NickPrefixes = { "肆玩指挥官", "暗影统帅", "星际猎手", "疾风战神", "铁血元帅", "黎明先锋", "苍穹骑士", "极光游侠" };

        /// <summary>
        /// Stays null unless a sign-in finishes. It is assigned just before DialogResult becomes
        /// true, so a caller that sees true can read a session here.
        /// </summary>
        public AuthSession ResultSession { get; private set; }
        /// <summary>
        /// Keeps the login result between the two steps. OnNicknameConfirm reads its Username, and
        /// the nickname panel is shown only after this field has been assigned.
        /// </summary>
        private AuthSession _pendingSession;

        public AuthWindow()
        {
            Title = "账号登录 // BRIMEZA";
            Width = 430; Height = 380;
            WindowStartupLocation = WindowStartupLocation.CenterScreen;
            // WPF allows AllowsTransparency only with WindowStyle.None. Together with the
            // transparent background, this lets the rounded corners of the border show as the
            // window's outline.
            WindowStyle = WindowStyle.None; AllowsTransparency = true;
            Background = Brushes.Transparent;
            ResizeMode = ResizeMode.NoResize;
            FontFamily = new FontFamily("Microsoft YaHei UI, Segoe UI");

            var iconFrame = AssetLoader.LoadIconFrame("app_icon.png");
            // The icon is applied only when loading it returned a frame; otherwise the default
            // icon stays.
            if (iconFrame != null) Icon = iconFrame;

            Border mainBorder = new Border { Background = new SolidColorBrush(Color.FromRgb(12, 16, 26)), BorderBrush = new SolidColorBrush(Color.FromRgb(42, 52, 76)), BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(14), Padding = new Thickness(28, 22, 28, 24) };
            StackPanel root = new StackPanel();
            
            Grid titleBar = new Grid { Margin = new Thickness(0, 0, 0, 16), Background = Brushes.Transparent };
            // With no system title bar, this grid is the drag handle. DragMove is called only
            // while the left button is still pressed.
            titleBar.MouseLeftButtonDown += (s, e) => { if (e.ButtonState == MouseButtonState.Pressed) DragMove(); };
            titleBar.Children.Add(new Image { Source = AssetLoader.LoadImage("logo_dark.png", 0), Height = 32, HorizontalAlignment = HorizontalAlignment.Left });
            Button closeBtn = new Button { Content = "✕", HorizontalAlignment = HorizontalAlignment.Right, Background = Brushes.Transparent, Foreground = new SolidColorBrush(DarkTheme.TextMuted), BorderThickness = new Thickness(0), FontSize = 14, Cursor = Cursors.Hand };
            // Reports cancellation to the code that called ShowDialog, leaving ResultSession null.
            closeBtn.Click += (s, e) => { DialogResult = false; Close(); };
            titleBar.Children.Add(closeBtn);
            root.Children.Add(titleBar);

            // ---- 账号登录/注册面板 ----
            _authPanel = new StackPanel();
            StackPanel tabBar = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 16) };
            _tabLogin = CreateTabBtn("登录账号", true);
            _tabRegister = CreateTabBtn("注册新账号", false);
            _tabLogin.Click += (s, e) => SetMode(false);
            _tabRegister.Click += (s, e) => SetMode(true);
            tabBar.Children.Add(_tabLogin);
            tabBar.Children.Add(_tabRegister);
            _authPanel.Children.Add(tabBar);

            _authPanel.Children.Add(MakeLabel("用户名（3~24位字母/数字/中文）"));
            _userBox = MakeTextBox();
            _authPanel.Children.Add(_userBox);

            _authPanel.Children.Add(MakeLabel("密码（至少6位）"));
            _passBox = new PasswordBox { Height = 38, Padding = new Thickness(10, 6, 10, 6), Background = new SolidColorBrush(DarkTheme.BgInput), Foreground = new SolidColorBrush(DarkTheme.TextPrimary), BorderBrush = new SolidColorBrush(DarkTheme.BorderSubtle), BorderThickness = new Thickness(1), FontSize = 13.5, VerticalContentAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 0, 10) };
            // Pressing Enter in the password box takes the same path as clicking the submit
            // button.
            _passBox.KeyDown += (s, e) => { if (e.Key == System.Windows.Input.Key.Return) OnAuthSubmit(); };
            _authPanel.Children.Add(_passBox);

            _errorText = new TextBlock { Text = "", FontSize = 12, Foreground = new SolidColorBrush(Color.FromRgb(248, 113, 113)), Margin = new Thickness(0, 0, 0, 12), TextWrapping = TextWrapping.Wrap };
            _authPanel.Children.Add(_errorText);

            _submitBtn = new Button { Content = "立即登录", Height = 40, FontSize = 14.5, FontWeight = FontWeights.Bold, Background = new SolidColorBrush(DarkTheme.BrandGold), Foreground = new SolidColorBrush(Color.FromRgb(10, 12, 18)), BorderThickness = new Thickness(0), Cursor = Cursors.Hand };
            _submitBtn.Click += (s, e) => OnAuthSubmit();
            _authPanel.Children.Add(_submitBtn);
            root.Children.Add(_authPanel);

            // ---- 昵称设定面板（首登专用） ----
            _nickPanel = new StackPanel { Visibility = Visibility.Collapsed };
            _nickPanel.Children.Add(new TextBlock { Text = "设置您的专属昵称", FontSize = 20, FontWeight = FontWeights.Bold, Foreground = new SolidColorBrush(DarkTheme.BrandGold), Margin = new Thickness(0, 4, 0, 6) });
            _nickPanel.Children.Add(new TextBlock { Text = "首次登录需设置展示昵称，保存后将永久锁定且不可修改。", FontSize = 12.5, Foreground = new SolidColorBrush(DarkTheme.TextMuted), Margin = new Thickness(0, 0, 0, 18), TextWrapping = TextWrapping.Wrap });

            Grid nickGrid = new Grid { Margin = new Thickness(0, 0, 0, 12) };
            nickGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            nickGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(10) });
            nickGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            _nickBox = MakeTextBox();
            _nickBox.Margin = new Thickness(0);
            // Pre-filled so the user can confirm at once. A generated nick such as prefix_4821 is
            // 9 characters, which passes the 2–20 check.
            _nickBox.Text = GenerateRandomNick();
            Grid.SetColumn(_nickBox, 0);
            nickGrid.Children.Add(_nickBox);

            Button randBtn = new Button { Content = "🎲 随机生成", Height = 38, Padding = new Thickness(12, 0, 12, 0), Background = new SolidColorBrush(DarkTheme.BgInput), Foreground = new SolidColorBrush(DarkTheme.BrandGold), BorderBrush = new SolidColorBrush(DarkTheme.BrandGold), BorderThickness = new Thickness(1), FontSize = 12.5, FontWeight = FontWeights.Bold, Cursor = Cursors.Hand };
            randBtn.Click += (s, e) => _nickBox.Text = GenerateRandomNick();
            Grid.SetColumn(randBtn, 2);
            nickGrid.Children.Add(randBtn);
            _nickPanel.Children.Add(nickGrid);

            _nickErr = new TextBlock { Text = "", FontSize = 12, Foreground = new SolidColorBrush(Color.FromRgb(248, 113, 113)), Margin = new Thickness(0, 0, 0, 12) };
            _nickPanel.Children.Add(_nickErr);

            _nickConfirmBtn = new Button { Content = "确认昵称并进入（不可修改）", Height = 40, FontSize = 14, FontWeight = FontWeights.Bold, Background = new SolidColorBrush(DarkTheme.BrandGold), Foreground = new SolidColorBrush(Color.FromRgb(10, 12, 18)), BorderThickness = new Thickness(0), Cursor = Cursors.Hand };
            _nickConfirmBtn.Click += (s, e) => OnNicknameConfirm();
            _nickPanel.Children.Add(_nickConfirmBtn);

            root.Children.Add(_nickPanel);
            mainBorder.Child = root;
            Content = mainBorder;
        }

        private static string GenerateRandomNick()
        {
            // Seeding from a fresh Guid hash gives each call its own seed. A second Random created
            // in quick succession therefore does not repeat the first one's sequence.
            Random r = new Random(Guid.NewGuid().GetHashCode());
            // The upper bound of Next is exclusive, so the suffix is always four digits from 1000
            // to 9998.
            return NickPrefixes[r.Next(NickPrefixes.Length)] + "_" + r.Next(1000, 9999);
        }

        /// <summary>
        /// Switches between login and register. It clears any earlier error, relabels the submit
        /// button and swaps the tab colours, but leaves the typed username and password in place.
        /// </summary>
        private void SetMode(bool register)
        {
            _isRegisterMode = register;
            _errorText.Text = "";
            _submitBtn.Content = register ? "注册并登录" : "立即登录";
            StyleTab(_tabLogin, !register);
            StyleTab(_tabRegister, register);
        }

        private static Button CreateTabBtn(string text, bool active)
        {
            var b = new Button { Content = text, Padding = new Thickness(16, 7, 16, 7), Margin = new Thickness(0, 0, 10, 0), FontSize = 13, FontWeight = FontWeights.Bold, BorderThickness = new Thickness(0), Cursor = Cursors.Hand };
            StyleTab(b, active); return b;
        }
        /// <summary>
        /// Active tabs get the gold background with dark text; inactive ones get the input
        /// background with muted text. Fresh brushes are created on every call.
        /// </summary>
        private static void StyleTab(Button b, bool active) { b.Background = new SolidColorBrush(active ? DarkTheme.BrandGold : DarkTheme.BgInput); b.Foreground = new SolidColorBrush(active ? Color.FromRgb(10, 12, 18) : DarkTheme.TextMuted); }
        private static TextBlock MakeLabel(string txt) => new TextBlock { Text = txt, FontSize = 12, Foreground = new SolidColorBrush(DarkTheme.TextMuted), Margin = new Thickness(0, 0, 0, 5) };
        private static TextBox MakeTextBox() => new TextBox { Height = 38, Padding = new Thickness(10, 6, 10, 6), Background = new SolidColorBrush(DarkTheme.BgInput), Foreground = new SolidColorBrush(DarkTheme.TextPrimary), BorderBrush = new SolidColorBrush(DarkTheme.BorderSubtle), BorderThickness = new Thickness(1), FontSize = 13.5, VerticalContentAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 0, 12) };

        /// <summary>
        /// The username is trimmed but the password is used exactly as typed. Blank input stops
        /// here with a message and makes no call.
        /// </summary>
        private async void OnAuthSubmit()
        {
            string u = (_userBox.Text ?? "").Trim();
            string p = _passBox.Password ?? "";
            if (string.IsNullOrEmpty(u) || string.IsNullOrEmpty(p)) { _errorText.Text = "请输入用户名和密码"; return; }
            // Disabling the button stops a second click from starting a parallel request. The
            // Enter key path is still live.
            _submitBtn.IsEnabled = false;
            _errorText.Text = "";
            // The mode is copied into a local before the worker runs. Switching tabs mid-request
            // therefore cannot change which operation runs.
            bool isReg = _isRegisterMode;
            // The CryptoLicense call runs on the thread pool. The await resumes on the UI thread,
            // so the control updates that follow are made on the thread that owns them.
            var result = await Task.Run(() =>
            {
                AuthSession s; string err;
                bool ok = isReg ? CryptoLicense.Register(u, p, out s, out err) : CryptoLicense.Login(u, p, out s, out err);
                // Values from out parameters cannot leave the lambda directly, so they are packed
                // as (success, session, error).
                return Tuple.Create(ok, s, err);
            });
            // Re-enabled before the result is checked, so the user can retry after a failure.
            _submitBtn.IsEnabled = true;
            if (!result.Item1) { _errorText.Text = result.Item3; return; }
            
            _pendingSession = result.Item2;

            // Both conditions are required to finish here. A session that is locked but has a
            // whitespace nickname, or that is unlocked, goes on to the nickname step.
            if (_pendingSession.NicknameLocked && !string.IsNullOrWhiteSpace(_pendingSession.Nickname))
            {
                ResultSession = _pendingSession;
                DialogResult = true;
                Close();
            }
            else
            {
                _authPanel.Visibility = Visibility.Collapsed;
                _nickPanel.Visibility = Visibility.Visible;
            }
        }

        /// <summary>
        /// The nickname is trimmed and its length checked as UTF-16 characters. For example, a
        /// single character is rejected, and so is a 21-character string.
        /// </summary>
        private async void OnNicknameConfirm()
        {
            string nick = (_nickBox.Text ?? "").Trim();
            if (nick.Length < 2 || nick.Length > 20) { _nickErr.Text = "昵称长度需在 2~20 个字符之间"; return; }
            
            _nickConfirmBtn.IsEnabled = false;
            _nickErr.Text = "";
            // The username is read on the UI thread before the worker starts, so the lambda
            // captures a plain string.
            string username = _pendingSession.Username;

            var result = await Task.Run(() =>
            {
                AuthSession s; string err;
                bool ok = CryptoLicense.SetNickname(username, nick, out s, out err);
                return Tuple.Create(ok, s, err);
            });

            // On failure the nickname panel stays up with the error, and the user can edit and try
            // again.
            _nickConfirmBtn.IsEnabled = true;
            if (!result.Item1) { _nickErr.Text = result.Item3; return; }

            // Returns the session from SetNickname rather than _pendingSession, so the caller sees
            // the nickname state the server reported.
            ResultSession = result.Item2;
            DialogResult = true;
            Close();
        }
    }
}
