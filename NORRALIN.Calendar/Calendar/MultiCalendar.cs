/*
 * Combines several calendars into one timeline. Phase1 registers keyed intervals, each placed
 * relative to a chain of setup, main and tidy durations (DUSEGMENTS). A Phase2 method turns them
 * into ordered cells, each holding the pool calendar for the set of keys active over it, with
 * dates laid out forward from the SetupI_ES border or backward from the TidyI_EF border. Call
 * Phase0 to reset, then Phase1 once per interval, then one Phase2 method; Phase2 rereads the
 * Phase1 list and overwrites the cells and border fields, so it may be repeated, as the binary
 * searches do. DatePlusMinutes, DateMinusDate, IsRest, GoTo and NextBorder then use the cell
 * calendars between the two borders and the background calendar named by keyBackground outside
 * them.
 */
using System.Collections.Generic;

namespace NORRALIN.Calendar
{
    public class MultiCalendar
    {
        /// <summary>
        /// Sweep event for one kept Phase1 interval: either the start or the finish of its clipped
        /// offset range. Two are made per interval, and they are sorted by offset before the sweep.
        /// </summary>
        private class _Phase2TempRecord : IComparer<_Phase2TempRecord>
        {
            /// <summary>
            /// Index of the source record in the Phase1 list; it is the dictionary key during the
            /// sweep, so an interval's finish event removes exactly what its start event added.
            /// </summary>
            public int id;
            public long offset;
            public _Phase1Record pcPhase1;
            /// <summary>
            /// 0 marks the start event, 1 the finish event.
            /// </summary>
            public int i_0Start_1Finish;
            /// <summary>
            /// Orders by offset alone, and equal offsets compare as 0, so the sort decides the
            /// order of events that share an offset. After the equality check the &lt;= test acts
            /// as &lt;.
            /// </summary>
            public static int Compare(_Phase2TempRecord a, _Phase2TempRecord b)
            {
                if (a.offset == b.offset)
                {
                    return 0;
                }
                if (a.offset <= b.offset)
                {
                    return -1;
                }
                return +1;
            }
            int IComparer<_Phase2TempRecord>.Compare(_Phase2TempRecord x, _Phase2TempRecord y)
            {
                return Compare(x, y);
            }
        }
        /// <summary>
        /// One cell of the combined timeline: a stretch over which the same set of Phase1 keys is
        /// open.
        /// </summary>
        private class _Phase2Record
        {
            /// <summary>
            /// Pool calendar for the merged key of every interval open over this cell.
            /// </summary>
            public ReadOnlyBitPattern_Whole ptn;
            /// <summary>
            /// dateStart and dateFinish stay 0 until _CalcBorderDate_From_SetupI_ES or
            /// _CalcBorderDate_From_TidyI_EF fills them in.
            /// </summary>
            public long dateStart;
            /// <summary>
            /// Working length of the cell in DUSEGMENTS offset units; the layout steps this many
            /// minutes under ptn to place the cell's dates.
            /// </summary>
            public long du;
            public long dateFinish;
        }
        /// <summary>
        /// Phase1 input as given: where an interval starts (a segment border plus a lead), and
        /// either its length or where it finishes.
        /// </summary>
        private class _Phase1Record
        {
            public CalKey key;
            /// <summary>
            /// Segment border the start is measured from; its integer value is the number of
            /// DUSEGMENTS lengths summed before it.
            /// </summary>
            public EnumDuSegmentBorder edsbStart;
            public long duStartLead_Canbe0;
            /// <summary>
            /// When nonzero, this length fixes the finish, and edsbFinish and duFinishLead_Canbe0
            /// are ignored (see _CalcRelativePositions).
            /// </summary>
            public long Du_Canbe0;
            public EnumDuSegmentBorder edsbFinish;
            public long duFinishLead_Canbe0;
        }
        /// <summary>
        /// Intervals registered by Phase1 since the last Phase0; every Phase2 call reads them
        /// without changing them.
        /// </summary>
        private List<_Phase1Record> m_recPhase1;
        /// <summary>
        /// Cells in timeline order, with no two neighbours sharing an equal calendar; each Phase2
        /// call rebuilds the list.
        /// </summary>
        private List<_Phase2Record> m_recPhase2;
        /// <summary>
        /// IADuAI of the last Phase2 call: the working length between the two borders.
        /// DateMinusDate adds it whole when a span crosses both borders, and it is the upper clip
        /// for cell offsets.
        /// </summary>
        private long m_duIADUAI;
        /// <summary>
        /// Border dates from the last Phase2 call; before the first and after the second, the
        /// background calendar applies.
        /// </summary>
        private long m_SetupI_ES;
        private long m_TidyI_EF;

