/*
 * Turns a whole-period bit pattern into a sequence of records, each a date range plus a
 * time-of-day interval, by carving out one ON interval at a time and clearing it from a private
 * BitPattern_Whole. GetNextRecord runs two passes over the pattern's cells: first cells whose day
 * is partly ON, then cells that are ON all day. It switches passes once the first is exhausted.
 * For each eligible cell, _GetNextRecord dry-runs _Horizontal (consecutive days) and _Vertical
 * (one weekday over successive weeks), picks the longer span, and reruns that method for real,
 * which turns the interval off in the day patterns it matched. Later calls therefore see only the
 * bits that remain, and the m_pos cursor records only which cells the pass has already skipped.
 */
using System;
using System.Linq;
using System.Diagnostics;

namespace NORRALIN.Calendar
{
    public class Phase1RecordCreator
    {
        /// <summary>
        /// One week in ticks: the step between occurrences of the same weekday in _Vertical.
        /// </summary>
        private const long TicksPerWeek = TimeSpan.TicksPerDay * 7;

        /// <summary>
        /// Working pattern that the creator clears bits from as it emits records. It is null until
        /// a constructor that takes a pattern, or Initialize, sets it, and GetNextRecord needs it
        /// set.
        /// </summary>
        private BitPattern_Whole   m_whole = null;

        /// <summary>
        /// Pass selector: false while emitting from partly-ON days, true once those are exhausted;
        /// only the constructors and Initialize set it back to false.
        /// </summary>
        private bool m_bFalseForWorkdayOnly_TrueForHolidayOnly = false;
        /// <summary>
        /// Only indexWholeCell and nIndexLoopInDay are used. The cursor persists between calls and
        /// is passed by value to _Horizontal and _Vertical, so their walks never move it.
        /// </summary>
        private CALPOSITION m_pos = new CALPOSITION();

        /// <summary>
        /// constructor
        /// </summary>
        public Phase1RecordCreator(){
            m_bFalseForWorkdayOnly_TrueForHolidayOnly = false;
            m_pos.indexWholeCell = BitPattern_Whole.EnumCellIndex.Index0;
            m_pos.nIndexLoopInDay = 0;
        }

        /// <summary>
        /// constructor
        /// </summary>
        /// <param name="whole">ReadOnlyBitPattern_Whole</param>
        public Phase1RecordCreator(ReadOnlyBitPattern_Whole whole)           
        {
            m_bFalseForWorkdayOnly_TrueForHolidayOnly = false;
            m_whole = whole.ToBitPattern_Whole();
            m_pos.indexWholeCell = BitPattern_Whole.EnumCellIndex.Index0;
            m_pos.nIndexLoopInDay = 0;
        }

        /// <summary>
        /// constructor
        /// </summary>
        /// <param name="whole">BitPattern_Whole</param>
        public Phase1RecordCreator(BitPattern_Whole whole)           
        {
            m_bFalseForWorkdayOnly_TrueForHolidayOnly = false;
            m_whole = new BitPattern_Whole(whole); // deep copy
            m_pos.indexWholeCell = BitPattern_Whole.EnumCellIndex.Index0;
            m_pos.nIndexLoopInDay = 0;
        }

        /// <summary>
        /// set round robin input
        /// </summary>
        /// <param name="whole">ReadOnlyBitPattern_Whole</param>
        public void Initialize(ReadOnlyBitPattern_Whole whole)
        {
            // Starting from a new pattern also rewinds the pass and the cursor, so output begins
            // again at the first cell in the workday pass.
            m_bFalseForWorkdayOnly_TrueForHolidayOnly = false;
            m_whole = whole.ToBitPattern_Whole();
            m_pos.indexWholeCell = BitPattern_Whole.EnumCellIndex.Index0;
            m_pos.nIndexLoopInDay = 0;
        }

        /// <summary>
        /// set round robin input
        /// </summary>
        /// <param name="whole">BitPattern_Whole</param>
        public void Initialize(BitPattern_Whole whole)
        {
            m_bFalseForWorkdayOnly_TrueForHolidayOnly = false;
            m_whole = new BitPattern_Whole(whole); // deep copy
            m_pos.indexWholeCell = BitPattern_Whole.EnumCellIndex.Index0;
            m_pos.nIndexLoopInDay = 0;
        }

