/*
 * Handles each chat message from the window and drives an AI agent loop that builds and applies
 * trainer specs. SendChatMessage routes a message one of four ways. It can answer a pending agent
 * question. It can run a guided live memory scan, where the player types the number shown in game
 * and repeated scans narrow the candidate addresses until one is locked. It can send a
 * localization request. Otherwise it starts an agent session after checking for a running process
 * or an executable on disk. runAgentStep calls CryptoLicense.AgentStep off the UI thread and acts
 * on the first returned tool call, recursing with each tool result. Fields such as
 * agentWaitingUser, agentLastAction, agentSessionId and agentExecutor carry state between messages
 * and steps.
 */
using System;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using Microsoft.Win32;
using System.Windows.Threading;
using System.Security.Cryptography;
using System.Windows.Documents;
using System.Threading.Tasks;
using System.Windows.Controls;
using WinForms = System.Windows.Forms;
using System.Windows.Interop;
using System.Linq;
using System.Windows.Input;
using XiRangFidelityEngine;
using BrimeZa;

namespace NorleRio
{
    public partial class MainWindow : Window
    {
        private async Task SendChatMessage(string msg)
        {
            // Empty text or a disabled send button ends the call. The button is disabled while a
            // scan or generation runs, so a second message cannot start overlapping work.
            if (string.IsNullOrEmpty(msg) || !sendBtn.IsEnabled) return;
            // Any earlier confirm prompt is considered answered by this message, so its hotkeys
            // and the HUD question are cleared first.
            adg.UnregisterConfirmHotkeys();
            if (adg._activeHudWindow != null) adg._activeHudWindow.UpdateQuestion("", "");
            lastSentMsg = msg;
            chatInput.Text = "";
            addBubble(true, msg);
            // 如果 AI 刚刚提问，玩家现在的回复即为该提问的回答，直接唤起智能体下一步循环
            if (agentWaitingUser && agentExecutor != null) {
                agentWaitingUser = false;
                // An ask_user reply is wrapped as a tool result under the "answer" key with no
                // user text. Otherwise the reply goes to the agent as a fresh user message.
                if (agentLastAction == "ask_user") {
                    var ansArgs = new Dictionary<string, object> { { "answer", msg } };
                    await runAgentStep(null, ansArgs);
                } else {
                    await runAgentStep(msg);
                }
                // Returning here keeps the reply from also being treated as a new modification
                // request below.
                return;
            }

            // 实机引导采集模式：玩家输入当前看到的数字，扫描进程内存
            if (liveGuideActive && !isLocMode)
            {
                // These cancel words leave guide mode and drop any partial scan results, so the
                // next guide session starts from a first scan.
                if (msg == "取消" || msg == "退出" || msg.Equals("cancel", StringComparison.OrdinalIgnoreCase))
                {
                    liveGuideActive = false;
                    liveScanResults = null;
                    setBreathingGuide(false);
                    addBubble(false, "已退出实机引导采集模式。");
                    return;
                }

                double numVal;
                // Non-numeric input only re-prompts; liveScanResults is kept, so a scan in
                // progress is not lost.
                if (!double.TryParse(msg, out numVal))
                {
                    addBubble(false, "💓 当前处于实机引导采集模式，请直接输入游戏里显示的**当前数字**（如 `500`），或输入 `取消` 退出引导。");
                    return;
                }

                // Without an attached process no scan can run. The retry button resends the same
                // text through sendChatWithText.
                if (!tryAttachLive())
                {
                    addErrorBubbleWithRetry("💓 尚未检测到游戏进程运行，请先启动游戏并进入对局后再发送当前数字！", () => sendChatWithText(msg), msg);
                    return;
                }

                // The send button is disabled during the scan and re-enabled in both branches
                // before the result count is checked.
                sendBtn.IsEnabled = false;
                sendBtn.Content = "采集中...";

                // A null or empty result list means this number starts a first scan rather than
                // narrowing an earlier one.
                if (liveScanResults == null || liveScanResults.Count == 0)
                {
                    // 第一轮：在进程内存中搜索该数字
                    var results = await Task.Run(() => liveEngine.FirstScan(numVal, ScanMode.SmartResource, 20000));
                    sendBtn.IsEnabled = true;
                    sendBtn.Content = "发送";
                    if (results.Count == 0)
                    {
                        addErrorBubbleWithRetry($"💓 未搜到 `{msg}`，请确认你在游戏对局中看到的当前数字准确无误后重新发送。", () => sendChatWithText(msg), msg);
                        return;
                    }
                    liveScanResults = results;
                    // More than 5 hits asks the player to change the value in game. With 5 or
                    // fewer, control falls through and locks the first hit, e.g. 3 hits lock
                    // liveScanResults[0].
                    if (liveScanResults.Count > 5)
                    {
                        addBubble(false, $"💓 首次实机扫描命中 **{liveScanResults.Count}** 处内存！\n请切回游戏**花掉或变化一点**这个数值，然后把变化后的**新数字**发给我。");
                        return;
                    }
                }
                else
                {
                    // 第二轮：查找变化后的数字，缩窄候选地址
                    var filtered = await Task.Run(() => liveEngine.NextScan(liveScanResults, numVal, ScanMode.SmartResource));
                    sendBtn.IsEnabled = true;
                    sendBtn.Content = "发送";
                    // An empty narrowing result sets liveScanResults to null, so the next number
                    // the player sends starts a fresh first scan.
                    if (filtered.Count == 0)
                    {
                        liveScanResults = null;
                        addErrorBubbleWithRetry("💓 二次筛选为 0 条，已重置扫描。请重新输入游戏里**当前的数字**开始扫描！", () => sendChatWithText(msg), msg);
                        return;
                    }
                    liveScanResults = filtered;
                    // Later rounds converge at 12 or fewer candidates. For example, 40 candidates
                    // ask for another change, while 7 go on to lock the first one.
                    if (liveScanResults.Count > 12)
                    {
                        addBubble(false, $"💓 已缩窄到 **{liveScanResults.Count}** 处候选，请再回游戏变动一次数值并发送新数字！");
                        return;
                    }
                }

                // 扫描收敛：锁定第一个候选地址，生成真实实机开关规范
                var best = liveScanResults[0];
                string modName = "";
                long baseOff = 0;
                int[] offs = new int[0];
                // When no pointer chain is found, modName, baseOff and offs keep whatever the call
                // leaves in them. The spec below then switches to direct_lock and stores the raw
                // address instead of baseOff.
                bool isPtr = liveEngine.TryFindPointerChain(best.Address, out modName, out baseOff, out offs);

                double lockValue = 99999.0;
                // The chosen address is written with 99999 at once, using the value type detected
                // by the scan.
                liveEngine.WriteValue(best.Address, best.ValueType, lockValue); // 锁定为目标高数

                // The label comes from liveGuidePrompt when set and is cut to at most 18
                // characters, so a 25-character prompt keeps only its first 18.
                string realLabel = !string.IsNullOrWhiteSpace(liveGuidePrompt) ? liveGuidePrompt : "实机锁定数值";
                if (realLabel.Length > 18) realLabel = realLabel.Substring(0, 18);

                // The spec has the same shape as an agent result, so the same save and apply calls
                // handle it. The option key uses the current Unix seconds, so captures made in
                // different seconds get distinct keys.
                var liveSpec = new Dictionary<string, object> {
                    { "gameName", string.IsNullOrEmpty(selectedGameName) ? selectedProcessInfo : selectedGameName },
                    { "processName", selectedProcessInfo },
                    { "summary", "实机采集真实内存锁定：" + realLabel },
                    { "options", new System.Collections.ArrayList {
                        new Dictionary<string, object> {
                            { "key", "live_" + DateTimeOffset.UtcNow.ToUnixTimeSeconds().ToString() },
                            { "label", realLabel },
                            { "hotkey", "F6" },
                            { "mode", isPtr ? "pointer_lock" : "direct_lock" },
                            { "module", modName ?? "" },
                            { "baseOffset", isPtr ? baseOff : best.Address.ToInt64() },
                            { "offsets", new System.Collections.ArrayList(offs) },
                            { "valueType", best.ValueType.ToString().ToLowerInvariant() },
                            { "lockValue", lockValue }
                        }
                    } }
                };

                // Guide state is cleared before applying, so the next message takes the normal
                // agent path.
                liveGuideActive = false;
                liveScanResults = null;
                setBreathingGuide(false);

                // The spec is recorded in history first and then applied to the running trainer.
                SaveAiHistoryNode(liveSpec);
                applyTrainerSpecLocally(liveSpec);

                // Only pointer-chain results are submitted. The message below says a direct
                // address is tied to the current run of the game.
                if (isPtr) {
                    await System.Threading.Tasks.Task.Run(() => {
                        string dummyUgc;
                        CryptoLicense.SubmitUgcTrainer(liveSpec, adg._nickname, out dummyUgc);
                    });
                }
                addBubble(false, "✅ 实机定位成功（" + (isPtr ? "已提取静态指针链并提交云端" : "已直接锁定本局动态内存地址") + "）！\n已为你生成并启用「" + realLabel + "」，现在即可直接开关使用！");
                return;
            }

            // From here on, both the localization and agent paths hold the send button disabled
            // until they finish or fail.
            sendBtn.IsEnabled = false;
            sendBtn.Content = "生成中...";

            if (isLocMode)
            {
                addBubble(false, "⏳ 正在分析游戏世界观与本地化术语结构...");
                string locReply = "", locModel = "", locErr = "";
                int locPts = -1;
                bool locConfirmedNoCharge = false;
                // When no game is selected, the message text itself is passed as the game name.
                bool ok = await Task.Run(() => CryptoLicense.GenerateAiLocalization(
                    string.IsNullOrEmpty(selectedGameName) ? msg : selectedGameName, selectedProcessInfo, selectedLocFilesInfo, msg,
                    out locReply, out locModel, out locPts, out locErr, out locConfirmedNoCharge));
                // locPts stays -1 when no balance comes back, and the points label is then left
                // unchanged.
                if (locPts >= 0) pointsLbl.Text = "⚡ 肆玩积分：" + locPts + " 积分";
                sendBtn.IsEnabled = true; sendBtn.Content = sendButtonText;
                if (chatStack.Children.Count > 0) chatStack.Children.RemoveAt(chatStack.Children.Count - 1);
                // A blank reply counts as failure. The appended note depends on whether the
                // service confirmed no charge, and it is skipped when the error already says
                // nothing was deducted.
                if (!ok || string.IsNullOrWhiteSpace(locReply))
                {
                    if (!locConfirmedNoCharge) locErr += AppLang.T("localize_charge_unconfirmed");
                    else if (!locErr.Contains("未扣除积分")) locErr += AppLang.T("localize_no_charge");
                    addErrorBubbleWithRetry("❌ " + locErr, () => sendChatWithText(msg), msg);
                    return;
                }
                string ct = "⚡ 本次本地化翻译已消耗 10 积分";
                if (locPts >= 0) ct += "，当前剩余 " + locPts + " 积分";
                addBubble(false, locReply + "\n\n---\n" + ct);
                return;
            }

            // The path bound in this window wins; the session path from adg is the fallback, and
            // null means no game is bound.
            string exePath = !string.IsNullOrEmpty(selectedExePath) ? selectedExePath :
                (string.IsNullOrEmpty(adg._aiSessionExePath) ? null : adg._aiSessionExePath);

            if (string.IsNullOrEmpty(exePath))
            {
                sendBtn.IsEnabled = true; sendBtn.Content = "发送";
                addErrorBubbleWithRetry("⚠ 请先点击下方的「➕ 选择游戏目录」绑定游戏，再发送修改需求（本次未扣除积分）。", () => sendChatWithText(msg), msg);
                return;
            }

            // Offline analysis is allowed only if the executable exists on disk. With neither a
            // live process nor the file, the request stops before any agent call.
            bool isLive = tryAttachLive();
            if (!isLive && !System.IO.File.Exists(exePath))
            {
                sendBtn.IsEnabled = true; sendBtn.Content = "发送";
                string processHint = !string.IsNullOrEmpty(selectedProcessInfo) ? selectedProcessInfo : "游戏";
                addErrorBubbleWithRetry("⚠ 未检测到游戏进程 `" + processHint + "` 运行且找不到主程序文件，请先重新选择游戏目录或启动游戏（本次未扣除积分）。", () => sendChatWithText(msg), msg);
                return;
            }

            // With no selected directory, the executable's folder is used as the game directory.
            string gameDir = selectedGameDir ?? Path.GetDirectoryName(exePath);

            // The executor is built once and reused across messages until an error path disposes
            // it. Its countdown callback is marshalled through the dispatcher so it can update the
            // progress labels.
            if (agentExecutor == null)
            {
                agentExecutor = new AgentToolExecutor(liveEngine, gameDir, selectedProcessInfo, selectedGameName);
                agentExecutor.OnCountdownTick = (text, sec) => Dispatcher.BeginInvoke(new Action(() => { agentProgressPanel.Visibility = System.Windows.Visibility.Visible; agentProgStepLbl.Text = text; }));
            }
            // The executable path is reassigned on every send, so a reused executor follows a
            // newly bound game.
            agentExecutor.MainExecutablePath = exePath;

            if (!isLive)
            {
                addBubble(false, "🔬 游戏当前未运行，已自动进入「离线静态逆向模式」，将直接分析硬盘上的 `" + Path.GetFileName(exePath) + "` 寻找引擎基址与字段偏移...");
            }

            // get_context is probed before any server call. On ANTI_CHEAT_DETECTED the executor is
            // disposed and nulled, so the next send builds a new one.
            var ctxRes = agentExecutor.Execute("get_context", new Dictionary<string, object>());
            if (ctxRes.ContainsKey("ok") && !(bool)ctxRes["ok"] && Convert.ToString(ctxRes["reason"]) == "ANTI_CHEAT_DETECTED")
            {
                sendBtn.IsEnabled = true; sendBtn.Content = "发送";
                addErrorBubbleWithRetry("该游戏带反作弊保护，仅支持单机游戏。", null, msg);
                agentExecutor.Dispose();
                agentExecutor = null;
                return;
            }

            agentCts = new System.Threading.CancellationTokenSource();
            await runAgentStep(msg);

        }

