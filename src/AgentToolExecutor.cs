/*
 * Carries out the tool calls an agent sends against one attached game process and returns each
 * answer as a string-keyed dictionary. ExecuteTool checks each call against a per-tool parameter
 * whitelist, a list of blocked process names and an anti-cheat probe, then hands it to a handler
 * that drives the memory engine. Handlers share session dictionaries keyed by generated ids, so
 * later tools build on earlier ones: a scanId from a scan feeds refine, test_write, find_pointer
 * and verify_lock, a writerId from find_writers feeds read_code, trace_writer and patch_code, and
 * a patchId or pointerId feeds add_feature. A background thread rewrites locked values every 20
 * ms. finish, Dispose and the reset methods restore test writes and patches, and results are
 * size-capped by TruncateResult and appended as JSON lines to a local log.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;

namespace NorleRio
{
    /// <summary>
    /// AI 单机逆向 Agent 的工具执行器。
    /// 负责安全地处理游戏白名单、反作弊过滤、现有内存引擎调用、AOB 扫描、
    /// 硬件断点追踪指令、相对偏移静态指针分析、代码补丁等逆向工具链
    /// </summary>
    public class AgentToolExecutor : IDisposable
    {
        /// <summary>
        /// Each entry is matched as a case-insensitive substring of every file name under
        /// GameDirectory and of every module name loaded by the attached process. One hit is enough
        /// for CheckAntiCheat to report true, and ExecuteTool then refuses every tool call,
        /// including the read-only static ones.
        /// </summary>
        public static readonly string[] AntiCheatNames = new[] {
            "EasyAntiCheat", "BEClient", "BEService", "vgk", "xigncode", "GameGuard", "ACE-"
        };

        /// <summary>
        /// Compared with the ProcessName property by exact, case-insensitive match, so "System"
        /// must appear without an extension. The check uses the configured name, not the name of
        /// the process the engine actually attached to.
        /// </summary>
        public static readonly HashSet<string> ForbiddenProcesses = new HashSet<string>(StringComparer.OrdinalIgnoreCase) {
            "explorer.exe", "svchost.exe", "lsass.exe", "csrss.exe", "winlogon.exe", "services.exe", "smss.exe", "taskmgr.exe", "System"
        };
        /// <summary>
        /// Shared by ExecuteTool for the log text and by TruncateResult to measure result size; the
        /// static logger makes its own serializer because it cannot reach this instance field.
        /// </summary>
        private readonly JavaScriptSerializer _serializer = new JavaScriptSerializer();

        /// <summary>
        /// Set once in the constructor, which throws on null, so every handler can dereference it
        /// without a check.
        /// </summary>
        private readonly MemoryEngine _engine;

        /// <summary>倒计时/状态提示回调（提示文本，剩余秒数）</summary>
        public System.Action<string, int> OnCountdownTick;

        /// <summary>暴露内存引擎供 UI 使用</summary>
        public MemoryEngine Engine => _engine;

        /// <summary>游戏根目录（检测反作弊、通过目录入口点启发式选主程序等）</summary>
        public string GameDirectory { get; set; }
        /// <summary>主程序（AI 识别出的）绝对路径</summary>
        public string MainExecutablePath { get; set; }
        /// <summary>进程名（如 2307.exe 或 TestTarget.exe）</summary>
        public string ProcessName { get; set; }
        /// <summary>游戏名称</summary>
        public string GameName { get; set; }

        /// <summary>
        /// These five properties hand out the live collections themselves, so a caller that adds or
        /// removes entries changes the session the tools see.
        /// </summary>
        public System.Collections.Generic.List<FeatureRecord> Features => _features;
        public System.Collections.Generic.Dictionary<string, ScanSession> Scans => _scans;
        public System.Collections.Generic.Dictionary<string, PointerInfo> Pointers => _pointers;
        public System.Collections.Generic.Dictionary<string, WriterRecord> Writers => _writers;
        public System.Collections.Generic.Dictionary<string, PatchRecord> Patches => _patches;
        /// <summary>当前活跃锁定数量</summary>
        public int ActiveLockCount { get { lock (_lockSync) return _activeLocks.Count; } }

        // ============================================================
        // 会话状态
        // ============================================================
        private readonly System.Collections.Generic.Dictionary<string, ScanSession> _scans = new System.Collections.Generic.Dictionary<string, ScanSession>();
        /// <summary>
        /// Holds scan ids in creation order for the tools that take memory snapshots. scan_unknown
        /// reads it to keep at most two snapshot sets alive; track_progress appends its ids too, so
        /// they count toward that limit and can be the ones evicted.
        /// </summary>
        private readonly System.Collections.Generic.List<string> _snapshotOrder = new System.Collections.Generic.List<string>();
        /// <summary>
        /// Pointer chains produced by find_pointer, keyed by "ptr_" plus eight hex characters; read
        /// by verify_lock, find_writers and add_feature.
        /// </summary>
        private readonly System.Collections.Generic.Dictionary<string, PointerInfo> _pointers = new System.Collections.Generic.Dictionary<string, PointerInfo>();
        /// <summary>
        /// Keyed "scanId_index". Only the first test_write to a key records the value, so repeated
        /// test writes always restore to the value seen before the first one.
        /// </summary>
        private readonly System.Collections.Generic.Dictionary<string, OriginalValueRecord> _originalValues = new System.Collections.Generic.Dictionary<string, OriginalValueRecord>();
        /// <summary>
        /// Writers registered by find_writers and track_progress under "w_N" ids; read_code,
        /// trace_writer and patch_code look them up here.
        /// </summary>
        private readonly System.Collections.Generic.Dictionary<string, WriterRecord> _writers = new System.Collections.Generic.Dictionary<string, WriterRecord>();
        /// <summary>
        /// Installed code patches keyed by "patch_" ids; the Adopted flag, set by add_feature,
        /// decides whether RestoreUnadoptedWrites reverts a patch.
        /// </summary>
        private readonly System.Collections.Generic.Dictionary<string, PatchRecord> _patches = new System.Collections.Generic.Dictionary<string, PatchRecord>();
        /// <summary>
        /// Starts at 1 so the first writer is "w_1"; it only ever increments in this class, so
        /// writer ids are not reused within one executor.
        /// </summary>
        private int _nextWriterNum = 1;
        /// <summary>
        /// Order matters: add_feature derives the option key "feat_N" and hotkey "NUM(N+1)" from
        /// the current count, and finish returns options in this order.
        /// </summary>
        private readonly System.Collections.Generic.List<FeatureRecord> _features = new System.Collections.Generic.List<FeatureRecord>();
        /// <summary>
        /// One item per lock key (a pointerId or "scanId_index"); a second verify_lock on the same
        /// key replaces the earlier item instead of adding another.
        /// </summary>
        private readonly System.Collections.Generic.Dictionary<string, ActiveLockItem> _activeLocks = new System.Collections.Generic.Dictionary<string, ActiveLockItem>();
        /// <summary>
        /// Guards _activeLocks and the start of the lock thread; the lock thread takes it only to
        /// copy the items.
        /// </summary>
        private readonly object _lockSync = new object();

        /// <summary>视觉能力开关，默认开启</summary>
        public bool SupportsVision { get; set; } = true;

        /// <summary>
        /// Static so every executor in the process serializes its appends to the one shared log
        /// file.
        /// </summary>
        private static readonly object _logLock = new object();

        /// <summary>
        /// 逆向工具白名单与参数前置校验矩阵（防幻觉参数注入）。
        /// </summary>
        private static readonly System.Collections.Generic.Dictionary<string, System.Collections.Generic.HashSet<string>> TOOL_ALLOWED_PARAMS = new System.Collections.Generic.Dictionary<string, System.Collections.Generic.HashSet<string>> {
            { "get_context", new System.Collections.Generic.HashSet<string>() },
            { "scan_value", new System.Collections.Generic.HashSet<string> { "value", "type" } },
            { "scan_unknown", new System.Collections.Generic.HashSet<string> { "type" } },
            { "refine_value", new System.Collections.Generic.HashSet<string> { "scanId", "value" } },
            { "refine_relative", new System.Collections.Generic.HashSet<string> { "scanId", "direction", "change" } },
            { "watch_changes", new System.Collections.Generic.HashSet<string> { "scanId", "direction", "seconds", "samples", "delaySeconds" } },
            { "track_progress", new System.Collections.Generic.HashSet<string> { "type", "direction", "maxSeconds", "targetCount" } },
            { "wait_for_activity", new System.Collections.Generic.HashSet<string> { "maxSeconds" } },
            { "read_candidates", new System.Collections.Generic.HashSet<string> { "scanId", "limit", "offset" } },
            { "test_write", new System.Collections.Generic.HashSet<string> { "scanId", "index", "value" } },
            { "restore_write", new System.Collections.Generic.HashSet<string> { "scanId", "index" } },
            { "find_pointer", new System.Collections.Generic.HashSet<string> { "scanId", "index", "maxLevel" } },
            { "verify_lock", new System.Collections.Generic.HashSet<string> { "pointerId", "scanId", "index", "value", "seconds" } },
            { "find_writers", new System.Collections.Generic.HashSet<string> { "scanId", "index", "pointerId", "delaySeconds", "seconds" } },
            { "read_code", new System.Collections.Generic.HashSet<string> { "writerId", "count", "before", "after" } },
            { "trace_writer", new System.Collections.Generic.HashSet<string> { "writerId", "seconds" } },
            { "patch_code", new System.Collections.Generic.HashSet<string> { "writerId", "kind", "value", "type" } },
            { "unpatch", new System.Collections.Generic.HashSet<string> { "patchId" } },
            { "add_feature", new System.Collections.Generic.HashSet<string> { "label", "source", "pointerId", "scanId", "index", "lockValue", "patchId", "featureId", "module", "baseOffset", "offsets", "valueType", "hookRva", "patchLength", "expectedBytesHex", "caveHex", "uiType", "minValue", "maxValue", "unit" } },
            { "remove_feature", new System.Collections.Generic.HashSet<string> { "featureId" } },
            { "ask_user", new System.Collections.Generic.HashSet<string> { "question", "expect" } },
            { "say", new System.Collections.Generic.HashSet<string> { "text" } },
            { "capture_screen", new System.Collections.Generic.HashSet<string>() },
            { "pe_info", new System.Collections.Generic.HashSet<string> { "module" } },
            { "pe_search_strings", new System.Collections.Generic.HashSet<string> { "query", "module", "maxResults" } },
            { "pe_find_xrefs", new System.Collections.Generic.HashSet<string> { "targetRva", "module", "maxResults" } },
            { "pe_disasm", new System.Collections.Generic.HashSet<string> { "rva", "count", "module" } },
            { "pe_read_bytes", new System.Collections.Generic.HashSet<string> { "rva", "count", "module" } },
            { "pe_find_vtable", new System.Collections.Generic.HashSet<string> { "targetRva", "slotsBefore", "slotsAfter", "module" } },
            { "read_pointer_chain", new System.Collections.Generic.HashSet<string> { "module", "baseOffset", "offsets", "valueType", "count" } },
            { "finish", new System.Collections.Generic.HashSet<string> { "summary" } }
        };

        // ============================================================
        // 构造与属性
        // ============================================================
        public AgentToolExecutor(MemoryEngine engine, string gameDirectory = null, string processName = null, string gameName = null)
        {
            // Rejecting null here is what lets the rest of the class treat _engine as always
            // present.
            if (engine == null) throw new ArgumentNullException(nameof(engine));
            _engine = engine;
            // All three optional strings may stay null: a null GameDirectory skips the file scan
            // in CheckAntiCheat, and a null ProcessName skips the blocked-process check and makes
            // EnsureAttachedIfRunning fall back to MainExecutablePath.
            GameDirectory = gameDirectory;
            ProcessName = processName;
            GameName = gameName;
        }

        /// <summary>
        /// Created by StartLockThread; the field is overwritten each time a new thread starts after
        /// a stop.
        /// </summary>
        private System.Threading.Thread _lockThread;
        /// <summary>
        /// Volatile so LockThreadProc, which reads it without the lock, sees StopLockThread's false
        /// on its next check.
        /// </summary>
        private volatile bool _lockThreadRunning = false;

        /// <summary>
        /// 启动/停止后台锁定线程
        /// </summary>
        private void StartLockThread()
        {
            // Taking the lock makes the test-and-set of the running flag atomic, so two
            // verify_lock calls at once cannot start two writer threads.
            lock (_lockSync)
            {
                // When the thread already runs, a newly added lock item is simply picked up on its
                // next pass.
                if (_lockThreadRunning) return;
                _lockThreadRunning = true;
                // IsBackground lets the process exit while the loop is still running.
                _lockThread = new System.Threading.Thread(LockThreadProc)
                {
                    IsBackground = true,
                    Name = "AgentToolExecutor_LockThread"
                };
                _lockThread.Start();
            }
        }

        /// <summary>
        /// Clears the flag and every lock item under the lock; the thread is not joined and leaves
        /// its loop the next time it reads the flag.
        /// </summary>
        private void StopLockThread()
        {
            lock (_lockSync)
            {
                _lockThreadRunning = false;
                // Emptying the dictionary means a later StartLockThread begins with no leftover
                // locks.
                _activeLocks.Clear();
            }
        }

        /// <summary>
        /// Each pass copies the lock items, writes every one, then sleeps 20 ms; the loop ends only
        /// when _lockThreadRunning turns false.
        /// </summary>
        private void LockThreadProc()
        {
            while (_lockThreadRunning)
            {
                try
                {
                    System.Collections.Generic.List<ActiveLockItem> items;
                    lock (_lockSync)
                    {
                        // Copying under the lock lets verify_lock add items while this pass writes
                        // memory without holding _lockSync.
                        items = new System.Collections.Generic.List<ActiveLockItem>(_activeLocks.Values);
                    }
                    foreach (var item in items)
                    {
                        // Checking the flag between items lets a stop take effect in the middle of
                        // a pass.
                        if (!_lockThreadRunning) break;
                        // The address captured when the lock was created is the fallback for
                        // pointer-based items whose chain cannot be resolved.
                        IntPtr addr = item.Address;

                        // 若是基于指针的锁定，实时解析动态地址
                        if (item.Offsets != null && item.Offsets.Length > 0 && !string.IsNullOrEmpty(item.ModuleName))
                        {
                            IntPtr resolved;
                            // A pointer-based lock is re-resolved on every pass, so it follows the
                            // value when the game moves the object; a failed or zero resolution
                            // keeps the captured address.
                            if (_engine.ResolvePointerChain(item.ModuleName, item.BaseOffset, item.Offsets, out resolved) && resolved != IntPtr.Zero)
                            {
                                addr = resolved;
                            }
                        }

                        // A zero address is skipped rather than written.
                        if (addr != IntPtr.Zero)
                        {
                            // The write result is ignored; a failing write is simply tried again
                            // on the next pass.
                            _engine.WriteValue(addr, item.ValueType, item.LockValue);
                        }
                    }
                }
                catch { }
                // 20 ms per pass gives about 50 writes per second for each locked value; the sleep
                // sits outside the try, so the loop also pauses after an exception instead of
                // spinning.
                System.Threading.Thread.Sleep(20); // 20ms 锁定间隔 (50Hz)
            }
        }

        /// <summary>
        /// 反作弊二次过滤：扫描游戏目录下是否存在反作弊文件
        /// </summary>
        public bool CheckAntiCheat(out string detectedName)
        {
            // Stays null unless a match is found; then it holds the matching file name or module
            // name.
            detectedName = null;
            // A missing or unset directory skips the file check but still allows the module check
            // below.
            if (!string.IsNullOrEmpty(GameDirectory) && System.IO.Directory.Exists(GameDirectory))
            {
                try
                {
                    // The whole tree is enumerated on every call, and ExecuteTool calls this
                    // method for every tool, so a large game folder costs that time on each call.
                    var files = System.IO.Directory.GetFiles(GameDirectory, "*.*", System.IO.SearchOption.AllDirectories);
                    foreach (var f in files)
                    {
                        // Only the file name is tested, so a matching folder name alone does not
                        // count.
                        string fname = System.IO.Path.GetFileName(f);
                        foreach (string ac in AntiCheatNames)
                        {
                            // First hit wins: a file whose name contains any entry anywhere, in
                            // any letter case, ends the search with true.
                            if (fname.IndexOf(ac, StringComparison.OrdinalIgnoreCase) >= 0)
                            {
                                detectedName = fname;
                                // An access error while enumerating falls into the empty catch and
                                // the module check still runs.
                                return true;
                            }
                        }
                    }
                }
                catch { }
            }
            // 额外检测已附加进程所加载的 DLL 模块
            if (_engine.AttachedPid > 0)
            {
                try
                {
                    // Item1 of each module tuple is its name; module names are tested with the
                    // same substring rule as files.
                    var modules = _engine.EnumerateModules(_engine.AttachedPid);
                    foreach (var m in modules)
                    {
                        foreach (string ac in AntiCheatNames)
                        {
                            if (m.Item1.IndexOf(ac, StringComparison.OrdinalIgnoreCase) >= 0)
                            {
                                detectedName = m.Item1;
                                return true;
                            }
                        }
                    }
                }
                catch { }
            }
            // False when nothing matched, including when both checks threw.
            return false;
        }

        /// <summary>检查当前游戏进程是否处于屏幕前台，大型游戏挂后台会把内存换出，结果不可信</summary>
        public bool IsGameInForeground()
        {
            // With no attached process the game counts as not in the foreground, which makes the
            // foreground-based warnings appear.
            if (_engine.AttachedPid <= 0) return false;
            IntPtr fgWnd;
            // The foreground window handle is discarded; only the yes/no answer is used.
            return UwpWindowHelper.IsProcessInForeground(_engine.AttachedPid, out fgWnd);
        }

        /// <summary>
        /// Pairs what the OS reports as the foreground window with the pid and name the engine is
        /// attached to, so a warning can show which window held focus instead of the game.
        /// </summary>
        public Dictionary<string, object> GetCurrentForegroundDiagnostics()
        {
            uint fgPid;
            string fgName, fgClass, fgTitle;
            // The four out values describe the window that currently has focus, whichever process
            // owns it.
            UwpWindowHelper.GetForegroundWindowInfo(out fgPid, out fgName, out fgClass, out fgTitle);
            return new Dictionary<string, object>
            {
                { "fgPid", fgPid },
                { "fgProcess", fgName },
                { "fgClass", fgClass },
                { "fgTitle", fgTitle },
                { "expectedPid", _engine.AttachedPid },
                { "expectedProcess", _engine.AttachedProcessName }
            };
        }

        /// <summary>
        /// 逆向过程调试日志持久化：将每一次的工具调用参数、耗时、返回结果和前台状态格式化为 JSON 写入本地日志
        /// </summary>
        public static void LogSessionStep(string action, Dictionary<string, object> args, string resultStr, long elapsedMs, bool isForeground)
        {
            // Everything sits in one try with an empty catch, so a logging failure never changes
            // or breaks a tool result.
            try
            {
                // The log lives in a fixed subfolder of the per-user LocalApplicationData folder.
                string dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "BrimeZa");
                if (!Directory.Exists(dir))
                {
                    Directory.CreateDirectory(dir);
                }
                // All sessions append to this single file; nothing here rotates or trims it.
                string file = Path.Combine(dir, "agent_sessions.log");

                // A fresh serializer is needed because this method is static and cannot use the
                // instance field.
                var ser = new JavaScriptSerializer();
                // The arguments are serialized on their own, so they end up as a JSON string
                // nested inside the JSON line.
                string argsJson = args != null ? ser.Serialize(args) : "{}";
                string safeResult = resultStr ?? "";
                // Results are cut to 2048 characters: a 5000-character result keeps its first 2048
                // characters followed by the marker.
                if (safeResult.Length > 2048) safeResult = safeResult.Substring(0, 2048) + "...[truncated]";

                // Local time with milliseconds, so steps within one second stay in order.
                var logObj = new Dictionary<string, object>
                {
                    { "time", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff") },
                    { "action", action },
                    { "args", argsJson },
                    { "elapsedMs", elapsedMs },
                    { "gameForeground", isForeground },
                    { "result", safeResult }
                };

                // Foreground details are only added when the game was not in front, which is the
                // case the log needs to explain.
                if (!isForeground)
                {
                    uint fgPid;
                    string fgName, fgClass, fgTitle;
                    UwpWindowHelper.GetForegroundWindowInfo(out fgPid, out fgName, out fgClass, out fgTitle);
                    logObj["fgDiagnostics"] = new Dictionary<string, object>
                    {
                        { "pid", fgPid },
                        { "processName", fgName },
                        { "className", fgClass },
                        { "title", fgTitle }
                    };
                }

                // One JSON object per line makes the file readable line by line.
                string logLine = ser.Serialize(logObj);
                // The static lock keeps lines from two executors or threads from interleaving in
                // the file.
                lock (_logLock)
                {
                    File.AppendAllText(file, logLine + Environment.NewLine, Encoding.UTF8);
                }
            }
            catch { }
        }

        /// <summary>大脑定义的工具名称入口（重载）</summary>
        public Dictionary<string, object> Execute(string action, Dictionary<string, object> args)
        {
            // Plain alias; everything happens in ExecuteTool.
            return ExecuteTool(action, args);
        }

        /// <summary>
        /// 根据工具名称（action）及其参数（args）执行前端大脑发来的逆向工具调用。
        /// 前置执行绝对参数合法性校验和结构过滤。
        /// </summary>
        public Dictionary<string, object> ExecuteTool(string action, Dictionary<string, object> args)
        {
            // A null argument dictionary is treated as empty, so tools without parameters pass
            // validation.
            if (args == null) args = new Dictionary<string, object>();

            // Covers validation and the handler; the elapsed time goes into the log line.
            var sw = Stopwatch.StartNew();

            // ========================================
            // 【绝对参数拦截】
            // ========================================
            if (!TOOL_ALLOWED_PARAMS.ContainsKey(action))
            {
                // Unknown tool names are refused with the full list of valid names, so the caller
                // can correct itself.
                var resDict = new Dictionary<string, object> {
                    { "ok", false },
                    { "reason", "UNKNOWN_TOOL" },
                    { "error", "客户端拦截：未知工具 [" + action + "]。合法工具仅限: [" + string.Join(", ", TOOL_ALLOWED_PARAMS.Keys) + "]" }
                };
                // Every early exit truncates the result, logs it and returns that same dictionary.
                var resTrunc = TruncateResult(resDict);
                LogSessionStep(action, args, _serializer.Serialize(resTrunc), sw.ElapsedMilliseconds, IsGameInForeground());
                return resTrunc;
            }

            // From here the lookup cannot fail, because an unknown action has already returned.
            var allowed = TOOL_ALLOWED_PARAMS[action];
            var unknownParams = new List<string>();
            // Only extra keys are rejected; missing keys are not checked here. A required key that
            // is absent, such as value for scan_value, makes the handler throw, which becomes
            // EXEC_ERROR. Key matching is case-sensitive, so "Value" counts as unknown.
            foreach (var key in args.Keys)
            {
                if (!allowed.Contains(key))
                {
                    unknownParams.Add(key);
                }
            }

            // All unknown keys are reported together, with the allowed set for that tool.
            if (unknownParams.Count > 0)
            {
                var resDict = new Dictionary<string, object> {
                    { "ok", false },
                    { "reason", "INVALID_PARAMS" },
                    { "error", "客户端拦截：工具 [" + action + "] 存在未定义参数 [" + string.Join(", ", unknownParams.ToArray()) + "]。合法参数仅限: [" + string.Join(", ", allowed) + "]" }
                };
                var resTrunc = TruncateResult(resDict);
                LogSessionStep(action, args, _serializer.Serialize(resTrunc), sw.ElapsedMilliseconds, IsGameInForeground());
                return resTrunc;
            }
            // ========================================

            // 安全拦截进程保护
            if (!string.IsNullOrEmpty(ProcessName) && ForbiddenProcesses.Contains(ProcessName))
            {
                // The blocked-process check runs after parameter validation and before any handler
                // touches memory.
                var resDict = new Dictionary<string, object>
                {
                    { "ok", false },
                    { "reason", "FORBIDDEN_PROCESS" },
                    { "error", "不允许对系统关键进程执行内存操作: " + ProcessName }
                };
                var resTrunc = TruncateResult(resDict);
                LogSessionStep(action, args, _serializer.Serialize(resTrunc), sw.ElapsedMilliseconds, IsGameInForeground());
                return resTrunc;
            }

            // 二次反作弊过滤校验
            string acName;
            // The anti-cheat probe runs on every call, not once per session.
            if (CheckAntiCheat(out acName))
            {
                var resDict = new Dictionary<string, object>
                {
                    { "ok", false },
                    { "reason", "ANTI_CHEAT_DETECTED" },
                    { "error", "该游戏带反作弊保护，仅支持单机游戏: " + acName }
                };
                var resTrunc = TruncateResult(resDict);
                LogSessionStep(action, args, _serializer.Serialize(resTrunc), sw.ElapsedMilliseconds, IsGameInForeground());
                return resTrunc;
            }

            // Filled by exactly one case of the switch or by the catch.
            Dictionary<string, object> result = null;
            try
            {
                // Each case forwards to one handler; handlers do their own argument parsing and
                // range limits.
                switch (action)
                {
                    // get_context takes no arguments and also re-attaches when the process was
                    // restarted.
                    case "get_context":
                        result = ExecuteGetContext();
                        break;
                    // ask_user performs no waiting itself; it echoes the question with waitingUser
                    // set for the caller to act on.
                    case "ask_user":
                        result = ExecuteAskUser(args);
                        break;
                    case "scan_value":
                        result = ExecuteScanValue(args);
                        break;
                    case "scan_unknown":
                        result = ExecuteScanUnknown(args);
                        break;
                    case "refine_value":
                        result = ExecuteRefineValue(args);
                        break;
                    case "refine_relative":
                        result = ExecuteRefineRelative(args);
                        break;
                    case "watch_changes":
                        result = ExecuteWatchChanges(args);
                        break;
                    case "track_progress":
                        result = ExecuteTrackProgress(args);
                        break;
                    // wait_for_activity can block for minutes and then runs a whole track_progress
                    // inside the same call.
                    case "wait_for_activity":
                        result = ExecuteWaitForActivity(args);
                        break;
                    case "read_candidates":
                        result = ExecuteReadCandidates(args);
                        break;
                    case "test_write":
                        result = ExecuteTestWrite(args);
                        break;
                    case "restore_write":
                        result = ExecuteRestoreWrite(args);
                        break;
                    case "find_pointer":
                        result = ExecuteFindPointer(args);
                        break;
                    case "verify_lock":
                        result = ExecuteVerifyLock(args);
                        break;
                    case "find_writers":
                        result = ExecuteFindWriters(args);
                        break;
                    case "read_code":
                        result = ExecuteReadCode(args);
                        break;
                    case "trace_writer":
                        result = ExecuteTraceWriter(args);
                        break;
                    // patch_code changes the target's code; its records are reverted later by
                    // finish, Dispose or the reset methods unless adopted.
                    case "patch_code":
                        result = ExecutePatchCode(args);
                        break;
                    case "unpatch":
                        result = ExecuteUnpatch(args);
                        break;
                    // add_feature reads state left by earlier tools: patches, pointers, scans or
                    // test writes.
                    case "add_feature":
                        result = ExecuteAddFeature(args);
                        break;
                    case "remove_feature":
                        result = ExecuteRemoveFeature(args);
                        break;
                    case "say":
                        result = ExecuteSay(args);
                        break;
                    case "capture_screen":
                        result = ExecuteCaptureScreen(args);
                        break;
                    case "pe_info":
                        result = ExecutePeInfo(args);
                        break;
                    case "pe_search_strings":
                        result = ExecutePeSearchStrings(args);
                        break;
                    case "pe_find_xrefs":
                        result = ExecutePeFindXrefs(args);
                        break;
                    case "pe_disasm":
                        result = ExecutePeDisasm(args);
                        break;
                    case "pe_read_bytes":
                        result = ExecutePeReadBytes(args);
                        break;
                    case "pe_find_vtable":
                        result = ExecutePeFindVtable(args);
                        break;
                    case "read_pointer_chain":
                        result = ExecuteReadPointerChain(args);
                        break;
                    // finish reverts unadopted test writes and patches before listing the
                    // features.
                    case "finish":
                        result = ExecuteFinish(args);
                        break;
                    // Reached only if a whitelisted name had no case; as listed, every whitelisted
                    // name has one.
                    default:
                        result = TruncateResult(new Dictionary<string, object> { { "ok", false }, { "reason", "UNKNOWN_ACTION" }, { "error", "未知工具: " + action } });
                        break;
                }
            }
            catch (Exception ex)
            {
                // Any exception from a handler, such as a missing key or a failed conversion,
                // becomes EXEC_ERROR carrying the exception message; session changes made before
                // the throw remain.
                result = TruncateResult(new Dictionary<string, object> { { "ok", false }, { "reason", "EXEC_ERROR" }, { "error", "执行工具异常: " + ex.Message } });
            }

            sw.Stop();
            // The log entry uses the same serialized result that is returned, measured after the
            // handler finished.
            LogSessionStep(action, args, _serializer.Serialize(result), sw.ElapsedMilliseconds, IsGameInForeground());
            return result;
        }

        /// <summary>
        /// 检查已附加的进程是否仍在运行，否则按进程名重新附加
        /// </summary>
        private void EnsureAttachedIfRunning()
        {
            // _engine is never null here because the constructor rejects null.
            if (_engine == null) return;
            // An attached pid whose process still runs ends the method early; an exited process or
            // a lookup exception falls through to Detach.
            if (_engine.AttachedPid > 0)
            {
                try
                {
                    // GetProcessById throws when no process has that pid, which the empty catch
                    // turns into a detach.
                    var p = Process.GetProcessById(_engine.AttachedPid);
                    if (!p.HasExited) return;
                }
                catch { }
                _engine.Detach();
            }

            // Lookup order is the configured ProcessName, then a name derived from
            // MainExecutablePath.
            string lookup = ProcessName;
            if (string.IsNullOrEmpty(lookup) && !string.IsNullOrEmpty(MainExecutablePath))
            {
                lookup = LocalBinaryAnalyzer.GetProcessLookupName(MainExecutablePath);
            }

            if (!string.IsNullOrEmpty(lookup))
            {
                string errMsg;
                // The attach result and message are ignored; callers read AttachedPid afterwards
                // to see whether it worked.
                _engine.Attach(lookup, out errMsg);
            }
        }

        private Dictionary<string, object> ExecuteGetContext()
        {
            // Re-attaching first means a game restarted since the last call reports its new pid.
            EnsureAttachedIfRunning();

            var obj = new Dictionary<string, object>();
            obj["ok"] = true;
            // isRunning and offlineStaticMode are always opposites, both taken from AttachedPid.
            obj["isRunning"] = _engine.AttachedPid > 0;
            obj["offlineStaticMode"] = _engine.AttachedPid <= 0;
            obj["mainExecutable"] = MainExecutablePath ?? "";
            obj["gameDirectory"] = GameDirectory ?? "";
            obj["is64Bit"] = !_engine.IsTarget32Bit();
            obj["pid"] = _engine.AttachedPid;
            // Prefers the name of the process actually attached, then the configured name.
            obj["processName"] = _engine.AttachedProcessName ?? ProcessName ?? "";
            obj["gameName"] = GameName ?? "";
            obj["engine"] = "Native";

            if (_engine.AttachedPid > 0)
            {
                try
                {
                    // Disposed by using, unlike the Process object in EnsureAttachedIfRunning.
                    using (var p = Process.GetProcessById(_engine.AttachedPid))
                    {
                        // Bytes to megabytes with one decimal: 1,610,612,736 bytes becomes 1536.0.
                        obj["workingSetMB"] = Math.Round(p.WorkingSet64 / 1024.0 / 1024.0, 1);
                        try
                        {
                            // MainModule can throw, for example across process bitness or access
                            // rights, so it has its own catch and the rest of the context is still
                            // returned.
                            string realPath = p.MainModule != null ? p.MainModule.FileName : "";
                            if (!string.IsNullOrEmpty(realPath))
                            {
                                obj["attachedExePath"] = realPath;
                                // When the real path is known, it replaces the configured main
                                // executable so later static analysis follows the running image.
                                obj["mainExecutable"] = realPath; // 在线分析强校验：如果进程在运行，工具链锁定真实进程主模块
                            }
                        }
                        catch { }

                        try
                        {
                            // Counts every running process with the same name, the attached one
                            // included.
                            var sameProcesses = Process.GetProcessesByName(p.ProcessName);
                            obj["sameNameProcessCount"] = sameProcesses.Length;
                            if (sameProcesses.Length > 1)
                            {
                                obj["multiProcessWarning"] = "检测到 " + sameProcesses.Length + " 个同名进程(" + p.ProcessName + ")，已自动按内存占用最大附加真实游戏本体 PID=" + _engine.AttachedPid + "；静态逆向请以 attachedExePath 为准，避免误分析启动壳！";
                            }
                            // Each Process object from GetProcessesByName is disposed, one by one.
                            foreach (var sp in sameProcesses) { try { sp.Dispose(); } catch { } }
                        }
                        catch { }
                    }
                }
                catch { }
            }

            // Stays empty when nothing is attached, so offline callers get an empty module list.
            var moduleList = new List<Dictionary<string, object>>();
            if (_engine.AttachedPid > 0)
            {
                var mods = _engine.EnumerateModules(_engine.AttachedPid);
                // Tuples are name, base address, size and, as read elsewhere, file path.
                var sorted = new List<Tuple<string, IntPtr, int, string>>();
                var others = new List<Tuple<string, IntPtr, int, string>>();

                foreach (var m in mods)
                {
                    // A null name becomes an empty string so the string tests below cannot throw.
                    string name = (m.Item1 ?? "").ToLowerInvariant();
                    if (name.Equals("d3d9.dll", StringComparison.OrdinalIgnoreCase))
                    {
                        // d3d9.dll goes to the very front; if several match, the last one seen
                        // ends up first.
                        sorted.Insert(0, m);
                    }
                    else if (name.StartsWith("d3d") || name.StartsWith("dxgi") || name.StartsWith("opengl") || name.StartsWith("vulkan") ||
                             name.Contains("game") || name.Contains("testtarget"))
                    {
                        // Graphics-API modules and names containing "game" or "testtarget" follow
                        // in enumeration order.
                        sorted.Add(m);
                    }
                    else
                    {
                        others.Add(m);
                    }
                }
                // All remaining modules keep their enumeration order after the preferred ones.
                sorted.AddRange(others);

                foreach (var m in sorted)
                {
                    // Base addresses are upper-case hex with a 0x prefix; size stays a plain
                    // number.
                    moduleList.Add(new Dictionary<string, object>
                    {
                        { "name", m.Item1 },
                        { "base", "0x" + m.Item2.ToInt64().ToString("X") },
                        { "size", m.Item3 }
                    });
                }
            }
            // Order matters because TruncateResult removes modules from the end, down to ten, when
            // the result is too large, so the front-loaded modules survive.
            obj["modules"] = moduleList;
            return TruncateResult(obj);
        }

        private Dictionary<string, object> ExecuteAskUser(Dictionary<string, object> args)
        {
            // A missing question becomes an empty string and the expected answer kind defaults to
            // "text".
            string question = args.ContainsKey("question") ? Convert.ToString(args["question"]) : "";
            string expect = args.ContainsKey("expect") ? Convert.ToString(args["expect"]) : "text";

            var res = new Dictionary<string, object> {
                { "ok", true },
                { "question", question },
                { "expect", expect },
                { "waitingUser", true }
            };
            return TruncateResult(res);
        }

        private Dictionary<string, object> ExecuteScanValue(Dictionary<string, object> args)
        {
            double exactVal = Convert.ToDouble(args["value"]);

            // Anything other than int32, float or double, including the default "auto", selects
            // SmartResource with an Int32 session type.
            string typeStr = args.ContainsKey("type") ? Convert.ToString(args["type"]).ToLowerInvariant() : "auto";
            ScanMode scanMode = ScanMode.SmartResource;
            ScanValueType vt = ScanValueType.Int32;
            if (typeStr == "int32")
            {
                scanMode = ScanMode.Int32Exact;
                vt = ScanValueType.Int32;
            }
            else if (typeStr == "float")
            {
                scanMode = ScanMode.FloatExact;
                vt = ScanValueType.Float;
            }
            else if (typeStr == "double")
            {
                scanMode = ScanMode.DoubleRange; // 双精度浮点建议在 DoubleRange 下进行初始扫描
                vt = ScanValueType.Double;
            }
            else
            {
                scanMode = ScanMode.SmartResource;
                vt = ScanValueType.Int32;
            }

            long elapsed;
            long memKb;
            // The engine returns the first-pass candidate list; elapsed time and memory use are
            // passed back to the caller.
            var res = _engine.FirstScanExact(exactVal, scanMode, out elapsed, out memKb);

            // Eight hex characters of a fresh GUID form the id, for example "scan_3f9a0c21".
            string scanId = "scan_" + Guid.NewGuid().ToString("N").Substring(0, 8);
            // The session keeps Items and no snapshots, so later relative refines take the
            // item-list path.
            var session = new ScanSession { ScanId = scanId, ValueType = vt, Mode = scanMode, Items = res };
            _scans[scanId] = session;

            var samples = new List<Dictionary<string, object>>();
            // At most ten samples go back; the full list stays in the session for indexing by
            // later tools.
            for (int i = 0; i < Math.Min(10, res.Count); i++)
            {
                samples.Add(new Dictionary<string, object>
                {
                    { "index", i },
                    { "addressHex", res[i].AddressHex },
                    { "value", res[i].NumericValue }
                });
            }

            var obj = new Dictionary<string, object> {
                { "ok", true },
                { "scanId", scanId },
                { "count", res.Count },
                { "samples", samples },
                { "elapsedMs", elapsed },
                { "memoryKb", memKb }
            };

            return TruncateResult(obj);
        }

        private Dictionary<string, object> ExecuteScanUnknown(Dictionary<string, object> args)
        {
            // Defaults to float, and any unrecognised type also stays float.
            string typeStr = args.ContainsKey("type") ? Convert.ToString(args["type"]).ToLowerInvariant() : "float";
            ScanValueType vt = ScanValueType.Float;
            if (typeStr == "int32") vt = ScanValueType.Int32;
            else if (typeStr == "double") vt = ScanValueType.Double;

            string invalidatedScanId = null;
            // Keeps at most two snapshot sets alive: with ids A and B listed, a third call evicts
            // A and adds C, leaving B and C.
            if (_snapshotOrder.Count >= 2)
            {
                invalidatedScanId = _snapshotOrder[0];
                _snapshotOrder.RemoveAt(0);
                if (_scans.ContainsKey(invalidatedScanId))
                {
                    // The evicted session stays known, but its snapshots and region matches are
                    // released, so a later refine on it has only its Items to work with.
                    _scans[invalidatedScanId].Snapshots = null;
                    _scans[invalidatedScanId].RegionMatches = null;
                }
            }

            // Foreground is sampled before and after the snapshot; the game counts as in front if
            // either sample says so.
            bool beforeFg = IsGameInForeground();
            long elapsed;
            long memKb;
            // Returns the snapshot set, time taken and memory used.
            var snaps = _engine.CreateMemorySnapshots(out elapsed, out memKb);
            bool afterFg = IsGameInForeground();
            bool gameFg = beforeFg || afterFg;

            string scanId = "scan_" + Guid.NewGuid().ToString("N").Substring(0, 8);
            // The id is recorded only after the snapshot exists, so eviction counting matches real
            // snapshot sets.
            _snapshotOrder.Add(scanId);

            // Items starts as an empty list, so the session counts as snapshot-based until a
            // refine fills Items or RegionMatches.
            var session = new ScanSession { ScanId = scanId, ValueType = vt, Mode = ScanMode.SmartResource, Snapshots = snaps };
            _scans[scanId] = session;

            var obj = new Dictionary<string, object>
            {
                { "ok", true },
                { "scanId", scanId },
                { "count", snaps.Count },
                { "elapsedMs", elapsed },
                { "memoryKb", memKb },
                { "gameForeground", gameFg }
            };
            // The caller learns which older scan id can no longer refine from snapshots.
            if (invalidatedScanId != null)
            {
                obj["invalidatedScanId"] = invalidatedScanId;
                obj["notice"] = string.Format("已达快照上限(2份)，最早的快照 {0} 已释放失效", invalidatedScanId);
            }
            if (!gameFg)
            {
                obj["warning"] = "游戏窗口不在前台，若游戏支持失焦暂停，建议切回游戏并使用 watch_changes";
            }
            return TruncateResult(obj);
        }

        private Dictionary<string, object> ExecuteRefineValue(Dictionary<string, object> args)
        {
            // Convert.ToString turns a missing id value into an empty string, which then fails the
            // lookup below.
            string scanId = Convert.ToString(args["scanId"]);
            if (!_scans.ContainsKey(scanId))
                return TruncateResult(new Dictionary<string, object> { { "ok", false }, { "error", "未找到搜索会话: " + scanId } });

            double exactVal = Convert.ToDouble(args["value"]);
            var session = _scans[scanId];
            // Filters the stored candidates with the session's original mode against the new
            // value.
            var refined = _engine.NextScan(session.Items, exactVal, session.Mode);
            // The refined list replaces the old one; earlier candidates are not kept.
            session.Items = refined;

            var samples = new List<Dictionary<string, object>>();
            for (int i = 0; i < Math.Min(10, refined.Count); i++)
            {
                samples.Add(new Dictionary<string, object>
                {
                    { "index", i },
                    { "addressHex", refined[i].AddressHex },
                    { "value", refined[i].NumericValue }
                });
            }

            var obj = new Dictionary<string, object> {
                { "ok", true },
                { "scanId", scanId },
                { "count", refined.Count },
                { "samples", samples }
            };
            return TruncateResult(obj);
        }

        private Dictionary<string, object> ExecuteRefineRelative(Dictionary<string, object> args)
        {
            string scanId = Convert.ToString(args["scanId"]);
            if (!_scans.ContainsKey(scanId))
                return TruncateResult(new Dictionary<string, object> { { "ok", false }, { "error", "未找到搜索会话: " + scanId } });

            // direction is read first; change is accepted as an alias when direction is absent or
            // null.
            string dirStr = "";
            if (args.ContainsKey("direction") && args["direction"] != null)
                dirStr = Convert.ToString(args["direction"]).ToLowerInvariant();
            else if (args.ContainsKey("change") && args["change"] != null)
                dirStr = Convert.ToString(args["change"]).ToLowerInvariant();

            // Any other text, empty included, means Increased: "up" gives Increased.
            RelativeFilter relFilter = RelativeFilter.Increased;
            if (dirStr == "decreased") relFilter = RelativeFilter.Decreased;
            else if (dirStr == "changed") relFilter = RelativeFilter.Changed;
            else if (dirStr == "unchanged") relFilter = RelativeFilter.Unchanged;

            var session = _scans[scanId];
            var samples = new List<Dictionary<string, object>>();
            long elapsed;
            long totalMatched = 0;
            string noticeMessage = null;

            // Three paths follow from the session state: a first pass over raw snapshots, later
            // passes over the region matches that pass left, or a plain item list from an exact
            // scan.
            if (session.IsSnapshotBased)
            {
                // Compares current memory with the stored snapshots for the session's value type.
                var refineRes = _engine.RefineFromSnapshotsBitmap(session.Snapshots, session.ValueType, relFilter);
                session.RegionMatches = refineRes.RegionMatches;
                session.TotalMatches = refineRes.TotalMatches;
                // Items receives only the samples the engine returned, while TotalMatches holds
                // the full count, so index-based tools can only address those samples.
                session.Items = refineRes.Samples;
                totalMatched = refineRes.TotalMatches;
                elapsed = refineRes.ElapsedMs;
                noticeMessage = refineRes.NoticeMessage;

                // Sample indexes are positions in the new Items list, which is what test_write and
                // find_pointer expect.
                foreach (var item in refineRes.Samples)
                {
                    samples.Add(new Dictionary<string, object>
                    {
                        { "index", samples.Count },
                        { "addressHex", item.AddressHex },
                        { "value", item.NumericValue }
                    });
                }
            }
            else if (session.RegionMatches != null && session.RegionMatches.Count > 0)
            {
                // Later passes refine the engine's own per-region match sets instead of full
                // snapshots.
                var refineRes = _engine.RefineFromRegionMatches(session.RegionMatches, relFilter);
                session.RegionMatches = refineRes.RegionMatches;
                session.TotalMatches = refineRes.TotalMatches;
                session.Items = refineRes.Samples;
                totalMatched = refineRes.TotalMatches;
                elapsed = refineRes.ElapsedMs;
                noticeMessage = refineRes.NoticeMessage;

                foreach (var item in refineRes.Samples)
                {
                    samples.Add(new Dictionary<string, object>
                    {
                        { "index", samples.Count },
                        { "addressHex", item.AddressHex },
                        { "value", item.NumericValue }
                    });
                }
            }
            else
            {
                // The item-list path reads every candidate again; its count is just the list size.
                var refined = _engine.RefineCandidatesRelative(session.Items, relFilter, out elapsed);
                session.Items = refined;
                totalMatched = refined.Count;
                for (int i = 0; i < Math.Min(10, refined.Count); i++)
                {
                    samples.Add(new Dictionary<string, object>
                    {
                        { "index", i },
                        { "addressHex", refined[i].AddressHex },
                        { "value", refined[i].NumericValue }
                    });
                }
            }

            // count is the total match count, which can be far larger than the number of samples.
            var obj = new Dictionary<string, object> {
                { "ok", true },
                { "scanId", scanId },
                { "count", totalMatched },
                { "samples", samples },
                { "elapsedMs", elapsed }
            };
            // Engine notices are passed through only when present.
            if (!string.IsNullOrEmpty(noticeMessage))
            {
                obj["notice"] = noticeMessage;
            }
            return TruncateResult(obj);
        }

        /// <summary>
        /// 若游戏不在前台且悬浮面板处于展开状态，最多等待 5 秒并倒计时提示玩家切回游戏窗口。
        /// </summary>
        private void WaitForGameFocusIfPanelOpen()
        {
            try
            {
                // Returns at once when the game already has focus; without an attached process
                // this test can never pass, so the wait runs its full length while the panel stays
                // expanded.
                if (_engine != null && _engine.AttachedPid > 0 && UwpWindowHelper.IsProcessInForeground(_engine.AttachedPid)) return;

                // 5000 ms in 200 ms steps gives at most 25 passes.
                int maxWaitMs = 5000;
                int waitedMs = 0;
                // The wait also ends as soon as the overlay is gone or no longer expanded.
                while (waitedMs < maxWaitMs && OverlayHudWindow.CurrentInstance != null && OverlayHudWindow.CurrentInstance.CurrentState == BubbleState.Expanded)
                {
                    if (_engine != null && _engine.AttachedPid > 0 && UwpWindowHelper.IsProcessInForeground(_engine.AttachedPid)) break;

                    // Remaining time rounded up and never below 1: after 0 ms it shows
                    // (5000+999)/1000 = 5, after 4200 ms it shows (800+999)/1000 = 1.
                    int remSec = Math.Max(1, (maxWaitMs - waitedMs + 999) / 1000);
                    OnCountdownTick?.Invoke("请切回游戏窗口（" + remSec + " 秒后自动开始）", remSec);
                    // The countdown callback fires before each 200 ms sleep.
                    Thread.Sleep(200);
                    waitedMs += 200;
                }
            }
            catch { }
        }

        private Dictionary<string, object> ExecuteWatchChanges(Dictionary<string, object> args)
        {
            // Waits for focus before even checking the scan id.
            WaitForGameFocusIfPanelOpen();
            string scanId = Convert.ToString(args["scanId"]);
            if (!_scans.ContainsKey(scanId))
                return TruncateResult(new Dictionary<string, object> { { "ok", false }, { "error", "未找到搜索会话: " + scanId } });

            // Defaults to "changed"; any unrecognised text still falls to Increased below.
            string dirStr = args.ContainsKey("direction") ? Convert.ToString(args["direction"]).ToLowerInvariant() : "changed";
            RelativeFilter relFilter = RelativeFilter.Increased;
            if (dirStr == "decreased") relFilter = RelativeFilter.Decreased;
            else if (dirStr == "changed") relFilter = RelativeFilter.Changed;
            else if (dirStr == "unchanged") relFilter = RelativeFilter.Unchanged;

            // A value that fails to parse sets seconds to 0 through TryParse, which the lower
            // clamp then raises to 1, not to the default 5.
            int seconds = 5;
            if (args.ContainsKey("seconds") && args["seconds"] != null)
            {
                int.TryParse(Convert.ToString(args["seconds"]), out seconds);
            }
            // Sampling time is limited to 1 through 30 seconds.
            if (seconds < 1) seconds = 1;
            if (seconds > 30) seconds = 30;

            // An unparsable value also becomes 0 and then 1, not the default 3; the range is 1
            // through 10.
            int samples = 3;
            if (args.ContainsKey("samples") && args["samples"] != null)
            {
                int.TryParse(Convert.ToString(args["samples"]), out samples);
            }
            if (samples < 1) samples = 1;
            if (samples > 10) samples = 10;

            // Delay ranges 0 through 10 seconds; an unparsable value becomes 0, meaning no delay.
            int delaySeconds = 3;
            if (args.ContainsKey("delaySeconds") && args["delaySeconds"] != null)
            {
                int.TryParse(Convert.ToString(args["delaySeconds"]), out delaySeconds);
            }
            if (delaySeconds < 0) delaySeconds = 0;
            if (delaySeconds > 10) delaySeconds = 10;

            // One tick per second gives the player time to switch back; a last tick with 0 marks
            // the start of sampling.
            if (delaySeconds > 0)
            {
                for (int countSec = delaySeconds; countSec > 0; countSec--)
                {
                    OnCountdownTick?.Invoke("请在 " + countSec + " 秒内切回游戏，并让建造/推进继续进行", countSec);
                    Thread.Sleep(1000);
                }
                OnCountdownTick?.Invoke("采样中，请保持游戏运行...", 0);
            }

            var session = _scans[scanId];

            // Derive interval from seconds/samples to limit worst-case
            int intervalMs = seconds * 1000 / samples;
            // 100 ms is the shortest gap allowed between refines.
            if (intervalMs < 100) intervalMs = 100;

            // totalElapsedMs counts only slices spent with the game in front, totalSamplingMs
            // counts all slices; their ratio decides gameForeground.
            long totalElapsedMs = 0;
            long totalSamplingMs = 0;
            Stopwatch totalSw = Stopwatch.StartNew();
            string localNoticeMessage = null;

            long elapsed;

            // Keep a copy of last non-empty candidates for handover
            List<ScanResultItem> lastNonEmptyItems = session.Items != null ? new List<ScanResultItem>(session.Items) : null;
            long lastNonEmptyTotal = session.TotalMatches;
            bool targetFinished = false;

            // Each sample sleeps one interval, then refines once; the loop can stop early when a
            // refine leaves nothing.
            for (int s = 0; s < samples; s++)
            {
                // Memory sampling: sliced sleep while counting foreground time
                int slept = 0;
                while (slept < intervalMs)
                {
                    // 50 ms slices, with the last slice shortened so the total equals the interval
                    // exactly.
                    int chunk = Math.Min(50, intervalMs - slept);
                    if (IsGameInForeground())
                    {
                        totalElapsedMs += chunk;
                    }
                    totalSamplingMs += chunk;
                    Thread.Sleep(chunk);
                    slept += chunk;
                }

                // Save current non-empty candidates before refinement
                if (session.Items != null && session.Items.Count > 0)
                {
                    // Saved before the refine so an empty result can be undone.
                    lastNonEmptyItems = new List<ScanResultItem>(session.Items);
                    lastNonEmptyTotal = session.TotalMatches;
                }

                // Same three-way choice as refine_relative; after the first snapshot pass
                // RegionMatches is filled, so later samples take the region path.
                if (session.IsSnapshotBased)
                {
                    var refineRes = _engine.RefineFromSnapshotsBitmap(session.Snapshots, session.ValueType, relFilter);
                    session.RegionMatches = refineRes.RegionMatches;
                    session.TotalMatches = refineRes.TotalMatches;
                    session.Items = refineRes.Samples;
                    localNoticeMessage = refineRes.NoticeMessage;
                }
                else if (session.RegionMatches != null && session.RegionMatches.Count > 0)
                {
                    var refineRes = _engine.RefineFromRegionMatches(session.RegionMatches, relFilter);
                    session.RegionMatches = refineRes.RegionMatches;
                    session.TotalMatches = refineRes.TotalMatches;
                    session.Items = refineRes.Samples;
                    localNoticeMessage = refineRes.NoticeMessage;
                }
                else
                {
                    // The engine's elapsed time is discarded; the method reports its own stopwatch
                    // instead.
                    List<ScanResultItem> refined = _engine.RefineCandidatesRelative(session.Items, relFilter, out elapsed);
                    session.Items = refined;
                    session.TotalMatches = session.Items.Count;
                }

                // Handle 0-match sample: target finished detection
                if (session.TotalMatches == 0 && (session.Items == null || session.Items.Count == 0))
                {
                    if (lastNonEmptyItems != null && lastNonEmptyItems.Count > 0)
                    {
                        // Restore last non-empty candidates
                        session.Items = lastNonEmptyItems;
                        session.TotalMatches = lastNonEmptyTotal;
                        targetFinished = true;
                    }
                    // Ends sampling whether or not there was something to restore.
                    break;
                }
            }

            totalSw.Stop();

            // The game counts as in front when at least half the slices were: 2600 of 5000 ms
            // gives 5200 >= 5000, so true.
            bool gameFg = totalSamplingMs > 0 && (totalElapsedMs * 2 >= totalSamplingMs);

            var list = new List<Dictionary<string, object>>();
            // Prefers the engine's total; the list size is used when no total was recorded.
            long resultCount = session.TotalMatches > 0 ? session.TotalMatches : (session.Items != null ? session.Items.Count : 0);
            // Above two million matches no samples are listed, only the count.
            if (resultCount <= 2000000 && session.Items != null)
            {
                int added = 0;
                for (int i = 0; i < session.Items.Count; i++)
                {
                    var item = session.Items[i];
                    // Implausible floats are skipped in the listing, but index stays the position
                    // in Items so it can be passed to test_write.
                    if (item.ValueType == ScanValueType.Float && !IsValidGameFloat(item.NumericValue))
                    {
                        continue;
                    }
                    list.Add(new Dictionary<string, object>
                    {
                        { "index", i },
                        { "addressHex", item.AddressHex },
                        { "value", item.NumericValue }
                    });
                    added++;
                    // At most ten valid samples are listed.
                    if (added >= 10) break;
                }
            }

            var resObj = new Dictionary<string, object> {
                { "ok", true },
                { "scanId", scanId },
                { "count", targetFinished ? 0 : resultCount },
                { "samples", list },
                { "elapsedMs", totalSw.ElapsedMilliseconds },
                { "gameForeground", gameFg }
            };

            if (targetFinished)
            {
                resObj["targetFinished"] = true;
                // Reports the restored total, or the list size when no total was kept.
                resObj["previousCount"] = lastNonEmptyTotal > 0 ? lastNonEmptyTotal : (lastNonEmptyItems != null ? lastNonEmptyItems.Count : 0);
                resObj["warning"] = "目标可能已结束（如建筑完工），上一轮候选已完整保留。请开始新的建造后用 continue 继续。";
            }
            if (!string.IsNullOrEmpty(localNoticeMessage))
            {
                resObj["notice"] = localNoticeMessage;
            }
            // The foreground warning applies only when the target did not finish, so it never
            // replaces the finish warning.
            if (!gameFg && !targetFinished)
            {
                resObj["warning"] = "游戏在前台时间不足一半，游戏可能处于暂停，结果不可信";
                resObj["fgDiagnostics"] = GetCurrentForegroundDiagnostics();
            }
            return TruncateResult(resObj);
        }

        private Dictionary<string, object> ExecuteTrackProgress(Dictionary<string, object> args)
        {
            // Waits for focus before the streaming scan begins.
            WaitForGameFocusIfPanelOpen();
            string typeStr = args.ContainsKey("type") ? Convert.ToString(args["type"]).ToLowerInvariant() : "auto";
            string dirStr = args.ContainsKey("direction") ? Convert.ToString(args["direction"]).ToLowerInvariant() : "increased";
            // Only "decreased" reverses the direction; any other text counts as increasing.
            bool isDecrease = dirStr == "decreased";

            // Range 3 through 30 seconds; an unparsable value becomes 0 and is raised to 3.
            int maxSeconds = 15;
            if (args.ContainsKey("maxSeconds") && args["maxSeconds"] != null)
                int.TryParse(Convert.ToString(args["maxSeconds"]), out maxSeconds);
            if (maxSeconds < 3) maxSeconds = 3;
            if (maxSeconds > 30) maxSeconds = 30;

            // Range 1 through 20; an unparsable value becomes 0 and is raised to 1.
            int targetCount = 5;
            if (args.ContainsKey("targetCount") && args["targetCount"] != null)
                int.TryParse(Convert.ToString(args["targetCount"]), out targetCount);
            if (targetCount < 1) targetCount = 1;
            if (targetCount > 20) targetCount = 20;

            // "auto", the default, becomes Unknown for the engine; other unrecognised types become
            // Float.
            ScanValueType vt = ScanValueType.Float;
            if (typeStr == "int32") vt = ScanValueType.Int32;
            else if (typeStr == "double") vt = ScanValueType.Double;
            else if (typeStr == "auto") vt = ScanValueType.Unknown;

            var totalSw = Stopwatch.StartNew();
            long totalElapsedMs = 0;
            long totalSamplingMs = 0;
            // Times only the streaming scan; it is reported as snapshotMs.
            var samplingSw = Stopwatch.StartNew();

            string scanId = "scan_" + Guid.NewGuid().ToString("N").Substring(0, 8);
            // Appended to the snapshot order without evicting anything, so later scan_unknown
            // calls may evict this id.
            _snapshotOrder.Add(scanId);

            RelativeFilter relFilter = isDecrease ? RelativeFilter.Decreased : RelativeFilter.Increased;
            // In auto mode the filter becomes Changed whatever direction was given.
            if (typeStr == "auto") relFilter = RelativeFilter.Changed;

            // The result supplies the starting candidates and the coverage figures returned at the
            // end.
            var streamingRes = _engine.StreamingRelativeScan(vt, relFilter, 256, 300, null);

            samplingSw.Stop();
            long snapshotElapsedMs = samplingSw.ElapsedMilliseconds;

            // Unknown is stored as Float so later tools get a concrete type.
            var session = new ScanSession { ScanId = scanId, ValueType = vt == ScanValueType.Unknown ? ScanValueType.Float : vt, Mode = ScanMode.SmartResource, Items = streamingRes.Candidates };
            _scans[scanId] = session;

            var phase4Sw = Stopwatch.StartNew();
            // A working copy; the loop narrows it, and the session points at the narrowed list.
            List<ScanResultItem> dynamicItems = new List<ScanResultItem>(streamingRes.Candidates);
            List<ScanResultItem> lastNonEmptyItems = new List<ScanResultItem>();
            // Keyed by address; each history starts with the initial and current value, so it
            // already has two points.
            var rollingHistory = new Dictionary<IntPtr, List<double>>();

            foreach (var item in dynamicItems)
            {
                // A later duplicate address replaces the earlier history.
                rollingHistory[item.Address] = new List<double> { item.InitialNumericValue, item.NumericValue };
            }

            // Two passes per second of maxSeconds, since each pass sleeps 500 ms: 15 s gives at
            // most 30 passes.
            int loops = maxSeconds * 2;
            bool targetFinished = false;

            for (int loop = 0; loop < loops; loop++)
            {
                int slept = 0;

                // 500ms 采样间隔，按 50ms 切片统计前台时间
                while (slept < 500)
                {
                    int sliceMs = Math.Min(50, 500 - slept);
                    if (IsGameInForeground())
                    {
                        totalElapsedMs += sliceMs;
                    }
                    totalSamplingMs += sliceMs;
                    Thread.Sleep(sliceMs);
                    slept += sliceMs;
                }

                if (dynamicItems.Count > 0)
                {
                    // Kept before filtering so a pass that removes everything can be undone.
                    lastNonEmptyItems = new List<ScanResultItem>(dynamicItems);
                }

                List<ScanResultItem> nextItems = new List<ScanResultItem>();

                foreach (var item in dynamicItems)
                {
                    double currentVal;
                    // A candidate whose memory can no longer be read is dropped.
                    if (_engine.TryReadValue(item.Address, item.ValueType, out currentVal))
                    {
                        var hist = rollingHistory[item.Address];
                        // The comparison is with the previous reading, not with the first value.
                        double prevVal = hist[hist.Count - 1];
                        hist.Add(currentVal);
                        // Keeps the 15 most recent readings.
                        if (hist.Count > 15) hist.RemoveAt(0);

                        // Spam/Timer filter check
                        if (ProgressCandidateFilter.IsTimerHistory(hist, 0.5))
                        {
                            continue;
                        }

                        // The filter here is only ever Increased, Decreased or Changed; anything
                        // else would drop every candidate.
                        bool matchesRelativeFilter = false;
                        if (relFilter == RelativeFilter.Increased && currentVal > prevVal)
                        {
                            matchesRelativeFilter = true;
                        }
                        else if (relFilter == RelativeFilter.Decreased && currentVal < prevVal)
                        {
                            matchesRelativeFilter = true;
                        }
                        else if (relFilter == RelativeFilter.Changed && currentVal != prevVal)
                        {
                            matchesRelativeFilter = true;
                        }

                        if (matchesRelativeFilter)
                        {
                            // Updates the shared item in place, so the session and later reads see
                            // the latest value.
                            item.NumericValue = currentVal;
                            nextItems.Add(item);
                        }
                    }
                }

                dynamicItems = nextItems;
                // The session always points at the current narrowed list.
                session.Items = dynamicItems;
                session.TotalMatches = dynamicItems.Count;

                // An empty pass restores the last non-empty list and ends tracking, as in
                // watch_changes.
                if (dynamicItems.Count == 0)
                {
                    if (lastNonEmptyItems.Count > 0)
                    {
                        dynamicItems = lastNonEmptyItems;
                        session.Items = dynamicItems;
                        session.TotalMatches = dynamicItems.Count;
                        targetFinished = true;
                    }
                    break;
                }

                // Converged once 1 through targetCount candidates remain.
                if (dynamicItems.Count >= 1 && dynamicItems.Count <= targetCount)
                    break;

                // Stops 800 ms before the time budget: with 15 s the loop ends once 14,200 ms have
                // passed.
                if (phase4Sw.ElapsedMilliseconds >= maxSeconds * 1000 - 800)
                    break;
            }

            phase4Sw.Stop();
            long samplingMs = phase4Sw.ElapsedMilliseconds;

            var findWriterSw = Stopwatch.StartNew();
            var writers = new List<Dictionary<string, object>>();
            // Writer search runs only when candidates remain.
            if (dynamicItems.Count > 0)
            {
                // Only the first four candidates are handed to the multi-address writer search.
                int TOP_N = Math.Min(4, dynamicItems.Count);
                var targetAddrs = new List<ulong>();
                for (int i = 0; i < TOP_N; i++)
                {
                    targetAddrs.Add((ulong)dynamicItems[i].Address.ToInt64());
                }

                bool is32 = _engine.IsTarget32Bit();
                // Deadline counted from the start of the whole tool call, maxSeconds plus 8 s: 15
                // s gives 23,000 ms.
                long globalDeadline = (maxSeconds + 8) * 1000L;
                long remainingMs = globalDeadline - totalSw.ElapsedMilliseconds;

                // Attempt 1 (Short window: 1.0-3.0s)
                int attempt1Ms = (int)Math.Max(1000, Math.Min(3000, remainingMs - 1000));
                var foundWriters = HardwareBreakpointWatcher.FindWritersMulti(_engine.AttachedPid, targetAddrs, is32, attempt1Ms, GameDirectory, _engine);

                // Dynamic Attempt 2 (Extended window based on remaining deadline)
                remainingMs = globalDeadline - totalSw.ElapsedMilliseconds;
                // A second, longer attempt runs only when the first found nothing and at least 2 s
                // remain; it lasts min(5000, remaining - 500), so 4000 ms left gives 3500 ms.
                if (foundWriters.Count == 0 && remainingMs >= 2000)
                {
                    int attempt2Ms = (int)Math.Min(5000, remainingMs - 500);
                    foundWriters = HardwareBreakpointWatcher.FindWritersMulti(_engine.AttachedPid, targetAddrs, is32, attempt2Ms, GameDirectory, _engine);
                }

                foreach (var w in foundWriters)
                {
                    // Writers in excluded modules or using stack addressing are dropped before
                    // they get an id, so they cannot be used by later tools.
                    if (ProgressCandidateFilter.IsExcludedWriterModule(w.ModuleName) || ProgressCandidateFilter.IsStackAddressing(w.DisasmText))
                    {
                        continue;
                    }

                    // Kept writers become usable by read_code, trace_writer and patch_code.
                    w.WriterId = "w_" + (_nextWriterNum++);
                    _writers[w.WriterId] = w;

                    writers.Add(new Dictionary<string, object>
                    {
                        { "writerId", w.WriterId },
                        { "module", w.ModuleName },
                        { "offset", "0x" + w.ModuleOffset.ToString("X") },
                        { "hitCount", w.HitCount },
                        { "disasm", w.DisasmText },
                        { "targetAddress", "0x" + w.TargetAddress.ToString("X") }
                    });
                }
            }
            findWriterSw.Stop();
            long findWritersMs = findWriterSw.ElapsedMilliseconds;

            totalSw.Stop();
            long finalTotalMs = totalSw.ElapsedMilliseconds;
            // Same half-the-time rule as watch_changes.
            bool gameFg = totalSamplingMs > 0 && (totalElapsedMs * 2 >= totalSamplingMs);

            var list = new List<Dictionary<string, object>>();
            bool isStillChanging = false;
            for (int i = 0; i < Math.Min(10, dynamicItems.Count); i++)
            {
                var item = dynamicItems[i];
                List<double> item_hist;
                // A candidate without history gets a one-point history, which can never count as
                // still changing.
                if (!rollingHistory.ContainsKey(item.Address))
                {
                    item_hist = new List<double>();
                    item_hist.Add(item.NumericValue);
                }
                else
                {
                    item_hist = rollingHistory[item.Address];
                }
                var h = item_hist;
                // Changing when the last two readings differ by more than 0.0001.
                if (h.Count >= 2 && Math.Abs(h[h.Count - 1] - h[h.Count - 2]) > 0.0001)
                {
                    isStillChanging = true;
                }
                list.Add(new Dictionary<string, object>
                {
                    { "index", i },
                    { "addressHex", item.AddressHex },
                    { "value", item.NumericValue },
                    { "history", h.ToArray() }
                });
            }

            var resObj = new Dictionary<string, object> {
                { "ok", true },
                { "scanId", scanId },
                { "count", targetFinished ? 0 : dynamicItems.Count },
                { "converged", dynamicItems.Count > 0 && dynamicItems.Count <= targetCount },
                { "targetFinished", targetFinished },
                { "isTargetStillChanging", isStillChanging },
                { "samples", list },
                { "writers", writers },
                { "snapshotMs", snapshotElapsedMs },
                { "samplingMs", samplingMs },
                { "findWritersMs", findWritersMs },
                { "totalElapsedMs", finalTotalMs },
                { "elapsedMs", finalTotalMs },
                { "gameForeground", gameFg },
                { "coveragePercent", streamingRes.CoveragePercent },
                { "scannedMb", Math.Round(streamingRes.ScannedBytes / 1024.0 / 1024.0, 2) },
                { "totalWritablePrivateMb", Math.Round(streamingRes.TotalWritablePrivateBytes / 1024.0 / 1024.0, 2) }
            };

            // Explains an empty writer list even when another warning follows.
            if (writers.Count == 0)
            {
                resObj["writersReason"] = "未能在监控窗口内捕获到有效游戏模块写入指令（或捕获指令被系统/音频库及栈相对寻址规则排除）。";
                resObj["writersNextStep"] = "建议下一步：确认目标数值处于活跃增长中，并确保未被系统时钟或线程栈操作混淆。";
            }

            // Only one warning is set, in this order of precedence: target finished, then not in
            // front, then no writers.
            if (targetFinished)
            {
                resObj["previousCount"] = lastNonEmptyItems.Count;
                resObj["warning"] = "目标可能已结束（如建筑完工），上一轮候选已完整保留。请开始新的建造后用 continue 继续。";
            }
            else if (!gameFg)
            {
                resObj["warning"] = "游戏在前台时间不足一半，游戏可能处于暂停，结果不可信";
                resObj["fgDiagnostics"] = GetCurrentForegroundDiagnostics();
            }
            else if (writers.Count == 0)
            {
                // The null-conditional guards the lookup; writersReason is always set when writers
                // is empty.
                resObj["warning"] = "未能自动捕获到写入指令：" + resObj["writersReason"]?.ToString();
            }

            return TruncateResult(resObj);
        }

        /// <summary>
        /// 等待用户在游戏内执行任意数值发生明显变化的操作（如发展项目、战斗伤亡、移动等）
        /// </summary>
        private Dictionary<string, object> ExecuteWaitForActivity(Dictionary<string, object> args)
        {
            // Defaults to 120 s; zero, negative or unparsable values keep 120, and there is no
            // upper limit.
            int maxSeconds = 120;
            if (args != null && args.ContainsKey("maxSeconds"))
            {
                try
                {
                    int val = Convert.ToInt32(args["maxSeconds"]);
                    if (val > 0) maxSeconds = val;
                }
                catch { }
            }

            var sw = Stopwatch.StartNew();
            // Both the controller status and the countdown callback start at 0 s waited.
            AgentSessionController.Instance?.SetStatus("等你在游戏里开工……（已等 0 秒）", false, false);
            OnCountdownTick?.Invoke("等你在游戏里开工……（已等 0 秒）", maxSeconds);

            long memElapsed;
            long memKb;
            // One snapshot set is taken at the start and every later check compares against it.
            var snapshots = _engine.CreateMemorySnapshots(out memElapsed, out memKb);
            int elapsedSec = 0;
            bool activityDetected = false;

            while (sw.Elapsed.TotalSeconds < maxSeconds)
            {
                // The first check comes 2 s after the snapshot; checks continue every 2 s until
                // maxSeconds.
                Thread.Sleep(2000);
                elapsedSec = (int)Math.Round(sw.Elapsed.TotalSeconds);
                var statusText = "等你在游戏里开工……（已等 " + elapsedSec + " 秒）";
                AgentSessionController.Instance?.SetStatus(statusText, false, false);
                OnCountdownTick?.Invoke(statusText, Math.Max(0, maxSeconds - elapsedSec));

                if (snapshots != null && snapshots.Count > 0)
                {
                    // Activity means 1 through 1,999,999 floats grew since the snapshot; zero
                    // matches, or two million and more, keep waiting.
                    var res = _engine.RefineFromSnapshotsBitmap(snapshots, ScanValueType.Float, RelativeFilter.Increased);
                    if (res != null && res.TotalMatches > 0 && res.TotalMatches < 2000000)
                    {
                        activityDetected = true;
                        break;
                    }
                }
            }

            if (activityDetected)
            {
                AgentSessionController.Instance?.SetStatus("检测到开工数值增长，正在定位进度...", false, false);
                var trackArgs = new Dictionary<string, object> {
                    { "type", "auto" },
                    { "direction", "increased" },
                    { "maxSeconds", 20 }
                };
                var trackRes = ExecuteTrackProgress(trackArgs);
                if (trackRes != null)
                {
                    // Added after track_progress truncated its result, so these keys are not
                    // counted in that size check.
                    trackRes["activity_detected"] = true;
                    // A copy of the tracking result is nested inside the result itself.
                    trackRes["track_progress_result"] = new Dictionary<string, object>(trackRes);
                }
                return trackRes;
            }
            else
            {
                // A timeout reports ok false with TIMEOUT.
                var timeoutRes = new Dictionary<string, object> {
                    { "ok", false },
                    { "reason", "TIMEOUT" },
                    { "error", "等你在游戏里开工已超时（已等待 " + maxSeconds + " 秒，未检测到数值增长）" },
                    { "elapsedSeconds", elapsedSec },
                    { "gameForeground", IsGameInForeground() }
                };
                // Foreground details are added only when the game is not in front at timeout.
                if (!IsGameInForeground())
                {
                    timeoutRes["fgDiagnostics"] = GetCurrentForegroundDiagnostics();
                }
                return TruncateResult(timeoutRes);
            }
        }

        private Dictionary<string, object> ExecuteReadCandidates(Dictionary<string, object> args)
        {
            string scanId = Convert.ToString(args["scanId"]);
            if (!_scans.ContainsKey(scanId))
                return TruncateResult(new Dictionary<string, object> { { "ok", false }, { "error", "未找到搜索会话: " + scanId } });

            int limit = 10;
            if (args.ContainsKey("limit"))
            {
                // Held between 1 and 20; a value Convert.ToInt32 cannot handle throws into
                // EXEC_ERROR.
                limit = Math.Min(20, Math.Max(1, Convert.ToInt32(args["limit"])));
            }

            var session = _scans[scanId];
            var list = new List<Dictionary<string, object>>();
            // Returns the first limit items; each successful read refreshes the stored value in
            // place, and a failed read keeps the old one.
            for (int i = 0; i < Math.Min(limit, session.Items.Count); i++)
            {
                var item = session.Items[i];
                double updatedVal;
                if (_engine.TryReadValue(item.Address, item.ValueType, out updatedVal))
                {
                    item.NumericValue = updatedVal;
                }
                list.Add(new Dictionary<string, object>
                {
                    { "index", i },
                    { "addressHex", item.AddressHex },
                    { "value", item.NumericValue }
                });
            }

            var obj = new Dictionary<string, object> {
                { "ok", true },
                { "scanId", scanId },
                { "candidates", list }
            };
            return TruncateResult(obj);
        }

        private Dictionary<string, object> ExecuteTestWrite(Dictionary<string, object> args)
        {
            string scanId = Convert.ToString(args["scanId"]);
            if (!_scans.ContainsKey(scanId))
                return TruncateResult(new Dictionary<string, object> { { "ok", false }, { "error", "未找到搜索会话: " + scanId } });

            // The index refers to the current Items list, which refines replace.
            int idx = Convert.ToInt32(args["index"]);
            var session = _scans[scanId];
            if (idx < 0 || idx >= session.Items.Count)
                return TruncateResult(new Dictionary<string, object> { { "ok", false }, { "error", "候选索引越界: " + idx } });

            var target = session.Items[idx];
            double newVal = Convert.ToDouble(args["value"]);
            // Same key shape as restore_write and verify_lock use.
            string originKey = scanId + "_" + idx;

            // Only the first test write for a key records the original: original 50, test 999,
            // then 500 still keeps 50.
            if (!_originalValues.ContainsKey(originKey))
            {
                double originalVal;
                // The read results are ignored, so this records whatever the out parameters hold.
                _engine.TryReadValue(target.Address, target.ValueType, out originalVal);
                byte[] originalBytes;
                // Eight raw bytes for double and four for the other types; the bulk restore
                // methods prefer these bytes.
                _engine.TryReadRawBytes(target.Address, target.ValueType == ScanValueType.Double ? 8 : 4, out originalBytes);
                _originalValues[originKey] = new OriginalValueRecord {
                    Address = target.Address,
                    Type = target.ValueType,
                    OriginalValue = originalVal,
                    OriginalBytes = originalBytes
                };
            }

            // oldValue is the value from before the first test write, not from before this one.
            bool success = _engine.WriteValue(target.Address, target.ValueType, newVal);
            var obj = new Dictionary<string, object> {
                { "ok", success },
                { "success", success },
                { "oldValue", _originalValues[originKey].OriginalValue },
                { "newValue", newVal }
            };
            return TruncateResult(obj);
        }

        public static bool IsValidGameFloat(double val)
        {
            // NaN and infinities are never plausible game values.
            if (double.IsNaN(val) || double.IsInfinity(val)) return false;
            double absVal = Math.Abs(val);
            // Magnitudes above ten million are rejected: 2.5e7 fails, 9,999,999 passes.
            if (absVal > 10000000.0) return false;
            // Nonzero values below the smallest normal float are rejected, so 1e-40 fails while 0
            // passes.
            if (absVal > 0 && absVal < 1.175494351E-38f) return false;
            return true;
        }

        private bool IsSystemModule(string modName)
        {
            // A missing module name counts as system, which makes find_pointer reject the chain.
            if (string.IsNullOrEmpty(modName)) return true;
            string l = modName.ToLowerInvariant();
            // Any .exe is treated as a game module, never as system.
            if (l.EndsWith(".exe")) return false;
            string[] systemDlls = { "ntdll.dll", "kernel32.dll", "kernelbase.dll", "user32.dll", "gdi32.dll", "msvcrt.dll", "ucrtbase.dll", "combase.dll", "rpcrt4.dll", "advapi32.dll", "ws2_32.dll", "shell32.dll", "ole32.dll", "oleaut32.dll", "imm32.dll", "sechost.dll", "bcrypt.dll", "dinput8.dll", "xinput1_4.dll", "setupapi.dll", "iphlpapi.dll", "wintypes.dll" };
            foreach (var dll in systemDlls)
            {
                // Matches a bare name or a path ending in that name.
                if (l == dll || l.EndsWith("\\" + dll)) return true;
            }
            return false;
        }

        private Dictionary<string, object> ExecuteRestoreWrite(Dictionary<string, object> args)
        {
            // No session lookup: only the key formed from the two arguments matters.
            string scanId = Convert.ToString(args["scanId"]);
            int idx = Convert.ToInt32(args["index"]);
            string originKey = scanId + "_" + idx;
            // Nothing to restore is reported as ok true with restored false.
            if (!_originalValues.ContainsKey(originKey))
                return TruncateResult(new Dictionary<string, object> { { "ok", true }, { "restored", false }, { "message", "没有需要还原的试写记录" } });

            var orig = _originalValues[originKey];
            // Writes the recorded value, not the raw bytes; the record is removed whether or not
            // the write succeeds.
            bool success = _engine.WriteValue(orig.Address, orig.Type, orig.OriginalValue);
            _originalValues.Remove(originKey);

            var obj = new Dictionary<string, object> {
                { "ok", success },
                { "success", success },
                { "restoredValue", orig.OriginalValue }
            };
            return TruncateResult(obj);
        }

        private Dictionary<string, object> ExecuteFindPointer(Dictionary<string, object> args)
        {
            string scanId = Convert.ToString(args["scanId"]);
            if (!_scans.ContainsKey(scanId))
                return TruncateResult(new Dictionary<string, object> { { "ok", false }, { "error", "未找到搜索会话: " + scanId } });

            int idx = Convert.ToInt32(args["index"]);
            var session = _scans[scanId];
            if (idx < 0 || idx >= session.Items.Count)
                return TruncateResult(new Dictionary<string, object> { { "ok", false }, { "error", "候选索引越界: " + idx } });

            var target = session.Items[idx];
            string baseModule;
            long baseOffset;
            int[] offsets;
            // Asks for a single chain for the candidate's current address.
            bool found = _engine.TryFindPointerChain(target.Address, out baseModule, out baseOffset, out offsets);

            // A chain based in a system DLL or without a module is reported as not found, though
            // ok stays true.
            if (!found || IsSystemModule(baseModule))
            {
                return TruncateResult(new Dictionary<string, object> {
                    { "ok", true },
                    { "notFound", true },
                    { "message", !found ? "未找到静态基址指针链" : "指针基址位于系统库 " + baseModule + " 中，判为无效指针" }
                });
            }

            string pointerId = "ptr_" + Guid.NewGuid().ToString("N").Substring(0, 8);
            var ptrInfo = new PointerInfo {
                PointerId = pointerId,
                ModuleName = baseModule,
                BaseOffset = baseOffset,
                Offsets = offsets,
                FullExpression = string.Format("[{0}+0x{1:X}] -> {2}", baseModule, baseOffset, string.Join(" -> ", Array.ConvertAll(offsets, o => "+0x" + o.ToString("X")))),
                ValueType = target.ValueType,
                ResolvedAddress = target.Address
            };
            _pointers[pointerId] = ptrInfo;

            return TruncateResult(new Dictionary<string, object> {
                { "ok", true },
                { "pointerId", pointerId },
                { "module", baseModule },
                { "baseOffsetHex", "0x" + baseOffset.ToString("X") },
                { "offsets", offsets },
                { "fullExpression", ptrInfo.FullExpression }
            });
        }

        private Dictionary<string, object> ExecuteVerifyLock(Dictionary<string, object> args)
        {
            // 判断参数类型
            double exactVal = 0;
            // A value that fails to convert is ignored and the current value is locked instead.
            bool hasFixedValue = false;
            if (args.ContainsKey("value") && args["value"] != null)
            {
                try { exactVal = Convert.ToDouble(args["value"]); hasFixedValue = true; } catch { }
            }

            int seconds = 2;
            if (args.ContainsKey("seconds"))
            {
                // Range 1 through 10 seconds, default 2; Convert.ToInt32 throws on text it cannot
                // convert.
                seconds = Math.Min(10, Math.Max(1, Convert.ToInt32(args["seconds"])));
            }

            IntPtr targetAddr = IntPtr.Zero;
            ScanValueType vt = ScanValueType.Int32;
            string pointerId = null;
            string scanId = null;
            int idx = -1;

            // A non-empty pointerId takes precedence over scanId and index.
            if (args.ContainsKey("pointerId") && args["pointerId"] != null && !string.IsNullOrEmpty(args["pointerId"].ToString()))
            {
                pointerId = args["pointerId"].ToString();
                if (!_pointers.ContainsKey(pointerId))
                    return TruncateResult(new Dictionary<string, object> { { "ok", false }, { "error", "未知的 pointerId: " + pointerId } });

                var ptr = _pointers[pointerId];
                vt = ptr.ValueType;
                // The chain is resolved now; failure or a zero address ends the call without
                // creating a lock.
                if (!_engine.ResolvePointerChain(ptr.ModuleName, ptr.BaseOffset, ptr.Offsets, out targetAddr) || targetAddr == IntPtr.Zero)
                    return TruncateResult(new Dictionary<string, object> { { "ok", false }, { "error", "指针链解析失败" } });
            }
            else if (args.ContainsKey("scanId") && args.ContainsKey("index"))
            {
                // args["scanId"] is dereferenced directly, so a null value throws into EXEC_ERROR.
                scanId = args["scanId"].ToString();
                idx = Convert.ToInt32(args["index"]);
                if (!_scans.ContainsKey(scanId) || idx < 0 || idx >= _scans[scanId].Items.Count)
                    return TruncateResult(new Dictionary<string, object> { { "ok", false }, { "error", "无效的 scanId 或 index" } });

                targetAddr = _scans[scanId].Items[idx].Address;
                vt = _scans[scanId].Items[idx].ValueType;
            }
            else
            {
                return TruncateResult(new Dictionary<string, object> { { "ok", false }, { "error", "verify_lock 必须提供 pointerId 或 (scanId+index)" } });
            }

            double initialVal;
            // Without a fixed value, the current value becomes the locked value.
            if (!hasFixedValue && _engine.TryReadValue(targetAddr, vt, out initialVal))
            {
                exactVal = initialVal;
            }

            // The same key shape as test writes for scan candidates, or the pointer id itself.
            string lockKey = !string.IsNullOrEmpty(pointerId) ? pointerId : scanId + "_" + idx;
            var lockItem = new ActiveLockItem
            {
                Key = lockKey,
                PointerId = pointerId,
                Address = targetAddr,
                ValueType = vt,
                LockValue = exactVal
            };

            // Copying the chain lets the lock thread re-resolve the address on each pass.
            if (!string.IsNullOrEmpty(pointerId))
            {
                var ptr = _pointers[pointerId];
                lockItem.ModuleName = ptr.ModuleName;
                lockItem.BaseOffset = ptr.BaseOffset;
                lockItem.Offsets = ptr.Offsets;
            }

            lock (_lockSync)
            {
                // The lock stays active after this call returns, until StopLockThread clears all
                // locks.
                _activeLocks[lockKey] = lockItem;
            }
            StartLockThread();

            // One immediate write so the value is in place before the thread's first pass.
            _engine.WriteValue(targetAddr, vt, exactVal);

            // 按 200ms 分片等待锁定线程持续写入
            int totalChunks = seconds * 5;
            for (int i = 0; i < totalChunks; i++)
            {
                Thread.Sleep(200);
            }

            double finalVal;
            bool stillWritable = _engine.TryReadValue(targetAddr, vt, out finalVal);
            // Verified when the value read back is within 0.001 of the locked value.
            bool verified = stillWritable && (Math.Abs(finalVal - exactVal) < 0.001);

            var obj = new Dictionary<string, object> {
                { "ok", true },
                { "verified", verified },
                { "initialValue", exactVal },
                { "finalValue", finalVal },
                { "stillWritable", true }
            };
            return TruncateResult(obj);
        }

        private Dictionary<string, object> ExecuteFindWriters(Dictionary<string, object> args)
        {
            // Waits for focus before checking the attachment.
            WaitForGameFocusIfPanelOpen();
            if (_engine.AttachedPid <= 0)
                return TruncateResult(new Dictionary<string, object> { { "ok", false }, { "reason", "PROCESS_NOT_ATTACHED" }, { "error", "未附加到游戏进程" } });

            IntPtr targetAddr = IntPtr.Zero;

            // 解析目标地址：支持候选地址或指针链
            if (args.ContainsKey("pointerId") && args["pointerId"] != null)
            {
                // Uses the address stored by find_pointer without re-resolving; an unknown
                // pointerId leaves zero and the scan arguments are not tried.
                string pid = Convert.ToString(args["pointerId"]);
                if (_pointers.ContainsKey(pid))
                    targetAddr = _pointers[pid].ResolvedAddress;
            }
            else if (args.ContainsKey("scanId") && args.ContainsKey("index"))
            {
                // Both keys must be present; an out-of-range index leaves the address at zero.
                string sid = Convert.ToString(args["scanId"]);
                int idx = Convert.ToInt32(args["index"]);
                if (_scans.ContainsKey(sid))
                {
                    var session = _scans[sid];
                    if (idx >= 0 && idx < session.Items.Count)
                        targetAddr = session.Items[idx].Address;
                }
            }

            if (targetAddr == IntPtr.Zero)
                return TruncateResult(new Dictionary<string, object> { { "ok", false }, { "reason", "INVALID_TARGET" }, { "error", "无效的写入目标地址" } });

            // Default 8 s, range 1 through 30; an unparsable value becomes 0 and then 1.
            int seconds = 8;
            if (args.ContainsKey("seconds") && args["seconds"] != null)
                int.TryParse(Convert.ToString(args["seconds"]), out seconds);
            if (seconds < 1) seconds = 1;
            if (seconds > 30) seconds = 30;

            // 支持切回后延迟 delaySeconds 再候选，先在面板页发出指令并在倒计时期间切回游戏
            int delaySeconds = 0;
            // No delay by default; range 0 through 10 seconds.
            if (args.ContainsKey("delaySeconds") && args["delaySeconds"] != null)
                int.TryParse(Convert.ToString(args["delaySeconds"]), out delaySeconds);
            if (delaySeconds < 0) delaySeconds = 0;
            if (delaySeconds > 10) delaySeconds = 10;

            if (delaySeconds > 0)
            {
                for (int countSec = delaySeconds; countSec > 0; countSec--)
                {
                    OnCountdownTick?.Invoke("请在 " + countSec + " 秒内切回游戏，并让目标产生写入", countSec);
                    Thread.Sleep(1000);
                }
                OnCountdownTick?.Invoke("正在监听写入指令...", 0);
            }

            // Foreground is sampled before and after the watch; either sample counts as in front.
            bool beforeFg = IsGameInForeground();

            // 获取目标进程位数
            bool is32 = _engine.IsTarget32Bit();
            // The watch lasts seconds * 1000 ms on the single target address.
            var writers = HardwareBreakpointWatcher.FindWriters(_engine.AttachedPid, (ulong)targetAddr.ToInt64(), is32, seconds * 1000, GameDirectory, _engine);

            bool afterFg = IsGameInForeground();
            bool gameFg = beforeFg || afterFg;

            var list = new List<Dictionary<string, object>>();
            // Every writer returned is registered and given an id; unlike track_progress, nothing
            // is filtered out.
            foreach (var w in writers)
            {
                w.WriterId = "w_" + (_nextWriterNum++);
                _writers[w.WriterId] = w;
                list.Add(new Dictionary<string, object>
                {
                    { "writerId", w.WriterId },
                    { "module", w.ModuleName },
                    { "offset", "0x" + w.ModuleOffset.ToString("X") },
                    { "hitCount", w.HitCount },
                    { "disasm", w.DisasmText }
                });
            }

            var resObj = new Dictionary<string, object> {
                { "ok", true },
                { "writers", list },
                { "gameForeground", gameFg }
            };
            if (!gameFg)
            {
                resObj["warning"] = "游戏在前台时间不足，若游戏支持失焦暂停，可能未触发写入";
                resObj["fgDiagnostics"] = GetCurrentForegroundDiagnostics();
            }
            return TruncateResult(resObj);
        }

        private Dictionary<string, object> ExecuteReadCode(Dictionary<string, object> args)
        {
            string wid = Convert.ToString(args["writerId"]);
            // Only writers registered by find_writers or track_progress can be read.
            if (!_writers.TryGetValue(wid, out WriterRecord w))
                return TruncateResult(new Dictionary<string, object> { { "ok", false }, { "reason", "WRITER_NOT_FOUND" }, { "error", "找不到 writerId: " + wid } });

            // Both context sizes range 0 through 8 instructions, default 5; unparsable values
            // become 0.
            int before = 5;
            if (args.ContainsKey("before") && args["before"] != null)
                int.TryParse(Convert.ToString(args["before"]), out before);
            if (before < 0) before = 0;
            if (before > 8) before = 8;

            int after = 5;
            if (args.ContainsKey("after") && args["after"] != null)
                int.TryParse(Convert.ToString(args["after"]), out after);
            if (after < 0) after = 0;
            if (after > 8) after = 8;

            var lines = new List<string>();
            // Selects 64-bit decoding for a 64-bit target.
            bool is64 = !_engine.IsTarget32Bit();

            // 查找模块基址用于相对地址计算
            long moduleBase = 0;
            // If the module is not found, the base stays 0 and the offsets printed below are
            // absolute addresses.
            var mods = _engine.EnumerateModules(_engine.AttachedPid);
            foreach (var m in mods)
            {
                if (string.Equals(m.Item1, w.ModuleName, StringComparison.OrdinalIgnoreCase))
                {
                    moduleBase = m.Item2.ToInt64();
                    break;
                }
            }

            // 向前反汇编：尝试寻找指令边界
            if (before > 0)
            {
                // 15 bytes per wanted instruction, the longest x86 instruction: 5 instructions
                // read 75 bytes before the writer.
                int readLen = before * 15;
                byte[] prevBytes;
                if (_engine.TryReadRawBytes(new IntPtr((long)w.Address - readLen), readLen, out prevBytes))
                {
                    var foundInstructions = new List<InstructionInfo>();
                    // Walks backwards from the writer's start, one instruction at a time.
                    ulong currentAddr = w.Address;

                    for (int k = 0; k < before; k++)
                    {
                        // Buffer position of currentAddr: it starts at readLen, the end of the
                        // buffer, and a 3-byte instruction moves it from 75 to 72.
                        int localOff = readLen - (int)(w.Address - currentAddr);
                        if (localOff <= 0) break;

                        // Decoding stops at the first position where no instruction ending there
                        // is found.
                        var inst = MiniDisasm.FindInstructionEndingAt(prevBytes, localOff, currentAddr, is64);
                        if (inst != null && inst.Length > 0)
                        {
                            // Inserting at the front keeps address order.
                            foundInstructions.Insert(0, inst); // 插在前面保证前后顺序
                            currentAddr -= (ulong)inst.Length;
                        }
                        else
                        {
                            break;
                        }
                    }

                    foreach (var inst in foundInstructions)
                    {
                        // Offsets are relative to the module base found above.
                        long offset = (long)inst.Address - moduleBase;
                        lines.Add(string.Format("+0x{0:X}: {1}", offset, inst.ToString()));
                    }
                }
            }

            // 写入指令本身 - 高亮
            lines.Add(string.Format("+0x{0:X}: {1}   <-- WRITER", w.ModuleOffset, w.DisasmText));

            // 向后反汇编
            if (after > 0)
            {
                // Reads 15 bytes per wanted instruction after the writer.
                int readLen = after * 15;
                byte[] nextBytes;
                // Decoding starts right after the writer's recorded length.
                ulong nextStartAddr = w.Address + (ulong)w.Length;
                if (_engine.TryReadRawBytes(new IntPtr((long)nextStartAddr), readLen, out nextBytes))
                {
                    int offset = 0;
                    for (int k = 0; k < after; k++)
                    {
                        if (offset >= nextBytes.Length) break;
                        // Decodes consecutive instructions, each starting where the last ended.
                        var inst = MiniDisasm.Disassemble(nextBytes, offset, nextStartAddr + (ulong)offset, is64);
                        if (inst == null || inst.Length <= 0) break;

                        long offRel = (long)nextStartAddr + offset - moduleBase;
                        lines.Add(string.Format("+0x{0:X}: {1}", offRel, inst.ToString()));
                        offset += inst.Length;
                    }
                }
            }

            // Returns the lines both as a list and as one newline-joined text.
            return TruncateResult(new Dictionary<string, object> {
                { "ok", true },
                { "writerId", wid },
                { "module", w.ModuleName },
                { "lines", lines },
                { "disassembly", string.Join("\n", lines) }
            });
        }

        private Dictionary<string, object> ExecuteTraceWriter(Dictionary<string, object> args)
        {
            string wid = Convert.ToString(args["writerId"]);
            if (!_writers.TryGetValue(wid, out WriterRecord w))
                return TruncateResult(new Dictionary<string, object> { { "ok", false }, { "reason", "WRITER_NOT_FOUND" }, { "error", "找不到 writerId: " + wid } });

            // Range 1 through 10 seconds, default 5; an unparsable value becomes 0 and then 1.
            int seconds = 5;
            if (args.ContainsKey("seconds") && args["seconds"] != null)
                int.TryParse(Convert.ToString(args["seconds"]), out seconds);
            if (seconds < 1) seconds = 1;
            if (seconds > 10) seconds = 10;

            bool is32 = _engine.IsTarget32Bit();
            // Watches the writer's address for the given time; the tuple gives hit count and
            // target count.
            var counts = HardwareBreakpointWatcher.TraceWriter(_engine.AttachedPid, w.Address, w.Instruction, is32, seconds * 1000, _engine);

            return TruncateResult(new Dictionary<string, object> {
                { "ok", true }, { "writerId", wid },
                { "hitCount", counts.Item1 },
                { "targetCount", counts.Item2 }
            });
        }

        private Dictionary<string, object> ExecutePatchCode(Dictionary<string, object> args)
        {
            // Counts only patches not adopted; adopted ones do not count toward the limit of six.
            int activeCount = 0;
            foreach (var p in _patches.Values) if (!p.Adopted) activeCount++;
            if (activeCount >= 6)
                return TruncateResult(new Dictionary<string, object> { { "ok", false }, { "reason", "LIMIT_EXCEEDED" }, { "error", "同一会话最多 6 个生效补丁" } });

            string wid = Convert.ToString(args["writerId"]);
            if (!_writers.TryGetValue(wid, out WriterRecord w))
                return TruncateResult(new Dictionary<string, object> { { "ok", false }, { "reason", "WRITER_NOT_FOUND" }, { "error", "找不到 writerId: " + wid } });

            // kind is required; a missing key throws into EXEC_ERROR.
            string kind = Convert.ToString(args["kind"]).ToLowerInvariant();

            if (kind == "nop")
            {
                byte[] origBytes;
                // The recorded writer length is the fallback when the fresh decode fails.
                int instrLen = w.Length;
                byte[] probeBytes;
                // Re-measures the instruction from 16 live bytes; a positive result replaces the
                // recorded length.
                if (_engine.TryReadRawBytes((IntPtr)(long)w.Address, 16, out probeBytes))
                {
                    int exactLen = MiniDisasm.GetInstructionLength(probeBytes, 0, _engine.Is64Bit);
                    if (exactLen > 0) instrLen = exactLen;
                }
                // Lengths outside 1 through 16 are refused before anything is written.
                if (instrLen <= 0 || instrLen > 16)
                    return TruncateResult(new Dictionary<string, object> { { "ok", false }, { "reason", "UNSUPPORTED_INSTRUCTION" }, { "error", "指令长度超出范围" } });

                // The original bytes are saved first so unpatch can restore them.
                if (!_engine.TryReadRawBytes((IntPtr)(long)w.Address, instrLen, out origBytes))
                    return TruncateResult(new Dictionary<string, object> { { "ok", false }, { "reason", "READ_MEMORY_FAILED" }, { "error", "读取原指令失败" } });

                byte[] nopBytes = new byte[instrLen];
                // 0x90 is the one-byte x86 NOP, so every byte of the instruction becomes a NOP.
                for (int i = 0; i < instrLen; i++) nopBytes[i] = 0x90;

                // The write goes through the engine's protected-write call; a failure leaves no
                // patch record.
                bool success = _engine.WriteProtectedBytes((IntPtr)(long)w.Address, nopBytes);
                if (!success)
                    return TruncateResult(new Dictionary<string, object> { { "ok", false }, { "reason", "WRITE_MEMORY_FAILED" }, { "error", "写入 NOP 补丁失败" } });

                string pid = "patch_" + Guid.NewGuid().ToString("N").Substring(0, 8);
                // For a NOP patch, Length and CoverLength are the same and there is no cave.
                _patches[pid] = new PatchRecord
                {
                    PatchId = pid,
                    WriterId = wid,
                    Writer = w,
                    Kind = "nop",
                    Address = w.Address,
                    Length = instrLen,
                    CoverLength = instrLen,
                    OrigBytes = origBytes,
                    CaveAddr = IntPtr.Zero,
                    Adopted = false
                };

                return TruncateResult(new Dictionary<string, object> { { "ok", true }, { "patchId", pid }, { "kind", "nop" } });
            }
            else if (kind == "force_value")
            {
                byte[] readBuf;
                // 32 bytes give enough room to measure the instructions a hook must cover.
                if (!_engine.TryReadRawBytes((IntPtr)(long)w.Address, 32, out readBuf))
                    return TruncateResult(new Dictionary<string, object> { { "ok", false }, { "reason", "READ_MEMORY_FAILED" }, { "error", "读取指令内存失败" } });

                int coverLen;
                List<InstructionInfo> coveredInstrs;
                string reason;
                // Works out how many whole instructions the hook must overwrite and which ones
                // they are; a failure carries the reason back.
                if (!MiniDisasm.CalculateHookCover(readBuf, 0, w.Address, _engine.Is64Bit, out coverLen, out coveredInstrs, out reason))
                    return TruncateResult(new Dictionary<string, object> { { "ok", false }, { "reason", "UNSUPPORTED_INSTRUCTION" }, { "error", reason ?? "指令覆盖扩展失败" } });

                // The first covered instruction is taken as the writer, falling back to the
                // recorded instruction.
                var writerInstr = coveredInstrs.Count > 0 ? coveredInstrs[0] : w.Instruction;
                // Relative branches or RIP-relative operands are refused.
                if (writerInstr.HasRelativeBranch || writerInstr.HasRipRelative)
                    return TruncateResult(new Dictionary<string, object> { { "ok", false }, { "reason", "UNSUPPORTED_INSTRUCTION" }, { "error", "指令含相对寻址或跳转，暂不支持" } });
                // An operand with no base, no index and no displacement is refused.
                if (writerInstr.BaseReg < 0 && writerInstr.IndexReg < 0 && writerInstr.Displacement == 0)
                    return TruncateResult(new Dictionary<string, object> { { "ok", false }, { "reason", "UNSUPPORTED_INSTRUCTION" }, { "error", "目标写入地址无效，暂不支持" } });
                // Register number 4 in the index slot is refused, as the message states.
                if (writerInstr.IndexReg == 4)
                    return TruncateResult(new Dictionary<string, object> { { "ok", false }, { "reason", "UNSUPPORTED_INSTRUCTION" }, { "error", "RSP/ESP 不能作为变址寄存器，暂不支持" } });

                // Defaults to 100, but an unparsable value becomes 0 through TryParse.
                double lockValue = 100.0;
                if (args.ContainsKey("value") && args["value"] != null)
                    double.TryParse(Convert.ToString(args["value"]), out lockValue);

                // Any type string is passed on without checking it here.
                string valType = "float";
                if (args.ContainsKey("type") && args["type"] != null)
                    valType = Convert.ToString(args["type"]).ToLowerInvariant();

                byte[] origBytes;
                IntPtr caveAddr;
                // The engine returns the bytes it overwrote and the cave address, both stored for
                // removal.
                if (!_engine.InstallAobCave((IntPtr)(long)w.Address, coverLen, lockValue, valType, out origBytes, out caveAddr))
                    return TruncateResult(new Dictionary<string, object> { { "ok", false }, { "reason", "INSTALL_CAVE_FAILED" }, { "error", "安装注入洞失败" } });

                string pid = "patch_" + Guid.NewGuid().ToString("N").Substring(0, 8);
                // Length keeps the writer's own length while CoverLength is the whole overwritten
                // span, which can be longer.
                _patches[pid] = new PatchRecord
                {
                    PatchId = pid,
                    WriterId = wid,
                    Writer = w,
                    Kind = "force_value",
                    Address = w.Address,
                    Length = w.Length,
                    CoverLength = coverLen,
                    OrigBytes = origBytes,
                    CaveAddr = caveAddr,
                    LockValue = lockValue,
                    ValueType = valType,
                    Adopted = false
                };

                return TruncateResult(new Dictionary<string, object> { { "ok", true }, { "patchId", pid }, { "kind", "force_value" }, { "caveAddr", "0x" + caveAddr.ToInt64().ToString("X") } });
            }

            // An unknown kind changes nothing and leaves no record.
            return TruncateResult(new Dictionary<string, object> { { "ok", false }, { "reason", "UNKNOWN_KIND" }, { "error", "未知的补丁类型: " + kind } });
        }

        private Dictionary<string, object> ExecuteUnpatch(Dictionary<string, object> args)
        {
            string pid = Convert.ToString(args["patchId"]);
            if (!_patches.TryGetValue(pid, out PatchRecord p))
                return TruncateResult(new Dictionary<string, object> { { "ok", false }, { "reason", "PATCH_NOT_FOUND" }, { "error", "找不到 patchId: " + pid } });

            // NOP patches are undone by writing back the saved bytes.
            if (p.Kind == "nop")
            {
                _engine.WriteProtectedBytes((IntPtr)(long)p.Address, p.OrigBytes);
            }
            else if (p.Kind == "force_value")
            {
                // Cave patches are undone through the engine with the saved bytes and cave
                // address.
                _engine.UninstallAobCave((IntPtr)(long)p.Address, p.OrigBytes, p.CaveAddr);
            }

            // The record is dropped even when the restore write fails, and adopted patches are
            // dropped too.
            _patches.Remove(pid);
            return TruncateResult(new Dictionary<string, object> { { "ok", true }, { "unpatched", true } });
        }

        private Dictionary<string, object> ExecuteAddFeature(Dictionary<string, object> args)
        {
            // Missing label or source become empty strings.
            string label = args.ContainsKey("label") ? Convert.ToString(args["label"]) : "";
            string source = args.ContainsKey("source") ? Convert.ToString(args["source"]) : "";
            object lockValueObj = args.ContainsKey("lockValue") ? args["lockValue"] : null;

            string featId = "feat_" + Guid.NewGuid().ToString("N").Substring(0, 8);
            // The first feature gets key "feat_0" and hotkey "NUM1", the second "feat_1" and
            // "NUM2".
            var opt = new Dictionary<string, object> { { "key", "feat_" + _features.Count }, { "label", label }, { "hotkey", "NUM" + (_features.Count + 1) } };

            // 判断 source：补丁 (patchId)、时间倍率、静态指针、静态代码洞、指针 (pointerId) 或候选地址
            if (source == "patch" || args.ContainsKey("patchId"))
            {
                // A patchId argument selects the patch; a missing or unknown id fails with
                // PATCH_NOT_FOUND.
                string patchId = args.ContainsKey("patchId") ? Convert.ToString(args["patchId"]) : null;
                if (string.IsNullOrEmpty(patchId) && source != null && source.StartsWith("patch_")) patchId = source;

                if (string.IsNullOrEmpty(patchId) || !_patches.ContainsKey(patchId))
                    return TruncateResult(new Dictionary<string, object> { { "ok", false }, { "reason", "PATCH_NOT_FOUND" }, { "error", "找不到 patchId: " + patchId } });

                var p = _patches[patchId];
                string aobStr = null;
                int aobOffset = 0;

                // 从小到大尝试 AOB 前后缀长度，直到特征码在模块内唯一
                int[] prefixSuffixLens = new[] { 16, 24, 32, 48 };
                // Tries 16, 24, 32 and 48 bytes of context on each side and keeps the first length
                // giving a unique pattern.
                foreach (int len in prefixSuffixLens)
                {
                    // Reads the context on both sides plus the patched span: 16 bytes of context
                    // around a 5-byte patch read 37 bytes starting 16 bytes before the patch.
                    int totalLen = len + p.CoverLength + len;
                    long readAddr = (long)p.Address - len;
                    byte[] readBuf;
                    if (_engine.TryReadRawBytes(new IntPtr(readAddr), totalLen, out readBuf))
                    {
                        var sb = new StringBuilder();
                        // Context bytes before the patch are written as two-digit hex separated by
                        // spaces.
                        for (int i = 0; i < len; i++)
                        {
                            if (i > 0) sb.Append(" ");
                            sb.Append(readBuf[i].ToString("X2"));
                        }
                        // The patched span is all wildcards, because the live bytes are the patch
                        // itself, so the pattern matches both patched and unpatched code.
                        for (int i = 0; i < p.CoverLength; i++)
                        {
                            sb.Append(" ??");
                        }
                        // Context bytes after the patch follow in the same format.
                        for (int i = len + p.CoverLength; i < totalLen; i++)
                        {
                            sb.Append(" ");
                            sb.Append(readBuf[i].ToString("X2"));
                        }
                        string cand = sb.ToString();

                        // 使用 AobScanCount 检验是否在模块中唯一（带提前终止探测）
                        if (_engine.AobScanCount(cand, p.Writer.ModuleName, 2) == 1)
                        {
                            // offset is the context length, which is where the patch starts inside
                            // the pattern.
                            aobStr = cand;
                            aobOffset = len;
                            break;
                        }
                    }
                }

                // When no length gives a unique pattern, no feature is added and the patch stays
                // unadopted.
                if (string.IsNullOrEmpty(aobStr))
                {
                    return TruncateResult(new Dictionary<string, object> { { "ok", false }, { "reason", "AOB_NOT_UNIQUE" }, { "error", "未能为该补丁生成模块内唯一的特征码" } });
                }
                else
                {
                    if (p.Kind == "nop")
                    {
                        var patchSb = new StringBuilder();
                        // One "90" per byte of the patched instruction.
                        for (int i = 0; i < p.Length; i++)
                        {
                            if (i > 0) patchSb.Append(" ");
                            patchSb.Append("90");
                        }
                        opt["mode"] = "aob_patch";
                        opt["module"] = p.Writer.ModuleName;
                        opt["aobPattern"] = aobStr;
                        opt["offset"] = aobOffset;
                        opt["patchBytes"] = patchSb.ToString();
                    }
                    else // force_value
                    {
                        // The cave option stores what is needed to rebuild the cave: span, value
                        // and type.
                        opt["mode"] = "aob_cave";
                        opt["module"] = p.Writer.ModuleName;
                        opt["aobPattern"] = aobStr;
                        opt["offset"] = aobOffset;
                        opt["coverLength"] = p.CoverLength;
                        opt["lockValue"] = p.LockValue;
                        opt["valueType"] = p.ValueType;
                    }

                    // Mark patch as adopted so it is not reverted
                    p.Adopted = true;

                    // The feature's lock value becomes the patch's numeric value, replacing any
                    // lockValue argument.
                    lockValueObj = p.LockValue;
                }
            }
            else if (source == "time_scale")
            {
                opt["mode"] = "time_scale";
                opt["lockValue"] = Convert.ToDouble(lockValueObj);
            }
            else if (source == "static_pointer")
            {
                // A missing module defaults to the main executable's file name.
                string module = args.ContainsKey("module") ? Convert.ToString(args["module"]).Trim() : "";
                if (string.IsNullOrEmpty(module) && !string.IsNullOrEmpty(MainExecutablePath))
                {
                    module = Path.GetFileName(MainExecutablePath);
                }
                if (string.IsNullOrEmpty(module))
                {
                    return TruncateResult(new Dictionary<string, object> { { "ok", false }, { "reason", "INVALID_STATIC_POINTER" }, { "error", "static_pointer 缺少 module 参数" } });
                }

                ulong baseOffset = 0;
                string baseOffsetStr = args.ContainsKey("baseOffset") ? Convert.ToString(args["baseOffset"]) : "";
                // The base offset may be hex or decimal; zero is refused.
                if (!StaticPeAnalyzer.TryParseHexOrDec(baseOffsetStr, out baseOffset) || baseOffset == 0)
                {
                    return TruncateResult(new Dictionary<string, object> { { "ok", false }, { "reason", "INVALID_STATIC_POINTER" }, { "error", "static_pointer 的 baseOffset 无效: " + baseOffsetStr } });
                }

                // Offsets may come as one string split on commas, semicolons or spaces, or as any
                // list; entries that fail to parse are skipped.
                var offsetsList = new ArrayList();
                if (args.ContainsKey("offsets") && args["offsets"] != null)
                {
                    if (args["offsets"] is string strOffsets)
                    {
                        foreach (string s in strOffsets.Split(new[] { ',', ';', ' ' }, StringSplitOptions.RemoveEmptyEntries))
                        {
                            ulong v;
                            // The unchecked cast keeps the low 32 bits, so 0xFFFFFFF8 becomes -8.
                            if (StaticPeAnalyzer.TryParseHexOrDec(s, out v)) offsetsList.Add((int)v);
                        }
                    }
                    else if (args["offsets"] is System.Collections.IEnumerable arrArgs)
                    {
                        foreach (var item in arrArgs)
                        {
                            ulong v;
                            if (StaticPeAnalyzer.TryParseHexOrDec(Convert.ToString(item), out v)) offsetsList.Add((int)v);
                        }
                    }
                }

                string valType = args.ContainsKey("valueType") && args["valueType"] != null ? Convert.ToString(args["valueType"]).Trim().ToLowerInvariant() : "float";
                // Anything other than float, int32 or double becomes float.
                if (valType != "float" && valType != "int32" && valType != "double") valType = "float";

                opt["mode"] = "pointer_lock";
                opt["module"] = module;
                // Stored as long so RestoreUnadoptedWrites can read it with Convert.ToInt64.
                opt["baseOffset"] = (long)baseOffset;
                opt["offsets"] = offsetsList;
                opt["valueType"] = valType;
                // The raw lockValue argument is stored, which may be null.
                opt["lockValue"] = lockValueObj;
            }
            else if (source == "static_code_cave")
            {
                // Same module default as static_pointer.
                string module = args.ContainsKey("module") ? Convert.ToString(args["module"]).Trim() : "";
                if (string.IsNullOrEmpty(module) && !string.IsNullOrEmpty(MainExecutablePath))
                {
                    module = Path.GetFileName(MainExecutablePath);
                }
                if (string.IsNullOrEmpty(module))
                {
                    return TruncateResult(new Dictionary<string, object> { { "ok", false }, { "reason", "INVALID_STATIC_CAVE" }, { "error", "static_code_cave 缺少 module 参数" } });
                }

                ulong hookRva = 0;
                string hookRvaStr = args.ContainsKey("hookRva") ? Convert.ToString(args["hookRva"]) : "";
                // The hook RVA may be hex or decimal; zero is refused.
                if (!StaticPeAnalyzer.TryParseHexOrDec(hookRvaStr, out hookRva) || hookRva == 0)
                {
                    return TruncateResult(new Dictionary<string, object> { { "ok", false }, { "reason", "INVALID_STATIC_CAVE" }, { "error", "static_code_cave 的 hookRva 无效: " + hookRvaStr } });
                }

                int patchLen = 0;
                if (args.ContainsKey("patchLength") && args["patchLength"] != null)
                    int.TryParse(Convert.ToString(args["patchLength"]), out patchLen);
                // The patch length must be 5 through 32 bytes; a missing or unparsable value is 0
                // and refused.
                if (patchLen < 5 || patchLen > 32)
                {
                    return TruncateResult(new Dictionary<string, object> { { "ok", false }, { "reason", "INVALID_STATIC_CAVE" }, { "error", "static_code_cave 的 patchLength 必须在 5~32 字节之间" } });
                }

                string expectedBytesHex = args.ContainsKey("expectedBytesHex") ? Convert.ToString(args["expectedBytesHex"]).Trim() : "";
                string caveHex = args.ContainsKey("caveHex") ? Convert.ToString(args["caveHex"]).Trim() : "";
                // Both byte strings are required; their format is only checked by the live check
                // below.
                if (string.IsNullOrWhiteSpace(expectedBytesHex) || string.IsNullOrWhiteSpace(caveHex))
                {
                    return TruncateResult(new Dictionary<string, object> { { "ok", false }, { "reason", "INVALID_STATIC_CAVE" }, { "error", "static_code_cave 必须提供 expectedBytesHex 与 caveHex" } });
                }

                opt["mode"] = "static_code_cave";
                opt["module"] = module;
                // The RVA is stored under baseOffset, the key used for module-relative positions.
                opt["baseOffset"] = (long)hookRva;
                opt["coverLength"] = patchLen;
                opt["origHex"] = expectedBytesHex;
                opt["patchHex"] = caveHex;
            }
            else if (source == "pointer" || (source != null && source.StartsWith("ptr_")))
            {
                // A source that is itself a "ptr_" id is used directly; otherwise the pointerId
                // argument is read.
                string targetPtrId = source.StartsWith("ptr_") ? source : (args.ContainsKey("pointerId") ? Convert.ToString(args["pointerId"]) : null);
                // With no id given and exactly one known pointer, that pointer is used.
                if (string.IsNullOrEmpty(targetPtrId) && _pointers.Count == 1)
                {
                    foreach (var k in _pointers.Keys) { targetPtrId = k; break; }
                }

                if (string.IsNullOrEmpty(targetPtrId) || !_pointers.ContainsKey(targetPtrId))
                {
                    return TruncateResult(new Dictionary<string, object> { { "ok", false }, { "reason", "POINTER_NOT_FOUND" }, { "error", "未知的 pointerId: " + (targetPtrId ?? "(空)") + "，请先调用 find_pointer 并传入返回的 pointerId" } });
                }

                var p = _pointers[targetPtrId];
                opt["mode"] = "pointer_lock";
                opt["module"] = p.ModuleName;
                opt["baseOffset"] = p.BaseOffset;
                // A copy of the offsets is stored; null offsets become an empty list.
                opt["offsets"] = new ArrayList(p.Offsets ?? new int[0]);
                opt["valueType"] = ScanValueTypeToString(p.ValueType);
                opt["lockValue"] = lockValueObj;
                // Also records the address the chain led to when it was found.
                opt["resolvedAddress"] = p.ResolvedAddress.ToInt64();
            }
            else
            {
                // 假设是候选地址或直接提供的解析地址，拷贝真实解析出的地址和值类型
                string scanId = args.ContainsKey("scanId") ? Convert.ToString(args["scanId"]) : null;
                // idx stays -1 unless an index is given, which selects nothing below.
                int idx = -1;
                if (args.ContainsKey("index") && args["index"] != null) int.TryParse(Convert.ToString(args["index"]), out idx);

                // A source of the form "scanId:index" is accepted when no scanId argument is
                // given.
                if (string.IsNullOrEmpty(scanId) && !string.IsNullOrEmpty(source) && source.Contains(":"))
                {
                    string[] parts = source.Split(':');
                    // Only exactly two parts naming a known scan are used.
                    if (parts.Length == 2 && _scans.ContainsKey(parts[0]))
                    {
                        scanId = parts[0];
                        int.TryParse(parts[1], out idx);
                    }
                }

                IntPtr targetAddr = IntPtr.Zero;
                ScanValueType vt = ScanValueType.Int32;

                if (!string.IsNullOrEmpty(scanId) && _scans.ContainsKey(scanId))
                {
                    var session = _scans[scanId];
                    // An out-of-range index leaves the address at zero for the next fallback.
                    if (idx >= 0 && idx < session.Items.Count)
                    {
                        var item = session.Items[idx];
                        targetAddr = item.Address;
                        vt = item.ValueType;
                    }
                }

                // The last test-write record in the dictionary's enumeration order becomes the
                // fallback target.
                if (targetAddr == IntPtr.Zero && _originalValues.Count > 0)
                {
                    OriginalValueRecord last = null;
                    foreach (var ov in _originalValues.Values) last = ov;
                    if (last != null && last.Address != IntPtr.Zero)
                    {
                        targetAddr = last.Address;
                        vt = last.Type;
                    }
                }

                if (targetAddr == IntPtr.Zero)
                    return TruncateResult(new Dictionary<string, object> { { "ok", false }, { "reason", "INVALID_DIRECT_LOCK_TARGET" }, { "error", "无法解析直接锁定的内存地址，请传入有效的 scanId 和 index（或改用 find_pointer 返回的 pointerId）" } });

                // The absolute address is stored under baseOffset; RestoreUnadoptedWrites reads it
                // back as a protected address.
                opt["mode"] = "direct_lock";
                opt["source"] = source;
                opt["baseOffset"] = targetAddr.ToInt64();
                opt["valueType"] = ScanValueTypeToString(vt);
                opt["lockValue"] = lockValueObj;
            }

            // 界面控件类型：显式声明为 slider 时附带取值范围与单位
            string explicitUiType = args.ContainsKey("uiType") && args["uiType"] != null
                ? Convert.ToString(args["uiType"]).Trim().ToLowerInvariant()
                : "";

            if (!string.IsNullOrEmpty(explicitUiType))
            {
                // Only "slider" adds extra fields; other uiType values are ignored.
                if (explicitUiType == "slider")
                {
                    // Defaults 1 and 100; an unparsable value becomes 0 through TryParse.
                    double minV = 1, maxV = 100;
                    if (args.ContainsKey("minValue") && args["minValue"] != null) double.TryParse(Convert.ToString(args["minValue"]), out minV);
                    if (args.ContainsKey("maxValue") && args["maxValue"] != null) double.TryParse(Convert.ToString(args["maxValue"]), out maxV);
                    // A maximum at or below the minimum becomes minimum + 10: min 50 with max 20
                    // becomes 60.
                    if (maxV <= minV) maxV = minV + 10.0;

                    opt["uiType"] = "slider";
                    opt["minValue"] = minV;
                    opt["maxValue"] = maxV;

                    if (args.ContainsKey("unit") && args["unit"] != null)
                    {
                        opt["unit"] = Convert.ToString(args["unit"]).Trim();
                    }
                }
            }

            // 实机内存交叉验证
            Dictionary<string, object> liveVerify = null;

            // The live check runs only with an attached process; offline static features are
            // accepted unchecked.
            if (source == "static_pointer" && _engine.AttachedPid > 0)
            {
                try
                {
                    string mod = Convert.ToString(opt["module"]);
                    long baseOff = Convert.ToInt64(opt["baseOffset"]);
                    var offsetsList = opt["offsets"] as ArrayList;
                    // The cast works because the offsets list holds ints.
                    int[] offs = offsetsList != null ? offsetsList.Cast<int>().ToArray() : new int[0];
                    string vTypeStr = Convert.ToString(opt["valueType"]);

                    IntPtr finalAddr;
                    if (_engine.ResolvePointerChain(mod, baseOff, offs, out finalAddr))
                    {
                        // Eight bytes for double, four for int32 and float.
                        int readSz = vTypeStr == "double" ? 8 : 4;
                        byte[] buf;
                        if (_engine.TryReadRawBytes(finalAddr, readSz, out buf))
                        {
                            // Decodes the bytes as the chosen type; the value is rounded to 4
                            // places for display.
                            double val = vTypeStr == "int32" ? BitConverter.ToInt32(buf, 0) :
                                         (vTypeStr == "double" ? BitConverter.ToDouble(buf, 0) : BitConverter.ToSingle(buf, 0));
                            liveVerify = new Dictionary<string, object> {
                                { "verified", true },
                                { "finalAddress", "0x" + finalAddr.ToInt64().ToString("X") },
                                { "currentValue", Math.Round(val, 4) },
                                { "note", "实机指针链解引用成功，请核对 currentValue 是否与玩家真实界面一致（警惕 Player[0] Gaia/中立槽位）！" }
                            };
                        }
                        else
                        {
                            // A chain that resolves to an unreadable address is still accepted,
                            // only flagged.
                            liveVerify = new Dictionary<string, object> {
                                { "verified", false },
                                { "finalAddress", "0x" + finalAddr.ToInt64().ToString("X") },
                                { "warning", "指针链指向地址不可读，请复查偏移或确认已进入对局" }
                            };
                        }
                    }
                    else
                    {
                        // A chain that fails to resolve is also accepted, with a warning.
                        liveVerify = new Dictionary<string, object> {
                            { "verified", false },
                            { "warning", "当前运行中的游戏内该静态指针链解引用失败（可能偏移有误、分析错启动壳，或尚未进入对局地图），建议用 read_pointer_chain 排查！" }
                        };
                    }
                }
                catch { }
            }
            else if (source == "static_code_cave" && _engine.AttachedPid > 0)
            {
                try
                {
                    string mod = Convert.ToString(opt["module"]);
                    long rva = Convert.ToInt64(opt["baseOffset"]);
                    string origHexStr = Convert.ToString(opt["origHex"]);

                    // 解析期望字节
                    var expectedBytes = new List<byte>();
                    // The expected bytes may be separated by spaces, commas, dashes, tabs or line
                    // breaks; tokens that are not hex bytes are skipped.
                    foreach (string hex in origHexStr.Split(new[] { ' ', ',', '-', '\t', '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries))
                    {
                        byte b;
                        if (byte.TryParse(hex, System.Globalization.NumberStyles.HexNumber, null, out b))
                            expectedBytes.Add(b);
                    }

                    if (expectedBytes.Count > 0)
                    {
                        IntPtr finalAddr;
                        // The engine turns module plus RVA into the live hook address.
                        if (_engine.ResolvePointerChain(mod, rva, null, out finalAddr)) // resolve module base
                        {
                            byte[] buf;
                            // Reads as many live bytes as were expected.
                            if (_engine.TryReadRawBytes(finalAddr, expectedBytes.Count, out buf))
                            {
                                bool match = true;
                                for (int k = 0; k < expectedBytes.Count; k++)
                                {
                                    if (buf[k] != expectedBytes[k]) { match = false; break; }
                                }

                                var actualHex = string.Join(" ", buf.Select(b => b.ToString("X2")));
                                // A byte mismatch is the one live check that refuses the feature.
                                if (!match)
                                {
                                    return TruncateResult(new Dictionary<string, object> {
                                        { "ok", false },
                                        { "reason", "LIVE_BYTES_MISMATCH" },
                                        { "error", "实机预检拦截：运行中模块 " + mod + "+0x" + rva.ToString("X") + " 的实时字节 [" + actualHex + "] 与 expectedBytesHex [" + origHexStr + "] 不一致（可能版本/补丁不同或分析错了启动壳），请核对后再提交！" }
                                    });
                                }

                                // Records the live bytes for the caller when they match.
                                liveVerify = new Dictionary<string, object> {
                                    { "verified", true },
                                    { "hookAddress", "0x" + finalAddr.ToInt64().ToString("X") },
                                    { "liveBytes", actualHex },
                                    { "note", "实机代码洞注入点原字节 100% 匹配" }
                                };
                            }
                        }
                    }
                }
                catch { }
            }

            // Adds the feature; patches were already marked adopted above.
            var feature = new FeatureRecord { FeatureId = featId, Label = label, Source = source, LockValue = lockValueObj, Option = opt };
            _features.Add(feature);

            var res = new Dictionary<string, object> {
                { "ok", true },
                { "featureId", featId },
                { "label", label },
                { "source", source },
                { "lockValue", lockValueObj },
                { "option", opt }
            };
            // liveVerify is absent when no check ran or when it threw.
            if (liveVerify != null)
            {
                res["liveVerify"] = liveVerify;
            }
            return TruncateResult(res);
        }

        private Dictionary<string, object> ExecuteRemoveFeature(Dictionary<string, object> args)
        {
            string featId = Convert.ToString(args["featureId"]);
            // Removes every feature with that id; an unknown id gives removed false with ok true.
            // Adopted patches keep their flag.
            int removed = _features.RemoveAll(f => f.FeatureId == featId);
            return TruncateResult(new Dictionary<string, object> { { "ok", true }, { "removed", removed > 0 } });
        }

        // ============================================================
        // 游戏窗口截图：优先按进程主窗口区域抓取，找不到窗口时截取主屏
        // 返回 PNG 保存的绝对路径
        // ============================================================
        public static string CaptureGameWindow(int pid, string processName, out int width, out int height, out string errMsg)
        {
            // All out values are set up front so every return leaves them defined.
            width = 0;
            height = 0;
            errMsg = "";
            try
            {
                // Screenshots go to a fixed subfolder of LocalApplicationData.
                string dir = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                    "NorleRio", "ai_screenshots");
                if (!Directory.Exists(dir)) { Directory.CreateDirectory(dir); }

                // 优先按 pid 找主窗口
                IntPtr hwnd = IntPtr.Zero;
                // The process's main window is tried first.
                if (pid > 0)
                {
                    try
                    {
                        var proc = Process.GetProcessById(pid);
                        if (!proc.HasExited) { hwnd = proc.MainWindowHandle; }
                    }
                    catch { }
                }
                // 按进程名兜底
                if (hwnd == IntPtr.Zero && !string.IsNullOrEmpty(processName))
                {
                    // Every ".exe" is removed from the name because GetProcessesByName takes names
                    // without extension.
                    string lookup = processName.Replace(".exe", "").Trim();
                    try
                    {
                        var procs = Process.GetProcessesByName(lookup);
                        if (procs != null && procs.Length > 0)
                        {
                            foreach (var p in procs)
                            {
                                // The first same-name process that has a main window is used.
                                try { if (p.MainWindowHandle != IntPtr.Zero) { hwnd = p.MainWindowHandle; break; } } catch { }
                            }
                        }
                    }
                    catch { }
                }

                Rectangle bounds;
                RECT r;
                // The window rectangle is used only if it is larger than 80 pixels on both sides;
                // a 60 by 400 rectangle falls back to the primary screen.
                if (hwnd != IntPtr.Zero && GetWindowRect(hwnd, out r) && (r.Right - r.Left) > 80 && (r.Bottom - r.Top) > 80)
                {
                    bounds = new Rectangle(r.Left, r.Top, r.Right - r.Left, r.Bottom - r.Top);
                }
                else
                {
                    // 兜底：主屏全屏截图
                    Rectangle sb = System.Windows.Forms.Screen.PrimaryScreen.Bounds;
                    bounds = new Rectangle(sb.Left, sb.Top, sb.Width, sb.Height);
                }

                width = bounds.Width;
                height = bounds.Height;

                // Timestamped to the millisecond so successive captures get different names.
                string pngFile = "screen_" + DateTime.Now.ToString("yyyyMMdd_HHmmssfff") + ".png";
                string pngPath = Path.Combine(dir, pngFile);

                using (var bmp = new Bitmap(bounds.Width, bounds.Height))
                {
                    using (var gfx = Graphics.FromImage(bmp))
                    {
                        // CopyFromScreen copies whatever is drawn on screen in that rectangle,
                        // including windows lying over the game.
                        gfx.CopyFromScreen(bounds.Left, bounds.Top, 0, 0, bounds.Size);
                    }
                    bmp.Save(pngPath, System.Drawing.Imaging.ImageFormat.Png);
                }

                return pngPath;
            }
            catch (Exception ex)
            {
                // Any exception gives null with its message.
                errMsg = ex.Message;
                return null;
            }
        }

        private Dictionary<string, object> ExecuteCaptureScreen(Dictionary<string, object> args)
        {
            // With vision off, no capture is taken.
            if (!SupportsVision)
            {
                return TruncateResult(new Dictionary<string, object> { { "ok", false }, { "error", "模型看不到图片，请用数值和代码判断" } });
            }

            int w, h;
            string errMsg;
            string savedPath = CaptureGameWindow(
                _engine != null ? _engine.AttachedPid : 0,
                ProcessName,
                out w,
                out h,
                out errMsg);

            // A null path or a file that is missing counts as failure.
            if (string.IsNullOrEmpty(savedPath) || !System.IO.File.Exists(savedPath))
            {
                return TruncateResult(new Dictionary<string, object> { { "ok", false }, { "reason", "CAPTURE_FAILED" }, { "error", "截取游戏画面失败: " + errMsg } });
            }

            try
            {
                using (var origBmp = new Bitmap(savedPath))
                {
                    // Scaled to width 1280 with the aspect kept: 1920x1080 becomes 1280x720 and
                    // 800x600 becomes 1280x960.
                    int targetW = 1280;
                    int targetH = (int)((double)origBmp.Height * targetW / origBmp.Width);
                    using (var resBmp = new Bitmap(targetW, targetH))
                    {
                        using (var g = Graphics.FromImage(resBmp))
                        {
                            g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
                            g.DrawImage(origBmp, 0, 0, targetW, targetH);
                        }
                        using (var ms = new System.IO.MemoryStream())
                        {
                            // The image is sent as JPEG in a base64 data URL; the PNG file stays
                            // on disk.
                            resBmp.Save(ms, System.Drawing.Imaging.ImageFormat.Jpeg);
                            string base64 = Convert.ToBase64String(ms.ToArray());
                            return TruncateResult(new Dictionary<string, object> {
                                { "ok", true },
                                { "image_data_url", "data:image/jpeg;base64," + base64 },
                                { "width", targetW },
                                { "height", targetH }
                            });
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                return TruncateResult(new Dictionary<string, object> { { "ok", false }, { "error", "处理图片失败: " + ex.Message } });
            }
        }

        private string ResolveTargetPeFile(string moduleArg)
        {
            // 优先用已附加进程的真实可执行文件路径（pid 作用域）
            if (_engine != null && _engine.AttachedPid > 0)
            {
                // With a running process, a named module is looked up among loaded modules, and
                // its file path is used when it exists.
                if (!string.IsNullOrWhiteSpace(moduleArg))
                {
                    string m = moduleArg.Trim();
                    try
                    {
                        var mods = _engine.EnumerateModules(_engine.AttachedPid);
                        foreach (var t in mods)
                        {
                            if (string.Equals(t.Item1, m, StringComparison.OrdinalIgnoreCase) && !string.IsNullOrEmpty(t.Item4) && System.IO.File.Exists(t.Item4))
                                return t.Item4;
                        }
                    }
                    catch { }
                }
                else
                {
                    // With a running process and no module named, the process image path is used.
                    string exe = MemoryEngine.GetProcessImagePath(_engine.AttachedPid);
                    if (!string.IsNullOrEmpty(exe) && System.IO.File.Exists(exe))
                        return exe;
                }
            }

            // Then a named module is tried as a full path, beside the main executable, and by
            // recursive search in the game folder, taking the first match.
            if (!string.IsNullOrWhiteSpace(moduleArg))
            {
                string m = moduleArg.Trim();
                if (System.IO.File.Exists(m)) return m; // 完整绝对路径
                if (!string.IsNullOrEmpty(MainExecutablePath))
                {
                    string dir = System.IO.Path.GetDirectoryName(MainExecutablePath);
                    if (!string.IsNullOrEmpty(dir))
                    {
                        string p = System.IO.Path.Combine(dir, m);
                        if (System.IO.File.Exists(p)) return p;
                    }
                }
                if (!string.IsNullOrEmpty(GameDirectory) && System.IO.Directory.Exists(GameDirectory))
                {
                    try
                    {
                        var files = System.IO.Directory.GetFiles(GameDirectory, m, System.IO.SearchOption.AllDirectories);
                        if (files.Length > 0) return files[0];
                    }
                    catch { }
                }
            }

            // When nothing above matched, the main executable is used even if a different module
            // was named.
            if (!string.IsNullOrEmpty(MainExecutablePath) && System.IO.File.Exists(MainExecutablePath))
                return MainExecutablePath;

            if (_engine != null && _engine.AttachedPid > 0)
            {
                string exe = MemoryEngine.GetProcessImagePath(_engine.AttachedPid);
                if (!string.IsNullOrEmpty(exe) && System.IO.File.Exists(exe))
                    return exe;
            }

            if (!string.IsNullOrEmpty(GameDirectory) && System.IO.Directory.Exists(GameDirectory))
            {
                string msg, detail;
                // Last resort: the main-executable detection over the game folder.
                var cands = LocalBinaryAnalyzer.DetectMainGameExecutable(GameDirectory, out msg, out detail);
                if (!string.IsNullOrEmpty(cands) && System.IO.File.Exists(cands)) return cands;
            }
            // An empty path is passed on to the analyzer when nothing was found.
            return "";
        }

        private Dictionary<string, object> ExecutePeInfo(Dictionary<string, object> args)
        {
            string moduleArg = args != null && args.ContainsKey("module") ? Convert.ToString(args["module"]) : "";
            string filePath = ResolveTargetPeFile(moduleArg);
            // The analyzer gets whatever path was resolved, possibly empty.
            var info = StaticPeAnalyzer.GetInfo(filePath);

            // 静态 PE 大小上下文诊断：角色级大型 RPG 游戏主程序通常远 >= 4MB
            if (info != null && !string.IsNullOrEmpty(filePath) && System.IO.File.Exists(filePath))
            {
                try
                {
                    // Size in megabytes with two decimals is added to the analyzer's answer.
                    var fi = new System.IO.FileInfo(filePath);
                    double sizeMB = Math.Round(fi.Length / 1024.0 / 1024.0, 2);
                    info["resolvedPath"] = filePath;
                    info["fileSizeMB"] = sizeMB;
                    // Files under 4 MB get a warning: a 2.5 MB file is flagged.
                    if (sizeMB < 4.0)
                    {
                        info["stubWarning"] = "目标 PE 文件仅 " + sizeMB + " MB，疑似启动器壳(Launcher Stub)而非真实游戏本体；若游戏已运行请优先核对 get_context 返回的 attachedExePath，或向玩家确认真实资料片/补丁版路径！";
                    }
                }
                catch { }
            }

            return TruncateResult(info);
        }

        private Dictionary<string, object> ExecutePeSearchStrings(Dictionary<string, object> args)
        {
            string moduleArg = args != null && args.ContainsKey("module") ? Convert.ToString(args["module"]) : "";
            string query = args != null && args.ContainsKey("query") ? Convert.ToString(args["query"]) : "";
            // Default 20 results; an unparsable value becomes 0 and is passed on unchanged.
            int maxResults = 20;
            if (args != null && args.ContainsKey("maxResults") && args["maxResults"] != null)
                int.TryParse(Convert.ToString(args["maxResults"]), out maxResults);
            string filePath = ResolveTargetPeFile(moduleArg);
            // The query is passed through as given.
            return TruncateResult(StaticPeAnalyzer.SearchStrings(filePath, query, maxResults));
        }

        private Dictionary<string, object> ExecutePeFindXrefs(Dictionary<string, object> args)
        {
            string moduleArg = args != null && args.ContainsKey("module") ? Convert.ToString(args["module"]) : "";
            // The target RVA stays a string; parsing is up to the analyzer.
            string targetRva = args != null && args.ContainsKey("targetRva") ? Convert.ToString(args["targetRva"]) : "";
            int maxResults = 20;
            if (args != null && args.ContainsKey("maxResults") && args["maxResults"] != null)
                int.TryParse(Convert.ToString(args["maxResults"]), out maxResults);
            string filePath = ResolveTargetPeFile(moduleArg);
            return TruncateResult(StaticPeAnalyzer.FindXrefs(filePath, targetRva, maxResults));
        }

        private Dictionary<string, object> ExecutePeDisasm(Dictionary<string, object> args)
        {
            string moduleArg = args != null && args.ContainsKey("module") ? Convert.ToString(args["module"]) : "";
            string rvaStr = args != null && args.ContainsKey("rva") ? Convert.ToString(args["rva"]) : "";
            // Default 35 instructions; an unparsable value becomes 0 and is passed on.
            int count = 35;
            if (args != null && args.ContainsKey("count") && args["count"] != null)
                int.TryParse(Convert.ToString(args["count"]), out count);
            string filePath = ResolveTargetPeFile(moduleArg);
            return TruncateResult(StaticPeAnalyzer.Disassemble(filePath, rvaStr, count));
        }

        private Dictionary<string, object> ExecutePeReadBytes(Dictionary<string, object> args)
        {
            string moduleArg = args != null && args.ContainsKey("module") ? Convert.ToString(args["module"]) : "";
            string rvaStr = args != null && args.ContainsKey("rva") ? Convert.ToString(args["rva"]) : "";
            // Default 16 bytes; an unparsable value becomes 0 and is passed on.
            int count = 16;
            if (args != null && args.ContainsKey("count") && args["count"] != null)
                int.TryParse(Convert.ToString(args["count"]), out count);
            string filePath = ResolveTargetPeFile(moduleArg);
            return TruncateResult(StaticPeAnalyzer.ReadBytes(filePath, rvaStr, count));
        }

        private Dictionary<string, object> ExecutePeFindVtable(Dictionary<string, object> args)
        {
            string moduleArg = args != null && args.ContainsKey("module") ? Convert.ToString(args["module"]) : "";
            string targetRva = args != null && args.ContainsKey("targetRva") ? Convert.ToString(args["targetRva"]) : "";
            // Defaults are 4 slots before and 28 after; unparsable values become 0.
            int slotsBefore = 4;
            int slotsAfter = 28;
            if (args != null && args.ContainsKey("slotsBefore") && args["slotsBefore"] != null)
                int.TryParse(Convert.ToString(args["slotsBefore"]), out slotsBefore);
            if (args != null && args.ContainsKey("slotsAfter") && args["slotsAfter"] != null)
                int.TryParse(Convert.ToString(args["slotsAfter"]), out slotsAfter);
            string filePath = ResolveTargetPeFile(moduleArg);
            return TruncateResult(StaticPeAnalyzer.FindVtable(filePath, targetRva, slotsBefore, slotsAfter));
        }

        private Dictionary<string, object> ExecuteReadPointerChain(Dictionary<string, object> args)
        {
            // Re-attaches first so a restarted game can be read.
            EnsureAttachedIfRunning();
            // Without a running game, this read-only check is refused.
            if (_engine.AttachedPid <= 0)
                return TruncateResult(new Dictionary<string, object> { { "ok", false }, { "reason", "NOT_RUNNING" }, { "error", "游戏当前未运行，无法进行实机指针链只读验证（仍可继续离线静态逆向）" } });

            string module = args != null && args.ContainsKey("module") && args["module"] != null ? Convert.ToString(args["module"]).Trim() : "";
            if (string.IsNullOrEmpty(module))
            {
                // A missing module defaults to the attached process name, then to the main
                // executable's file name.
                module = !string.IsNullOrEmpty(_engine.AttachedProcessName) ? _engine.AttachedProcessName : System.IO.Path.GetFileName(MainExecutablePath ?? "");
            }

            ulong baseOffsetU = 0;
            string baseOffsetStr = args != null && args.ContainsKey("baseOffset") ? Convert.ToString(args["baseOffset"]) : "";
            // The base offset may be hex or decimal; zero is refused.
            if (!StaticPeAnalyzer.TryParseHexOrDec(baseOffsetStr, out baseOffsetU) || baseOffsetU == 0)
                return TruncateResult(new Dictionary<string, object> { { "ok", false }, { "reason", "INVALID_ARG" }, { "error", "baseOffset 无效: " + baseOffsetStr } });

            // Offsets are parsed like add_feature's, including the cast to 32 bits.
            var offsets = new List<int>();
            if (args != null && args.ContainsKey("offsets") && args["offsets"] != null)
            {
                if (args["offsets"] is string sOff)
                {
                    foreach (var t in sOff.Split(new[] { ',', ';', ' ' }, StringSplitOptions.RemoveEmptyEntries))
                    {
                        ulong v;
                        if (StaticPeAnalyzer.TryParseHexOrDec(t, out v)) offsets.Add((int)v);
                    }
                }
                else if (args["offsets"] is System.Collections.IEnumerable arr)
                {
                    foreach (var item in arr)
                    {
                        ulong v;
                        if (StaticPeAnalyzer.TryParseHexOrDec(Convert.ToString(item), out v)) offsets.Add((int)v);
                    }
                }
            }

            string valueType = args != null && args.ContainsKey("valueType") && args["valueType"] != null ? Convert.ToString(args["valueType"]).Trim().ToLowerInvariant() : "float";
            int count = 1;
            if (args != null && args.ContainsKey("count") && args["count"] != null)
                int.TryParse(Convert.ToString(args["count"]), out count);
            // At least one element; at most 64 for bytes and 16 for any other type.
            if (count < 1) count = 1;
            if (valueType == "bytes" && count > 64) count = 64;
            else if (valueType != "bytes" && count > 16) count = 16;

            IntPtr finalAddr;
            // Each step of the chain must resolve, or the call fails.
            if (!_engine.ResolvePointerChain(module, (long)baseOffsetU, offsets.ToArray(), out finalAddr))
                return TruncateResult(new Dictionary<string, object> { { "ok", false }, { "reason", "CHAIN_DEREF_FAILED" }, { "error", "指针链解引用失败（可能某级指针为 NULL、尚未进入对局地图、或模块/偏移不对）" } });

            bool is32 = _engine.IsTarget32Bit();
            // Element size is 1 for bytes, 8 for double, 4 or 8 for ptr by target bitness, and 4
            // for everything else, including unknown type names.
            int elemSize = valueType == "bytes" ? 1 : (valueType == "double" ? 8 : (valueType == "ptr" ? (is32 ? 4 : 8) : 4));
            int totalLen = elemSize * count;
            byte[] buf;
            if (!_engine.TryReadRawBytes(finalAddr, totalLen, out buf))
                return TruncateResult(new Dictionary<string, object> { { "ok", false }, { "reason", "READ_FAILED" }, { "finalAddress", "0x" + finalAddr.ToInt64().ToString("X") }, { "error", "无法读取目标地址 0x" + finalAddr.ToInt64().ToString("X") + " 的 " + totalLen + " 字节" } });

            var values = new List<object>();
            if (valueType == "bytes")
            {
                // Bytes are returned as hex only.
                return TruncateResult(new Dictionary<string, object> { { "ok", true }, { "finalAddress", "0x" + finalAddr.ToInt64().ToString("X") }, { "valueType", "bytes" }, { "count", buf.Length }, { "hex", string.Join(" ", buf.Select(b => b.ToString("X2"))) } });
            }

            // Any type name not listed is decoded as float.
            for (int i = 0; i < count; i++)
            {
                int o = i * elemSize;
                if (valueType == "int32") values.Add(BitConverter.ToInt32(buf, o));
                else if (valueType == "uint32") values.Add(BitConverter.ToUInt32(buf, o));
                else if (valueType == "double") values.Add(Math.Round(BitConverter.ToDouble(buf, o), 4));
                else if (valueType == "ptr") values.Add("0x" + (is32 ? (long)BitConverter.ToUInt32(buf, o) : BitConverter.ToInt64(buf, o)).ToString("X"));
                else values.Add(Math.Round((double)BitConverter.ToSingle(buf, o), 4));
            }

            // The raw bytes are returned as hex next to the decoded values.
            return TruncateResult(new Dictionary<string, object> { { "ok", true }, { "finalAddress", "0x" + finalAddr.ToInt64().ToString("X") }, { "valueType", valueType }, { "count", count }, { "values", values }, { "hex", string.Join(" ", buf.Select(b => b.ToString("X2"))) } });
        }

        private Dictionary<string, object> ExecuteSay(Dictionary<string, object> args)
        {
            // Only echoes the text back with displayed set.
            string text = args.ContainsKey("text") ? Convert.ToString(args["text"]) : "";
            return TruncateResult(new Dictionary<string, object> { { "ok", true }, { "displayed", true }, { "text", text } });
        }

        private Dictionary<string, object> ExecuteFinish(Dictionary<string, object> args)
        {
            // A missing summary becomes an empty string.
            string summary = args.ContainsKey("summary") ? Convert.ToString(args["summary"]) : "";

            // 还原所有未采纳为功能的临时试写与补丁
            RestoreUnadoptedWrites();

            var optionsList = new List<Dictionary<string, object>>();
            // Features are not cleared, so finish can be called again.
            foreach (var f in _features)
            {
                optionsList.Add(f.Option);
            }

            return TruncateResult(new Dictionary<string, object> {
                { "ok", true },
                { "finished", true },
                { "summary", summary },
                { "featuresCount", _features.Count },
                { "features", optionsList }
            });
        }


        private static string ScanValueTypeToString(ScanValueType vt)
        {
            // Unknown and every other value map to "int32".
            switch (vt)
            {
                case ScanValueType.Float: return "float";
                case ScanValueType.Double: return "double";
                default: return "int32";
            }
        }

        /// <summary>
        /// 移交清理：卸载所有已采纳的在线代码补丁（恢复原内存），
        /// 避免把游戏进程里被改了的字节/代码洞留着。
        /// </summary>
        public void UninstallAdoptedPatchesForHandover()
        {
            // Only adopted patches are reverted; their records and flags stay in _patches.
            foreach (var kv in _patches)
            {
                var p = kv.Value;
                if (p.Adopted)
                {
                    try
                    {
                        // Saved original bytes are required for both kinds.
                        if (p.Kind == "nop" && p.OrigBytes != null)
                        {
                            _engine.WriteProtectedBytes((IntPtr)(long)p.Address, p.OrigBytes);
                        }
                        else if (p.Kind == "force_value" && p.OrigBytes != null)
                        {
                            _engine.UninstallAobCave((IntPtr)(long)p.Address, p.OrigBytes, p.CaveAddr);
                        }
                    }
                    catch { }
                }
            }
        }

        /// <summary>
        /// 完成或切换游戏时，还原所有未提取为功能的临时在线试写与指令补丁。
        /// </summary>
        public void RestoreUnadoptedWrites()
        {
            // 收集已保存为功能（已采纳）的运行时内存地址，避免意外撤销
            var adoptedAddrSet = new HashSet<long>();
            // Collects the addresses still owned by features so their test writes are left alone.
            foreach (var f in _features)
            {
                if (f.Option != null)
                {
                    string m = f.Option.ContainsKey("mode") ? Convert.ToString(f.Option["mode"]) : "";
                    // A direct lock stores the absolute address under baseOffset.
                    if (m == "direct_lock" && f.Option.ContainsKey("baseOffset"))
                    {
                        long raw = Convert.ToInt64(f.Option["baseOffset"]);
                        if (raw != 0) adoptedAddrSet.Add(raw);
                    }
                    else if (f.Option.ContainsKey("offsets"))
                    {
                        // Chain-based features hold module, base and offsets.
                        string mod = Convert.ToString(f.Option["module"]);
                        long bOff = Convert.ToInt64(f.Option["baseOffset"]);
                        int[] offs = null;
                        // Offsets may be an int array or another list such as the ArrayList
                        // add_feature stores.
                        if (f.Option["offsets"] is int[])
                        {
                            offs = (int[])f.Option["offsets"];
                        }
                        else if (f.Option["offsets"] is System.Collections.IEnumerable ie && !(f.Option["offsets"] is string))
                        {
                            var list = new System.Collections.Generic.List<int>();
                            foreach (var item in ie)
                            {
                                int val;
                                if (int.TryParse(Convert.ToString(item), out val)) list.Add(val);
                            }
                            offs = list.ToArray();
                        }
                        if (offs != null)
                        {
                            IntPtr resolved;
                            // Chains are resolved at this moment; one that fails to resolve
                            // protects nothing.
                            if (_engine.ResolvePointerChain(mod, bOff, offs, out resolved) && resolved != IntPtr.Zero)
                            {
                                adoptedAddrSet.Add(resolved.ToInt64());
                            }
                        }
                    }
                }
            }

            // 还原临时 Test Write
            var removeKeysWrite = new List<string>();
            // Test writes at unprotected addresses are restored, raw bytes first, otherwise the
            // recorded value.
            foreach (var kv in _originalValues)
            {
                if (!adoptedAddrSet.Contains(kv.Value.Address.ToInt64()))
                {
                    try
                    {
                        var origin = kv.Value;
                        if (origin.OriginalBytes != null && origin.OriginalBytes.Length > 0)
                        {
                            _engine.WriteProtectedBytes(origin.Address, origin.OriginalBytes);
                        }
                        else
                        {
                            _engine.WriteValue(origin.Address, origin.Type, origin.OriginalValue);
                        }
                    }
                    catch { }
                    // Keys are removed after the loop because removing during enumeration would
                    // throw.
                    removeKeysWrite.Add(kv.Key);
                }
            }
            foreach (var k in removeKeysWrite)
            {
                _originalValues.Remove(k);
            }

            // 还原未采纳的临时补丁（已采纳的不撤销）
            var removeKeysPatch = new List<string>();
            // Patches not adopted are reverted and dropped; adopted patches stay in place.
            foreach (var kv in _patches)
            {
                if (!kv.Value.Adopted)
                {
                    var p = kv.Value;
                    try
                    {
                        if (p.Kind == "nop")
                        {
                            _engine.WriteProtectedBytes((IntPtr)(long)p.Address, p.OrigBytes);
                        }
                        else if (p.Kind == "force_value")
                        {
                            _engine.UninstallAobCave((IntPtr)(long)p.Address, p.OrigBytes, p.CaveAddr);
                        }
                    }
                    catch { }
                    removeKeysPatch.Add(kv.Key);
                }
            }
            foreach (var k in removeKeysPatch)
            {
                _patches.Remove(k);
            }
        }

        /// <summary>
        /// After finish: reverts what no feature adopted; the adopted test writes and patches now
        /// belong to the trainer profile, so they are forgotten here and never reverted.
        /// </summary>
        public void AdoptWrittenAddressesToProfile()
        {
            // After the restore only adopted entries remain, and clearing them means later resets
            // never touch them.
            RestoreUnadoptedWrites();
            _originalValues.Clear();
            _patches.Clear();
        }

        /// <summary>紧急复位：先停掉锁定线程，再还原全部试写与补丁。</summary>
        public void EmergencyWriteReset()
        {
            // Stopping the lock thread first keeps it from writing locked values again after the
            // restore.
            StopLockThread();
            RestoreAllTestWrites();
        }

        public void RestoreAllTestWrites()
        {
            // Every test write is restored, adopted or not.
            foreach (var kv in _originalValues)
            {
                try
                {
                    var origin = kv.Value;
                    if (origin.OriginalBytes != null && origin.OriginalBytes.Length > 0)
                    {
                        _engine.WriteProtectedBytes(origin.Address, origin.OriginalBytes);
                    }
                    else
                    {
                        _engine.WriteValue(origin.Address, origin.Type, origin.OriginalValue);
                    }
                }
                catch { }
            }
            _originalValues.Clear();

            // Every patch is reverted, adopted ones included.
            foreach (var kv in _patches)
            {
                var p = kv.Value;
                try
                {
                    if (p.Kind == "nop")
                    {
                        _engine.WriteProtectedBytes((IntPtr)(long)p.Address, p.OrigBytes);
                    }
                    else if (p.Kind == "force_value")
                    {
                        _engine.UninstallAobCave((IntPtr)(long)p.Address, p.OrigBytes, p.CaveAddr);
                    }
                }
                catch { }
            }
            _patches.Clear();
        }

        /// <summary>
        /// Shrinks the result in place and returns the same dictionary.
        /// </summary>
        private Dictionary<string, object> TruncateResult(Dictionary<string, object> dict)
        {
            try
            {
                // Up to 12,000 serialized characters the result passes unchanged.
                string jsonStr = _serializer.Serialize(dict);
                if (jsonStr.Length <= 12000) return dict;
                // truncated is set once the limit is exceeded, even if trimming cannot bring it
                // under.
                dict["truncated"] = true;

                if (dict.ContainsKey("samples") && dict["samples"] is System.Collections.IList list)
                {
                    // Samples are removed from the end until the result fits or two remain; the
                    // dictionary is serialized again after each removal.
                    while (list.Count > 2 && _serializer.Serialize(dict).Length > 12000)
                    {
                        list.RemoveAt(list.Count - 1);
                    }
                }
                if (dict.ContainsKey("modules") && dict["modules"] is System.Collections.IList modList)
                {
                    // Modules are removed from the end until it fits or ten remain.
                    while (modList.Count > 10 && _serializer.Serialize(dict).Length > 12000)
                    {
                        modList.RemoveAt(modList.Count - 1);
                    }
                }
            }
            catch { }
            // Other oversize fields are not touched; serializer errors return the dictionary as it
            // was.
            return dict;
        }

        public void Dispose()
        {
            // Stops the lock thread before restoring, as EmergencyWriteReset does.
            StopLockThread();
            RestoreAllTestWrites();
            // Scans, pointers and features are dropped after memory has been restored.
            _scans.Clear();
            _pointers.Clear();
            _features.Clear();
        }

        public class ScanSession
        {
            public string ScanId;
            public ScanValueType ValueType;
            public ScanMode Mode;
            /// <summary>
            /// Starts empty, which is part of what makes a new snapshot session count as
            /// snapshot-based.
            /// </summary>
            public List<ScanResultItem> Items = new List<ScanResultItem>();
            /// <summary>
            /// Raw snapshots from scan_unknown; scan_unknown sets them to null when the session is
            /// evicted.
            /// </summary>
            public List<MemoryRegionSnapshot> Snapshots;
            /// <summary>
            /// Match sets left by a snapshot refine; later relative refines narrow these.
            /// </summary>
            public List<RegionCandidateMatches> RegionMatches;
            /// <summary>
            /// Can exceed Items.Count, because Items may hold only samples.
            /// </summary>
            public long TotalMatches;

            /// <summary>
            /// True only before the first refine: snapshots present, no region matches and no
            /// items.
            /// </summary>
            public bool IsSnapshotBased
            {
                get
                {
                    return Snapshots != null && Snapshots.Count > 0 &&
                           (RegionMatches == null || RegionMatches.Count == 0) &&
                           (Items == null || Items.Count == 0);
                }
            }
        }

        public class PointerInfo
        {
            public string PointerId;
            public string ModuleName;
            public long BaseOffset;
            public int[] Offsets;
            public string FullExpression;
            public ScanValueType ValueType;
            /// <summary>
            /// Taken when the chain was found; verify_lock resolves the chain again while
            /// find_writers uses this value.
            /// </summary>
            public IntPtr ResolvedAddress;
        }

        public class OriginalValueRecord
        {
            public IntPtr Address;
            public ScanValueType Type;
            public double OriginalValue;
            /// <summary>
            /// Preferred by the bulk restore methods; restore_write uses OriginalValue instead.
            /// </summary>
            public byte[] OriginalBytes;
        }

        public class FeatureRecord
        {
            public string FeatureId;
            public string Label;
            public string Source;
            public object LockValue;
            /// <summary>
            /// The option dictionary is what finish returns for each feature.
            /// </summary>
            public Dictionary<string, object> Option;
        }

        // ============================================================
        // 指令窥探 / 硬件断点 / 补丁工具：内部数据结构
        // ============================================================

        public class ActiveLockItem
        {
            /// <summary>
            /// Same value as the dictionary key in _activeLocks.
            /// </summary>
            public string Key;
            public string PointerId;
            /// <summary>
            /// Used directly when there is no chain, and as the fallback when a chain fails.
            /// </summary>
            public IntPtr Address;
            public ScanValueType ValueType;
            public double LockValue;

            // 支持指针链实时解析以规避基址 ASLR 漂移
            public string ModuleName;
            public long BaseOffset;
            /// <summary>
            /// Non-empty offsets together with a module name make the lock thread re-resolve the
            /// address on each pass.
            /// </summary>
            public int[] Offsets;
        }

        public class WriterRecord
        {
            public string WriterId;
            /// <summary>
            /// Absolute address of the writing instruction in the target.
            /// </summary>
            public ulong Address;
            public int Length;
            public string ModuleName;
            /// <summary>
            /// Offset within ModuleName, printed by read_code and find_writers.
            /// </summary>
            public long ModuleOffset;
            public int HitCount;
            public InstructionInfo Instruction;
            public string DisasmText;
            /// <summary>
            /// The data address the instruction wrote to.
            /// </summary>
            public ulong TargetAddress;
        }

        public class PatchRecord
        {
            public string PatchId;
            public string WriterId;
            public WriterRecord Writer;
            public string Kind;       // "nop" 或 "force_value"
            public ulong Address;
            /// <summary>
            /// The patched instruction's length; equal to CoverLength for NOP patches.
            /// </summary>
            public int Length;
            /// <summary>
            /// Bytes overwritten; for force_value it can span several instructions.
            /// </summary>
            public int CoverLength;
            public byte[] OrigBytes;  // 安放补丁前的原始字节
            /// <summary>
            /// Zero for NOP patches, which have no cave.
            /// </summary>
            public IntPtr CaveAddr;
            public double LockValue;
            public string ValueType;
            /// <summary>
            /// Set by add_feature; adopted patches survive RestoreUnadoptedWrites.
            /// </summary>
            public bool Adopted;
        }

        /// <summary>
        /// Laid out as the Win32 RECT, four ints in left, top, right, bottom order, so
        /// GetWindowRect can fill it.
        /// </summary>
        public struct RECT
        {
            public int Left;
            public int Top;
            public int Right;
            public int Bottom;
        }

        [DllImport("user32.dll")]
        private static extern IntPtr GetForegroundWindow();

        [DllImport("user32.dll", SetLastError = true)]
        private static extern uint GetWindowThreadProcessId(IntPtr hWnd, out uint lpdwProcessId);

        /// <summary>
        /// Fills the window's outer rectangle in screen coordinates; CaptureGameWindow uses it for
        /// the capture area.
        /// </summary>
        [DllImport("user32.dll", SetLastError = true)]
        public static extern bool GetWindowRect(IntPtr hWnd, out RECT lpRect);

        [DllImport("user32.dll")]
        public static extern bool IsWindowVisible(IntPtr hWnd);
    }
}
