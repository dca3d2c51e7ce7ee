/*
 * Defines the XML form of a balance document and of the application settings, and loads and saves
 * both with XmlSerializer. BL_DOCUMENT is the root: read-only options, user preferences,
 * currencies, exchange rates, banks that hold accounts and their reconciliation records, and a
 * tree of event groups. Most optional members have a companion bool named after them plus
 * "Specified", so empty values are not written. SaveFile writes the whole object graph in one call
 * and CreateFromFile rebuilds it. On failure, both report the exception text in a message box and
 * return false or null.
 */
using System;
using System.Collections.Generic;
using System.Xml.Serialization;

using NORRALIN;
using System.Windows.Forms;
using System.IO;

namespace AppBalanceMC
{
	/// <summary>
	/// Date range options; each bound is written only when it is not empty.
	/// </summary>
	public class BL_OPTION_READONLY
	{
		[XmlElement("DateMin")] public NORRALIN.BDate dateMin0000;
		[XmlElement("DateMax")] public NORRALIN.BDate dateMax0000;

		/// <summary>
		/// XmlSerializer looks for a public bool named after a member plus "Specified" to decide
		/// whether to write that member. The getter works this out from emptiness. The empty setter
		/// throws away the true that the deserializer assigns when the element is read, so the flag
		/// always follows the data. The same pattern repeats in every class below.
		/// </summary>
		[XmlIgnore] public bool dateMin0000Specified { get { return ! dateMin0000.IsEmpty; } set { } }
		[XmlIgnore] public bool dateMax0000Specified { get { return ! dateMax0000.IsEmpty; } set { } }
	}

	/// <summary>
	/// XmlSerializer runs the parameterless constructor before it fills elements, so the values set
	/// there are what a file without these elements gets.
	/// </summary>
	public class BL_OPTION_USERPREFERENCE
	{
		/// <summary>
		/// Has no Specified companion, so it is always written; it defaults to 0 and is not
		/// range-checked here.
		/// </summary>
		[XmlElement("BeginningDayOfWeek")] public int BeginningDayOfWeek;
		/// <summary>
		/// XmlSerializer writes enum values by member name. Renaming a member makes files that hold
		/// the old name fail to load.
		/// </summary>
		public enum EnumPriorityOfAccountActivity
		{
			PriorWithdrawals = 0,
			PriorDeposits = 1,
		}
		[XmlElement("PriorityOfAccountActivity")] public EnumPriorityOfAccountActivity PriorityOfAccountActivity;

		public BL_OPTION_USERPREFERENCE()
		{
			PriorityOfAccountActivity = EnumPriorityOfAccountActivity.PriorWithdrawals;
			GraphType = PlotType.Simple;
			EventSpecifyMode_0YMD_1Pattern = EventInputMode.DateOnly;
			DisplaySpan_0All_to_NYears = 0;
		}

		public enum PlotType
		{
			Simple = 0,
			Weighted = 1,
		}
		[XmlElement(ElementName="GraphType")] public PlotType GraphType;

		public enum EventInputMode
		{
			DateOnly = 0,
			DateAndPattern = 1,
		}
		/// <summary>
		/// The XML element name differs from the field name. The element name is what existing
		/// files depend on, so only the field can be renamed freely.
		/// </summary>
		[XmlElement(ElementName="EventInputMode")] public EventInputMode EventSpecifyMode_0YMD_1Pattern;

		[XmlElement(ElementName="BalanceDisplaySpan")] public int DisplaySpan_0All_to_NYears;
	}

	/// <summary>
	/// A currency entry. The code, name and default rate are strings that are written only when not
	/// empty.
	/// </summary>
	public class BL_CURRENCY
	{
		[XmlElement("Code")] public NORRALIN.TUSString szCode;
		[XmlElement("Name")] public NORRALIN.TString szName;
		[XmlElement("DefaultRateToJPY")] public NORRALIN.TString DefaultJPY;
		/// <summary>
		/// Has no Specified companion, so it is written even when it is 0.
		/// </summary>
		[XmlElement("DigitBelowZero")] public int DigitBelowZero;

