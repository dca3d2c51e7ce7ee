/*
 * Answers calendar queries by holding one ReadOnlyBitPattern_Whole and forwarding every call to
 * it. The pattern comes from a constructor: passed directly, looked up in a CalendarPool by
 * CalKey, or AllOFF by default. SelectCalendar can swap it later, and every query after that uses
 * the new pattern. Date arithmetic runs on the pattern's offset scale: times become offsets, are
 * combined, then turn back into times.
 */
namespace NORRALIN.Calendar
{
    public class SingleCalendar
    {
        private ReadOnlyBitPattern_Whole m_wholeReadOnly;

        public SingleCalendar()
        {
            m_wholeReadOnly = ReadOnlyBitPattern_Whole.AllOFF;
        }
        public SingleCalendar(CalendarPool pool, CalKey key)
        {
            m_wholeReadOnly = pool.GetCalendar(key);
        }
        public SingleCalendar(ReadOnlyBitPattern_Whole whole)
        {
            m_wholeReadOnly = whole;
        }
        public void SelectCalendar(CalendarPool pool, CalKey key)
        {
            m_wholeReadOnly = pool.GetCalendar(key);
        }
        public void SelectCalendar(ReadOnlyBitPattern_Whole whole)
        {
            m_wholeReadOnly = whole;
        }
        public ReadOnlyBitPattern_Whole GetBitPattern_Whole()
        {
            return m_wholeReadOnly;
        }

        /// <summary>
        /// True when the pattern is ON at the given time, whereas IsRest24 asks the pattern whether
        /// the whole day is ON.
        /// </summary>
        public bool IsRest(long atDateTime)
        {
            return m_wholeReadOnly.IsON(atDateTime);
        }
        public bool IsRest24(long atDateTime)
        {
            return m_wholeReadOnly.IsONWholeDay(atDateTime);
        }

        /// <summary>
        /// Converts the time to an offset, adds du, then converts the sum back; e_or_l is handed
        /// unchanged to OFF_OFFSET2TIME.
        /// </summary>
        public long DatePlusMinutes(long atDateTime, long du, int e_or_l)
        {
            return m_wholeReadOnly.OFF_OFFSET2TIME(m_wholeReadOnly.TIME2OFF_OFFSET(atDateTime) + du, e_or_l);
        }
        /// <summary>
        /// First offset minus second, so offsets 500 and 200 give 300, and swapping the arguments
        /// gives -300.
        /// </summary>
        public long DateMinusDate(long atDateTime1, long atDateTime2)
        {
            return m_wholeReadOnly.TIME2OFF_OFFSET(atDateTime1) - m_wholeReadOnly.TIME2OFF_OFFSET(atDateTime2);
        }
        /// <summary>
        /// Takes the pattern's day-based offset and narrows it from long to int with a cast.
        /// </summary>
        public int DateToSerialWorkdayCount(long atDateTime)
        {
            return (int)m_wholeReadOnly.TIME2OFF_OFFSETByDay(atDateTime);
        }
        public long SerialWorkdayCountToDate(int nSerialWorkdayCount, int e_or_l)
        {
            return m_wholeReadOnly.OFF_OFFSETByDay2TIME(nSerialWorkdayCount, e_or_l);
        }

        /// <summary>
        /// Each cursor method passes a CALPOSITION by ref for the pattern to fill or move, and
        /// returns the pattern's bool result. First and Next walk forward, while Last and Prev walk
        /// backward.
        /// </summary>
        public bool GoToFloorBorder(ref CALPOSITION outPos, long atDateTime)
        {
            return m_wholeReadOnly.GoToFloorBorder(atDateTime, ref outPos);
        }

        public bool FirstBorder(ref CALPOSITION outPos)
        {
            return m_wholeReadOnly.FirstBorder(ref outPos);
        }
        public bool NextBorder(ref CALPOSITION inoutPos)
        {
            return m_wholeReadOnly.NextBorder(ref inoutPos);
        }
        public bool LastBorder(ref CALPOSITION outPos)
        {
            return m_wholeReadOnly.LastBorder(ref outPos);
        }
        public bool PrevBorder(ref CALPOSITION inoutPos)
        {
            return m_wholeReadOnly.PrevBorder(ref inoutPos);
        }

        /// <summary>
        /// Uses the same cursor scheme for whole ON days, also returning a time through
        /// outDate0000.
        /// </summary>
        public bool FirstRest24(ref CALPOSITION outPos, out long outDate0000)
        {
            return m_wholeReadOnly.FirstONWholeDay(ref outPos, out outDate0000);
        }
        public bool NextRest24(ref CALPOSITION inoutPos, out long outDate0000)
        {
            return m_wholeReadOnly.NextONWholeDay(ref inoutPos, out outDate0000);
        }
        public bool LastRest24(ref CALPOSITION outPos, out long outDate0000)
        {
            return m_wholeReadOnly.LastONWholeDay(ref outPos, out outDate0000);
        }
        public bool PrevRest24(ref CALPOSITION inoutPos, out long outDate0000)
        {
            return m_wholeReadOnly.PrevONWholeDay(ref inoutPos, out outDate0000);
        }
    }
}