        /// <summary>
        /// get phase1 output candidate
        /// because we know remained bit status produce output candidate,
        /// we can produce phase 1 output candidate easily.
        /// </summary>
        /// <param name="outFromDate0000">---</param>
        /// <param name="outUntilDate0000">---</param>
        /// <param name="outFromTime">---</param>
        /// <param name="outToTime">---</param>
        /// <param name="outDayOfWeek">If return false, always -1, when vertical result, [0-6], when horizontal result -1</param>
        /// <returns>True when we have more output candidate, False when no more</returns>
        public bool GetNextRecord(out long outFromDate0000, out long outUntilDate0000, out long outFromTime, out long outToTime, out int outDayOfWeek)
        {
            // When the workday pass yields nothing, switch once to the holiday pass, rewind the
            // cursor to the first cell and retry; after that, a false result is final until
            // Initialize is called.
            if( ! _GetNextRecord(out outFromDate0000, out outUntilDate0000, out outFromTime, out outToTime, out outDayOfWeek, m_bFalseForWorkdayOnly_TrueForHolidayOnly)) {
                if( ! m_bFalseForWorkdayOnly_TrueForHolidayOnly) {
                    // if we've got false value for workday and time only set. from second time we do "holyday only and time only search"
                    m_bFalseForWorkdayOnly_TrueForHolidayOnly = true;
                    m_pos.indexWholeCell = BitPattern_Whole.EnumCellIndex.Index0;
                    m_pos.nIndexLoopInDay = 0;
                    return _GetNextRecord(out outFromDate0000, out outUntilDate0000, out outFromTime, out outToTime, out outDayOfWeek, m_bFalseForWorkdayOnly_TrueForHolidayOnly);
                } else {
                    return false;
                }
            } else {
                return true;
            }
        }

