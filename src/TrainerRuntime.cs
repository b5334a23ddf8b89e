/*
 * Loads a trainer spec into TrainerOption records and switches each one on or off in the process
 * the MemoryEngine is attached to. pointer_lock and direct_lock change nothing when enabled; they
 * only check that the address resolves. While any of them is on, a 100 ms timer rewrites LockValue
 * to the resolved address. aob_patch, aob_cave, static_code_cave and time_scale rewrite code once:
 * the hook address, the original bytes and any cave are kept on the option so RestorePatch can
 * undo them. Load and Dispose call DisableAll first. The option list is guarded by _sync and
 * copied before each loop, so the timer thread never walks it while another thread changes it.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Threading;
using NorleRio;

namespace XiRangFidelityEngine
{
    /// <summary>One switch of a trainer spec ("options" entry).</summary>
    public class TrainerOption
    {
        public string Key;
        public string Label;
        public string Hotkey;
        public string Mode;
        /// <summary>
        /// The whole spec entry. Mode-specific fields such as baseOffset, offsets, module,
        /// aobPattern, patchBytes, coverLength, valueType, origHex and patchHex are read from it
        /// each time they are needed.
        /// </summary>
        public Dictionary<string, object> Raw;
        /// <summary>
        /// Set only by SetEnabled after the mode step succeeded, and forced to false by DisableAll.
        /// </summary>
        public bool Enabled;
        /// <summary>
        /// Parsed from lockValue with the invariant culture, and 0 when it is missing or
        /// unparsable. For time_scale it is the speed factor.
        /// </summary>
        public double LockValue;
        // Set while a patch is installed: address, original bytes, cave (if any).
        public IntPtr PatchAddress;
        /// <summary>
        /// Non-null means a code patch is in place. RestorePatch treats null as nothing to undo.
        /// </summary>
        public byte[] OrigBytes;
        /// <summary>
        /// Zero for a plain aob_patch, which makes RestorePatch write the bytes back directly
        /// instead of calling UninstallAobCave.
        /// </summary>
        public IntPtr CaveAddress;
    }

    /// <summary>
    /// 应用修改器规范：pointer_lock / direct_lock 由定时器持续写入，aob_patch / aob_cave / static_code_cave 改写代码。
    /// time_scale 钩住游戏的 QueryPerformanceCounter，按 lockValue 倍速流逝。
    /// </summary>
    public class TrainerRuntime : IDisposable
    {
        private readonly MemoryEngine _engine;
        private readonly List<TrainerOption> _options = new List<TrainerOption>();
        /// <summary>
        /// Guards _options only. The TrainerOption fields themselves are read and written outside
        /// the lock.
        /// </summary>
        private readonly object _sync = new object();
        /// <summary>
        /// Exists only while at least one value lock is enabled; see UpdateTimer.
        /// </summary>
        private Timer _lockTimer;

        public string Summary { get; private set; }
        public List<TrainerOption> Options { get { return _options; } }

        public TrainerRuntime(MemoryEngine engine)
        {
            if (engine == null) throw new ArgumentNullException(nameof(engine));
            _engine = engine;
        }

        /// <summary>Replaces the loaded spec; every option of the previous one is switched off first.</summary>
        public void Load(Dictionary<string, object> spec)
        {
            // The old options are disabled before the list is cleared, so their patches are
            // restored while the records that hold the original bytes are still reachable.
            DisableAll();
            lock (_sync) _options.Clear();
            Summary = Str(spec, "summary");
            // Anything under "options" that is enumerable is accepted. Entries that are not
            // dictionaries are skipped below.
            var list = spec != null && spec.ContainsKey("options") ? spec["options"] as IEnumerable : null;
            if (list == null) return;
            foreach (var o in list)
            {
                var d = o as Dictionary<string, object>;
                if (d == null) continue;
                double lv = 0;
                // A numeric 1.5 and the string "1.5" both give 1.5, because the value is first
                // turned into invariant text. A failed TryParse leaves lv at 0.
                if (d.ContainsKey("lockValue") && d["lockValue"] != null) double.TryParse(Convert.ToString(d["lockValue"], CultureInfo.InvariantCulture), NumberStyles.Float, CultureInfo.InvariantCulture, out lv);
                lock (_sync) _options.Add(new TrainerOption { Key = Str(d, "key"), Label = Str(d, "label"), Hotkey = Str(d, "hotkey"), Mode = Str(d, "mode"), Raw = d, LockValue = lv });
            }
        }

        /// <summary>Switches one option on or off; false with an error text when it cannot be applied.</summary>
        public bool SetEnabled(TrainerOption opt, bool on, out string error)
        {
            error = null;
            // Asking for the current state is a successful no-op, so a patch is never installed
            // twice or restored twice.
            if (opt.Enabled == on) return true;
            if (_engine.AttachedPid <= 0)
            {
                error = "未附加到游戏进程";
                return false;
            }
            bool ok;
            switch (opt.Mode)
            {
                case "pointer_lock":
                case "direct_lock":
                    IntPtr addr;
                    // Enabling a lock only checks that the chain resolves now, and disabling one
                    // needs no step, because nothing is written here; the first write happens
                    // after Enabled is set.
                    ok = !on || ResolveValueAddress(opt, out addr);
                    if (!ok) error = "指针链解析失败，请确认已进入对局";
                    break;
                case "aob_patch":
                    ok = on ? InstallAobPatch(opt, out error) : RestorePatch(opt);
                    break;
                case "aob_cave":
                    ok = on ? InstallAobValueCave(opt, out error) : RestorePatch(opt);
                    break;
                case "static_code_cave":
                    ok = on ? InstallStaticCave(opt, out error) : RestorePatch(opt);
                    break;
                case "time_scale":
                    // The hook's address, original bytes and cave go straight into the option's
                    // fields, so disabling goes through the same RestorePatch as the caves.
                    ok = on ? _engine.InstallTimeScale(opt.LockValue, out opt.OrigBytes, out opt.PatchAddress, out opt.CaveAddress, out error) : RestorePatch(opt);
                    break;
                default:
                    error = "未知的功能模式: " + opt.Mode;
                    return false;
            }
            if (!ok)
            {
                // The install paths normally set their own text, so this fallback covers a branch
                // that failed with error still null, such as a restore returning false.
                if (error == null) error = "还原原始代码失败";
                return false;
            }
            // Enabled changes only on success, so an option whose restore failed stays marked on
            // and can be switched off again.
            opt.Enabled = on;
            if (on) WriteLock(opt);
            // Starts or stops the lock timer to match the set of enabled locks.
            UpdateTimer();
            return true;
        }

        /// <summary>Slider options: changes the value written; applied at once when enabled.</summary>
        public void SetLockValue(TrainerOption opt, double value)
        {
            opt.LockValue = value;
            if (opt.Enabled) WriteLock(opt);
            // For time_scale the new factor is written into its cave. An enabled aob_cave keeps
            // the value it was installed with, because WriteLock ignores that mode; a new value
            // reaches it only after switching it off and on.
            if (opt.Enabled && opt.Mode == "time_scale") _engine.SetTimeScale(opt.CaveAddress, value);
        }

        public void DisableAll()
        {
            List<TrainerOption> copy;
            // The snapshot lets SetEnabled run without holding _sync; UpdateTimer inside it takes
            // the lock itself.
            lock (_sync) copy = new List<TrainerOption>(_options);
            foreach (var o in copy)
            {
                if (!o.Enabled) continue;
                string err;
                // Exceptions are swallowed so one failing restore does not stop the rest. Enabled
                // is then forced to false even when the restore returned false or threw.
                try { SetEnabled(o, false, out err); } catch { }
                o.Enabled = false;
            }
            // Also covers the case where no SetEnabled call succeeded, which leaves the timer
            // running otherwise.
            UpdateTimer();
        }

        public void Dispose()
        {
            DisableAll();
            // DisableAll normally stops the timer already. This disposes it in any case.
            if (_lockTimer != null) { _lockTimer.Dispose(); _lockTimer = null; }
        }

        // ---- value locks ----

        private void UpdateTimer()
        {
            bool any = false;
            lock (_sync)
                foreach (var o in _options)
                    if (o.Enabled && (o.Mode == "pointer_lock" || o.Mode == "direct_lock")) any = true;
            // The first tick comes after 100 ms, then one every 100 ms, on a thread-pool thread.
            // Code-mode options never keep the timer alive.
            if (any && _lockTimer == null) _lockTimer = new Timer(_ => LockTick(), null, 100, 100);
            else if (!any && _lockTimer != null) { _lockTimer.Dispose(); _lockTimer = null; }
        }

        private void LockTick()
        {
            List<TrainerOption> copy;
            lock (_sync) copy = new List<TrainerOption>(_options);
            // Each option gets its own try, so one chain that throws does not stop the writes for
            // the others. WriteLock returns at once for the code modes.
            foreach (var o in copy)
                if (o.Enabled) { try { WriteLock(o); } catch { } }
        }

        private void WriteLock(TrainerOption opt)
        {
            // Only value locks are written periodically. Code patches were applied once at
            // install.
            if (opt.Mode != "pointer_lock" && opt.Mode != "direct_lock") return;
            IntPtr addr;
            // The chain is resolved every tick, since the game may move the object.
            if (ResolveValueAddress(opt, out addr)) _engine.WriteValue(addr, ParseType(Str(opt.Raw, "valueType")), opt.LockValue);
        }

        private bool ResolveValueAddress(TrainerOption opt, out IntPtr addr)
        {
            // A missing baseOffset gives 0. Any value Convert.ToInt64 accepts works, numeric or a
            // decimal string.
            long baseOff = Convert.ToInt64(opt.Raw.ContainsKey("baseOffset") ? opt.Raw["baseOffset"] : 0);
            if (opt.Mode == "direct_lock")
            {
                // direct_lock keeps the absolute runtime address in baseOffset.
                addr = new IntPtr(baseOff);
                // An absolute address of 0 counts as unresolved, so an entry without baseOffset
                // cannot be enabled.
                return baseOff != 0;
            }
            // pointer_lock uses baseOffset relative to the module and follows the offsets list; no
            // module name reaches the engine as "".
            return _engine.ResolvePointerChain(Str(opt.Raw, "module"), baseOff, ParseOffsets(opt.Raw), out addr);
        }

        // ---- code patches ----

        private bool FindAobTarget(TrainerOption opt, out IntPtr target, out string error)
        {
            target = IntPtr.Zero;
            error = null;
            var hits = _engine.AobScan(Str(opt.Raw, "aobPattern"), Str(opt.Raw, "module"), 2);
            // Exactly one hit is required. No hit and several hits give different texts, and
            // nothing is written in either case.
            if (hits.Count != 1)
            {
                error = hits.Count == 0 ? "未找到特征码（游戏版本可能不同）" : "特征码不唯一，已放弃修改";
                return false;
            }
            int offset = opt.Raw.ContainsKey("offset") ? Convert.ToInt32(opt.Raw["offset"]) : 0;
            // The optional offset moves the target from the start of the match. For example, a hit
            // at 0x140001000 with offset 3 patches from 0x140001003.
            target = new IntPtr(hits[0].ToInt64() + offset);
            return true;
        }

        private bool InstallAobPatch(TrainerOption opt, out string error)
        {
            IntPtr target;
            if (!FindAobTarget(opt, out target, out error)) return false;
            byte[] patch = ParseHex(Str(opt.Raw, "patchBytes"));
            byte[] orig;
            // An empty patchBytes is rejected. The original bytes are read before the write, and
            // the short-circuit means a failed read writes nothing.
            if (patch.Length == 0 || !_engine.TryReadRawBytes(target, patch.Length, out orig) || !_engine.WriteProtectedBytes(target, patch))
            {
                error = "写入补丁失败";
                return false;
            }
            opt.PatchAddress = target;
            opt.OrigBytes = orig;
            // A zero cave makes RestorePatch just write the original bytes back.
            opt.CaveAddress = IntPtr.Zero;
            return true;
        }

        private bool InstallAobValueCave(TrainerOption opt, out string error)
        {
            IntPtr target;
            if (!FindAobTarget(opt, out target, out error)) return false;
            // The default of 5 bytes is the length of a jmp rel32 (0xE9 plus four displacement
            // bytes), the smallest hook that can cover it.
            int cover = opt.Raw.ContainsKey("coverLength") ? Convert.ToInt32(opt.Raw["coverLength"]) : 5;
            string vt = Str(opt.Raw, "valueType");
            byte[] orig;
            IntPtr cave;
            // An empty valueType is passed to the engine as "float".
            if (!_engine.InstallAobCave(target, cover, opt.LockValue, string.IsNullOrEmpty(vt) ? "float" : vt, out orig, out cave))
            {
                error = "安装注入洞失败";
                return false;
            }
            opt.PatchAddress = target;
            opt.OrigBytes = orig;
            opt.CaveAddress = cave;
            return true;
        }

        /// <summary>
        /// module+baseOffset must hold origHex; patchHex is the cave body. The hook becomes
        /// jmp cave (+NOPs) and the cave ends with jmp back to hook+coverLength.
        /// </summary>
        private bool InstallStaticCave(TrainerOption opt, out string error)
        {
            error = null;
            int cover = opt.Raw.ContainsKey("coverLength") ? Convert.ToInt32(opt.Raw["coverLength"]) : 5;
            // Unlike the lock modes, baseOffset is read without a ContainsKey check, so a missing
            // one throws KeyNotFoundException out of SetEnabled.
            long rva = Convert.ToInt64(opt.Raw["baseOffset"]);
            IntPtr hook;
            byte[] expected = ParseHex(Str(opt.Raw, "origHex"));
            byte[] body = ParseHex(Str(opt.Raw, "patchHex"));
            byte[] orig;
            // Resolving with no offsets turns module plus RVA into the hook address. Exactly
            // coverLength bytes are read, because those are what the hook jump replaces.
            if (!_engine.ResolvePointerChain(Str(opt.Raw, "module"), rva, null, out hook) || !_engine.TryReadRawBytes(hook, cover, out orig))
            {
                error = "无法读取注入点";
                return false;
            }
            // Only the overlap of origHex and the bytes read is compared. With origHex of 3 bytes
            // and a coverLength of 5, the last two bytes go unchecked; an empty origHex skips the
            // check.
            for (int i = 0; i < expected.Length && i < orig.Length; i++)
            {
                if (orig[i] != expected[i])
                {
                    error = "注入点原字节不一致（游戏版本可能不同），已放弃修改";
                    return false;
                }
            }
            // Both jumps use 32-bit displacements, as BuildStaticCave shows, so the cave is
            // requested near the hook rather than anywhere.
            IntPtr cave = _engine.AllocNear(hook.ToInt64(), 4096);
            if (cave == IntPtr.Zero)
            {
                error = "分配代码洞内存失败";
                return false;
            }
            // The cave returns to the first byte after the covered span.
            byte[] code = BuildStaticCave(body, cave.ToInt64(), hook.ToInt64() + cover);
            byte[] jmp = MemoryEngine.BuildHookJump(hook.ToInt64(), cave.ToInt64(), cover);
            // The cave is written before the hook, so the game can never jump into an unwritten
            // cave.
            if (!_engine.WriteProtectedBytes(cave, code) || !_engine.WriteProtectedBytes(hook, jmp))
            {
                // The failed write may have been the cave or the hook. The captured original bytes
                // are handed back in both cases.
                _engine.UninstallAobCave(hook, orig, cave);
                error = "写入代码洞失败";
                return false;
            }
            opt.PatchAddress = hook;
            opt.OrigBytes = orig;
            opt.CaveAddress = cave;
            return true;
        }

        private bool RestorePatch(TrainerOption opt)
        {
            // With no original bytes there is nothing to undo, and that counts as success.
            if (opt.OrigBytes == null) return true;
            bool ok = opt.CaveAddress != IntPtr.Zero
                ? _engine.UninstallAobCave(opt.PatchAddress, opt.OrigBytes, opt.CaveAddress)
                : _engine.WriteProtectedBytes(opt.PatchAddress, opt.OrigBytes);
            // The fields are cleared only on success, so a failed restore can be retried with the
            // same bytes. PatchAddress is left as it is.
            if (ok) { opt.OrigBytes = null; opt.CaveAddress = IntPtr.Zero; }
            return ok;
        }

        /// <summary>Cave body followed by jmp rel32 to returnAddress.</summary>
        private static byte[] BuildStaticCave(byte[] body, long caveAddress, long returnAddress)
        {
            // Five extra bytes hold the closing jmp rel32 (0xE9 plus a four-byte displacement).
            var code = new byte[body.Length + 5];
            Array.Copy(body, code, body.Length);
            long jmpAt = caveAddress + body.Length;
            code[body.Length] = 0xE9;
            // The displacement counts from the end of the jump. For a cave at 0x10000 with a
            // 10-byte body, jmpAt is 0x1000A, and a return to 0x20005 gives 0x20005 − 0x1000F =
            // 0xFFF6.
            BitConverter.GetBytes((int)(returnAddress - (jmpAt + 5))).CopyTo(code, body.Length + 1);
            return code;
        }

        // ---- parsing ----

        private static byte[] ParseHex(string hex)
        {
            var bytes = new List<byte>();
            // Each token must be one hex byte. Tokens that do not parse are dropped silently, so
            // "90 90 ZZ" and "90 9090" both give two bytes; null or empty input gives an empty
            // array.
            foreach (string t in (hex ?? "").Split(new[] { ' ', ',', '-', '\t', '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries))
            {
                byte b;
                if (byte.TryParse(t, NumberStyles.HexNumber, null, out b)) bytes.Add(b);
            }
            return bytes.ToArray();
        }

        private static int[] ParseOffsets(Dictionary<string, object> opt)
        {
            var list = new List<int>();
            var seq = opt.ContainsKey("offsets") ? opt["offsets"] as IEnumerable : null;
            // A string is itself an IEnumerable of chars, so it is rejected explicitly. A missing
            // list gives no offsets, and a non-numeric item throws from Convert.ToInt32.
            if (seq == null || opt["offsets"] is string) return list.ToArray();
            foreach (var item in seq) list.Add(Convert.ToInt32(item));
            return list.ToArray();
        }

        private static ScanValueType ParseType(string s)
        {
            // Matching ignores case. Any other text, including empty, falls back to Float.
            switch ((s ?? "").ToLowerInvariant())
            {
                case "int32": return ScanValueType.Int32;
                case "double": return ScanValueType.Double;
                default: return ScanValueType.Float;
            }
        }

        private static string Str(Dictionary<string, object> d, string key)
        {
            // Returns "" rather than null for a missing dictionary, key or value, so callers can
            // compare and parse the result without null checks.
            return d != null && d.ContainsKey(key) && d[key] != null ? Convert.ToString(d[key], CultureInfo.InvariantCulture) : "";
        }
    }
}
