/*
 * Checks the calendar library against the fixed 2026 calendars of KnownCalendars. Raw records go
 * into a CalendarRecordPool, and a CalendarPool compiles them into shared read-only bit patterns,
 * where ON means rest. SingleCalendar and MultiCalendar answer rest, duration, workday and border
 * queries over those patterns. Each test builds its calendars from the shared pool field, so later
 * tests see patterns already compiled by earlier calls. The expected values are worked out by hand
 * from the record hours.
 */
using System;
using System.Collections.Generic;
using Xunit;
using NORRALIN;
using NORRALIN.Calendar;
using static KnownCalendars;

public class CalendarJobsTests
{
    /// <summary>
    /// One pool per test instance; it compiles each calendar on first request and hands back the
    /// same instance afterwards.
    /// </summary>
    readonly CalendarPool m_pool = new CalendarPool(Records());
    /// <summary>
    /// STD works 9-12 and 13-18 on weekdays, 8 hours a day; it rests all day on weekends and on
    /// Tuesday 5/5, and works 9-12 on Saturday 5/9.
    /// </summary>
    SingleCalendar Std { get { return new SingleCalendar(m_pool.GetGeneralCalendar(STD)); } }

    /// <summary>
    /// Every ID is added as a General calendar, so the key stands for the union of their rest.
    /// </summary>
    static CalKey Key(params TUSString[] generalIds)
    {
        CalKeyBuilder builder = new CalKeyBuilder();
        foreach (TUSString id in generalIds)
        {
            builder.Add(CalKey.EnumCalendarType.General, id);
        }
        return builder.ToCALKEY();
    }

    [Fact]
    public void Records_AreKeptSortedCopiedAndRemoved()
    {
        // The ID-less record does not show up in the list, which holds only the three named
        // calendars sorted by ID.
        CalendarRecordPool records = Records();
        GeneralCalendarRecord noId = new GeneralCalendarRecord();
        noId.rest.Add(new CalendarRecord(new DateTime(2026, 1, 1), new DateTime(2026, 1, 1), new BTimeFrom(), new BTimeTo(), new BDayOfWeek()));
        records.AddGeneralCalendar(noId);

        List<GeneralCalendarRecord> list = records.GetGeneralCalendarRecordsRef();
        Assert.Equal(new[] { "LUNCH", "NIGHT", "STD" }, list.ConvertAll(r => r.szCalendarID.ToString()));

        // Clearing the copy's STD (index 2 in ID order) leaves the pool's six rest records, which
        // are the six STD records added with bRest true, untouched.
        List<GeneralCalendarRecord> copy = records.GetGeneralCalendarRecordsDeepCopy();
        copy[2].rest.Clear();
        Assert.Equal(6, records.GetGeneralCalendarRecordRef(STD).rest.Count);

        Assert.Equal(STD, records.GetResourceCalendarRecordRef(R1).szBaseCalendarID);
        records.RemoveGeneralCalendar(NIGHT);
        Assert.Null(records.GetGeneralCalendarRecordRef(NIGHT));
        Assert.Equal(2, records.GetGeneralCalendarRecordsRef().Count);
    }

    [Fact]
    public void Rest_OnTheCompiledGeneralCalendar()
    {
        // 5/4 is a Monday: 10:00 is work and 12:30 is lunch. 5/5 is rest all day, and 5/9 is a
        // Saturday that works only from 9 to 12.
        SingleCalendar std = Std;
        Assert.False(std.IsRest(At(5, 4, 10)));
        Assert.True(std.IsRest(At(5, 4, 12, 30)));
        Assert.True(std.IsRest(At(5, 5, 10)));
        Assert.False(std.IsRest(At(5, 9, 10)));
        Assert.True(std.IsRest(At(5, 9, 14)));
        Assert.True(std.IsRest24(At(5, 5)));
        Assert.False(std.IsRest24(At(5, 4)));
        Assert.False(std.IsRest24(At(5, 9)));
        // 5/10 is a Sunday, so it is a whole rest day; 5/9 is not, because of its morning work.
        Assert.True(std.IsRest24(At(5, 10)));

        // Asking twice gives the same cached instance, and an unknown ID gives the shared AllOFF
        // pattern, which is work all the time.
        Assert.Same(m_pool.GetGeneralCalendar(STD), m_pool.GetGeneralCalendar(STD));
        Assert.Same(ReadOnlyBitPattern_Whole.AllOFF, m_pool.GetGeneralCalendar((TUSString)"NONE"));
    }

