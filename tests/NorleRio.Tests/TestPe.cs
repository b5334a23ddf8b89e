/*
 * Builds a 0x600-byte image in memory and fills in the DOS header, PE signature, file header,
 * optional header and two section headers at fixed offsets. It then copies the caller's code and
 * Text into the sections' raw data and writes the result to a uniquely named .exe in the temp
 * folder, whose path the caller owns.
 */
using System;
using System.IO;
using System.Text;

namespace NorleRio.Tests
{
    /// <summary>Writes a minimal PE file: .text at RVA 0x1000 holding code, .rdata at RVA 0x2000 holding a string at 0x2010.</summary>
    internal static class TestPe
    {
        public const string Text = "Player Health";

        public static string Write(bool is64, byte[] code)
        {
            var d = new byte[0x600];
            d[0] = (byte)'M'; d[1] = (byte)'Z';
            // e_lfanew at 0x3C points to the PE signature at 0x80.
            Put(d, 0x3C, 0x80);
            Encoding.ASCII.GetBytes("PE\0\0").CopyTo(d, 0x80);
            // Machine 0x8664 is x64 and 0x14C is x86; offset 0x86 holds the section count, 2.
            Put16(d, 0x84, is64 ? 0x8664 : 0x14C);
            Put16(d, 0x86, 2);
            int optSize = is64 ? 0xF0 : 0xE0;
            Put16(d, 0x94, optSize);
            int opt = 0x98;
            Put16(d, opt, is64 ? 0x20B : 0x10B);
            Put(d, opt + 16, 0x1000);
            // PE32+ keeps an 8-byte ImageBase at opt+24, while PE32 has BaseOfData there and a
            // 4-byte ImageBase at opt+28.
            if (is64) BitConverter.GetBytes(0x140000000UL).CopyTo(d, opt + 24); else Put(d, opt + 28, 0x400000);
            // SizeOfImage 0x3000 ends just past .rdata, which starts at RVA 0x2000.
            Put(d, opt + 56, 0x3000);
            Section(d, opt + optSize, ".text", 0x1000, 0x200, 0x60000020);
            // Section headers are 40 bytes each, so .rdata follows .text directly.
            Section(d, opt + optSize + 40, ".rdata", 0x2000, 0x400, 0x40000040);
            code.CopyTo(d, 0x200);
            // Raw 0x400 plus 0x10 maps to RVA 0x2010.
            Encoding.ASCII.GetBytes(Text).CopyTo(d, 0x410);
            string path = Path.Combine(Path.GetTempPath(), "norlerio-test-" + Guid.NewGuid().ToString("N") + ".exe");
            File.WriteAllBytes(path, d);
            return path;
        }

        private static void Section(byte[] d, int at, string name, int rva, int raw, uint flags)
        {
            Encoding.ASCII.GetBytes(name).CopyTo(d, at);
            // Virtual size and raw size are both 0x200.
            Put(d, at + 8, 0x200);
            Put(d, at + 12, rva);
            Put(d, at + 16, 0x200);
            Put(d, at + 20, raw);
            BitConverter.GetBytes(flags).CopyTo(d, at + 36);
        }

        private static void Put(byte[] d, int at, int v) { BitConverter.GetBytes(v).CopyTo(d, at); }
        private static void Put16(byte[] d, int at, int v) { BitConverter.GetBytes((ushort)v).CopyTo(d, at); }
    }
}
