
namespace NORRALIN.Calendar
{
	/*! \enum EnumDuSegmentBorder
	\brief Border identifiers of the setup, duration and tidy segments of a time interval
	\ingroup  CALENDAR
	*/
	public enum EnumDuSegmentBorder
	{
		/// <summary>
		/// Borders are in time order, and each value indexes DUSEGMENTS. MultiCalendar sums the
		/// segments below a border to get its offset, so reordering members shifts every offset.
		/// Count is no border.
		/// </summary>
		SetupE_ES,/*!< 0 */
		SetupI_ES,/*!< 1 */
		SetupA_ES,/*!< 2 */
		Du_ES,
		Du_EF,
		TidyA_EF,
		TidyI_EF,
		TidyE_EF,
		Count,
	}

	/*! \enum CalEvent
	\brief Boundary Event of calendar interval
	\ingroup  CALENDAR
	*/
	 public enum EnumCalEvent
	{
		/*!< Boundary event of initial falling edge */
		_EventOffStart,
		/*!< Boundary event of initial rising edge */
		EventOnStart,
		/*!< Boundary event of final rising edge */
		EventOnFinish,
		/*!< Boundary event of final falling edge */
		_EventOffFinish
	}
	/*! \struct TIMEPOSITION
	\brief Cell index of a time position
	\ingroup  CALENDAR
	*/
	public struct TIMEPOSITION
	{
		public BitPattern_Day.EnumCellIndex IndexOfCell;
	};//struct TIMEPOSITION

}
