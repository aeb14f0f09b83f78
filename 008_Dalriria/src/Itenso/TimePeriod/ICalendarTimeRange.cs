namespace Itenso.TimePeriod
{
	// calendar time range interface
	public interface ICalendarTimeRange : ITimeRange
	{

		// the associated calendar
		ITimeCalendar Calendar { get; }

	} // interface ICalendarTimeRange
} // namespace Itenso.TimePeriod
