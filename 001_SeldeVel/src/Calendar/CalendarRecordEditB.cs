using System.Collections.Generic;

namespace NORRALIN.Calendar
{
    public interface ICalendarRecordAccess
    {
        GeneralCalendarRecord    GetGeneralCalendarRecordRef(NORRALIN.Basic.TUSString szCalendarID);
        ResourceCalendarRecord   GetResourceCalendarRecordRef(NORRALIN.Basic.TUSString szResourceID);
        List<GeneralCalendarRecord>    GetGeneralCalendarRecordsRef();
        List<GeneralCalendarRecord>    GetGeneralCalendarRecordsDeepCopy();
    }
}
