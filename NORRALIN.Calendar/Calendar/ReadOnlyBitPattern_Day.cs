/*
 * Freezes a one-day cell list copied out of a BitPattern_Day and answers questions on it: whether
 * a time is ON, how many ON or OFF ticks lie before a time, and the reverse mapping from such a
 * count back to a time. Two patterns combine by rebuilding a BitPattern_Day over the union of
 * their boundaries. Compare, Equals and GetHashCode work on the cell lists, so separately built
 * patterns with the same cells match.
 */
using System;
using System.Collections.Generic;

namespace NORRALIN.Calendar
{
    /// <summary>
    /// 変更できない日パターン. BitPattern_Whole の cell が共有する.
    /// </summary>
    public class ReadOnlyBitPattern_Day
    {
        /// <summary>
        /// Includes the end mark at UnitTicks_1Day as its last entry. The loops below stop before
        /// it and use it only as the end of the last real cell.
        /// </summary>
        private BitPattern_Day._Cell[] m_Cells;
        /// <summary>
        /// ON ticks over the whole day, computed once in the constructor after m_Cells is set.
        /// </summary>
        private long m_ONTotalTicks;

        /// <summary>
        /// A fresh BitPattern_Day holds one OFF cell at 0 plus the end mark, so this pattern has
        /// two cells and no ON ticks.
        /// </summary>
        public static readonly ReadOnlyBitPattern_Day AllOFF = new ReadOnlyBitPattern_Day();
        public static readonly ReadOnlyBitPattern_Day AllON = _CreateAllON();

        private static ReadOnlyBitPattern_Day _CreateAllON()
        {
            BitPattern_Day day = new BitPattern_Day();
            day.Set(0, BDateTimeMisc.UnitTicks_1Day, true);
            return new ReadOnlyBitPattern_Day(day);
        }

        public ReadOnlyBitPattern_Day()
            : this(new BitPattern_Day())
        {
        }
        /// <summary>
        /// copy: the same BitPattern_Day may be initialized again afterwards.
        /// </summary>
        public ReadOnlyBitPattern_Day(BitPattern_Day day)
        {
            m_Cells = day.m_Cells.ToArray();
            // Asking for the ON offset at the end of the day sums the length of every ON cell.
            m_ONTotalTicks = _TIME2OFFSET(BDateTimeMisc.UnitTicks_1Day, EnumCalEvent.EventOnStart);
        }
        public BitPattern_Day ToBitPattern_Day()
        {
            BitPattern_Day ret = new BitPattern_Day();
            // Replaces the new day's initial cells with a copy, so edits to the returned day do
            // not reach this pattern.
            ret.m_Cells = new List<BitPattern_Day._Cell>(m_Cells);
            return ret;
        }

        #region properties
        public long ONTotalTicks
        {
            get
            {
                return m_ONTotalTicks;
            }
        }
        public long OFFTotalTicks
        {
            get
            {
                return BDateTimeMisc.UnitTicks_1Day - m_ONTotalTicks;
            }
        }
        public BitPattern_Day._Cell dayCELLs(int index)
        {
            return m_Cells[index];
        }
        public BitPattern_Day._Cell dayCELLs(BitPattern_Day.EnumCellIndex index)
        {
            return m_Cells[(int)index];
        }
        public int dayCELLCount
        {
            get
            {
                return m_Cells.Length;
            }
        }
        #endregion

        public bool IsON(long atTime)
        {
            return m_Cells[(int)_GetFloorIndex(atTime)].Event == EnumCalEvent.EventOnStart;
        }
        public long TIME2ON_OFFSET(long atTime)
        {
            return _TIME2OFFSET(atTime, EnumCalEvent.EventOnStart);
        }
        public long TIME2OFF_OFFSET(long atTime)
        {
            return _TIME2OFFSET(atTime, EnumCalEvent.EventOnFinish);
        }
        public long ON_OFFSET2TIME(long on_offset, int e_or_l)
        {
            return _OFFSET2TIME(on_offset, e_or_l, EnumCalEvent.EventOnStart);
        }
        public long OFF_OFFSET2TIME(long off_offset, int e_or_l)
        {
            return _OFFSET2TIME(off_offset, e_or_l, EnumCalEvent.EventOnFinish);
        }
        /// <summary>
        /// [0, atTime) のうち eventOfKind の cell に入る tick 数.
        /// </summary>
        private long _TIME2OFFSET(long atTime, EnumCalEvent eventOfKind)
        {
            long ret = 0;
            // Example with cells OFF at 0, ON at 12:00, OFF at 13:00 and the end mark: at 12:30
            // the ON cell adds 30 minutes, the loop stops at the 13:00 cell, and the result is 30
            // minutes.
            for (int i = 0; i < m_Cells.Length - 1 && m_Cells[i].fromTime < atTime; ++i)
            {
                if (m_Cells[i].Event == eventOfKind)
                {
                    // Math.Min clips the cell that contains atTime, so only its part before atTime
                    // counts.
                    ret += Math.Min(atTime, m_Cells[i + 1].fromTime) - m_Cells[i].fromTime;
                }
            }
            return ret;
        }
        /// <summary>
        /// _TIME2OFFSET(t) == offset となる t. 複数あれば e_or_l 0 で最も早い t, 1 で最も遅い t.
        /// </summary>
        private long _OFFSET2TIME(long offset, int e_or_l, EnumCalEvent eventOfKind)
        {
            if (e_or_l == 0 && offset <= 0)
            {
                return 0;
            }
            long total = 0;
            for (int i = 0; i < m_Cells.Length - 1; ++i)
            {
                if (m_Cells[i].Event != eventOfKind)
                {
                    continue;
                }
                long length = m_Cells[i + 1].fromTime - m_Cells[i].fromTime;
                // The earliest search accepts an offset equal to the running total plus this
                // length, which is this cell's end; the latest search moves on to the next cell of
                // the kind. With OFF cells from 0 to 12:00 and from 13:00, OFF offset 12 hours
                // gives 12:00 early and 13:00 late.
                if (e_or_l == 0 ? offset <= total + length : offset < total + length)
                {
                    return m_Cells[i].fromTime + (offset - total);
                }
                total += length;
            }
            // An offset beyond the total of the kind yields the end of the day.
            return BDateTimeMisc.UnitTicks_1Day;
        }

