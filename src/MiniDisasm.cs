/*
 * Decodes single x86/x64 instructions with Iced into InstructionInfo records that hold the length,
 * the Intel-syntax text and the parts of a memory operand. Disassemble does the decoding, and the
 * other public helpers are built on it. GetInstructionLength keeps only the length.
 * FindInstructionEndingAt finds an instruction by working backwards, decoding forward from every
 * earlier start. CalculateHookCover walks forward over whole instructions and uses EndsFlow to
 * stop at a flow-ending instruction. No state is shared, and each call creates its own decoder.
 */
using System;
using System.Collections.Generic;
using Iced.Intel;

namespace NorleRio
{
    /// <summary>One decoded instruction with the memory-operand parts the writer/patch tools need.</summary>
    public class InstructionInfo
    {
        /// <summary>
        /// Also used as the decoder's instruction pointer, so branch and RIP-relative targets come
        /// out as absolute addresses based on it.
        /// </summary>
        public ulong Address;
        public int Length;
        public string Text;
        /// <summary>x86 register number (0 = RAX/EAX … 15 = R15) or -1.</summary>
        public int BaseReg = -1;
        /// <summary>
        /// Uses the same numbering as BaseReg and is -1 when the operand has no index register.
        /// </summary>
        public int IndexReg = -1;
        /// <summary>
        /// This is the index multiplier from Iced. It stays 1 when there is no memory operand or
        /// the operand is RIP-relative.
        /// </summary>
        public int Scale = 1;
        /// <summary>Signed displacement; for RIP-relative operands the absolute target address.</summary>
        public long Displacement;
        public bool HasRipRelative;
        public bool HasRelativeBranch;

        public override string ToString()
        {
            return Text;
        }
    }

    /// <summary>Small Iced-based x86/x64 decoder helpers.</summary>
    public static class MiniDisasm
    {
        public static InstructionInfo Disassemble(byte[] bytes, int offset, ulong address, bool is64)
        {
            // Rejects a null buffer and any offset outside it. An offset equal to the length is
            // refused because no bytes are left to decode.
            if (bytes == null || offset < 0 || offset >= bytes.Length) return null;
            int bitness = is64 ? 64 : 32;
            // The reader covers only offset to the end of the buffer, so an instruction cut off by
            // the end decodes as invalid instead of reading further.
            var decoder = Decoder.Create(bitness, new ByteArrayCodeReader(bytes, offset, bytes.Length - offset), address, DecoderOptions.None);
            Instruction ins;
            decoder.Decode(out ins);
            if (ins.IsInvalid || ins.Length <= 0) return null;

            var info = new InstructionInfo { Address = address, Length = ins.Length };
            var output = new StringOutput();
            new IntelFormatter().Format(ins, output);
            info.Text = output.ToStringAndReset();

            // Each Memory operand overwrites the fields, so if there is more than one, the values
            // of the last one remain.
            for (int i = 0; i < ins.OpCount; i++)
            {
                OpKind k = ins.GetOpKind(i);
                if (k == OpKind.NearBranch16 || k == OpKind.NearBranch32 || k == OpKind.NearBranch64) info.HasRelativeBranch = true;
                if (k == OpKind.Memory)
                {
                    if (ins.IsIPRelativeMemoryOperand)
                    {
                        info.HasRipRelative = true;
                        info.Displacement = (long)ins.IPRelativeMemoryAddress;
                    }
                    else
                    {
                        info.BaseReg = RegNumber(ins.MemoryBase);
                        info.IndexReg = RegNumber(ins.MemoryIndex);
                        info.Scale = ins.MemoryIndexScale;
                        // The 32-bit displacement is cast to int before widening, so 0xFFFFFFF8
                        // becomes -8 instead of 4294967288.
                        info.Displacement = bitness == 64 ? (long)ins.MemoryDisplacement64 : (int)ins.MemoryDisplacement32;
                    }
                }
            }
            return info;
        }

        /// <summary>
        /// Address 0 is passed because only the length is needed. A result of 0 means the bytes did
        /// not decode.
        /// </summary>
        public static int GetInstructionLength(byte[] bytes, int offset, bool is64)
        {
            var inst = Disassemble(bytes, offset, 0, is64);
            return inst != null ? inst.Length : 0;
        }