		[XmlIgnore] public bool szCodeSpecified { get { return ! szCode.IsEmpty; } set { } }
		[XmlIgnore] public bool szNameSpecified { get { return ! szName.IsEmpty; } set { } }
		[XmlIgnore] public bool DefaultJPYSpecified { get { return ! DefaultJPY.IsEmpty; } set { } }

		public BL_CURRENCY()
		{
			szCode = new NORRALIN.TUSString();
			szName = new NORRALIN.TString();
		}
	}

	/// <summary>
	/// An exchange rate between two currency codes, with the date it applies from. Each value is
	/// kept as text and each part is omitted when empty.
	/// </summary>
	public class BL_CURRENCY_EXCHANGE_RATE
	{
		[XmlElement("ApplyStartDate")] public NORRALIN.BDate dateApplyStart;
		[XmlElement("Code1")] public NORRALIN.TUSString szCode1;
		[XmlElement("Rate1")] public NORRALIN.TString Value1;
		[XmlElement("Code2")] public NORRALIN.TUSString szCode2;
		[XmlElement("Rate2")] public NORRALIN.TString Value2;

		[XmlIgnore] public bool dateApplyStartSpecified { get { return ! dateApplyStart.IsEmpty; } set { } }
		[XmlIgnore] public bool szCode1Specified { get { return ! szCode1.IsEmpty; } set { } }
		[XmlIgnore] public bool Value1Specified { get { return ! Value1.IsEmpty; } set { } }
		[XmlIgnore] public bool szCode2Specified { get { return ! szCode2.IsEmpty; } set { } }
		[XmlIgnore] public bool Value2Specified { get { return ! Value2.IsEmpty; } set { } }

		public BL_CURRENCY_EXCHANGE_RATE()
		{
			szCode1 = new NORRALIN.TUSString();
			Value1 = new NORRALIN.TString();
			szCode2 = new NORRALIN.TUSString();
			Value2 = new NORRALIN.TString();
		}
	}

	/// <summary>
	/// One reconciliation entry: a date with the balance recorded for it, stored as text.
	/// </summary>
	public class BL_RECONCILIATION_RECORD
	{
		[XmlElement("Date")] public NORRALIN.BDate Date0000;
		[XmlElement("Balance")] public NORRALIN.TString NewAmount;

		[XmlIgnore] public bool Date0000Specified { get { return ! Date0000.IsEmpty; } set { } }
		[XmlIgnore] public bool NewAmountSpecified { get { return ! NewAmount.IsEmpty; } set { } }

		public BL_RECONCILIATION_RECORD()
		{
			NewAmount = new NORRALIN.TString();
		}
	}

	/// <summary>
	/// AccountGuid and szCurrencyCode have no Specified companion and are always written. The other
	/// text fields are skipped when empty.
	/// </summary>
	public class BL_ACCOUNT_MASTER_RECORD
	{
		[XmlElement("AccountId")] public NORRALIN.TUSString AccountGuid;
		[XmlElement("BranchCode")] public NORRALIN.TUSString szBranchCode;
		[XmlElement("AccountNumber")] public NORRALIN.TUSString szAccountNumber;
		[XmlElement("Name")] public NORRALIN.TString szName;
		[XmlElement("Memo1")] public NORRALIN.TString szMemo1;
		[XmlElement("CurrencyCode")] public NORRALIN.TUSString szCurrencyCode;

		[XmlArray("Reconciliations"), XmlArrayItem("Reconciliation")]
		public List<BL_RECONCILIATION_RECORD> ReconciliationRecords;

		[XmlIgnore] public bool szBranchCodeSpecified { get { return ! szBranchCode.IsEmpty; } set { } }
		[XmlIgnore] public bool szAccountNumberSpecified { get { return ! szAccountNumber.IsEmpty; } set { } }
		[XmlIgnore] public bool szNameSpecified { get { return ! szName.IsEmpty; } set { } }
		[XmlIgnore] public bool szMemo1Specified { get { return ! szMemo1.IsEmpty; } set { } }
		/// <summary>
		/// Counts the list that the constructor creates, so this getter does not see null for a
		/// freshly built record. An empty list produces no "Reconciliations" element.
		/// </summary>
		[XmlIgnore] public bool ReconciliationRecordsSpecified { get { return ReconciliationRecords.Count != 0; } set { } }