    [Fact]
    public void WorkingTime_AddsAndSubtractsOverRest()
    {
        SingleCalendar std = Std;
        // From 10:00, 10-12 gives two hours and lunch is skipped, so 13-14 gives the third hour.
        Assert.Equal(At(5, 4, 14), std.DatePlusMinutes(At(5, 4, 10), Hours(3), 0));
        // Ending exactly where rest starts, flag 0 reports 12:00, the start of the lunch rest,
        // while flag 1 reports 13:00, its end.
        Assert.Equal(At(5, 4, 12), std.DatePlusMinutes(At(5, 4, 10), Hours(2), 0));
        Assert.Equal(At(5, 4, 13), std.DatePlusMinutes(At(5, 4, 10), Hours(2), 1));
        // 16-18 on 5/4 gives two hours, 5/5 is skipped, and 9-11 on 5/6 gives two more.
        Assert.Equal(At(5, 6, 11), std.DatePlusMinutes(At(5, 4, 16), Hours(4), 0));
        Assert.Equal(At(5, 9, 10), std.DatePlusMinutes(At(5, 8, 17), Hours(2), 0));
        Assert.Equal(At(5, 11, 10), std.DatePlusMinutes(At(5, 9, 11), Hours(2), 0));
        // A negative span walks back: 9-10 on 5/6, over 5/5, then 17-18 on 5/4.
        Assert.Equal(At(5, 4, 17), std.DatePlusMinutes(At(5, 6, 10), -Hours(2), 0));
        Assert.Equal(Hours(4), std.DateMinusDate(At(5, 6, 11), At(5, 4, 16)));
    }

    [Fact]
    public void WorkdayCounts_SkipWholeRestDays()
    {
        SingleCalendar std = Std;
        int count0504 = std.DateToSerialWorkdayCount(At(5, 4));
        // The days counted are 5/4, 5/6, 5/7, 5/8 and 5/9, since the whole rest days 5/5 and 5/10
        // are skipped.
        Assert.Equal(5, std.DateToSerialWorkdayCount(At(5, 11)) - count0504);
        // One workday after 5/4 is 5/6, because 5/5 has no count of its own.
        Assert.Equal(At(5, 6), std.SerialWorkdayCountToDate(count0504 + 1, 1));
        Assert.Equal(At(5, 7), std.SerialWorkdayCountToDate(count0504 + 2, 1));
    }

    static void AssertBorder(long at, EnumCalEvent e, CALPOSITION pos)
    {
        Assert.Equal(new DateTime(at), new DateTime(pos.atDateTime));
        Assert.Equal(e, pos.Event);
    }

    [Fact]
    public void Borders_WalkForwardAndBack()
    {
        SingleCalendar std = Std;
        CALPOSITION pos = new CALPOSITION();
        // Borders are named for rest, so the floor of 10:30 is where the morning rest finishes at
        // 9:00.
        Assert.True(std.GoToFloorBorder(ref pos, At(5, 4, 10, 30)));
        AssertBorder(At(5, 4, 9), EnumCalEvent.EventOnFinish, pos);
        Assert.True(std.NextBorder(ref pos));
        AssertBorder(At(5, 4, 12), EnumCalEvent.EventOnStart, pos);
        Assert.True(std.NextBorder(ref pos));
        AssertBorder(At(5, 4, 13), EnumCalEvent.EventOnFinish, pos);
        Assert.True(std.NextBorder(ref pos));
        AssertBorder(At(5, 4, 18), EnumCalEvent.EventOnStart, pos);
        Assert.True(std.NextBorder(ref pos));
        // After 18:00 on 5/4 the rest runs through the whole of 5/5 to 9:00 on 5/6.
        AssertBorder(At(5, 6, 9), EnumCalEvent.EventOnFinish, pos);
        Assert.True(std.PrevBorder(ref pos));
        AssertBorder(At(5, 4, 18), EnumCalEvent.EventOnStart, pos);

        Assert.True(std.FirstBorder(ref pos));
        // The year opens inside the 0-9 rest and ends inside the 18-24 rest, so the first border
        // is a start at 1/1 0:00 and the last is a finish at the end of 2026.
        AssertBorder(At(1, 1), EnumCalEvent.EventOnStart, pos);
        Assert.True(std.LastBorder(ref pos));
        AssertBorder(At(1, 1, year: 2027), EnumCalEvent.EventOnFinish, pos);
    }

