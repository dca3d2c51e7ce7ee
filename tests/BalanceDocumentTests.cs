/*
 * Builds a balance document holding one of each kind of record, saves it to a temporary file and
 * loads it back. The tests check that values survive, that empty values are left out of the XML
 * and read back as their defaults, and that a reloaded bank calendar still answers like the STD
 * calendar. A last test does the same round trip for application settings. KnownCalendars supplies
 * STD, AddStd and the At and Hours helpers.
 */
using System;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using System.Xml.Serialization;
using Xunit;
using NORRALIN;
using NORRALIN.Calendar;
using AppBalanceMC;
using static KnownCalendars;

/// <summary>
/// xUnit makes a new instance for each test, so each test writes its own temporary file and Dispose
/// removes it.
/// </summary>
public class BalanceDocumentTests : IDisposable
{
    readonly string m_szPath = Path.GetTempFileName();

    public void Dispose()
    {
        File.Delete(m_szPath);
    }

    /// <summary>
    /// The second account's Memo1 and the currency's DefaultJPY are never set, and the tests below
    /// rely on that to check how empty values are saved and read back.
    /// </summary>
    static BL_DOCUMENT Document()
    {
        BL_DOCUMENT doc = new BL_DOCUMENT();
        doc.OptionUserPreference.GraphType = BL_OPTION_USERPREFERENCE.PlotType.Weighted;

        BL_CURRENCY jpy = new BL_CURRENCY();
        jpy.szCode = (TUSString)"JPY";
        jpy.szName = (TString)"Yen";
        doc.Currencies.Add(jpy);

        BL_CURRENCY_EXCHANGE_RATE rate = new BL_CURRENCY_EXCHANGE_RATE();
        rate.dateApplyStart = (BDate)new DateTime(2026, 4, 1);
        rate.szCode1 = (TUSString)"USD";
        rate.Value1 = (TString)"1";
        rate.szCode2 = (TUSString)"JPY";
        rate.Value2 = (TString)"150";
        doc.ExchangeRates.Add(rate);

        CalendarRecordPool records = new CalendarRecordPool();
        AddStd(records);
        records.SetGeneralCalendarProperty(STD, (TString)"Standard");
        BL_BANK_MASTER_RECORD bank = new BL_BANK_MASTER_RECORD();
        bank.szBankGuid = (TUSString)"B1";
        bank.szBankCode = (TUSString)"0001";
        bank.szBankName = (TString)"First Bank";
        // The STD record is taken after its display name is set; the first test expects that name
        // back from the saved bank.
        bank.calendar = records.GetGeneralCalendarRecordRef(STD);
        for (int i = 1; i <= 2; ++i)
        {
            BL_ACCOUNT_MASTER_RECORD account = new BL_ACCOUNT_MASTER_RECORD();
            account.AccountGuid = (TUSString)("A" + i);
            account.szName = (TString)("Account " + i);
            account.szCurrencyCode = (TUSString)"JPY";
            bank.accounts.Add(account);
        }
        bank.accounts[0].szMemo1 = (TString)"salary";
        BL_RECONCILIATION_RECORD reconciliation = new BL_RECONCILIATION_RECORD();
        reconciliation.Date0000 = (BDate)new DateTime(2026, 4, 30);
        reconciliation.NewAmount = (TString)"1000";
        bank.accounts[0].ReconciliationRecords.Add(reconciliation);
        doc.Banks.Add(bank);

        BL_EVENTS group = new BL_EVENTS();
        group.bGroup = true;
        group.szName = (TString)"Monthly";
        BL_EVENTS child = new BL_EVENTS();
        child.szName = (TString)"Rent";
        BL_EVENT_RECORD record = new BL_EVENT_RECORD();
        record.DateYMD = (BDate)new DateTime(2026, 5, 25);
        record.OutAccountGuid = (TUSString)"A1";
        record.InAccountGuid = (TUSString)"A2";
        record.Amount = (TString)"80000";
        record.szCurrencyCode = (TUSString)"JPY";
        record.szMemo1 = (TString)"rent";
        record.szMemo2 = (TString)"May";
        // OffsetDateCount is the one TNumeric set here; the first test expects it back as 2.
        record.OffsetDateCount = (TNumeric<int>)2;
        child.Events.Add(record);
        group.Children.Add(child);
        doc.Events.Add(group);
        return doc;
    }

