/*
 * Wraps a BitPattern_Whole behind a read-only surface: the constructor copies the given pattern,
 * ToBitPattern_Whole hands out another copy, and every query forwards to the private copy.
 * Changing the pattern passed in, or one obtained from ToBitPattern_Whole, leaves this object's
 * answers unchanged.
 */
using System;

namespace NORRALIN.Calendar
{
    /// <summary>
    /// 変更できない BitPattern_Whole. CalendarPool が保持し, SingleCalendar が参照する.
    /// </summary>
    public class ReadOnlyBitPattern_Whole
    {
        /// <summary>
        /// Never returned or exposed; callers see only copies of it.
        /// </summary>
        private BitPattern_Whole m_whole;

        /// <summary>
        /// 休みのない全日 OFF のパターン.
        /// </summary>
        public static readonly ReadOnlyBitPattern_Whole AllOFF = new ReadOnlyBitPattern_Whole(new BitPattern_Whole(false));

        public ReadOnlyBitPattern_Whole(BitPattern_Whole whole)
        {
            m_whole = new BitPattern_Whole(whole); // deep copy
        }
        public BitPattern_Whole ToBitPattern_Whole()
        {
            return new BitPattern_Whole(m_whole); // deep copy
        }
        public static int Compare(ReadOnlyBitPattern_Whole a, ReadOnlyBitPattern_Whole b)
        {
            // Unwraps each side and passes null for a null wrapper, so null handling and ordering
            // are those of BitPattern_Whole.Compare.
            return BitPattern_Whole.Compare(object.ReferenceEquals(a, null) ? null : a.m_whole, object.ReferenceEquals(b, null) ? null : b.m_whole);
        }

        public bool IsON(Int64 atDateTime)
        {
            return m_whole.IsON(atDateTime);
        }
        public bool IsONWholeDay(Int64 atDateTime)
        {
            return m_whole.IsONWholeDay(atDateTime);
        }
        public Int64 TIME2OFF_OFFSET(Int64 atDateTime)
        {
            return m_whole.TIME2OFF_OFFSET(atDateTime);
        }
        public Int64 OFF_OFFSET2TIME(Int64 off_offset, int e_or_l)
        {
            return m_whole.OFF_OFFSET2TIME(off_offset, e_or_l);
        }
        public Int64 TIME2OFF_OFFSETByDay(Int64 atDateTime)
        {
            return m_whole.TIME2OFF_OFFSETByDay(atDateTime);
        }
        public Int64 OFF_OFFSETByDay2TIME(Int64 off_offsetByDay, int e_or_l)
        {
            return m_whole.OFF_OFFSETByDay2TIME(off_offsetByDay, e_or_l);
        }
        /// <summary>
        /// The border and whole-day walks take a CALPOSITION owned by the caller and pass it on by
        /// ref, so any update the wrapped pattern makes lands in the caller's variable. The boolean
        /// result is passed through as is.
        /// </summary>
        public bool GoToFloorBorder(Int64 atDateTime, ref CALPOSITION pos)
        {
            return m_whole.GoToFloorBorder(atDateTime, ref pos);
        }
        public bool FirstBorder(ref CALPOSITION pos)
        {
            return m_whole.FirstBorder(ref pos);
        }
        public bool NextBorder(ref CALPOSITION pos)
        {
            return m_whole.NextBorder(ref pos);
        }
        public bool LastBorder(ref CALPOSITION pos)
        {
            return m_whole.LastBorder(ref pos);
        }
        public bool PrevBorder(ref CALPOSITION pos)
        {
            return m_whole.PrevBorder(ref pos);
        }
        /// <summary>
        /// atDate0000 comes straight from the wrapped pattern's out argument.
        /// </summary>
        public bool FirstONWholeDay(ref CALPOSITION pos, out Int64 atDate0000)
        {
            return m_whole.FirstONWholeDay(ref pos, out atDate0000);
        }
        public bool NextONWholeDay(ref CALPOSITION pos, out Int64 atDate0000)
        {
            return m_whole.NextONWholeDay(ref pos, out atDate0000);
        }
        public bool LastONWholeDay(ref CALPOSITION pos, out Int64 atDate0000)
        {
            return m_whole.LastONWholeDay(ref pos, out atDate0000);
        }
        public bool PrevONWholeDay(ref CALPOSITION pos, out Int64 atDate0000)
        {
            return m_whole.PrevONWholeDay(ref pos, out atDate0000);
        }
    }
}