        /// <summary>
        /// userMsg is null when resuming after a tool call or the continue button. toolRes carries
        /// the previous tool's result, and curExtend is passed to AgentStep unchanged through
        /// recursion.
        /// </summary>
        private async Task runAgentStep(string userMsg, Dictionary<string, object> toolRes = null, bool curExtend = false)
        {
            // Nulls become empty strings before the worker-thread call. sId is captured once, so a
            // session id returned in this step reaches the server only on the next recursive step.
            string sId = agentSessionId ?? "";
            string gName = string.IsNullOrEmpty(selectedGameName) ? selectedProcessInfo : selectedGameName;
            string pName = selectedProcessInfo ?? "";
            string uMsg = userMsg ?? "";

            if (agentProgressPanel != null) {
                agentProgressPanel.Visibility = System.Windows.Visibility.Visible;
                agentProgStepLbl.Text = "";
            }

            // 离线静态逆向模式：游戏关闭时对磁盘文件静态分析（最多 480 秒）；
            // 在线模式直接分析活的游戏进程（最多 180 秒）
            int maxSecs = !tryAttachLive() ? 480 : 180;
            // The loop repeats only on a BUSY error, waiting one second per pass, so maxSecs
            // counts attempts. Offline, 480 attempts give roughly eight minutes plus call time.
            for (int i = 0; i < maxSecs; i++)
            {
                // The notify sound plays once, on the fourth attempt.
                if (i == 3) adg.PlayNotifySound();
                string tickMsg = "🔬 AI 正在系统化逆向与实机验证（已用时 " + i + " 秒）...";
                Dispatcher.Invoke(() => {
                    agentProgStepLbl.Text = tickMsg;
                    // 进度同步到悬浮 HUD
                    if (adg._activeHudWindow != null) adg._activeHudWindow.UpdateCountdown(tickMsg);
                });
                var stepRes = new Dictionary<string, object>(); string stepErr = null;
                // The blocking AgentStep call runs on the thread pool, and its result and error
                // come back through out parameters.
                bool ok = await System.Threading.Tasks.Task.Run(() => CryptoLicense.AgentStep(sId, gName, pName, uMsg, toolRes, out stepRes, out stepErr, null, null, curExtend));
                if (ok)
                {
                    // The agent token and session id are stored in fields for later steps and
                    // messages.
                    if (stepRes.ContainsKey("agent_token")) agentToken = (string)stepRes["agent_token"];
                    if (stepRes.ContainsKey("session_id")) agentSessionId = (string)stepRes["session_id"];
                    // A negative points value is shown as unlimited; only an int value updates the
                    // label.
                    if (stepRes.ContainsKey("points") && stepRes["points"] is int) {
                        int p = (int)stepRes["points"];
                        pointsLbl.Text = "⚡ 肆玩积分：" + (p < 0 ? "无限" : p + " 积分");
                    }
                    if (stepRes.ContainsKey("tool_calls") && stepRes["tool_calls"] is System.Collections.ArrayList)
                    {
                        var calls = (System.Collections.ArrayList)stepRes["tool_calls"];
                        // Every branch below returns, so only the first tool call in the list is
                        // handled per step.
                        foreach (Dictionary<string, object> call in calls)
                        {
                            string action = (call.ContainsKey("action") && call["action"] is string) ? (string)call["action"] : "";
                            var args = (call.ContainsKey("args") && call["args"] is Dictionary<string, object>) ? (Dictionary<string, object>)call["args"] : new Dictionary<string, object>();

                            if (action == "finish")
                            {
                                Dispatcher.Invoke(() => { if (agentProgressPanel != null) agentProgressPanel.Visibility = System.Windows.Visibility.Collapsed; });
                                var finishArgs = new Dictionary<string, object>(args);
                                // A charge token must be confirmed before anything is applied. A
                                // failed confirmation shows a retry and stops without saving or
                                // applying the spec.
                                string chargeToken = (stepRes.ContainsKey("charge_token") && stepRes["charge_token"] is string) ? (string)stepRes["charge_token"] : "";
                                int finalPts = -1;
                                if (!string.IsNullOrEmpty(chargeToken))
                                {
                                    string chgErr = "";
                                    bool chgOk = await System.Threading.Tasks.Task.Run(() => CryptoLicense.ConfirmAiCharge(chargeToken, out finalPts, out chgErr));
                                    if (!chgOk)
                                    {
                                        addErrorBubbleWithRetry("❌ " + (string.IsNullOrWhiteSpace(chgErr) ? "本次回复未扣费（服务端校验未通过）。" : chgErr), () => sendChatWithText(uMsg), uMsg);
                                        return;
                                    }
                                    updateSubExpiry();
                                }
                                // A missing or unconvertible required_score leaves reqPts at 0.
                                double reqPts = 0; try { reqPts = Convert.ToDouble(finishArgs.ContainsKey("required_score") ? finishArgs["required_score"] : 0); } catch { }
                                // A score of 50 or more from a named user submits the spec in the
                                // background without awaiting, then applies it directly. For
                                // example, 80 submits, while 30 goes to the gain bubble, whose
                                // callback applies the spec instead.
                                if (reqPts >= 50 && adg._nickname != null && adg._nickname != AppLang.T("anon_name")) {
                                    var ugcMsg = "";
                                    System.Threading.Tasks.Task.Run(() => CryptoLicense.SubmitUgcTrainer(finishArgs, adg._nickname, out ugcMsg));
                                    Dispatcher.Invoke(() => { SaveAiHistoryNode(finishArgs); applyTrainerSpecLocally(finishArgs); });
                                    addBubble(false, AppLang.TF("ugc_submitted", reqPts.ToString()));
                                } else {
                                    addAiResultBubbleWithGain(finalPts, () => {
                                        SaveAiHistoryNode(finishArgs);
                                        applyTrainerSpecLocally(finishArgs);
                                    });
                                    if (finishArgs.ContainsKey("diagnosis") && finishArgs["diagnosis"] is string dg && dg.Length > 0) {
                                        addBubble(false, "📋 " + dg);
                                    }
                                    if (finishArgs.ContainsKey("pattern") && finishArgs["pattern"] is string pt && pt.Length > 0) {
                                        Dispatcher.Invoke(() => { if (agentProgressPanel != null) { agentProgressPanel.Visibility = System.Windows.Visibility.Visible; agentProgStepLbl.Text = "📡 " + pt; } });
                                    }
                                }
                                // Written addresses are adopted on both paths, and the reset flag
                                // is set so the emergency reset is treated as done for this
                                // session.
                                agentExecutor.AdoptWrittenAddressesToProfile();
                                agentEmergencyResetComplete = true;
                                return;
                            }
                            else if (action == "ask_user")
                            {
                                Dispatcher.Invoke(() => { if (agentProgressPanel != null) agentProgressPanel.Visibility = System.Windows.Visibility.Collapsed; });
                                string qMsg = (args.ContainsKey("message") && args["message"] is string) ? (string)args["message"] : AppLang.T("ai_ask_default");
                                addBubble(false, qMsg);
                                // Setting the waiting flag and last action makes the next
                                // SendChatMessage send the player's reply back as this call's
                                // answer.
                                agentWaitingUser = true;
                                agentLastAction = "ask_user";

                                // The two quick replies are passed to the action panel as its
                                // options.
                                var yesNoOptions = new System.Collections.ArrayList();
                                yesNoOptions.Add("没有");
                                yesNoOptions.Add("是");
                                Dispatcher.Invoke(() => {
                                    var props = new Dictionary<string, object> { { "options", yesNoOptions } };
                                    renderSpecialActionPanel("ask_user", props);
                                });
                                adg.RegisterConfirmHotkeys();
                                return;
                            }
                            else if (action == "propose_update_plan")
                            {
                                Dispatcher.Invoke(() => { if (agentProgressPanel != null) agentProgressPanel.Visibility = System.Windows.Visibility.Collapsed; });
                                // Unlike ask_user, this branch does not set agentWaitingUser. Its
                                // yes and no buttons send fixed text through sendChatWithText.
                                var btnYes = new Button {
                                    Content = "✅ 是，帮我制作",
                                    Height = 40, Margin = new System.Windows.Thickness(0,0,8,0),
                                    Background = new SolidColorBrush(Color.FromArgb(255, 76, 175, 80)),
                                    Foreground = Brushes.White,
                                    FontWeight = System.Windows.FontWeights.SemiBold,
                                    Cursor = System.Windows.Input.Cursors.Hand,
                                    BorderThickness = new System.Windows.Thickness(0), FlowDirection = System.Windows.FlowDirection.LeftToRight
                                };
                                var btnNo = new Button {
                                    Content = "❌ 否，我再提个需求",
                                    Height = 40, Margin = new System.Windows.Thickness(0),
                                    Background = new SolidColorBrush(Color.FromArgb(255, 33, 35, 45)),
                                    Foreground = Brushes.White,
                                    FontWeight = System.Windows.FontWeights.SemiBold,
                                    Cursor = System.Windows.Input.Cursors.Hand,
                                    BorderThickness = new System.Windows.Thickness(1), BorderBrush = new SolidColorBrush(Color.FromArgb(255, 55, 58, 70)), FlowDirection = System.Windows.FlowDirection.LeftToRight
                                };
                                // Both buttons are disabled on the first click so the plan cannot
                                // be answered twice.
                                btnYes.Click += (sY, eY) => {
                                    btnYes.IsEnabled = false; btnNo.IsEnabled = false;
                                    if (sendChatWithText != null) sendChatWithText("是");
                                };
                                btnNo.Click += (sN, eN) => {
                                    btnYes.IsEnabled = false; btnNo.IsEnabled = false;
                                    if (sendChatWithText != null) sendChatWithText("没有");
                                };

                                var planGrid = new Grid();
                                planGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new System.Windows.GridLength(1, System.Windows.GridUnitType.Star) });
                                planGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new System.Windows.GridLength(1, System.Windows.GridUnitType.Star) });
                                Grid.SetColumn(btnYes, 0); Grid.SetColumn(btnNo, 1);
                                planGrid.Children.Add(btnYes); planGrid.Children.Add(btnNo);
                                Dispatcher.Invoke(() => renderSpecialActionPanel("propose_update_plan", null, planGrid));
                                adg.RegisterConfirmHotkeys();
                                return;
                            }
                            else
                            {
                                // Other actions run on the thread pool, and the result feeds a
                                // recursive step. Each recursion starts its own retry budget.
                                var toolRes2 = await System.Threading.Tasks.Task.Run(() => agentExecutor.Execute(action, args));
                                await runAgentStep(uMsg, toolRes2, curExtend);
                                return;
                            }
                        }
                    }
                    // A successful step with no tool_calls list ends here without any further UI
                    // change.
                    return;
                }

                // BUSY falls through to the delay and another attempt; any other error shows a
                // panel and stops the loop.
                if (stepErr != "BUSY")
                {
                    string failedMsg = uMsg;
                    if (stepErr == "NO_SUBSCRIPTION")
                    {
                        Dispatcher.Invoke(() => { if (agentProgressPanel != null) agentProgressPanel.Visibility = System.Windows.Visibility.Collapsed; });
                        var subCon = new StackPanel { HorizontalAlignment = System.Windows.HorizontalAlignment.Stretch };
                        var subBubble = addBubble(false, "📋 积分已用完，你可以通过两种方式立即继续 AI 调试，不打断对话：\n① 【继续】一局限定（50 积分，约 1 分钱）：仅本次对话集成约 12 万 Token 的 AI 调试 + 查看共享词条已验证次数；\n② 【终点】全局超时期（365 天，10 元）：全工程联动 + AI 辅助 + 查看共享词条已验证次数 + 整局共用额度。");
                        // The bubble's child is detached and moved into the panel so the text and
                        // buttons render together. A WPF element can have only one parent, so it
                        // must leave the chat stack first.
                        var subChild = subBubble.Child; subBubble.Child = null; chatStack.Children.Remove(subBubble); subCon.Children.Add(subChild as System.Windows.Controls.Border);

                        var btnPanel = new Grid { Margin = new System.Windows.Thickness(0, 0, 0, 10), HorizontalAlignment = System.Windows.HorizontalAlignment.Stretch };
                        btnPanel.ColumnDefinitions.Add(new ColumnDefinition { Width = new System.Windows.GridLength(1, System.Windows.GridUnitType.Star) });
                        btnPanel.ColumnDefinitions.Add(new ColumnDefinition { Width = new System.Windows.GridLength(1, System.Windows.GridUnitType.Star) });

                        var continueBtn = new Button {
                            Content = "继续（一局限定 50 积分）",
                            Height = 40,
                            Margin = new System.Windows.Thickness(0, 0, 8, 0),
                            Background = new SolidColorBrush(Color.FromArgb(255, 30, 64, 175)),
                            Foreground = Brushes.White,
                            FontWeight = System.Windows.FontWeights.SemiBold,
                            FontSize = 11.5,
                            BorderBrush = new SolidColorBrush(Colors.Transparent),
                            BorderThickness = new System.Windows.Thickness(0),
                            Cursor = System.Windows.Input.Cursors.Hand,
                            FlowDirection = System.Windows.FlowDirection.LeftToRight
                        };
                        Grid.SetColumn(continueBtn, 0);
                        btnPanel.Children.Add(continueBtn);

                        var finishBtn = new Button {
                            Content = "终点（365 天 10 元）",
                            Height = 40,
                            Margin = new System.Windows.Thickness(8, 0, 0, 0),
                            Background = new SolidColorBrush(Color.FromArgb(255, 55, 35, 120)),
                            Foreground = Brushes.White,
                            FontWeight = System.Windows.FontWeights.SemiBold,
                            FontSize = 11.5,
                            BorderBrush = new SolidColorBrush(Colors.Transparent),
                            BorderThickness = new System.Windows.Thickness(0),
                            Cursor = System.Windows.Input.Cursors.Hand,
                            FlowDirection = System.Windows.FlowDirection.LeftToRight
                        };
                        Grid.SetColumn(finishBtn, 1);
                        btnPanel.Children.Add(finishBtn);

                        subCon.Children.Add(btnPanel);

                        // 读取当前剩余积分，供继续按钮扣减显示
                        int ptsRem = -1;
                        // The balance is read back from the label text. For example, a label
                        // ending "：120 积分" yields 120 after the 5-character marker and unit are
                        // stripped. With "无限" or no marker, ptsRem stays -1.
                        try {
                            if (pointsLbl.Text != null && !pointsLbl.Text.Contains("无限") && pointsLbl.Text.Contains("积分")) {
                                int cut = pointsLbl.Text.LastIndexOf("肆玩积分：");
                                if (cut != -1) {
                                    int.TryParse(pointsLbl.Text.Substring(cut + 5).Replace("积分","").Replace("⚡","").Trim(), out ptsRem);
                                }
                            }
                        } catch { }

                        // 继续按钮：续当前局
                        continueBtn.Click += async (s2, e2) => {
                            // 立即禁用两个按钮防止重复提交
                            continueBtn.IsEnabled = false;
                            continueBtn.Opacity = 0.6;
                            finishBtn.IsEnabled = false;
                            // 先在界面上扣减积分显示
                            if (ptsRem >= 10) pointsLbl.Text = "⚡ 肆玩积分：" + (ptsRem - 10) + " 积分";
                            // The step resumes with no user text and no tool result, with
                            // curExtend set to true.
                            await runAgentStep(null, curExtend: true);
                        };
                        // 终点按钮：放弃本局，收起 HUD 并清理临时现场
                        finishBtn.Click += (s2, e2) => {
                            // Each cleanup call is wrapped separately, so a failing HUD or restore
                            // call does not stop the executor from being disposed and the session
                            // from being cleared.
                            continueBtn.IsEnabled = false;
                            finishBtn.IsEnabled = false;
                            if (adg._activeHudWindow != null) {
                                try { adg._activeHudWindow.SetState(BubbleState.Collapsed); } catch { }
                            }
                            if (agentExecutor != null) {
                                try { agentExecutor.RestoreUnadoptedWrites(); } catch { }
                                try { agentExecutor.Dispose(); } catch { }
                                agentExecutor = null;
                            }
                            agentSessionId = null;
                            agentWaitingUser = false;
                            addBubble(false, "已结束本轮 AI 调试并清理临时现场。");
                        };

                        Dispatcher.Invoke(() => renderSpecialActionPanel("no_subscription", null, subCon));
                        return;
                    }

                    // The generic error panel's retry resends failedMsg, which is empty when this
                    // step was resumed without user text.
                    Dispatcher.Invoke(() => { if (agentProgressPanel != null) agentProgressPanel.Visibility = System.Windows.Visibility.Collapsed; });
                    var con = new StackPanel { HorizontalAlignment = System.Windows.HorizontalAlignment.Stretch };
                    var m = addBubble(false, AppLang.T("retry_service_fail") + "\n\n" + (string.IsNullOrWhiteSpace(stepErr) ? AppLang.T("retry_unknown") : stepErr) + "\n\n" + AppLang.T("token_no_loss"));
                    var mChild = m.Child; m.Child = null; chatStack.Children.Remove(m); con.Children.Add(mChild as System.Windows.Controls.Border);
                    var retryBtn = new Button {
                        Content = AppLang.T("between_rounds_retry"),
                        Height = 36,
                        Margin = new System.Windows.Thickness(0, 0, 0, 10),
                        Background = new SolidColorBrush(Color.FromArgb(255, 30, 64, 175)),
                        Foreground = Brushes.White,
                        FontWeight = System.Windows.FontWeights.SemiBold,
                        BorderBrush = new SolidColorBrush(Colors.Transparent),
                        BorderThickness = new System.Windows.Thickness(0),
                        Cursor = System.Windows.Input.Cursors.Hand,
                        FlowDirection = System.Windows.FlowDirection.LeftToRight
                    };
                    retryBtn.Click += (s, e) => { if (sendChatWithText != null) sendChatWithText(failedMsg); };
                    con.Children.Add(retryBtn);
                    Dispatcher.Invoke(() => renderSpecialActionPanel("retry_panel", null, con));
                    return;
                }

                // Only a BUSY error reaches this delay before the next attempt.
                await System.Threading.Tasks.Task.Delay(1000);
            }

            addBubble(false, AppLang.T("ai_too_complex"));
            if (chatStack.Children.Count > 0)
                chatStack.Children.RemoveAt(chatStack.Children.Count - 1);
            // After the retry budget runs out, the send button is restored for new input.
            sendBtn.IsEnabled = true;
            sendBtn.Content = sendButtonText;
            // An emergency write reset runs before disposal. If it throws, the flag stays unset
            // but the executor is still disposed and nulled.
            if (agentExecutor != null) { try { agentExecutor.EmergencyWriteReset(); agentEmergencyResetComplete = true; } catch {} agentExecutor.Dispose(); agentExecutor = null; }
        }

    }
}