    [Fact]
    public void LastBorder_OfACalendarWhoseLastDayEndsInWork()
    {
        SingleCalendar lunch = new SingleCalendar(m_pool.GetGeneralCalendar(LUNCH));
        CALPOSITION pos = new CALPOSITION();
        Assert.True(lunch.FirstBorder(ref pos));
        // LUNCH works outside 12-13, so its first border is the start of lunch on 1/1 and its last
        // is the finish on 12/31.
        AssertBorder(At(1, 1, 12), EnumCalEvent.EventOnStart, pos);
        Assert.True(lunch.LastBorder(ref pos));
        AssertBorder(At(12, 31, 13), EnumCalEvent.EventOnFinish, pos);
        Assert.True(lunch.PrevBorder(ref pos));
        AssertBorder(At(12, 31, 12), EnumCalEvent.EventOnStart, pos);
    }

    [Fact]
    public void WholeRestDays_WalkForwardAndBack()
    {
        SingleCalendar std = Std;
        CALPOSITION pos = new CALPOSITION();
        long date;
        // Jan 1 2026 is a Thursday, so the first whole rest days are the weekend 1/3-1/4, then
        // 1/10.
        Assert.True(std.FirstRest24(ref pos, out date));
        Assert.Equal(At(1, 3), date);
        Assert.True(std.NextRest24(ref pos, out date));
        Assert.Equal(At(1, 4), date);
        Assert.True(std.NextRest24(ref pos, out date));
        Assert.Equal(At(1, 10), date);
        List<int> may = new List<int>();
        while (std.NextRest24(ref pos, out date) && date < At(6, 1))
        {
            if (At(5, 1) <= date)
            {
                may.Add(new DateTime(date).Day);
            }
        }
        // These are the May weekends plus 5/5, without 5/9, which has morning work.
        Assert.Equal(new[] { 2, 3, 5, 10, 16, 17, 23, 24, 30, 31 }, may);

        Assert.True(std.LastRest24(ref pos, out date));
        Assert.Equal(At(12, 27), date);
        Assert.True(std.PrevRest24(ref pos, out date));
        Assert.Equal(At(12, 26), date);
    }

    [Fact]
    public void ResourceCalendar_LaysItsRecordsOverItsBase()
    {
        SingleCalendar r1 = new SingleCalendar(m_pool.GetResourceCalendar(R1));
        // R1's own records make all of 5/7 rest and 10-15 on 5/10 work, and STD's lunch on 5/4
        // still applies.
        Assert.True(r1.IsRest(At(5, 7, 10)));
        Assert.False(r1.IsRest(At(5, 10, 12, 30)));
        Assert.True(r1.IsRest(At(5, 4, 12, 30)));
        // 17-18 on 5/6 gives one hour, 5/7 is skipped, and 9-11 on 5/8 gives two.
        Assert.Equal(At(5, 8, 11), r1.DatePlusMinutes(At(5, 6, 17), Hours(3), 0));
        // 9-12 on Saturday 5/9 gives three hours and R1's 10-15 on Sunday 5/10 gives five, 8 in
        // all.
        Assert.Equal(Hours(8), r1.DateMinusDate(At(5, 11, 9), At(5, 9, 9)));
        // Rerunning the STD checks shows that compiling R1 over STD leaves the cached STD pattern
        // unchanged.
        Rest_OnTheCompiledGeneralCalendar();
    }

    [Fact]
    public void Phase1Records_OfAGeneralCalendarRebuildIt()
    {
        ReadOnlyBitPattern_Whole std = m_pool.GetGeneralCalendar(STD);
        Phase1RecordCreator creator = new Phase1RecordCreator(std);
        BitPattern_Whole rebuilt = new BitPattern_Whole();
        long from, until, timeFrom, timeTo;
        int dayOfWeek;
        // Replaying every record the creator gives through Phase1 and then Phase2 must rebuild a
        // pattern equal to the original.
        while (creator.GetNextRecord(out from, out until, out timeFrom, out timeTo, out dayOfWeek))
        {
            rebuilt.Phase1(from, until, timeFrom, timeTo, dayOfWeek, true);
        }
        rebuilt.Phase2();
        Assert.Equal(0, ReadOnlyBitPattern_Whole.Compare(std, new ReadOnlyBitPattern_Whole(rebuilt)));
    }

