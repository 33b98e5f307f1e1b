// Stand-in for the Solvelin.CSL library: value kinds, transaction kinds, stored value words and time conversion.
using System;

namespace Solvelin.CSL
{
    /// <summary>The kind of a value in a buffer record; a record's kind byte is cast to it.</summary>
    public enum BrValKind
    {
        NULL = 0,
        LAST_UPD = 1,
        LAST,
        BID,
        ASK,
        VOLUME,
    }

    /// <summary>The transaction kind of a buffer record.</summary>
    public enum TbcTransKind : short
    {
    }

    public static class BrUtil
    {
        private static readonly int[] Pow10 = { 1, 10, 100, 1000, 10000, 100000, 1000000, 10000000, 100000000, 1000000000 };

        /// <summary>
        /// A stored value word: a signed mantissa in the upper 28 bits, the count of decimals in
        /// the low 4 bits; (125 &lt;&lt; 4) | 1 is 12.5.
        /// </summary>
        public static double svtod(int sv)
        {
            return (double)(sv >> 4) / Pow10[sv & 0xF];
        }

        /// <summary>The stored value word as an int, its decimals dropped.</summary>
        public static int svtoi(int sv)
        {
            return (sv >> 4) / Pow10[sv & 0xF];
        }
    }

    public class ConvertTime
    {
        /// <summary>When false, only the local zone's base offset is applied, never its daylight time.</summary>
        public bool UseTimezoneDaylight { get; set; }

        public int DeltaHours { get; set; }

        /// <summary>Unix seconds to local time, plus DeltaHours hours.</summary>
        public DateTime ToDateTime(int seconds)
        {
            DateTime utc = DateTime.UnixEpoch.AddSeconds(seconds);
            DateTime local = UseTimezoneDaylight
                ? TimeZoneInfo.ConvertTimeFromUtc(utc, TimeZoneInfo.Local)
                : DateTime.SpecifyKind(utc + TimeZoneInfo.Local.BaseUtcOffset, DateTimeKind.Local);
            return local.AddHours(DeltaHours);
        }
    }
}
