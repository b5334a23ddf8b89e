/*
 * Links the chat panel, the game page and the live trainer of the main window. initChatPanel must
 * run first: it creates the MemoryEngine, the TrainerRuntime built on it, the session controller
 * and the single send delegate, and every other method here dereferences them. A message goes from
 * the send button or Enter through sendChatWithText and runSend into SendChatMessage. A spec
 * reaches the trainer through applyTrainerSpecLocally, which completes it, hands over executor
 * patches, loads it and redraws. selectedProcessInfo and selectedGameName are shared by process
 * checks, attaching, spec completion and the per-game JSON history file.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using BrimeZa;
using XiRangFidelityEngine;

namespace NorleRio
{
    public partial class MainWindow : Window
    {
        // ── AI 会话与实机状态 ─────────────────────────────────
        private AgentSessionController adg;
        /// <summary>
        /// Null until a session creates it and again after a game switch or window close; each
        /// reset restores its unadopted writes before disposing it, and completeSpec reads its
        /// Features.
        /// </summary>
        private AgentToolExecutor agentExecutor;
        private MemoryEngine liveEngine;
        private TrainerRuntime trainerRuntime;
        /// <summary>
        /// Cleared whenever the live guide is toggled or another game is picked, so results never
        /// outlive the game that produced them.
        /// </summary>
        private List<ScanResultItem> liveScanResults;
        /// <summary>
        /// While true, runSend's finally block leaves the progress panel visible.
        /// </summary>
        private bool agentWaitingUser;
        private string agentLastAction;
        private bool agentEmergencyResetComplete;
        private string agentSessionId;
        private string agentToken;
        private System.Threading.CancellationTokenSource agentCts;
        private string lastSentMsg;
        /// <summary>
        /// Single entry point for sending: the send button, Enter, retry buttons, ask_user answer
        /// buttons and the session controller all call it.
        /// </summary>
        private Action<string> sendChatWithText;

        /// <summary>
        /// Starts as the GameEntry process name; bindGameFolder fills in the exe file name only
        /// when it is empty. Process checks, attaching, completeSpec and the history file name all
        /// read it.
        /// </summary>
        private string selectedProcessInfo;
        private string selectedGameName;
        private string selectedExePath;
        private string selectedGameDir;
        private bool liveGuideActive;
        private string liveGuidePrompt;
        private bool isLocMode;
        private string selectedLocFilesInfo;
        private readonly string sendButtonText = "发送";
        /// <summary>
        /// Null means no trainer is shown; renderTrainerPage then draws only the hint text.
        /// </summary>
        private Dictionary<string, object> currentTrainerSpec;

        /// <summary>
        /// Must be called once before any other method here, since SwitchToGame, renderTrainerPage
        /// and setOption use liveEngine, trainerRuntime and adg without null checks.
        /// </summary>
        private void initChatPanel(AuthSession session)
        {
            liveEngine = new MemoryEngine();
            trainerRuntime = new TrainerRuntime(liveEngine);
            // The returned task is discarded because runSend catches SendChatMessage's exceptions
            // itself and shows them as a retry bubble.
            sendChatWithText = t => { var _ = runSend(t); };
            // The lambda reads the sendChatWithText field each time it runs, so the controller
            // always calls the current delegate.
            adg = new AgentSessionController(this, t => sendChatWithText(t));
            // Falls back to the localised anonymous name when there is no session or its nickname
            // is empty.
            adg._nickname = session != null && !string.IsNullOrEmpty(session.Nickname) ? session.Nickname : AppLang.T("anon_name");
            // The hotkey hook needs the window handle, which exists only after SourceInitialized.
            SourceInitialized += (s, e) => adg.AttachWindow();
            // Shutdown order: stop the trainer, restore and dispose the executor, then detach the
            // controller and the engine. The try blocks keep a failure in one step from skipping
            // the later ones.
            Closed += (s, e) =>
            {
                try { trainerRuntime.Dispose(); } catch { }
                if (agentExecutor != null) { try { agentExecutor.RestoreUnadoptedWrites(); agentExecutor.Dispose(); } catch { } agentExecutor = null; }
                adg.Detach();
                liveEngine.Detach();
            };

            sendBtn.Content = sendButtonText;
            // The text is trimmed; runSend ignores an empty result, so clicking with a blank box
            // does nothing.
            sendBtn.Click += (s, e) => sendChatWithText((chatInput.Text ?? "").Trim());
            chatInput.KeyDown += (s, e) =>
            {
                // Modifier keys are not checked, so Shift+Enter also sends. Marking the key
                // handled keeps other handlers from acting on it.
                if (e.Key == Key.Enter) { e.Handled = true; sendChatWithText((chatInput.Text ?? "").Trim()); }
            };
            bindGameBtn.Click += (s, e) => bindGameFolder();
            // Starts the background points refresh; the label keeps its previous text until the
            // server answers.
            updateSubExpiry();
        }

        /// <summary>Sends one chat message and restores the send button once the whole turn ended.</summary>
        private async Task runSend(string text)
        {
            // A disabled send button drops the call, so a message sent while the button is off is
            // not queued.
            if (string.IsNullOrEmpty(text) || !sendBtn.IsEnabled) return;
            // The previous turn's action panel is cleared before the new turn starts.
            specialActionHost.Content = null;
            try
            {
                await SendChatMessage(text);
            }
            catch (Exception ex)
            {
                // The retry resends the same text through sendChatWithText, and the failed text
                // becomes the button's tooltip.
                addErrorBubbleWithRetry("❌ " + ex.Message, () => sendChatWithText(text), text);
            }
            finally
            {
                // Runs on success and on error, so the button never stays disabled after a turn.
                sendBtn.IsEnabled = true;
                sendBtn.Content = sendButtonText;
                // The "📡" pattern line of a finish stays until the next step.
                if (agentProgressPanel.Visibility == Visibility.Visible && !agentWaitingUser && specialActionHost.Content == null && !agentProgStepLbl.Text.StartsWith("📡"))
                    agentProgressPanel.Visibility = Visibility.Collapsed;
            }
        }

        // ── 游戏页 ─────────────────────────────────
        private void SwitchToGame(GameEntry game)
        {
            if (game == null) return;
            // Games are matched by display name: picking the current game again keeps its session,
            // chat, trainer and binding.
            bool sameGame = selectedGameName == game.DisplayName;
            if (!sameGame)
            {
                // A new game starts a new AI session and drops the previous trainer and scans.
                if (agentExecutor != null) { try { agentExecutor.RestoreUnadoptedWrites(); agentExecutor.Dispose(); } catch { } agentExecutor = null; }
                // Options are disabled before Load(null) so active locks stop before the option
                // list is dropped.
                trainerRuntime.DisableAll();
                trainerRuntime.Load(null);
                currentTrainerSpec = null;
                liveEngine.Detach();
                // Session id and token are cleared together with the executor, so nothing from the
                // old game's session is kept.
                agentSessionId = null;
                agentToken = null;
                agentWaitingUser = false;
                liveGuideActive = false;
                liveScanResults = null;
                setBreathingGuide(false);
                isLocMode = false;
                selectedExePath = null;
                selectedGameDir = null;
                selectedLocFilesInfo = null;
                adg._aiSessionExePath = null;
                // The confirm hotkeys belong to the dropped session; trainer hotkeys are replaced
                // later by renderTrainerPage.
                adg.UnregisterConfirmHotkeys();
                bindGameBtn.Content = "➕ 选择游戏目录";
                // The chat history of the previous game is removed from view; it is not saved
                // here.
                chatStack.Children.Clear();
                specialActionHost.Content = null;
                agentProgressPanel.Visibility = Visibility.Collapsed;
            }
            selectedGameName = game.DisplayName;
            selectedProcessInfo = game.ProcessName;
            // Sent on every switch, including the same game, on a pool thread; its result and any
            // exception are not observed.
            Task.Run(() => CryptoLicense.SendHeartbeat(HotUpdater.CurrentVersion, game.DisplayName));
            if (!sameGame)
            {
                // Restores the newest saved spec for this game; LoadLastAiHistoryNode has already
                // removed its direct_lock options.
                currentTrainerSpec = LoadLastAiHistoryNode();
                if (currentTrainerSpec != null) trainerRuntime.Load(currentTrainerSpec);
                addBubble(false, "👋 你好！我是 AI 修改助手。\n请先点击下方「➕ 选择游戏目录」绑定《" + game.DisplayName + "》，然后告诉我你想要的修改功能（如：无限金钱、锁定血量）。");
            }
            libraryScroll.Visibility = Visibility.Collapsed;
            pageHost.Visibility = Visibility.Collapsed;
            gamePage.Visibility = Visibility.Visible;
            // The page is drawn only after selectedGameName is set, so the header shows the new
            // game.
            renderTrainerPage();
        }

        /// <summary>
        /// Rebuilds the whole panel on every call and re-registers the trainer hotkeys, so it is
        /// called after each state change instead of patching single elements.
        /// </summary>
        private void renderTrainerPage()
        {
            trainerPanel.Children.Clear();
            var head = new DockPanel { Margin = new Thickness(0, 0, 0, 14) };
            var back = makeButton("‹ 返回游戏库", DarkTheme.BgCard, DarkTheme.TextPrimary);
            back.Click += (s, e) => ShowLibrary();
            DockPanel.SetDock(back, Dock.Left);
            head.Children.Add(back);
            head.Children.Add(new TextBlock
            {
                Text = selectedGameName ?? "",
                FontSize = 20, FontWeight = FontWeights.Bold,
                Foreground = new SolidColorBrush(DarkTheme.TextPrimary),
                VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(14, 0, 0, 0)
            });
            trainerPanel.Children.Add(head);

            // The running state is sampled once per render; the refresh button is the way to
            // update it.
            bool running = isGameProcessRunning();
            trainerPanel.Children.Add(new TextBlock
            {
                Text = AppLang.T(running ? "running_yes" : "running_no") + (string.IsNullOrEmpty(selectedExePath) ? "" : "   📂 " + selectedExePath),
                FontSize = 12, Margin = new Thickness(0, 0, 0, 10), TextWrapping = TextWrapping.Wrap,
                Foreground = new SolidColorBrush(running ? DarkTheme.AccentEmerald : DarkTheme.TextMuted)
            });

            var tools = new WrapPanel { Margin = new Thickness(0, 0, 0, 14) };
            var guideBtn = makeButton(liveGuideActive ? "💓 退出实机引导" : "💓 实机引导采集", DarkTheme.BgCard, DarkTheme.AccentCyan);
            guideBtn.Click += (s, e) => toggleLiveGuide();
            tools.Children.Add(guideBtn);
            var locBtn = makeButton(isLocMode ? "🤖 返回修改模式" : AppLang.T("game_translate"), DarkTheme.BgCard, DarkTheme.BrandGold);
            locBtn.Click += (s, e) => toggleLocMode();
            tools.Children.Add(locBtn);
            var refreshBtn = makeButton("⟳ 刷新状态", DarkTheme.BgCard, DarkTheme.TextMuted);
            refreshBtn.Click += (s, e) => renderTrainerPage();
            tools.Children.Add(refreshBtn);
            trainerPanel.Children.Add(tools);

            // The shown trainer's option hotkeys replace the previous set; none when nothing is loaded.
            adg.RegisterTrainerHotkeys(trainerRuntime.Options.Select(o => new KeyValuePair<string, Action>(o.Hotkey, () => { setOption(o, !o.Enabled); renderTrainerPage(); })));
            // A loaded spec can still produce zero options, and that case shows the same hint as
            // having no spec.
            if (currentTrainerSpec == null || trainerRuntime.Options.Count == 0)
            {
                trainerPanel.Children.Add(new TextBlock
                {
                    Text = "暂无修改功能。在右侧对话框描述你想要的修改，AI 会为你生成；或使用「实机引导采集」锁定游戏里看到的数字。",
                    FontSize = 13, TextWrapping = TextWrapping.Wrap,
                    Foreground = new SolidColorBrush(DarkTheme.TextMuted)
                });
                return;
            }
            if (!string.IsNullOrEmpty(trainerRuntime.Summary))
            {
                trainerPanel.Children.Add(new TextBlock
                {
                    Text = AppLang.T("ai_sum_prefix") + trainerRuntime.Summary,
                    FontSize = 12.5, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 10),
                    Foreground = new SolidColorBrush(DarkTheme.TextPrimary)
                });
            }
            // The switches are still drawn when the game is not running; turning one on then fails
            // in setOption with the same wait message.
            if (!running) trainerPanel.Children.Add(new TextBlock { Text = AppLang.T("lock_wait"), FontSize = 12, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 10), Foreground = new SolidColorBrush(DarkTheme.AccentDanger) });
            foreach (var opt in trainerRuntime.Options) trainerPanel.Children.Add(buildOptionRow(opt));
        }

        /// <summary>
        /// Builds one option card: label, hotkey and mode text on the left, an optional value
        /// slider, and a pill switch on the right.
        /// </summary>
        private UIElement buildOptionRow(TrainerOption opt)
        {
            var card = new Border
            {
                Background = new SolidColorBrush(DarkTheme.BgCard),
                BorderBrush = new SolidColorBrush(DarkTheme.BorderSubtle),
                BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(8),
                Padding = new Thickness(14, 10, 14, 10), Margin = new Thickness(0, 0, 0, 8)
            };
            var g = new Grid();
            g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            g.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            var info = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
            info.Children.Add(new TextBlock { Text = opt.Label, FontSize = 13.5, FontWeight = FontWeights.SemiBold, Foreground = new SolidColorBrush(DarkTheme.TextPrimary) });
            info.Children.Add(new TextBlock { Text = (string.IsNullOrEmpty(opt.Hotkey) ? "" : "⌨ " + opt.Hotkey + "   ") + opt.Mode, FontSize = 11, Foreground = new SolidColorBrush(DarkTheme.TextMuted) });
            // A slider needs minValue and maxValue in Raw; if uiType is slider and either key is
            // absent, the indexer throws KeyNotFoundException.
            if (opt.Raw.ContainsKey("uiType") && Convert.ToString(opt.Raw["uiType"]) == "slider")
            {
                double minV = Convert.ToDouble(opt.Raw["minValue"]), maxV = Convert.ToDouble(opt.Raw["maxValue"]);
                string unit = opt.Raw.ContainsKey("unit") ? Convert.ToString(opt.Raw["unit"]) : "";
                var valLbl = new TextBlock { FontSize = 11, Foreground = new SolidColorBrush(DarkTheme.BrandGold) };
                // The start value is clamped into range: with min 0, max 100 and LockValue 250 the
                // slider shows 100, while the runtime keeps 250 until the slider moves, because
                // the handler is attached after Value is set.
                var slider = new Slider { Minimum = minV, Maximum = maxV, Value = Math.Max(minV, Math.Min(maxV, opt.LockValue)), Width = 260, HorizontalAlignment = HorizontalAlignment.Left, Margin = new Thickness(0, 6, 0, 0) };
                valLbl.Text = Math.Round(slider.Value, 2) + unit;
                // Each slider movement writes the raw double into the runtime; rounding to two
                // places applies only to the label.
                slider.ValueChanged += (s, e) => { valLbl.Text = Math.Round(e.NewValue, 2) + unit; trainerRuntime.SetLockValue(opt, e.NewValue); };
                info.Children.Add(slider);
                info.Children.Add(valLbl);
            }
            Grid.SetColumn(info, 0);
            g.Children.Add(info);

            Border toggle = null;
            toggle = DarkTheme.CreatePillToggle(opt.Enabled, on =>
            {
                // The switch flipped itself already, so when setOption fails the page is redrawn
                // to show the option's real Enabled state.
                if (!setOption(opt, on)) renderTrainerPage();
            });
            Grid.SetColumn(toggle, 1);
            g.Children.Add(toggle);
            card.Child = g;
            return card;
        }

        /// <summary>Switches an option on or off as its switch and hotkey do; false (with a bubble) when it failed.</summary>
        private bool setOption(TrainerOption opt, bool on)
        {
            string err;
            if (on && !tryAttachLive())
            {
                addBubble(false, AppLang.T("lock_wait"));
                return false;
            }
            // On failure the runtime's error text is shown, together with the label and whether it
            // was switching on or off.
            if (trainerRuntime.SetEnabled(opt, on, out err)) return true;
            addBubble(false, "❌ 「" + opt.Label + "」" + (on ? "开启" : "关闭") + "失败：" + err);
            return false;
        }

        /// <summary>
        /// Shared button style; callers override Margin or alignment where a layout needs it.
        /// </summary>
        private Button makeButton(string text, Color bg, Color fg)
        {
            return new Button
            {
                Content = text, Padding = new Thickness(12, 5, 12, 5), Margin = new Thickness(0, 0, 8, 6),
                FontSize = 12, FontWeight = FontWeights.SemiBold,
                Background = new SolidColorBrush(bg), Foreground = new SolidColorBrush(fg),
                BorderBrush = new SolidColorBrush(DarkTheme.BorderSubtle), BorderThickness = new Thickness(1),
                Cursor = Cursors.Hand
            };
        }

        /// <summary>
        /// Each toggle discards earlier scan results, so a new guide run always starts from a fresh
        /// scan.
        /// </summary>
        private void toggleLiveGuide()
        {
            liveGuideActive = !liveGuideActive;
            liveScanResults = null;
            setBreathingGuide(liveGuideActive);
            if (liveGuideActive)
            {
                // The label of the locked value comes from what is typed in the box, if anything.
                string typed = (chatInput.Text ?? "").Trim();
                double dummy;
                // Typed text that is not a number becomes the value's label and the box is
                // cleared: "金钱" gives that label and an empty box, while "500" gives an empty
                // label and stays in the box as the first number to send.
                liveGuidePrompt = typed.Length > 0 && !double.TryParse(typed, out dummy) ? typed : "";
                if (liveGuidePrompt.Length > 0) chatInput.Text = "";
                addBubble(false, "💓 已进入实机引导采集模式：请进入游戏对局，把你想锁定的数值（如金钱）当前显示的**数字**发给我。输入 `取消` 可退出。");
            }
            else
            {
                addBubble(false, "已退出实机引导采集模式。");
            }
            renderTrainerPage();
        }

        /// <summary>
        /// Entering translation mode needs a bound executable; leaving it needs nothing.
        /// </summary>
        private void toggleLocMode()
        {
            if (!isLocMode && string.IsNullOrEmpty(selectedExePath))
            {
                addBubble(false, "⚠ 请先点击下方的「➕ 选择游戏目录」绑定游戏，再使用本地化翻译。");
                return;
            }
            isLocMode = !isLocMode;
            if (isLocMode)
            {
                // The file list is captured once on entering the mode; files changed afterwards
                // are not listed until the mode is entered again.
                selectedLocFilesInfo = describeLocFiles(selectedGameDir);
                addBubble(false, "🌐 已切换到本地化翻译模式（每次 10 积分）。请描述需要翻译的内容或目标语言。");
            }
            else
            {
                addBubble(false, "🤖 已返回 AI 修改模式。");
            }
            renderTrainerPage();
        }

        /// <summary>Lists the text-like resource files of the game folder (at most 60) for the localisation request.</summary>
        private static string describeLocFiles(string dir)
        {
            // Extensions compare case-insensitively, so ".JSON" matches as well.
            var exts = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { ".json", ".txt", ".csv", ".xml", ".ini", ".lang", ".po", ".yaml", ".yml", ".loc", ".strings" };
            var lines = new List<string>();
            try
            {
                foreach (var f in Directory.EnumerateFiles(dir, "*.*", SearchOption.AllDirectories))
                {
                    if (!exts.Contains(Path.GetExtension(f))) continue;
                    // The path is made relative by cutting the folder prefix, and size uses
                    // integer division: 1500 bytes shows as 1 KB and anything under 1024 bytes as
                    // 0 KB.
                    lines.Add(f.Substring(dir.Length).TrimStart('\\', '/') + " (" + new FileInfo(f).Length / 1024 + " KB)");
                    if (lines.Count >= 60) break;
                }
            }
            catch { }
            // On an enumeration error the files found before it are returned; a null or missing
            // folder yields an empty string.
            return string.Join("\n", lines);
        }

        /// <summary>
        /// Binding sets the exe path, the game folder and the session's exe path together; a failed
        /// detection leaves the previous binding unchanged.
        /// </summary>
        private void bindGameFolder()
        {
            var picker = new DarkFolderPicker(this, "选择游戏根目录文件夹");
            if (picker.ShowDialog() != true) return;
            string folder = picker.SelectedPath;
            string msg, detail;
            string exe = LocalBinaryAnalyzer.DetectMainGameExecutable(folder, out msg, out detail);
            // The File.Exists check also rejects a detected path that vanished between the scan
            // and now.
            if (string.IsNullOrEmpty(exe) || !File.Exists(exe))
            {
                addBubble(false, "⚠ 未能在该目录找到游戏主程序" + (string.IsNullOrEmpty(msg) ? "" : "：" + msg));
                return;
            }
            selectedExePath = exe;
            selectedGameDir = folder;
            adg._aiSessionExePath = exe;
            // A process name from the game entry takes precedence; the exe name fills in only when
            // none was given.
            if (string.IsNullOrEmpty(selectedProcessInfo)) selectedProcessInfo = Path.GetFileName(exe);
            // An executor that already exists is pointed at the new folder; one created later must
            // get the folder elsewhere.
            if (agentExecutor != null) agentExecutor.GameDirectory = folder;
            bindGameBtn.Content = "📂 " + Path.GetFileName(exe) + "（点击更换）";
            addBubble(false, "✅ 已绑定游戏主程序 `" + Path.GetFileName(exe) + "`" + (string.IsNullOrEmpty(msg) ? "" : "\n" + msg) + "\n现在可以告诉我你想要的修改功能了。");
            renderTrainerPage();
        }

        private bool isGameProcessRunning()
        {
            if (string.IsNullOrEmpty(selectedProcessInfo)) return false;
            // GetProcessesByName takes names without ".exe", so "Game.EXE" becomes "Game"; the
            // suffix check ignores case.
            string name = selectedProcessInfo.EndsWith(".exe", StringComparison.OrdinalIgnoreCase) ? selectedProcessInfo.Substring(0, selectedProcessInfo.Length - 4) : selectedProcessInfo;
            var procs = Process.GetProcessesByName(name);
            // The Process objects are disposed right away; the array length is still valid
            // afterwards.
            foreach (var p in procs) p.Dispose();
            return procs.Length > 0;
        }

        /// <summary>Attaches liveEngine to the selected game process; true when attached to a live process.</summary>
        private bool tryAttachLive()
        {
            // An existing attachment is reused while its process lives. GetProcessById throws once
            // the process is gone, and that path falls through to Detach and a fresh attach by
            // name.
            if (liveEngine.AttachedPid > 0)
            {
                try
                {
                    using (var p = Process.GetProcessById(liveEngine.AttachedPid))
                        if (!p.HasExited) return true;
                }
                catch { }
                liveEngine.Detach();
            }
            if (string.IsNullOrEmpty(selectedProcessInfo)) return false;
            string err;
            // The attach error text is discarded; callers only see false and show the wait
            // message.
            return liveEngine.Attach(selectedProcessInfo, out err);
        }

        /// <summary>
        /// Holds the running pulse so it can be stopped; null while no pulse runs.
        /// </summary>
        private Storyboard _breathStoryboard;

        /// <summary>Pulses the chat input border while the live guide waits for a number.</summary>
        private void setBreathingGuide(bool on)
        {
            // Any running pulse is stopped first, so at most one animation drives the border.
            if (_breathStoryboard != null) { _breathStoryboard.Stop(chatInput); _breathStoryboard = null; }
            if (!on)
            {
                chatInput.BorderBrush = new SolidColorBrush(DarkTheme.BorderSubtle);
                return;
            }
            // A new brush is assigned before animating so the animation never targets a brush that
            // other controls might share.
            chatInput.BorderBrush = new SolidColorBrush(DarkTheme.BorderSubtle);
            var anim = new ColorAnimation(DarkTheme.BorderSubtle, DarkTheme.AccentDanger, TimeSpan.FromSeconds(0.9)) { AutoReverse = true, RepeatBehavior = RepeatBehavior.Forever };
            Storyboard.SetTargetProperty(anim, new PropertyPath("(Control.BorderBrush).(SolidColorBrush.Color)"));
            _breathStoryboard = new Storyboard();
            _breathStoryboard.Children.Add(anim);
            // Begin with isControllable true is what lets the later Stop(chatInput) call halt this
            // storyboard.
            _breathStoryboard.Begin(chatInput, true);
        }

        // ── 聊天气泡 ─────────────────────────────────

        /// <summary>
        /// Adds a chat bubble and returns its row; the row's Child is the bubble Border itself.
        /// Safe from any thread.
        /// </summary>
        private Border addBubble(bool isUser, string text)
        {
            // From another thread the call is marshalled to the UI thread and the row it built is
            // returned.
            if (!Dispatcher.CheckAccess()) return Dispatcher.Invoke(() => addBubble(isUser, text));
            // Markdown markers "**" and backticks are stripped, so emphasis in messages shows as
            // plain text.
            var bubble = new Border
            {
                Background = new SolidColorBrush(isUser ? Color.FromRgb(30, 64, 175) : DarkTheme.BgCard),
                BorderBrush = new SolidColorBrush(DarkTheme.BorderSubtle),
                BorderThickness = new Thickness(isUser ? 0 : 1),
                CornerRadius = new CornerRadius(10),
                Padding = new Thickness(12, 8, 12, 8),
                MaxWidth = 360,
                HorizontalAlignment = isUser ? HorizontalAlignment.Right : HorizontalAlignment.Left,
                Child = new TextBox
                {
                    // A read-only TextBox lets the player copy offsets and errors.
                    Text = (text ?? "").Replace("**", "").Replace("`", ""),
                    IsReadOnly = true, BorderThickness = new Thickness(0), Background = Brushes.Transparent,
                    Foreground = new SolidColorBrush(DarkTheme.TextPrimary), FontSize = 12.5,
                    TextWrapping = TextWrapping.Wrap
                }
            };
            // The bubble is wrapped in a row so addErrorBubbleWithRetry can swap the row's Child
            // for a panel.
            var row = new Border { Margin = new Thickness(0, 0, 0, 10), Child = bubble };
            chatStack.Children.Add(row);
            chatScroll.ScrollToEnd();
            return row;
        }

        /// <summary>Error bubble with a retry button (no button when retry is null). Safe from any thread.</summary>
        private void addErrorBubbleWithRetry(string text, Action retry, string failedMsg)
        {
            if (!Dispatcher.CheckAccess()) { Dispatcher.Invoke(() => addErrorBubbleWithRetry(text, retry, failedMsg)); return; }
            var row = addBubble(false, text);
            if (retry == null) return;
            var panel = new StackPanel();
            var bubble = row.Child;
            // The bubble is removed from the row before it is added to the panel, because a WPF
            // element can have only one parent.
            row.Child = panel;
            panel.Children.Add(bubble);
            var btn = makeButton("↻ 重试", Color.FromRgb(30, 64, 175), Colors.White);
            btn.HorizontalAlignment = HorizontalAlignment.Left;
            btn.Margin = new Thickness(0, 6, 0, 0);
            btn.ToolTip = failedMsg;
            // The button disables itself on click, so each error bubble allows one retry.
            btn.Click += (s, e) => { btn.IsEnabled = false; retry(); };
            panel.Children.Add(btn);
        }

        /// <summary>Result of a charged AI turn: applies the spec and shows the remaining points.</summary>
        private void addAiResultBubbleWithGain(int pointsRemaining, Action apply)
        {
            if (!Dispatcher.CheckAccess()) { Dispatcher.Invoke(() => addAiResultBubbleWithGain(pointsRemaining, apply)); return; }
            // The spec is applied before the options are counted, so the message counts the newly
            // loaded options.
            if (apply != null) apply();
            // A negative pointsRemaining leaves the label unchanged and leaves out the
            // remaining-points line.
            if (pointsRemaining >= 0) pointsLbl.Text = "⚡ 肆玩积分：" + pointsRemaining + " 积分";
            int n = trainerRuntime.Options.Count;
            addBubble(false, "✅ AI 已生成 " + n + " 项修改功能并加载到左侧修改器，打开开关即可使用。" + (pointsRemaining >= 0 ? "\n当前剩余 " + pointsRemaining + " 积分" : ""));
        }

        /// <summary>
        /// Shows the action area under the chat: ask_user options as answer buttons, or the given content.
        /// </summary>
        private void renderSpecialActionPanel(string kind, Dictionary<string, object> props, UIElement content = null)
        {
            // Answer buttons are built only when no content was passed and props has an enumerable
            // "options" entry; each item is converted to text.
            if (content == null && props != null && props.ContainsKey("options") && props["options"] is System.Collections.IEnumerable)
            {
                var wrap = new WrapPanel { Margin = new Thickness(0, 0, 0, 6) };
                foreach (var o in (System.Collections.IEnumerable)props["options"])
                {
                    string answer = Convert.ToString(o);
                    var b = makeButton(answer, DarkTheme.BgCard, DarkTheme.TextPrimary);
                    // An answer clears the panel and is sent as an ordinary chat message.
                    b.Click += (s, e) => { specialActionHost.Content = null; sendChatWithText(answer); };
                    wrap.Children.Add(b);
                }
                content = wrap;
            }
            // The kind is kept on the host's Tag, so other code can tell which action panel is
            // showing.
            specialActionHost.Tag = kind;
            specialActionHost.Content = content;
            // The panel is the next thing to act on, so the send button is usable again.
            sendBtn.IsEnabled = true;
            sendBtn.Content = sendButtonText;
        }

        // ── 修改器规范 ─────────────────────────────────

        /// <summary>Loads the spec into the trainer runtime and shows its switches.</summary>
        private void applyTrainerSpecLocally(Dictionary<string, object> spec)
        {
            // Order matters: complete the spec, hand over the executor's patches, load, then
            // switch on live options while attached.
            if (!Dispatcher.CheckAccess()) { Dispatcher.Invoke(() => applyTrainerSpecLocally(spec)); return; }
            if (spec == null) return;
            completeSpec(spec);
            // The executor's adopted patches are handed over: the runtime installs its own.
            if (agentExecutor != null) { try { agentExecutor.UninstallAdoptedPatchesForHandover(); } catch { } }
            // The spec is stored before Load so currentTrainerSpec and the runtime always describe
            // the same spec when the page is redrawn.
            currentTrainerSpec = spec;
            trainerRuntime.Load(spec);
            // Live specs were already written once; the option of a one-option live spec starts enabled.
            if (tryAttachLive())
            {
                foreach (var opt in trainerRuntime.Options)
                {
                    // Only pointer_lock and direct_lock options whose key starts with "live_" are
                    // switched on; SetEnabled errors are ignored.
                    if (opt.Mode != "pointer_lock" && opt.Mode != "direct_lock") continue;
                    if (!opt.Key.StartsWith("live_")) continue;
                    string err;
                    trainerRuntime.SetEnabled(opt, true, out err);
                }
            }
            // Redrawing also re-registers hotkeys for the new options.
            renderTrainerPage();
        }

        /// <summary>
        /// An AI finish may carry only a summary: the features collected by add_feature become its
        /// options, and the game identity is filled in from the page.
        /// </summary>
        private void completeSpec(Dictionary<string, object> spec)
        {
            // The caller's dictionary is changed in place. Options are built only when the spec
            // has none and an executor exists, and features without an Option are skipped.
            if (!spec.ContainsKey("options") && agentExecutor != null)
            {
                var opts = new System.Collections.ArrayList();
                foreach (var f in agentExecutor.Features) if (f.Option != null) opts.Add(f.Option);
                spec["options"] = opts;
            }
            // The game name falls back to the process name when no display name is set; existing
            // values are never overwritten.
            if (!spec.ContainsKey("gameName")) spec["gameName"] = string.IsNullOrEmpty(selectedGameName) ? selectedProcessInfo : selectedGameName;
            if (!spec.ContainsKey("processName")) spec["processName"] = selectedProcessInfo ?? "";
        }

        /// <summary>
        /// Builds a relative path "ai_history/&lt;name&gt;.json"; characters not allowed in file
        /// names become "_", so "A:B" gives "A_B.json".
        /// </summary>
        private string aiHistoryFile()
        {
            string name = string.IsNullOrEmpty(selectedGameName) ? selectedProcessInfo : selectedGameName;
            if (string.IsNullOrEmpty(name)) name = "unknown";
            foreach (char c in Path.GetInvalidFileNameChars()) name = name.Replace(c, '_');
            return Path.Combine("ai_history", name + ".json");
        }

        /// <summary>The per-game history of generated specs (oldest first); empty when there is none.</summary>
        private List<object> LoadAiHistory()
        {
            var list = new List<object>();
            try
            {
                // Only a top-level JSON array is accepted; any other value yields null and an
                // empty list, and parse or read errors are caught the same way.
                var old = new JavaScriptSerializer { MaxJsonLength = int.MaxValue }.DeserializeObject(UserDataFile.ReadText(aiHistoryFile()) ?? "[]") as object[];
                if (old != null) list.AddRange(old);
            }
            catch { }
            return list;
        }

        /// <summary>Appends a generated spec to the per-game history file (newest last).</summary>
        private void SaveAiHistoryNode(Dictionary<string, object> spec)
        {
            if (spec == null) return;
            completeSpec(spec);
            var list = LoadAiHistory();
            // The copy is shallow; it keeps savedAt out of the caller's spec, but completeSpec has
            // already filled that spec in.
            var node = new Dictionary<string, object>(spec);
            // The "o" format writes a round-trip UTC timestamp.
            node["savedAt"] = DateTime.UtcNow.ToString("o");
            list.Add(node);
            // The whole list is serialised and rewritten on each save.
            UserDataFile.WriteText(aiHistoryFile(), new JavaScriptSerializer { MaxJsonLength = int.MaxValue }.Serialize(list));
        }

        private Dictionary<string, object> LoadLastAiHistoryNode()
        {
            var list = LoadAiHistory();
            // A last entry that is not a JSON object gives null, the same as an empty history.
            var node = list.Count > 0 ? list[list.Count - 1] as Dictionary<string, object> : null;
            // A direct_lock address holds only in the game session that captured it, so it is not brought back.
            if (node != null && node.ContainsKey("options") && node["options"] is object[] opts)
                node["options"] = opts.Where(o => !(o is Dictionary<string, object> d && d.ContainsKey("mode") && Convert.ToString(d["mode"]) == "direct_lock")).ToArray();
            // Option arrays read back from JSON arrive as object[], so the filter in the previous
            // step applies to history loaded from disk.
            return node;
        }

        /// <summary>Refreshes the points label from the server in the background.</summary>
        private void updateSubExpiry()
        {
            // The balance is fetched on a pool thread; a faulted task leaves the label as it was,
            // and the continuation posts to the dispatcher because it runs off the UI thread. A
            // negative balance is shown as unlimited.
            Task.Run(() => CryptoLicense.GetPointsBalance()).ContinueWith(t =>
            {
                if (t.IsFaulted) return;
                int p = t.Result;
                Dispatcher.BeginInvoke(new Action(() => pointsLbl.Text = "⚡ 肆玩积分：" + (p < 0 ? "无限" : p + " 积分")));
            });
        }
    }
}
