/*
 * A Win32 process-memory toolkit built on kernel32 P/Invoke and Iced. Attach opens one handle,
 * stored in _handle, and records the target's bitness in _is32. Every read, write, scan and patch
 * goes through that handle and fails or returns empty while detached. Scans walk committed regions
 * through EnumerateRegions and read them in overlapping chunks with ForEachChunk. Exact scans are
 * narrowed with NextScan. Relative scans go from a snapshot to refine passes that hand a bitmap
 * and fresh data to the next round, or run as a single streaming pass. Patches allocate a cave
 * within rel32 reach and then overwrite the target with a jump: a forced-value cave for AOB hits,
 * or a QueryPerformanceCounter hook that scales time through two swappable data blocks.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using Iced.Intel;
using static Iced.Intel.AssemblerRegisters;

namespace NorleRio
{
    /// <summary>
    /// 进程内存引擎：附加、读写、数值扫描、快照相对筛选、指针链、AOB 与代码洞（kernel32 P/Invoke）
    /// </summary>
    public class MemoryEngine
    {
        /// <summary>
        /// ForEachChunk reads regions in pieces of this size into one reused buffer, plus a few
        /// overlap bytes.
        /// </summary>
        private const int ChunkSize = 4 * 1024 * 1024;
        /// <summary>
        /// Result cap for FirstScanExact. FirstScan takes its cap from the caller.
        /// </summary>
        private const int DefaultMaxResults = 200000;
        /// <summary>
        /// Refine passes count every match but keep only this many as sample items.
        /// </summary>
        private const int SampleLimit = 100;
        /// <summary>
        /// Streaming scans stop adding candidates, and stop reading regions, once this many are
        /// collected.
        /// </summary>
        private const int MaxStreamingCandidates = 100000;
        /// <summary>
        /// Reverse pointer search: a pointer counts when it points at most this many bytes below a
        /// target node. The search runs this many levels and carries at most this many nodes
        /// forward per level.
        /// </summary>
        private const int PointerMaxOffset = 0x1000;
        private const int PointerMaxLevel = 3;
        private const int PointerNodesPerLevel = 64;

        /// <summary>
        /// IntPtr.Zero means detached. Every memory method checks it first.
        /// </summary>
        private IntPtr _handle = IntPtr.Zero;
        /// <summary>
        /// Decides pointer width (4 or 8 bytes) in pointer reads and searches, and the bitness
        /// passed to Iced.
        /// </summary>
        private bool _is32;

        public int AttachedPid { get; private set; }
        public string AttachedProcessName { get; private set; }
        public bool Is64Bit => !IsTarget32Bit();

        public bool IsTarget32Bit()
        {
            return _is32;
        }

        // ============================================================
        // 附加 / 分离
        // ============================================================

        /// <summary>按进程名附加（可带 .exe）；同名多进程时取内存占用最大的一个</summary>
        public bool Attach(string processName, out string error)
        {
            error = null;
            // Detach runs first, so an earlier handle is closed even when this attach fails.
            Detach();
            string name = (processName ?? "").Trim();
            // Process.GetProcessesByName expects the name without its extension, so a trailing
            // .exe is removed in any letter case.
            if (name.EndsWith(".exe", StringComparison.OrdinalIgnoreCase)) name = name.Substring(0, name.Length - 4);
            if (name.Length == 0)
            {
                error = "进程名为空";
                return false;
            }

            // Keeps the process with the largest working set. With instances at 50 MB and 800 MB,
            // the 800 MB one is chosen. Every other Process object is disposed as soon as it
            // loses. A process whose working set cannot be read counts as 0, which still beats the
            // starting -1.
            Process best = null;
            long bestWs = -1;
            foreach (var p in Process.GetProcessesByName(name))
            {
                long ws = 0;
                try { ws = p.WorkingSet64; } catch { }
                if (ws > bestWs)
                {
                    if (best != null) best.Dispose();
                    best = p;
                    bestWs = ws;
                }
                else p.Dispose();
            }
            if (best == null)
            {
                error = "未找到运行中的进程: " + name;
                return false;
            }

            // The Process object is disposed after use; only the raw handle and the id outlive
            // this block.
            using (best)
            {
                // Read and write cover memory access. VM_OPERATION is needed by VirtualProtectEx,
                // VirtualAllocEx and VirtualFreeEx. QUERY_INFORMATION is needed by VirtualQueryEx
                // and IsWow64Process.
                IntPtr h = OpenProcess(PROCESS_VM_READ | PROCESS_VM_WRITE | PROCESS_VM_OPERATION | PROCESS_QUERY_INFORMATION, false, best.Id);
                if (h == IntPtr.Zero)
                {
                    error = "打开进程失败（权限不足？请以管理员身份运行）: 错误码 " + Marshal.GetLastWin32Error();
                    return false;
                }
                bool wow64;
                // The target counts as 32-bit on a 32-bit OS, or when it runs under WOW64. If
                // IsWow64Process fails on a 64-bit OS, the target is treated as 64-bit.
                _is32 = !Environment.Is64BitOperatingSystem || (IsWow64Process(h, out wow64) && wow64);
                _handle = h;
                AttachedPid = best.Id;
                string path = GetProcessImagePath(best.Id);
                // The name is taken from the image path, so it has the real file name and
                // extension. AobScan compares it with module names when no module is given.
                AttachedProcessName = !string.IsNullOrEmpty(path) ? Path.GetFileName(path) : best.ProcessName + ".exe";
            }
            return true;
        }

        public void Detach()
        {
            if (_handle != IntPtr.Zero) CloseHandle(_handle);
            _handle = IntPtr.Zero;
            AttachedPid = 0;
            AttachedProcessName = null;
            _is32 = false;
        }

        /// <summary>进程主程序完整路径，失败返回 null</summary>
        public static string GetProcessImagePath(int pid)
        {
            if (pid <= 0) return null;
            // Only the limited query right is requested, so this can work for processes that
            // refuse the wider Attach rights.
            IntPtr h = OpenProcess(PROCESS_QUERY_LIMITED_INFORMATION, false, pid);
            if (h == IntPtr.Zero) return null;
            try
            {
                var sb = new StringBuilder(1024);
                int size = sb.Capacity;
                // size goes in as the buffer capacity and comes back as the number of characters
                // written, which is why ToString is cut to it.
                return QueryFullProcessImageName(h, 0, sb, ref size) ? sb.ToString(0, size) : null;
            }
            finally
            {
                CloseHandle(h);
            }
        }

        /// <summary>模块列表：(模块名, 基址, 大小, 完整路径)，32/64 位模块都包含</summary>
        public List<Tuple<string, IntPtr, int, string>> EnumerateModules(int pid)
        {
            var list = new List<Tuple<string, IntPtr, int, string>>();
            // Both flags together list the 32-bit modules of a WOW64 target as well as its 64-bit
            // ones.
            IntPtr snap = CreateToolhelp32Snapshot(TH32CS_SNAPMODULE | TH32CS_SNAPMODULE32, pid);
            // A failed snapshot returns INVALID_HANDLE_VALUE, which is -1, and gives an empty
            // list.
            if (snap == IntPtr.Zero || snap == new IntPtr(-1)) return list;
            try
            {
                // dwSize must hold the structure size before Module32FirstW is called.
                var me = new MODULEENTRY32W { dwSize = (uint)Marshal.SizeOf(typeof(MODULEENTRY32W)) };
                for (bool ok = Module32FirstW(snap, ref me); ok; ok = Module32NextW(snap, ref me))
                {
                    // Tuple layout used throughout this class: Item1 name, Item2 base, Item3 size,
                    // Item4 full path.
                    list.Add(Tuple.Create(me.szModule, me.modBaseAddr, (int)me.modBaseSize, me.szExePath));
                }
            }
            finally
            {
                CloseHandle(snap);
            }
            return list;
        }

        // ============================================================
        // 读写
        // ============================================================

        public bool TryReadRawBytes(IntPtr address, int count, out byte[] bytes)
        {
            bytes = null;
            if (_handle == IntPtr.Zero || count <= 0) return false;
            var buf = new byte[count];
            IntPtr read;
            // A partial read counts as failure, so callers never see a partly filled buffer.
            if (!ReadProcessMemory(_handle, address, buf, count, out read) || read.ToInt64() != count) return false;
            bytes = buf;
            return true;
        }

        public bool TryReadValue(IntPtr address, ScanValueType type, out double value)
        {
            value = 0;
            byte[] buf;
            if (!TryReadRawBytes(address, SizeOf(type), out buf)) return false;
            value = Decode(buf, 0, type);
            return true;
        }

        public bool WriteValue(IntPtr address, ScanValueType type, double value)
        {
            // Int32 rounds, so 3.6 is written as 4. Double writes 8 bytes. Every other type,
            // including Unknown, writes a 4-byte float.
            byte[] bytes = type == ScanValueType.Int32 ? BitConverter.GetBytes((int)Math.Round(value)) :
                           type == ScanValueType.Double ? BitConverter.GetBytes(value) : BitConverter.GetBytes((float)value);
            IntPtr written;
            // A plain write is tried first. Only when it fails or is short, for example on a
            // read-only or code page, does the protection-changing path run.
            if (_handle != IntPtr.Zero && WriteProcessMemory(_handle, address, bytes, bytes.Length, out written) && written.ToInt64() == bytes.Length) return true;
            return WriteProtectedBytes(address, bytes);
        }

        /// <summary>临时改页保护后写入（代码段补丁用），写完恢复原保护并刷新指令缓存</summary>
        public bool WriteProtectedBytes(IntPtr address, byte[] bytes)
        {
            if (_handle == IntPtr.Zero || bytes == null || bytes.Length == 0) return false;
            uint oldProtect;
            // If the protection change fails, changed is false and the write is still attempted.
            bool changed = VirtualProtectEx(_handle, address, (UIntPtr)(uint)bytes.Length, PAGE_EXECUTE_READWRITE, out oldProtect);
            IntPtr written;
            bool ok = WriteProcessMemory(_handle, address, bytes, bytes.Length, out written) && written.ToInt64() == bytes.Length;
            // The old protection is restored only if it was changed; oldProtect is reused as the
            // out variable.
            if (changed) VirtualProtectEx(_handle, address, (UIntPtr)(uint)bytes.Length, oldProtect, out oldProtect);
            // The instruction cache is flushed after a successful write because the bytes may be
            // code the target is about to run.
            if (ok) FlushInstructionCache(_handle, address, (UIntPtr)(uint)bytes.Length);
            return ok;
        }

        private bool TryReadPointer(long address, out long value)
        {
            value = 0;
            byte[] buf;
            if (!TryReadRawBytes(new IntPtr(address), _is32 ? 4 : 8, out buf)) return false;
            // On a 32-bit target the pointer is read as unsigned, so addresses above 2 GB stay
            // positive in the long.
            value = _is32 ? BitConverter.ToUInt32(buf, 0) : BitConverter.ToInt64(buf, 0);
            return true;
        }

        // ============================================================
        // 指针链
        // ============================================================

        /// <summary>
        /// addr = 模块基址 + baseOffset；每级 addr = [addr] + offset（offsets 为空时即模块基址 + baseOffset）。
        /// 模块名为空时 baseOffset 视为绝对地址
        /// </summary>
        public bool ResolvePointerChain(string moduleName, long baseOffset, int[] offsets, out IntPtr address)
        {
            address = IntPtr.Zero;
            if (_handle == IntPtr.Zero) return false;
            // With no module name, baseOffset is used directly as an absolute address.
            long addr = baseOffset;
            if (!string.IsNullOrEmpty(moduleName))
            {
                var mod = FindModule(moduleName);
                if (mod == null) return false;
                addr += mod.Item2.ToInt64();
            }
            if (offsets != null)
            {
                foreach (int off in offsets)
                {
                    long ptr;
                    // Each offset reads a pointer and then adds the offset. With offsets {0x10,
                    // 0x8}: p1 = [base]; p2 = [p1 + 0x10]; the result is p2 + 0x8. The final
                    // address itself is never read. A failed read or a null pointer at any step
                    // fails the chain.
                    if (!TryReadPointer(addr, out ptr) || ptr == 0) return false;
                    addr = ptr + off;
                }
            }
            address = new IntPtr(addr);
            return true;
        }

        /// <summary>
        /// 反向指针搜索（最多 3 级，每级偏移 ≤ 0x1000）：逐级扫描可写内存中指向目标附近的指针，
        /// 持有者落在模块映像内即为静态基址（跳过系统目录模块）。优先 .exe，其次其他模块
        /// </summary>
        public bool TryFindPointerChain(IntPtr target, out string moduleName, out long baseOffset, out int[] offsets)
        {
            moduleName = null;
            baseOffset = 0;
            offsets = new int[0];
            if (_handle == IntPtr.Zero) return false;

            // The module list is taken once and reused for every hit on every level.
            var mods = EnumerateModules(AttachedPid);
            string winDir = Environment.GetFolderPath(Environment.SpecialFolder.Windows);
            int ptrSize = _is32 ? 4 : 8;
            // Each node pairs an address with the offsets that lead from it to the target. The
            // search starts from the target with an empty chain.
            var nodes = new List<KeyValuePair<long, List<int>>> { new KeyValuePair<long, List<int>>(target.ToInt64(), new List<int>()) };

            for (int level = 0; level < PointerMaxLevel && nodes.Count > 0; level++)
            {
                // Keys are sorted so each scanned value can be binary-searched against them.
                nodes.Sort((a, b) => a.Key.CompareTo(b.Key));
                long[] keys = nodes.Select(n => n.Key).ToArray();
                // A value can only qualify if it lies in [smallest key - 0x1000, largest key].
                // That cheap range test rejects most values before the binary search.
                long minKey = keys[0] - PointerMaxOffset, maxKey = keys[keys.Length - 1];
                var next = new List<KeyValuePair<long, List<int>>>();
                int bestRank = int.MaxValue;
                string bestModule = null;
                long bestOffset = 0;
                int[] bestChain = null;

                // The overlap is one pointer, so a pointer starting at the end of a chunk can
                // still be read. Stepping by ptrSize finds only aligned pointers.
                ForEachChunk(RegionKind.Writable, 0, long.MaxValue, ptrSize, (addr, buf, len, scanLen) =>
                {
                    for (int i = 0; i < scanLen && i + ptrSize <= len; i += ptrSize)
                    {
                        long v = ptrSize == 4 ? BitConverter.ToUInt32(buf, i) : BitConverter.ToInt64(buf, i);
                        if (v < minKey || v > maxKey) continue;
                        // First node whose address is >= v, then check it lies within the offset window
                        int k = Array.BinarySearch(keys, v);
                        if (k < 0) k = ~k;
                        // Example with keys {0x5000, 0x9000}: v = 0x4F80 finds k = 0 with a gap of
                        // 0x80, which is inside the window. v = 0x6000 finds k = 1 with a gap of
                        // 0x3000, which is rejected.
                        if (k >= keys.Length || keys[k] - v > PointerMaxOffset) continue;
                        long holder = addr + i;
                        // The new chain starts with the offset added after reading the holder,
                        // followed by the chain the matched node already had.
                        var chain = new List<int> { (int)(keys[k] - v) };
                        chain.AddRange(nodes[k].Value);

                        var mod = mods.FirstOrDefault(m => holder >= m.Item2.ToInt64() && holder < m.Item2.ToInt64() + m.Item3);
                        // A holder outside every module, such as a heap address, cannot be a
                        // static base. It becomes a target for the next level.
                        if (mod == null)
                        {
                            next.Add(new KeyValuePair<long, List<int>>(holder, chain));
                            continue;
                        }
                        // System-directory modules are never a usable base
                        if (!string.IsNullOrEmpty(mod.Item4) && mod.Item4.StartsWith(winDir, StringComparison.OrdinalIgnoreCase)) continue;
                        // An .exe module ranks 0 and any other module ranks 1. Within a rank, the
                        // first holder found is kept.
                        int rank = mod.Item1.EndsWith(".exe", StringComparison.OrdinalIgnoreCase) ? 0 : 1;
                        if (rank < bestRank)
                        {
                            bestRank = rank;
                            bestModule = mod.Item1;
                            bestOffset = holder - mod.Item2.ToInt64();
                            bestChain = chain.ToArray();
                        }
                    }
                    // Returning false stops the scan once an .exe base is found. While the best so
                    // far is a DLL or nothing, scanning continues in hope of an .exe.
                    return bestRank > 0;
                });

                // The first level with any static base ends the search, so shorter chains always
                // win over longer ones.
                if (bestChain != null)
                {
                    moduleName = bestModule;
                    baseOffset = bestOffset;
                    offsets = bestChain;
                    return true;
                }
                // Keep the nearest pointers (smallest first offset) as next-level targets
                nodes = next.OrderBy(n => n.Value[0]).Take(PointerNodesPerLevel).ToList();
            }
            return false;
        }

        // ============================================================
        // 精确值扫描
        // ============================================================

        public List<ScanResultItem> FirstScan(double value, ScanMode mode, int maxResults)
        {
            long bytes;
            return ScanValue(value, mode, maxResults, out bytes);
        }

        public List<ScanResultItem> FirstScanExact(double value, ScanMode mode, out long elapsedMs, out long memoryKb)
        {
            var sw = Stopwatch.StartNew();
            long bytes;
            var res = ScanValue(value, mode, DefaultMaxResults, out bytes);
            elapsedMs = sw.ElapsedMilliseconds;
            // Reports the bytes scanned, as counted in ScanValue, not the size of the result list.
            memoryKb = bytes / 1024;
            return res;
        }

        private List<ScanResultItem> ScanValue(double value, ScanMode mode, int maxResults, out long bytesScanned)
        {
            var res = new List<ScanResultItem>();
            long total = 0;
            ScanValueType[] types = TypesForMode(mode);
            // An overlap of 8 lets a double that starts in the last 4 bytes of a chunk be decoded.
            ForEachChunk(RegionKind.Writable, 0, long.MaxValue, 8, (addr, buf, len, scanLen) =>
            {
                total += scanLen;
                // The 4-byte step means only 4-byte-aligned values are found, doubles included.
                for (int i = 0; i < scanLen; i += 4)
                {
                    foreach (var t in types)
                    {
                        // A type whose size runs past the valid length at this offset is skipped.
                        if (i + SizeOf(t) > len) continue;
                        double v = Decode(buf, i, t);
                        if (!MatchesValue(mode, t, v, value)) continue;
                        res.Add(new ScanResultItem { Address = new IntPtr(addr + i), ValueType = t, NumericValue = v, InitialNumericValue = v });
                        // Returning false stops ForEachChunk as soon as the cap is reached.
                        if (res.Count >= maxResults) return false;
                        // One address gives at most one item: the first matching type in Int32,
                        // Float, Double order.
                        break;
                    }
                }
                return true;
            });
            bytesScanned = total;
            return res;
        }

        /// <summary>
        /// Items are updated in place: NumericValue changes and InitialNumericValue keeps the
        /// first-scan value. Items that can no longer be read or no longer match are dropped.
        /// </summary>
        public List<ScanResultItem> NextScan(List<ScanResultItem> items, double value, ScanMode mode)
        {
            var res = new List<ScanResultItem>();
            if (items == null) return res;
            foreach (var item in items)
            {
                double v;
                if (TryReadValue(item.Address, item.ValueType, out v) && MatchesValue(mode, item.ValueType, v, value))
                {
                    item.NumericValue = v;
                    res.Add(item);
                }
            }
            return res;
        }

        // ============================================================
        // 相对变化筛选（快照 / 位图 / 候选列表 / 流式）
        // ============================================================

        public List<MemoryRegionSnapshot> CreateMemorySnapshots(out long elapsedMs, out long memoryKb)
        {
            var sw = Stopwatch.StartNew();
            var list = new List<MemoryRegionSnapshot>();
            long total = 0;
            foreach (var r in EnumerateRegions(RegionKind.Writable, 0, long.MaxValue))
            {
                byte[] data;
                // Regions larger than int.MaxValue, or unreadable ones, are skipped. Each
                // remaining region is read in one call and copied whole.
                if (r.Value > int.MaxValue || !TryReadRawBytes(new IntPtr(r.Key), (int)r.Value, out data)) continue;
                list.Add(new MemoryRegionSnapshot { BaseAddress = new IntPtr(r.Key), Data = data });
                total += data.Length;
            }
            elapsedMs = sw.ElapsedMilliseconds;
            memoryKb = total / 1024;
            return list;
        }

        /// <summary>以原始快照为基线比较当前内存（不修改快照）</summary>
        public RegionRefineResult RefineFromSnapshotsBitmap(List<MemoryRegionSnapshot> snapshots, ScanValueType type, RelativeFilter filter)
        {
            var sw = Stopwatch.StartNew();
            var res = new RegionRefineResult();
            int lost = 0;
            foreach (var s in snapshots ?? new List<MemoryRegionSnapshot>())
            {
                // A null mask tests every slot. The snapshot's data is not changed, since the
                // fresh bytes go into the result instead.
                if (!RefineRegion(s.BaseAddress, type, s.Data, null, filter, res)) lost++;
            }
            return FinishRefine(res, sw, lost);
        }

        /// <summary>以上一轮位图命中及其数值为基线继续筛选</summary>
        public RegionRefineResult RefineFromRegionMatches(List<RegionCandidateMatches> matches, RelativeFilter filter)
        {
            var sw = Stopwatch.StartNew();
            var res = new RegionRefineResult();
            int lost = 0;
            foreach (var m in matches ?? new List<RegionCandidateMatches>())
            {
                // The baseline is the previous round's data and bitmap, so each round compares
                // against the round before it, not the original snapshot.
                if (!RefineRegion(m.BaseAddress, m.ValueType, m.Data, m.Bitmap, filter, res)) lost++;
            }
            return FinishRefine(res, sw, lost);
        }

        private RegionRefineResult FinishRefine(RegionRefineResult res, Stopwatch sw, int lostRegions)
        {
            res.ElapsedMs = sw.ElapsedMilliseconds;
            var notes = new List<string>();
            // Builds the note text from the match count versus the samples kept, and from how many
            // regions were lost.
            if (res.TotalMatches > res.Samples.Count) notes.Add(string.Format("共 {0} 处匹配，样本仅列出前 {1} 条，请继续筛选缩小范围", res.TotalMatches, res.Samples.Count));
            if (lostRegions > 0) notes.Add(string.Format("{0} 个内存区域已释放或不可读，已跳过", lostRegions));
            res.NoticeMessage = notes.Count > 0 ? string.Join("；", notes) : null;
            return res;
        }

        /// <summary>重读一个区域并按步长 4 比较；mask 为 null 表示全部槽位。区域不可读返回 false</summary>
        private bool RefineRegion(IntPtr baseAddr, ScanValueType type, byte[] prev, ulong[] mask, RelativeFilter filter, RegionRefineResult res)
        {
            byte[] cur;
            if (prev == null || !TryReadRawBytes(baseAddr, prev.Length, out cur)) return false;
            int size = SizeOf(type);
            // One slot every 4 bytes wherever a whole value fits. A 4096-byte region gives 1024
            // slots for Float or Int32 and 1023 for Double. A 2-byte region gives 0.
            int slots = prev.Length >= size ? (prev.Length - size) / 4 + 1 : 0;
            // One bit per slot, rounded up to whole 64-bit words.
            var bits = new ulong[(slots + 63) / 64];
            long count = 0;
            for (int w = 0; w < bits.Length; w++)
            {
                // The mask from an earlier round has the same word count, because its region
                // length and type were the same when it was built.
                ulong m = mask != null ? mask[w] : ulong.MaxValue;
                // The m != 0 test skips empty words, so slots already filtered out cost nothing.
                for (int b = 0; m != 0 && b < 64; b++)
                {
                    int s = w * 64 + b;
                    if ((m & (1UL << b)) == 0 || s >= slots) continue;
                    double p = Decode(prev, s * 4, type), c = Decode(cur, s * 4, type);
                    if (!MatchesRelative(filter, p, c)) continue;
                    bits[w] |= 1UL << b;
                    count++;
                    if (res.Samples.Count < SampleLimit)
                    {
                        res.Samples.Add(new ScanResultItem { Address = new IntPtr(baseAddr.ToInt64() + s * 4), ValueType = type, NumericValue = c, InitialNumericValue = p });
                    }
                }
            }
            if (count > 0)
            {
                // Regions with no hits are left out, so later rounds neither read nor compare
                // them. The new bytes become the next round's baseline.
                res.RegionMatches.Add(new RegionCandidateMatches { BaseAddress = baseAddr, ValueType = type, Bitmap = bits, Data = cur });
                res.TotalMatches += count;
            }
            return true;
        }

        public List<ScanResultItem> RefineCandidatesRelative(List<ScanResultItem> items, RelativeFilter filter, out long elapsedMs)
        {
            var sw = Stopwatch.StartNew();
            var res = new List<ScanResultItem>();
            foreach (var item in items ?? new List<ScanResultItem>())
            {
                double v;
                // Compares against the value from the previous pass, not the first-scan value.
                if (TryReadValue(item.Address, item.ValueType, out v) && MatchesRelative(filter, item.NumericValue, v))
                {
                    item.NumericValue = v;
                    res.Add(item);
                }
            }
            elapsedMs = sw.ElapsedMilliseconds;
            return res;
        }

        /// <summary>
        /// 分批流式扫描：每批读取约 batchMb 的可写区域，间隔 intervalMs 后重读比较，只保留变化符合筛选的槽位，
        /// 不保留整份快照。type 为 Unknown 时按 float（合理范围）优先、否则 int32 自动判定
        /// </summary>
        public StreamingScanResult StreamingRelativeScan(ScanValueType type, RelativeFilter filter, int batchMb, int intervalMs, Action<string> onProgress)
        {
            var res = new StreamingScanResult();
            // Only private writable regions that fit in an int are counted and read; mapped and
            // image data are left out.
            var regions = EnumerateRegions(RegionKind.WritablePrivate, 0, long.MaxValue).Where(r => r.Value <= int.MaxValue).ToList();
            res.TotalWritablePrivateBytes = regions.Sum(r => r.Value);
            var batch = new List<MemoryRegionSnapshot>();
            // batchMb is raised to at least 1. For example, 64 gives a limit of 67,108,864 bytes.
            long batchBytes = 0, batchLimit = Math.Max(1, batchMb) * 1024L * 1024L;

            // For each batch: wait once, reread every snapshot, and keep only the slots whose
            // change passes the filter. Clearing the batch then releases its copies.
            Action flush = () =>
            {
                if (batch.Count == 0) return;
                // Blocks the calling thread for intervalMs on every batch.
                Thread.Sleep(intervalMs);
                foreach (var snap in batch)
                {
                    byte[] cur;
                    if (!TryReadRawBytes(snap.BaseAddress, snap.Data.Length, out cur)) continue;
                    res.ScannedBytes += cur.Length;
                    // The candidate cap is checked inside the loop, so a batch stops mid-region
                    // once the cap is reached.
                    for (int i = 0; i + 4 <= cur.Length && res.Candidates.Count < MaxStreamingCandidates; i += 4)
                    {
                        // With Unknown, each slot gets its own type, so one scan can return both
                        // floats and ints.
                        ScanValueType t = type == ScanValueType.Unknown ? ClassifyChange(snap.Data, cur, i, filter) : type;
                        if (t == ScanValueType.Unknown || i + SizeOf(t) > cur.Length) continue;
                        double p = Decode(snap.Data, i, t), c = Decode(cur, i, t);
                        if (!MatchesRelative(filter, p, c)) continue;
                        res.Candidates.Add(new ScanResultItem { Address = new IntPtr(snap.BaseAddress.ToInt64() + i), ValueType = t, NumericValue = c, InitialNumericValue = p });
                    }
                }
                batch.Clear();
                batchBytes = 0;
            };

            // Regions are added to the batch until its byte total reaches the limit. Progress is
            // reported only after each full flush.
            for (int r = 0; r < regions.Count && res.Candidates.Count < MaxStreamingCandidates; r++)
            {
                byte[] data;
                if (!TryReadRawBytes(new IntPtr(regions[r].Key), (int)regions[r].Value, out data)) continue;
                batch.Add(new MemoryRegionSnapshot { BaseAddress = new IntPtr(regions[r].Key), Data = data });
                batchBytes += data.Length;
                if (batchBytes >= batchLimit)
                {
                    flush();
                    onProgress?.Invoke(string.Format("流式扫描 {0}/{1} 区域，候选 {2}", r + 1, regions.Count, res.Candidates.Count));
                }
            }
            // Flushes the last partial batch unless the cap is already full.
            if (res.Candidates.Count < MaxStreamingCandidates) flush();
            // For example, 300 MB scanned of 400 MB gives 75.0. A scan with no writable private
            // memory reports 0.
            res.CoveragePercent = res.TotalWritablePrivateBytes > 0 ? Math.Round(res.ScannedBytes * 100.0 / res.TotalWritablePrivateBytes, 1) : 0;
            return res;
        }

        /// <summary>自动类型：前后两值都是合理 float 且符合筛选取 Float；否则都是合理 int32 且符合取 Int32；否则 Unknown</summary>
        private static ScanValueType ClassifyChange(byte[] prev, byte[] cur, int offset, RelativeFilter filter)
        {
            float pf = BitConverter.ToSingle(prev, offset), cf = BitConverter.ToSingle(cur, offset);
            if (IsPlausibleFloat(pf) && IsPlausibleFloat(cf))
            {
                // If the bytes read as two plausible floats but fail the filter, the slot is
                // Unknown and the int reading is not tried.
                return MatchesRelative(filter, pf, cf) ? ScanValueType.Float : ScanValueType.Unknown;
            }
            int pi = BitConverter.ToInt32(prev, offset), ci = BitConverter.ToInt32(cur, offset);
            // Int32 requires both values within ±100,000,000 and a change that passes the filter.
            if (Math.Abs((long)pi) <= 100000000 && Math.Abs((long)ci) <= 100000000 && MatchesRelative(filter, pi, ci)) return ScanValueType.Int32;
            return ScanValueType.Unknown;
        }

        private static bool IsPlausibleFloat(float f)
        {
            float a = Math.Abs(f);
            // Finite, with magnitude at most 1e7, and either exactly zero or at least 0.001. For
            // example, 1e-5 is rejected but 0 is accepted.
            return !float.IsNaN(f) && !float.IsInfinity(f) && a <= 10000000f && (a == 0f || a >= 0.001f);
        }

        // ============================================================
        // 纯逻辑：数值匹配 / 相对比较 / AOB 特征码
        // ============================================================

        /// <summary>该模式要扫描的数值类型</summary>
        private static ScanValueType[] TypesForMode(ScanMode mode)
        {
            switch (mode)
            {
                case ScanMode.Int32Exact: return new[] { ScanValueType.Int32 };
                case ScanMode.FloatExact: return new[] { ScanValueType.Float };
                case ScanMode.DoubleRange: return new[] { ScanValueType.Double };
                // Every other mode, SmartResource included, checks all three types.
                default: return new[] { ScanValueType.Int32, ScanValueType.Float, ScanValueType.Double };
            }
        }

        /// <summary>
        /// int32 精确相等；FloatExact 与 float(target) 相差 ≤ 0.001；SmartResource 的 float/double 与 DoubleRange 落在 (target-1, target+1)
        /// </summary>
        private static bool MatchesValue(ScanMode mode, ScanValueType type, double actual, double target)
        {
            // A type the mode does not scan never matches.
            if (Array.IndexOf(TypesForMode(mode), type) < 0) return false;
            if (type == ScanValueType.Int32) return actual == target;
            // The target is first rounded to float, so 0.1 matches the stored float 0.1f despite
            // the float error.
            if (mode == ScanMode.FloatExact) return Math.Abs(actual - (float)target) <= 0.001;
            // Open interval: with target 100, 99.5 and 100.9 match, but 99 and 101 do not.
            return actual > target - 1 && actual < target + 1;
        }

        /// <summary>相对比较；NaN 永不匹配</summary>
        private static bool MatchesRelative(RelativeFilter filter, double prev, double cur)
        {
            if (double.IsNaN(prev) || double.IsNaN(cur)) return false;
            switch (filter)
            {
                case RelativeFilter.Increased: return cur > prev;
                case RelativeFilter.Decreased: return cur < prev;
                case RelativeFilter.Changed: return cur != prev;
                // Any other filter value means unchanged.
                default: return cur == prev;
            }
        }

        /// <summary>解析 "48 8B ?? 05 ?" 形式的特征码；"?"/"??" 为通配。空或非法返回 false</summary>
        private static bool TryParseAobPattern(string pattern, out byte[] bytes, out bool[] mask)
        {
            bytes = null;
            mask = null;
            // Tokens may be split by spaces, tabs or line breaks. An empty or null pattern has no
            // tokens and fails.
            var tokens = (pattern ?? "").Split(new[] { ' ', '\t', '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);
            if (tokens.Length == 0) return false;
            var b = new byte[tokens.Length];
            var m = new bool[tokens.Length];
            for (int i = 0; i < tokens.Length; i++)
            {
                // A wildcard leaves its mask entry false and its byte 0.
                if (tokens[i] == "?" || tokens[i] == "??") continue;
                // More than two characters fails, so "0x48" and "048" are rejected. Anything other
                // than hex digits fails the parse.
                if (tokens[i].Length > 2 || !byte.TryParse(tokens[i], System.Globalization.NumberStyles.HexNumber, null, out b[i])) return false;
                m[i] = true;
            }
            bytes = b;
            mask = m;
            return true;
        }

        /// <summary>在 buf[start, end) 起点范围内查找特征码（整段需落在 buf[0, len) 内），找不到返回 -1</summary>
        private static int IndexOfPattern(byte[] buf, int len, int start, int end, byte[] pat, bool[] mask)
        {
            // Only starts whose whole pattern fits inside the valid length are tried.
            for (int i = start; i < end && i + pat.Length <= len; i++)
            {
                int j = 0;
                while (j < pat.Length && (!mask[j] || buf[i + j] == pat[j])) j++;
                if (j == pat.Length) return i;
            }
            return -1;
        }

        // ============================================================
        // AOB 扫描与代码洞
        // ============================================================

        /// <summary>统计特征码在模块内的命中数，达到 maxCount 即提前停止（模块名为空时用主程序）</summary>
        public int AobScanCount(string pattern, string moduleName, int maxCount)
        {
            return AobScan(pattern, moduleName, maxCount).Count;
        }

        public List<IntPtr> AobScan(string pattern, string moduleName, int maxResults)
        {
            var hits = new List<IntPtr>();
            byte[] pat;
            bool[] mask;
            // With no module given, the main executable is scanned, by the name Attach recorded.
            var mod = FindModule(string.IsNullOrEmpty(moduleName) ? AttachedProcessName : moduleName);
            if (mod == null || !TryParseAobPattern(pattern, out pat, out mask)) return hits;
            long start = mod.Item2.ToInt64();
            // The overlap of pattern length - 1 lets a match that starts before scanLen complete
            // using bytes from the next chunk. Starts inside the overlap belong to the next chunk,
            // so no match is counted twice.
            ForEachChunk(RegionKind.Readable, start, start + mod.Item3, pat.Length - 1, (addr, buf, len, scanLen) =>
            {
                // Searching again from i + 1 also finds overlapping matches.
                for (int i = IndexOfPattern(buf, len, 0, scanLen, pat, mask); i >= 0; i = IndexOfPattern(buf, len, i + 1, scanLen, pat, mask))
                {
                    hits.Add(new IntPtr(addr + i));
                    if (hits.Count >= maxResults) return false;
                }
                return true;
            });
            return hits;
        }

        /// <summary>
        /// 强制写值代码洞：在 address 处以 jmp 覆盖 coverLength 字节，洞内执行原指令、再把 value 写入原写入指令的内存操作数，
        /// 然后跳回。valueType: "float"（默认）/"int32"/"double"
        /// </summary>
        public bool InstallAobCave(IntPtr address, int coverLength, double value, string valueType, out byte[] originalBytes, out IntPtr caveAddress)
        {
            originalBytes = null;
            caveAddress = IntPtr.Zero;
            byte[] orig;
            // At least 5 bytes are needed for the jmp rel32.
            if (coverLength < 5 || !TryReadRawBytes(address, coverLength, out orig)) return false;

            long hook = address.ToInt64();
            IntPtr cave = AllocNear(hook, 4096);
            if (cave == IntPtr.Zero) return false;

            // The cave is assembled for the cave address itself, so relative operands in the moved
            // instructions still reach their original targets.
            byte[] code = BuildForceValueCave(orig, (ulong)hook, (ulong)cave.ToInt64(), _is32 ? 32 : 64, value, valueType);
            IntPtr written;
            if (code == null || !WriteProcessMemory(_handle, cave, code, code.Length, out written))
            {
                // The cave is freed on any failure before the hook is written, leaving the target
                // unchanged.
                VirtualFreeEx(_handle, cave, UIntPtr.Zero, MEM_RELEASE);
                return false;
            }

            byte[] jmp = BuildHookJump(hook, cave.ToInt64(), coverLength);
            // The jump is written only after the cave code is in place, so the target never jumps
            // into an empty cave.
            if (!WriteProtectedBytes(address, jmp))
            {
                VirtualFreeEx(_handle, cave, UIntPtr.Zero, MEM_RELEASE);
                return false;
            }
            originalBytes = orig;
            caveAddress = cave;
            return true;
        }

        /// <summary>jmp rel32 from hook to cave, padded with NOPs to coverLength.</summary>
        public static byte[] BuildHookJump(long hookAddress, long caveAddress, int coverLength)
        {
            // Never shorter than 5 bytes.
            var jmp = new byte[Math.Max(5, coverLength)];
            jmp[0] = 0xE9;
            // rel32 counts from the end of the 5-byte jmp. With hook 0x140001000 and cave
            // 0x140100000, it is 0x140100000 - 0x140001005 = 0xFEFFB.
            BitConverter.GetBytes((int)(caveAddress - (hookAddress + 5))).CopyTo(jmp, 1);
            // The cave jumps back to hook + coverLength, so these NOPs are never run. They only
            // fill out the cut instructions.
            for (int i = 5; i < jmp.Length; i++) jmp[i] = 0x90;
            return jmp;
        }

        /// <summary>还原原字节并释放代码洞</summary>
        public bool UninstallAobCave(IntPtr address, byte[] originalBytes, IntPtr caveAddress)
        {
            // The cave is freed only after the original bytes are restored, so the code never
            // jumps into freed memory.
            bool ok = WriteProtectedBytes(address, originalBytes);
            if (ok && caveAddress != IntPtr.Zero) VirtualFreeEx(_handle, caveAddress, UIntPtr.Zero, MEM_RELEASE);
            return ok;
        }

        /// <summary>
        /// 生成代码洞机器码：原指令（首条为写入指令）→ 对其内存操作数写入常量 → 其余被覆盖指令 → jmp hook+len。
        /// 原指令整段解码必须恰好等于 originalCode 长度，首条必须含显式内存操作数，否则返回 null
        /// </summary>
        private static byte[] BuildForceValueCave(byte[] originalCode, ulong hookAddress, ulong caveAddress, int bitness, double value, string valueType)
        {
            // The decoder's IP is the hook address, so RIP-relative and branch operands keep their
            // real targets when the encoder moves them.
            var decoder = Iced.Intel.Decoder.Create(bitness, new ByteArrayCodeReader(originalCode), hookAddress, DecoderOptions.None);
            ulong end = hookAddress + (ulong)originalCode.Length;
            var orig = new List<Instruction>();
            while (decoder.IP < end)
            {
                Instruction ins;
                decoder.Decode(out ins);
                if (ins.IsInvalid) return null;
                orig.Add(ins);
            }
            // If the last decoded instruction runs past the covered bytes, the IP ends beyond end
            // and no cave is built.
            if (decoder.IP != end) return null;

            Instruction writer = orig[0];
            bool hasMem = false;
            // The first instruction must have an explicit memory operand. The forced value is
            // written to that same operand.
            for (int i = 0; i < writer.OpCount; i++) if (writer.GetOpKind(i) == OpKind.Memory) hasMem = true;
            if (!hasMem) return null;

            string vt = (valueType ?? "float").ToLowerInvariant();
            // Any valueType other than double, int32 or int writes a float.
            byte[] data = vt == "double" ? BitConverter.GetBytes(value) :
                          (vt == "int32" || vt == "int") ? BitConverter.GetBytes((int)Math.Round(value)) : BitConverter.GetBytes((float)value);

            // The original write runs first, then the movs overwrite what it stored.
            var code = new List<Instruction> { writer };
            // A 0- or 1-byte displacement is widened, to 8 bytes on 64-bit and 4 on 32-bit, so
            // adding the +4 step for a double still encodes.
            int displSize = writer.MemoryDisplSize <= 1 ? (bitness == 64 ? 8 : 4) : writer.MemoryDisplSize;
            // One 32-bit mov per 4 bytes: float and int32 need one, a double needs two, at +0 and
            // +4.
            for (int k = 0; k < data.Length; k += 4)
            {
                // Keeps the writer's base, index, scale and segment, so each mov targets the same
                // address as the original write.
                var mem = new MemoryOperand(writer.MemoryBase, writer.MemoryIndex, writer.MemoryIndexScale, bitness == 64 ? (long)writer.MemoryDisplacement64 + k : (uint)(writer.MemoryDisplacement32 + k), displSize, false, writer.SegmentPrefix);
                code.Add(Instruction.Create(Code.Mov_rm32_imm32, mem, BitConverter.ToUInt32(data, k)));
            }
            code.AddRange(orig.Skip(1));
            // Jumps back to the first byte after the covered area.
            code.Add(Instruction.CreateBranch(bitness == 64 ? Code.Jmp_rel32_64 : Code.Jmp_rel32_32, end));

            var ms = new MemoryStream();
            string err;
            BlockEncoderResult result;
            // Encoding at the cave address lets BlockEncoder fix relative branches and
            // RIP-relative operands for their new location.
            if (!BlockEncoder.TryEncode(bitness, new InstructionBlock(new StreamCodeWriter(ms), code, caveAddress), out err, out result)) return null;
            return ms.ToArray();
        }

        /// <summary>在目标 ±2GB 内分配可执行内存（rel32 jmp 可达）；32 位目标直接分配</summary>
        public IntPtr AllocNear(long target, int size)
        {
            // A 32-bit address space is all within rel32 reach, so any address will do.
            if (_is32) return VirtualAllocEx(_handle, IntPtr.Zero, (UIntPtr)(uint)size, MEM_COMMIT | MEM_RESERVE, PAGE_EXECUTE_READWRITE);
            // Just under 2 GB, so a rel32 jump from the hook can reach any candidate inside the
            // range.
            const long range = 0x7FF00000;
            // The search starts at the lower bound, but never below 0x10000.
            long addr = Math.Max(0x10000, target - range);
            MEMORY_BASIC_INFORMATION mbi;
            while (addr < target + range && VirtualQueryEx(_handle, new IntPtr(addr), out mbi, (UIntPtr)(uint)Marshal.SizeOf(typeof(MEMORY_BASIC_INFORMATION))) != UIntPtr.Zero)
            {
                long regionBase = mbi.BaseAddress.ToInt64(), regionEnd = regionBase + mbi.RegionSize.ToInt64();
                // Rounds up to the 64 KB allocation granularity. For example, 0x7FF612345000
                // becomes 0x7FF612350000.
                long candidate = (Math.Max(regionBase, addr) + 0xFFFF) & ~0xFFFFL;
                // The region must be free, must hold size bytes from the aligned candidate, and
                // the candidate must still be in range.
                if (mbi.State == MEM_FREE && candidate + size <= regionEnd && Math.Abs(candidate - target) < range)
                {
                    IntPtr p = VirtualAllocEx(_handle, new IntPtr(candidate), (UIntPtr)(uint)size, MEM_COMMIT | MEM_RESERVE, PAGE_EXECUTE_READWRITE);
                    if (p != IntPtr.Zero) return p;
                }
                // Stops if a region does not move the cursor forward.
                if (regionEnd <= addr) break;
                addr = regionEnd;
            }
            return IntPtr.Zero;
        }

        // ============================================================
        // 时间倍率：QueryPerformanceCounter 钩子
        // ============================================================

        private const int TimeScaleEntry = 0x50;

        /// <summary>
        /// 钩住目标进程的 kernel32!QueryPerformanceCounter：写入倍率 1 的代码洞与 jmp，再经 SetTimeScale 切到 factor。
        /// 由 UninstallAobCave(hookAddress, originalBytes, caveAddress) 还原
        /// </summary>
        public bool InstallTimeScale(double factor, out byte[] originalBytes, out IntPtr hookAddress, out IntPtr caveAddress, out string error)
        {
            originalBytes = null;
            caveAddress = IntPtr.Zero;
            // Looks up the address inside the target process, following forwarders. A return of 0
            // means not found.
            long qpc = FindExport("kernel32.dll", "QueryPerformanceCounter");
            hookAddress = new IntPtr(qpc);
            byte[] head;
            int cover;
            List<InstructionInfo> instrs;
            if (qpc == 0 || !TryReadRawBytes(hookAddress, 32, out head))
            {
                error = "未在游戏进程中找到 QueryPerformanceCounter";
                return false;
            }
            // Gives the number of head bytes to overwrite in cover, or fails with error already
            // set.
            if (!MiniDisasm.CalculateHookCover(head, 0, (ulong)qpc, !_is32, out cover, out instrs, out error)) return false;
            byte[] orig = head.Take(cover).ToArray();
            IntPtr cave = AllocNear(qpc, 4096);
            if (cave == IntPtr.Zero)
            {
                error = "分配代码洞内存失败";
                return false;
            }
            byte[] code = BuildTimeScaleCave(orig, (ulong)qpc, (ulong)cave.ToInt64(), _is32 ? 32 : 64);
            // Order: write the cave, then point the hook at cave + 0x50, then set the factor. Any
            // failure goes through UninstallAobCave, which writes the original head bytes back,
            // even when the jump was never written, and frees the cave.
            if (code == null || !WriteProtectedBytes(cave, code) || !WriteProtectedBytes(hookAddress, BuildHookJump(qpc, cave.ToInt64() + TimeScaleEntry, cover)) || !SetTimeScale(cave, factor))
            {
                UninstallAobCave(hookAddress, orig, cave);
                error = code == null ? "QueryPerformanceCounter 开头的指令无法搬入代码洞" : "写入代码洞失败";
                return false;
            }
            originalBytes = orig;
            caveAddress = cave;
            return true;
        }

        /// <summary>
        /// 改写运行中的倍率：备用数据块写入新倍率和新旧两条时间线的交点作基准，再切换活动块指针，钩子总读到完整的一组。
        /// 倍率变小时交点取 10ms 之后，切换前后返回的计数都不倒退
        /// </summary>
        public bool SetTimeScale(IntPtr cave, double factor)
        {
            long c = cave.ToInt64(), active;
            byte[] blk;
            // Reads the active block pointer at cave + 0, then the first 24 bytes of that block:
            // factor, base real, base fake.
            if (!TryReadPointer(c, out active) || !TryReadRawBytes(new IntPtr(active), 24, out blk)) return false;
            double old = BitConverter.ToDouble(blk, 0);
            // When slowing down, the crossing point is set 10 ms ahead. Before that point the
            // slower line lies above the faster one, so a reader that sees the switch early gets a
            // slightly larger count, never a smaller one.
            long real = Stopwatch.GetTimestamp() + (factor < old ? Stopwatch.Frequency / 100 : 0);
            // The old timeline's count at real. With old factor 2, base real 1000, base fake 1000
            // and real 1500, fake = 1000 + 500 × 2 = 2000. The new line starts exactly there.
            long fake = BitConverter.ToInt64(blk, 16) + (long)Math.Ceiling((real - BitConverter.ToInt64(blk, 8)) * old);
            // Alternates between the blocks at +0x10 and +0x30, so the block the hook is reading
            // is never the one being written.
            long next = active == c + 0x10 ? c + 0x30 : c + 0x10;
            // The block is written before the pointer is switched, so the hook only ever reads a
            // complete set.
            return WriteProtectedBytes(new IntPtr(next), TimeScaleBlock(factor, real, fake)) && WriteProtectedBytes(cave, BitConverter.GetBytes(next));
        }

        /// <summary>
        /// 时间倍率代码洞：+0 活动数据块指针；+0x10、+0x30 两个数据块 {倍率 double, 基准真实计数, 基准伪计数, x87 控制字}，
        /// 初始为 +0x10 = {1, 0, 0}（原样）；+0x50 钩子：经跳板（被覆盖的原指令 + jmp hook+len）调用原函数得真实计数，
        /// 写回 基准伪计数 + (真实计数 - 基准真实计数) × 倍率，返回值不变。64 位 rcx 为指针；32 位 stdcall [esp+4]、ret 4。
        /// 被覆盖的指令无法重定位时返回 null
        /// </summary>
        public static byte[] BuildTimeScaleCave(byte[] originalCode, ulong hookAddress, ulong caveAddress, int bitness)
        {
            var a = new Assembler(bitness);
            var tramp = a.CreateLabel();
            bool x64 = bitness == 64;
            // Shorthands: top is the stack scratch slot, lp is the caller's counter (through rbx
            // or ebx), blk is the active block (through rdx or edx).
            AssemblerMemoryOperand top = x64 ? __[rsp] : __[esp], lp = x64 ? __[rbx] : __[ebx], blk = x64 ? __[rdx] : __[edx];
            if (x64)
            {
                // Saves rbx, reserves 0x20 bytes of shadow space, and keeps the caller's pointer
                // from rcx in rbx. The trampoline then runs the real function, after which rdx is
                // loaded with the active block address.
                a.push(rbx); a.sub(rsp, 0x20); a.mov(rbx, rcx); a.call(tramp);
                a.mov(rdx, (long)caveAddress); a.mov(rdx, __qword_ptr[rdx]);
            }
            else
            {
                // After the push, the argument is at esp + 8. It is pushed again as the
                // trampoline's stdcall argument, which the original function pops itself. The sub
                // reserves a 4-byte scratch slot for the control word.
                a.push(ebx); a.mov(ebx, __dword_ptr[esp + 8]); a.push(ebx); a.call(tramp);
                a.mov(edx, (uint)caveAddress); a.mov(edx, __dword_ptr[edx]); a.sub(esp, 4);
            }
            // 在自身的 64 位精度、就近舍入下计算，结束恢复游戏的 x87 控制字
            a.fnstcw(__word_ptr[top]); a.fldcw(__word_ptr[blk + 24]);
            // Computes counter - base real, multiplies by the factor, adds base fake, and fistp
            // stores the rounded 64-bit result over the caller's counter. The registers carrying
            // the original return value are not touched.
            a.fild(__qword_ptr[lp]); a.fild(__qword_ptr[blk + 8]); a.fsubp(st1, st0); a.fmul(__qword_ptr[blk]);
            a.fild(__qword_ptr[blk + 16]); a.faddp(st1, st0); a.fistp(__qword_ptr[lp]);
            // The game's own control word is restored from the scratch slot.
            a.fldcw(__word_ptr[top]);
            // The 64-bit path returns plainly. The 32-bit path uses ret 4 to pop its one stdcall
            // argument.
            if (x64) { a.add(rsp, 0x20); a.pop(rbx); a.ret(); }
            else { a.add(esp, 4); a.pop(ebx); a.ret(4); }

            // The trampoline runs the overwritten original instructions and then jumps to hook +
            // len. Calling it runs the untouched QueryPerformanceCounter.
            a.Label(ref tramp);
            var decoder = Iced.Intel.Decoder.Create(bitness, new ByteArrayCodeReader(originalCode), hookAddress, DecoderOptions.None);
            ulong end = hookAddress + (ulong)originalCode.Length;
            while (decoder.IP < end) a.AddInstruction(decoder.Decode());
            a.jmp(end);

            var ms = new MemoryStream();
            // Header: the active pointer starting at the +0x10 block, 8 pad bytes, then the two
            // blocks. The assembled code is appended to the same stream at +0x50.
            ms.Write(BitConverter.GetBytes(caveAddress + 0x10), 0, 8);
            ms.Write(new byte[8], 0, 8);
            // Both blocks start as factor 1 with base 0, so fake = 0 + (real - 0) × 1 = real, and
            // time runs unchanged until SetTimeScale.
            ms.Write(TimeScaleBlock(1, 0, 0), 0, 32);
            ms.Write(TimeScaleBlock(1, 0, 0), 0, 32);
            string err;
            AssemblerResult result;
            return a.TryAssemble(new StreamCodeWriter(ms), caveAddress + TimeScaleEntry, out err, out result) ? ms.ToArray() : null;
        }

        /// <summary>{倍率, 基准真实计数, 基准伪计数, x87 控制字 0x037F（64 位精度、就近舍入、屏蔽异常）}</summary>
        private static byte[] TimeScaleBlock(double factor, long baseReal, long baseFake)
        {
            var b = new byte[32];
            BitConverter.GetBytes(factor).CopyTo(b, 0);
            BitConverter.GetBytes(baseReal).CopyTo(b, 8);
            BitConverter.GetBytes(baseFake).CopyTo(b, 16);
            BitConverter.GetBytes((ushort)0x037F).CopyTo(b, 24);
            return b;
        }

        /// <summary>目标进程中的导出函数地址：读与目标同位数的模块在目标内存里的导出表，跟随 "DLL.函数" 转发；找不到返回 0</summary>
        private long FindExport(string moduleName, string function)
        {
            // Reads a NUL-terminated ASCII string at the given offset.
            Func<byte[], int, string> asciiz = (img, at) => Encoding.ASCII.GetString(img, at, Array.IndexOf(img, (byte)0, at) - at);
            foreach (var m in EnumerateModules(AttachedPid))
            {
                byte[] img;
                // The whole mapped image is read, so RVAs can be used directly as offsets into
                // img.
                if (!string.Equals(m.Item1, moduleName, StringComparison.OrdinalIgnoreCase) || !TryReadRawBytes(m.Item2, m.Item3, out img)) continue;
                // The offset of the PE header is stored at 0x3C.
                int pe = BitConverter.ToInt32(img, 0x3C);
                // The optional header starts 24 bytes into the PE header. Its magic 0x10B marks
                // PE32.
                bool pe32 = BitConverter.ToUInt16(img, pe + 24) == 0x10B;
                // A module whose bitness differs from the target's is skipped.
                if (pe32 != _is32) continue;
                // The export data directory sits at optional-header offset 96 (PE32) or 112
                // (PE32+), plus 24 from the PE header.
                int exp = BitConverter.ToInt32(img, pe + (pe32 ? 120 : 136)), size = BitConverter.ToInt32(img, pe + (pe32 ? 124 : 140));
                // Walks the name table, whose count is at export + 24 and whose name RVAs start at
                // export + 32.
                for (int i = 0; i < BitConverter.ToInt32(img, exp + 24); i++)
                {
                    if (asciiz(img, BitConverter.ToInt32(img, BitConverter.ToInt32(img, exp + 32) + 4 * i)) != function) continue;
                    // Name index to ordinal through the table at +36, then ordinal to function RVA
                    // through the table at +28.
                    int rva = BitConverter.ToInt32(img, BitConverter.ToInt32(img, exp + 28) + 4 * BitConverter.ToUInt16(img, BitConverter.ToInt32(img, exp + 36) + 2 * i));
                    // An RVA outside the export directory is code. An RVA inside it points to a
                    // "DLL.Function" forwarder string.
                    if (rva < exp || rva >= exp + size) return m.Item2.ToInt64() + rva;
                    string fwd = asciiz(img, rva);
                    int dot = fwd.IndexOf('.');
                    // Looks the forwarded function up again in the named module, with .dll
                    // appended.
                    return FindExport(fwd.Substring(0, dot) + ".dll", fwd.Substring(dot + 1));
                }
            }
            return 0;
        }

        // ============================================================
        // 共享：区域枚举 / 分块读取 / 数值解码
        // ============================================================

        private Tuple<string, IntPtr, int, string> FindModule(string moduleName)
        {
            // Returns null while detached or for an empty name.
            if (AttachedPid <= 0 || string.IsNullOrEmpty(moduleName)) return null;
            return EnumerateModules(AttachedPid).FirstOrDefault(m => string.Equals(m.Item1, moduleName, StringComparison.OrdinalIgnoreCase));
        }

        private enum RegionKind
        {
            /// <summary>
            /// Any committed, accessible region, used by AOB scans.
            /// </summary>
            Readable,
            /// <summary>可写且非映射文件（私有堆/栈 + 模块数据段）</summary>
            Writable,
            /// <summary>
            /// Writable and MEM_PRIVATE only, used by streaming scans.
            /// </summary>
            WritablePrivate
        }

        /// <summary>已提交且可读的区域 (基址, 大小)，按 kind 过滤并裁剪到 [start, end)</summary>
        private IEnumerable<KeyValuePair<long, long>> EnumerateRegions(RegionKind kind, long start, long end)
        {
            if (_handle == IntPtr.Zero) yield break;
            long addr = start;
            MEMORY_BASIC_INFORMATION mbi;
            var mbiSize = (UIntPtr)(uint)Marshal.SizeOf(typeof(MEMORY_BASIC_INFORMATION));
            while (addr < end && VirtualQueryEx(_handle, new IntPtr(addr), out mbi, mbiSize) != UIntPtr.Zero)
            {
                long regionBase = mbi.BaseAddress.ToInt64(), regionEnd = regionBase + mbi.RegionSize.ToInt64();
                // Stops if the reported region does not move past the cursor.
                if (regionEnd <= addr) yield break;
                // Committed, with neither guard nor no-access protection, and a non-zero
                // protection value.
                bool readable = mbi.State == MEM_COMMIT && (mbi.Protect & (PAGE_GUARD | PAGE_NOACCESS)) == 0 && mbi.Protect != 0;
                bool writable = (mbi.Protect & (PAGE_READWRITE | PAGE_WRITECOPY | PAGE_EXECUTE_READWRITE | PAGE_EXECUTE_WRITECOPY)) != 0 && mbi.Type != MEM_MAPPED;
                // Readable ignores writability. Writable needs a writable, non-mapped region.
                // WritablePrivate also needs MEM_PRIVATE.
                if (readable && (kind == RegionKind.Readable || (writable && (kind == RegionKind.Writable || mbi.Type == MEM_PRIVATE))))
                {
                    // Clipped to [start, end), so a module scan reads only the module's own range.
                    long s = Math.Max(regionBase, start), e = Math.Min(regionEnd, end);
                    if (e > s) yield return new KeyValuePair<long, long>(s, e - s);
                }
                addr = regionEnd;
            }
        }

        /// <summary>
        /// 分块读取区域并回调 (块地址, 缓冲, 有效长度, 本块负责的起点数)；块末多读 overlap 字节以覆盖跨块的值。回调返回 false 即停止
        /// </summary>
        private void ForEachChunk(RegionKind kind, long start, long end, int overlap, Func<long, byte[], int, int, bool> body)
        {
            // One buffer is reused for every chunk, so a callback must copy anything it wants to
            // keep.
            var buf = new byte[ChunkSize + Math.Max(0, overlap)];
            // ToList takes every region first, before any memory is read.
            foreach (var r in EnumerateRegions(kind, start, end).ToList())
            {
                for (long off = 0; off < r.Value; off += ChunkSize)
                {
                    // The overlap never crosses a region end. A 10 MiB region with overlap 8 is
                    // read as 4 MiB + 8, 4 MiB + 8 and 2 MiB, with scanLen 4 MiB, 4 MiB and 2 MiB.
                    int len = (int)Math.Min(ChunkSize + Math.Max(0, overlap), r.Value - off);
                    IntPtr read;
                    // A chunk that cannot be read whole is skipped, and the loop moves on to the
                    // next one.
                    if (!ReadProcessMemory(_handle, new IntPtr(r.Key + off), buf, len, out read) || read.ToInt64() != len) continue;
                    if (!body(r.Key + off, buf, len, Math.Min(ChunkSize, len))) return;
                }
            }
        }

        private static int SizeOf(ScanValueType type)
        {
            // Only Double is 8 bytes; Int32, Float and Unknown are 4.
            return type == ScanValueType.Double ? 8 : 4;
        }

        private static double Decode(byte[] buf, int offset, ScanValueType type)
        {
            switch (type)
            {
                case ScanValueType.Int32: return BitConverter.ToInt32(buf, offset);
                case ScanValueType.Double: return BitConverter.ToDouble(buf, offset);
                // Float is also the fallback for Unknown.
                default: return BitConverter.ToSingle(buf, offset);
            }
        }

        // ============================================================
        // kernel32
        // ============================================================

        private const int PROCESS_VM_OPERATION = 0x0008;
        private const int PROCESS_VM_READ = 0x0010;
        private const int PROCESS_VM_WRITE = 0x0020;
        private const int PROCESS_QUERY_INFORMATION = 0x0400;
        private const int PROCESS_QUERY_LIMITED_INFORMATION = 0x1000;
        private const uint TH32CS_SNAPMODULE = 0x08;
        private const uint TH32CS_SNAPMODULE32 = 0x10;
        private const uint MEM_COMMIT = 0x1000;
        private const uint MEM_RESERVE = 0x2000;
        private const uint MEM_FREE = 0x10000;
        private const uint MEM_RELEASE = 0x8000;
        private const uint MEM_MAPPED = 0x40000;
        private const uint MEM_PRIVATE = 0x20000;
        private const uint PAGE_NOACCESS = 0x01;
        private const uint PAGE_READWRITE = 0x04;
        private const uint PAGE_WRITECOPY = 0x08;
        private const uint PAGE_EXECUTE_READWRITE = 0x40;
        private const uint PAGE_EXECUTE_WRITECOPY = 0x80;
        private const uint PAGE_GUARD = 0x100;

        [StructLayout(LayoutKind.Sequential)]
        private struct MEMORY_BASIC_INFORMATION
        {
            public IntPtr BaseAddress;
            public IntPtr AllocationBase;
            public uint AllocationProtect;
            public IntPtr RegionSize;
            public uint State;
            public uint Protect;
            public uint Type;
        }

        /// <summary>
        /// Unicode layout, so the name and path are marshalled as UTF-16 in fixed-size buffers.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct MODULEENTRY32W
        {
            public uint dwSize;
            public uint th32ModuleID;
            public uint th32ProcessID;
            public uint GlblcntUsage;
            public uint ProccntUsage;
            public IntPtr modBaseAddr;
            public uint modBaseSize;
            public IntPtr hModule;
            /// <summary>
            /// Fixed native buffer sizes: 256 characters for the module name and 260 for the path.
            /// </summary>
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)]
            public string szModule;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 260)]
            public string szExePath;
        }

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern IntPtr OpenProcess(int access, bool inheritHandle, int processId);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool CloseHandle(IntPtr handle);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool ReadProcessMemory(IntPtr hProcess, IntPtr baseAddress, [Out] byte[] buffer, int size, out IntPtr bytesRead);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool WriteProcessMemory(IntPtr hProcess, IntPtr baseAddress, byte[] buffer, int size, out IntPtr bytesWritten);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern UIntPtr VirtualQueryEx(IntPtr hProcess, IntPtr address, out MEMORY_BASIC_INFORMATION buffer, UIntPtr length);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool VirtualProtectEx(IntPtr hProcess, IntPtr address, UIntPtr size, uint newProtect, out uint oldProtect);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern IntPtr VirtualAllocEx(IntPtr hProcess, IntPtr address, UIntPtr size, uint allocationType, uint protect);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool VirtualFreeEx(IntPtr hProcess, IntPtr address, UIntPtr size, uint freeType);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool FlushInstructionCache(IntPtr hProcess, IntPtr baseAddress, UIntPtr size);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool IsWow64Process(IntPtr hProcess, out bool wow64Process);

        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern bool QueryFullProcessImageName(IntPtr hProcess, int flags, StringBuilder exeName, ref int size);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern IntPtr CreateToolhelp32Snapshot(uint flags, int processId);

        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern bool Module32FirstW(IntPtr snapshot, ref MODULEENTRY32W entry);

        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern bool Module32NextW(IntPtr snapshot, ref MODULEENTRY32W entry);
    }
}
