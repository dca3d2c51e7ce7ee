/*
 * Builds a general calendar "STD" from rest records and a resource calendar "R1" based on it, then
 * prints several working-time answers from both. All records are added before the CalendarPool is
 * built from them. The general calendar's records are then stored in a bank of a balance document,
 * saved to a temporary XML file and loaded back. A fresh pool is built from the loaded record, so
 * the last sum can be set against the first.
 */
using System;
using System.IO;
using NORRALIN;
using NORRALIN.Calendar;
using AppBalanceMC;

/// <summary>
/// A caller of both parts: a general calendar and a resource calendar on it, working-time answers,
/// and the general calendar saved in a bank of a balance document and loaded back.
/// </summary>
static class Program
{
    /// <summary>
    /// Adds one record spanning all of 2026 from fromHour to toHour for dayOfWeek, flagged true;
    /// hour 24 becomes a full one-day TimeSpan, so 0 to 24 covers a whole day.
    /// </summary>
    static void Rest(CalendarRecordPool records, TUSString id, int fromHour, int toHour, BDayOfWeek dayOfWeek)
    {
        records.AddGeneralCalendarRecord(id, new DateTime(2026, 1, 1), new DateTime(2026, 12, 31), (BTimeFrom)TimeSpan.FromHours(fromHour), (BTimeTo)TimeSpan.FromHours(toHour), dayOfWeek, true);
    }
    static string Text(long ticks)
    {
        // Turns ticks back into a DateTime and includes the short day name, so a sum that crosses
        // a rest day or weekend shows it.
        return new DateTime(ticks).ToString("yyyy-MM-dd ddd HH:mm");
    }

    static void Main()
    {
        TUSString std = (TUSString)"STD";
        TUSString r1 = (TUSString)"R1";
        CalendarRecordPool records = new CalendarRecordPool();
        records.SetGeneralCalendarProperty(std, (TString)"Standard");
        Rest(records, std, 0, 9, new BDayOfWeek());
        Rest(records, std, 12, 13, new BDayOfWeek());
        Rest(records, std, 18, 24, new BDayOfWeek());
        Rest(records, std, 0, 24, (BDayOfWeek)DayOfWeek.Saturday);
        Rest(records, std, 0, 24, (BDayOfWeek)DayOfWeek.Sunday);
        records.AddGeneralCalendarRecord(std, new DateTime(2026, 5, 5), new DateTime(2026, 5, 5), new BTimeFrom(), new BTimeTo(), new BDayOfWeek(), true);
        records.SetResourceCalendarProperty(r1, std);
        records.AddResourceCalendarRecord(r1, new DateTime(2026, 5, 7), new DateTime(2026, 5, 7), new BTimeFrom(), new BTimeTo(), new BDayOfWeek(), true);

        CalendarPool pool = new CalendarPool(records);
        SingleCalendar general = new SingleCalendar(pool.GetGeneralCalendar(std));
        SingleCalendar resource = new SingleCalendar(pool.GetResourceCalendar(r1));
        long start = new DateTime(2026, 5, 4, 16, 0, 0).Ticks;
        long fourHours = TimeSpan.FromHours(4).Ticks;
        long wednesday = new DateTime(2026, 5, 6, 16, 0, 0).Ticks;
        long friday = new DateTime(2026, 5, 8, 16, 0, 0).Ticks;
        Console.WriteLine("STD: {0} + 4h work = {1}", Text(start), Text(general.DatePlusMinutes(start, fourHours, 0)));
        Console.WriteLine("STD: {0} + 4h work = {1}", Text(wednesday), Text(general.DatePlusMinutes(wednesday, fourHours, 0)));
        Console.WriteLine("R1:  {0} + 4h work = {1} (R1 rests on 05-07)", Text(wednesday), Text(resource.DatePlusMinutes(wednesday, fourHours, 0)));
        // DateMinusDate returns ticks, shown here in hours, for Monday 2026-05-04 16:00 to Friday
        // 16:00.
        Console.WriteLine("STD: work from {0} to {1} = {2}h", Text(start), Text(friday), TimeSpan.FromTicks(general.DateMinusDate(friday, start)).TotalHours);
        Console.WriteLine("STD: 2026-05-05 whole rest day: {0}", general.IsRest24(new DateTime(2026, 5, 5).Ticks));

        BL_DOCUMENT doc = new BL_DOCUMENT();
        BL_BANK_MASTER_RECORD bank = new BL_BANK_MASTER_RECORD();
        bank.szBankGuid = (TUSString)"B1";
        bank.szBankName = (TString)"First Bank";
        // The bank holds the general calendar's record, which is what passes through the XML file.
        bank.calendar = records.GetGeneralCalendarRecordRef(std);
        doc.Banks.Add(bank);
        string szPath = Path.Combine(Path.GetTempPath(), "example-balance.xml");
        doc.SaveFile(szPath);
        BL_DOCUMENT loaded = BL_DOCUMENT.CreateFromFile(szPath);
        File.Delete(szPath);

        CalendarRecordPool reloaded = new CalendarRecordPool();
        // The pool is rebuilt only from the loaded bank record.
        reloaded.AddGeneralCalendar(loaded.Banks[0].calendar);
        SingleCalendar bankCalendar = new SingleCalendar(new CalendarPool(reloaded).GetGeneralCalendar(loaded.Banks[0].calendar.szCalendarID));
        Console.WriteLine("Bank {0} calendar {1}, reloaded: {2} + 4h work = {3}", loaded.Banks[0].szBankGuid, loaded.Banks[0].calendar.szCalendarID,
            Text(start), Text(bankCalendar.DatePlusMinutes(start, fourHours, 0)));
    }
}
