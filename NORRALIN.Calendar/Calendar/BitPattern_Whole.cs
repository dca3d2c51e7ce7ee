/*
 * Stores an ON/OFF time pattern over a very long date range as a sorted list of cells, each
 * covering a run of consecutive days that share one day pattern, between sentinel cells at the
 * minimum and maximum tick values. Patterns are built in two steps: Phase1 queues weekly
 * start/finish records for a date range, a time of day and a weekday, and Phase2 sweeps them in
 * week order to produce the cells. SetBits, SetDayPattern and the OR/AND/XOR merge change or
 * combine cells directly. FinishBitOperation has to run after a build or a batch of edits and
 * before queries: it adds the sentinels, merges equal neighbouring cells and recomputes the
 * per-cell running totals of ON and OFF ticks and days, plus the hash that reads them; the offset
 * conversions and ordinal-date lookups depend on those totals. Walkers such as NextBorder,
 * PrevBorder and NextONWholeDay move a CALPOSITION cursor through cell, day-in-cell and day-cell
 * indexes, and binary searches map times or running totals back to cells.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;

namespace NORRALIN.Calendar
{
    public class BitPattern_Whole
        : IEquatable<BitPattern_Whole>, ICloneable
    {
        #region members
        /// <summary>
        /// 日パターンが切り替わる日ごとのセル.
        /// </summary>
        List<_Cell> m_Cells;

        /// <summary>
        /// Phase1用のみ. Phase2終了時にクリア.
        /// </summary>
        List<_Phase1Record> m_Phase1s;

        /// <summary>
        /// ハッシュ値.
        /// </summary>
        int m_uHashValue;

        /// <summary>
        /// Dates of the two sentinel cells: a finished pattern starts with a cell at the minimum
        /// tick value and ends with one at the maximum, so a floor search on any time finds a cell,
        /// and most walkers stop before the last cell and treat it as the end marker.
        /// </summary>
        private static Int64 CELLValue00000000 = BDateTimeMisc.MinTicks;
        private static Int64 CELLValue7FFFFFFF = BDateTimeMisc.MaxTicks;
        #endregion

        #region GetDateFromOrdinalON24Day, GetDateFromOrdinalNotON24Day を実装するための関数
        /// <summary>
        /// Returns the running total of OFF ticks from the start of the range up to atDateTime: the
        /// prefix stored in the floor cell, plus the cell pattern's daily OFF ticks times the whole
        /// days already passed in that cell, plus the OFF ticks before the time of day inside the
        /// current day. E.g. with OffTotalJustBefore 100, 10 OFF ticks per day and atDateTime three
        /// days and t ticks into the cell, the result is 100 + 30 + the day pattern's OFF offset at
        /// t. The prefix is only current after FinishBitOperation.
        /// </summary>
        public Int64 TIME2OFF_OFFSET(Int64 atDateTime)
        {
            int indexWholeCell = this._GetFloorIndex(atDateTime);
            Debug.Assert(0 <= indexWholeCell && indexWholeCell < m_Cells.Count);
            BitPattern_Whole._Cell post = m_Cells[indexWholeCell];
            return post.OffTotalJustBefore
                + post.sharedDayPattern.OFFTotalTicks * ((atDateTime - post.date0000) / BDateTimeMisc.UnitTicks_1Day)
                + post.sharedDayPattern.TIME2OFF_OFFSET(atDateTime % BDateTimeMisc.UnitTicks_1Day);
        }
        /// <summary>
        /// Counts the days that contain any OFF time before the day holding atDateTime, using the
        /// same day prefix that OFF_OFFSETByDay2TIME searches when mapping back.
        /// </summary>
        public Int64 TIME2OFF_OFFSETByDay(Int64 atDateTime)
        {
            int indexWholeCell = this._GetFloorIndex(atDateTime);
            Debug.Assert(0 <= indexWholeCell && indexWholeCell < m_Cells.Count);
            BitPattern_Whole._Cell post = m_Cells[indexWholeCell];
            // A cell whose pattern has no OFF ticks adds no days, so the count stays at the cell's
            // prefix; otherwise every whole day already passed in the cell counts once, and the
            // day holding atDateTime is not counted.
            if (post.sharedDayPattern.OFFTotalTicks == 0)
            {
                return post.OffTotalJustBeforeByDay;
            }
            return post.OffTotalJustBeforeByDay + (atDateTime - post.date0000) / BDateTimeMisc.UnitTicks_1Day;
        }
        /// <summary>
        /// ON counterpart of TIME2OFF_OFFSET: the cell's ON prefix, plus daily ON ticks times the
        /// whole days passed in the cell, plus the ON ticks before the time of day.
        /// </summary>
        public Int64 TIME2ON_OFFSET(Int64 atDateTime)
        {
            int indexWholeCell = this._GetFloorIndex(atDateTime);
            Debug.Assert(0 <= indexWholeCell && indexWholeCell < m_Cells.Count);
            BitPattern_Whole._Cell post = m_Cells[indexWholeCell];
            return post.OnTotalJustBefore
                + post.sharedDayPattern.ONTotalTicks * ((atDateTime - post.date0000) / BDateTimeMisc.UnitTicks_1Day)
                + post.sharedDayPattern.TIME2ON_OFFSET(atDateTime % BDateTimeMisc.UnitTicks_1Day);
        }
        /// <summary>
        /// Counts days that are ON for the whole day before the day holding atDateTime.
        /// </summary>
        public Int64 TIME2ON_OFFSETByDay(Int64 atDateTime)
        {
            int indexWholeCell = this._GetFloorIndex(atDateTime);
            Debug.Assert(0 <= indexWholeCell && indexWholeCell < m_Cells.Count);
            BitPattern_Whole._Cell post = m_Cells[indexWholeCell];
            // A pattern with any OFF time contributes no fully ON days, so the count stays at the
            // cell's prefix; e.g. a fully ON cell starting 4 days before atDateTime adds 4 to its
            // prefix.
            if (post.sharedDayPattern.ONTotalTicks != BDateTimeMisc.UnitTicks_1Day)
            {
                return post.OnTotalJustBeforeByDay;
            }
            return post.OnTotalJustBeforeByDay + (atDateTime - post.date0000) / BDateTimeMisc.UnitTicks_1Day;
        }
        /// <summary>
        /// Places pos on the first day of the earliest cell whose pattern is ON for the whole day
        /// and returns that midnight in atDate0000, with the EventOnStart event.
        /// </summary>
        public bool FirstONWholeDay(ref CALPOSITION pos, out Int64 atDate0000)
        {
            int a = 0;
            // The last cell is never examined, so a pattern whose only fully ON cell is the end
            // sentinel reports failure.
            while (a < m_Cells.Count - 1)
            {
                if (m_Cells[a].sharedDayPattern.ONTotalTicks == BDateTimeMisc.UnitTicks_1Day)
                {
                    break;
                }
                ++a;
            }
            // No fully ON cell: pos is marked Error, atDate0000 gets the last cell's date and
            // false is returned; pos.Event is left as it was on this path.
            if (a >= (m_Cells.Count - 1))
            {
                atDate0000 = pos.atDateTime = m_Cells[m_Cells.Count - 1].date0000;
                pos.indexWholeCell = EnumCellIndex.Error;
                pos.nIndexLoopInDay = 0;
                pos.indexDayCell = BitPattern_Day.EnumCellIndex.Error;
                return false;
            }
            else
            {
                pos.indexWholeCell = (EnumCellIndex)a;
                pos.nIndexLoopInDay = 0;
                pos.indexDayCell = BitPattern_Day.EnumCellIndex.Index0;
                atDate0000 = pos.atDateTime = m_Cells[(int)pos.indexWholeCell].date0000 + BDateTimeMisc.UnitTicks_1Day * pos.nIndexLoopInDay;
                pos.Event = EnumCalEvent.EventOnStart;
                return true;
            }
        }
        /// <summary>
        /// Moves pos to the next fully ON day after the current one and returns its midnight. An
        /// Error position returns false at once with atDate0000 zero. The walk goes cell by cell
        /// and, inside fully ON cells, day by day up to the number of days between that cell and
        /// the next.
        /// </summary>
        public bool NextONWholeDay(ref CALPOSITION pos, out Int64 atDate0000)
        {
            if (pos.indexWholeCell == EnumCellIndex.Error)
            {
                atDate0000 = 0;
                return false;
            }
            // The current day is skipped only when the walk starts inside a fully ON cell; passing
            // through any other cell clears the flag, so the first day of the next fully ON cell
            // is returned.
            bool bFirstTime = true;
            while ((int)pos.indexWholeCell < m_Cells.Count - 1)
            {
                BitPattern_Whole._Cell cell
                    = m_Cells[(int)pos.indexWholeCell];
                // A cell with any OFF time is passed over whole, and the day index is reset so the
                // next cell is scanned from its first day.
                if (cell.sharedDayPattern.ONTotalTicks != BDateTimeMisc.UnitTicks_1Day)
                {
                    pos.nIndexLoopInDay = 0;
                    pos.indexDayCell = BitPattern_Day.EnumCellIndex.Index0;
                    bFirstTime = false;
                }
                else
                {
                    // Days the cell covers; e.g. cells starting on day 10 and day 14 give 4, so
                    // day indexes 0 to 3 are visited.
                    Int32 nHowManyDays
                        = (Int32)((m_Cells[(int)pos.indexWholeCell + 1].date0000
                                    - m_Cells[(int)pos.indexWholeCell].date0000) / BDateTimeMisc.UnitTicks_1Day);
                    while (pos.nIndexLoopInDay < nHowManyDays)
                    {
                        pos.indexDayCell = BitPattern_Day.EnumCellIndex.Index0;
                        // Starting at day k of a fully ON cell, the first pass only consumes day
                        // k, and the next pass returns day k + 1 if it is still inside the cell.
                        if (bFirstTime)
                        {
                            bFirstTime = false;
                        }
                        else
                        {
                            pos.indexDayCell = BitPattern_Day.EnumCellIndex.Index0;
                            atDate0000 = pos.atDateTime = m_Cells[(int)pos.indexWholeCell].date0000 + BDateTimeMisc.UnitTicks_1Day * pos.nIndexLoopInDay;
                            pos.Event = EnumCalEvent.EventOnStart;
                            return true;
                        }
                        ++pos.nIndexLoopInDay;
                    }
                    pos.nIndexLoopInDay = 0;
                    pos.indexDayCell = BitPattern_Day.EnumCellIndex.Index0;
                }
                ++pos.indexWholeCell;
            }
            // Running past the last cell marks pos as Error with EventOnFinish, reports the last
            // cell's date and returns false.
            pos.indexWholeCell = EnumCellIndex.Error;
            pos.nIndexLoopInDay = 0;
            pos.indexDayCell = BitPattern_Day.EnumCellIndex.Error;
            atDate0000 = pos.atDateTime = m_Cells[m_Cells.Count - 1].date0000;
            pos.Event = EnumCalEvent.EventOnFinish;
            return false;
        }
        /// <summary>
        /// Places pos on the last day of the latest fully ON cell, searching backwards from the
        /// cell before the last, so a following cell always exists to measure the day count.
        /// </summary>
        public bool LastONWholeDay(ref CALPOSITION pos, out Int64 atDate0000)
        {
            // 特異点0000/01/01回避
            int a = m_Cells.Count - 1 - 1;
            while (a >= 0)
            {
                if (m_Cells[a].sharedDayPattern.ONTotalTicks == BDateTimeMisc.UnitTicks_1Day)
                {
                    break;
                }
                --a;
            }
            // No fully ON cell: pos becomes Error with EventOnFinish, the first cell's date is
            // reported and false is returned.
            if (a < 0)
            {
                pos.indexWholeCell = EnumCellIndex.Error;
                pos.nIndexLoopInDay = 0;
                pos.indexDayCell = BitPattern_Day.EnumCellIndex.Error;
                atDate0000 = pos.atDateTime = m_Cells[0].date0000;
                pos.Event = EnumCalEvent.EventOnFinish;
                return false;
            }
            pos.indexWholeCell = (EnumCellIndex)a;
            // The last day index is the cell length minus one; for a cell from day 20 to day 25 it
            // is 4, so atDate0000 is day 24.
            Int32 nHowManyDays = (Int32)((m_Cells[(int)pos.indexWholeCell + 1].date0000 - m_Cells[(int)pos.indexWholeCell].date0000) / BDateTimeMisc.UnitTicks_1Day);
            pos.nIndexLoopInDay = nHowManyDays - 1;
            pos.indexDayCell = BitPattern_Day.EnumCellIndex.Index0;
            atDate0000 = pos.atDateTime = m_Cells[(int)pos.indexWholeCell].date0000 + BDateTimeMisc.UnitTicks_1Day * pos.nIndexLoopInDay;
            pos.Event = EnumCalEvent.EventOnStart;
            return true;
        }
        /// <summary>
        /// Moves pos to the previous fully ON day, mirroring NextONWholeDay: the first day looked
        /// at is skipped only when the walk starts inside a fully ON cell, and leaving a cell
        /// preloads nIndexLoopInDay with the last day index of the cell before it. Reaching the
        /// start marks pos as Error, reports the last cell's date with EventOnFinish and returns
        /// false.
        /// </summary>
        public bool PrevONWholeDay(ref CALPOSITION pos, out Int64 atDate0000)
        {
            if (pos.indexWholeCell == EnumCellIndex.Error)
            {
                atDate0000 = 0;
                return false;
            }
            bool bFirstTime = true;
            while (pos.indexWholeCell >= 0)
            {
                BitPattern_Whole._Cell cell
                    = m_Cells[(int)pos.indexWholeCell];
                if (cell.sharedDayPattern.ONTotalTicks != BDateTimeMisc.UnitTicks_1Day)
                {
                    if (pos.indexWholeCell > 0)
                    {
                        // The day count is taken between this cell and the previous one because
                        // the loop steps to indexWholeCell - 1 next; for a previous cell from day
                        // 3 to day 8 the index becomes 4.
                        Int32 _nHowManyDays
                            = (Int32)((m_Cells[(int)pos.indexWholeCell].date0000
                                        - m_Cells[(int)pos.indexWholeCell - 1].date0000) / BDateTimeMisc.UnitTicks_1Day);
                        pos.nIndexLoopInDay = _nHowManyDays - 1;
                    }
                    else
                    {
                        // The first cell has no earlier cell, so -1 is stored and the decrement
                        // that follows ends the walk.
                        pos.nIndexLoopInDay = -1;
                    }
                    pos.indexDayCell = BitPattern_Day.EnumCellIndex.Index0;
                    bFirstTime = false;
                }
                else
                {
                    // Days are visited from the current day index down to 0, so the next earlier
                    // fully ON day is the first one not skipped.
                    while (pos.nIndexLoopInDay >= 0)
                    {
                        if (bFirstTime)
                        {
                            bFirstTime = false;
                        }
                        else
                        {
                            pos.indexDayCell = BitPattern_Day.EnumCellIndex.Index0;
                            atDate0000 = pos.atDateTime = m_Cells[(int)pos.indexWholeCell].date0000 + BDateTimeMisc.UnitTicks_1Day * pos.nIndexLoopInDay;
                            pos.Event = EnumCalEvent.EventOnStart;
                            return true;
                        }
                        --pos.nIndexLoopInDay;
                    }
                    if (pos.indexWholeCell > 0)
                    {
                        Int32 nHowManyDays
                            = (Int32)((m_Cells[(int)pos.indexWholeCell].date0000
                                        - m_Cells[(int)pos.indexWholeCell - 1].date0000) / BDateTimeMisc.UnitTicks_1Day);
                        pos.nIndexLoopInDay = nHowManyDays - 1;
                    }
                    else
                    {
                        pos.nIndexLoopInDay = -1;
                    }
                    pos.indexDayCell = BitPattern_Day.EnumCellIndex.Index0;
                }
                --pos.indexWholeCell;
            }
            // Running off the start ends in the same Error state that NextONWholeDay uses.
            pos.indexWholeCell = EnumCellIndex.Error;
            pos.nIndexLoopInDay = 0;
            pos.indexDayCell = BitPattern_Day.EnumCellIndex.Error;
            atDate0000 = pos.atDateTime = m_Cells[m_Cells.Count - 1].date0000;
            pos.Event = EnumCalEvent.EventOnFinish;
            return false;
        }
        #endregion

        #region ビット演算
        #region helper関数
        /// <summary>
        /// Cursor for _MergeHelper: the two inputs and, for each, the index of the next cell whose
        /// start date has not been consumed yet.
        /// </summary>
        private struct _MERGEPOSITION
        {
            public int indexOfCellA;
            public BitPattern_Whole A;
            public int indexOfCellB;
            public BitPattern_Whole B;
        }
        /// <summary>
        /// Builds a new pattern in outAnswer that combines a and b day by day with OR (0), AND (1)
        /// or XOR (any other value). _MergeHelper yields each span between successive cell start
        /// dates of either input with the day pattern each input has there, and the combined
        /// pattern is appended as cells. The result is completed by FinishBitOperation, which adds
        /// sentinels, merges equal runs and fills the totals.
        /// </summary>
        private void _BitOperation(
            int type_0Or_1And_2Xor,
            out BitPattern_Whole outAnswer,
            BitPattern_Whole a, BitPattern_Whole b
        )
        {
            outAnswer = new BitPattern_Whole();
            _MERGEPOSITION pos
                = new _MERGEPOSITION();
            Int64 outDate0000From;
            Int64 outDate0000To;
            ReadOnlyBitPattern_Day outDayPattern1;
            ReadOnlyBitPattern_Day outDayPattern2;
            bool bOk
                = this._MergeHelper(ref pos, out outDate0000From, out outDate0000To, out outDayPattern1, out outDayPattern2, a, b);
            while (bOk)
            {
                ReadOnlyBitPattern_Day newDayPattern;
                int i;
                Int64 atDate0000;
                _Cell outCell;

                Debug.Assert(!object.ReferenceEquals(outDayPattern1, null) || !object.ReferenceEquals(outDayPattern2, null));

                if (!object.ReferenceEquals(outDayPattern1, null)
                    && !object.ReferenceEquals(outDayPattern2, null)
                )
                {
                    switch (type_0Or_1And_2Xor)
                    {
                        case 0: newDayPattern = ReadOnlyBitPattern_Day.Or(outDayPattern1, outDayPattern2); break;
                        case 1: newDayPattern = ReadOnlyBitPattern_Day.And(outDayPattern1, outDayPattern2); break;
                        default: newDayPattern = ReadOnlyBitPattern_Day.Xor(outDayPattern1, outDayPattern2); break;
                    }
                }
                else
                {
                    // Only one input has a cell in effect here (the other's pattern is null): OR
                    // keeps the present pattern, AND gives all OFF and XOR xors the present
                    // pattern with all OFF.
                    ReadOnlyBitPattern_Day presentDayPattern = outDayPattern1 != null ? outDayPattern1 : outDayPattern2;
                    switch (type_0Or_1And_2Xor)
                    {
                        case 0: newDayPattern = presentDayPattern; break;
                        case 1: newDayPattern = ReadOnlyBitPattern_Day.AllOFF; break;
                        default: newDayPattern = ReadOnlyBitPattern_Day.Xor(presentDayPattern, ReadOnlyBitPattern_Day.AllOFF); break;
                    }
                }
                // Each span writes a cell at its start and another at its end; the end cell shares
                // its date with the next span's start and is overwritten by it, so only the cell
                // at the final end date keeps the last span's pattern.
                for (i = 0, atDate0000 = outDate0000From; i < 2; atDate0000 = outDate0000To, ++i)
                {
                    // append newDayPattern, atDate0000
                    if (outAnswer.m_Cells.Count > 0
                        && outAnswer.m_Cells[outAnswer.m_Cells.Count - 1].date0000 == atDate0000
                    )
                    {
                        outAnswer.m_Cells[outAnswer.m_Cells.Count - 1].sharedDayPattern = newDayPattern;
                    }
                    else
                    {
                        outCell = new _Cell();
                        outCell.date0000 = atDate0000;
                        outCell.sharedDayPattern = newDayPattern;
                        outAnswer.m_Cells.Add(outCell);
                    }
                }
                // Later calls pass null for both inputs so the helper continues from the cursor
                // kept in pos.
                bOk
                    = this._MergeHelper(ref pos, out outDate0000From, out outDate0000To, out outDayPattern1, out outDayPattern2
                                        , null, null // pos内．ここでは見とくだけ
                    );
            }

            // Sentinels, merging of equal neighbours, totals and hash are produced here for the
            // new pattern.
            outAnswer.FinishBitOperation();
        }
        /// <summary>
        /// </summary>
        /// <param name="pos">[in/out] 内部作業用．1stCall or 前のリクエストの戻り値のposを渡す．</param>
        /// <param name="outDate0000From">[out] 指定/計算された Date0000 の入力する DateTime</param>
        /// <param name="outDate0000To">[out] 指定/計算された Date0000 の入力する DateTime</param>
        private bool _MergeHelper(ref _MERGEPOSITION pos, out Int64 outDate0000From, out Int64 outDate0000To
                                    , out ReadOnlyBitPattern_Day outDayPatternA, out ReadOnlyBitPattern_Day outDayPatternB
                                    , BitPattern_Whole BitPatternWholeA_For1stCall_OtherwiseNull
                                    , BitPattern_Whole BitPatternWholeB_For1stCall_OtherwiseNull
        )
        {
            // Returns one merge step: the earliest cell start date not yet consumed in either
            // input (outDate0000From), the next such date after it (outDate0000To), and the
            // pattern each input has in effect from outDate0000From, or null when that input has
            // not started yet or is used up. Equal dates in both inputs are consumed together. It
            // returns false when no dates remain, and also when the date just consumed was the
            // last one, so the final boundary never starts a span. E.g. A at 0, 10, 20 and B at 0,
            // 15, 20 give [0,10) A0 B0, [10,15) A1 B0, [15,20) A1 B1, then false.
            outDate0000From = outDate0000To = 0;
            outDayPatternA = outDayPatternB = null;
            if (BitPatternWholeA_For1stCall_OtherwiseNull != null)
            {
                // 1stCall
                pos.indexOfCellA = 0;
                pos.A = BitPatternWholeA_For1stCall_OtherwiseNull;
                pos.indexOfCellB = 0;
                pos.B = BitPatternWholeB_For1stCall_OtherwiseNull;
            }
            else
            {
                // 2ndCall以降
                BitPatternWholeA_For1stCall_OtherwiseNull = pos.A;
                BitPatternWholeB_For1stCall_OtherwiseNull = pos.B;
            }

            // A first call stores the inputs in pos; later calls read them back from pos.
            List<_Cell> aCells = BitPatternWholeA_For1stCall_OtherwiseNull.m_Cells;
            List<_Cell> bCells = BitPatternWholeB_For1stCall_OtherwiseNull.m_Cells;
            if (pos.indexOfCellA > aCells.Count - 1 && pos.indexOfCellB > bCells.Count - 1)
            {
                return false;
            }
            Int64 a0000_current;
            Int64 a0000_next;
            int ca_index;
            int cb_index;

            // A is used up, so only B dates remain; A's index is past the end and A's pattern is
            // reported as null for the rest of the merge.
            if (pos.indexOfCellA > aCells.Count - 1)
            {
                ca_index = pos.indexOfCellA;
                cb_index = pos.indexOfCellB;
                a0000_current = bCells[pos.indexOfCellB].date0000;
                ++pos.indexOfCellB;
            }
            else if (pos.indexOfCellB > bCells.Count - 1)
            {
                ca_index = pos.indexOfCellA;
                cb_index = pos.indexOfCellB;
                a0000_current = aCells[pos.indexOfCellA].date0000;
                ++pos.indexOfCellA;
            }
            else if (
                aCells[pos.indexOfCellA].date0000 == bCells[pos.indexOfCellB].date0000
            )
            {
                // ａ＝ｂ
                ca_index = pos.indexOfCellA;
                // Both inputs start a cell on this date, so both cells are the ones in effect and
                // both cursors advance.
                cb_index = pos.indexOfCellB;
                a0000_current = aCells[pos.indexOfCellA].date0000;
                ++pos.indexOfCellA;
                ++pos.indexOfCellB;
            }
            else if (aCells[pos.indexOfCellA].date0000 < bCells[pos.indexOfCellB].date0000)
            {
                // ａ＜ｂ
                ca_index = pos.indexOfCellA;
                // A starts a new cell here while B keeps the cell it already had, the one just
                // before B's next index; at B's index 0 this is -1, so B's pattern is null.
                cb_index = pos.indexOfCellB - 1;
                a0000_current = aCells[pos.indexOfCellA].date0000;
                ++pos.indexOfCellA;
            }
            else
            {
                // ａ＞ｂ
                ca_index = pos.indexOfCellA - 1;
                // B starts a new cell here while A keeps the cell just before its next index, or
                // null before A's first cell.
                cb_index = pos.indexOfCellB;
                a0000_current = bCells[pos.indexOfCellB].date0000;
                ++pos.indexOfCellB;
            }

            // Consuming the last date of both inputs ends the merge without a span.
            if (pos.indexOfCellA > aCells.Count - 1 && pos.indexOfCellB > bCells.Count - 1)
            {
                return false;
            }
            // The span's end is the earliest date still unconsumed in either input.
            if (pos.indexOfCellA > aCells.Count - 1)
            {
                a0000_next = bCells[pos.indexOfCellB].date0000;
            }
            else if (pos.indexOfCellB > bCells.Count - 1)
            {
                a0000_next = aCells[pos.indexOfCellA].date0000;
            }
            else if (
                aCells[pos.indexOfCellA].date0000 == bCells[pos.indexOfCellB].date0000
            )
            {
                // ａ＝ｂ
                a0000_next = aCells[pos.indexOfCellA].date0000;
            }
            else if (aCells[pos.indexOfCellA].date0000 < bCells[pos.indexOfCellB].date0000)
            {
                // ａ＜ｂ
                a0000_next = aCells[pos.indexOfCellA].date0000;
            }
            else
            {
                // ａ＞ｂ
                a0000_next = bCells[pos.indexOfCellB].date0000;
            }

            outDate0000From = a0000_current;
            outDate0000To = a0000_next;
            // Indexes outside the input's cells, before the first or past the end, give a null
            // pattern.
            if (0 <= ca_index && ca_index <= aCells.Count - 1)
            {
                outDayPatternA = aCells[ca_index].sharedDayPattern;
            }
            else
            {
                outDayPatternA = null;
            }
            if (0 <= cb_index && cb_index <= bCells.Count - 1)
            {
                outDayPatternB = bCells[cb_index].sharedDayPattern;
            }
            else
            {
                outDayPatternB = null;
            }
            return true;
        }
        #endregion

        /// <summary>
        /// Inverse of TIME2OFF_OFFSET: finds the time at which the running OFF total reaches
        /// off_offset. The floor cell is found by its OFF prefix, the prefix is subtracted, whole
        /// days of the cell's daily OFF amount are skipped and the rest is converted inside the day
        /// pattern. e_or_l == 0 resolves an exact day multiple to the end of the earlier day, any
        /// other value to the start of the later one.
        /// </summary>
        public Int64 OFF_OFFSET2TIME(Int64 off_offset, int e_or_l)
        {
            int indexWholeCell = _GetFloorIndexByOffOffset(off_offset, e_or_l);
            ReadOnlyBitPattern_Day bpDay = m_Cells[indexWholeCell].sharedDayPattern;
            off_offset -= m_Cells[indexWholeCell].OffTotalJustBefore;
            int n;
            if (e_or_l == 0)
            {
                // A cell with no OFF ticks cannot be split into days by OFF amount, so the point
                // stays on its first day.
                if (bpDay.OFFTotalTicks == 0)
                {
                    n = 0;
                }
                else if (off_offset % bpDay.OFFTotalTicks == 0)
                {
                    // Example with 10 OFF ticks per day and 30 left: e_or_l 0 gives n = 2 and 10
                    // left, the end of day 2's OFF time, while the other branch gives n = 3 and 0
                    // left, the start of day 3.
                    n = Math.Max(0, (int)(off_offset / bpDay.OFFTotalTicks) - 1);
                }
                else
                {
                    n = (int)(off_offset / bpDay.OFFTotalTicks);
                }
            }
            else
            {
                n = (int)(off_offset / bpDay.OFFTotalTicks);
            }
            off_offset -= bpDay.OFFTotalTicks * n;
            // Result is the cell start, plus n whole days, plus the time of day the day pattern
            // gives for the remaining OFF ticks.
            return m_Cells[indexWholeCell].date0000 + BDateTimeMisc.UnitTicks_1Day * n + bpDay.OFF_OFFSET2TIME(off_offset, e_or_l);
        }
        /// <summary>
        /// Returns the midnight of the day whose count of earlier days with OFF time equals
        /// off_offsetByDay: the cell is found by its day prefix and the remaining count is added as
        /// whole days to the cell's start.
        /// </summary>
        public Int64 OFF_OFFSETByDay2TIME(Int64 off_offsetByDay, int e_or_l)
        {
            int indexWholeCell = _GetFloorIndexByOffOffsetByDay(off_offsetByDay, e_or_l);
            _Cell post0 = m_Cells[indexWholeCell];
            off_offsetByDay -= post0.OffTotalJustBeforeByDay;
            return post0.date0000 + BDateTimeMisc.UnitTicks_1Day * off_offsetByDay;
        }
        /// <summary>
        /// ON counterpart of OFF_OFFSET2TIME, with the same e_or_l rule for exact day multiples.
        /// </summary>
        public Int64 ON_OFFSET2TIME(Int64 on_offset, int e_or_l)
        {
            int indexWholeCell = _GetFloorIndexByOnOffset(on_offset, e_or_l);
            // -1 means the offset is at or beyond the ON total before the last cell, so no time
            // inside the range reaches it.
            if (indexWholeCell < 0)
            {
                return -1;
            }
            ReadOnlyBitPattern_Day bpDay = m_Cells[indexWholeCell].sharedDayPattern;
            on_offset -= m_Cells[indexWholeCell].OnTotalJustBefore;
            Int32 n;
            if (e_or_l == 0)
            {
                if (bpDay.ONTotalTicks == 0)
                {
                    n = 0;
                }
                else if (on_offset % bpDay.ONTotalTicks == 0)
                {
                    n = Math.Max(0, (int)(on_offset / bpDay.ONTotalTicks) - 1);
                }
                else
                {
                    n = (int)(on_offset / bpDay.ONTotalTicks);
                }
            }
            else
            {
                n = (Int32)(on_offset / bpDay.ONTotalTicks);
            }
            on_offset -= bpDay.ONTotalTicks * n;
            return m_Cells[indexWholeCell].date0000 + BDateTimeMisc.UnitTicks_1Day * n + bpDay.ON_OFFSET2TIME(on_offset, e_or_l);
        }
        /// <summary>
        /// ON counterpart of OFF_OFFSETByDay2TIME over fully ON days; returns -1 when the count is
        /// not reached before the last cell.
        /// </summary>
        public Int64 ON_OFFSETByDay2TIME(Int64 on_offsetByDay, int e_or_l)
        {
            int indexWholeCell = _GetFloorIndexByOnOffsetByDay(on_offsetByDay, e_or_l);
            if (indexWholeCell < 0)
            {
                return -1;
            }
            _Cell post0 = m_Cells[indexWholeCell];
            on_offsetByDay -= post0.OnTotalJustBeforeByDay;
            return post0.date0000 + BDateTimeMisc.UnitTicks_1Day * on_offsetByDay;
        }

        /// <summary>
        /// Splits cells so the day holding atDate0000 becomes a cell of its own, then points pos at
        /// that one-day cell, so its pattern can be replaced without touching neighbouring days.
        /// Split cells copy the pattern and carry the running totals forward by the number of days
        /// skipped; FinishBitOperation later merges split cells whose patterns still match and
        /// recomputes the totals.
        /// </summary>
        internal void _EnsureIndependentDailyBorder(Int64 atDate0000, ref CALPOSITION pos)
        {
            Debug.Assert(m_Cells.Count != 1);

            // Rounds down to a whole number of days so the day index d below is exact.
            atDate0000 -= (atDate0000 % BDateTimeMisc.UnitTicks_1Day);
            _Cell newOne;
            // Missing sentinels are added first, so the floor search below always finds a cell.
            if (m_Cells.Count == 0)
            {
                //    0        1
                // [UST] + [LST]
                newOne = new _Cell();
                newOne.date0000 = CELLValue00000000;
                m_Cells.Insert(0, newOne);
                newOne = new _Cell();
                newOne.date0000 = CELLValue7FFFFFFF;
                m_Cells.Add(newOne);
            }
            else
            {
                if (m_Cells[0].date0000 != CELLValue00000000)
                {
                    newOne = new _Cell();
                    newOne.date0000 = CELLValue00000000;
                    m_Cells.Insert(0, newOne);
                }
                if (m_Cells[m_Cells.Count - 1].date0000 != CELLValue7FFFFFFF)
                {
                    newOne = new _Cell();
                    newOne.date0000 = CELLValue7FFFFFFF;
                    m_Cells.Add(newOne);
                }
            }

            // d is the target day's index inside its floor cell and nDaysInPreviousCell the cell's
            // length in days.
            int indexWholeCell = _GetFloorIndex(atDate0000);
            int d = (int)((atDate0000 - m_Cells[indexWholeCell].date0000) / BDateTimeMisc.UnitTicks_1Day);
            int nDaysInPreviousCell = (int)((m_Cells[indexWholeCell + 1].date0000 - m_Cells[indexWholeCell].date0000) / BDateTimeMisc.UnitTicks_1Day);
            // A cell one day long already stands alone, so nothing is split.
            if (nDaysInPreviousCell != 1)
            {
                // First day of a longer cell: one new cell starting the next day leaves the
                // current cell one day long.
                if (d == 0)
                {
                    // cellの最初の日: 翌日から新しいcellにする
                    Int32 i = 1;
                    newOne = new _Cell();
                    m_Cells.Insert(indexWholeCell + 1, newOne);
                    _Cell post = m_Cells[indexWholeCell];
                    newOne.date0000 = post.date0000 + BDateTimeMisc.UnitTicks_1Day * i;
                    newOne.sharedDayPattern = post.sharedDayPattern;
                    newOne.OffTotalJustBefore = post.OffTotalJustBefore + post.sharedDayPattern.OFFTotalTicks * i;
                    newOne.OffTotalJustBeforeByDay = post.OffTotalJustBeforeByDay + (post.sharedDayPattern.OFFTotalTicks > 0 ? 1 : 0) * i;
                    newOne.OnTotalJustBefore = post.OnTotalJustBefore + post.sharedDayPattern.ONTotalTicks * i;
                    newOne.OnTotalJustBeforeByDay = post.OnTotalJustBeforeByDay + (post.sharedDayPattern.ONTotalTicks > 0 ? 1 : 0) * i;
                }
                else if (d == nDaysInPreviousCell - 1)
                {
                    // cellの最後の日: その日から新しいcellにする
                    Int32 i = nDaysInPreviousCell - 1;
                    // Last day of the cell: a new cell starting on that day takes it over, and the
                    // index moves to the new cell.
                    newOne = new _Cell();
                    m_Cells.Insert(indexWholeCell + 1, newOne);
                    _Cell post = m_Cells[indexWholeCell];
                    newOne.date0000 = post.date0000 + BDateTimeMisc.UnitTicks_1Day * i;
                    newOne.sharedDayPattern = post.sharedDayPattern;
                    newOne.OffTotalJustBefore = post.OffTotalJustBefore + post.sharedDayPattern.OFFTotalTicks * i;
                    newOne.OffTotalJustBeforeByDay = post.OffTotalJustBeforeByDay + (post.sharedDayPattern.OFFTotalTicks > 0 ? 1 : 0) * i;
                    newOne.OnTotalJustBefore = post.OnTotalJustBefore + post.sharedDayPattern.ONTotalTicks * i;
                    newOne.OnTotalJustBeforeByDay = post.OnTotalJustBeforeByDay + (post.sharedDayPattern.ONTotalTicks > 0 ? 1 : 0) * i;

                    ++indexWholeCell;
                }
                else
                {
                    // cellの途中の日: その日と翌日にcellを切る
                    Int32 i_next = d + 1;
                    // Middle day: a cell at d + 1 is inserted first, then a cell at d at the same
                    // index pushes it back; e.g. a cell covering days 10 to 16 with d = 3 becomes
                    // cells at 10, 13 and 14, and the index moves to the cell at 13.
                    newOne = new _Cell();
                    m_Cells.Insert(indexWholeCell + 1, newOne);
                    _Cell post = m_Cells[indexWholeCell];
                    newOne.date0000 = post.date0000 + BDateTimeMisc.UnitTicks_1Day * i_next;
                    newOne.sharedDayPattern = post.sharedDayPattern;
                    newOne.OffTotalJustBefore = post.OffTotalJustBefore + post.sharedDayPattern.OFFTotalTicks * i_next;
                    newOne.OffTotalJustBeforeByDay = post.OffTotalJustBeforeByDay + (post.sharedDayPattern.OFFTotalTicks > 0 ? 1 : 0) * i_next;
                    newOne.OnTotalJustBefore = post.OnTotalJustBefore + post.sharedDayPattern.ONTotalTicks * i_next;
                    newOne.OnTotalJustBeforeByDay = post.OnTotalJustBeforeByDay + (post.sharedDayPattern.ONTotalTicks > 0 ? 1 : 0) * i_next;
                    int i = d;
                    newOne = new _Cell();
                    m_Cells.Insert(indexWholeCell + 1, newOne);
                    post = m_Cells[indexWholeCell];
                    newOne.date0000 = post.date0000 + BDateTimeMisc.UnitTicks_1Day * i;
                    newOne.sharedDayPattern = post.sharedDayPattern;
                    newOne.OffTotalJustBefore = post.OffTotalJustBefore + post.sharedDayPattern.OFFTotalTicks * i;
                    newOne.OffTotalJustBeforeByDay = post.OffTotalJustBeforeByDay + (post.sharedDayPattern.OFFTotalTicks > 0 ? 1 : 0) * i;
                    newOne.OnTotalJustBefore = post.OnTotalJustBefore + post.sharedDayPattern.ONTotalTicks * i;
                    newOne.OnTotalJustBeforeByDay = post.OnTotalJustBeforeByDay + (post.sharedDayPattern.ONTotalTicks > 0 ? 1 : 0) * i;

                    ++indexWholeCell;
                }
            }
            // The position starts at the first day cell of the isolated day, and its event is read
            // from that day cell.
            const Int32 indexDayCell = 0;
            pos.indexWholeCell = (EnumCellIndex)indexWholeCell;
            pos.nIndexLoopInDay = 0;
            pos.indexDayCell = (BitPattern_Day.EnumCellIndex)indexDayCell;
            pos.atDateTime = m_Cells[indexWholeCell].date0000;
            pos.Event = m_Cells[indexWholeCell].dayCELLs(indexDayCell).Event;
            return;
        }
        /// <summary>
        /// Makes sure a cell starts exactly on the day holding atDate0000 and points pos at it.
        /// Unlike _EnsureIndependentDailyBorder, the following days stay in the same cell, so only
        /// one cell is added at most.
        /// </summary>
        private void _EnsureDailyBorder(Int64 atDate0000, ref CALPOSITION pos)
        {
            atDate0000 -= (atDate0000 % BDateTimeMisc.UnitTicks_1Day);
            _Cell newOne;
            if (m_Cells.Count == 0)
            {
                //    0        1
                // [UST] + [LST]
                newOne = new _Cell();
                newOne.date0000 = CELLValue00000000;
                m_Cells.Insert(0, newOne);
                newOne = new _Cell();
                newOne.date0000 = CELLValue7FFFFFFF;
                m_Cells.Add(newOne);
            }
            else
            {
                if (m_Cells[0].date0000 != CELLValue00000000)
                {
                    newOne = new _Cell();
                    newOne.date0000 = CELLValue00000000;
                    m_Cells.Insert(0, newOne);
                }
                if (m_Cells[m_Cells.Count - 1].date0000 != CELLValue7FFFFFFF)
                {
                    newOne = new _Cell();
                    newOne.date0000 = CELLValue7FFFFFFF;
                    m_Cells.Add(newOne);
                }
            }

            int indexWholeCell = _GetFloorIndex(atDate0000);
            int d = (int)((atDate0000 - m_Cells[indexWholeCell].date0000) / BDateTimeMisc.UnitTicks_1Day);
            int nHowManyDays = (int)((m_Cells[indexWholeCell + 1].date0000 - m_Cells[indexWholeCell].date0000) / BDateTimeMisc.UnitTicks_1Day);
            // The day lies inside the cell, so a new cell starts d days in with the totals carried
            // forward by d days; e.g. a cell starting on day 20 and a target of day 23 gives a new
            // cell at day 23.
            if (d != 0)
            {
                // cellの途中の日: その日からcellを切る
                newOne = new _Cell();
                m_Cells.Insert(indexWholeCell + 1, newOne);
                _Cell post = m_Cells[indexWholeCell];
                newOne.date0000 = post.date0000 + BDateTimeMisc.UnitTicks_1Day * d;
                newOne.sharedDayPattern = post.sharedDayPattern;
                newOne.OffTotalJustBefore = post.OffTotalJustBefore + post.sharedDayPattern.OFFTotalTicks * d;
                newOne.OffTotalJustBeforeByDay = post.OffTotalJustBeforeByDay + (post.sharedDayPattern.OFFTotalTicks > 0 ? 1 : 0) * d;
                newOne.OnTotalJustBefore = post.OnTotalJustBefore + post.sharedDayPattern.ONTotalTicks * d;
                newOne.OnTotalJustBeforeByDay = post.OnTotalJustBeforeByDay + (post.sharedDayPattern.ONTotalTicks > 0 ? 1 : 0) * d;

                ++indexWholeCell;
            }
            const Int32 indexDayCell = 0;
            pos.indexWholeCell = (EnumCellIndex)indexWholeCell;
            pos.nIndexLoopInDay = 0;
            pos.indexDayCell = (BitPattern_Day.EnumCellIndex)indexDayCell;
            pos.atDateTime = m_Cells[indexWholeCell].date0000;
            pos.Event = m_Cells[indexWholeCell].sharedDayPattern.dayCELLs(indexDayCell).Event;
            return;
        }
        /// <summary>
        /// Assigns newValue to every day from fromDate0000 through untilDate0000, both included, by
        /// making a cell start on the first day and on the day after the last, then replacing the
        /// pattern of every cell between them. E.g. days 5 to 7 get borders at 5 and 8, and the
        /// cells covering 5, 6 and 7 take newValue.
        /// </summary>
        private void _SetDayPattern(Int64 fromDate0000, Int64 untilDate0000, ReadOnlyBitPattern_Day newValue, bool bCallFinishBitOperation)
        {
            CALPOSITION _pos = default(CALPOSITION);
            CALPOSITION _pos_next = default(CALPOSITION);
            _EnsureDailyBorder(fromDate0000, ref _pos);
            // For an end not before the start, this border lies after the first one, so any
            // insertion happens past _pos's index and _pos stays valid.
            _EnsureDailyBorder(untilDate0000 + BDateTimeMisc.UnitTicks_1Day, ref _pos_next);
            for (int i = (int)_pos.indexWholeCell; i < (int)_pos_next.indexWholeCell; ++i)
            {
                m_Cells[i].sharedDayPattern = newValue;
            }
            if (bCallFinishBitOperation)
            {
                FinishBitOperation();
            }
        }
        /// <summary>
        /// ユーザーが直接呼び出す
        /// </summary>
        public void SetBits(Int64 atDateTimeFrom, Int64 atDateTimeTo, bool bON, bool bCallFinishBitOperation)
        {
            // Turns the time range from atDateTimeFrom up to atDateTimeTo ON or OFF (bON) across
            // days. The end is stepped back one minute to find its day, so an end exactly at
            // midnight stays on the previous day with its time of day taken as a full day; e.g.
            // from day 3 at 22:00 to day 4 at 00:00 changes only day 3, from 22:00 to the end of
            // the day. Each edited end day is split off as its own cell first so neighbouring days
            // keep their patterns.
            Int64 atDate0000From = atDateTimeFrom - (atDateTimeFrom % BDateTimeMisc.UnitTicks_1Day);
            Int64 timeOfDayTicksFrom = atDateTimeFrom % BDateTimeMisc.UnitTicks_1Day;
            long _atDateTimeTo = atDateTimeTo - BDateTimeMisc.UnitTicks_1Minute;
            Int64 atDate0000To = _atDateTimeTo - (_atDateTimeTo % BDateTimeMisc.UnitTicks_1Day);
            // An end at midnight becomes a full day rather than 0, so the Set calls below cover up
            // to the end of the end day.
            Int64 timeOfDayTicksTo = atDateTimeTo % BDateTimeMisc.UnitTicks_1Day == 0 ? BDateTimeMisc.UnitTicks_1Day : atDateTimeTo % BDateTimeMisc.UnitTicks_1Day;
            // A range whose end, stepped back one minute, falls on a day before the start day
            // changes nothing; e.g. a range starting and ending at the same midnight.
            if (atDate0000To < atDate0000From)
            {
                return;
            }

            if (atDate0000From == atDate0000To)
            {
                // ---
                CALPOSITION atPos_From = default(CALPOSITION);
                // Single-day range: the day's pattern is turned into a writable BitPattern_Day,
                // edited and wrapped in a new read-only pattern that is assigned to this cell
                // only.
                _EnsureIndependentDailyBorder(atDate0000From, ref atPos_From);
                BitPattern_Day bpOfDayNew
                    = m_Cells[(int)atPos_From.indexWholeCell].sharedDayPattern.ToBitPattern_Day();
                bpOfDayNew.Set(timeOfDayTicksFrom, timeOfDayTicksTo, bON);
                m_Cells[(int)atPos_From.indexWholeCell].sharedDayPattern
                    = new ReadOnlyBitPattern_Day(bpOfDayNew);

                // phase finish
                if (bCallFinishBitOperation)
                {
                    FinishBitOperation();
                }
                return;
            }
            else
            {
                CALPOSITION atPos_From = default(CALPOSITION);
                // The start day is split off before the end day; the end day's insertions land
                // after the start day's index, so atPos_From stays valid.
                _EnsureIndependentDailyBorder(atDate0000From, ref atPos_From);
                CALPOSITION atPos_To = default(CALPOSITION);
                _EnsureIndependentDailyBorder(atDate0000To, ref atPos_To);
                {
                    // <from>
                    BitPattern_Day bpOfDayNew_From
                        = m_Cells[(int)atPos_From.indexWholeCell].sharedDayPattern.ToBitPattern_Day();
                    // First day: from the start time to the end of the day.
                    bpOfDayNew_From.Set(timeOfDayTicksFrom, BDateTimeMisc.UnitTicks_1Day, bON);
                    m_Cells[(int)atPos_From.indexWholeCell].sharedDayPattern
                        = new ReadOnlyBitPattern_Day(bpOfDayNew_From);
                }
                {
                    // <mid>
                    if ((int)atPos_From.indexWholeCell + 1 < (int)atPos_To.indexWholeCell)
                    {
                        // Every cell strictly between the two edited days becomes all ON or all
                        // OFF as a whole.
                        for (int i = (int)atPos_From.indexWholeCell + 1; i < (int)atPos_To.indexWholeCell; ++i)
                        {
                            m_Cells[i].sharedDayPattern
                                = !bON
                                    ? ReadOnlyBitPattern_Day.AllOFF
                                    : ReadOnlyBitPattern_Day.AllON;
                        }
                    }
                }
                {
                    // <to>
                    BitPattern_Day bpOfDayNew_To
                        = m_Cells[(int)atPos_To.indexWholeCell].sharedDayPattern.ToBitPattern_Day();
                    // Last day: from midnight to the end time.
                    bpOfDayNew_To.Set(0, timeOfDayTicksTo, bON);
                    m_Cells[(int)atPos_To.indexWholeCell].sharedDayPattern
                        = new ReadOnlyBitPattern_Day(bpOfDayNew_To);
                }

                // phase finish
                if (bCallFinishBitOperation)
                {
                    FinishBitOperation();
                }
            }
            return;
        }

        public void SetDayPattern(Int64 fromDate0000, Int64 untilDate0000, ReadOnlyBitPattern_Day newValue, bool bCallFinishBitOperation)
        {
            // The day range is inclusive at both ends.
            _SetDayPattern(fromDate0000, untilDate0000, newValue, bCallFinishBitOperation);
        }
        #endregion

        #region Phase1 関係
        /// <summary>
        /// Bundles the arguments of one Phase1 call for the overload that takes a Record.
        /// </summary>
        public class Record
        {
            public Int64 fromDate0000;      // 検索開始日(UST)
            public Int64 untilDate0000;     // 検索終了日(UST)
            public Int64 fromTime;          // toTimeより小さいこと
            public Int64 toTime;            // fromTimeより大きいこと
            public Int32 dayofweek;         // 検索する曜日
        }
        /// <summary>
        /// Phase1用のみ. Phase2終了時にクリア.
        /// <para>m_Cells からはここに保存された情報は一切取れない.</para>
        /// </summary>
        private class _Phase1Record
        {
            /// <summary>
            /// Shared by the start and finish record of one pair: records are always added in
            /// pairs, so a pair sits at indexes 2k and 2k + 1 and both get ID k, the key Phase2
            /// uses to add the pair to its active set and remove it again.
            /// </summary>
            public Int32 ID;
            /// <summary>
            /// 週の日曜日の日付
            /// </summary>
            public Int64 date0000OnSunday;
            /// <summary>
            /// _EventOffStart / EventOnStart / EventOnFinish / _EventOffFinish
            /// </summary>
            public EnumCalEvent Event;
            /// <summary>
            /// unit == tick
            /// </summary>
            public Int64 fromTime;
            /// <summary>
            /// unit == tick
            /// </summary>
            public Int64 toTime;
            /// <summary>
            /// 曜日ごとの対象フラグ
            /// </summary>
            public bool[] bDayOfWeek = new bool[7];
        }
        /// <summary>
        /// Orders Phase1 records by their week's Sunday and, within one week, by the numeric value
        /// of Event.
        /// </summary>
        private class _ComparerPhase1Record : IComparer<_Phase1Record>
        {
            public int Compare(_Phase1Record x, _Phase1Record y)
            {
                if (x.date0000OnSunday != y.date0000OnSunday)
                {
                    return x.date0000OnSunday <= y.date0000OnSunday ? -1 : 1;
                }
                return (int)x.Event - (int)y.Event;
            }
        }
        public void Initialize()
        {
            // Drops all queued Phase1 records and all cells, leaving the list empty, without
            // sentinels, until Phase2 or FinishBitOperation runs.
            m_Phase1s.Clear();
            this._CleanPhase2();
        }
        void _CleanPhase2()
        {
            m_Cells.Clear();
        }
        /// <summary>
        /// 期間・時刻・曜日の指定を登録する. Phase2 でまとめて反映する.
        /// </summary>
        /// <param name="fromDate0000">検索開始日(UST)</param>
        /// <param name="untilDate0000">検索終了日(UST)</param>
        /// <param name="fromTime">toTimeより小さいこと</param>
        /// <param name="toTime">fromTimeより大きいこと</param>
        /// <param name="dayOfWeek">検索する曜日</param>
        /// <param name="off_on">falseでOFF、trueでON</param>
        public void Phase1(Int64 fromDate0000, Int64 untilDate0000, Int64 fromTime, Int64 toTime, Int32 dayOfWeek, bool off_on)
        {
            // Queues an ON or OFF rule for the time of day fromTime to toTime on the days from
            // fromDate0000 to untilDate0000, on the given weekday (0 to 6) or on every day for
            // other values; m_Cells does not change until Phase2. The range is cut into records
            // keyed by the Sunday of each week: a start record with weekday flags and times, and a
            // finish record one or more weeks later. The first and last partial weeks get their
            // own pairs so their flags can be limited to the days inside the range.
            if (fromTime <= 0) fromTime = 0;
            else fromTime = fromTime % BDateTimeMisc.UnitTicks_1Day;
            if (fromTime > BDateTimeMisc.UnitTicks_1Day - 1)
            {
                fromTime = BDateTimeMisc.UnitTicks_1Day - 1;
            }
            // fromTime ends between 0 and UnitTicks_1Day - 1 and toTime between 1 and a full day;
            // e.g. a toTime of exactly two days becomes 0 after the modulo and is then read as the
            // end of the day.
            if (toTime > 0)
            {
                toTime = toTime % BDateTimeMisc.UnitTicks_1Day;
                if (toTime == 0) toTime = BDateTimeMisc.UnitTicks_1Day;
            }
            if (toTime <= 0) toTime = BDateTimeMisc.UnitTicks_1Day;
            if (toTime > BDateTimeMisc.UnitTicks_1Day) toTime = BDateTimeMisc.UnitTicks_1Day;
            if (toTime < 1) toTime = 1;
            // Empty or inverted time windows add no records; e.g. 18:00 to 06:00 is dropped rather
            // than wrapped past midnight.
            if (fromTime >= toTime)
            {
                return;
            }

            // Both dates are rounded down to a whole number of days.
            fromDate0000 -= fromDate0000 % BDateTimeMisc.UnitTicks_1Day;

            untilDate0000 -= untilDate0000 % BDateTimeMisc.UnitTicks_1Day;
            if (0 <= dayOfWeek && dayOfWeek <= 6)
            {
                // With a weekday, the start moves forward and the end back to the nearest matching
                // day; e.g. a start on weekday 3 with dayOfWeek 1 moves forward (1 - 3 + 7) % 7 =
                // 5 days, and an end on weekday 5 moves back (5 - 1 + 7) % 7 = 4 days.
                fromDate0000 += (dayOfWeek - (int)BDateTimeMisc.DayOfWeek(fromDate0000) + 7) % 7 * BDateTimeMisc.UnitTicks_1Day;
                untilDate0000 -= ((int)BDateTimeMisc.DayOfWeek(untilDate0000) - dayOfWeek + 7) % 7 * BDateTimeMisc.UnitTicks_1Day;
            }
            else
            {
                dayOfWeek = -1;
            }
            // No matching day in the range adds nothing.
            if (fromDate0000 > untilDate0000)
            {
                return;
            }

            // Week keys: each date minus its weekday number in days.
            Int64 fromSunday = fromDate0000 - (int)BDateTimeMisc.DayOfWeek(fromDate0000) * BDateTimeMisc.UnitTicks_1Day;
            Int64 untilSunday = untilDate0000 - (int)BDateTimeMisc.DayOfWeek(untilDate0000) * BDateTimeMisc.UnitTicks_1Day;
            EnumCalEvent eThe1stEvent = !off_on ? EnumCalEvent._EventOffStart : EnumCalEvent.EventOnStart;
            EnumCalEvent eThe2ndEvent = !off_on ? EnumCalEvent._EventOffFinish : EnumCalEvent.EventOnFinish;
            // Range inside one week: one pair, flagging only the matching weekdays from the start
            // day to the end day and finishing the following Sunday.
            if (fromSunday == untilSunday)
            {
                // （0,1)
                Int32 i = m_Phase1s.Count;
                _Phase1Record newRecord = new _Phase1Record();
                newRecord.ID = i / 2;
                newRecord.date0000OnSunday = fromSunday;
                newRecord.Event = eThe1stEvent;
                int j;
                for (j = 0; j < (Int32)BDateTimeMisc.DayOfWeek(fromDate0000); ++j)
                {
                    newRecord.bDayOfWeek[j] = false;
                }
                for (; j <= (Int32)BDateTimeMisc.DayOfWeek(untilDate0000); ++j)
                {
                    newRecord.bDayOfWeek[j] = j == dayOfWeek || dayOfWeek < 0;
                }
                for (; j < 7; ++j)
                {
                    newRecord.bDayOfWeek[j] = false;
                }
                newRecord.fromTime = fromTime;
                newRecord.toTime = toTime;
                m_Phase1s.Add(newRecord);
                i++;
                newRecord = new _Phase1Record();
                newRecord.ID = i / 2;
                newRecord.date0000OnSunday = untilSunday
                                + BDateTimeMisc.UnitTicks_1Week; /* plus one week: right exclusive date */
                newRecord.Event = eThe2ndEvent;
                m_Phase1s.Add(newRecord);
                return;
            }
            else
            {
                // [0,1,2]
                Int32 i = m_Phase1s.Count;
                // Several weeks: the first pair covers the start week from the start day on and
                // finishes one week later.
                _Phase1Record newRecord = new _Phase1Record();
                newRecord.ID = i / 2;
                newRecord.date0000OnSunday = fromSunday;
                newRecord.Event = eThe1stEvent;
                int j;
                for (j = 0; j < (Int32)BDateTimeMisc.DayOfWeek(fromDate0000); ++j)
                {
                    newRecord.bDayOfWeek[j] = false;
                }
                for (; j < 7; ++j)
                {
                    newRecord.bDayOfWeek[j] = j == dayOfWeek || dayOfWeek < 0;
                }
                newRecord.fromTime = fromTime;
                newRecord.toTime = toTime;
                m_Phase1s.Add(newRecord);
                i++;
                newRecord = new _Phase1Record();
                newRecord.ID = i / 2;
                newRecord.date0000OnSunday = fromSunday
                                + BDateTimeMisc.UnitTicks_1Week; /* plus one week: right exclusive date */
                newRecord.Event = eThe2ndEvent;
                m_Phase1s.Add(newRecord);
                // Weeks strictly between the first and last get one pair flagging all matching
                // weekdays, from the second week's Sunday to the last week's Sunday; with just two
                // weeks it is skipped. E.g. a start in week W0 and an end in W3 give pairs W0 to
                // W1, W1 to W3 and W3 to W4.
                if (fromSunday + BDateTimeMisc.UnitTicks_1Week < untilSunday)
                {
                    i = m_Phase1s.Count;
                    newRecord = new _Phase1Record();
                    newRecord.ID = i / 2;
                    newRecord.date0000OnSunday = fromSunday
                                    + BDateTimeMisc.UnitTicks_1Week; /* plus one week: right exclusive date */
                    newRecord.Event = eThe1stEvent;
                    for (j = 0; j < 7; ++j)
                    {
                        newRecord.bDayOfWeek[j] = j == dayOfWeek || dayOfWeek < 0;
                    }
                    newRecord.fromTime = fromTime;
                    newRecord.toTime = toTime;
                    m_Phase1s.Add(newRecord);
                    i++;
                    newRecord = new _Phase1Record();
                    newRecord.ID = i / 2;
                    newRecord.date0000OnSunday = untilSunday;
                    newRecord.Event = eThe2ndEvent;
                    m_Phase1s.Add(newRecord);
                }
                // The last week's pair flags days up to and including the end day and finishes one
                // week after that Sunday.
                i = m_Phase1s.Count;
                newRecord = new _Phase1Record();
                newRecord.ID = i / 2;
                newRecord.date0000OnSunday = untilSunday;
                newRecord.Event = eThe1stEvent;
                for (j = 0; j <= (Int32)BDateTimeMisc.DayOfWeek(untilDate0000); ++j)
                {
                    newRecord.bDayOfWeek[j] = j == dayOfWeek || dayOfWeek < 0;
                }
                for (; j < 7; ++j)
                {
                    newRecord.bDayOfWeek[j] = false;
                }
                newRecord.fromTime = fromTime;
                newRecord.toTime = toTime;
                m_Phase1s.Add(newRecord);
                i++;
                newRecord = new _Phase1Record();
                newRecord.ID = i / 2;
                newRecord.date0000OnSunday = untilSunday
                                + BDateTimeMisc.UnitTicks_1Week; /* plus one week: right exclusive date */
                newRecord.Event = eThe2ndEvent;
                m_Phase1s.Add(newRecord);
            }
            return;
        }
        /// <summary>
        /// 期間・時刻・曜日の指定を登録する. Phase2 でまとめて反映する.
        /// </summary>
        /// <param name="fromDate0000">[in] 検索開始日(UST)</param>
        /// <param name="untilDate0000">[in] 検索終了日(UST)</param>
        /// <param name="fromTimeTicks">[in] toTimeより小さいこと</param>
        /// <param name="toTimeTicks">[in] fromTimeより大きいこと</param>
        /// <param name="dayOfWeek">[in] 検索する曜日</param>
        /// <param name="off_on">[in] falseでOFF、trueでON</param>
        public void Phase1(DateTime fromDate0000, DateTime untilDate0000, Int64 fromTimeTicks, Int64 toTimeTicks, Int32 dayOfWeek, bool off_on)
        {
            // Dates enter as DateTime.Ticks, the same tick scale the ordinal lookups turn back
            // into DateTime values.
            Phase1(fromDate0000.Ticks, untilDate0000.Ticks, fromTimeTicks, toTimeTicks, dayOfWeek, off_on);
        }
        public void Phase1(ref Record record, bool off_on)
        {
            Phase1(
                record.fromDate0000,
                record.untilDate0000,
                record.fromTime,
                record.toTime,
                record.dayofweek,
                off_on
            );
        }
        /// <summary>
        /// Rebuilds m_Cells from the queued Phase1 records. After sorting by week, records sharing
        /// a Sunday are applied together: start records enter an active set keyed by ID, finish
        /// records leave it. The active set then yields seven day patterns, one per weekday, built
        /// with BitPattern_Day's own Phase1/Phase2 from every active record flagged for that
        /// weekday, and these are laid out for every week until the next group's Sunday.
        /// FinishBitOperation then adds sentinels, merges equal runs and fills the totals, and the
        /// queue is emptied.
        /// </summary>
        public void Phase2()
        {
            this._CleanPhase2();

            // With nothing queued the result is just the two sentinel cells.
            if (ReferenceEquals(m_Phase1s, null) || m_Phase1s.Count == 0)
            {
                FinishBitOperation();
                return;
            }
            // A group's records are all applied before any pattern is built, and a pair's finish
            // always lies in a later week than its start, so the order inside a group does not
            // change the active set.
            m_Phase1s.Sort(new _ComparerPhase1Record());

            // Holds every pair whose start has been reached and whose finish has not; only start
            // records are stored.
            Dictionary<int, BitPattern_Whole._Phase1Record> activeRecords = new Dictionary<int, BitPattern_Whole._Phase1Record>();
            BitPattern_Day workDayPattern = new BitPattern_Day();
            int indexCurrent = 0;
            int nPhase1sCount = m_Phase1s.Count;
            do
            {
                // 同じ日曜日のレコードをまとめて反映する
                int indexNext = indexCurrent;
                // Collects the run of records with the same Sunday as indexCurrent; indexNext ends
                // at the first record of the next group or at the end.
                for (; indexNext < nPhase1sCount
                        && m_Phase1s[indexCurrent].date0000OnSunday == m_Phase1s[indexNext].date0000OnSunday;
                    ++indexNext)
                {
                    switch (m_Phase1s[indexNext].Event)
                    {
                        case EnumCalEvent._EventOffStart:
                        case EnumCalEvent.EventOnStart:
                            activeRecords.Add(m_Phase1s[indexNext].ID, m_Phase1s[indexNext]);
                            break;
                        case EnumCalEvent.EventOnFinish:
                        case EnumCalEvent._EventOffFinish:
                            activeRecords.Remove(m_Phase1s[indexNext].ID);
                            break;
                    }
                }
                // The seven patterns are rebuilt from scratch for each group, so a weekday's
                // pattern can only change at a group's Sunday.
                ReadOnlyBitPattern_Day[] phase2_dayPattern = new ReadOnlyBitPattern_Day[7];
                for (int i = 0; i < 7; ++i)
                {
                    workDayPattern.Initialize();
                    foreach (_Phase1Record activeRecord in activeRecords.Values)
                    {
                        if (activeRecord.bDayOfWeek[i])
                        {
                            // A record adds ON for an EventOnStart record and OFF for an
                            // _EventOffStart record.
                            workDayPattern.Phase1(activeRecord.fromTime, activeRecord.toTime, activeRecord.Event == EnumCalEvent.EventOnStart);
                        }
                    }
                    workDayPattern.Phase2();
                    phase2_dayPattern[i] = new ReadOnlyBitPattern_Day(workDayPattern);
                }

                Int64 currentSunday = m_Phase1s[indexCurrent].date0000OnSunday;
                // The last group has no following Sunday, so its patterns fill one week.
                Int64 untilSunday
                    = indexNext < nPhase1sCount
                        ? m_Phase1s[indexNext].date0000OnSunday
                        : currentSunday + BDateTimeMisc.UnitTicks_1Week;
                for (; currentSunday < untilSunday; currentSunday += BDateTimeMisc.UnitTicks_1Week)
                {
                    for (int i = 0; i < 7; ++i)
                    {
                        // Each weekday's pattern is a separate object, so the reference test below
                        // adds a cell for every day; runs of equal patterns are merged later by
                        // _MergeCell through Equals.
                        if (m_Cells.Count == 0)
                        {
                            _Cell cell = new _Cell();
                            cell.date0000 = currentSunday + BDateTimeMisc.UnitTicks_1Day * i;
                            cell.sharedDayPattern = phase2_dayPattern[i];
                            m_Cells.Add(cell);
                        }
                        else if (!object.ReferenceEquals(m_Cells[m_Cells.Count - 1].sharedDayPattern, phase2_dayPattern[i]))
                        {
                            _Cell cell = new _Cell();
                            cell.date0000 = currentSunday + BDateTimeMisc.UnitTicks_1Day * i;
                            cell.sharedDayPattern = phase2_dayPattern[i];
                            m_Cells.Add(cell);
                        }
                    }
                }
                indexCurrent = indexNext;
            } while (indexCurrent < nPhase1sCount);
            FinishBitOperation();
            m_Phase1s.Clear();
        }

        #endregion

        #region properties
        /// <summary>
        /// Exposes cells to other code in the assembly; the enum overload takes the index values
        /// stored in a CALPOSITION.
        /// </summary>
        internal _Cell wholeCELLs(int index)
        {
            return m_Cells[index];
        }
        internal _Cell wholeCELLs(EnumCellIndex index)
        {
            return m_Cells[(Int32)index];
        }
        internal int wholeCELLCount
        {
            get
            {
                return this.m_Cells.Count;
            }
        }
        #endregion

        #region 初期化系の関数、プログラム使用環境の確認は出来ない
        /// <summary>
        /// One run of days sharing a day pattern, covering the days from date0000 up to, but not
        /// including, the next cell's date0000. The four totals hold OFF ticks, OFF days, ON ticks
        /// and fully ON days accumulated over all earlier cells; _CalcOnOffTotal fills them and the
        /// split code carries them forward.
        /// </summary>
        internal class _Cell
        {
            public Int64 date0000;
            public ReadOnlyBitPattern_Day sharedDayPattern;
            public Int64 OffTotalJustBefore;
            /// <summary>
            /// Counts earlier days with any OFF time, while OnTotalJustBeforeByDay counts earlier
            /// days that are ON for the whole day, as _CalcOnOffTotal computes them.
            /// </summary>
            public Int32 OffTotalJustBeforeByDay;
            public Int64 OnTotalJustBefore;
            public Int32 OnTotalJustBeforeByDay;

            /// <summary>
            /// A new cell gets a fresh default day pattern and zero totals; callers set date0000.
            /// </summary>
            public _Cell()
            {
                date0000 = 0;
                sharedDayPattern = new ReadOnlyBitPattern_Day();
                OffTotalJustBefore = 0;
                OffTotalJustBeforeByDay = 0;
                OnTotalJustBefore = 0;
                OnTotalJustBeforeByDay = 0;
            }
            /// <summary>
            /// Copies every field; the day pattern is assigned by reference, so the copy and the
            /// source share one pattern object.
            /// </summary>
            public _Cell(_Cell other)
            {
                date0000 = other.date0000;
                sharedDayPattern = other.sharedDayPattern;
                OffTotalJustBefore = other.OffTotalJustBefore;
                OffTotalJustBeforeByDay = other.OffTotalJustBeforeByDay;
                OnTotalJustBefore = other.OnTotalJustBefore;
                OnTotalJustBeforeByDay = other.OnTotalJustBeforeByDay;
            }
            /// <summary>
            /// Copies the same fields as the copy constructor, including the shared day pattern
            /// reference.
            /// </summary>
            public void DeepCopyFrom(_Cell other)
            {
                date0000 = other.date0000;
                sharedDayPattern = other.sharedDayPattern;
                OffTotalJustBefore = other.OffTotalJustBefore;
                OffTotalJustBeforeByDay = other.OffTotalJustBeforeByDay;
                OnTotalJustBefore = other.OnTotalJustBefore;
                OnTotalJustBeforeByDay = other.OnTotalJustBeforeByDay;
            }

            #region properties
            public BitPattern_Day._Cell dayCELLs(int index)
            {
                return this.sharedDayPattern.dayCELLs(index);
            }
            public BitPattern_Day._Cell dayCELLs(BitPattern_Day.EnumCellIndex index)
            {
                return this.sharedDayPattern.dayCELLs(index);
            }
            public int dayCELLCount
            {
                get
                {
                    return this.sharedDayPattern.dayCELLCount;
                }
            }
            #endregion
        }
        /// <summary>
        /// Cell index as stored in a CALPOSITION; Error (-1) marks a position on no cell, and other
        /// values are list indexes cast to this type.
        /// </summary>
        public enum EnumCellIndex : int
        {
            Error = -1,
            Index0 = 0,
        };
        /// <summary>
        /// Starts with no cells, for which the hash is -1; cells and sentinels appear only after
        /// Phase2, FinishBitOperation or an edit.
        /// </summary>
        public BitPattern_Whole()
        {
            this.m_Cells = new List<_Cell>();
            this.m_Phase1s = new List<_Phase1Record>();
            this.m_uHashValue = 0;
            this._RecalcHashValue();
        }
        /// <summary>
        /// Each cell is copied but shares its day pattern object with the source.
        /// </summary>
        public BitPattern_Whole(BitPattern_Whole other)
        {
            this.m_Cells = new List<_Cell>();
            for (int i = 0; i < other.m_Cells.Count; ++i)
            {
                this.m_Cells.Add(new _Cell(other.m_Cells[i]));
            }

            // The list is new, but the queued record objects themselves are shared with the
            // source.
            this.m_Phase1s = new List<_Phase1Record>();
            for (int i = 0; i < other.m_Phase1s.Count; ++i)
            {
                this.m_Phase1s.Add(other.m_Phase1s[i]);
            }
            this.m_uHashValue = other.m_uHashValue;
        }
        public BitPattern_Whole(bool bFalseForAllOFF_TrueForAllON)
        {
            this.m_Cells = new List<_Cell>();
            this.m_Phase1s = new List<_Phase1Record>();
            this.m_uHashValue = 0;
            // false gives just the sentinel cells from an empty Phase2; true queues one rule that
            // is ON from midnight to the end of the day on every day from MinTicks0000 to
            // MaxTicks0000 and builds it.
            if (!bFalseForAllOFF_TrueForAllON)
            {
                Phase2();
            }
            else
            {
                Phase1(BDateTimeMisc.MinTicks0000, BDateTimeMisc.MaxTicks0000, 0, BDateTimeMisc.UnitTicks_1Day, -1, true);
                Phase2();
            }
        }
        public object Clone()
        {
            return new BitPattern_Whole(this);
        }
        public bool IsON(Int64 atDateTime)
        {
            // Looks up the cell holding atDateTime and asks its day pattern about the time of day;
            // needs at least one cell.
            int indexWholeCell = this._GetFloorIndex(atDateTime);
            return m_Cells[indexWholeCell].sharedDayPattern.IsON(atDateTime % BDateTimeMisc.UnitTicks_1Day);
        }
        public bool IsON(ref CALPOSITION pos)
        {
            // Uses the day cell stored in pos: true only when that day cell's event is
            // EventOnStart, false for Error positions.
            if (pos.indexWholeCell == BitPattern_Whole.EnumCellIndex.Error)
            {
                return false;
            }
            if (pos.indexDayCell == BitPattern_Day.EnumCellIndex.Error)
            {
                return false;
            }
            if (EnumCalEvent.EventOnStart == this.wholeCELLs(pos.indexWholeCell).dayCELLs(pos.indexDayCell).Event)
            {
                return true;
            }
            return false;
        }
        public bool IsONWholeDay(Int64 atDateTime)
        {
            // True when the cell holding atDateTime has no OFF ticks in its day pattern; the time
            // of day is not used.
            int indexWholeCell = this._GetFloorIndex(atDateTime);
            if (m_Cells[indexWholeCell].sharedDayPattern.OFFTotalTicks == 0)
            {
                return true;
            }
            return false;
        }
        public bool IsONWholeDay(ref CALPOSITION pos)
        {
            if (pos.indexWholeCell == BitPattern_Whole.EnumCellIndex.Error)
            {
                return false;
            }
            if (pos.indexDayCell == BitPattern_Day.EnumCellIndex.Error)
            {
                return false;
            }
            if (this.wholeCELLs(pos.indexWholeCell).sharedDayPattern.OFFTotalTicks == 0)
            {
                return true;
            }
            return false;
        }
        public void DeepCopyFrom(BitPattern_Whole other)
        {
            // Replaces this pattern's cells with copies of other's, sharing day pattern objects,
            // and takes its hash; copying from itself does nothing. This instance's queued Phase1
            // records are kept and other's are not copied.
            if (object.ReferenceEquals(this, other))
            {
                return;
            }
            this._CleanPhase2();

            this.m_Cells.Clear();

            for (int i = 0; i < other.m_Cells.Count; ++i)
            {
                this.m_Cells.Add(new _Cell(other.m_Cells[i]));
            }

            this.m_uHashValue = other.m_uHashValue;
        }
        #endregion

        #region comparer, hash, operator
        public override int GetHashCode()
        {
            return this.m_uHashValue;
        }
        public static int Compare(BitPattern_Whole a, BitPattern_Whole b)
        {
            // Orders by cell count, then by each cell's start date, then by
            // ReadOnlyBitPattern_Day.Compare of the patterns; null sorts first. Totals and hash
            // are not compared.
            if (object.ReferenceEquals(a, b))
            {
                return 0;
            }
            if (object.ReferenceEquals(a, null) || object.ReferenceEquals(b, null))
            {
                return object.ReferenceEquals(a, null) ? -1 : 1;
            }
            if (a.m_Cells.Count != b.m_Cells.Count)
            {
                return a.m_Cells.Count - b.m_Cells.Count;
            }
            for (int i = 0, nCellMax = a.m_Cells.Count; i < nCellMax; ++i)
            {
                if (a.m_Cells[i].date0000 != b.m_Cells[i].date0000)
                {
                    return a.m_Cells[i].date0000 > b.m_Cells[i].date0000 ? 1 : -1;
                }
                int result = ReadOnlyBitPattern_Day.Compare(a.m_Cells[i].sharedDayPattern, b.m_Cells[i].sharedDayPattern);
                if (result != 0)
                {
                    return result;
                }
            }
            return 0;
        }
        public bool Equals(BitPattern_Whole other)
        {
            if (Compare(this, other) != 0)
            {
                return false;
            }
            return true;
        }
        public override bool Equals(object obj)
        {
            // An object that is not a BitPattern_Whole becomes null and so compares unequal.
            if (Compare(this, obj as BitPattern_Whole) != 0)
            {
                return false;
            }
            return true;
        }
        public void Dump()
        {
        }
        void _CalcOnOffTotal()
        {
            // Fills the running totals from the first cell forward: cell 0 starts at zero, and
            // each later cell adds the previous cell's daily amounts times the days between the
            // two start dates. E.g. a cell at day 0 whose pattern has 6 hours OFF and 18 hours ON,
            // followed by a cell at day 3, gives the second cell 18 hours OFF, 3 OFF days, 54
            // hours ON and 0 fully ON days.
            _Cell current = null;
            _Cell prev = null;
            int i = 0;
            int nCellMax = this.m_Cells.Count;
            while (i < nCellMax)
            {
                current = this.m_Cells[i];

                if (i == 0)
                {
                    current.OffTotalJustBefore = 0;
                    current.OffTotalJustBeforeByDay = 0;
                    current.OnTotalJustBefore = 0;
                    current.OnTotalJustBeforeByDay = 0;
                }
                else
                {
                    Int32 nHowManyDays = (Int32)((current.date0000 - prev.date0000) / BDateTimeMisc.UnitTicks_1Day);
                    current.OffTotalJustBefore
                        = prev.OffTotalJustBefore
                            + prev.sharedDayPattern.OFFTotalTicks * nHowManyDays;
                    // A day counts toward the OFF day total when it contains any OFF time.
                    current.OffTotalJustBeforeByDay
                        = prev.OffTotalJustBeforeByDay
                            + (prev.sharedDayPattern.OFFTotalTicks == 0 ? 0 : nHowManyDays);
                    current.OnTotalJustBefore
                        = prev.OnTotalJustBefore
                            + prev.sharedDayPattern.ONTotalTicks * nHowManyDays;
                    // A day counts toward the ON day total only when it is ON for the whole day.
                    current.OnTotalJustBeforeByDay
                        = prev.OnTotalJustBeforeByDay
                            + (prev.sharedDayPattern.ONTotalTicks == BDateTimeMisc.UnitTicks_1Day ? nHowManyDays : 0);
                }

                ++i;
                prev = current;
            }
        }
        private void _MergeCell()
        {
            // Removes cells whose pattern Equals that of the cell starting the run, so
            // neighbouring cells differ. The last cell is never compared or removed, keeping the
            // end sentinel's date. E.g. patterns P, P, P, Q, end become P, Q, end.
            for (int i = 0; i < m_Cells.Count - 1 - 1; ++i)
            {
                int nHowManyDays = 0;
                // Counts the following cells, stopping before the last cell, whose pattern equals
                // cell i; they are then removed with one RemoveRange.
                while (i + 1 + nHowManyDays <= m_Cells.Count - 1 - 1)
                {
                    if (!m_Cells[i].sharedDayPattern.Equals(m_Cells[i + 1 + nHowManyDays].sharedDayPattern))
                    {
                        break;
                    }
                    ++nHowManyDays;
                }
                if (nHowManyDays > 0)
                {
                    m_Cells.RemoveRange(i + 1, nHowManyDays);
                }
            }
        }
        private void _RecalcHashValue()
        {
            // Mixes the cell count with the last cell's OFF tick and OFF day totals, reduced
            // modulo UInt32.MaxValue and cast to int; an empty list gives -1. It reads the totals,
            // so it has to run after _CalcOnOffTotal.
            if (this.m_Cells.Count > 0)
            {
                this.m_uHashValue
                    = (Int32)((UInt64)(
                        (((Int64)this.m_Cells.Count << 32)
                            | (
                                this.m_Cells[this.m_Cells.Count - 1].OffTotalJustBefore << 16
                            )
                        ) ^ this.m_Cells[this.m_Cells.Count - 1].OffTotalJustBeforeByDay
                      ) % UInt32.MaxValue);
            }
            else
            {
                this.m_uHashValue = -1;
            }
        }
        public void FinishBitOperation()
        {
            // Brings the cells into the form the queries need: sentinel cells at both ends, equal
            // neighbours merged, running totals recomputed and the hash refreshed. The order
            // matters, since the totals are computed on the merged list and the hash reads the
            // totals. Edits made with bCallFinishBitOperation false leave the list unmerged with
            // stale totals until this runs.
            _Cell newOne;
            if (m_Cells.Count == 0)
            {
                //    0        1
                // [UST] + [LST]
                newOne = new _Cell();
                newOne.date0000 = CELLValue00000000;
                m_Cells.Insert(0, newOne);
                newOne = new _Cell();
                newOne.date0000 = CELLValue7FFFFFFF;
                m_Cells.Add(newOne);
            }
            else
            {
                if (m_Cells[0].date0000 != CELLValue00000000)
                {
                    newOne = new _Cell();
                    newOne.date0000 = CELLValue00000000;
                    m_Cells.Insert(0, newOne);
                }
                if (m_Cells[m_Cells.Count - 1].date0000 != CELLValue7FFFFFFF)
                {
                    newOne = new _Cell();
                    newOne.date0000 = CELLValue7FFFFFFF;
                    m_Cells.Add(newOne);
                }
            }

            this._MergeCell();
            this._CalcOnOffTotal();
            this._RecalcHashValue();
        }
        #endregion

        /// <summary>
        /// 2012-12-16 ベクトル変換用に使用中
        /// </summary>
        public Int64 GetDateFromOrdinalON24Day(int year1900_3500, int month1_12, int iOrdinal1_N, bool bCountFromEndOfMonth)
        {
            DateTime restDay;
            // Returns the date of the iOrdinal1_N-th fully ON day of the month, counted from the
            // 1st or, with bCountFromEndOfMonth, back from the month's end, or -1 when that day is
            // outside the month. The month's 1st, or the next month's 1st, is turned into the
            // count of earlier fully ON days, and that count plus or minus the ordinal is mapped
            // back to a date with e_or_l 1.
            if (!bCountFromEndOfMonth)
            {
                restDay = new DateTime(year1900_3500, month1_12, 1);
                // E.g. with 40 fully ON days before the 1st and iOrdinal1_N 2, count 41 is looked
                // up, which is the second fully ON day on or after the 1st.
                restDay = new DateTime(this.ON_OFFSETByDay2TIME(this.TIME2ON_OFFSETByDay(restDay.Ticks) + iOrdinal1_N - 1, 1));
                if (restDay.Year == year1900_3500 && restDay.Month == month1_12)
                {
                    return restDay.Ticks;
                }
                return -1;
            }
            else
            {
                restDay = new DateTime(year1900_3500, month1_12, 1);
                restDay = restDay.AddMonths(1);
                // Counting back: with 60 fully ON days before the next month's 1st and iOrdinal1_N
                // 1, count 59 is the last fully ON day before that date.
                restDay = new DateTime(this.ON_OFFSETByDay2TIME(this.TIME2ON_OFFSETByDay(restDay.Ticks) - iOrdinal1_N, 1));
                if (restDay.Year == year1900_3500 && restDay.Month == month1_12)
                {
                    return restDay.Ticks;
                }
                return -1;
            }
        }
        /// <summary>
        /// 2012-12-16 ベクトル変換用に使用中
        /// </summary>
        public Int64 GetDateFromOrdinalNotON24Day(int year1900_3500, int month1_12, int iOrdinal1_N, bool bCountFromEndOfMonth)
        {
            DateTime busyDay;
            // Same lookup as GetDateFromOrdinalON24Day, but counting days that contain any OFF
            // time.
            if (!bCountFromEndOfMonth)
            {
                busyDay = new DateTime(year1900_3500, month1_12, 1);
                busyDay = new DateTime(this.OFF_OFFSETByDay2TIME(this.TIME2OFF_OFFSETByDay(busyDay.Ticks) + iOrdinal1_N - 1, 1));
                if (busyDay.Year == year1900_3500 && busyDay.Month == month1_12)
                {
                    return busyDay.Ticks;
                }
                return -1;
            }
            else
            {
                busyDay = new DateTime(year1900_3500, month1_12, 1);
                busyDay = busyDay.AddMonths(1);
                busyDay = new DateTime(this.OFF_OFFSETByDay2TIME(this.TIME2OFF_OFFSETByDay(busyDay.Ticks) - iOrdinal1_N, 1));
                if (busyDay.Year == year1900_3500 && busyDay.Month == month1_12)
                {
                    return busyDay.Ticks;
                }
                return -1;
            }
        }
        /// <summary>
        /// 指定された日付以降の指定された日数分(nHowManyDays)の日パターンを返す.
        /// </summary>
        public void GetBitPattern_Days(out ReadOnlyBitPattern_Day[] Answers, Int64 fromDate0000, int nHowManyDays)
        {
            // Fills Answers with the day pattern of each of nHowManyDays consecutive days from
            // fromDate0000, walking cell by cell from the day offset inside the floor cell.
            fromDate0000 -= (fromDate0000 % BDateTimeMisc.UnitTicks_1Day);
            CALPOSITION pos = default(CALPOSITION);
            Answers = new ReadOnlyBitPattern_Day[nHowManyDays];
            pos.indexWholeCell = (EnumCellIndex)this._GetFloorIndex(fromDate0000);
            pos.nIndexLoopInDay = (Int32)((fromDate0000 - this.wholeCELLs(pos.indexWholeCell).date0000) / BDateTimeMisc.UnitTicks_1Day);
            int workCounter = 0;
            // The walk stops before the last cell, which has no following cell to measure its
            // length.
            while ((int)pos.indexWholeCell < this.wholeCELLCount - 1 && workCounter < nHowManyDays)
            {
                Int32 nHowManyDays_InSameCell = (Int32)((this.wholeCELLs(pos.indexWholeCell + 1).date0000
                                                    - this.wholeCELLs(pos.indexWholeCell).date0000) / BDateTimeMisc.UnitTicks_1Day);
                while (pos.nIndexLoopInDay < nHowManyDays_InSameCell && workCounter < nHowManyDays)
                {
                    Answers[workCounter++] = this.wholeCELLs(pos.indexWholeCell).sharedDayPattern;
                    ++pos.nIndexLoopInDay;
                }
                pos.nIndexLoopInDay = 0;
                ++pos.indexWholeCell;
            }
            // Days past the walked cells are reported as AllOFF.
            for (; workCounter < nHowManyDays; ++workCounter)
            {
                Answers[workCounter] = ReadOnlyBitPattern_Day.AllOFF;
            }
        }
        public bool FirstBorder(ref CALPOSITION pos)
        {
            // Places pos on the first ON start: the first day of the earliest cell with any ON
            // ticks, at its first day cell whose event is EventOnStart. When only the last cell
            // remains, pos becomes Error and false is returned.
            int indexWholeCell = 0;
            while (indexWholeCell < m_Cells.Count - 1)
            {
                if (m_Cells[indexWholeCell].sharedDayPattern.ONTotalTicks > 0)
                {
                    break;
                }
                ++indexWholeCell;
            }
            if (indexWholeCell >= (m_Cells.Count - 1))
            {
                pos.atDateTime = m_Cells[m_Cells.Count - 1].date0000;
                pos.indexWholeCell = EnumCellIndex.Error;
                pos.nIndexLoopInDay = 0;
                pos.indexDayCell = BitPattern_Day.EnumCellIndex.Error;
                return false;
            }
            else
            {
                pos.indexWholeCell = (EnumCellIndex)indexWholeCell;
                pos.nIndexLoopInDay = 0;
                pos.indexDayCell = BitPattern_Day.EnumCellIndex.Error;
                for (int indexDayCell = 0;
                    indexDayCell < this.wholeCELLs(indexWholeCell).dayCELLCount;
                    ++indexDayCell
                )
                {
                    if (this.wholeCELLs(indexWholeCell).dayCELLs(indexDayCell).Event == EnumCalEvent.EventOnStart)
                    {
                        pos.indexDayCell = (BitPattern_Day.EnumCellIndex)indexDayCell;
                        break;
                    }
                }
                // atDateTime is the cell start, plus whole days (0 here), plus the day cell's
                // start time.
                pos.atDateTime
                    = this.wholeCELLs(pos.indexWholeCell).date0000
                        + BDateTimeMisc.UnitTicks_1Day * pos.nIndexLoopInDay
                        + this.wholeCELLs(pos.indexWholeCell).dayCELLs(pos.indexDayCell).fromTime;
                pos.Event = EnumCalEvent.EventOnStart;
                return true;
            }
        }
        public bool NextBorder(ref CALPOSITION pos)
        {
            // Moves pos to the next change between ON and OFF after the current one, the wanted
            // event being the opposite of the current day cell's event. Cells that stay in the
            // current state all day hold no change and are skipped whole; elsewhere days and day
            // cells are scanned in order, and a day cell with the wanted event counts only if the
            // day cell before it in time has a different event, so a state running on across
            // midnight or a cell border yields no border. If the range ends while ON, a finish is
            // reported at the last cell's date; while OFF, pos becomes Error and false is
            // returned.
            EnumCalEvent prevEvent;
            EnumCalEvent workEvent;
            EnumCalEvent currentEvent;
            if (pos.indexWholeCell == EnumCellIndex.Error)
            {
                return false;
            }
            currentEvent = m_Cells[(int)pos.indexWholeCell].dayCELLs(pos.indexDayCell).Event;
            EnumCalEvent nextEvent
                = currentEvent == EnumCalEvent.EventOnStart
                        ? EnumCalEvent.EventOnFinish
                        : EnumCalEvent.EventOnStart;
            while ((int)pos.indexWholeCell < (m_Cells.Count - 1))
            {
                // Looking for an ON start in an all-OFF cell, or an ON finish in an all-ON cell,
                // cannot succeed inside that cell.
                if ((nextEvent == EnumCalEvent.EventOnStart && m_Cells[(int)pos.indexWholeCell].sharedDayPattern.OFFTotalTicks == BDateTimeMisc.UnitTicks_1Day)
                    || (nextEvent == EnumCalEvent.EventOnFinish && m_Cells[(int)pos.indexWholeCell].sharedDayPattern.ONTotalTicks == BDateTimeMisc.UnitTicks_1Day)
                )
                {
                    // 一日中同じ状態のcellには境界がない
                    pos.nIndexLoopInDay = 0;
                    pos.indexDayCell = BitPattern_Day.EnumCellIndex.Index0;
                }
                else
                {
                    Int32 nHowManyDays
                        = (Int32)((this.wholeCELLs(pos.indexWholeCell + 1).date0000 - this.wholeCELLs(pos.indexWholeCell).date0000) / BDateTimeMisc.UnitTicks_1Day);
                    while (pos.nIndexLoopInDay < nHowManyDays)
                    {
                        // Day cells are scanned up to dayCELLCount - 2; the walkers never treat
                        // the last day cell of a day pattern as a segment.
                        while ((int)pos.indexDayCell < this.wholeCELLs(pos.indexWholeCell).dayCELLCount - 1)
                        {
                            workEvent = m_Cells[(int)pos.indexWholeCell].dayCELLs(pos.indexDayCell).Event;
                            if (workEvent == nextEvent)
                            {
                                // false means nothing lies before this day cell, which counts as a
                                // change.
                                if (!this._GetEventOf1MinuteBefore(ref pos, out prevEvent) || prevEvent != nextEvent)
                                {
                                    pos.atDateTime
                                        = this.wholeCELLs(pos.indexWholeCell).date0000
                                            + BDateTimeMisc.UnitTicks_1Day * pos.nIndexLoopInDay
                                            + this.wholeCELLs(pos.indexWholeCell).dayCELLs(pos.indexDayCell).fromTime;
                                    pos.Event = nextEvent;
                                    return true;
                                }
                            }
                            ++pos.indexDayCell;
                        }
                        pos.indexDayCell = BitPattern_Day.EnumCellIndex.Index0;
                        ++pos.nIndexLoopInDay;
                    }
                    pos.nIndexLoopInDay = 0;
                }
                ++pos.indexWholeCell;
            }
            if (nextEvent == EnumCalEvent.EventOnStart)
            {
                pos.indexWholeCell = EnumCellIndex.Error;
                return false;
            }
            else
            {
                pos.atDateTime = m_Cells[m_Cells.Count - 1].date0000;
                pos.Event = nextEvent;
                return true;
            }
        }
        public bool LastBorder(ref CALPOSITION pos)
        {
            // Places pos on the final ON finish. Walking backwards, it stops at the last cell with
            // ON ticks, or at a cell right after one with ON ticks, since an ON run ending at
            // midnight finishes where the next cell begins. If that cell is all OFF, the finish is
            // its start when the day cell before it is not an EventOnFinish; otherwise the search
            // moves one cell back. The finish is then placed on the cell's last day, at the day
            // cell that the day pattern's _AdjustIndex picks from dayCELLCount - 2.
            int indexWholeCell = (m_Cells.Count - 1);
            while (indexWholeCell >= 0)
            {
                if (m_Cells[indexWholeCell].sharedDayPattern.ONTotalTicks > 0)
                {
                    break;
                }
                if (indexWholeCell > 0)
                {
                    if (m_Cells[indexWholeCell - 1].sharedDayPattern.ONTotalTicks > 0)
                    {
                        break;
                    }
                }
                --indexWholeCell;
            }
            if (indexWholeCell < 0)
            {
                pos.indexWholeCell = EnumCellIndex.Error;
                pos.nIndexLoopInDay = 0;
                pos.indexDayCell = BitPattern_Day.EnumCellIndex.Error;
                pos.atDateTime = m_Cells[0].date0000;
                pos.Event = EnumCalEvent.EventOnFinish;
                return false;
            }
            if (m_Cells[indexWholeCell].sharedDayPattern.OFFTotalTicks == BDateTimeMisc.UnitTicks_1Day)
            {
                pos.indexWholeCell = (EnumCellIndex)indexWholeCell;
                pos.nIndexLoopInDay = 0;
                pos.indexDayCell = BitPattern_Day.EnumCellIndex.Index0;
                EnumCalEvent prevEvent;
                // prevEvent is the event of the day cell just before this cell's first one.
                if (this._GetEventOf1MinuteBefore(ref pos, out prevEvent) && prevEvent != EnumCalEvent.EventOnFinish)
                {
                    pos.indexWholeCell = (EnumCellIndex)indexWholeCell;
                    pos.nIndexLoopInDay = 0;
                    pos.indexDayCell = BitPattern_Day.EnumCellIndex.Index0;
                    pos.atDateTime = this.wholeCELLs(pos.indexWholeCell).date0000;
                    pos.Event = EnumCalEvent.EventOnFinish;
                    return true;
                }
                else
                {
                    --indexWholeCell;
                    if (indexWholeCell < 0)
                    {
                        pos.indexWholeCell = EnumCellIndex.Error;
                        pos.nIndexLoopInDay = 0;
                        pos.indexDayCell = BitPattern_Day.EnumCellIndex.Error;
                        pos.atDateTime = this.wholeCELLs(0).date0000;
                        pos.Event = EnumCalEvent.EventOnFinish;
                        return false;
                    }
                }
            }
            pos.indexWholeCell = (EnumCellIndex)indexWholeCell;
            // The last cell has no following cell to measure, so its day index is 0.
            if (indexWholeCell == m_Cells.Count - 1)
            {
                pos.nIndexLoopInDay = 0;
            }
            else
            {
                Int32 nHowManyDays
                    = (Int32)((this.wholeCELLs((Int32)pos.indexWholeCell + 1).date0000
                                - this.wholeCELLs((Int32)pos.indexWholeCell).date0000) / BDateTimeMisc.UnitTicks_1Day);
                pos.nIndexLoopInDay = nHowManyDays - 1;
            }
            Int32 dayCELLLoopIdx = this.wholeCELLs(indexWholeCell).dayCELLCount - 1 - 1;
            this.wholeCELLs(indexWholeCell).sharedDayPattern._AdjustIndex(ref dayCELLLoopIdx);
            pos.indexDayCell = (BitPattern_Day.EnumCellIndex)dayCELLLoopIdx;
            pos.atDateTime = this.wholeCELLs((Int32)pos.indexWholeCell).date0000 + BDateTimeMisc.UnitTicks_1Day * pos.nIndexLoopInDay + this.wholeCELLs(indexWholeCell).dayCELLs(pos.indexDayCell).fromTime;
            pos.Event = EnumCalEvent.EventOnFinish;
            return true;
        }
        public bool PrevBorder(ref CALPOSITION pos)
        {
            // Moves pos back to the previous change between ON and OFF, mirroring NextBorder: the
            // wanted event is the opposite of the current one, days and day cells are scanned
            // backwards, and a match counts only when the day cell before it has a different
            // event. A cell that stays in the current state all day is skipped when the cell
            // before it does too; otherwise its scan starts at the first day cell, where a change
            // at its midnight can be. Running off the start returns false with atDateTime 0.
            EnumCalEvent prevEvent;
            EnumCalEvent workEvent;
            EnumCalEvent currentEvent;
            if (pos.indexWholeCell == EnumCellIndex.Error)
            {
                return false;
            }
            currentEvent = this.wholeCELLs(pos.indexWholeCell).dayCELLs(pos.indexDayCell).Event;
            EnumCalEvent nextEvent
                = currentEvent == EnumCalEvent.EventOnStart
                        ? EnumCalEvent.EventOnFinish
                        : EnumCalEvent.EventOnStart;
            while (pos.indexWholeCell >= 0)
            {
                bool bSkipToPrevCell = false;
                if (nextEvent == EnumCalEvent.EventOnStart)
                {
                    if (m_Cells[(int)pos.indexWholeCell].sharedDayPattern.OFFTotalTicks == BDateTimeMisc.UnitTicks_1Day)
                    {
                        if (pos.indexWholeCell > 0 && m_Cells[(int)pos.indexWholeCell - 1].sharedDayPattern.OFFTotalTicks == BDateTimeMisc.UnitTicks_1Day)
                        {
                            bSkipToPrevCell = true;
                        }
                        else
                        {
                            pos.nIndexLoopInDay = 0;
                            pos.indexDayCell = BitPattern_Day.EnumCellIndex.Index0;
                        }
                    }
                }
                else if (nextEvent == EnumCalEvent.EventOnFinish && m_Cells[(int)pos.indexWholeCell].sharedDayPattern.ONTotalTicks == BDateTimeMisc.UnitTicks_1Day)
                {
                    if (pos.indexWholeCell > 0 && m_Cells[(int)pos.indexWholeCell - 1].sharedDayPattern.ONTotalTicks == BDateTimeMisc.UnitTicks_1Day)
                    {
                        bSkipToPrevCell = true;
                    }
                    else
                    {
                        pos.nIndexLoopInDay = 0;
                        pos.indexDayCell = BitPattern_Day.EnumCellIndex.Index0;
                    }
                }
                // Skipping lands on the previous cell's last day and its last scanned day cell.
                if (bSkipToPrevCell)
                {
                    // 一日中同じ状態が前のcellまで続く場合は前のcellへ
                    pos.indexDayCell
                        = (BitPattern_Day.EnumCellIndex)(this.wholeCELLs((Int32)pos.indexWholeCell - 1).dayCELLCount - 1 - 1);
                    Int32 nHowManyDaysSkip
                        = (Int32)((m_Cells[(int)pos.indexWholeCell].date0000 - m_Cells[(int)pos.indexWholeCell - 1].date0000) / BDateTimeMisc.UnitTicks_1Day);
                    pos.nIndexLoopInDay = nHowManyDaysSkip - 1;
                    --pos.indexWholeCell;
                    continue;
                }
                while (pos.nIndexLoopInDay >= 0)
                {
                    while (pos.indexDayCell >= 0)
                    {
                        workEvent = this.wholeCELLs(pos.indexWholeCell).dayCELLs(pos.indexDayCell).Event;
                        if (workEvent == nextEvent)
                        {
                            if (!this._GetEventOf1MinuteBefore(ref pos, out prevEvent) || prevEvent != nextEvent)
                            {
                                pos.atDateTime
                                    = this.wholeCELLs(pos.indexWholeCell).date0000
                                        + BDateTimeMisc.UnitTicks_1Day * pos.nIndexLoopInDay
                                        + this.wholeCELLs(pos.indexWholeCell).dayCELLs(pos.indexDayCell).fromTime;
                                pos.Event = nextEvent;
                                return true;
                            }
                        }
                        --pos.indexDayCell;
                    }
                    // Stepping to an earlier day inside the cell restarts at its last scanned day
                    // cell; at day 0 the index comes from the previous cell's pattern, or Error at
                    // the first cell.
                    if (pos.nIndexLoopInDay > 0)
                    {
                        pos.indexDayCell
                            = (BitPattern_Day.EnumCellIndex)(this.wholeCELLs(pos.indexWholeCell).dayCELLCount - 1 - 1);
                    }
                    else
                    {
                        if (pos.indexWholeCell > 0)
                        {
                            pos.indexDayCell
                                = (BitPattern_Day.EnumCellIndex)(this.wholeCELLs((Int32)(pos.indexWholeCell - 1)).dayCELLCount - 1 - 1);
                        }
                        else
                        {
                            pos.indexDayCell = BitPattern_Day.EnumCellIndex.Error;
                        }
                    }
                    --pos.nIndexLoopInDay;
                }
                // Moving to the previous cell starts at its last day.
                if (pos.indexWholeCell > 0)
                {
                    Int32 nHowManyDays
                        = (Int32)((m_Cells[(int)pos.indexWholeCell].date0000 - m_Cells[(int)pos.indexWholeCell - 1].date0000) / BDateTimeMisc.UnitTicks_1Day);
                    pos.nIndexLoopInDay = nHowManyDays - 1;
                }
                else
                {
                    pos.nIndexLoopInDay = -1;
                }
                --pos.indexWholeCell;
            }
            pos.atDateTime = 0;
            return false;
        }
        public bool GoToFloorBorder(Int64 atDateTime, ref CALPOSITION pos)
        {
            // Places pos on the latest ON/OFF change at or before atDateTime. pos is first set to
            // the day and day cell holding atDateTime; from the next change after it, PrevBorder
            // steps back until a change not later than atDateTime appears. When there is no next
            // change, the backward search starts from LastBorder instead. false means no change
            // lies at or before atDateTime.
            int indexWholeCell = this._GetFloorIndex(atDateTime);
            // The last cell has no following cell, so the day index and day cell start at zero.
            if (indexWholeCell == m_Cells.Count - 1)
            {
                pos.indexWholeCell = (EnumCellIndex)indexWholeCell;
                pos.nIndexLoopInDay = 0;
                pos.indexDayCell = BitPattern_Day.EnumCellIndex.Index0;
            }
            else
            {
                pos.indexWholeCell = (EnumCellIndex)indexWholeCell;
                pos.nIndexLoopInDay = (Int32)((atDateTime - m_Cells[indexWholeCell].date0000) / BDateTimeMisc.UnitTicks_1Day);
                pos.indexDayCell = this.wholeCELLs(indexWholeCell).sharedDayPattern._GetFloorIndex(atDateTime % BDateTimeMisc.UnitTicks_1Day);
            }
            if (this.NextBorder(ref pos))
            {
                while (this.PrevBorder(ref pos))
                {
                    if (pos.atDateTime <= atDateTime)
                    {
                        return true;
                    }
                }
                return false;
            }
            else
            {
                for (bool _ret = this.LastBorder(ref pos); _ret; _ret = this.PrevBorder(ref pos))
                {
                    if (pos.atDateTime <= atDateTime)
                    {
                        return true;
                    }
                }
                return false;
            }
        }
        bool _GetEventOf1MinuteBefore(ref CALPOSITION pos, out EnumCalEvent eventPrev)
        {
            // Returns the event of the day cell just before pos in time without moving pos: the
            // previous day cell of the same day, else the last scanned day cell (dayCELLCount - 2)
            // of the previous day, taken from the same cell or, on a cell's first day, from the
            // previous cell. It steps back one day cell, not a fixed span of time, and returns
            // false with event -1 at the first day cell of the first cell.
            int i_indexWholeCell = (Int32)pos.indexWholeCell;
            int i_nIndexLoopInDay = pos.nIndexLoopInDay;
            int i_indexDayCell = (Int32)pos.indexDayCell;
            --i_indexDayCell;
            while (i_indexWholeCell >= 0)
            {
                while (i_nIndexLoopInDay >= 0)
                {
                    if (i_indexDayCell >= 0)
                    {
                        eventPrev = this.wholeCELLs(i_indexWholeCell).dayCELLs(i_indexDayCell).Event;
                        return true;
                    }
                    // Inside a cell the previous day has the same pattern, so the index is taken
                    // from this cell.
                    if (i_nIndexLoopInDay > 0)
                    {
                        i_indexDayCell = this.wholeCELLs(i_indexWholeCell).dayCELLCount - 1 - 1;
                    }
                    else
                    {
                        if (i_indexWholeCell > 0)
                        {
                            i_indexDayCell = this.wholeCELLs(i_indexWholeCell - 1).dayCELLCount - 1 - 1;
                        }
                        else
                        {
                            i_indexDayCell = -1;
                        }
                    }
                    --i_nIndexLoopInDay;
                }
                // Moving to the previous cell starts at its last day, its length minus one.
                if (i_indexWholeCell > 0)
                {
                    i_nIndexLoopInDay = (Int32)((m_Cells[i_indexWholeCell].date0000 - m_Cells[i_indexWholeCell - 1].date0000) / BDateTimeMisc.UnitTicks_1Day - 1);
                }
                else
                {
                    i_nIndexLoopInDay = -1;
                }
                --i_indexWholeCell;
            }
            eventPrev = (EnumCalEvent)(-1);
            return false;
        }
        bool _GetEventOf1MinuteBefore(ref CALPOSITION pos, out EnumCalEvent eventPrev, ref CALPOSITION posPrev)
        {
            // Same walk, also filling posPrev with the indexes, event and start time of the day
            // cell found; posPrev is untouched when false is returned.
            int i_indexWholeCell = (Int32)pos.indexWholeCell;
            int i_nIndexLoopInDay = pos.nIndexLoopInDay;
            int i_indexDayCell = (Int32)pos.indexDayCell;
            --i_indexDayCell;
            while (i_indexWholeCell >= 0)
            {
                while (i_nIndexLoopInDay >= 0)
                {
                    if (i_indexDayCell >= 0)
                    {
                        eventPrev = this.wholeCELLs(i_indexWholeCell).dayCELLs(i_indexDayCell).Event;
                        posPrev.indexWholeCell = (EnumCellIndex)i_indexWholeCell;
                        posPrev.nIndexLoopInDay = i_nIndexLoopInDay;
                        posPrev.indexDayCell = (BitPattern_Day.EnumCellIndex)i_indexDayCell;
                        posPrev.Event = this.wholeCELLs(i_indexWholeCell).dayCELLs(i_indexDayCell).Event;
                        posPrev.atDateTime = m_Cells[i_indexWholeCell].date0000 + i_nIndexLoopInDay * BDateTimeMisc.UnitTicks_1Day
                                    + this.wholeCELLs(i_indexWholeCell).dayCELLs(i_indexDayCell).fromTime;
                        return true;
                    }
                    if (i_nIndexLoopInDay > 0)
                    {
                        i_indexDayCell = this.wholeCELLs(i_indexWholeCell).dayCELLCount - 1 - 1;
                    }
                    else
                    {
                        if (i_indexWholeCell > 0)
                        {
                            i_indexDayCell = this.wholeCELLs(i_indexWholeCell - 1).dayCELLCount - 1 - 1;
                        }
                        else
                        {
                            i_indexDayCell = -1;
                        }
                    }
                    --i_nIndexLoopInDay;
                }
                if (i_indexWholeCell > 0)
                {
                    i_nIndexLoopInDay = (Int32)((m_Cells[i_indexWholeCell].date0000 - m_Cells[i_indexWholeCell - 1].date0000) / BDateTimeMisc.UnitTicks_1Day - 1);
                }
                else
                {
                    i_nIndexLoopInDay = -1;
                }
                --i_indexWholeCell;
            }
            eventPrev = (EnumCalEvent)(-1);
            return false;
        }
        internal int _GetFloorIndex(Int64 atDateTime)
        {
            // Binary search for the last cell whose date0000 is not after atDateTime; times before
            // the first cell give 0 and times at or after the last give the last index. The loop
            // keeps date[idxFloor] <= atDateTime < date[idxEnd]. E.g. dates 0, 10, 20, 30 and a
            // time of 25: idxCurrent 1 moves the floor to 1, then 2 moves it to 2, and 2 is
            // returned. The list must hold at least one cell.
            int idxFloor = 0;
            int idxEnd = m_Cells.Count - 1;
            if (atDateTime >= m_Cells[idxEnd].date0000)
            {
                return idxEnd;
            }
            if (atDateTime <= m_Cells[idxFloor].date0000)
            {
                return 0;
            }
            while (idxFloor < idxEnd - 1)
            {
                int idxCurrent = (idxFloor + idxEnd) / 2;
                if (atDateTime < m_Cells[idxCurrent].date0000)
                {
                    idxEnd = idxCurrent;
                }
                else
                {
                    idxFloor = idxCurrent;
                }
            }
            return idxFloor;
        }
        private int _GetFloorIndexByOffOffset(Int64 offOffset, int e_or_l)
        {
            // Same search over the OFF tick prefixes, which repeat when cells add no OFF time.
            // Ties are resolved by e_or_l: 0 walks back to the cell before the first with this
            // prefix, whose end reaches the offset, and any other value walks forward to the last
            // cell with it, where the offset begins. E.g. prefixes 0, 5, 5, 9 and offset 5: the
            // search gives 2, e_or_l 0 returns 0, otherwise 2 stays. The early returns at both
            // ends skip this tie step.
            int idxFloor = 0;
            int idxEnd = m_Cells.Count - 1;
            if (offOffset >= m_Cells[idxEnd].OffTotalJustBefore)
            {
                return idxEnd;
            }
            if (offOffset <= m_Cells[idxFloor].OffTotalJustBefore)
            {
                return 0;
            }
            while (idxFloor < idxEnd - 1)
            {
                int idxCurrent = (idxFloor + idxEnd) / 2;
                if (offOffset < m_Cells[idxCurrent].OffTotalJustBefore)
                {
                    idxEnd = idxCurrent;
                }
                else
                {
                    idxFloor = idxCurrent;
                }
            }
            if (e_or_l == 0)
            {
                // post end
                while (idxFloor > 0 && m_Cells[idxFloor].OffTotalJustBefore == offOffset)
                {
                    --idxFloor;
                }
            }
            else
            {
                // front begin
                while (idxFloor < m_Cells.Count - 1 && offOffset == m_Cells[idxFloor + 1].OffTotalJustBefore)
                {
                    ++idxFloor;
                }
            }
            return idxFloor;
        }
        private int _GetFloorIndexByOffOffsetByDay(Int64 offOffsetByDay, int e_or_l)
        {
            // Same search and tie rule over the counts of days with OFF time.
            int idxFloor = 0;
            int idxEnd = m_Cells.Count - 1;
            if (offOffsetByDay >= m_Cells[idxEnd].OffTotalJustBeforeByDay)
            {
                return idxEnd;
            }
            if (offOffsetByDay <= m_Cells[idxFloor].OffTotalJustBeforeByDay)
            {
                return 0;
            }
            while (idxFloor < idxEnd - 1)
            {
                int idxCurrent = (idxFloor + idxEnd) / 2;
                if (offOffsetByDay < m_Cells[idxCurrent].OffTotalJustBeforeByDay)
                {
                    idxEnd = idxCurrent;
                }
                else
                {
                    idxFloor = idxCurrent;
                }
            }
            if (e_or_l == 0)
            {
                // post end
                while (idxFloor > 0 && m_Cells[idxFloor].OffTotalJustBeforeByDay == offOffsetByDay)
                {
                    --idxFloor;
                }
            }
            else
            {
                // front begin
                while (idxFloor < m_Cells.Count - 1 && offOffsetByDay == m_Cells[idxFloor + 1].OffTotalJustBeforeByDay)
                {
                    ++idxFloor;
                }
            }
            return idxFloor;
        }
        private int _GetFloorIndexByOnOffset(Int64 onOffset, int e_or_l)
        {
            // Same search and tie rule over the ON tick prefixes, except that -1 is returned when
            // the offset is at or beyond the last cell's prefix or the tie step ends on the last
            // cell.
            int idxFloor = 0;
            int idxEnd = m_Cells.Count - 1;
            if (onOffset >= m_Cells[idxEnd].OnTotalJustBefore)
            {
                return -1;
            }
            if (onOffset <= m_Cells[idxFloor].OnTotalJustBefore)
            {
                return 0;
            }
            while (idxFloor < idxEnd - 1)
            {
                int idxCurrent = (idxFloor + idxEnd) / 2;
                if (onOffset < m_Cells[idxCurrent].OnTotalJustBefore)
                {
                    idxEnd = idxCurrent;
                }
                else
                {
                    idxFloor = idxCurrent;
                }
            }
            if (e_or_l == 0)
            {
                // post end
                while (idxFloor > 0 && m_Cells[idxFloor].OnTotalJustBefore == onOffset)
                {
                    --idxFloor;
                }
            }
            else
            {
                // front begin
                while (idxFloor < m_Cells.Count - 1 && onOffset == m_Cells[idxFloor + 1].OnTotalJustBefore)
                {
                    ++idxFloor;
                }
            }
            // The last cell only closes the range, so landing on it means no cell holds this ON
            // amount.
            if (idxFloor >= m_Cells.Count - 1)
            {
                return -1;
            }
            return idxFloor;
        }
        private int _GetFloorIndexByOnOffsetByDay(Int64 onOffsetByDay, int e_or_l)
        {
            // Same search and tie rule over the counts of fully ON days, with -1 for counts not
            // reached before the last cell.
            int idxFloor = 0;
            int idxEnd = m_Cells.Count - 1;
            if (onOffsetByDay >= m_Cells[idxEnd].OnTotalJustBeforeByDay)
            {
                return -1;
            }
            if (onOffsetByDay <= m_Cells[idxFloor].OnTotalJustBeforeByDay)
            {
                return 0;
            }
            while (idxFloor < idxEnd - 1)
            {
                int idxCurrent = (idxFloor + idxEnd) / 2;
                if (onOffsetByDay < m_Cells[idxCurrent].OnTotalJustBeforeByDay)
                {
                    idxEnd = idxCurrent;
                }
                else
                {
                    idxFloor = idxCurrent;
                }
            }
            if (e_or_l == 0)
            {
                // post end
                while (idxFloor > 0 && m_Cells[idxFloor].OnTotalJustBeforeByDay == onOffsetByDay)
                {
                    --idxFloor;
                }
            }
            else
            {
                // front begin
                while (idxFloor < m_Cells.Count - 1 && onOffsetByDay == m_Cells[idxFloor + 1].OnTotalJustBeforeByDay)
                {
                    ++idxFloor;
                }
            }
            if (idxFloor >= m_Cells.Count - 1)
            {
                return -1;
            }
            return idxFloor;
        }
    }
}
