/*
 * Builds and caches read-only bit patterns for calendars whose records come from an
 * ICalendarRecordAccess. A general calendar is built from its rest and work records. A resource
 * calendar first replays its base general calendar, then applies its own records. A CalKey naming
 * several calendars replays each part's built pattern into one new pattern. Every build calls
 * Phase1 for each record and Phase2 once at the end before wrapping the result, and each result
 * stays cached by its CalKey until Clear or Initialize.
 */
using System.Collections.Generic;

namespace NORRALIN.Calendar
{
	public class CalendarPool
	{
		/// <summary>
		/// With this constructor the record source is null, so only cached or empty keys can be
		/// answered until Initialize supplies one.
		/// </summary>
		public CalendarPool()
		{
			m_ICalendarRecordAccess = null;
		}
		public CalendarPool( ICalendarRecordAccess _ICalendarRecordAccess )
		{		
			m_ICalendarRecordAccess = _ICalendarRecordAccess;
		}
		/// <summary>
		/// Swapping the record source drops every cached pattern, because those were built from the
		/// previous source's records.
		/// </summary>
		public void Initialize( ICalendarRecordAccess _ICalendarRecordAccess )
		{
			m_ICalendarRecordAccess = _ICalendarRecordAccess;
			Clear();
		}
		public void Clear()
		{
			m_mapCALKEYToWhole.Clear();
		}

		private ReadOnlyBitPattern_Whole _EnsureGeneralCalendar( TUSString szCalendarID )
		{
			CalKey keyGeneral = new CalKey( CalKey.EnumCalendarType.General, szCalendarID );
			// The record is looked up before the cache, so a calendar missing from the source
			// yields AllOFF even if a pattern for it is cached. AllOFF is not cached, so a record
			// added later is built on the next call.
			GeneralCalendarRecord recordGeneral = m_ICalendarRecordAccess.GetGeneralCalendarRecordRef( szCalendarID );
			if( ReferenceEquals( recordGeneral, null ) ) return ReadOnlyBitPattern_Whole.AllOFF;
			if( m_mapCALKEYToWhole.ContainsKey( keyGeneral ) ) return m_mapCALKEYToWhole[keyGeneral];

			BitPattern_Whole bitpatternWhole = new BitPattern_Whole();
			bitpatternWhole.Initialize();
			// Rest records go in with true and work records with false, rest first; Phase2 runs
			// only after every record has been applied.
			foreach( CalendarRecord record in recordGeneral.rest ) bitpatternWhole.Phase1( record.dt0000From.Ticks, record.dt0000Until.Ticks, record.timeFrom.Ticks, record.timeTo.Ticks, record.dayOfWeek.ToInt(), true );
			foreach( CalendarRecord record in recordGeneral.work ) bitpatternWhole.Phase1( record.dt0000From.Ticks, record.dt0000Until.Ticks, record.timeFrom.Ticks, record.timeTo.Ticks, record.dayOfWeek.ToInt(), false );
			bitpatternWhole.Phase2();
			ReadOnlyBitPattern_Whole ret = new ReadOnlyBitPattern_Whole( bitpatternWhole );
			m_mapCALKEYToWhole.Add( keyGeneral, ret );
			return ret;
		}
		private ReadOnlyBitPattern_Whole _EnsureResourceCalendar( TUSString szResourceID )
		{
			CalKey keyResource = new CalKey( CalKey.EnumCalendarType.Resource, szResourceID );
			ResourceCalendarRecord recordResource = m_ICalendarRecordAccess.GetResourceCalendarRecordRef( szResourceID );
			if( ReferenceEquals( recordResource, null ) ) return ReadOnlyBitPattern_Whole.AllOFF;
			if( m_mapCALKEYToWhole.ContainsKey( keyResource ) ) return m_mapCALKEYToWhole[keyResource];

			BitPattern_Whole bitpatternWhole = new BitPattern_Whole();
			bitpatternWhole.Initialize();
			// With a base calendar ID, the base general pattern, built or taken from the cache, is
			// replayed record by record into this pattern with the rest flag, before the
			// resource's own rest and work records are applied.
			if( !recordResource.szBaseCalendarID.IsEmpty )
			{
				Phase1RecordCreator phase1recordcreator = new Phase1RecordCreator( _EnsureGeneralCalendar( recordResource.szBaseCalendarID ) );
				for( ; ; )
				{
					long dt0000From;
					long dt0000Until;
					long timeFrom;
					long timeTo;
					int dayOfWeek;
					if( !phase1recordcreator.GetNextRecord( out dt0000From, out dt0000Until, out timeFrom, out timeTo, out dayOfWeek ) ) break;
					bitpatternWhole.Phase1( dt0000From, dt0000Until, timeFrom, timeTo, dayOfWeek, true );
				}
			}
			foreach( CalendarRecord record in recordResource.rest ) bitpatternWhole.Phase1( record.dt0000From.Ticks, record.dt0000Until.Ticks, record.timeFrom.Ticks, record.timeTo.Ticks, record.dayOfWeek.ToInt(), true );
			foreach( CalendarRecord record in recordResource.work ) bitpatternWhole.Phase1( record.dt0000From.Ticks, record.dt0000Until.Ticks, record.timeFrom.Ticks, record.timeTo.Ticks, record.dayOfWeek.ToInt(), false );
			bitpatternWhole.Phase2();
			ReadOnlyBitPattern_Whole ret = new ReadOnlyBitPattern_Whole( bitpatternWhole );
			m_mapCALKEYToWhole.Add( keyResource, ret );
			return ret;
		}

