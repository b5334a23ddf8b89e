/*
 * xUnit tests that drive AgentToolExecutor only through ExecuteTool and its public members. The PE
 * tools run on small executables written by TestPe.Write, and a buffer of zeros stands in for a
 * file that is not PE. Further tests cover calls refused before any memory access, the clearing of
 * patch records by AdoptWrittenAddressesToProfile, and the IsValidGameFloat filter. Results are
 * loosely typed dictionaries, so each test casts lists and entries itself.
 */
using System.Collections;
using System.Collections.Generic;
using System.IO;
using Xunit;

namespace NorleRio.Tests
{
    public class AgentToolTests
    {
        private static Dictionary<string, object> Args(params object[] kv)
        {
            var d = new Dictionary<string, object>();
            // Pairs are taken in order, key then value. An odd number of arguments throws
            // IndexOutOfRangeException.
            for (int i = 0; i < kv.Length; i += 2) d[(string)kv[i]] = kv[i + 1];
            return d;
        }

        private static Dictionary<string, object> First(Dictionary<string, object> res, string listKey)
        {
            // Assumes the list exists and is not empty; otherwise the cast or the index throws and
            // the test fails.
            return (Dictionary<string, object>)((IList)res[listKey])[0];
        }

        // The static PE tools, as the agent calls them on the game's main executable.
        [Fact]
        public void PeToolsFindTheStringAndTheCodeThatLoadsIt()
        {
            // lea rcx,[rip+0x1009] at RVA 0x1000 loads RVA 0x2010; ret
            string exe = TestPe.Write(true, new byte[] { 0x48, 0x8D, 0x0D, 0x09, 0x10, 0x00, 0x00, 0xC3 });
            var ex = new AgentToolExecutor(new MemoryEngine()) { MainExecutablePath = exe };

            var info = ex.ExecuteTool("pe_info", Args());
            Assert.Equal("x64", info["arch"]);
            Assert.Equal(2, ((IList)info["sections"]).Count);
            // Only the presence of the key is checked, not its value.
            Assert.True(info.ContainsKey("stubWarning"));

            var strings = ex.ExecuteTool("pe_search_strings", Args("query", "HEALTH"));
            Assert.Equal("0x2010", First(strings, "hits")["rva"]);
            Assert.Equal(TestPe.Text, First(strings, "hits")["text"]);

            // The lea is 7 bytes long, so its RIP-relative target is 0x1007 + 0x1009 = 0x2010, and
            // the xref reports the instruction at 0x1000.
            var xrefs = ex.ExecuteTool("pe_find_xrefs", Args("targetRva", "0x2010"));
            Assert.Equal("0x1000", First(xrefs, "xrefs")["rva"]);

            // Asks for two instructions, the lea and the ret. The first line must name the loaded
            // string.
            var dis = ex.ExecuteTool("pe_disasm", Args("rva", "0x1000", "count", 2));
            string line = (string)((IList)dis["lines"])[0];
            Assert.Contains("lea", line);
            Assert.Contains("str=\"" + TestPe.Text + "\"", line);
        }

        // 32-bit code carries the absolute VA; an instruction at the very start of a section counts too.
        [Fact]
        public void PeXrefsFindAnAbsoluteAddressIn32BitCode()
        {
            // push 0x402010; ret
            string exe = TestPe.Write(false, new byte[] { 0x68, 0x10, 0x20, 0x40, 0x00, 0xC3 });
            var ex = new AgentToolExecutor(new MemoryEngine()) { MainExecutablePath = exe };
            // 0x402010 minus the image base of 0x400000 that the test assumes gives RVA 0x2010.
            // The push sits at offset 0 of its section.
            var xrefs = ex.ExecuteTool("pe_find_xrefs", Args("targetRva", "0x2010"));
            Assert.Equal("0x1000", First(xrefs, "xrefs")["rva"]);
        }

        [Fact]
        public void PeToolsReportAFileThatIsNotPe()
        {
            string path = Path.GetTempFileName();
            // Zeros carry no MZ signature, so pe_info must fail with ok false rather than throw.
            File.WriteAllBytes(path, new byte[512]);
            var ex = new AgentToolExecutor(new MemoryEngine()) { MainExecutablePath = path };
            var res = ex.ExecuteTool("pe_info", Args());
            Assert.Equal(false, res["ok"]);
        }

        // The executor refuses a call before it reaches memory: unknown tools, made-up parameters,
        // system processes and games that ship an anti-cheat.
        [Fact]
        public void ToolCallsAreRefusedBeforeTheyReachMemory()
        {
            var ex = new AgentToolExecutor(new MemoryEngine());
            Assert.Equal("UNKNOWN_TOOL", ex.ExecuteTool("format_disk", Args())["reason"]);
            // scan_value is given an "address" argument, which it must reject as an invalid
            // parameter.
            Assert.Equal("INVALID_PARAMS", ex.ExecuteTool("scan_value", Args("value", 100, "address", "0x1"))["reason"]);

            // An upper-case name is still refused, so the process-name check ignores case.
            ex.ProcessName = "SVCHOST.EXE";
            Assert.Equal("FORBIDDEN_PROCESS", ex.ExecuteTool("get_context", Args())["reason"]);

            string dir = Path.Combine(Path.GetTempPath(), "norlerio-game-" + System.Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Path.Combine(dir, "bin"));
            // The DLL is empty, so its name under the game folder is enough to be detected.
            File.WriteAllText(Path.Combine(dir, "bin", "easyanticheat_x64.dll"), "");
            ex = new AgentToolExecutor(new MemoryEngine(), dir, "game.exe");
            Assert.Equal("ANTI_CHEAT_DETECTED", ex.ExecuteTool("get_context", Args())["reason"]);
        }

        // After the page applied a finish, the executor reverts what no feature adopted and hands
        // adopted patches over, so its Dispose restores nothing under a switched-on trainer patch.
        [Fact]
        public void AdoptingAfterFinishLeavesNoPatchForDisposeToRevert()
        {
            var ex = new AgentToolExecutor(new MemoryEngine());
            ex.Patches["p1"] = new AgentToolExecutor.PatchRecord { PatchId = "p1", Kind = "nop", Address = 0x1000, OrigBytes = new byte[] { 0x89, 0x01 }, Adopted = true };
            ex.Patches["p2"] = new AgentToolExecutor.PatchRecord { PatchId = "p2", Kind = "nop", Address = 0x2000, OrigBytes = new byte[] { 0x89, 0x01 } };
            // p1 is adopted and p2 is not, yet both records must be gone afterwards.
            ex.AdoptWrittenAddressesToProfile();
            Assert.Empty(ex.Patches);
        }

        [Theory]
        [InlineData(100.5, true)]
        [InlineData(0.0, true)]
        [InlineData(double.NaN, false)]
        [InlineData(2e7, false)]
        [InlineData(1e-40, false)]
        public void ScanFloatsOutsideGameRangeAreDropped(double value, bool valid)
        {
            // 100.5 and 0 are accepted. NaN, 2e7 and 1e-40 are rejected; 1e-40 lies below the
            // smallest normal single-precision float.
            Assert.Equal(valid, AgentToolExecutor.IsValidGameFloat(value));
        }
    }
}
