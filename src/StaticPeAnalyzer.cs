/*
 * Reads Windows PE executables from disk into an in-memory image and answers six kinds of static
 * query about them, each returning a dictionary with an "ok" flag and either an "error" text or
 * its result fields. LoadImage parses the DOS, COFF, optional and section headers into a PeImage,
 * whose helpers map RVAs to file offsets, find sections and read short strings. Every query loads
 * through LoadImage, so repeat calls on an unchanged file reuse a shared, lock-guarded cache of up
 * to three images. Address arguments pass through TryParseHexOrDec and are turned from absolute
 * VAs into RVAs when they look like VAs. Disassembly and cross-reference checks use the Iced
 * decoder and Intel-syntax formatter, with the instruction pointer set to absolute VAs so branch
 * and IP-relative targets come out as VAs.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using Iced.Intel;
using Decoder = Iced.Intel.Decoder;
using NorleRio;

namespace NorleRio
{
    /// <summary>
    /// Static analyzer of PE file binaries on disk (.exe / .dll).
    /// Keeps a small lock-protected cache of loaded images.
    /// </summary>
    public static class StaticPeAnalyzer
    {
        /// <summary>
        /// Guards every read and write of _cache; it is held only for the lookup and the insert,
        /// never during file I/O or parsing, so two threads can load the same file at once and the
        /// later insert wins.
        /// </summary>
        private static readonly object _cacheLock = new object();
        /// <summary>
        /// Maps a full path, compared case-insensitively, to its parsed image; an entry counts only
        /// while its LastWriteUtc equals the file's current write time, and the map is emptied
        /// rather than trimmed once it holds three entries.
        /// </summary>
        private static readonly Dictionary<string, PeImage> _cache = new Dictionary<string, PeImage>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Parsed view of one PE file: the header fields the queries need plus the section table,
        /// over the raw bytes in Data, which keep the file layout rather than the layout the image
        /// has once mapped into memory.
        /// </summary>
        public class PeImage
        {
            public string FilePath;
            public DateTime LastWriteUtc;
            /// <summary>
            /// Whole file for a full load, or at most the first 65536 bytes for a headers-only
            /// load, so offsets from the section table may lie past its end; RvaToRaw checks for
            /// this.
            /// </summary>
            public byte[] Data;
            public bool Is64Bit;
            /// <summary>
            /// Preferred load address from the optional header; the queries add it to an RVA to get
            /// an absolute VA and subtract it to go back.
            /// </summary>
            public ulong ImageBase;
            /// <summary>
            /// Together with ImageBase gives the range [ImageBase, ImageBase + SizeOfImage) that
            /// the queries treat as addresses inside the image.
            /// </summary>
            public uint SizeOfImage;
            public uint EntryPointRva;
            /// <summary>
            /// Filled in header order by LoadImage; the lookups below scan it front to back and
            /// stop at the first match, so overlapping sections resolve to the earlier one.
            /// </summary>
            public List<PeSectionInfo> Sections = new List<PeSectionInfo>();

            /// <summary>
            /// Maps an RVA to an index into Data, or -1. Example: a section at VA 0x1000 with
            /// RawOffset 0x400, RawSize 0x200 and VirtualSize 0x800 maps RVA 0x1100 to 0x500, but
            /// RVA 0x1300 gives -1 because it lies in the tail that has no file bytes. RVAs before
            /// the first section, such as the headers, also give -1.
            /// </summary>
            public int RvaToRaw(ulong rva)
            {
                for (int i = 0; i < Sections.Count; i++)
                {
                    PeSectionInfo s = Sections[i];
                    // The extent uses the larger of virtual and raw size so that sections whose
                    // VirtualSize is zero or smaller than their raw data still match.
                    uint vs = Math.Max(s.VirtualSize, s.RawSize);
                    if (rva >= s.VirtualAddress && rva < (ulong)s.VirtualAddress + vs)
                    {
                        ulong delta = rva - s.VirtualAddress;
                        // Rejects both the part of a section that has no file bytes and offsets
                        // beyond Data, which is what happens on a headers-only image.
                        if (delta < s.RawSize && s.RawOffset + delta < (ulong)Data.LongLength)
                            return (int)(s.RawOffset + delta);
                        return -1;
                    }
                }
                return -1;
            }

            /// <summary>
            /// Inverse of RvaToRaw for offsets inside a section's raw data; returns 0 for negative
            /// offsets and for offsets in no section, so callers cannot tell that case from RVA 0.
            /// </summary>
            public ulong RawToRva(int raw)
            {
                if (raw < 0) return 0;
                for (int i = 0; i < Sections.Count; i++)
                {
                    PeSectionInfo s = Sections[i];
                    // Unlike the RVA lookups, only the raw range counts here, since a file offset
                    // can only lie in bytes actually stored.
                    if ((uint)raw >= s.RawOffset && (uint)raw < s.RawOffset + s.RawSize)
                    {
                        return s.VirtualAddress + ((ulong)raw - s.RawOffset);
                    }
                }
                return 0;
            }

            /// <summary>
            /// Same containment rule as RvaToRaw, but returns the section even when the RVA has no
            /// backing file bytes; null if no section covers it.
            /// </summary>
            public PeSectionInfo FindSectionByRva(ulong rva)
            {
                for (int i = 0; i < Sections.Count; i++)
                {
                    PeSectionInfo s = Sections[i];
                    uint vs = Math.Max(s.VirtualSize, s.RawSize);
                    if (rva >= s.VirtualAddress && rva < (ulong)s.VirtualAddress + vs)
                    {
                        return s;
                    }
                }
                return null;
            }

            /// <summary>
            /// Returns a short string at an RVA or null, trying single-byte ASCII first and then
            /// UTF-16 LE; both need at least 4 printable characters (32 to 126) and a terminator
            /// within maxLen characters, so a string longer than maxLen yields null. Example: bytes
            /// 48 00 69 00 fail ASCII after one character because the second byte is 0, then
            /// succeed as UTF-16 if the string continues.
            /// </summary>
            public string TryReadPrintableStringAtRva(ulong rva, int maxLen = 80)
            {
                int raw = RvaToRaw(rva);
                // Needs a mapped RVA and a few bytes left in Data before either scan starts.
                if (raw < 0 || raw >= Data.Length - 2) return null;

                // 1. 尝试 ASCII 字符串 (保守模式：长度不得小于 4，以字节 \0 结尾)
                int ascii = 0;
                for (; ascii < maxLen && raw + ascii < Data.Length; ascii++)
                {
                    byte b = Data[raw + ascii];
                    if (b == 0) break;
                    // Any non-printable byte before the terminator sets the count to 0, which
                    // makes the length check below fail.
                    if (b < 32 || b > 126) { ascii = 0; break; }
                }
                // Example: "abc\0" stops with ascii at 3 and is rejected, while "abcd\0" returns
                // "abcd".
                if (ascii >= 4 && raw + ascii < Data.Length && Data[raw + ascii] == 0)
                {
                    return Encoding.ASCII.GetString(Data, raw, ascii);
                }

                // 2. 尝试 UTF-16/Unicode 字符串 (保守模式：长度不得小于 4，以短字 \0\0 结尾)
                int u16 = 0;
                StringBuilder sb = new StringBuilder();
                for (; u16 < maxLen && raw + u16 * 2 + 1 < Data.Length; u16++)
                {
                    byte lo = Data[raw + u16 * 2];
                    byte hi = Data[raw + u16 * 2 + 1];
                    if (lo == 0 && hi == 0) break;
                    // Only characters whose high byte is 0 and low byte printable are accepted, so
                    // this reads just the ASCII subset of UTF-16.
                    if (hi != 0 || lo < 32 || lo > 126) { u16 = 0; break; }
                    sb.Append((char)lo);
                }
                if (u16 >= 4 && raw + u16 * 2 + 1 < Data.Length && Data[raw + u16 * 2] == 0 && Data[raw + u16 * 2 + 1] == 0)
                {
                    return sb.ToString();
                }

                return null;
            }
        }

        /// <summary>
        /// One entry of the section table; VirtualAddress and RawOffset locate the same bytes in
        /// memory and in the file.
        /// </summary>
        public class PeSectionInfo
        {
            public string Name;
            public uint VirtualAddress; // RVA
            public uint VirtualSize;
            public uint RawOffset;      // FOA
            public uint RawSize;
            public uint Characteristics;

            /// <summary>
            /// SearchStrings and FindVtable skip sections with this flag, while FindXrefs scans
            /// only them.
            /// </summary>
            public bool IsExecutable { get { return (Characteristics & 0x20000000) != 0; } }
            public bool IsWritable { get { return (Characteristics & 0x80000000) != 0; } }
        }

        /// <summary>
        /// 装载/提取具有强线程锁保护的 PeImage 缓存数据模型。
        /// headersOnly reads just the first 64 KiB (any file size, Data is partial, not cached).
        /// </summary>
        public static PeImage LoadImage(string filePath, out string error, bool headersOnly = false)
        {
            // On every failure returns null with a message in error; on success error stays null.
            // The cache is consulted before headersOnly is looked at, so a headers-only request
            // can return a fully loaded cached image.
            error = null;
            if (string.IsNullOrWhiteSpace(filePath) || !File.Exists(filePath))
            {
                error = "找不到目标二进制文件: " + (filePath ?? "(空)");
                return null;
            }

            string fullPath = Path.GetFullPath(filePath);
            // The write time is checked against the cached entry, so rewriting the file makes the
            // next call parse it again.
            DateTime lw = File.GetLastWriteTimeUtc(fullPath);

            lock (_cacheLock)
            {
                PeImage cached;
                if (_cache.TryGetValue(fullPath, out cached) && cached.LastWriteUtc == lw)
                {
                    return cached;
                }
            }

            FileInfo fi = new FileInfo(fullPath);
            // The 256 MiB cap applies only to full loads; a headers-only read never takes more
            // than 65536 bytes.
            if (!headersOnly && fi.Length > 256L * 1024L * 1024L)
            {
                error = "目标文件超过 256MB 上限，暂不支持离线静态加载";
                return null;
            }

            byte[] data;
            if (headersOnly) using (var br = new BinaryReader(File.OpenRead(fullPath))) data = br.ReadBytes(65536);
            else data = File.ReadAllBytes(fullPath);
            // Files under 256 bytes or without the DOS "MZ" signature are rejected before any
            // other header field is read.
            if (data.Length < 256 || data[0] != 0x4D || data[1] != 0x5A)
            {
                error = "目标文件不是有效的 Windows PE 可执行文件";
                return null;
            }

            // Offset 60 of the DOS header holds the file offset of the PE signature; the check
            // below requires the bytes "PE\0\0" there and at least 0xF8 bytes from it, which
            // covers every fixed-offset header read that follows.
            int peOffset = BitConverter.ToInt32(data, 60);
            if (peOffset <= 0 || peOffset + 0xF8 > data.Length || data[peOffset] != 0x50 || data[peOffset + 1] != 0x45 || data[peOffset + 2] != 0 || data[peOffset + 3] != 0)
            {
                error = "无效的 PE 文件头";
                return null;
            }

            // NumberOfSections and SizeOfOptionalHeader come from the COFF header after the
            // signature, and the optional header begins 24 bytes after the signature.
            ushort numSections = BitConverter.ToUInt16(data, peOffset + 6);
            ushort optHeaderSize = BitConverter.ToUInt16(data, peOffset + 20);
            int optStart = peOffset + 24;

            ushort magic = BitConverter.ToUInt16(data, optStart);
            // Magic 0x20B marks a PE32+ (64-bit) optional header and 0x10B a PE32 one; anything
            // else is rejected.
            bool is64 = magic == 0x020B;
            if (!is64 && magic != 0x010B)
            {
                error = "未知的 PE OptionalHeader Magic: 0x" + magic.ToString("X");
                return null;
            }

            PeImage img = new PeImage();
            img.FilePath = fullPath;
            img.LastWriteUtc = lw;
            img.Data = data;
            img.Is64Bit = is64;
            img.EntryPointRva = BitConverter.ToUInt32(data, optStart + 16);
            // ImageBase is 8 bytes at offset 24 in PE32+, but 4 bytes at offset 28 in PE32, where
            // offset 24 holds BaseOfData.
            if (is64)
            {
                img.ImageBase = BitConverter.ToUInt64(data, optStart + 24);
            }
            else
            {
                img.ImageBase = BitConverter.ToUInt32(data, optStart + 28);
            }
            img.SizeOfImage = BitConverter.ToUInt32(data, optStart + 56);

            // The section table starts right after the optional header at its declared size rather
            // than a fixed one; each entry is 40 bytes.
            int secStart = optStart + optHeaderSize;
            // Stops early when the table runs past the loaded bytes, so a truncated file yields
            // fewer sections instead of an exception.
            for (int i = 0; i < numSections && secStart + 40 <= data.Length; i++, secStart += 40)
            {
                // Names are 8 bytes padded with nulls; a name that fills all 8 bytes has no
                // padding to trim.
                string sName = Encoding.ASCII.GetString(data, secStart, 8).TrimEnd('\0');
                img.Sections.Add(new PeSectionInfo
                {
                    Name = sName,
                    VirtualSize = BitConverter.ToUInt32(data, secStart + 8),
                    VirtualAddress = BitConverter.ToUInt32(data, secStart + 12),
                    RawSize = BitConverter.ToUInt32(data, secStart + 16),
                    RawOffset = BitConverter.ToUInt32(data, secStart + 20),
                    Characteristics = BitConverter.ToUInt32(data, secStart + 36)
                });
            }
            // Headers-only images return here so a partial Data array never enters the cache.
            if (headersOnly) return img;

            lock (_cacheLock)
            {
                // With three images cached, the whole cache is emptied before the new one is
                // added, so it never holds more than three.
                if (_cache.Count >= 3)
                {
                    _cache.Clear();
                }
                _cache[fullPath] = img;
            }

            return img;
        }

        /// <summary>
        /// 解析包含 0x16 / 10进制的地址转换字符串
        /// </summary>
        public static bool TryParseHexOrDec(string raw, out ulong val)
        {
            // Accepts "0x"-prefixed hex, "h"-suffixed hex or plain decimal after trimming.
            // Examples: "0x1A2B", "1A2Bh" and "6699" all give 6699, while "1A2B" fails because it
            // is parsed as decimal. Returns false on null, blank, overflow or bad digits.
            val = 0;
            if (string.IsNullOrWhiteSpace(raw)) return false;
            string t = raw.Trim();
            if (t.StartsWith("0x", StringComparison.OrdinalIgnoreCase))
            {
                return ulong.TryParse(t.Substring(2), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out val);
            }
            else if (t.EndsWith("h", StringComparison.OrdinalIgnoreCase))
            {
                return ulong.TryParse(t.Substring(0, t.Length - 1), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out val);
            }
            return ulong.TryParse(t, NumberStyles.Integer, CultureInfo.InvariantCulture, out val);
        }

        // ==========================================
        // 下面为 6 个 JSON 封装导出出口包
        // ==========================================

        /// <summary>
        /// 工具 1: pe_info
        /// </summary>
        public static Dictionary<string, object> GetInfo(string filePath)
        {
            // A failed load is passed back as an error dictionary; otherwise the result holds
            // header fields and one entry per section with its addresses, sizes and exec/write
            // flags, with hex values as "0x" strings.
            string err;
            PeImage img = LoadImage(filePath, out err);
            if (img == null) return new Dictionary<string, object> { { "ok", false }, { "error", err } };

            List<Dictionary<string, object>> sList = new List<Dictionary<string, object>>();
            foreach (PeSectionInfo s in img.Sections)
            {
                sList.Add(new Dictionary<string, object>
                {
                    { "name", s.Name },
                    { "va", "0x" + s.VirtualAddress.ToString("X") },
                    { "vsize", "0x" + s.VirtualSize.ToString("X") },
                    { "rawSize", "0x" + s.RawSize.ToString("X") },
                    { "exec", s.IsExecutable },
                    { "write", s.IsWritable }
                });
            }

            return new Dictionary<string, object>
            {
                { "ok", true },
                { "file", Path.GetFileName(img.FilePath) },
                { "filePath", img.FilePath },
                { "fileSizeMb", Math.Round(img.Data.Length / 1048576.0, 2) },
                { "arch", img.Is64Bit ? "x64" : "x86" },
                { "imageBase", "0x" + img.ImageBase.ToString("X") },
                { "sizeOfImage", "0x" + img.SizeOfImage.ToString("X") },
                { "entryPointRva", "0x" + img.EntryPointRva.ToString("X") },
                { "sections", sList }
            };
        }

        /// <summary>
        /// 工具 2: search_strings 静态搜索解包
        /// </summary>
        public static Dictionary<string, object> SearchStrings(string filePath, string query, int maxResults = 20)
        {
            // The query is checked before the file is loaded, so a short query never touches the
            // disk or cache.
            if (string.IsNullOrWhiteSpace(query) || query.Trim().Length < 2)
                return new Dictionary<string, object> { { "ok", false }, { "error", "搜索关键字至少需要 2 个字符" } };

            string err;
            PeImage img = LoadImage(filePath, out err);
            if (img == null) return new Dictionary<string, object> { { "ok", false }, { "error", err } };

            // The result limit is clamped to 1..40 and shared by both scans and all sections, so
            // an early section or the ASCII pass can use it up.
            if (maxResults < 1) maxResults = 1;
            if (maxResults > 40) maxResults = 40;

            // The query is lowercased once and data bytes are lowercased for A..Z only, making the
            // match case-insensitive for ASCII letters; non-ASCII query characters become '?'
            // bytes from the ASCII encoder.
            string lowerQuery = query.Trim().ToLowerInvariant();
            byte[] qAsc = Encoding.ASCII.GetBytes(lowerQuery);
            int qLen = qAsc.Length;

            List<Dictionary<string, object>> hits = new List<Dictionary<string, object>>();
            // Start RVAs of strings already reported, across both encodings and all sections, so a
            // string matched at several places is listed once.
            HashSet<ulong> reported = new HashSet<ulong>();

            foreach (PeSectionInfo s in img.Sections)
            {
                // Only sections with file bytes starting inside Data and without the execute flag
                // are searched.
                if (s.RawSize == 0 || s.RawOffset >= (ulong)img.Data.LongLength || s.IsExecutable) continue; // 只扫描非可执行区段

                int sPtr = (int)s.RawOffset;
                // The scan end is clipped to Data, so a section whose raw range runs past the file
                // is searched only up to its last byte.
                int sEnd = (int)Math.Min((ulong)img.Data.LongLength, s.RawOffset + s.RawSize);

                // 1. Scan ASCII
                for (int i = sPtr; i <= sEnd - qLen && hits.Count < maxResults; i++)
                {
                    bool match = true;
                    for (int j = 0; j < qLen; j++)
                    {
                        byte c = img.Data[i + j];
                        if (c >= 0x41 && c <= 0x5A) c = (byte)(c + 32);
                        if (c != qAsc[j]) { match = false; break; }
                    }
                    if (match)
                    {
                        int strStart = i;
                        // From a match the start moves back over printable bytes, at most 80 bytes
                        // before the match and never before the section start, then the end moves
                        // forward until the string is 120 bytes long or a non-printable byte is
                        // hit.
                        while (strStart > sPtr && i - strStart < 80 && img.Data[strStart - 1] >= 32 && img.Data[strStart - 1] <= 126)
                        {
                            strStart--;
                        }

                        int strEnd = i + qLen;
                        while (strEnd < sEnd && strEnd - strStart < 120 && img.Data[strEnd] >= 32 && img.Data[strEnd] <= 126)
                        {
                            strEnd++;
                        }

                        // A hit counts only if the string ends in a null byte inside the section,
                        // so text cut off by the length limit or the section end is not reported.
                        // Example: in "Hello World\0" the query "world" matches at 'W', extends
                        // back to 'H' and reports "Hello World" at the RVA of 'H'.
                        if (strEnd < sEnd && img.Data[strEnd] == 0)
                        {
                            // The RVA is the offset within the section plus its VirtualAddress,
                            // which RvaToRaw maps back to the same byte.
                            ulong rva = s.VirtualAddress + (ulong)(strStart - sPtr);
                            if (reported.Add(rva))
                            {
                                string r = Encoding.ASCII.GetString(img.Data, strStart, strEnd - strStart);
                                hits.Add(new Dictionary<string, object>
                                {
                                    { "rva", "0x" + rva.ToString("X") },
                                    { "va", "0x" + (img.ImageBase + rva).ToString("X") },
                                    { "encoding", "ascii" },
                                    { "section", s.Name },
                                    { "text", r }
                                });
                            }
                        }
                        // Jumps past the examined string whether or not it was reported, so later
                        // matches inside the same text are not scanned again; the loop's increment
                        // then moves one byte further.
                        i = strEnd;
                    }
                }

                // 2. Scan Unicode UTF-16 LE
                int qUniLen = qLen * 2;
                // Steps by 2 from the section's raw start, so only strings at even offsets within
                // the section are found.
                for (int i = sPtr; i <= sEnd - qUniLen && hits.Count < maxResults; i += 2)
                {
                    bool match = true;
                    for (int j = 0; j < qLen; j++)
                    {
                        byte c = img.Data[i + j * 2];
                        byte zero = img.Data[i + j * 2 + 1];
                        if (zero != 0) { match = false; break; }

                        if (c >= 0x41 && c <= 0x5A) c = (byte)(c + 32);
                        if (c != qAsc[j]) { match = false; break; }
                    }
                    if (match)
                    {
                        int strStart = i;
                        // Same extension as the ASCII pass, by character pairs: up to 120 bytes
                        // back and 200 bytes in total, then a two-byte null terminator inside the
                        // section is required.
                        while (strStart >= sPtr + 2 && i - strStart < 120 && img.Data[strStart - 1] == 0 && img.Data[strStart - 2] >= 32 && img.Data[strStart - 2] <= 126)
                        {
                            strStart -= 2;
                        }

                        int strEnd = i + qUniLen;
                        while (strEnd + 1 < sEnd && strEnd - strStart < 200 && img.Data[strEnd + 1] == 0 && img.Data[strEnd] >= 32 && img.Data[strEnd] <= 126)
                        {
                            strEnd += 2;
                        }

                        if (strEnd + 1 < sEnd && img.Data[strEnd] == 0 && img.Data[strEnd + 1] == 0)
                        {
                            ulong rva = s.VirtualAddress + (ulong)(strStart - sPtr);
                            if (reported.Add(rva))
                            {
                                // Encoding.Unicode decodes little-endian UTF-16, the same layout
                                // the scan matched.
                                string r = Encoding.Unicode.GetString(img.Data, strStart, strEnd - strStart);
                                hits.Add(new Dictionary<string, object>
                                {
                                    { "rva", "0x" + rva.ToString("X") },
                                    { "va", "0x" + (img.ImageBase + rva).ToString("X") },
                                    { "encoding", "utf16" },
                                    { "section", s.Name },
                                    { "text", r }
                                });
                            }
                        }
                        // Skips past the string as in the ASCII pass; strEnd stays an even
                        // distance from i, so the pass keeps its alignment.
                        i = strEnd;
                    }
                }
            }

            return new Dictionary<string, object>
            {
                { "ok", true },
                { "file", Path.GetFileName(img.FilePath) },
                { "query", query },
                { "count", hits.Count },
                { "hits", hits }
            };
        }

        /// <summary>
        /// 工具 3: find_xrefs 基于 Iced 对 X86/X64 的全区段跳转/调用目标引用扫描
        /// </summary>
        public static Dictionary<string, object> FindXrefs(string filePath, string targetRvaStr, int maxResults = 20)
        {
            // The target is parsed first, so a bad address string is reported without loading the
            // file.
            ulong targetRva;
            if (!TryParseHexOrDec(targetRvaStr, out targetRva))
                return new Dictionary<string, object> { { "ok", false }, { "error", "无效的 targetRva: " + targetRvaStr } };

            string err;
            PeImage img = LoadImage(filePath, out err);
            if (img == null) return new Dictionary<string, object> { { "ok", false }, { "error", err } };

            // 兼容绝对 VA 并转化为 RVA
            if ((img.Is64Bit && targetRva >= img.ImageBase && targetRva < img.ImageBase + img.SizeOfImage) ||
                (!img.Is64Bit && targetRva >= img.ImageBase && targetRva < img.ImageBase + img.SizeOfImage && targetRva >= img.SizeOfImage))
            {
                // A value inside [ImageBase, ImageBase + SizeOfImage) is taken as an absolute VA
                // and made relative; for 32-bit images it must also be at least SizeOfImage, so a
                // value that fits both readings stays an RVA. Example: ImageBase 0x400000 and
                // SizeOfImage 0x5000 turn 0x401000 into 0x1000 and leave 0x1000 as is.
                targetRva -= img.ImageBase;
            }

            // Clamped to 1..30 matches across all executable sections.
            if (maxResults < 1) maxResults = 1;
            if (maxResults > 30) maxResults = 30;

            // Decoded instructions get absolute VAs as their IP, so their branch and IP-relative
            // targets are compared against this VA rather than the RVA.
            ulong absoluteTargetVa = img.ImageBase + targetRva;

            List<Dictionary<string, object>> xrefs = new List<Dictionary<string, object>>();
            // Start RVAs of instructions already listed, so one instruction reached through more
            // than one candidate byte is reported once.
            HashSet<ulong> reported = new HashSet<ulong>();

            // One formatter and output buffer are reused for every reported instruction; sout is
            // reset before each use.
            IntelFormatter formatter = new IntelFormatter();
            StringOutput sout = new StringOutput();

            int bitness = img.Is64Bit ? 64 : 32;
            foreach (PeSectionInfo s in img.Sections)
            {
                // Only executable sections with file bytes inside Data are scanned.
                if (!s.IsExecutable || s.RawSize == 0 || s.RawOffset >= (ulong)img.Data.LongLength) continue;

                int ptr = (int)s.RawOffset;
                int end = (int)Math.Min((ulong)img.Data.LongLength, s.RawOffset + s.RawSize);

                if (img.Is64Bit)
                {
                    // Each byte is tried as an E8/E9 opcode or as a ModRM byte, and either way the
                    // next four bytes are read as a signed 32-bit displacement from the address
                    // just after them; the loop bound keeps that read inside the section.
                    for (int i = ptr + 1; i < end - 5 && xrefs.Count < maxResults; i++)
                    {
                        byte b0 = img.Data[i]; // E8/E9 rel32
                        bool isRipRel32 = (b0 == 0xE8 || b0 == 0xE9);
                        bool is0F8x = (b0 & 0xC7) == 0x05; // ModRM: mod=00, rm=101 (RIP 相对 disp32)
                        if (!isRipRel32 && !is0F8x) continue;

                        int rel = BitConverter.ToInt32(img.Data, i + 1);
                        // Example: an E8 at section offset 0x10 in a section at VA 0x1000 with
                        // displacement 0x20 points to 0x1000 + 0x15 + 0x20 = 0x1035. The
                        // displacement is sign-extended through long, and the sum is compared with
                        // targetRva since it is built from the section's RVA.
                        ulong targetVa = s.VirtualAddress + (ulong)(i + 5 - ptr) + (ulong)(long)rel;

                        if (targetVa == targetRva)
                        {
                            // A byte-level hit is only a candidate, so instruction starts are
                            // tried from up to 4 bytes before it (room for prefixes and opcode
                            // bytes in the ModRM case) down to the byte itself; E8/E9 hits are
                            // tried only at their own offset.
                            for (int origDelta = isRipRel32 ? 0 : 4; origDelta >= 0; origDelta--)
                            {
                                int origPtr = i - origDelta;
                                if (origPtr < ptr) continue;

                                // At most 15 bytes, the longest x86 instruction, are copied and
                                // decoded with the IP that start would have in the loaded image.
                                int maxLen = Math.Min(15, end - origPtr);
                                byte[] buf = new byte[maxLen];
                                Buffer.BlockCopy(img.Data, origPtr, buf, 0, maxLen);

                                Instruction ins = Decoder.Create(bitness, new ByteArrayCodeReader(buf), img.ImageBase + s.VirtualAddress + (ulong)(origPtr - ptr), DecoderOptions.None).Decode();
                                if (ins.IsInvalid || ins.Length == 0) continue;

                                // A start is kept only if the decoded instruction ends exactly
                                // where the displacement ends, which rules out starts that decode
                                // to something unrelated and ModRM forms followed by an immediate.
                                if (origPtr + ins.Length == i + 5)
                                {
                                    bool matched = false;
                                    // The decoder then confirms that the IP-relative memory
                                    // operand or the near branch target equals the absolute target
                                    // VA.
                                    if (ins.IsIPRelativeMemoryOperand && ins.IPRelativeMemoryAddress == absoluteTargetVa) matched = true;
                                    else if (ins.NearBranchTarget == absoluteTargetVa) matched = true;

                                    if (matched)
                                    {
                                        ulong xRva = s.VirtualAddress + (ulong)(origPtr - ptr);
                                        if (reported.Add(xRva))
                                        {
                                            sout.Reset();
                                            formatter.Format(ins, sout);
                                            xrefs.Add(new Dictionary<string, object>
                                            {
                                                { "rva", "0x" + xRva.ToString("X") },
                                                { "disasm", sout.ToString() }
                                            });
                                            // After the first reported start for this byte no
                                            // shorter delta is tried; a duplicate RVA instead lets
                                            // the loop go on to the next delta.
                                            break;
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
                else
                {
                    // X86 绝对指针与相对调用扫描
                    uint abs32 = (uint)absoluteTargetVa;
                    // The target VA, cut to 32 bits, is split into little-endian bytes, the order
                    // in which an absolute address is stored in an x86 instruction.
                    byte b0 = (byte)(abs32 & 0xFF), b1 = (byte)((abs32 >> 8) & 0xFF), b2 = (byte)((abs32 >> 16) & 0xFF), b3 = (byte)((abs32 >> 24) & 0xFF);

                    // Each offset is tested first for the four address bytes and, only if they
                    // differ, for an E8/E9 relative branch to the target.
                    for (int i = ptr; i < end - 5 && xrefs.Count < maxResults; i++)
                    {
                        bool isAbsMatch = (img.Data[i] == b0 && img.Data[i + 1] == b1 && img.Data[i + 2] == b2 && img.Data[i + 3] == b3);
                        bool isRelCall = false;
                        if (!isAbsMatch)
                        {
                            if ((img.Data[i] == 0xE8 || img.Data[i] == 0xE9))
                            {
                                int rel = BitConverter.ToInt32(img.Data, i + 1);
                                // Casting the negative int to ulong sign-extends it, so backward
                                // branches wrap to lower RVAs in the unsigned sum.
                                ulong dest = s.VirtualAddress + (ulong)(i + 5 - ptr) + (ulong)rel;
                                if (dest == targetRva) isRelCall = true;
                            }
                        }
                        if (isAbsMatch || isRelCall)
                        {
                            // Absolute-address hits try starts from 4 bytes before the address
                            // bytes down to their first byte; relative branches try only their own
                            // offset.
                            for (int origDelta = isRelCall ? 0 : 4; origDelta >= 0; origDelta--)
                            {
                                int origPtr = i - origDelta;
                                if (origPtr < ptr) continue;

                                int maxLen = Math.Min(15, end - origPtr);
                                byte[] buf = new byte[maxLen];
                                Buffer.BlockCopy(img.Data, origPtr, buf, 0, maxLen);

                                Instruction ins = Decoder.Create(bitness, new ByteArrayCodeReader(buf), img.ImageBase + s.VirtualAddress + (ulong)(origPtr - ptr), DecoderOptions.None).Decode();
                                if (ins.IsInvalid || ins.Length == 0) continue;

                                // A relative branch must end right after its displacement, while
                                // an absolute hit only needs an instruction that covers all four
                                // address bytes, since an immediate may follow a displacement.
                                if (isRelCall && origPtr + ins.Length != i + 5) continue;
                                if (isAbsMatch && origPtr + ins.Length < i + 4) continue;

                                bool matched = false;
                                if (isRelCall && ins.NearBranchTarget == absoluteTargetVa) matched = true;
                                if (isAbsMatch)
                                {
                                    // The absolute match is confirmed when the memory displacement
                                    // or a 32-bit immediate operand equals the address; the check
                                    // uses the instruction's single Immediate32 value whenever an
                                    // operand of that kind is present.
                                    if (ins.MemoryDisplacement32 == abs32) matched = true;
                                    for (int j = 0; j < ins.OpCount; j++)
                                    {
                                        if (ins.GetOpKind(j) == OpKind.Immediate32 && ins.Immediate32 == abs32) matched = true;
                                    }
                                }

                                if (matched)
                                {
                                    ulong xRva = s.VirtualAddress + (ulong)(origPtr - ptr);
                                    if (reported.Add(xRva))
                                    {
                                        sout.Reset();
                                        formatter.Format(ins, sout);
                                        xrefs.Add(new Dictionary<string, object>
                                        {
                                            { "rva", "0x" + xRva.ToString("X") },
                                            { "disasm", sout.ToString() }
                                        });
                                        // Stops trying shorter deltas after the first reported
                                        // instruction, as in the 64-bit branch.
                                        break;
                                    }
                                }
                            }
                        }
                    }
                }
            }

            return new Dictionary<string, object>
            {
                { "ok", true },
                { "file", Path.GetFileName(img.FilePath) },
                { "targetRva", "0x" + targetRva.ToString("X") },
                { "count", xrefs.Count },
                { "xrefs", xrefs }
            };
        }

        /// <summary>
        /// 工具 4: disassemble (静态反汇编核心提取)
        /// </summary>
        public static Dictionary<string, object> Disassemble(string filePath, string rvaStr, int count = 35)
        {
            // The start address is parsed before loading, so a bad string fails without file
            // access.
            ulong rva;
            if (!TryParseHexOrDec(rvaStr, out rva))
                return new Dictionary<string, object> { { "ok", false }, { "error", "无效的 rva: " + rvaStr } };

            string err;
            PeImage img = LoadImage(filePath, out err);
            if (img == null) return new Dictionary<string, object> { { "ok", false }, { "error", err } };

            if ((img.Is64Bit && rva >= img.ImageBase && rva < img.ImageBase + img.SizeOfImage) ||
                (!img.Is64Bit && rva >= img.ImageBase && rva < img.ImageBase + img.SizeOfImage && rva >= img.SizeOfImage))
            {
                // Same VA-to-RVA rule as in FindXrefs.
                rva -= img.ImageBase;
            }

            int raw = img.RvaToRaw(rva);
            // The start must map to file bytes in a section; RVAs in the headers or in a section's
            // part with no file bytes are rejected.
            if (raw < 0) return new Dictionary<string, object> { { "ok", false }, { "error", "RVA 0x" + rva.ToString("X") + " 不在文件有效区段内" } };

            // Clamped to 1..80 instructions.
            if (count < 1) count = 1;
            if (count > 80) count = 80;

            // Copies 15 bytes per requested instruction, the most that many instructions can take,
            // limited only by the end of Data, so decoding can continue into the bytes after the
            // section's raw end.
            int maxLen = Math.Min(count * 15, img.Data.Length - raw);
            byte[] buf = new byte[maxLen];
            Buffer.BlockCopy(img.Data, raw, buf, 0, maxLen);

            int bitness = img.Is64Bit ? 64 : 32;
            ByteArrayCodeReader reader = new ByteArrayCodeReader(buf);
            // The decoder's IP is the absolute VA of the start, so branch targets and IP-relative
            // addresses come out as VAs, and the line addresses below are turned back into RVAs.
            Decoder dec = Decoder.Create(bitness, reader, img.ImageBase + rva, DecoderOptions.None);
            IntelFormatter formatter = new IntelFormatter();
            StringOutput sout = new StringOutput();

            List<string> lines = new List<string>();
            // Decoding stops after count instructions, when the buffer is used up, or at the first
            // invalid instruction, so lines may hold fewer than count entries.
            for (int i = 0; i < count && reader.CanReadByte; i++)
            {
                Instruction ins = dec.Decode();
                if (ins.IsInvalid) break;

                // The printed address is an RVA, shown with eight hex digits.
                ulong va = ins.IP - img.ImageBase;
                sout.Reset();
                formatter.Format(ins, sout);
                string disasm = sout.ToString();

                // 内部引用提取
                string refComment = "";
                ulong refVa = 0;

                // For 64-bit code only RIP-relative memory operands are followed; for 32-bit code
                // an in-image memory displacement is used, or else the first 32-bit immediate that
                // falls inside the image.
                if (img.Is64Bit && ins.IsIPRelativeMemoryOperand)
                {
                    refVa = ins.IPRelativeMemoryAddress;
                }
                else if (!img.Is64Bit)
                {
                    if (ins.MemoryDisplacement32 >= img.ImageBase && ins.MemoryDisplacement32 < img.ImageBase + img.SizeOfImage)
                    {
                        refVa = ins.MemoryDisplacement32;
                    }
                    else
                    {
                        for (int j = 0; j < ins.OpCount; j++)
                        {
                            if (ins.GetOpKind(j) == OpKind.Immediate32 && ins.Immediate32 >= img.ImageBase && ins.Immediate32 < img.ImageBase + img.SizeOfImage)
                            {
                                refVa = ins.Immediate32;
                                break;
                            }
                        }
                    }
                }

                // A referenced address inside the image gets a string preview when
                // TryReadPrintableStringAtRva finds one of up to 64 characters, otherwise the name
                // of its section or "mem" when no section covers it; a branch target is shown only
                // when there is no such data reference.
                if (refVa >= img.ImageBase && refVa < img.ImageBase + img.SizeOfImage)
                {
                    ulong refRva = refVa - img.ImageBase;
                    string str = img.TryReadPrintableStringAtRva(refRva, 64);
                    if (!string.IsNullOrEmpty(str))
                    {
                        refComment = "  ; str=\"" + str + "\" (RVA 0x" + refRva.ToString("X") + ")";
                    }
                    else
                    {
                        PeSectionInfo rs = img.FindSectionByRva(refRva);
                        refComment = "  ; [" + (rs != null ? rs.Name : "mem") + " RVA 0x" + refRva.ToString("X") + "]";
                    }
                }
                else if (ins.NearBranchTarget >= img.ImageBase && ins.NearBranchTarget < img.ImageBase + img.SizeOfImage)
                {
                    ulong branchRva = ins.NearBranchTarget - img.ImageBase;
                    refComment = "  ; -> RVA 0x" + branchRva.ToString("X");
                }

                // Example: an instruction at RVA 0x1000 that branches to RVA 0x2000 gives
                // "0x00001000: ", the formatted instruction and "  ; -> RVA 0x2000".
                lines.Add(string.Format("0x{0:X8}: {1}{2}", va, disasm, refComment));
            }

            return new Dictionary<string, object>
            {
                { "ok", true },
                { "file", Path.GetFileName(img.FilePath) },
                { "arch", img.Is64Bit ? "x64" : "x86" },
                { "startRva", "0x" + rva.ToString("X") },
                { "count", lines.Count },
                { "lines", lines }
            };
        }
        /// <summary>
        /// 工具 5: read_bytes (按 RVA 读取少数字节的 Hex 与常见类型解包)
        /// </summary>
        public static Dictionary<string, object> ReadBytes(string filePath, string rvaStr, int count = 16)
        {
            // The address is parsed before loading, as in the other queries.
            ulong rva;
            if (!TryParseHexOrDec(rvaStr, out rva))
                return new Dictionary<string, object> { { "ok", false }, { "error", "无效的 rva: " + rvaStr } };

            string err;
            PeImage img = LoadImage(filePath, out err);
            if (img == null) return new Dictionary<string, object> { { "ok", false }, { "error", err } };

            if ((img.Is64Bit && rva >= img.ImageBase && rva < img.ImageBase + img.SizeOfImage) ||
                (!img.Is64Bit && rva >= img.ImageBase && rva < img.ImageBase + img.SizeOfImage && rva >= img.SizeOfImage))
            {
                // Same VA-to-RVA rule as in FindXrefs.
                rva -= img.ImageBase;
            }

            // Reads 1 to 64 bytes.
            if (count < 1) count = 1;
            if (count > 64) count = 64;

            // The start must have file bytes; the read length is limited only by the end of Data,
            // so bytes after the section's raw end can be included.
            int raw = img.RvaToRaw(rva);
            if (raw < 0 || raw >= img.Data.Length) return new Dictionary<string, object> { { "ok", false }, { "error", "RVA 不在有效文件区段内: 0x" + rva.ToString("X") } };

            int read = Math.Min(count, img.Data.Length - raw);
            byte[] buf = new byte[read];
            Buffer.BlockCopy(img.Data, raw, buf, 0, read);

            // Bytes are listed as two-digit uppercase hex separated by single spaces.
            StringBuilder sb = new StringBuilder(read * 3);
            for (int i = 0; i < read; i++)
            {
                if (i > 0) sb.Append(' ');
                sb.Append(buf[i].ToString("X2"));
            }

            Dictionary<string, object> res = new Dictionary<string, object>
            {
                { "ok", true },
                { "file", Path.GetFileName(img.FilePath) },
                { "rva", "0x" + rva.ToString("X") },
                { "length", read },
                { "hex", sb.ToString() }
            };

            // The first 4 bytes are also read as numbers in BitConverter's host byte order.
            // Example on a little-endian host: 00 00 80 3F gives int32 1065353216, uint32
            // 0x3F800000 and float 1. NaN or infinite floats are left out; other values are
            // rounded to 6 decimals.
            if (read >= 4)
            {
                res["int32"] = BitConverter.ToInt32(buf, 0);
                res["uint32"] = "0x" + BitConverter.ToUInt32(buf, 0).ToString("X8");
                float fV = BitConverter.ToSingle(buf, 0);
                if (!float.IsNaN(fV) && !float.IsInfinity(fV)) res["float"] = Math.Round(fV, 6);
            }

            // uint64 and double follow the same rules over the first 8 bytes.
            if (read >= 8)
            {
                res["uint64"] = "0x" + BitConverter.ToUInt64(buf, 0).ToString("X16");
                double dV = BitConverter.ToDouble(buf, 0);
                if (!double.IsNaN(dV) && !double.IsInfinity(dV)) res["double"] = Math.Round(dV, 6);
            }

            return res;
        }

        /// <summary>
        /// 工具 6: find_vtable (虚函数表 VTable 数据区逆向搜索)
        /// </summary>
        public static Dictionary<string, object> FindVtable(string filePath, string targetRvaStr, int slotsBefore = 4, int slotsAfter = 28)
        {
            // The address is parsed before loading, as in the other queries.
            ulong targetRva;
            if (!TryParseHexOrDec(targetRvaStr, out targetRva))
                return new Dictionary<string, object> { { "ok", false }, { "error", "无效的 targetRva: " + targetRvaStr } };

            string err;
            PeImage img = LoadImage(filePath, out err);
            if (img == null) return new Dictionary<string, object> { { "ok", false }, { "error", err } };

            if ((img.Is64Bit && targetRva >= img.ImageBase && targetRva < img.ImageBase + img.SizeOfImage) ||
                (!img.Is64Bit && targetRva >= img.ImageBase && targetRva < img.ImageBase + img.SizeOfImage && targetRva >= img.SizeOfImage))
            {
                // Same VA-to-RVA rule as in FindXrefs.
                targetRva -= img.ImageBase;
            }

            // 限制槽位范围
            if (slotsBefore < 0) slotsBefore = 0;
            // Out-of-range slot counts are clamped, not rejected: 0 to 16 slots before the hit and
            // 1 to 64 after.
            if (slotsBefore > 16) slotsBefore = 16;
            if (slotsAfter < 1) slotsAfter = 1;
            if (slotsAfter > 64) slotsAfter = 64;

            // A table entry holds an absolute pointer, so the target becomes a VA again and is
            // encoded as 8 bytes for 64-bit images or its low 4 bytes for 32-bit ones, in the byte
            // order BitConverter uses.
            ulong absTargetVa = img.ImageBase + targetRva;
            int ptrSize = img.Is64Bit ? 8 : 4;
            byte[] pBytes = img.Is64Bit ? BitConverter.GetBytes(absTargetVa) : BitConverter.GetBytes((uint)absTargetVa);

            List<Dictionary<string, object>> hits = new List<Dictionary<string, object>>();

            foreach (PeSectionInfo s in img.Sections)
            {
                // Only non-executable sections large enough for one pointer and starting inside
                // Data are searched.
                if (s.IsExecutable || s.RawSize < (uint)ptrSize || s.RawOffset >= (ulong)img.Data.LongLength) continue;

                int sPtr = (int)s.RawOffset;
                int sEnd = (int)Math.Min((ulong)img.Data.LongLength, s.RawOffset + s.RawSize);

                // 4字节或8字节严格对齐搜索
                for (int i = sPtr; i <= sEnd - ptrSize && hits.Count < 4; i += ptrSize)
                {
                    bool match = true;
                    for (int b = 0; b < ptrSize; b++)
                    {
                        if (img.Data[i + b] != pBytes[b]) { match = false; break; }
                    }

                    if (match)
                    {
                        ulong hitRva = s.VirtualAddress + (ulong)(i - sPtr);
                        // The listed window runs from slotsBefore pointers before the hit to
                        // slotsAfter pointers after it, clipped to the section. Example: in a
                        // 64-bit image with the defaults 4 and 28, a hit at section offset 0x100
                        // covers offsets 0xE0 through 0x1E0.
                        int slotS = Math.Max(sPtr, i - slotsBefore * ptrSize);
                        int slotE = Math.Min(sEnd - ptrSize, i + slotsAfter * ptrSize);

                        List<string> slots = new List<string>();
                        for (int ptr = slotS; ptr <= slotE; ptr += ptrSize)
                        {
                            // Each slot is read as a pointer and kept only if it lies inside the
                            // image and in an executable section, so data pointers and
                            // out-of-image values leave gaps that slotCount reflects.
                            ulong vVa = img.Is64Bit ? BitConverter.ToUInt64(img.Data, ptr) : BitConverter.ToUInt32(img.Data, ptr);
                            if (vVa >= img.ImageBase && vVa < img.ImageBase + img.SizeOfImage)
                            {
                                ulong vRva = vVa - img.ImageBase;
                                PeSectionInfo vs = img.FindSectionByRva(vRva);
                                if (vs != null && vs.IsExecutable)
                                {
                                    // The offset is relative to the matched slot, e.g. "-0x8" for
                                    // the slot before it and "+0x0" for the match itself when the
                                    // target lies in an executable section.
                                    int dOff = ptr - i;
                                    string dStr = (dOff >= 0 ? "+0x" + dOff.ToString("X") : "-0x" + (-dOff).ToString("X"));
                                    slots.Add(string.Format("{0} -> RVA 0x{1:X}", dStr, vRva));
                                }
                            }
                        }

                        hits.Add(new Dictionary<string, object>
                        {
                            { "section", s.Name },
                            { "hitRva", "0x" + hitRva.ToString("X") },
                            { "slotCount", slots.Count },
                            { "slots", slots }
                        });
                    }
                }
            }

            // Reports the RVA form of the target together with at most 4 candidate tables.
            return new Dictionary<string, object>
            {
                { "ok", true },
                { "file", Path.GetFileName(img.FilePath) },
                { "arch", img.Is64Bit ? "x64" : "x86" },
                { "targetRva", "0x" + targetRva.ToString("X") },
                { "count", hits.Count },
                { "vtables", hits }
            };
        }
    }
}