        /// <summary>
        /// get phase1 output candidate
        /// because we know remained bit status produce output candidate,
        /// we can produce phase 1 output candidate easily.
        /// </summary>
        /// <param name="outFromDate0000">---</param>
        /// <param name="outUntilDate0000">---</param>
        /// <param name="outFromTime">---</param>
        /// <param name="outToTime">---</param>
        /// <param name="outDayOfWeek">If return false, always -1, when vertical result, [0-6], when horizontal result -1</param>
        /// <param name="bFalseForWorkdayOnly_TrueForHolidayOnly">false when work day and time only, true when holyday only and time only</param>
        /// <returns>True when we have more output candidate, False when no more</returns>
        private bool _GetNextRecord(
                                 out long outFromDate0000,
                                 out long outUntilDate0000,
                                 out long outFromTime,
                                 out long outToTime,
                                 out int outDayOfWeek,
                                 bool bFalseForWorkdayOnly_TrueForHolidayOnly
                                 )
        {
            // Slot 0 receives the horizontal dry-run result and slot 1 the vertical one.
            long[] l_atFromDate0000 = new long[2];
            long[] l_atUntilDate0000 = new long[2];
            long[] l_atFromTime = new long[2];
            long[] l_atToTime = new long[2];
            int[] l_dayOfWeek = new int[2];

            // The last cell is never a start: each cell ends at the next cell's date0000, so only
            // cells with a successor can become a record.
            while((int)m_pos.indexWholeCell < m_whole.wholeCELLCount-1) {
                //
                // skip segments with no ON time
                //
                if(m_whole.wholeCELLs(m_pos.indexWholeCell).sharedDayPattern.ONTotalTicks == 0){
                    m_pos.indexWholeCell++;
                    continue;
                }
                    
                // The workday pass takes cells with some but not all of the day ON, and the
                // holiday pass takes only cells whose whole day is ON.
                if( ! bFalseForWorkdayOnly_TrueForHolidayOnly) {
                    // not holiday only and nonworkingdy, false/ only, just go to next segment
                    if( m_whole.wholeCELLs(m_pos.indexWholeCell).sharedDayPattern.ONTotalTicks == TimeSpan.TicksPerDay) {
                        m_pos.indexWholeCell++;
                        continue;
                    }
                } else {
                    // holiday only and workdingday, true/ only, just go to next segment
                    if( m_whole.wholeCELLs(m_pos.indexWholeCell).sharedDayPattern.ONTotalTicks != TimeSpan.TicksPerDay) {
                        m_pos.indexWholeCell++;
                        continue;
                    }
                }
                    
                {
                    // With bTestOnly true neither method changes m_whole; these calls only measure
                    // how far each direction could extend from this cell.
                    _Horizontal(m_whole, m_pos, out l_atFromDate0000[0], out l_atUntilDate0000[0], out l_atFromTime[0], out l_atToTime[0], out l_dayOfWeek[0], true);
                    _Vertical(m_whole, m_pos, out l_atFromDate0000[1], out l_atUntilDate0000[1], out l_atFromTime[1], out l_atToTime[1], out l_dayOfWeek[1], true);

                    // hdays counts days and vdays counts weekly occurrences. Example: a horizontal
                    // run from Monday to Friday spans 4 days, so hdays = 4 + 1 = 5; a vertical run
                    // over three Mondays spans 14 days, so vdays = 14/7 + 1 = 3; 5 > 3 selects
                    // horizontal.
                    int hdays = (int)((l_atUntilDate0000[0] - l_atFromDate0000[0]) / TimeSpan.TicksPerDay) + 1;   // horizontal days
                    int vdays = (int)((l_atUntilDate0000[1] - l_atFromDate0000[1]) / TicksPerWeek) + 1;  // vertical wdays

                    bool bVertical;
                    // A single day either way is emitted as horizontal, so outDayOfWeek is -1;
                    // equal counts above one go to vertical.
                    if(hdays == 1 && vdays == 1) {
                        bVertical = false;
                    } else if(hdays > vdays) {
                        bVertical = false;
                    } else {
                        bVertical = true;
                    }
                        
                    // The real run clears the chosen interval, so the next call sees only the bits
                    // still ON in these cells.
                    if( ! bVertical) {
                        return _Horizontal(m_whole, m_pos, out outFromDate0000, out outUntilDate0000, out outFromTime, out outToTime, out outDayOfWeek, false);
                    } else {
                        return _Vertical(m_whole, m_pos, out outFromDate0000, out outUntilDate0000, out outFromTime, out outToTime, out outDayOfWeek, false);
                    }
                }
            }


            // No eligible cell remains in this pass, so the outputs take the empty values given in
            // the documentation.
            outFromDate0000 = 0;
            outUntilDate0000 = 0;
            outFromTime = 0;
            outToTime = 0;
            outDayOfWeek = -1;
            return false;
        }