        #region DatePlusMinutes, DateMinusDate
        /// <summary>
        /// Adds du working minutes to atDateTime (or subtracts them for negative du) across three
        /// zones: the background up to m_SetupI_ES, the cells in order up to m_TidyI_EF, then the
        /// background again. In each zone it measures the working time left to the zone's edge. If
        /// the remainder fits, it finishes there; otherwise it subtracts that time and moves to the
        /// next zone. e_or_l is passed to every SingleCalendar call and switches the border tests
        /// between &lt;= and &lt;. Example: 30 background minutes before m_SetupI_ES and du 50
        /// leave 20 minutes for the cells.
        /// </summary>
        public long DatePlusMinutes(long atDateTime, long du, CalendarPool Pool, CalKey keyBackground, int e_or_l)
        {
            SingleCalendar sc = new SingleCalendar();
            // With no cells, only the background calendar applies.
            if (m_recPhase2.Count == 0)
            {
                sc.SelectCalendar(Pool, keyBackground);
                return sc.DatePlusMinutes(atDateTime, du, e_or_l);
            }
            long dtBuffer, duToAdd, duPhase2;
            int i;

            if (0 <= du)
            {
                // Starts at or before m_SetupI_ES, or after m_TidyI_EF, are first normalised with
                // a zero-minute add under the background. Past m_TidyI_EF the result is kept at or
                // after the border, so such a start never re-enters the cells.
                if (e_or_l == 0)
                {
                    dtBuffer = atDateTime;
                    duToAdd = du;
                    if (dtBuffer <= m_SetupI_ES)
                    {
                        sc.SelectCalendar(Pool, keyBackground);
                        dtBuffer = sc.DatePlusMinutes(dtBuffer, 0, 0);
                    }
                    else if (m_TidyI_EF < dtBuffer)
                    {
                        sc.SelectCalendar(Pool, keyBackground);
                        dtBuffer = sc.DatePlusMinutes(dtBuffer, 0, 0);
                        if (dtBuffer < m_TidyI_EF)
                        {
                            dtBuffer = m_TidyI_EF;
                        }
                    }
                    // Background stretch before the cells; an exact fit, with duToAdd equal to the
                    // minutes left, ends here, at or before m_SetupI_ES.
                    if (dtBuffer <= m_SetupI_ES)
                    {
                        sc.SelectCalendar(Pool, keyBackground);
                        duPhase2 = sc.DateMinusDate(m_SetupI_ES, dtBuffer);
                        if (duToAdd <= duPhase2)
                        {
                            return sc.DatePlusMinutes(dtBuffer, duToAdd, 0);
                        }
                        duToAdd -= duPhase2;
                        dtBuffer = m_SetupI_ES;
                    }
                    if (dtBuffer <= m_TidyI_EF)
                    {
                        // Cells are skipped until one finishes at or after dtBuffer. Every later
                        // cell then qualifies, because dtBuffer is moved to its dateStart, so time
                        // in a gap between one cell's dateFinish and the next dateStart is not
                        // counted.
                        for (i = 0; i < m_recPhase2.Count; i++)
                        {
                            if (dtBuffer <= m_recPhase2[i].dateFinish)
                            {
                                sc.SelectCalendar(m_recPhase2[i].ptn);
                                duPhase2 = sc.DateMinusDate(m_recPhase2[i].dateFinish, dtBuffer);
                                if (duToAdd <= duPhase2)
                                {
                                    return sc.DatePlusMinutes(dtBuffer, duToAdd, 0);
                                }
                                duToAdd -= duPhase2;
                                // After the last cell, dtBuffer stays at its dateFinish, and the
                                // remainder is left for the background calendar.
                                if (i < m_recPhase2.Count - 1)
                                {
                                    dtBuffer = m_recPhase2[i + 1].dateStart;
                                }
                                else
                                {
                                    dtBuffer = m_recPhase2[i].dateFinish;
                                }
                            }
                        }
                    }
                    // Any minutes still left are added under the background calendar from the last
                    // position reached.
                    sc.SelectCalendar(Pool, keyBackground);
                    return sc.DatePlusMinutes(dtBuffer, duToAdd, 0);
                }
                else
                {
                    // Same walk as above, but with strict border tests. A start exactly on
                    // m_SetupI_ES goes straight to the cells, and normalising before that border
                    // is clamped down to it. An exact fit does not end in the current zone: the
                    // remainder becomes 0 and is placed from the next zone's start under the next
                    // zone's calendar. For example, 30 minutes left to m_SetupI_ES with du 30 is
                    // resolved at m_SetupI_ES under the first cell's calendar.
                    dtBuffer = atDateTime;
                    duToAdd = du;
                    if (dtBuffer < m_SetupI_ES)
                    {
                        sc.SelectCalendar(Pool, keyBackground);
                        dtBuffer = sc.DatePlusMinutes(dtBuffer, 0, 1);
                        if (m_SetupI_ES < dtBuffer)
                        {
                            dtBuffer = m_SetupI_ES;
                        }
                    }
                    else if (m_TidyI_EF <= dtBuffer)
                    {
                        sc.SelectCalendar(Pool, keyBackground);
                        dtBuffer = sc.DatePlusMinutes(dtBuffer, 0, 1);
                    }
                    if (dtBuffer < m_SetupI_ES)
                    {
                        sc.SelectCalendar(Pool, keyBackground);
                        duPhase2 = sc.DateMinusDate(m_SetupI_ES, dtBuffer);
                        if (duToAdd < duPhase2)
                        {
                            return sc.DatePlusMinutes(dtBuffer, duToAdd, 1);
                        }
                        duToAdd -= duPhase2;
                        dtBuffer = m_SetupI_ES;
                    }
                    if (dtBuffer < m_TidyI_EF)
                    {
                        for (i = 0; i < m_recPhase2.Count; i++)
                        {
                            if (dtBuffer < m_recPhase2[i].dateFinish)
                            {
                                sc.SelectCalendar(m_recPhase2[i].ptn);
                                duPhase2 = sc.DateMinusDate(m_recPhase2[i].dateFinish, dtBuffer);
                                if (duToAdd < duPhase2)
                                {
                                    return sc.DatePlusMinutes(dtBuffer, duToAdd, 1);
                                }
                                duToAdd -= duPhase2;
                                if (i < m_recPhase2.Count - 1)
                                {
                                    dtBuffer = m_recPhase2[i + 1].dateStart;
                                }
                                else
                                {
                                    dtBuffer = m_recPhase2[i].dateFinish;
                                }
                            }
                        }
                    }
                    sc.SelectCalendar(Pool, keyBackground);
                    return sc.DatePlusMinutes(dtBuffer, duToAdd, 1);
                }
            }
            else
            {
                if (e_or_l == 1)
                {
                    // Negative du walks backward, spending duToAdd = -du on the background after
                    // m_TidyI_EF, then the cells from last to first, then the background before
                    // m_SetupI_ES. Each step measures from dtBuffer back to the start of the zone;
                    // normalisation matches the forward e_or_l 1 branch.
                    dtBuffer = atDateTime;
                    duToAdd = -du;
                    if (dtBuffer < m_SetupI_ES)
                    {
                        sc.SelectCalendar(Pool, keyBackground);
                        dtBuffer = sc.DatePlusMinutes(dtBuffer, 0, 1);
                        if (m_SetupI_ES < dtBuffer)
                        {
                            dtBuffer = m_SetupI_ES;
                        }
                    }
                    else if (m_TidyI_EF <= dtBuffer)
                    {
                        sc.SelectCalendar(Pool, keyBackground);
                        dtBuffer = sc.DatePlusMinutes(dtBuffer, 0, 1);
                    }
                    if (m_TidyI_EF <= dtBuffer)
                    {
                        sc.SelectCalendar(Pool, keyBackground);
                        duPhase2 = sc.DateMinusDate(dtBuffer, m_TidyI_EF);
                        if (duToAdd <= duPhase2)
                        {
                            return sc.DatePlusMinutes(dtBuffer, -duToAdd, 1);
                        }
                        duToAdd -= duPhase2;
                        dtBuffer = m_TidyI_EF;
                    }
                    if (m_SetupI_ES <= dtBuffer)
                    {
                        // Cells are visited from the last backward, skipping any that start after
                        // dtBuffer. After each cell dtBuffer moves to the previous cell's
                        // dateFinish, so gaps are not counted; at the first cell it stays on that
                        // cell's dateStart.
                        for (i = m_recPhase2.Count - 1; 0 <= i; i--)
                        {
                            if (m_recPhase2[i].dateStart <= dtBuffer)
                            {
                                sc.SelectCalendar(m_recPhase2[i].ptn);
                                duPhase2 = sc.DateMinusDate(dtBuffer, m_recPhase2[i].dateStart);
                                if (duToAdd <= duPhase2)
                                {
                                    return sc.DatePlusMinutes(dtBuffer, -duToAdd, 1);
                                }
                                duToAdd -= duPhase2;
                                if (0 < i)
                                {
                                    dtBuffer = m_recPhase2[i - 1].dateFinish;
                                }
                                else
                                {
                                    dtBuffer = m_recPhase2[i].dateStart;
                                }
                            }
                        }
                    }
                    // Remaining minutes are taken off under the background calendar, before
                    // m_SetupI_ES.
                    sc.SelectCalendar(Pool, keyBackground);
                    return sc.DatePlusMinutes(dtBuffer, -duToAdd, 1);
                }
                else
                {
                    // Backward walk with e_or_l 0, normalised as in the forward e_or_l 0 branch. A
                    // time exactly at m_TidyI_EF counts as inside the cells, and one exactly at
                    // m_SetupI_ES counts as before them.
                    dtBuffer = atDateTime;
                    duToAdd = -du;
                    if (dtBuffer <= m_SetupI_ES)
                    {
                        sc.SelectCalendar(Pool, keyBackground);
                        dtBuffer = sc.DatePlusMinutes(dtBuffer, 0, 0);
                    }
                    else if (m_TidyI_EF < dtBuffer)
                    {
                        sc.SelectCalendar(Pool, keyBackground);
                        dtBuffer = sc.DatePlusMinutes(dtBuffer, 0, 0);
                        if (dtBuffer < m_TidyI_EF)
                        {
                            dtBuffer = m_TidyI_EF;
                        }
                    }
                    if (m_TidyI_EF < dtBuffer)
                    {
                        sc.SelectCalendar(Pool, keyBackground);
                        duPhase2 = sc.DateMinusDate(dtBuffer, m_TidyI_EF);
                        if (duToAdd <= duPhase2)
                        {
                            return sc.DatePlusMinutes(dtBuffer, -duToAdd, 0);
                        }
                        duToAdd -= duPhase2;
                        dtBuffer = m_TidyI_EF;
                    }
                    if (m_SetupI_ES < dtBuffer)
                    {
                        for (i = m_recPhase2.Count - 1; 0 <= i; i--)
                        {
                            if (m_recPhase2[i].dateStart < dtBuffer)
                            {
                                sc.SelectCalendar(m_recPhase2[i].ptn);
                                duPhase2 = sc.DateMinusDate(dtBuffer, m_recPhase2[i].dateStart);
                                if (duToAdd < duPhase2)
                                {
                                    return sc.DatePlusMinutes(dtBuffer, -duToAdd, 0);
                                }
                                duToAdd -= duPhase2;
                                if (0 < i)
                                {
                                    dtBuffer = m_recPhase2[i - 1].dateFinish;
                                }
                                else
                                {
                                    dtBuffer = m_recPhase2[i].dateStart;
                                }
                            }
                        }
                    }
                    sc.SelectCalendar(Pool, keyBackground);
                    return sc.DatePlusMinutes(dtBuffer, -duToAdd, 0);
                }
            }
        }
        /// <summary>
        /// Working minutes from atDateTime1 to atDateTime2, negative when atDateTime1 is the later;
        /// the pair is ordered first and the sign reapplied at the end. Parts outside the borders
        /// are measured with the background calendar. A time inside the cells becomes its position
        /// from m_SetupI_ES: the du of every earlier cell plus the part of its own cell after that
        /// cell's dateStart.
        /// </summary>
        public long DateMinusDate(long atDateTime1, long atDateTime2, CalendarPool Pool, CalKey keyBackground)
        {
            SingleCalendar sc = new SingleCalendar();
            long sign, swap;
            if (atDateTime1 > atDateTime2)
            {
                swap = atDateTime1;
                atDateTime1 = atDateTime2;
                atDateTime2 = swap;
                sign = -1;
            }
            else
            {
                sign = 1;
            }
            if (m_recPhase2.Count == 0)
            {
                sc.SelectCalendar(Pool, keyBackground);
                return sc.DateMinusDate(atDateTime2, atDateTime1) * sign;
            }
            long result;
            // Case split on where the ordered pair falls. Both before m_SetupI_ES, or both at or
            // after m_TidyI_EF, use the background alone; otherwise background parts and cell
            // positions are summed.
            if (atDateTime1 < m_SetupI_ES)
            {
                if (atDateTime2 <= m_SetupI_ES)
                {
                    sc.SelectCalendar(Pool, keyBackground);
                    return sc.DateMinusDate(atDateTime2, atDateTime1) * sign;
                }
                else
                {
                    if (atDateTime2 <= m_TidyI_EF)
                    {
                        sc.SelectCalendar(Pool, keyBackground);
                        result = sc.DateMinusDate(m_SetupI_ES, atDateTime1);
                        for (int i = 0; i < m_recPhase2.Count; i++)
                        {
                            if (atDateTime2 <= m_recPhase2[i].dateFinish)
                            {
                                sc.SelectCalendar(m_recPhase2[i].ptn);
                                result += sc.DateMinusDate(atDateTime2, m_recPhase2[i].dateStart);
                                break;
                            }
                            else
                            {
                                result += m_recPhase2[i].du;
                            }
                        }
                        return result * sign;
                    }
                    else
                    {
                        sc.SelectCalendar(Pool, keyBackground);
                        result = sc.DateMinusDate(m_SetupI_ES, atDateTime1);
                        // The span crosses both borders, so the whole inner stretch counts as
                        // m_duIADUAI.
                        result += m_duIADUAI;
                        result += sc.DateMinusDate(atDateTime2, m_TidyI_EF);
                        return result * sign;
                    }
                }
            }
            else
            {
                if (atDateTime1 < m_TidyI_EF)
                {
                    if (atDateTime2 <= m_TidyI_EF)
                    {
                        // Both ends lie inside, so the result is the difference of their
                        // positions. Example: with cells of du 60 and 40, atDateTime1 20 minutes
                        // into the first and atDateTime2 10 minutes into the second give 70 - 20 =
                        // 50.
                        result = 0;
                        for (int i = 0; i < m_recPhase2.Count; i++)
                        {
                            if (atDateTime1 <= m_recPhase2[i].dateFinish)
                            {
                                sc.SelectCalendar(m_recPhase2[i].ptn);
                                result += sc.DateMinusDate(atDateTime1, m_recPhase2[i].dateStart);
                                break;
                            }
                            else
                            {
                                result += m_recPhase2[i].du;
                            }
                        }
                        long result2 = 0;
                        for (int i = 0; i < m_recPhase2.Count; i++)
                        {
                            if (atDateTime2 <= m_recPhase2[i].dateFinish)
                            {
                                sc.SelectCalendar(m_recPhase2[i].ptn);
                                result2 += sc.DateMinusDate(atDateTime2, m_recPhase2[i].dateStart);
                                break;
                            }
                            else
                            {
                                result2 += m_recPhase2[i].du;
                            }
                        }
                        return (result2 - result) * sign;
                    }
                    else
                    {
                        result = 0;
                        for (int i = 0; i < m_recPhase2.Count; i++)
                        {
                            if (atDateTime1 <= m_recPhase2[i].dateFinish)
                            {
                                sc.SelectCalendar(m_recPhase2[i].ptn);
                                result += sc.DateMinusDate(atDateTime1, m_recPhase2[i].dateStart);
                                break;
                            }
                            else
                            {
                                result += m_recPhase2[i].du;
                            }
                        }
                        // The part from atDateTime1 to m_TidyI_EF is the inner total less
                        // atDateTime1's position; the background covers the rest, up to
                        // atDateTime2.
                        result = m_duIADUAI - result;
                        sc.SelectCalendar(Pool, keyBackground);
                        result += sc.DateMinusDate(atDateTime2, m_TidyI_EF);
                        return result * sign;
                    }
                }
                else
                {
                    sc.SelectCalendar(Pool, keyBackground);
                    return sc.DateMinusDate(atDateTime2, atDateTime1) * sign;
                }
            }
        }
        #endregion
        #region MultiCalendar

