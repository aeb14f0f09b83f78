using System.Collections.Generic;

namespace Itenso.TimePeriod
{
	// calendar time period collector filter interface
	public interface ICalendarPeriodCollectorFilter : ICalendarVisitorFilter
	{

		// the months to collect
		IList<MonthRange> CollectingMonths { get; }

		// the days to collect
		IList<DayRange> CollectingDays { get; }

		// the hours to collect
		IList<HourRange> CollectingHours { get; }

	} // interface ICalendarPeriodCollectorFilter
} // namespace Itenso.TimePeriod