		public BL_ACCOUNT_MASTER_RECORD()
		{
			AccountGuid = new NORRALIN.TUSString();
			szBranchCode = new NORRALIN.TUSString();
			szAccountNumber = new NORRALIN.TUSString();
			szName = new NORRALIN.TString();
			szMemo1 = new NORRALIN.TString();
			szCurrencyCode = new NORRALIN.TUSString();
			ReconciliationRecords = new List<BL_RECONCILIATION_RECORD>();
		}
	}

	/// <summary>
	/// A bank with its own calendar record and accounts. The calendar has no Specified companion,
	/// so it is always written.
	/// </summary>
	public class BL_BANK_MASTER_RECORD
	{
		[XmlElement("BankId")] public NORRALIN.TUSString szBankGuid;
		[XmlElement("Code")] public NORRALIN.TUSString szBankCode;
		[XmlElement("Name")] public NORRALIN.TString szBankName;
		[XmlElement("Calendar")] public NORRALIN.Calendar.GeneralCalendarRecord calendar;
		[XmlArray("Accounts"), XmlArrayItem("Account")]
		public List<BL_ACCOUNT_MASTER_RECORD> accounts;

		[XmlIgnore] public bool szBankGuidSpecified { get { return ! szBankGuid.IsEmpty; } set { } }
		[XmlIgnore] public bool szBankCodeSpecified { get { return ! szBankCode.IsEmpty; } set { } }
		[XmlIgnore] public bool szBankNameSpecified { get { return ! szBankName.IsEmpty; } set { } }
		[XmlIgnore] public bool accountsSpecified { get { return accounts.Count != 0; } set { } }

		public BL_BANK_MASTER_RECORD()
		{
			szBankGuid = new NORRALIN.TUSString();
			szBankCode = new NORRALIN.TUSString();
			szBankName = new NORRALIN.TString();
			calendar = new NORRALIN.Calendar.GeneralCalendarRecord();
			accounts = new List<BL_ACCOUNT_MASTER_RECORD>();
		}
	}

	/// <summary>
	/// An event entry: a date or date pattern, two account ids, an amount with its currency, two
	/// memos and an offset day count. Every member except the currency code is written only when
	/// non-empty.
	/// </summary>
	public class BL_EVENT_RECORD
	{
		[XmlElement("Date")] public NORRALIN.BDate DateYMD;
		[XmlElement("DatePattern")] public NORRALIN.TString szDateYMDPattern;
		[XmlElement("OutAccountId")] public NORRALIN.TUSString OutAccountGuid;
		[XmlElement("InAccountId")] public NORRALIN.TUSString InAccountGuid;
		[XmlElement("Amount")] public NORRALIN.TString Amount;
		[XmlElement("CurrencyCode")] public NORRALIN.TUSString szCurrencyCode;
		[XmlElement("Memo1")] public NORRALIN.TString szMemo1;
		[XmlElement("Memo2")] public NORRALIN.TString szMemo2;
		[XmlElement("OffsetDateCount")] public NORRALIN.TNumeric<int> OffsetDateCount;

		[XmlIgnore] public bool DateYMDSpecified { get { return ! DateYMD.IsEmpty; } set { } }
		[XmlIgnore] public bool szDateYMDPatternSpecified { get { return ! szDateYMDPattern.IsEmpty; } set { } }
		[XmlIgnore] public bool OutAccountGuidSpecified { get { return ! OutAccountGuid.IsEmpty; } set { } }
		[XmlIgnore] public bool InAccountGuidSpecified { get { return ! InAccountGuid.IsEmpty; } set { } }
		[XmlIgnore] public bool AmountSpecified { get { return ! Amount.IsEmpty; } set { } }
		[XmlIgnore] public bool szMemo1Specified { get { return ! szMemo1.IsEmpty; } set { } }
		[XmlIgnore] public bool szMemo2Specified { get { return ! szMemo2.IsEmpty; } set { } }
		[XmlIgnore] public bool OffsetDateCountSpecified { get { return ! OffsetDateCount.IsEmpty; } set { } }