    [Fact]
    public void CombinedKey_IsTheUnionOfItsCalendars()
    {
        SingleCalendar both = new SingleCalendar(m_pool, Key(STD, NIGHT));
        // NIGHT rests 0-10 and 17-24, so the union rests 0-10, 12-13 and 17-24.
        Assert.True(both.IsRest(At(5, 4, 9, 30)));
        // Only 10-12 and 13-17 are worked on 5/4 by both, 2 + 4 = 6 hours.
        Assert.Equal(Hours(6), both.DateMinusDate(At(5, 4, 18), At(5, 4)));

        // Order and duplicate IDs do not change a key: equality, hash, text and the pooled
        // calendar all match, and the text lists IDs sorted.
        CalKey other = Key(NIGHT, STD, STD);
        Assert.True(Key(STD, NIGHT) == other);
        Assert.True(Key(STD, NIGHT).Equals((object)other));
        Assert.Equal(Key(STD, NIGHT).GetHashCode(), other.GetHashCode());
        Assert.Equal("(General)NIGHT/(General)STD", other.ToString());
        Assert.Same(m_pool.GetCalendar(Key(STD, NIGHT)), m_pool.GetCalendar(other));
    }

    [Fact]
    public void MultiCalendar_LaysSegmentsOverTheirCalendars()
    {
        CalKey std = Key(STD);
        MultiCalendar mc = new MultiCalendar();
        mc.Phase0();
        // With no segments yet, the given key's calendar decides, so STD's lunch is rest.
        Assert.True(mc.IsRest(At(5, 4, 12, 30), m_pool, std));
        // STD covers the span from SetupI_ES to TidyI_EF, and NIGHT covers the span from Du_ES to
        // Du_EF.
        mc.Phase1(std, EnumDuSegmentBorder.SetupI_ES, 0, 0, EnumDuSegmentBorder.TidyI_EF, 0);
        mc.Phase1(Key(NIGHT), EnumDuSegmentBorder.Du_ES, 0, 0, EnumDuSegmentBorder.Du_EF, 0);
        long es, ef, du;
        // 8:00 is STD rest, so ES moves to 9. The first hour takes STD's 9-10, the two hours take
        // NIGHT's 10-12, and the last hour skips lunch to take 13-14, so EF is 14.
        mc.Phase2FromESdu(m_pool, At(5, 4, 8), 0, Hours(1), 0, Hours(2), 0, Hours(1), 0, out es, out ef);
        Assert.Equal(At(5, 4, 9), es);
        Assert.Equal(At(5, 4, 14), ef);
        mc.Phase2FromduEF(m_pool, At(5, 4, 14), 0, Hours(1), 0, Hours(2), 0, Hours(1), 0, out es, out ef);
        Assert.Equal(At(5, 4, 9), es);
        Assert.Equal(At(5, 4, 14), ef);
        mc.Phase2FromesEF(m_pool, At(5, 4, 14), At(5, 4, 9), 0, Hours(1), 0, 0, Hours(1), 0, out es, out du, out ef);
        Assert.Equal(Hours(2), du);
        mc.Phase2FromESef(m_pool, At(5, 4, 9), At(5, 4, 14), 0, Hours(1), 0, 0, Hours(1), 0, out es, out du, out ef);
        Assert.Equal(Hours(2), du);

        Assert.Equal(At(5, 4, 11), mc.DatePlusMinutes(At(5, 4, 9), Hours(2), m_pool, std, 0));
        Assert.Equal(At(5, 4, 15), mc.DatePlusMinutes(At(5, 4, 11), Hours(3), m_pool, std, 0));
        Assert.Equal(At(5, 4, 15), mc.DatePlusMinutes(At(5, 4, 11), Hours(3), m_pool, std, 1));
        Assert.Equal(At(5, 4, 9), mc.DatePlusMinutes(At(5, 4, 11), -Hours(2), m_pool, std, 1));
        Assert.Equal(At(5, 1, 18), mc.DatePlusMinutes(At(5, 4, 11), -Hours(2), m_pool, std, 0));
        // 9-12 gives three hours and 13-14 gives one, 4 in all.
        Assert.Equal(Hours(4), mc.DateMinusDate(At(5, 4, 9), At(5, 4, 14), m_pool, std));
        Assert.False(mc.IsRest(At(5, 4, 9, 30), m_pool, std));
        Assert.False(mc.IsRest(At(5, 4, 11), m_pool, std));
        Assert.True(mc.IsRest(At(5, 4, 12, 30), m_pool, std));

        CALPOSITION pos = new CALPOSITION();
        bool bRestStart;
        long at;
        // GoTo lands on the 9:00 border, and bRestStart is false because rest ends there.
        mc.GoTo(ref pos, At(5, 4, 9, 30), m_pool, std, out bRestStart);
        Assert.Equal(At(5, 4, 9), pos.atDateTime);
        Assert.False(bRestStart);
        Assert.True(mc.NextBorder(ref pos, out at, out bRestStart));
        Assert.Equal(new DateTime(At(5, 4, 12)), new DateTime(at));
        Assert.True(bRestStart);
        Assert.True(mc.NextBorder(ref pos, out at, out bRestStart));
        Assert.Equal(new DateTime(At(5, 4, 13)), new DateTime(at));
        Assert.True(mc.NextBorder(ref pos, out at, out bRestStart));
        Assert.Equal(new DateTime(At(5, 4, 18)), new DateTime(at));
        Assert.True(bRestStart);
    }