        /// <summary>
        /// Starts in the same empty state that Phase0 leaves.
        /// </summary>
        public MultiCalendar()
        {
            m_recPhase1 = new List<_Phase1Record>();
            m_recPhase2 = new List<_Phase2Record>();
            m_SetupI_ES = 0;
            m_duIADUAI = 0;
            m_TidyI_EF = 0;
        }

        /// <summary>
        /// Clears intervals, cells and borders; call it before registering a new set of intervals.
        /// </summary>
        public void Phase0()
        {
            m_recPhase1.Clear();
            m_recPhase2.Clear();
            m_SetupI_ES = 0;
            m_duIADUAI = 0;
            m_TidyI_EF = 0;
        }
        /// <summary>
        /// Queues one interval for the next Phase2 call; nothing is computed here. A new CalKey
        /// built from key is stored, not the caller's object. Du_Canbe0 of 0 means the finish comes
        /// from edsbFinish plus duFinishLead_Canbe0.
        /// </summary>
        public void Phase1(
            CalKey key,
            EnumDuSegmentBorder edsbStart, long duStartLead_Canbe0,
            long Du_Canbe0,
            EnumDuSegmentBorder edsbFinish, long duFinishLead_Canbe0)
        {
            _Phase1Record pr = new _Phase1Record();
            pr.key = new CalKey(key);
            pr.edsbStart = edsbStart;
            pr.duStartLead_Canbe0 = duStartLead_Canbe0;
            pr.Du_Canbe0 = Du_Canbe0;
            pr.edsbFinish = edsbFinish;
            pr.duFinishLead_Canbe0 = duFinishLead_Canbe0;
            m_recPhase1.Add(pr);
        }