		public BL_EVENT_RECORD()
		{
			DateYMD = new NORRALIN.BDate();
			szDateYMDPattern = new NORRALIN.TString();
			OutAccountGuid = new NORRALIN.TUSString();
			InAccountGuid = new NORRALIN.TUSString();
			Amount = new NORRALIN.TString();
			szCurrencyCode = new NORRALIN.TUSString();
			szMemo1 = new NORRALIN.TString();
			szMemo2 = new NORRALIN.TString();
			OffsetDateCount = new NORRALIN.TNumeric<int>();
		}
	}

	/// <summary>
	/// A node in a recursive event tree. Events holds this node's records, Children holds nested
	/// nodes, and bGroup is written as an XML attribute rather than an element.
	/// </summary>
	public class BL_EVENTS
	{
		[XmlElement("EventsId")] public NORRALIN.TUSString EventsGuid;
		[XmlElement("Name")] public NORRALIN.TString szName;
		[XmlAttribute("Group")] public bool bGroup;
		[XmlArray("Records"), XmlArrayItem("Record")]
		public List< BL_EVENT_RECORD > Events;

		/// <summary>
		/// Nested nodes are serialized under "Events"/"Event", the same names the root document
		/// uses for its top-level list. The field called Events, however, maps to
		/// "Records"/"Record", so the field names and element names do not line up.
		/// </summary>
		[XmlArray("Events"), XmlArrayItem("Event")]
		public List< BL_EVENTS > Children;

		[XmlIgnore] public bool EventsGuidSpecified { get { return ! EventsGuid.IsEmpty; } set { } }
		[XmlIgnore] public bool szNameSpecified { get { return ! szName.IsEmpty; } set { } }
		[XmlIgnore] public bool EventsSpecified { get { return Events.Count != 0; } set { } }
		[XmlIgnore] public bool ChildrenSpecified { get { return Children.Count != 0; } set { } }

		public BL_EVENTS()
		{
			EventsGuid = new NORRALIN.TUSString();
			szName = new NORRALIN.TString();
			Events = new List< BL_EVENT_RECORD >();
			Children = new List< BL_EVENTS >();
		}
	}

	/// <summary>
	/// The root element is "Document". The two option objects have no attribute and are written as
	/// elements named after their fields.
	/// </summary>
	[XmlRoot(ElementName="Document")]
	public class BL_DOCUMENT
	{
		public BL_OPTION_READONLY OptionReadOnly;
		public BL_OPTION_USERPREFERENCE OptionUserPreference;

		[XmlArray("Currencies"), XmlArrayItem("Currency")]
		public List<BL_CURRENCY> Currencies;

		[XmlArray("ExchangeRates"), XmlArrayItem("ExchangeRate")]
		public List<BL_CURRENCY_EXCHANGE_RATE> ExchangeRates;

		[XmlArray("Banks"), XmlArrayItem("Bank")]
		public List<BL_BANK_MASTER_RECORD> Banks;

		[XmlArray("Events"), XmlArrayItem("Event")]
		public List<BL_EVENTS> Events;

		[XmlIgnore] public bool CurrenciesSpecified { get { return Currencies.Count != 0; } set { } }
		[XmlIgnore] public bool ExchangeRatesSpecified { get { return ExchangeRates.Count != 0; } set { } }
		[XmlIgnore] public bool BanksSpecified { get { return Banks.Count != 0; } set { } }
		[XmlIgnore] public bool EventsSpecified { get { return Events.Count != 0; } set { } }

		public BL_DOCUMENT()
		{
			OptionReadOnly = new BL_OPTION_READONLY();
			OptionUserPreference = new BL_OPTION_USERPREFERENCE();
			Currencies = new List<BL_CURRENCY>();
			ExchangeRates = new List<BL_CURRENCY_EXCHANGE_RATE>();
			Banks = new List<BL_BANK_MASTER_RECORD>();
			Events = new List<BL_EVENTS>();
		}

		/// <summary>
		/// Creates the file or overwrites it and serializes the whole graph. It returns true on
		/// success. On any exception it closes the writer if one was opened, shows the full
		/// exception text and returns false.
		/// </summary>
		public bool SaveFile(string szXmlPathName)
		{
			StreamWriter sw = null;
			try{
				XmlSerializer xs;

				xs = new XmlSerializer(typeof(BL_DOCUMENT));
				// false means overwrite rather than append.
				sw = new StreamWriter(szXmlPathName, false);
				xs.Serialize(sw, this); // write object
				sw.Close();
				return true;
			}
			catch(Exception ex){ try { if (sw != null) sw.Close(); } catch { } MessageBox.Show(ex.ToString()); return false; }
		}

