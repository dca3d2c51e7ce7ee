/*
 * Declares lookups of a general or a resource calendar record by a TUSString identifier, plus two
 * methods that return lists of general calendar records.
 */
using System.Collections.Generic;

namespace NORRALIN.Calendar
{
    public interface ICalendarRecordAccess
    {
        GeneralCalendarRecord    GetGeneralCalendarRecordRef(TUSString szCalendarID);
        ResourceCalendarRecord   GetResourceCalendarRecordRef(TUSString szResourceID);
        List<GeneralCalendarRecord>    GetGeneralCalendarRecordsRef();
        List<GeneralCalendarRecord>    GetGeneralCalendarRecordsDeepCopy();
    }
}
