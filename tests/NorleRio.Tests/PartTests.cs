using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Iced.Intel;
using System.Web.Script.Serialization;
using XiRangFidelityEngine;
using Xunit;

namespace NorleRio.Tests
{
    public class PartTests
    {
        // Binding a game folder: the main executable is a valid PE that is not an installer, and a
        // Shipping build wins over a bigger file, even one past static analysis's 256 MiB limit.
        [Fact]
        public void BindingAFolderPicksTheGameExecutable()
        {
            string dir = Path.Combine(Path.GetTempPath(), "norlerio-bind-" + System.Guid.NewGuid().ToString("N"));
            string game = Path.Combine(dir, "Binaries", "Game-Win64-Shipping.exe"), msg, detail;
            Directory.CreateDirectory(Path.Combine(dir, "Binaries"));
            File.Move(TestPe.Write(true, new byte[] { 0xC3 }), Path.Combine(dir, "unins000.exe"));
            File.Move(TestPe.Write(true, new byte[] { 0xC3 }), game);
            File.Move(TestPe.Write(true, new byte[] { 0xC3 }), Path.Combine(dir, "Tool.exe"));
            using (var fs = File.OpenWrite(game)) fs.SetLength(300L << 20);
            File.WriteAllBytes(Path.Combine(dir, "notes.exe"), new byte[4096]);
            Assert.Equal(game, LocalBinaryAnalyzer.DetectMainGameExecutable(dir, out msg, out detail));
            Assert.Null(StaticPeAnalyzer.LoadImage(game, out msg));
            Assert.Equal("", LocalBinaryAnalyzer.DetectMainGameExecutable(Path.Combine(dir, "missing"), out msg, out detail));
            Directory.Delete(dir, true);
        }

        // The agent's writer and progress filters, and the hook cover that patch_code needs.
        [Fact]
        public void AgentFiltersDropTimersStackWritesAndSystemModules()
        {
            // initial scan value, streaming-scan value, then readings every 0.5 s
            Assert.True(ProgressCandidateFilter.IsTimerHistory(new List<double> { 3, 8, 10, 10.5, 11, 11.52 }, 0.5));
            Assert.False(ProgressCandidateFilter.IsTimerHistory(new List<double> { 3, 10, 11, 12, 13, 14 }, 0.5));
            Assert.True(ProgressCandidateFilter.IsExcludedWriterModule("VCRUNTIME140.dll"));
            Assert.False(ProgressCandidateFilter.IsExcludedWriterModule("Game.exe"));
            Assert.True(ProgressCandidateFilter.IsStackAddressing("mov [rsp+20h],eax"));
            Assert.False(ProgressCandidateFilter.IsStackAddressing("mov [rcx+8],eax"));

            int cover;
            List<InstructionInfo> ins;
            string reason;
            // mov [rcx],eax; mov rax,rbx -> 5 bytes in two whole instructions
            Assert.True(MiniDisasm.CalculateHookCover(new byte[] { 0x89, 0x01, 0x48, 0x8B, 0xC3, 0x90, 0x90, 0x90 }, 0, 0x1000, true, out cover, out ins, out reason));
            Assert.Equal(5, cover);
            Assert.Equal(2, ins.Count);
            // a ret before five bytes are covered cannot be hooked
            Assert.False(MiniDisasm.CalculateHookCover(new byte[] { 0x89, 0x01, 0xC3, 0xCC, 0xCC, 0xCC, 0xCC, 0xCC }, 0, 0x1000, true, out cover, out ins, out reason));
        }

        // A saved AI trainer spec (JSON) loads its options; none switches on without the game.
        [Fact]
        public void TrainerSpecLoadsButNeedsTheGameToSwitchOn()
        {
            var spec = new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(
                "{\"gameName\":\"G\",\"options\":[{\"key\":\"hp\",\"label\":\"锁定血量\",\"mode\":\"pointer_lock\",\"lockValue\":99.5},{\"key\":\"t\",\"mode\":\"time_scale\"}]}");
            var rt = new TrainerRuntime(new MemoryEngine());
            rt.Load(spec);
            Assert.Equal(2, rt.Options.Count);
            Assert.Equal(99.5, rt.Options[0].LockValue);
            string err;
            Assert.False(rt.SetEnabled(rt.Options[0], true, out err));
            Assert.False(rt.Options[0].Enabled);
        }

        // time_scale's QueryPerformanceCounter cave, 64- and 32-bit: the hook calls a trampoline that
        // runs the covered instructions (a RIP-relative jmp relocated) and jumps back after them.
        [Fact]
        public void TimeScaleCaveCallsTheRelocatedOriginal()
        {
            foreach (var c in new[] { Tuple.Create(64, new byte[] { 0x48, 0xFF, 0x25, 0x11, 0x22, 0x33, 0x00 }, 0x7FFA12340000UL, 0x7FFA12350000UL), Tuple.Create(32, new byte[] { 0x8B, 0xFF, 0x55, 0x8B, 0xEC }, 0x76540000UL, 0xA00000UL) })
            {
                byte[] cave = MemoryEngine.BuildTimeScaleCave(c.Item2, c.Item3, c.Item4, c.Item1);
                var orig = Decoder.Create(c.Item1, new ByteArrayCodeReader(c.Item2), c.Item3, DecoderOptions.None).ToList();
                var code = Decoder.Create(c.Item1, new ByteArrayCodeReader(cave, 0x50, cave.Length - 0x50), c.Item4 + 0x50, DecoderOptions.None).ToList();
                int t = code.FindIndex(i => i.IP == code.First(k => k.FlowControl == FlowControl.Call).NearBranchTarget);
                Assert.Equal(c.Item1 == 64 ? Code.Retnq : Code.Retnd_imm16, code[t - 1].Code);
                Assert.Equal(orig, code.Skip(t).Take(orig.Count));
                Assert.Equal(c.Item3 + (ulong)c.Item2.Length, code[t + orig.Count].NearBranchTarget);
                Assert.Equal(1.0, BitConverter.ToDouble(cave, 0x10));
            }
            // mov rax,[rip+10h] cannot reach its target from a cave 2 GB away
            Assert.Null(MemoryEngine.BuildTimeScaleCave(new byte[] { 0x48, 0x8B, 0x05, 0x10, 0, 0, 0 }, 0x7FFA12340000UL, 0x10000UL, 64));
        }

        // The library remembers requested games and starred games.
        [Fact]
        public void LibraryRemembersRequestsAndFavourites()
        {
            string name = "Req " + System.Guid.NewGuid().ToString("N");
            RequestStore.AddRequest("  " + name + " ");
            Assert.True(RequestStore.IsRequested(name.ToUpperInvariant()));
            string id = "fav-" + System.Guid.NewGuid().ToString("N");
            Assert.True(FavoriteStore.Toggle(id));
            Assert.True(FavoriteStore.IsFavorite(id, null));
            Assert.False(FavoriteStore.Toggle(id));
            Assert.False(FavoriteStore.IsFavorite(id, null));
        }
    }
}
