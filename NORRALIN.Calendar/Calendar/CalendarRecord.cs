/*
 * Holds calendar data as XML-serializable records and stores them by ID. CalendarRecord is one
 * dated, timed, weekday-limited entry. GeneralCalendarRecord and ResourceCalendarRecord each keep
 * separate rest and work lists, and a resource also names a base calendar. CalendarRecordPool
 * keeps one dictionary per kind keyed by TUSString, creates entries on first use through
 * _CreateGeneral and _CreateResource, and hands out the live records that CalendarPool reads to
 * build patterns.
 */
using System;
using System.Collections.Generic;
using System.Xml.Serialization;

namespace NORRALIN.Calendar
{
	public struct CalendarRecord
	{
		[XmlElement("StartDate")  ] public BDate dt0000From;
		[XmlElement("FinishDate") ] public BDate dt0000Until;
		[XmlElement("StartTime")  ] public BTimeFrom timeFrom;
		[XmlElement("FinishTime") ] public BTimeTo timeTo;
		[XmlElement("DayOfWeek")  ] public BDayOfWeek dayOfWeek;
		/// <summary>
		/// These properties follow XmlSerializer's ...Specified convention: the matching element is
		/// written only when the getter returns true, and the empty setters ignore whatever
		/// deserialization assigns. A day of week is written only when ToInt() is in 0..6.
		/// </summary>
		[XmlIgnore] public bool dayOfWeekSpecified { get{ return 0<=dayOfWeek.ToInt() && dayOfWeek.ToInt()<=6 ? true : false; } set{} }
		/// <summary>
		/// Start and finish time are written or left out together. Both are left out only for the
		/// whole-day span of timeFrom 0 and timeTo TimeSpan.TicksPerDay; any other pair, e.g. 0 to
		/// 12 hours, writes both.
		/// </summary>
		[XmlIgnore] public bool timeFromSpecified { get { return timeFrom.Ticks==0 && timeTo.Ticks==TimeSpan.TicksPerDay ? false : true; } set { } }
		[XmlIgnore] public bool timeToSpecified { get { return timeFrom.Ticks==0 && timeTo.Ticks==TimeSpan.TicksPerDay ? false : true; } set { } }

		/// <summary>
		/// The dates are converted to BDate by explicit cast; times and weekday are stored as
		/// given.
		/// </summary>
		public CalendarRecord( DateTime _dt0000From, DateTime _dt0000Until, BTimeFrom _timeFrom, BTimeTo _timeTo, BDayOfWeek _dayOfWeek )
		{
			dt0000From = (BDate)_dt0000From;
			dt0000Until = (BDate)_dt0000Until;
			timeFrom = _timeFrom;
			timeTo = _timeTo;
			dayOfWeek = _dayOfWeek;
		}
	}

	public class GeneralCalendarRecord
	{
		[XmlElement("ID")  ] public TUSString szCalendarID = new TUSString();
		[XmlElement("DisplayName")] public TString szDisplayName = new TString();
		[XmlArray("Rest"),XmlArrayItem("Record")] public List<CalendarRecord> rest = new List<CalendarRecord>();
		[XmlArray("Work"), XmlArrayItem("Record")] public List<CalendarRecord> work = new List<CalendarRecord>();

		/// <summary>
		/// Empty IDs, names and lists are left out of the XML.
		/// </summary>
		[XmlIgnore] public bool szCalendarIDSpecified { get { return szCalendarID.IsEmpty ? false : true; } set { } }
		[XmlIgnore] public bool szDisplayNameSpecified { get { return szDisplayName.IsEmpty ? false : true; } set { } }
		[XmlIgnore] public bool restSpecified { get { return 0<rest.Count ? true : false; } set { } }
		[XmlIgnore] public bool workSpecified { get { return 0<work.Count ? true : false; } set { } }

		public GeneralCalendarRecord() { }
		/// <summary>
		/// The rest and work lists are this object's own List instances filled with the
		/// CalendarRecord struct values, so adding to or removing from one side's lists leaves the
		/// other's unchanged; the ID and name are assigned, not rebuilt.
		/// </summary>
		public GeneralCalendarRecord( GeneralCalendarRecord other )
		{
			szCalendarID = other.szCalendarID;
			szDisplayName = other.szDisplayName;
			rest.Clear(); for( int i=0, n=other.rest.Count; i<n; ++i ) rest.Add( other.rest[i] );
			work.Clear(); for( int i=0, n=other.work.Count; i<n; ++i ) work.Add( other.work[i] );
		}
		/// <summary>
		/// Overwrites every field from other, replacing both lists' contents while keeping this
		/// record's List objects.
		/// </summary>
		public void DeepCopyFrom( GeneralCalendarRecord other )
		{
			szCalendarID = other.szCalendarID;
			szDisplayName = other.szDisplayName;
			rest.Clear(); for( int i = 0, n = other.rest.Count; i < n; ++i ) rest.Add( other.rest[i] );
			work.Clear(); for( int i = 0, n = other.work.Count; i < n; ++i ) work.Add( other.work[i] );
		}
	}