        /// <summary>
        /// Builds the cells for the given segment lengths and lays them out forward from
        /// dateSetupI_ES. It stores the borders and inner total in the fields and returns both
        /// borders. The returned SetupI_ES can differ from the date passed, since it is normalised
        /// under the first cell's calendar.
        /// </summary>
        public void Phase2FromESdu(
            CalendarPool Pool,
            long dateSetupI_ES,
            long duSetupE, long duSetupI, long duSetupA, long du, long duTidyA, long duTidyI, long duTidyE,
            out long outdateSetupI_ES, out long outdateTidyI_EF)
        {
            DUSEGMENTS cDus = new DUSEGMENTS(duSetupE, duSetupI, duSetupA, du, duTidyA, duTidyI, duTidyE);
            _CreatePHASE2Cells(Pool, ref cDus, m_recPhase1, m_recPhase2);
            _CalcBorderDate_From_SetupI_ES(m_recPhase2, dateSetupI_ES, out m_SetupI_ES, out m_TidyI_EF);
            m_duIADUAI = cDus.IADuAI;
            outdateSetupI_ES = m_SetupI_ES;
            outdateTidyI_EF = m_TidyI_EF;
        }
        /// <summary>
        /// Same as Phase2FromESdu, but anchored at dateTidyI_EF and laid out backward, so it is the
        /// SetupI_ES border that is derived.
        /// </summary>
        public void Phase2FromduEF(
            CalendarPool Pool,
            long dateTidyI_EF,
            long duSetupE, long duSetupI, long duSetupA, long du, long duTidyA, long duTidyI, long duTidyE,
            out long outdateSetupI_ES, out long outdateTidyI_EF)
        {
            DUSEGMENTS cDus = new DUSEGMENTS(duSetupE, duSetupI, duSetupA, du, duTidyA, duTidyI, duTidyE);
            _CreatePHASE2Cells(Pool, ref cDus, m_recPhase1, m_recPhase2);
            _CalcBorderDate_From_TidyI_EF(m_recPhase2, dateTidyI_EF, out m_SetupI_ES, out m_TidyI_EF);
            m_duIADUAI = cDus.IADuAI;
            outdateSetupI_ES = m_SetupI_ES;
            outdateTidyI_EF = m_TidyI_EF;
        }
        /// <summary>
        /// Fits both borders by searching for the main duration du that makes the forward layout
        /// from dateSetupI_ES end at dateTidyI_EF. Each trial calls Phase2FromESdu, which
        /// overwrites the cells and border fields, so the fields always reflect the last du tried.
        /// </summary>
        public void Phase2FromESef(
            CalendarPool Pool,
            long dateSetupI_ES, long dateTidyI_EF,
            long duSetupE, long duSetupI, long duSetupA,
            long duTidyA, long duTidyI, long duTidyE,
            out long outdateSetupI_ES, out long outDU, out long outdateTidyI_EF)
        {
            // A finish before the start is raised to the start.
            dateTidyI_EF = System.Math.Max(dateTidyI_EF, dateSetupI_ES);

            long dateSetupI_ES_out, dateTidyI_EF_out;
            long du = 0;

            Phase2FromESdu(
                Pool, dateSetupI_ES,
                duSetupE, duSetupI, duSetupA, du, duTidyA, duTidyI, duTidyE,
                out dateSetupI_ES_out, out dateTidyI_EF_out);
            // If even du 0 reaches or passes the wanted finish, du 0 is returned along with the
            // finish it produced.
            if (dateTidyI_EF <= dateTidyI_EF_out)
            {
                outdateSetupI_ES = dateSetupI_ES_out;
                outDU = du;
                outdateTidyI_EF = dateTidyI_EF_out;
                return;
            }
            // Upper end of the search: the elapsed span less the inner setup and tidy lengths
            // (duSetupE and duTidyE are not subtracted). The binary search relies on a larger du
            // never moving the finish earlier.
            long duH = dateTidyI_EF - dateSetupI_ES - (duSetupI + duSetupA + duTidyA + duTidyI);
            while (du <= duH)
            {
                long duM = (du + duH) / 2;
                Phase2FromESdu(
                    Pool, dateSetupI_ES,
                    duSetupE, duSetupI, duSetupA, duM, duTidyA, duTidyI, duTidyE,
                    out dateSetupI_ES_out, out dateTidyI_EF_out);
                // An exact hit returns at once; otherwise the bounds close in from the side on
                // which the trial missed.
                if (dateTidyI_EF_out == dateTidyI_EF)
                {
                    outdateSetupI_ES = dateSetupI_ES_out;
                    outDU = duM;
                    outdateTidyI_EF = dateTidyI_EF_out;
                    return;
                }
                if (dateTidyI_EF < dateTidyI_EF_out)
                {
                    duH = duM - 1;
                }
                else
                {
                    du = duM + 1;
                }
            }
            // Without an exact hit, duH is the largest du known to finish short of dateTidyI_EF.
            // The layout is rebuilt with duH because the last loop trial may have used another
            // value, and the fields must match outDU.
            Phase2FromESdu(
                Pool, dateSetupI_ES,
                duSetupE, duSetupI, duSetupA, duH, duTidyA, duTidyI, duTidyE,
                out dateSetupI_ES_out, out dateTidyI_EF_out);
            outdateSetupI_ES = dateSetupI_ES_out;
            outDU = duH;
            outdateTidyI_EF = dateTidyI_EF_out;
            return;
        }
        /// <summary>
        /// Mirror of Phase2FromESef: keeps dateTidyI_EF fixed and searches du so that the backward
        /// layout from Phase2FromduEF starts at dateSetupI_ES. More du moves the start earlier, so
        /// a start before the target lowers the upper bound.
        /// </summary>
        public void Phase2FromesEF(
            CalendarPool Pool,
            long dateTidyI_EF, long dateSetupI_ES,
            long duSetupE, long duSetupI, long duSetupA,
            long duTidyA, long duTidyI, long duTidyE,
            out long outdateSetupI_ES, out long outDU, out long outdateTidyI_EF)
        {
            dateTidyI_EF = System.Math.Max(dateTidyI_EF, dateSetupI_ES);

            long dateSetupI_ES_out, dateTidyI_EF_out;
            long du = 0;

            Phase2FromduEF(
                Pool, dateTidyI_EF,
                duSetupE, duSetupI, duSetupA, du, duTidyA, duTidyI, duTidyE,
                out dateSetupI_ES_out, out dateTidyI_EF_out);
            // du 0 already starts at or before the wanted start, so the span cannot be filled and
            // du 0 is returned.
            if (dateSetupI_ES_out <= dateSetupI_ES)
            {
                outdateSetupI_ES = dateSetupI_ES_out;
                outDU = du;
                outdateTidyI_EF = dateTidyI_EF_out;
                return;
            }
            long duH = dateTidyI_EF - dateSetupI_ES - (duSetupI + duSetupA + duTidyA + duTidyI);
            while (du <= duH)
            {
                long duM = (du + duH) / 2;
                Phase2FromduEF(
                    Pool, dateTidyI_EF,
                    duSetupE, duSetupI, duSetupA, duM, duTidyA, duTidyI, duTidyE,
                    out dateSetupI_ES_out, out dateTidyI_EF_out);
                if (dateSetupI_ES_out == dateSetupI_ES)
                {
                    outdateSetupI_ES = dateSetupI_ES_out;
                    outDU = duM;
                    outdateTidyI_EF = dateTidyI_EF_out;
                    return;
                }
                if (dateSetupI_ES_out < dateSetupI_ES)
                {
                    duH = duM - 1;
                }
                else
                {
                    du = duM + 1;
                }
            }
            // The layout is rebuilt with duH, the largest du known to start after dateSetupI_ES,
            // so the fields match outDU.
            Phase2FromduEF(
                Pool, dateTidyI_EF,
                duSetupE, duSetupI, duSetupA, duH, duTidyA, duTidyI, duTidyE,
                out dateSetupI_ES_out, out dateTidyI_EF_out);
            outdateSetupI_ES = dateSetupI_ES_out;
            outDU = duH;
            outdateTidyI_EF = dateTidyI_EF_out;
            return;
       }

