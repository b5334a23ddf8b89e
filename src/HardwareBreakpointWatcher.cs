/*
 * Finds which instructions write to given addresses in another process, or counts how often one
 * instruction runs, by attaching as a debugger and programming each thread's debug registers.
 * FindWritersMulti and TraceWriter only build two callbacks, one that arms a thread's context and
 * one that decides whether a single-step trap is theirs. Run owns the debug loop, the open thread
 * handles and one shared ThreadContext buffer, and once attached it disarms, drains pending traps
 * and detaches in its finally block. Writers are resolved to instructions with MiniDisasm and then
 * to modules through MemoryEngine.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Runtime.InteropServices;

namespace NorleRio
{
    /// <summary>
    /// Attaches as a Win32 debugger for a short window and uses DR0–DR3 hardware breakpoints to find
    /// the instructions that write a target address (or to count hits of one writer).
    /// </summary>
    public static class HardwareBreakpointWatcher
    {
        /// <summary>
        /// A one-address wrapper over FindWritersMulti, so it returns the same sorted list.
        /// </summary>
        public static List<AgentToolExecutor.WriterRecord> FindWriters(int pid, ulong targetAddr, bool is32, int timeoutMs, string gameDir, MemoryEngine engine)
        {
            return FindWritersMulti(pid, new List<ulong> { targetAddr }, is32, timeoutMs, gameDir, engine);
        }

        public static List<AgentToolExecutor.WriterRecord> FindWritersMulti(int pid, List<ulong> targets, bool is32, int timeoutMs, string gameDir, MemoryEngine engine)
        {
            var found = new Dictionary<ulong, AgentToolExecutor.WriterRecord>();
            // Only four address registers exist, so targets past the fourth are ignored; an empty
            // list gives n = 0, DR7 = 0 and no hits.
            int n = Math.Min(4, targets.Count);
            // Worked value for two targets: slot 0 gives 0x1 | 0x10000 | 0xC0000 = 0xD0001, slot 1
            // gives 0x4 | 0x100000 | 0xC00000 = 0xD00004, so DR7 = 0xDD0005.
            ulong dr7 = 0;
            // Per slot: local enable, R/W = 01 (write), LEN = 11 (4 bytes).
            for (int i = 0; i < n; i++) dr7 |= (1UL << (i * 2)) | (1UL << (16 + i * 4)) | (3UL << (18 + i * 4));

            Run(pid, is32, timeoutMs, ctx =>
            {
                // A 4-byte watch must be 4-byte aligned, so the low two bits are cleared; a target
                // at 0x1006 is watched as 0x1004–0x1007.
                for (int i = 0; i < n; i++) ctx.SetDr(i, targets[i] & ~3UL);
                ctx.SetDr(7, dr7);
            }, ctx =>
            {
                // Bits 0–3 of DR6 tell which slots fired; several can be set in one trap and each
                // is recorded.
                ulong dr6 = ctx.GetDr(6);
                bool hit = false;
                for (int i = 0; i < n; i++)
                {
                    if ((dr6 & (1UL << i)) == 0) continue;
                    hit = true;
                    // Data breakpoints trap after the write, so the writer ends at the current IP.
                    ulong ip = ctx.Ip;
                    AgentToolExecutor.WriterRecord w;
                    // Records are keyed by the trapping IP, so repeat writes by the same
                    // instruction only raise HitCount and are not disassembled again.
                    if (found.TryGetValue(ip, out w)) { w.HitCount++; continue; }
                    byte[] buf;
                    // The 32 bytes before the IP are read and MiniDisasm picks the instruction
                    // that ends exactly at the IP; an unreadable page or no match drops this hit.
                    if (!engine.TryReadRawBytes(new IntPtr((long)ip - 32), 32, out buf)) continue;
                    var inst = MiniDisasm.FindInstructionEndingAt(buf, 32, ip, !is32);
                    if (inst == null) continue;
                    // Address is the instruction start from the disassembly while the key stays
                    // the IP just after it; TargetAddress is the unaligned target as given.
                    found[ip] = new AgentToolExecutor.WriterRecord { Address = inst.Address, Length = inst.Length, HitCount = 1, Instruction = inst, DisasmText = inst.ToString(), TargetAddress = targets[i] };
                }
                // DR6 is cleared so the next trap shows only fresh bits, and returning hit tells
                // HandleEvent whether to swallow the exception.
                ctx.SetDr(6, 0);
                return hit;
            });

            var list = new List<AgentToolExecutor.WriterRecord>(found.Values);
            var inGameDir = new HashSet<AgentToolExecutor.WriterRecord>();
            var mods = engine.EnumerateModules(pid);
            foreach (var w in list)
            {
                w.ModuleName = "";
                // Without a matching module the name stays empty and the offset is the absolute
                // address.
                w.ModuleOffset = (long)w.Address;
                foreach (var m in mods)
                {
                    long b = m.Item2.ToInt64();
                    if ((long)w.Address >= b && (long)w.Address < b + m.Item3)
                    {
                        w.ModuleName = m.Item1;
                        // Example: a module based at 0x400000 and a writer at 0x401234 give offset
                        // 0x1234.
                        w.ModuleOffset = (long)w.Address - b;
                        // Only writers whose module path starts with gameDir, compared ignoring
                        // case, are marked as game code for the sort below.
                        if (!string.IsNullOrEmpty(gameDir) && !string.IsNullOrEmpty(m.Item4) && m.Item4.StartsWith(gameDir, StringComparison.OrdinalIgnoreCase)) inGameDir.Add(w);
                        break;
                    }
                }
            }
            // Writers in the game's own modules first, then by hit count.
            list.Sort((a, b) => inGameDir.Contains(a) != inGameDir.Contains(b) ? (inGameDir.Contains(a) ? -1 : 1) : b.HitCount.CompareTo(a.HitCount));
            return list;
        }

        /// <summary>Execute breakpoint on the writer: Item1 = hits, Item2 = distinct addresses it wrote to.</summary>
        public static Tuple<int, int> TraceWriter(int pid, ulong address, InstructionInfo instr, bool is32, int timeoutMs, MemoryEngine engine)
        {
            int hits = 0;
            var targets = new HashSet<ulong>();
            // Gives (0, 0) when attaching fails, because Run then returns without calling either
            // callback.
            Run(pid, is32, timeoutMs, ctx =>
            {
                ctx.SetDr(0, address);
                ctx.SetDr(7, 1); // L0, R/W = 00 (execute), LEN = 00
            }, ctx =>
            {
                // A trap without DR6 bit 0 is not from this breakpoint and goes back unhandled.
                if ((ctx.GetDr(6) & 1) == 0) return false;
                hits++;
                // Execute breakpoints fault before the instruction runs, so the registers give its target.
                if (instr != null)
                {
                    // Effective address = displacement + base + index × scale, each register part
                    // only when present; displacement 0x10, base 0x2000, index 3 and scale 4 give
                    // 0x201C.
                    ulong ea = (ulong)instr.Displacement;
                    if (instr.BaseReg >= 0) ea += ctx.Reg(instr.BaseReg);
                    if (instr.IndexReg >= 0) ea += ctx.Reg(instr.IndexReg) * (ulong)instr.Scale;
                    // For a 32-bit target carries past bit 31 are dropped, as the CPU would drop
                    // them.
                    if (is32) ea &= 0xFFFFFFFF;
                    // Only distinct targets are kept, so Item2 is this set's size while Item1
                    // counts every hit.
                    targets.Add(ea);
                }
                ctx.SetDr(6, 0);
                ctx.EFlags |= 0x10000; // RF: resume without re-triggering
                return true;
            });
            return Tuple.Create(hits, targets.Count);
        }

        /// <summary>Debug loop: arms every thread that reports an event, hands single-step traps to onHit, then disarms and detaches.</summary>
        private static void Run(int pid, bool is32, int timeoutMs, Action<ThreadContext> arm, Func<ThreadContext, bool> onHit)
        {
            // Attach failure returns at once, leaving callers with their empty results.
            if (!DebugActiveProcess((uint)pid)) return;
            // With kill-on-exit off, detaching or ending this program leaves the game running.
            DebugSetProcessKillOnExit(false);
            // A 32-bit game under a 64-bit host needs the WOW64 context calls; the x86 layout is
            // used for a WOW64 target or a 32-bit host.
            bool wow64 = is32 && Environment.Is64BitProcess;
            var threads = new Dictionary<uint, IntPtr>();
            // 256 bytes hold one DEBUG_EVENT, read by offset: the event code at 0 and the thread
            // id at 8.
            IntPtr ev = Marshal.AllocHGlobal(256);
            var ctx = new ThreadContext(wow64 || !Environment.Is64BitProcess, wow64);
            var sw = Stopwatch.StartNew();
            try
            {
                bool exited = false;
                // The 100 ms wait lets the loop check the timeout and exit flag even when the game
                // raises no events.
                while (!exited && sw.ElapsedMilliseconds < timeoutMs)
                {
                    if (!WaitForDebugEvent(ev, 100)) continue;
                    uint tid = (uint)Marshal.ReadInt32(ev, 8);
                    // HandleEvent runs before arming, so a thread's first event never reaches
                    // onHit.
                    uint cont = HandleEvent(ev, threads, ctx, onHit, ref exited);
                    // A thread is armed the first time it reports an event; threads silent for the
                    // whole window are never watched, and an exiting thread is not opened.
                    if (!exited && !threads.ContainsKey(tid) && Marshal.ReadInt32(ev, 0) != EXIT_THREAD)
                    {
                        IntPtr h = OpenThread(THREAD_ACCESS, false, tid);
                        if (h != IntPtr.Zero)
                        {
                            threads[tid] = h;
                            // The context is read first, so arm edits only the debug registers and
                            // the rest of the thread state is written back as it was.
                            if (ctx.Get(h)) { arm(ctx); ctx.Set(h); }
                        }
                    }
                    // Every event must be continued or the reporting thread stays frozen.
                    ContinueDebugEvent((uint)pid, tid, cont);
                }
            }
            finally
            {
                foreach (IntPtr h in threads.Values)
                {
                    // Thread context calls are meant for a suspended thread, so each one is held
                    // while DR0–DR3 and DR7 are zeroed.
                    SuspendThread(h);
                    if (ctx.Get(h))
                    {
                        for (int i = 0; i < 4; i++) ctx.SetDr(i, 0);
                        ctx.SetDr(7, 0);
                        ctx.Set(h);
                    }
                    ResumeThread(h);
                }
                // Drain traps raised before disarming; an unhandled one would crash the game after detach.
                bool exited = false;
                while (WaitForDebugEvent(ev, 50))
                {
                    uint tid = (uint)Marshal.ReadInt32(ev, 8);
                    // During the drain every single step on a known thread is claimed and its DR6
                    // cleared.
                    uint cont = HandleEvent(ev, threads, ctx, c => { c.SetDr(6, 0); return true; }, ref exited);
                    ContinueDebugEvent((uint)pid, tid, cont);
                }
                // Detach comes only after the drain; then handles and both unmanaged buffers are
                // freed.
                DebugActiveProcessStop((uint)pid);
                foreach (IntPtr h in threads.Values) CloseHandle(h);
                ctx.Dispose();
                Marshal.FreeHGlobal(ev);
            }
        }

        private static uint HandleEvent(IntPtr ev, Dictionary<uint, IntPtr> threads, ThreadContext ctx, Func<ThreadContext, bool> onHit, ref bool exited)
        {
            int code = Marshal.ReadInt32(ev, 0);
            uint tid = (uint)Marshal.ReadInt32(ev, 8);
            // The union follows three 32-bit fields and is aligned to 8 bytes on 64-bit hosts,
            // hence 16 rather than 12.
            int u = IntPtr.Size == 8 ? 16 : 12; // union offset in DEBUG_EVENT
            IntPtr h;
            switch (code)
            {
                case CREATE_PROCESS:
                case LOAD_DLL:
                    // These events carry an image file handle at the union start that the debugger
                    // must close, or one handle leaks per event.
                    IntPtr file = Marshal.ReadIntPtr(ev, u);
                    if (file != IntPtr.Zero) CloseHandle(file);
                    return DBG_CONTINUE;
                case EXIT_THREAD:
                    // An exited thread's handle is closed and dropped, so the finally block does
                    // not touch it.
                    if (threads.TryGetValue(tid, out h)) { CloseHandle(h); threads.Remove(tid); }
                    return DBG_CONTINUE;
                case EXIT_PROCESS:
                    exited = true;
                    return DBG_CONTINUE;
                case EXCEPTION:
                    uint exc = (uint)Marshal.ReadInt32(ev, u);
                    // Software breakpoints, such as the one raised on attach, are continued as
                    // handled.
                    if (exc == STATUS_BREAKPOINT || exc == STATUS_WX86_BREAKPOINT) return DBG_CONTINUE;
                    // A single step goes to onHit only for a thread this loop opened and whose
                    // context can be read.
                    if ((exc == STATUS_SINGLE_STEP || exc == STATUS_WX86_SINGLE_STEP) && threads.TryGetValue(tid, out h) && ctx.Get(h))
                    {
                        bool ours = onHit(ctx);
                        // The context is written back even for foreign traps, so onHit's DR6 and
                        // flag changes take effect.
                        ctx.Set(h);
                        if (ours) return DBG_CONTINUE;
                    }
                    // Anything not claimed goes back to the game's own exception handling.
                    return DBG_EXCEPTION_NOT_HANDLED;
            }
            return DBG_CONTINUE;
        }

        /// <summary>Aligned CONTEXT buffer (x64, or x86/WOW64) read and written by field offset.</summary>
        private class ThreadContext : IDisposable
        {
            /// <summary>
            /// _raw is the block to free; _p is its 16-byte aligned start that the Win32 calls use.
            /// </summary>
            private readonly bool _x86, _wow64;
            private readonly IntPtr _raw, _p;
            private static readonly int[] X86Regs = { 0xB0, 0xAC, 0xA8, 0xA4, 0xC4, 0xB4, 0xA0, 0x9C }; // eax ecx edx ebx esp ebp esi edi

            public ThreadContext(bool x86, bool wow64)
            {
                _x86 = x86;
                _wow64 = wow64;
                // The extra 16 bytes leave room to round the start up to a 16-byte boundary, which
                // the x64 context calls require.
                _raw = Marshal.AllocHGlobal(0x4D0 + 16);
                // Example: a block at 0x1008 gives _p = 0x1010.
                _p = new IntPtr((_raw.ToInt64() + 15) & ~15L);
            }

            /// <summary>
            /// ContextFlags must be set before each read since it selects which parts are filled,
            /// and its offset differs between layouts.
            /// </summary>
            public bool Get(IntPtr h)
            {
                // CONTROL | INTEGER | DEBUG_REGISTERS
                if (_x86) Marshal.WriteInt32(_p, 0, 0x10013);
                else Marshal.WriteInt32(_p, 0x30, 0x100013);
                return _wow64 ? Wow64GetThreadContext(h, _p) : GetThreadContext(h, _p);
            }

            public bool Set(IntPtr h)
            {
                return _wow64 ? Wow64SetThreadContext(h, _p) : SetThreadContext(h, _p);
            }

            private int DrOffset(int i)
            {
                // Indexes 0–3 map to slots 0–3 and 6–7 to slots 4–5, as CONTEXT stores no Dr4 or
                // Dr5; on x64, Dr7 lands at 0x48 + 5 × 8 = 0x70.
                int slot = i < 4 ? i : i - 2; // Dr0..Dr3, Dr6, Dr7
                return _x86 ? 0x04 + slot * 4 : 0x48 + slot * 8;
            }

            public ulong GetDr(int i)
            {
                // x86 values are zero-extended so callers use one type for both layouts.
                return _x86 ? (uint)Marshal.ReadInt32(_p, DrOffset(i)) : (ulong)Marshal.ReadInt64(_p, DrOffset(i));
            }

            public void SetDr(int i, ulong v)
            {
                // On x86 only the low 32 bits are written.
                if (_x86) Marshal.WriteInt32(_p, DrOffset(i), (int)(uint)v);
                else Marshal.WriteInt64(_p, DrOffset(i), (long)v);
            }

            public ulong Ip
            {
                get { return _x86 ? (uint)Marshal.ReadInt32(_p, 0xB8) : (ulong)Marshal.ReadInt64(_p, 0xF8); }
            }

            public uint EFlags
            {
                get { return (uint)Marshal.ReadInt32(_p, _x86 ? 0xC0 : 0x44); }
                set { Marshal.WriteInt32(_p, _x86 ? 0xC0 : 0x44, (int)value); }
            }

            /// <summary>General register by x86 encoding number (0 = RAX … 15 = R15).</summary>
            public ulong Reg(int n)
            {
                // The x86 layout stores registers out of encoding order, so X86Regs maps them;
                // numbers 8 and above have no x86 register and read as 0.
                if (_x86) return n < 8 ? (uint)Marshal.ReadInt32(_p, X86Regs[n]) : 0;
                // In the x64 layout RAX through R15 sit in encoding order, 8 bytes apart.
                return (ulong)Marshal.ReadInt64(_p, 0x78 + n * 8);
            }

            public void Dispose()
            {
                Marshal.FreeHGlobal(_raw);
            }
        }

        /// <summary>
        /// Event codes read from offset 0 of the event buffer.
        /// </summary>
        private const int EXCEPTION = 1, CREATE_PROCESS = 3, EXIT_THREAD = 4, EXIT_PROCESS = 5, LOAD_DLL = 6;
        private const uint DBG_CONTINUE = 0x00010002, DBG_EXCEPTION_NOT_HANDLED = 0x80010001;
        private const uint STATUS_BREAKPOINT = 0x80000003, STATUS_SINGLE_STEP = 0x80000004;
        /// <summary>
        /// The WX86 codes are what a 32-bit process under WOW64 reports for the same traps.
        /// </summary>
        private const uint STATUS_WX86_BREAKPOINT = 0x4000001F, STATUS_WX86_SINGLE_STEP = 0x4000001E;
        private const uint THREAD_ACCESS = 0x0002 | 0x0008 | 0x0010 | 0x0040; // SUSPEND_RESUME | GET/SET_CONTEXT | QUERY_INFORMATION

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool DebugActiveProcess(uint dwProcessId);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool DebugActiveProcessStop(uint dwProcessId);

        [DllImport("kernel32.dll")]
        private static extern bool DebugSetProcessKillOnExit(bool killOnExit);

        [DllImport("kernel32.dll")]
        private static extern bool WaitForDebugEvent(IntPtr lpDebugEvent, uint dwMilliseconds);

        [DllImport("kernel32.dll")]
        private static extern bool ContinueDebugEvent(uint dwProcessId, uint dwThreadId, uint dwContinueStatus);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern IntPtr OpenThread(uint dwDesiredAccess, bool bInheritHandle, uint dwThreadId);

        [DllImport("kernel32.dll")]
        private static extern bool GetThreadContext(IntPtr hThread, IntPtr lpContext);

        [DllImport("kernel32.dll")]
        private static extern bool SetThreadContext(IntPtr hThread, IntPtr lpContext);

        [DllImport("kernel32.dll")]
        private static extern bool Wow64GetThreadContext(IntPtr hThread, IntPtr lpContext);

        [DllImport("kernel32.dll")]
        private static extern bool Wow64SetThreadContext(IntPtr hThread, IntPtr lpContext);

        [DllImport("kernel32.dll")]
        private static extern uint SuspendThread(IntPtr hThread);

        [DllImport("kernel32.dll")]
        private static extern uint ResumeThread(IntPtr hThread);

        [DllImport("kernel32.dll")]
        private static extern bool CloseHandle(IntPtr hObject);
    }
}