        /// <summary>
        /// Finds how many weeks in a row, from posStart's date onward, hold the first ON interval
        /// of that date's day pattern on the same weekday. It returns that weekday, the date range
        /// and the interval. With bTestOnly false, each cell whose ON span matches the interval
        /// exactly has it cleared on every occurrence of that weekday within the cell.
        /// </summary>
        private bool _Vertical(
                       BitPattern_Whole whole,
                       CALPOSITION posStart,
                       out long outFromDate0000,
                       out long outUntilDate0000,
                       out long outFromTime,
                       out long outToTime,
                       out int outDayOfWeek,
                       bool bTestOnly
                       )
        {
            // default return values
            outFromDate0000 = 0;
            outUntilDate0000 = 0;
            outFromTime = 0;
            outToTime = 0;
            outDayOfWeek = -1;

            // A start on the last cell or beyond has no end boundary, and a start with no ON time
            // has no interval to follow; both return false with the default outputs.
            if(whole.wholeCELLCount-1 <= (int)posStart.indexWholeCell) {
                return false;
            }

            //
            // get dependent start fragment and dependent until fragment
            //
            if( whole.wholeCELLs(posStart.indexWholeCell).sharedDayPattern.ONTotalTicks == 0) {
                return false;
            }


            long atFrag0FromDate0000 = 0;
            long atFrag0UntilDate0000 = 0;
            long fragTimeFrom = 0;
            long fragTimeUntil = 0;

            bool bFirst = true;

            // indep is a local copy, so advancing it never moves the caller's cursor.
            CALPOSITION indep = posStart;
            // wholeCELLCount is read again on each turn because the non-test branch can change the
            // cell list.
            while((int)indep.indexWholeCell < whole.wholeCELLCount - 1) {
                ReadOnlyBitPattern_Day indepDay = whole.wholeCELLs(indep.indexWholeCell).sharedDayPattern;

                if(bFirst) {
                    bFirst = false;
                    // The range starts at the start cell's date plus nIndexLoopInDay days. For now
                    // it ends at the date FloorDayOfWeek gives for that cell's last day and the
                    // start date's weekday.
                    atFrag0FromDate0000 = whole.wholeCELLs(indep.indexWholeCell).date0000 +  indep.nIndexLoopInDay * TimeSpan.TicksPerDay;
                    atFrag0UntilDate0000 = BDateTimeMisc.FloorDayOfWeek (whole.wholeCELLs(indep.indexWholeCell + 1).date0000 - TimeSpan.TicksPerDay, (int)BDateTimeMisc.DayOfWeek(atFrag0FromDate0000));

                    // take out time of front segment
                    int b;
                    // The search stops at dayCELLCount-1 so that b+1 stays a valid index; the
                    // interval runs from the first EventOnStart cell's fromTime to the next cell's
                    // fromTime.
                    for( b = 0; b<indepDay.dayCELLCount-1; b++){ if(indepDay.dayCELLs(b).Event == EnumCalEvent.EventOnStart) break; }
                    Debug.Assert(indepDay.dayCELLs(b).Event == EnumCalEvent.EventOnStart);
                    fragTimeFrom = indepDay.dayCELLs(b).fromTime;
                    fragTimeUntil = indepDay.dayCELLs(b+1).fromTime;


                    // and start point of samping date gives 0
                    indep.nIndexLoopInDay = 0;
                }

                // The date CeilDayOfWeek gives for this cell's start and the tracked weekday. A
                // cell that ends before that date is passed over without ending the run.
                long nextFrag = BDateTimeMisc.CeilDayOfWeek(whole.wholeCELLs(indep.indexWholeCell).date0000, (int)BDateTimeMisc.DayOfWeek(atFrag0FromDate0000));
                if( nextFrag < whole.wholeCELLs(indep.indexWholeCell + 1).date0000 ){

                    // because we've got nextFrag value,now set next position
                    indep.nIndexLoopInDay = (int)((nextFrag - whole.wholeCELLs(indep.indexWholeCell).date0000)/ TimeSpan.TicksPerDay);

                    // calculate overlapping
                    int ovlp_code;
                    // Overlap code 0 means the interval does not lie inside one ON span of this
                    // cell's pattern, which ends the run; 1 means it lies inside a larger ON span;
                    // 2 means the span matches it exactly. On the start cell, the interval is
                    // compared against the pattern it was taken from.
                    int b = (int)indepDay._GetFloorIndex(fragTimeFrom);
                    if(indepDay.dayCELLs(b).Event == EnumCalEvent.EventOnStart &&
                        indepDay.dayCELLs(b).fromTime <= fragTimeFrom &&
                        fragTimeUntil <= indepDay.dayCELLs(b+1).fromTime
                        ) {

                        if(indepDay.dayCELLs(b).fromTime == fragTimeFrom && fragTimeUntil == indepDay.dayCELLs(b+1).fromTime) {
                            // complete
                            ovlp_code = 2;
                        } else {
                            ovlp_code = 1;
                        }
                    } else {
                        ovlp_code = 0;
                    }

                    switch (ovlp_code) {
                        case 0:
                            // The run stops before this cell, and the range built so far is
                            // returned.
                            outFromDate0000 = atFrag0FromDate0000;
                            outUntilDate0000 = atFrag0UntilDate0000;
                            outDayOfWeek = (int)BDateTimeMisc.DayOfWeek(atFrag0FromDate0000);
                            outFromTime = fragTimeFrom;
                            outToTime = fragTimeUntil;
                            return true;
                        case 1:
                            // partial overlapping
                            atFrag0UntilDate0000 = BDateTimeMisc.FloorDayOfWeek(whole.wholeCELLs(indep.indexWholeCell+1).date0000 - TimeSpan.TicksPerDay, (int)BDateTimeMisc.DayOfWeek(atFrag0FromDate0000));
                            fragTimeFrom = System.Math.Max(fragTimeFrom, indepDay.dayCELLs(b).fromTime);
                            fragTimeUntil = System.Math.Min(fragTimeUntil, indepDay.dayCELLs(b+1).fromTime);
                            break;
                        case 2:
                            // we know indep frag contains frag0 completelly!
                            atFrag0UntilDate0000 = BDateTimeMisc.FloorDayOfWeek(whole.wholeCELLs(indep.indexWholeCell+1).date0000 - TimeSpan.TicksPerDay, (int)BDateTimeMisc.DayOfWeek(atFrag0FromDate0000));

                            if( ! bTestOnly) {
                                // One new pattern with the interval turned off is built once, then
                                // assigned to the cell that _EnsureIndependentDailyBorder reports
                                // for each occurrence of the weekday in this cell.
                                BitPattern_Day curr = whole.wholeCELLs(indep.indexWholeCell).sharedDayPattern.ToBitPattern_Day();
                                curr.Set(fragTimeFrom, fragTimeUntil, false);                                
                                ReadOnlyBitPattern_Day newday = new ReadOnlyBitPattern_Day(curr);

                                long atEnd = whole.wholeCELLs(indep.indexWholeCell+1).date0000;
                                int dayOfWeekFrag0 = (int)BDateTimeMisc.DayOfWeek(atFrag0FromDate0000);
                                CALPOSITION indepX = new CALPOSITION();
                                for(long atIndep = BDateTimeMisc.CeilDayOfWeek(whole.wholeCELLs(indep.indexWholeCell).date0000, dayOfWeekFrag0); atIndep < atEnd; atIndep += TicksPerWeek) {
                                    whole._EnsureIndependentDailyBorder(atIndep, ref indepX);
                                    whole.wholeCELLs(indepX.indexWholeCell).sharedDayPattern = newday;
                                }
                                // The cell list may have changed, so the index is recomputed from
                                // atEnd rather than taken from the old position; it is set one
                                // below _GetFloorIndex(atEnd), so the increment at the bottom of
                                // the loop resumes there.
                                indep.indexWholeCell = (BitPattern_Whole.EnumCellIndex)(whole._GetFloorIndex(atEnd) - 1);
                            }
                            break;
                    }

                    // back to position start
                    indep.nIndexLoopInDay = 0;
                }

                indep.indexWholeCell++;
            }

            // Reached when the walk runs off the last cell without a case 0, so the run extends to
            // the end of the pattern.
            if( ! bFirst ) {
                outFromDate0000 = atFrag0FromDate0000;
                outUntilDate0000 = atFrag0UntilDate0000;
                outDayOfWeek = (int)BDateTimeMisc.DayOfWeek(atFrag0FromDate0000);
                outFromTime = fragTimeFrom;
                outToTime = fragTimeUntil;
                return true;
            } else {
                return false;
            }
        }