        internal BitPattern_Day.EnumCellIndex _GetFloorIndex(long atTime)
        {
            int index = 0;
            // Scans linearly and stops before the end mark. Times at or after the last real cell,
            // including 24:00 and later, map to that cell, and times below 0 map to index 0.
            while (index + 1 < m_Cells.Length - 1 && m_Cells[index + 1].fromTime <= atTime)
            {
                ++index;
            }
            return (BitPattern_Day.EnumCellIndex)index;
        }
        /// <summary>
        /// index を EventOnFinish の cell まで戻す.
        /// </summary>
        internal void _AdjustIndex(ref int index)
        {
            while (index > 0 && m_Cells[index].Event != EnumCalEvent.EventOnFinish)
            {
                --index;
            }
        }

        #region ビット演算
        public static ReadOnlyBitPattern_Day Or(ReadOnlyBitPattern_Day a, ReadOnlyBitPattern_Day b)
        {
            return _BitOperation(a, b, delegate (bool bA, bool bB) { return bA || bB; });
        }
        public static ReadOnlyBitPattern_Day And(ReadOnlyBitPattern_Day a, ReadOnlyBitPattern_Day b)
        {
            return _BitOperation(a, b, delegate (bool bA, bool bB) { return bA && bB; });
        }
        public static ReadOnlyBitPattern_Day Xor(ReadOnlyBitPattern_Day a, ReadOnlyBitPattern_Day b)
        {
            return _BitOperation(a, b, delegate (bool bA, bool bB) { return bA != bB; });
        }
        private static ReadOnlyBitPattern_Day _BitOperation(ReadOnlyBitPattern_Day a, ReadOnlyBitPattern_Day b, Func<bool, bool, bool> operation)
        {
            // Every boundary of either input is collected, so both inputs stay constant between
            // neighbouring times and testing each start is enough. _Rebuild drops the 24:00 end
            // marks and merges equal neighbours.
            List<long> times = new List<long>();
            foreach (BitPattern_Day._Cell cell in a.m_Cells)
            {
                times.Add(cell.fromTime);
            }
            foreach (BitPattern_Day._Cell cell in b.m_Cells)
            {
                times.Add(cell.fromTime);
            }
            BitPattern_Day day = new BitPattern_Day();
            day._Rebuild(times, delegate (long t) { return operation(a.IsON(t), b.IsON(t)); });
            return new ReadOnlyBitPattern_Day(day);
        }
        #endregion

        #region comparer, hash
        public static int Compare(ReadOnlyBitPattern_Day a, ReadOnlyBitPattern_Day b)
        {
            if (object.ReferenceEquals(a, b))
            {
                return 0;
            }
            if (object.ReferenceEquals(a, null) || object.ReferenceEquals(b, null))
            {
                return object.ReferenceEquals(a, null) ? -1 : 1;
            }
            if (a.m_Cells.Length != b.m_Cells.Length)
            {
                // Cell count is compared first, then each boundary time, then the event values.
                return a.m_Cells.Length - b.m_Cells.Length;
            }
            for (int i = 0; i < a.m_Cells.Length; ++i)
            {
                if (a.m_Cells[i].fromTime != b.m_Cells[i].fromTime)
                {
                    return a.m_Cells[i].fromTime > b.m_Cells[i].fromTime ? 1 : -1;
                }
                if (a.m_Cells[i].Event != b.m_Cells[i].Event)
                {
                    return (int)a.m_Cells[i].Event - (int)b.m_Cells[i].Event;
                }
            }
            return 0;
        }
        public override bool Equals(object obj)
        {
            return Compare(this, obj as ReadOnlyBitPattern_Day) == 0;
        }
        public override int GetHashCode()
        {
            // Only the ON total and the boundary times are mixed in. Patterns that Compare equal
            // have identical cells and so get the same hash.
            long hash = m_ONTotalTicks;
            foreach (BitPattern_Day._Cell cell in m_Cells)
            {
                hash = hash * 31 + cell.fromTime;
            }
            return hash.GetHashCode();
        }
        #endregion
    }
}