	public class ResourceCalendarRecord
	{
		[XmlElement("BaseCalendarID" ) ] public TUSString szBaseCalendarID = new TUSString();
		[XmlArray("Rest"),XmlArrayItem("Record")] public List<CalendarRecord> rest = new List<CalendarRecord>();
		[XmlArray("Work"), XmlArrayItem("Record")] public List<CalendarRecord> work = new List<CalendarRecord>();

		[XmlIgnore] public bool szBaseCalendarIDSpecified { get { return szBaseCalendarID.IsEmpty ? false : true; } set { } }
		[XmlIgnore] public bool restSpecified { get { return 0<rest.Count ? true : false; } set { } }
		[XmlIgnore] public bool workSpecified { get { return 0<work.Count ? true : false; } set { } }

		public ResourceCalendarRecord() { }
		public ResourceCalendarRecord( ResourceCalendarRecord other )
		{
			szBaseCalendarID = other.szBaseCalendarID;
			rest.Clear(); for( int i=0, n=other.rest.Count; i<n; ++i ) rest.Add( other.rest[i] );
			work.Clear(); for( int i=0, n=other.work.Count; i<n; ++i ) work.Add( other.work[i] );
		}
		public void DeepCopyFrom( ResourceCalendarRecord other )
		{
			szBaseCalendarID = other.szBaseCalendarID;
			rest.Clear(); for( int i = 0, n = other.rest.Count; i < n; ++i ) rest.Add( other.rest[i] );
			work.Clear(); for( int i = 0, n = other.work.Count; i < n; ++i ) work.Add( other.work[i] );
		}
	}

	public class CalendarRecordPool : ICalendarRecordAccess
	{
		public void Clear()
		{
			m_mapGeneral.Clear();
			m_mapResource.Clear();
		}
		public void SetGeneralCalendarRecords( List<GeneralCalendarRecord> records )
		{
			// Records with an empty ID are skipped, and a record is copied in only when its ID
			// gets a new entry. An ID already in the pool, or repeated later in the list, keeps
			// its first content.
			for( int i=0, n=records.Count; i<n; ++i )
			{
				if( !records[i].szCalendarID.IsEmpty )
				{
					GeneralCalendarRecord recordDest;
					if( _CreateGeneral( records[i].szCalendarID, out recordDest ) ) { recordDest.DeepCopyFrom( records[i] ); }
				}
			}
		}

		/// <summary>
		/// Like SetGeneralCalendarRecords for one record: an existing ID is left unchanged.
		/// </summary>
		public void	AddGeneralCalendar   ( GeneralCalendarRecord record ) { if( !record.szCalendarID.IsEmpty ) { GeneralCalendarRecord recordDest; if( _CreateGeneral( record.szCalendarID, out recordDest ) ) { recordDest.DeepCopyFrom( record ); } } }
		/// <summary>
		/// Keyed by the given resource ID, since ResourceCalendarRecord carries no ID; an existing
		/// entry is left unchanged.
		/// </summary>
		public void	AddResourceCalendar  ( TUSString szResourceID, ResourceCalendarRecord record ) { if( !szResourceID.IsEmpty ) { ResourceCalendarRecord recordDest; if( _CreateResource( szResourceID, out recordDest ) ) { recordDest.DeepCopyFrom( record ); } } }
		/// <summary>
		/// Creates the calendar if missing, then overwrites only its display name; unlike the Add
		/// methods, this one has no empty-ID check.
		/// </summary>
		public void SetGeneralCalendarProperty  ( TUSString szCalendarID, TString szDisplayName ) { GeneralCalendarRecord record; _CreateGeneral( szCalendarID, out record ); record.szDisplayName = szDisplayName;     }
		/// <summary>
		/// Appends one record to an entry created on demand: false puts it in the work list, true
		/// in the rest list.
		/// </summary>
		public void AddGeneralCalendarRecord    ( TUSString szCalendarID, DateTime dt0000From, DateTime dt0000Until, BTimeFrom timeFrom, BTimeTo timeTo, BDayOfWeek dayofweek, bool bFalseForWork_TrueForRest ) { GeneralCalendarRecord record; _CreateGeneral  ( szCalendarID , out record ); if( !bFalseForWork_TrueForRest ) record.work.Add( new CalendarRecord( dt0000From, dt0000Until, timeFrom, timeTo, dayofweek ) ); else record.rest.Add( new CalendarRecord( dt0000From, dt0000Until, timeFrom, timeTo, dayofweek ) ); }
		/// <summary>
		/// Only the base calendar ID is replaced; existing rest and work records stay.
		/// </summary>
		public void SetResourceCalendarProperty ( TUSString szResourceID, TUSString szBaseCalendarID ) { ResourceCalendarRecord record; _CreateResource( szResourceID  , out record ); record.szBaseCalendarID = szBaseCalendarID; }
		public void AddResourceCalendarRecord   ( TUSString szResourceID, DateTime dt0000From, DateTime dt0000Until, BTimeFrom timeFrom, BTimeTo timeTo, BDayOfWeek dayofweek, bool bFalseForWork_TrueForRest ) { ResourceCalendarRecord record; _CreateResource( szResourceID  , out record ); if( !bFalseForWork_TrueForRest ) record.work.Add( new CalendarRecord( dt0000From, dt0000Until, timeFrom, timeTo, dayofweek ) ); else record.rest.Add( new CalendarRecord( dt0000From, dt0000Until, timeFrom, timeTo, dayofweek ) ); }