		public ReadOnlyBitPattern_Whole GetGeneralCalendar( TUSString szCalendarID ) { return GetCalendar( new CalKey( CalKey.EnumCalendarType.General, szCalendarID ) ); }
		public ReadOnlyBitPattern_Whole GetResourceCalendar( TUSString szResourceID ) { return GetCalendar( new CalKey( CalKey.EnumCalendarType.Resource, szResourceID ) ); }
		public ReadOnlyBitPattern_Whole GetCalendar( CalKey calkey )
		{
			if( m_mapCALKEYToWhole.ContainsKey( calkey ) ) return m_mapCALKEYToWhole[calkey];
			// An empty key yields AllOFF. A one-part key goes to the single-calendar builders,
			// which cache under a key they build from the type and code.
			if( calkey.Count == 0 ) return ReadOnlyBitPattern_Whole.AllOFF;
			if( calkey.Count == 1 )
			{
				if( calkey[0].CalendarType == CalKey.EnumCalendarType.General ) return _EnsureGeneralCalendar( calkey[0].szCODE );
				else return _EnsureResourceCalendar( calkey[0].szCODE );
			}

			BitPattern_Whole bitpatternWhole = new BitPattern_Whole();
			Phase1RecordCreator phase1recordcreator = new Phase1RecordCreator();
			// Each part's pattern is replayed into one shared pattern with the rest flag, in key
			// order.
			for( int i=0, n=calkey.Count; i<n; ++i )
			{
				if( calkey[i].CalendarType == CalKey.EnumCalendarType.General ) phase1recordcreator.Initialize( _EnsureGeneralCalendar( calkey[i].szCODE ) );
				else phase1recordcreator.Initialize( _EnsureResourceCalendar( calkey[i].szCODE ) );
				long dt0000From;
				long dt0000Until;
				long timeFrom;
				long timeTo;
				int dayOfWeek;
				while( phase1recordcreator.GetNextRecord( out dt0000From, out dt0000Until, out timeFrom, out timeTo, out dayOfWeek ) )
				{
					bitpatternWhole.Phase1( dt0000From, dt0000Until, timeFrom, timeTo, dayOfWeek, true );
				}
			}
			bitpatternWhole.Phase2();

			ReadOnlyBitPattern_Whole ret = new ReadOnlyBitPattern_Whole( bitpatternWhole );
			// The cache entry uses a new CalKey built from the argument rather than the caller's
			// instance.
			m_mapCALKEYToWhole.Add( new CalKey( calkey ), ret );
			return ret;
		}

		private Dictionary<CalKey, ReadOnlyBitPattern_Whole> m_mapCALKEYToWhole = new Dictionary<CalKey, ReadOnlyBitPattern_Whole>();
		private ICalendarRecordAccess m_ICalendarRecordAccess = null;
	}
}
