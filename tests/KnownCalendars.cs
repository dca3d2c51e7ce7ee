/*
 * Builds the shared 2026 fixture for the calendar tests: tick helpers, plus a CalendarRecordPool
 * with general calendars STD, NIGHT and LUNCH and resource calendar R1 layered on STD.
 */
using System;
using NORRALIN;
using NORRALIN.Calendar;

/// <summary>
/// The calendars of the issue "Calendar jobs": STD, NIGHT, LUNCH and R1 (resource on STD), all in 2026.
/// </summary>
static class KnownCalendars
{
    public static readonly TUSString STD = (TUSString)"STD";
    public static readonly TUSString NIGHT = (TUSString)"NIGHT";
    public static readonly TUSString LUNCH = (TUSString)"LUNCH";
    public static readonly TUSString R1 = (TUSString)"R1";

    /// <summary>
    /// Returns ticks of a plain DateTime, and the year defaults to 2026 to match every record.
    /// </summary>
    public static long At(int month, int day, int hour = 0, int minute = 0, int year = 2026)
    {
        return new DateTime(year, month, day, hour, minute, 0).Ticks;
    }
    public static long Hours(int hours)
    {
        return TimeSpan.FromHours(hours).Ticks;
    }

    public static CalendarRecordPool Records()
    {
        CalendarRecordPool records = new CalendarRecordPool();
        AddStd(records);
        // NIGHT rests 0-10 and 17-24 every day, so it works 10-17; LUNCH rests only 12-13.
        General(records, NIGHT, 0, 10, new BDayOfWeek(), true);
        General(records, NIGHT, 17, 24, new BDayOfWeek(), true);
        General(records, LUNCH, 12, 13, new BDayOfWeek(), true);
        // R1 must be tied to its base STD before its own records are added.
        records.SetResourceCalendarProperty(R1, STD);
        // Default times cover the whole day, making all of 5/7 rest for R1.
        records.AddResourceCalendarRecord(R1, new DateTime(2026, 5, 7), new DateTime(2026, 5, 7), new BTimeFrom(), new BTimeTo(), new BDayOfWeek(), true);
        // False marks 10-15 on 5/10 as work, laid over STD's Sunday rest.
        records.AddResourceCalendarRecord(R1, new DateTime(2026, 5, 10), new DateTime(2026, 5, 10), (BTimeFrom)TimeSpan.FromHours(10), (BTimeTo)TimeSpan.FromHours(15), new BDayOfWeek(), false);
        return records;
    }
    public static void AddStd(CalendarRecordPool records)
    {
        // A default BDayOfWeek applies to every day, so these make 9-12 and 13-18 the weekday
        // work.
        General(records, STD, 0, 9, new BDayOfWeek(), true);
        General(records, STD, 12, 13, new BDayOfWeek(), true);
        General(records, STD, 18, 24, new BDayOfWeek(), true);
        General(records, STD, 0, 24, (BDayOfWeek)DayOfWeek.Saturday, true);
        General(records, STD, 0, 24, (BDayOfWeek)DayOfWeek.Sunday, true);
        // 5/5 is rest all day, and 5/9 works 9-12 despite being a Saturday.
        records.AddGeneralCalendarRecord(STD, new DateTime(2026, 5, 5), new DateTime(2026, 5, 5), new BTimeFrom(), new BTimeTo(), new BDayOfWeek(), true);
        records.AddGeneralCalendarRecord(STD, new DateTime(2026, 5, 9), new DateTime(2026, 5, 9), (BTimeFrom)TimeSpan.FromHours(9), (BTimeTo)TimeSpan.FromHours(12), new BDayOfWeek(), false);
    }
    /// <summary>
    /// Spans the whole of 2026, so each record repeats daily or on its weekday through the year.
    /// </summary>
    static void General(CalendarRecordPool records, TUSString id, int fromHour, int toHour, BDayOfWeek dayOfWeek, bool bRest)
    {
        records.AddGeneralCalendarRecord(id, new DateTime(2026, 1, 1), new DateTime(2026, 12, 31), (BTimeFrom)TimeSpan.FromHours(fromHour), (BTimeTo)TimeSpan.FromHours(toHour), dayOfWeek, bRest);
    }
}