		public void RemoveGeneralCalendar( TUSString szCalendarID ) { if( m_mapGeneral.ContainsKey( szCalendarID   ) ) m_mapGeneral   .Remove( szCalendarID   ); }
		public void RemoveResourceCalendar( TUSString szResourceID ) { if( m_mapResource.ContainsKey( szResourceID ) ) m_mapResource.Remove( szResourceID ); }

		/// <summary>
		/// Returns the stored object itself, or null when the ID is absent; CalendarPool treats
		/// null as an all-off calendar.
		/// </summary>
		public GeneralCalendarRecord	GetGeneralCalendarRecordRef( TUSString szCalendarID ) { if( m_mapGeneral.ContainsKey( szCalendarID  ) ) return m_mapGeneral  [szCalendarID]; return null; }
		public ResourceCalendarRecord	GetResourceCalendarRecordRef( TUSString szResourceID ) { if( m_mapResource.ContainsKey( szResourceID ) ) return m_mapResource[szResourceID]; return null; }

		/// <summary>
		/// The list is new but holds the live stored records, ordered by TUSString.Compare on their
		/// calendar IDs, so edits to its items change the pool.
		/// </summary>
		public List<GeneralCalendarRecord> GetGeneralCalendarRecordsRef()
		{
			List<GeneralCalendarRecord> ret = new List<GeneralCalendarRecord>();
			foreach( GeneralCalendarRecord record in m_mapGeneral.Values ) ret.Add( record );
			ret.Sort( new _GeneralCalendarRecordSorter() );
			return ret;
		}
		/// <summary>
		/// Same order as GetGeneralCalendarRecordsRef, but each item is a copy made by the copy
		/// constructor.
		/// </summary>
		public List<GeneralCalendarRecord> GetGeneralCalendarRecordsDeepCopy()
		{
			List<GeneralCalendarRecord> ret = new List<GeneralCalendarRecord>();
			foreach( GeneralCalendarRecord record in m_mapGeneral.Values ) ret.Add( new GeneralCalendarRecord( record ) );
			ret.Sort( new _GeneralCalendarRecordSorter() );
			return ret;
		}

		private class _GeneralCalendarRecordSorter : IComparer<GeneralCalendarRecord> { public int Compare( GeneralCalendarRecord x, GeneralCalendarRecord y ) { return TUSString.Compare( x.szCalendarID, y.szCalendarID ); } }

		/// <summary>
		/// When the ID is new, registers a fresh record under it, hands it out and returns true.
		/// Otherwise hands out the existing record and returns false, which the Add and Set methods
		/// use to decide whether to copy.
		/// </summary>
		private bool _CreateGeneral( TUSString szCalendarID, out GeneralCalendarRecord record )
		{
			if( m_mapGeneral.ContainsKey( szCalendarID ) ) { record = m_mapGeneral[szCalendarID]; return false; }
			GeneralCalendarRecord newBlock = new GeneralCalendarRecord();
			newBlock.szCalendarID = szCalendarID;
			m_mapGeneral.Add( szCalendarID, newBlock );
			record = newBlock;
			return true;
		}
		private bool _CreateResource( TUSString szResourceID, out ResourceCalendarRecord record )
		{
			if( m_mapResource.ContainsKey( szResourceID ) ) { record = m_mapResource[szResourceID]; return false; }
			ResourceCalendarRecord newBlock = new ResourceCalendarRecord();
			m_mapResource.Add( szResourceID, newBlock );
			record = newBlock;
			return true;
		}

		/// <summary>
		/// Resource entries are identified only by their key here, as ResourceCalendarRecord has no
		/// ID field.
		/// </summary>
		private Dictionary<TUSString, GeneralCalendarRecord> m_mapGeneral = new Dictionary<TUSString, GeneralCalendarRecord>();
		private Dictionary<TUSString, ResourceCalendarRecord> m_mapResource = new Dictionary<TUSString, ResourceCalendarRecord>();
	}
}
