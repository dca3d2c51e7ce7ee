using System;
using System.Collections.Generic;

namespace NORRALIN.Calendar
{
    /// <summary>
    /// One day as cells ordered by fromTime. A cell lasts until the next one's fromTime and is
    /// ON (rest) when its Event is EventOnStart, OFF (work) when EventOnFinish; neighbours always differ.
    /// The last cell is an end mark at UnitTicks_1Day.
    /// </summary>
    public class BitPattern_Day
    {
        public enum EnumCellIndex : int
        {
            Error = -1,
            Index0 = 0,
        };
        public struct _Cell
        {
            public long fromTime;
            public EnumCalEvent Event;
        }
        private class _Phase1Record
        {
            public long fromTime;
            public long toTime;
            public bool bOn;
        }

        /// <summary>
        /// _Rebuild always assigns a new list and never edits the old one.
        /// </summary>
        internal List<_Cell> m_Cells;

        /// <summary>
        /// Phase1用のみ. Phase2で反映する.
        /// </summary>
        private List<_Phase1Record> m_Phase1s = new List<_Phase1Record>();

        public BitPattern_Day()
        {
            Initialize();
        }
        public void Initialize()
        {
            m_Phase1s.Clear();
            // With no boundaries this leaves one OFF cell at 0 and the ON end mark, an all-OFF
            // day.
            _Rebuild(new List<long>(), delegate (long t) { return false; });
        }
        /// <summary>
        /// [fromTime, toTime) を ON(true) または OFF(false) として登録する. Phase2 でまとめて反映する.
        /// </summary>
        public void Phase1(long fromTime, long toTime, bool bOn)
        {
            _Phase1Record record = new _Phase1Record();
            record.fromTime = fromTime;
            record.toTime = toTime;
            record.bOn = bOn;
            m_Phase1s.Add(record);
        }
        /// <summary>
        /// ON の登録が覆い、OFF の登録が覆わない時刻を ON にする. 登録の順序によらず OFF が勝つ.
        /// </summary>
        public void Phase2()
        {
            List<long> times = new List<long>();
            foreach (_Phase1Record record in m_Phase1s)
            {
                times.Add(record.fromTime);
                times.Add(record.toTime);
            }
            _Rebuild(times, delegate (long t)
            {
                bool bOn = false;
                foreach (_Phase1Record record in m_Phase1s)
                {
                    // Half-open: toTime itself is not covered.
                    if (record.fromTime <= t && t < record.toTime)
                    {
                        if (!record.bOn)
                        {
                            return false;
                        }
                        bOn = true;
                    }
                }
                return bOn;
            });
        }
        /// <summary>
        /// [fromTime, toTime) をすぐに ON(true) または OFF(false) にする.
        /// </summary>
        public void Set(long fromTime, long toTime, bool bOn)
        {
            // The old states are needed for every boundary outside [fromTime, toTime).
            ReadOnlyBitPattern_Day old = new ReadOnlyBitPattern_Day(this);
            List<long> times = new List<long>();
            foreach (_Cell cell in m_Cells)
            {
                times.Add(cell.fromTime);
            }
            times.Add(fromTime);
            times.Add(toTime);
            _Rebuild(times, delegate (long t) { return fromTime <= t && t < toTime ? bOn : old.IsON(t); });
        }

        /// <summary>
        /// times で区切った各区間の先頭の状態から cell を作り直す.
        /// </summary>
        internal void _Rebuild(List<long> times, Func<long, bool> isOnAt)
        {
            // 0 is added so a cell always starts the day. Times outside [0, UnitTicks_1Day) are
            // dropped, and duplicates are harmless because equal neighbours are merged below.
            times.Add(0);
            times.Sort();
            List<_Cell> cells = new List<_Cell>();
            _Cell cell;
            foreach (long t in times)
            {
                if (t < 0 || BDateTimeMisc.UnitTicks_1Day <= t)
                {
                    continue;
                }
                cell.fromTime = t;
                cell.Event = isOnAt(t) ? EnumCalEvent.EventOnStart : EnumCalEvent.EventOnFinish;
                // Keeps neighbours alternating: a boundary that changes nothing adds no cell.
                if (cells.Count == 0 || cells[cells.Count - 1].Event != cell.Event)
                {
                    cells.Add(cell);
                }
            }
            cell.fromTime = BDateTimeMisc.UnitTicks_1Day;
            // The end mark takes the opposite event of the last cell so the alternation holds up
            // to it. A day ending ON gets an EventOnFinish mark.
            cell.Event = cells[cells.Count - 1].Event == EnumCalEvent.EventOnStart ? EnumCalEvent.EventOnFinish : EnumCalEvent.EventOnStart;
            cells.Add(cell);
            m_Cells = cells;
        }
    }
}