        /// <summary>
        /// Turns one Phase1 interval into offsets from edsbBaseBorder. The start is the sum of the
        /// segment lengths before edsbStart plus the start lead. The finish is the start plus
        /// Du_Canbe0, or, when that is 0, the sum before edsbFinish plus the finish lead, raised to
        /// the start if it is earlier. Both are then shifted back by the sum before the base
        /// border. Example: lengths 10, 20, 30, an edsbStart worth 2, lead 5 and a base border
        /// worth 1 give a start of 10 + 20 + 5 - 10 = 25.
        /// </summary>
        private void _CalcRelativePositions(
            ref DUSEGMENTS incnstDus,
            EnumDuSegmentBorder edsbBaseBorder,
            EnumDuSegmentBorder edsbStart, long duStartLead_Canbe0,
            long Du_Canbe0,
            EnumDuSegmentBorder edsbFinish, long duFinishLead_Canbe0,
            out long outESByOffset, out long outDu, out long outEFByOffset)
        {
            long result;
            int i;

            result = 0;
            for (i = 0; i < (int)edsbStart; i++)
            {
                result += incnstDus[i];
            }
            result += duStartLead_Canbe0;

            long duH, result2;
            if (Du_Canbe0 == 0)
            {
                result2 = 0;
                for (i = 0; i < (int)edsbFinish; i++)
                {
                    result2 += incnstDus[i];
                }
                result2 += duFinishLead_Canbe0;
                if (result > result2)
                {
                    result2 = result;
                }
                // duH is 0 when the finish border falls at or before the start.
                duH = result2 - result;
            }
            else
            {
                duH = Du_Canbe0;
                result2 = result + duH;
            }
            for (i = 0; i < (int)edsbBaseBorder; i++)
            {
                result -= incnstDus[i];
                result2 -= incnstDus[i];
            }
            outESByOffset = result;
            outEFByOffset = result2;
            outDu = duH;
            return;
        }
        /// <summary>
        /// Sweeps the Phase1 intervals into cells. Each interval is placed relative to SetupI_ES,
        /// dropped if it has zero length or lies outside 0..IADuAI, otherwise clipped to that range
        /// and turned into a start and a finish event. Events sorted by offset are applied group by
        /// group, and each span between offsets gets the pool calendar for the merged keys open
        /// over it. Neighbouring cells with equal calendars are then joined, and outRecPhase2 is
        /// replaced.
        /// </summary>
        private void _CreatePHASE2Cells(
            CalendarPool Pool,
            ref DUSEGMENTS incnstDus, List<_Phase1Record> inRecPhase1, List<_Phase2Record> outRecPhase2)
        {
            List<_Phase2TempRecord> recPhase2Temp = new List<_Phase2TempRecord>();
            Dictionary<int, CalKey> idC = new Dictionary<int, CalKey>();
            CalKeyBuilder ckb = new CalKeyBuilder();
            _Phase1Record recPhase1;
            _Phase2Record recPhase2;
            _Phase2TempRecord rt1 = null;
            _Phase2TempRecord rt2 = null;

            System.Threading.Monitor.Enter(idC);
            try
            {
                recPhase2Temp.Clear();
                idC.Clear();

                long maxDu;
                maxDu = incnstDus.IADuAI;

                long offsetStart, offsetFinish, du;
                for (int i = 0, m = m_recPhase1.Count; i < m; i++)
                {
                    recPhase1 = inRecPhase1[i];
                    _CalcRelativePositions(
                        ref incnstDus,
                        EnumDuSegmentBorder.SetupI_ES,
                        recPhase1.edsbStart, recPhase1.duStartLead_Canbe0,
                        recPhase1.Du_Canbe0,
                        recPhase1.edsbFinish, recPhase1.duFinishLead_Canbe0,
                        out offsetStart, out du, out offsetFinish);
                    // An interval is kept only if it overlaps (0, maxDu) with a nonzero length.
                    // For example, offsets -30..50 with maxDu 40 are clipped to 0..40, while
                    // 40..70 is dropped.
                    if (0 < offsetFinish && maxDu > offsetStart && du != 0)
                    {
                        offsetStart = System.Math.Min(maxDu, System.Math.Max(0, offsetStart));
                        offsetFinish = System.Math.Min(maxDu, System.Math.Max(0, offsetFinish));
                        if (offsetStart < offsetFinish)
                        {
                            rt1 = new _Phase2TempRecord();
                            rt1.id = i;
                            rt1.offset = offsetStart;
                            rt1.pcPhase1 = recPhase1;
                            rt1.i_0Start_1Finish = 0;
                            recPhase2Temp.Add(rt1);

                            rt2 = new _Phase2TempRecord();
                            rt2.id = i;
                            rt2.offset = offsetFinish;
                            rt2.pcPhase1 = recPhase1;
                            rt2.i_0Start_1Finish = 1;
                            recPhase2Temp.Add(rt2);
                        }
                    }
                }
                // Sorting places events that share an offset next to each other, so each sweep
                // pass can take them as one group.
                recPhase2Temp.Sort(_Phase2TempRecord.Compare);
                outRecPhase2.Clear();

                int next_i, j;
                // Each pass applies every event at one offset to idC, the open intervals by id,
                // then makes a cell reaching to the next offset; rt2 is left on the first event of
                // the next group. A span that no interval covers still gets a cell, built from an
                // empty key set.
                for (int i = 0; i < recPhase2Temp.Count; i = next_i)
                {
                    rt1 = recPhase2Temp[i];
                    for (j = i; j < recPhase2Temp.Count; j++)
                    {
                        rt2 = recPhase2Temp[j];
                        if (rt1.offset != rt2.offset)
                        {
                            break;
                        }
                        if (rt2.i_0Start_1Finish == 0)
                        {
                            idC.Add(rt2.id, rt2.pcPhase1.key);
                        }
                        else
                        {
                            idC.Remove(rt2.id);
                        }
                    }
                    next_i = j;
                    // The final group holds only finish events, since every start lies before its
                    // own finish, so no cell follows it.
                    if (next_i == recPhase2Temp.Count)
                    {
                        break;
                    }
                    ckb.Clear();
                    foreach (CalKey k in idC.Values)
                    {
                        ckb.Add(k);
                    }
                    recPhase2 = new _Phase2Record();
                    recPhase2.du = rt2.offset - rt1.offset;
                    // The merged key of all open intervals selects the cell's calendar from the
                    // pool.
                    recPhase2.ptn = Pool.GetCalendar(ckb.ToCALKEY());
                    recPhase2.dateStart = 0;
                    recPhase2.dateFinish = 0;
                    outRecPhase2.Add(recPhase2);
                }

                // Joins runs of equal calendars, scanning from the end. next_i stops on the
                // nearest earlier cell whose calendar differs; the run's durations are summed into
                // its first cell and the rest are removed. Example: calendars A, B, B, B become A,
                // B, with the three B durations added together.
                for (int i = outRecPhase2.Count - 1; 0 < i; i = next_i)
                {
                    next_i = i - 1;
                    for (; next_i >= 0; next_i--)
                    {
                        if (ReadOnlyBitPattern_Whole.Compare(outRecPhase2[i].ptn, outRecPhase2[next_i].ptn) != 0)
                        {
                            break;
                        }
                    }
                    if (next_i + 1 < i)
                    {
                        for (int k = next_i + 1 + 1; k <= i; k++)
                        {
                            outRecPhase2[next_i + 1].du += outRecPhase2[k].du;
                        }
                        outRecPhase2.RemoveRange(next_i + 1 + 1, i - (next_i + 1));
                    }
                }
            }
            finally
            {
                System.Threading.Monitor.Exit(idC);
            }
        }
        /// <summary>
        /// Lays the cells out backward from dateTidyI_EF. Each cell's finish is the running date
        /// normalised under its own calendar, and its start is du working minutes earlier, in mode
        /// 1. That start is the running date for the previous cell. With no cells, both borders
        /// equal the date given.
        /// </summary>
        private void _CalcBorderDate_From_TidyI_EF(List<_Phase2Record> inoutRecPhase2, long dateTidyI_EF,
            out long outDateSetupI_ES, out long outDateTidyI_EF)
        {
            if (inoutRecPhase2.Count == 0)
            {
                outDateSetupI_ES = outDateTidyI_EF = dateTidyI_EF;
                return;
            }
            int i = inoutRecPhase2.Count - 1;
            _Phase2Record ptcThis = inoutRecPhase2[i];
            SingleCalendar sc = new SingleCalendar(ptcThis.ptn);
            // The end border is normalised under the last cell's calendar before the walk, and
            // this normalised value is returned as TidyI_EF.
            dateTidyI_EF = sc.DatePlusMinutes(dateTidyI_EF, 0, 0);
            long dateNextSetup = dateTidyI_EF;
            for (; 0 <= i; --i)
            {
                ptcThis = inoutRecPhase2[i];
                sc.SelectCalendar(ptcThis.ptn);
                ptcThis.dateFinish = sc.DatePlusMinutes(dateNextSetup, 0, 0);
                ptcThis.dateStart = dateNextSetup = sc.DatePlusMinutes(dateNextSetup, -ptcThis.du, 1);
            }
            outDateSetupI_ES = dateNextSetup;
            outDateTidyI_EF = dateTidyI_EF;
        }
        /// <summary>
        /// Forward mirror of _CalcBorderDate_From_TidyI_EF. The start is normalised under the first
        /// cell's calendar, each cell's start is the running date normalised in mode 1, and its
        /// finish is du minutes later in mode 0, which also becomes the next running date.
        /// </summary>
        private void _CalcBorderDate_From_SetupI_ES(List<_Phase2Record> inoutRecPhase2, long dateSetupI_ES,
            out long outDateSetupI_ES, out long outDateTidyI_EF)
        {
            if (inoutRecPhase2.Count == 0)
            {
                outDateSetupI_ES = outDateTidyI_EF = dateSetupI_ES;
                return;
            }
            int i = 0;
            _Phase2Record ptcThis = inoutRecPhase2[i];
            SingleCalendar sc = new SingleCalendar(ptcThis.ptn);
            dateSetupI_ES = sc.DatePlusMinutes(dateSetupI_ES, 0, 1);
            long dateNextTidy = dateSetupI_ES;
            for (; i < inoutRecPhase2.Count; i++)
            {
                ptcThis = inoutRecPhase2[i];
                sc.SelectCalendar(ptcThis.ptn);
                ptcThis.dateStart = sc.DatePlusMinutes(dateNextTidy, 0, 1);
                ptcThis.dateFinish = dateNextTidy = sc.DatePlusMinutes(dateNextTidy, ptcThis.du, 0);
            }
            outDateSetupI_ES = dateSetupI_ES;
            outDateTidyI_EF = dateNextTidy;
        }
        /// <summary>
        /// Result of _GetNearestIndex: a cell index, 0 or higher, or one of the negative codes.
        /// Callers cast freely between it and int, as CALPOSITION.nIndexInPhase2 does.
        /// </summary>
        private enum EnumGNI
        {
            TooSmall = -1,
            TooBig = -2,
            Unknown = -3,
            Index0 = 0,
        }
        /// <summary>
        /// Finds the cell for atDateTime by binary search over the ordered cells, where a cell
        /// covers dateStart up to but not including dateFinish. A time in a gap between cells
        /// yields one of the two neighbours: with cells [0,10), [15,20), [25,30) and time 12, the
        /// search ends on index 0.
        /// </summary>
        private EnumGNI _GetNearestIndex(long atDateTime)
        {
            if (m_recPhase2.Count == 0)
            {
                return EnumGNI.Unknown;
            }
            if (atDateTime < m_recPhase2[0].dateStart)
            {
                return EnumGNI.TooSmall;
            }
            if (m_recPhase2[m_recPhase2.Count - 1].dateFinish <= atDateTime)
            {
                return EnumGNI.TooBig;
            }
            int low = 0;
            int high = m_recPhase2.Count - 1;
            while (low < high)
            {
                int mid = (low + high) / 2;
                if (m_recPhase2[mid].dateFinish <= atDateTime)
                {
                    low = mid + 1;
                }
                else if (atDateTime < m_recPhase2[mid].dateStart)
                {
                    high = mid - 1;
                }
                else
                {
                    return (EnumGNI)mid;
                }
            }
            return (EnumGNI)low;
        }
        /// <summary>
        /// Asks the calendar in force at atDateTime. That is the background outside the cells or
        /// when there are none, and otherwise the cell chosen by _GetNearestIndex.
        /// </summary>
        public bool IsRest(long atDateTime, CalendarPool Pool, CalKey keyBackground)
        {
            SingleCalendar sc = new SingleCalendar();
            EnumGNI gni = _GetNearestIndex(atDateTime);
            switch (gni)
            {
                case EnumGNI.TooSmall:
                case EnumGNI.TooBig:
                case EnumGNI.Unknown:
                    sc.SelectCalendar(Pool, keyBackground);
                    break;
                default:
                    sc.SelectCalendar(m_recPhase2[(int)gni].ptn);
                    break;
            }
            return sc.IsRest(atDateTime);
        }
        /// <summary>
        /// A day counts as rest when the combined calendar has no working minutes between its
        /// beginning and end, so cell calendars apply to the parts of the day they cover.
        /// </summary>
        public bool IsRest24(long atDateTime, CalendarPool Pool, CalKey keyBackground)
        {
            long fromDT = BDateTimeMisc.BeginningOfDay(atDateTime);
            long toDT = BDateTimeMisc.EndOfDay(atDateTime);
            if (DateMinusDate(toDT, fromDT, Pool, keyBackground) == 0)
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Positions outPos at the floor border of atDateTime in the calendar in force there, and
        /// records the zone in nIndexInPhase2 for NextBorder. With no cells, no calendar is
        /// selected. If no floor border is found, the position becomes atDateTime as a finish
        /// event.
        /// </summary>
        public void GoTo(ref CALPOSITION outPos, long atDateTime,
            CalendarPool Pool, CalKey keyBackground, out bool outbIsRestStart)
        {
            SingleCalendar sc = new SingleCalendar();
            // The background calendar is kept in the position, so NextBorder can switch to it
            // without the pool.
            outPos.background = Pool.GetCalendar(keyBackground);
            outPos.nIndexInPhase2 = (int)_GetNearestIndex(atDateTime);
            switch ((EnumGNI)outPos.nIndexInPhase2)
            {
                case EnumGNI.TooBig:
                case EnumGNI.TooSmall:
                    sc.SelectCalendar(outPos.background);
                    break;
                case EnumGNI.Unknown:
                    break;
                default:
                    sc.SelectCalendar(m_recPhase2[outPos.nIndexInPhase2].ptn);
                    break;
            }
            if (!sc.GoToFloorBorder(ref outPos, atDateTime))
            {
                outPos.atDateTime = atDateTime;
                outPos.Event = EnumCalEvent.EventOnFinish;
            }
            outbIsRestStart = (outPos.Event == EnumCalEvent.EventOnStart);
        }
        /// <summary>
        /// Advances inoutPos to the next border of the combined calendar, moving from the
        /// background before m_SetupI_ES through the cells to the background after m_TidyI_EF;
        /// nIndexInPhase2 carries the zone between calls. A position whose indexDayCell is Error
        /// starts with FirstBorder. The loop repeats when a zone change only repositions. It
        /// returns false only with no cells or when the trailing background has no further border.
        /// </summary>
        public bool NextBorder(ref CALPOSITION inoutPos, out long outAtDateTime, out bool outbIsRestStart)
        {
            bool b;
            SingleCalendar sc = new SingleCalendar();
            //out
            outAtDateTime = 0;
            outbIsRestStart = false;
            while (true)
            {
                switch ((EnumGNI)inoutPos.nIndexInPhase2)
                {
                    case EnumGNI.Unknown:
                        return false;
                    case EnumGNI.TooBig:
                        sc.SelectCalendar(inoutPos.background);
                        if (inoutPos.indexDayCell == BitPattern_Day.EnumCellIndex.Error)
                        {
                            b = sc.FirstBorder(ref inoutPos);
                        }
                        else
                        {
                            b = sc.NextBorder(ref inoutPos);
                        }
                        if (b)
                        {
                            outAtDateTime = inoutPos.atDateTime;
                            outbIsRestStart = (inoutPos.Event == EnumCalEvent.EventOnStart);
                            return true;
                        }
                        else
                        {
                            return false;
                        }
                    case EnumGNI.TooSmall:
                        sc.SelectCalendar(inoutPos.background);
                        if (inoutPos.indexDayCell == BitPattern_Day.EnumCellIndex.Error)
                        {
                            b = sc.FirstBorder(ref inoutPos);
                        }
                        else
                        {
                            b = sc.NextBorder(ref inoutPos);
                        }
                        // A background border still before m_SetupI_ES is reported as it is.
                        if (b && (inoutPos.atDateTime < m_SetupI_ES))
                        {
                            outAtDateTime = inoutPos.atDateTime;
                            outbIsRestStart = (inoutPos.Event == EnumCalEvent.EventOnStart);
                            return true;
                        }
                        else if (b && (inoutPos.Event == EnumCalEvent.EventOnStart) || !b)
                        {
                            inoutPos.nIndexInPhase2 = 0;
                            sc.SelectCalendar(m_recPhase2[inoutPos.nIndexInPhase2].ptn);
                            if (!sc.GoToFloorBorder(ref inoutPos, m_SetupI_ES))
                            {
                                inoutPos.atDateTime = m_SetupI_ES;
                                inoutPos.Event = EnumCalEvent.EventOnFinish;
                            }
                            continue;
                        }
                        else
                        {
                            inoutPos.nIndexInPhase2 = 0;
                            sc.SelectCalendar(m_recPhase2[inoutPos.nIndexInPhase2].ptn);
                            if (!sc.GoToFloorBorder(ref inoutPos, m_SetupI_ES))
                            {
                                inoutPos.atDateTime = m_SetupI_ES;
                                inoutPos.Event = EnumCalEvent.EventOnFinish;
                            }
                            outAtDateTime = inoutPos.atDateTime;
                            outbIsRestStart = (inoutPos.Event == EnumCalEvent.EventOnStart);
                            return true;
                        }
                    default:
                        sc.SelectCalendar(m_recPhase2[inoutPos.nIndexInPhase2].ptn);
                        if (inoutPos.indexDayCell == BitPattern_Day.EnumCellIndex.Error)
                        {
                            b = sc.FirstBorder(ref inoutPos);
                        }
                        else
                        {
                            b = sc.NextBorder(ref inoutPos);
                        }
                        // A border before the current cell's dateFinish is reported.
                        if ((b) && (inoutPos.atDateTime < m_recPhase2[inoutPos.nIndexInPhase2].dateFinish))
                        {
                            outAtDateTime = inoutPos.atDateTime;
                            outbIsRestStart = (inoutPos.Event == EnumCalEvent.EventOnStart);
                            return true;
                        }
                        else if (inoutPos.nIndexInPhase2 < (m_recPhase2.Count - 1))
                        {
                            _Phase2Record ptd1 = m_recPhase2[inoutPos.nIndexInPhase2];
                            inoutPos.nIndexInPhase2++;
                            _Phase2Record ptd2 = m_recPhase2[inoutPos.nIndexInPhase2];
                            // If the cell had no further border, or the next cell begins exactly
                            // where this one ends, the position moves into the next cell at its
                            // start and the search continues there.
                            if ((!b) || (ptd1.dateFinish == ptd2.dateStart))
                            {
                                sc.SelectCalendar(m_recPhase2[inoutPos.nIndexInPhase2].ptn);
                                if (!sc.GoToFloorBorder(ref inoutPos, ptd2.dateStart))
                                {
                                    inoutPos.atDateTime = ptd2.dateStart;
                                    inoutPos.Event = EnumCalEvent.EventOnFinish;
                                }
                                continue;
                            }
                            else
                            {
                                // Otherwise a gap lies between the cells: its beginning, the
                                // current dateFinish, is reported as a rest start, and the
                                // position is placed in the next cell at that time.
                                outAtDateTime = ptd1.dateFinish;
                                outbIsRestStart = true;
                                sc.SelectCalendar(m_recPhase2[inoutPos.nIndexInPhase2].ptn);
                                sc.GoToFloorBorder(ref inoutPos, ptd1.dateFinish);
                                return true;
                            }
                        }
                        else
                        {
                            // Past the last cell, the position switches to the background at
                            // m_TidyI_EF. A start event there is reported as a rest start at
                            // m_TidyI_EF; otherwise the next pass searches the background.
                            inoutPos.nIndexInPhase2 = (int)EnumGNI.TooBig;
                            sc.SelectCalendar(inoutPos.background);
                            if (!sc.GoToFloorBorder(ref inoutPos, m_TidyI_EF))
                            {
                                inoutPos.atDateTime = m_TidyI_EF;
                                inoutPos.Event = EnumCalEvent.EventOnFinish;
                            }
                            if (inoutPos.Event == EnumCalEvent.EventOnStart)
                            {
                                outAtDateTime = m_TidyI_EF;
                                outbIsRestStart = true;
                                return true;
                            }
                            continue;
                        }
                }
            }
        }
        #endregion
    }
}