    [Fact]
    public void BitPatternWhole_SetsBitsAndDays()
    {
        // Starts all OFF; SetBits turns on from 5/8 18:00 up to, but not including, 5/11 9:00.
        BitPattern_Whole whole = new BitPattern_Whole(false);
        whole.SetBits(At(5, 8, 18), At(5, 11, 9), true, true);
        Assert.True(whole.IsONWholeDay(At(5, 9)));
        Assert.False(whole.IsON(At(5, 8, 17, 59)));
        Assert.True(whole.IsON(At(5, 11, 8, 59)));
        Assert.False(whole.IsON(At(5, 11, 9)));

        // Both end dates are included, so 5/4 to 5/6 makes three whole ON days.
        whole.SetDayPattern(At(5, 4), At(5, 6), ReadOnlyBitPattern_Day.AllON, true);
        Assert.True(whole.IsONWholeDay(At(5, 4)) && whole.IsONWholeDay(At(5, 5)) && whole.IsONWholeDay(At(5, 6)));
        Assert.False(whole.IsONWholeDay(At(5, 7)));
    }

    [Fact]
    public void BitPatternWhole_GivesDaysAndOrdinalDates()
    {
        BitPattern_Whole std = m_pool.GetGeneralCalendar(STD).ToBitPattern_Whole();
        ReadOnlyBitPattern_Day[] days;
        std.GetBitPattern_Days(out days, At(5, 1), 4);
        // OFF is work: Friday 5/1 and Monday 5/4 have 8 hours and the weekend has none.
        Assert.Equal(new[] { Hours(8), 0, 0, Hours(8) }, Array.ConvertAll(days, d => d.OFFTotalTicks));

        // May's whole rest days are 2, 3, 5, 10, 16, 17, 23, 24, 30 and 31. The third is 5/5, true
        // counts from the end, and an eleventh does not exist, so the result is -1.
        Assert.Equal(At(5, 5), std.GetDateFromOrdinalON24Day(2026, 5, 3, false));
        Assert.Equal(At(5, 31), std.GetDateFromOrdinalON24Day(2026, 5, 1, true));
        Assert.Equal(-1, std.GetDateFromOrdinalON24Day(2026, 5, 11, false));
        // Days that are not whole rest are 1, 4, 6, 7…, so the fourth is 5/7. Counting from the
        // end skips 30 and 31 and gives 29.
        Assert.Equal(At(5, 7), std.GetDateFromOrdinalNotON24Day(2026, 5, 4, false));
        Assert.Equal(At(5, 29), std.GetDateFromOrdinalNotON24Day(2026, 5, 1, true));
    }

    [Fact]
    public void DayPattern_WorkWinsWhateverTheOrder_AndOffsetsPickEarlyOrLate()
    {
        BitPattern_Day day = new BitPattern_Day();
        // The rest span is added between the work spans, yet the day still has 8 work hours, so
        // work wins whatever the order.
        day.Phase1(Hours(9), Hours(12), false);
        day.Phase1(0, Hours(24), true);
        day.Phase1(Hours(13), Hours(18), false);
        day.Phase2();
        ReadOnlyBitPattern_Day rest = new ReadOnlyBitPattern_Day(day);
        // Resetting the source afterwards does not change the read-only copy checked below.
        day.Initialize();
        Assert.Equal(Hours(8), rest.OFFTotalTicks);
        Assert.True(rest.IsON(Hours(12)) && !rest.IsON(Hours(13)));
        // Three work hours end at 12:00. Flag 0 gives that early end, flag 1 gives 13:00 after
        // lunch, and offset 0 late gives 9:00.
        Assert.Equal(Hours(12), rest.OFF_OFFSET2TIME(Hours(3), 0));
        Assert.Equal(Hours(13), rest.OFF_OFFSET2TIME(Hours(3), 1));
        Assert.Equal(Hours(9), rest.OFF_OFFSET2TIME(0, 1));
        Assert.Equal(Hours(3), rest.TIME2OFF_OFFSET(Hours(13)));
    }
}