        /// <summary>
        /// Finds the instruction that ends exactly at endOffset. Every start in the buffer is decoded
        /// forward; the last instruction of the streams that land on endOffset gets a vote, and the
        /// most voted one wins (x86 decoding re-synchronises quickly).
        /// </summary>
        public static InstructionInfo FindInstructionEndingAt(byte[] bytes, int endOffset, ulong endAddress, bool is64)
        {
            if (bytes == null || endOffset <= 0 || endOffset > bytes.Length) return null;
            var votes = new Dictionary<int, int>();
            // Every start from 0 is decoded up to endOffset, which means quadratic decoding work
            // over the buffer.
            for (int s = 0; s < endOffset; s++)
            {
                int off = s, last = -1;
                while (off < endOffset)
                {
                    int len = GetInstructionLength(bytes, off, is64);
                    if (len <= 0) break;
                    last = off;
                    off += len;
                }
                // A chain that overshoots endOffset, or that broke on undecodable bytes, does not
                // vote. For example, if chains from starts 0 and 2 both end with the instruction
                // at 7, then votes[7] = 2.
                if (off == endOffset && last >= 0)
                {
                    int v;
                    votes.TryGetValue(last, out v);
                    votes[last] = v + 1;
                }
            }
            // Any entry has at least one vote, which is more than 0, so the first entry always
            // replaces the -1 start.
            int best = -1, bestVotes = 0;
            foreach (var kv in votes)
            {
                // Ties go to the earlier start (the longer instruction).
                if (kv.Value > bestVotes || (kv.Value == bestVotes && kv.Key < best))
                {
                    best = kv.Key;
                    bestVotes = kv.Value;
                }
            }
            if (best < 0) return null;
            // The start address is derived back from endAddress. For example, endAddress 0x1010,
            // endOffset 16 and best 13 give 0x100D.
            return Disassemble(bytes, best, endAddress - (ulong)(endOffset - best), is64);
        }

        /// <summary>
        /// Collects whole instructions from offset until at least 5 bytes (a rel32 jmp) are covered.
        /// Fails on undecodable bytes or when a ret/jmp/int3 would be followed by more covered bytes.
        /// </summary>
        public static bool CalculateHookCover(byte[] bytes, int offset, ulong address, bool is64, out int coverLen, out List<InstructionInfo> instrs, out string reason)
        {
            // The out values are set before the loop, so on failure instrs still holds the
            // instructions decoded so far.
            coverLen = 0;
            instrs = new List<InstructionInfo>();
            reason = null;
            while (coverLen < 5)
            {
                var inst = Disassemble(bytes, offset + coverLen, address + (ulong)coverLen, is64);
                if (inst == null || offset + coverLen + inst.Length > bytes.Length)
                {
                    reason = "无法解码 0x" + (address + (ulong)coverLen).ToString("X") + " 处的指令";
                    return false;
                }
                instrs.Add(inst);
                coverLen += inst.Length;
                // EndsFlow is checked only while fewer than 5 bytes are covered. A 4-byte mov
                // followed by a 1-byte ret reaches 5 and passes, while a ret at the first byte
                // fails.
                if (coverLen < 5 && EndsFlow(bytes, offset + coverLen - inst.Length, is64))
                {
                    reason = "指令 " + inst.Text + " 之后不足 5 字节，无法安全覆盖";
                    return false;
                }
            }
            return true;
        }

        private static bool EndsFlow(byte[] bytes, int offset, bool is64)
        {
            // Decodes again at the instruction start with IP 0, because only the flow-control
            // class is needed.
            var decoder = Decoder.Create(is64 ? 64 : 32, new ByteArrayCodeReader(bytes, offset, bytes.Length - offset), 0, DecoderOptions.None);
            FlowControl fc = decoder.Decode().FlowControl;
            // Conditional branches and calls do not count as ending the flow.
            return fc == FlowControl.Return || fc == FlowControl.UnconditionalBranch || fc == FlowControl.IndirectBranch || fc == FlowControl.Interrupt;
        }

        private static int RegNumber(Register r)
        {
            // Maps any size of general-purpose register to its full register. For example, AL or
            // EAX gives 0, ECX gives 1 and R9D gives 9. Vector, segment and other registers give
            // -1.
            if (r == Register.None) return -1;
            Register full = r.GetFullRegister();
            if (full >= Register.RAX && full <= Register.R15) return full - Register.RAX;
            return -1;
        }
    }
}