    BL_DOCUMENT SavedAndLoaded(BL_DOCUMENT doc)
    {
        // Both the save result and a non-null load are asserted, so a failed round trip stops the
        // test here.
        Assert.True(doc.SaveFile(m_szPath));
        BL_DOCUMENT loaded = BL_DOCUMENT.CreateFromFile(m_szPath);
        Assert.NotNull(loaded);
        return loaded;
    }

    [Fact]
    public void Document_ComesBackWithEveryValue()
    {
        BL_DOCUMENT doc = Document();
        BL_DOCUMENT loaded = SavedAndLoaded(doc);

        Assert.Equal(BL_OPTION_USERPREFERENCE.PlotType.Weighted, loaded.OptionUserPreference.GraphType);
        BL_CURRENCY jpy = loaded.Currencies.Single();
        Assert.Equal(doc.Currencies[0].szCode, jpy.szCode);
        Assert.Equal(doc.Currencies[0].szName, jpy.szName);
        Assert.True(jpy.DefaultJPY.IsEmpty);
        Assert.Equal(0, jpy.DigitBelowZero);

        BL_CURRENCY_EXCHANGE_RATE rate = loaded.ExchangeRates.Single();
        // Dates are compared by Ticks, which after the BDate round trip is the date at midnight.
        Assert.Equal(new DateTime(2026, 4, 1).Ticks, rate.dateApplyStart.Ticks);
        Assert.Equal((TUSString)"USD", rate.szCode1);
        Assert.Equal((TString)"1", rate.Value1);
        Assert.Equal((TUSString)"JPY", rate.szCode2);
        Assert.Equal((TString)"150", rate.Value2);

        BL_BANK_MASTER_RECORD bank = loaded.Banks.Single();
        Assert.Equal((TUSString)"B1", bank.szBankGuid);
        Assert.Equal((TUSString)"0001", bank.szBankCode);
        Assert.Equal((TString)"First Bank", bank.szBankName);
        Assert.Equal(STD, bank.calendar.szCalendarID);
        Assert.Equal((TString)"Standard", bank.calendar.szDisplayName);
        // The rest and work record lists are compared against the document as it was before
        // saving.
        Assert.Equal(doc.Banks[0].calendar.rest, bank.calendar.rest);
        Assert.Equal(doc.Banks[0].calendar.work, bank.calendar.work);
        Assert.Equal(2, bank.accounts.Count);
        Assert.Equal((TString)"salary", bank.accounts[0].szMemo1);
        Assert.True(bank.accounts[1].szMemo1.IsEmpty);
        Assert.Equal((TString)"Account 2", bank.accounts[1].szName);
        Assert.Equal((TUSString)"A2", bank.accounts[1].AccountGuid);
        BL_RECONCILIATION_RECORD reconciliation = bank.accounts[0].ReconciliationRecords.Single();
        Assert.Equal(new DateTime(2026, 4, 30).Ticks, reconciliation.Date0000.Ticks);
        Assert.Equal((TString)"1000", reconciliation.NewAmount);

        BL_EVENTS group = loaded.Events.Single();
        Assert.True(group.bGroup);
        Assert.Equal((TString)"Monthly", group.szName);
        BL_EVENT_RECORD record = group.Children.Single().Events.Single();
        BL_EVENT_RECORD expected = doc.Events[0].Children[0].Events[0];
        Assert.Equal(expected.DateYMD.Ticks, record.DateYMD.Ticks);
        Assert.Equal(expected.OutAccountGuid, record.OutAccountGuid);
        Assert.Equal(expected.InAccountGuid, record.InAccountGuid);
        Assert.Equal(expected.Amount, record.Amount);
        Assert.Equal(expected.szCurrencyCode, record.szCurrencyCode);
        Assert.Equal(expected.szMemo1, record.szMemo1);
        Assert.Equal(expected.szMemo2, record.szMemo2);
        Assert.Equal((TNumeric<int>)2, record.OffsetDateCount);
        // szDateYMDPattern was never set and must stay empty after loading.
        Assert.True(record.szDateYMDPattern.IsEmpty);
    }