		/// <summary>
		/// Returns the deserialized document, or null after a message box if opening or parsing
		/// fails. Callers must check for null.
		/// </summary>
		public static BL_DOCUMENT CreateFromFile(string szXmlPathName)
		{
			BL_DOCUMENT vs = null;
			StreamReader sr = null;

			try
			{
				XmlSerializer xs;

				xs = new XmlSerializer(typeof(BL_DOCUMENT));
				// true lets the reader detect the encoding from a byte order mark.
				sr = new StreamReader(szXmlPathName, true);
				vs = (BL_DOCUMENT)xs.Deserialize(sr);
			}
			catch(Exception ex)
			{
				MessageBox.Show(ex.ToString());
			}

			// Runs on both the success path and the failure path. Errors while closing are ignored
			// so that they cannot hide the result.
			try { if (sr != null) sr.Close(); } catch { }
			return vs;
		}
	}

	/// <summary>
	/// Holds one ID with its list of calendar pattern strings, kept as part of the application
	/// settings.
	/// </summary>
	public class BL_CALENDAR_PATTERN_HISTORY
	{
		[XmlElement(ElementName="ID")] public NORRALIN.TUSString szUserPreferedID;

		[XmlArray("Patterns"), XmlArrayItem("Pattern")]
		public List<NORRALIN.TString> szPatterns;

		public BL_CALENDAR_PATTERN_HISTORY()
		{
			szUserPreferedID = new NORRALIN.TUSString();
			szPatterns = new List<NORRALIN.TString>();
		}
	}

	/// <summary>
	/// Application settings saved separately from documents, under the root element "AppSettings".
	/// </summary>
	[XmlRoot(ElementName="AppSettings")]
	public class BL_APPSETTINGS
	{
		[XmlElement(ElementName = "RecentFilePath")]
		public string m_szRecentFilePath;

		[XmlElement(ElementName = "OpenRecentFile")]
		public bool m_bOpenRecentFile;

		[XmlArray("CalendarPatternHistories"), XmlArrayItem("History")]
		public List<BL_CALENDAR_PATTERN_HISTORY> m_CalendarPatternHistories;

		[XmlElement(ElementName="TreeViewWidth")]
		public int m_TreeViewWidth;

		/// <summary>
		/// Only the list is created here. The recent file path stays null, the flag false and the
		/// width 0 until a file sets them.
		/// </summary>
		public BL_APPSETTINGS()
		{
			m_CalendarPatternHistories = new List<BL_CALENDAR_PATTERN_HISTORY>();
		}

		/// <summary>
		/// Works the same way as BL_DOCUMENT.SaveFile: overwrite, return true, or show the error
		/// and return false.
		/// </summary>
		public bool SaveFile(string szXmlPathName)
		{
			StreamWriter sw = null;
			try{
				XmlSerializer xs;

				xs = new XmlSerializer(typeof(BL_APPSETTINGS));
				sw = new StreamWriter(szXmlPathName, false);
				xs.Serialize(sw, this); // write object
				sw.Close();
				return true;
			}
			catch(Exception ex){ try { if (sw != null) sw.Close(); } catch { } MessageBox.Show(ex.ToString()); return false; }
		}

		/// <summary>
		/// The serializer and reader are created outside the try block, so a missing or unreadable
		/// file throws to the caller instead of returning null. Only a parse failure is shown in a
		/// message box and gives null.
		/// </summary>
		public static BL_APPSETTINGS CreateFromFile(string szXmlPathName)
		{
			BL_APPSETTINGS vs = null;
			XmlSerializer xs;
			StreamReader sr;

			xs = new XmlSerializer(typeof(BL_APPSETTINGS));
			sr = new StreamReader(szXmlPathName, true);
			try{ vs = (BL_APPSETTINGS)xs.Deserialize(sr); }
			catch(Exception ex){ MessageBox.Show(ex.ToString()); }
			sr.Close();
			return vs;
		}
	}
}