        /// <summary>
        /// Does the same walk as _Vertical, but over consecutive days: each cell from posStart is a
        /// block of days ending the day before the next cell's date0000, and the run continues
        /// while each cell holds the interval. outDayOfWeek is always -1. With bTestOnly false,
        /// only cells whose ON span matches the interval exactly have it cleared.
        /// </summary>
        private bool _Horizontal(
                       BitPattern_Whole whole,
                       CALPOSITION posStart,
                       out long outFromDate0000,
                       out long outUntilDate0000,
                       out long outFromTime,
                       out long outToTime,
                       out int outDayOfWeek,
                       bool bTestOnly
                       )
        {
            // default return values
            outFromDate0000 = 0;
            outUntilDate0000 = 0;
            outFromTime = 0;
            outToTime = 0;
            outDayOfWeek = -1;

            if(whole.wholeCELLCount-1 <= (int)posStart.indexWholeCell) {
                return false;
            }

            //
            // get dependent start fragment and dependent until fragment
            //
            if( whole.wholeCELLs(posStart.indexWholeCell).sharedDayPattern.ONTotalTicks == 0) {
                return false;
            }


            long atFrag0FromDate0000 = 0;
            long atFrag0UntilDate0000 = 0;
            long fragTimeFrom = 0;
            long fragTimeUntil = 0;

            bool bFirst = true;

            for(CALPOSITION indep = posStart; (int)indep.indexWholeCell < whole.wholeCELLCount-1; indep.indexWholeCell++) {
                ReadOnlyBitPattern_Day indepDay = whole.wholeCELLs(indep.indexWholeCell).sharedDayPattern;

                if(bFirst) {
                    bFirst = false;
                    atFrag0FromDate0000 = whole.wholeCELLs(indep.indexWholeCell).date0000 +  indep.nIndexLoopInDay * TimeSpan.TicksPerDay;
                    // The end date is the cell's last day, one day before the next cell begins.
                    // Example: a cell starting on day 10, followed by a cell starting on day 15,
                    // covers days 10 to 14.
                    atFrag0UntilDate0000 = whole.wholeCELLs((int)indep.indexWholeCell + 1).date0000 - TimeSpan.TicksPerDay;

                    // take out time of front segment
                    int b;
                    for( b = 0; b<indepDay.dayCELLCount-1; b++){ 
                        if(indepDay.dayCELLs(b).Event == EnumCalEvent.EventOnStart) break; 
                    }
                    Debug.Assert(indepDay.dayCELLs(b).Event == EnumCalEvent.EventOnStart);
                    fragTimeFrom = indepDay.dayCELLs(b).fromTime;
                    fragTimeUntil = indepDay.dayCELLs(b+1).fromTime;


                    // and start point of samping date gives 0
                    indep.nIndexLoopInDay = 0;
                }

                // calculate overlapping
                int ovlp_code;
                // The overlap test is the same as in _Vertical, applied to every cell in turn with
                // no weekday check.
                int b2 = (int)indepDay._GetFloorIndex(fragTimeFrom);
                if(indepDay.dayCELLs(b2).Event == EnumCalEvent.EventOnStart &&
                    indepDay.dayCELLs(b2).fromTime <= fragTimeFrom &&
                    fragTimeUntil <= indepDay.dayCELLs(b2+1).fromTime
                    ) {

                    if(indepDay.dayCELLs(b2).fromTime == fragTimeFrom && fragTimeUntil == indepDay.dayCELLs(b2+1).fromTime) {
                        // complete
                        ovlp_code = 2;
                    } else {
                        ovlp_code = 1;
                    }
                } else {
                    ovlp_code = 0;
                }

                switch (ovlp_code) {
                    case 0:
                        outFromDate0000 = atFrag0FromDate0000;
                        outUntilDate0000 = atFrag0UntilDate0000;
                        outDayOfWeek = -1;
                        outFromTime = fragTimeFrom;
                        outToTime = fragTimeUntil;
                        return true;
                    case 1:
                        // partial overlapping
                        atFrag0UntilDate0000 = whole.wholeCELLs(indep.indexWholeCell+1).date0000 - TimeSpan.TicksPerDay;
                        fragTimeFrom = System.Math.Max(fragTimeFrom, indepDay.dayCELLs(b2).fromTime);
                        fragTimeUntil = System.Math.Min(fragTimeUntil, indepDay.dayCELLs(b2+1).fromTime);
                        break;
                    case 2:
                        // we know indep frag contains frag0 completelly!
                        atFrag0UntilDate0000 = whole.wholeCELLs(indep.indexWholeCell+1).date0000 - TimeSpan.TicksPerDay;

                        if( ! bTestOnly) {
                            BitPattern_Day curr = whole.wholeCELLs(indep.indexWholeCell).sharedDayPattern.ToBitPattern_Day();
                            curr.Set(fragTimeFrom, fragTimeUntil, false);                                
                            // Replaces this cell's pattern with one built from it with the
                            // interval turned off.
                            whole.wholeCELLs(indep.indexWholeCell).sharedDayPattern = new ReadOnlyBitPattern_Day(curr);
                        }
                        break;
                }
            }

            if( ! bFirst ) {
                outFromDate0000 = atFrag0FromDate0000;
                outUntilDate0000 = atFrag0UntilDate0000;
                outDayOfWeek = -1;
                outFromTime = fragTimeFrom;
                outToTime = fragTimeUntil;
                return true;
            } else {
                return false;
            }
        }

    }
}