    [Fact]
    public void Document_LeavesOutWhatIsEmpty_AndReadsItBackAsDefault()
    {
        Assert.True(Document().SaveFile(m_szPath));
        XElement root = XDocument.Load(m_szPath).Root;
        // Looks at the raw XML: the second account, whose Memo1 was never set, has no Memo1
        // element, while the first account's memo is written.
        Assert.Null(root.Descendants("Account").ElementAt(1).Element("Memo1"));
        Assert.NotNull(root.Descendants("Account").ElementAt(0).Element("Memo1"));
        Assert.Null(root.Descendants("Currency").Single().Element("DefaultRateToJPY"));
        // OptionReadOnly is expected as an element with no children.
        Assert.False(root.Element("OptionReadOnly").HasElements);
        // STD's Saturday record, added by AddStd, covers the whole day, so its start and finish
        // times are expected to be left out.
        XElement saturday = root.Descendants("Record").Single(r => (string)r.Element("DayOfWeek") == "Saturday");
        Assert.Null(saturday.Element("StartTime"));
        Assert.Null(saturday.Element("FinishTime"));
        // The record starting at 12:00 is expected to keep its finish time and start date but to
        // have no DayOfWeek element, which is the every-day case.
        XElement lunch = root.Descendants("Record").Single(r => (string)r.Element("StartTime") == "12:00");
        Assert.Equal("13:00", (string)lunch.Element("FinishTime"));
        Assert.Null(lunch.Element("DayOfWeek"));
        Assert.Equal("2026-01-01", (string)lunch.Element("StartDate"));

        // Index 5 of the reloaded rest list is taken as a whole-day, every-day record. With its
        // time elements absent, the BTimeFrom and BTimeTo defaults give 0 and a full day of ticks,
        // and BDayOfWeek gives -1.
        CalendarRecord wholeDay = BL_DOCUMENT.CreateFromFile(m_szPath).Banks[0].calendar.rest[5];
        Assert.Equal(0, wholeDay.timeFrom.Ticks);
        Assert.Equal(TimeSpan.TicksPerDay, wholeDay.timeTo.Ticks);
        Assert.Equal(-1, wholeDay.dayOfWeek.ToInt());

        XmlSerializer xs = new XmlSerializer(typeof(BDayOfWeek));
        StringWriter everyDay = new StringWriter();
        // A default BDayOfWeek is written as empty text, and empty text reads back as every day,
        // -1.
        xs.Serialize(everyDay, new BDayOfWeek());
        Assert.Equal(-1, ((BDayOfWeek)xs.Deserialize(new StringReader(everyDay.ToString()))).ToInt());
    }

    [Fact]
    public void ReloadedBankCalendar_AnswersAsStd()
    {
        BL_DOCUMENT loaded = SavedAndLoaded(Document());
        // A fresh record pool fed only the reloaded calendar must build a calendar that gives the
        // same results as STD for adding four hours and for the rest-day query.
        CalendarRecordPool records = new CalendarRecordPool();
        records.AddGeneralCalendar(loaded.Banks[0].calendar);
        SingleCalendar std = new SingleCalendar(new CalendarPool(records).GetGeneralCalendar(STD));
        Assert.Equal(At(5, 6, 11), std.DatePlusMinutes(At(5, 4, 16), Hours(4), 0));
        Assert.True(std.IsRest24(At(5, 5)));
    }

    [Fact]
    public void Settings_ComeBack()
    {
        BL_APPSETTINGS settings = new BL_APPSETTINGS();
        // Plain settings fields and a calendar pattern history are saved; the patterns must come
        // back in the order they were added.
        settings.m_szRecentFilePath = "/tmp/balance.xml";
        settings.m_bOpenRecentFile = true;
        settings.m_TreeViewWidth = 240;
        BL_CALENDAR_PATTERN_HISTORY history = new BL_CALENDAR_PATTERN_HISTORY();
        history.szUserPreferedID = STD;
        history.szPatterns.Add((TString)"Sat");
        history.szPatterns.Add((TString)"Sun");
        settings.m_CalendarPatternHistories.Add(history);
        Assert.True(settings.SaveFile(m_szPath));

        BL_APPSETTINGS loaded = BL_APPSETTINGS.CreateFromFile(m_szPath);
        Assert.Equal("/tmp/balance.xml", loaded.m_szRecentFilePath);
        Assert.True(loaded.m_bOpenRecentFile);
        Assert.Equal(240, loaded.m_TreeViewWidth);
        Assert.Equal(STD, loaded.m_CalendarPatternHistories.Single().szUserPreferedID);
        Assert.Equal(new[] { (TString)"Sat", (TString)"Sun" }, loaded.m_CalendarPatternHistories[0].szPatterns);
    }
}
