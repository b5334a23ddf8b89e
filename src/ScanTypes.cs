/*
 * Holds the shared data shapes of the memory-value scanner: which value type and exact mode to
 * search with, which relative change to keep, and the records a scan returns. A single candidate
 * address lives in ScanResultItem. Raw region snapshots and per-region candidate bitmaps, where
 * each bit stands for a 4-byte offset, carry the bulk data between refinement passes. The refine
 * and streaming results wrap these records with counts, timings and coverage.
 */
using System;
using System.Collections.Generic;

namespace NorleRio
{
    /// <summary>扫描数值类型（Unknown 仅用于自动识别的流式扫描）</summary>
    public enum ScanValueType
    {
        Int32,
        Float,
        Double,
        Unknown
    }

    /// <summary>精确值扫描模式</summary>
    public enum ScanMode
    {
        /// <summary>资源数值：int32 精确 + float/double 在 ±1 范围内（界面显示常为取整）</summary>
        SmartResource,
        Int32Exact,
        FloatExact,
        /// <summary>double 在 ±1 范围内</summary>
        DoubleRange
    }

    /// <summary>相对变化筛选</summary>
    public enum RelativeFilter
    {
        Increased,
        Decreased,
        Changed,
        Unchanged
    }

    /// <summary>单个候选地址</summary>
    public class ScanResultItem
    {
        public IntPtr Address;
        public ScanValueType ValueType;
        /// <summary>最近一次读取的值</summary>
        public double NumericValue;
        /// <summary>首次扫描时的值</summary>
        public double InitialNumericValue;

        /// <summary>
        /// Uppercase hex without padding. For example, address 107184 gives "0x1A2B0".
        /// </summary>
        public string AddressHex => "0x" + Address.ToInt64().ToString("X");
    }

    /// <summary>一段可写内存区域的原始快照</summary>
    public class MemoryRegionSnapshot
    {
        public IntPtr BaseAddress;
        public byte[] Data;
    }

    /// <summary>一段区域内仍匹配的候选：按 4 字节步长的位图 + 最近一次读取的区域数据</summary>
    public class RegionCandidateMatches
    {
        public IntPtr BaseAddress;
        public ScanValueType ValueType;
        /// <summary>第 i 位对应偏移 i*4</summary>
        public ulong[] Bitmap;
        public byte[] Data;
    }

    /// <summary>位图相对筛选的结果</summary>
    public class RegionRefineResult
    {
        public List<RegionCandidateMatches> RegionMatches = new List<RegionCandidateMatches>();
        /// <summary>
        /// Counts every match across all regions, while Samples holds only the first few as
        /// ScanResultItem records.
        /// </summary>
        public long TotalMatches;
        /// <summary>前若干条匹配（作为会话 Items 供读写/指针工具按索引使用）</summary>
        public List<ScanResultItem> Samples = new List<ScanResultItem>();
        public long ElapsedMs;
        public string NoticeMessage;
    }

    /// <summary>流式相对扫描的结果</summary>
    public class StreamingScanResult
    {
        public List<ScanResultItem> Candidates = new List<ScanResultItem>();
        /// <summary>已比较字节数 / 可写私有内存总量（候选达上限时提前停止，覆盖率低于 100）</summary>
        public long ScannedBytes;
        public long TotalWritablePrivateBytes;
        public double CoveragePercent;
    }
}
