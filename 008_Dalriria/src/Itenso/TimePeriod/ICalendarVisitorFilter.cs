using System;
using System.Collections.Generic;

namespace Itenso.TimePeriod
{
	// calendar visitor filter interface
	public interface ICalendarVisitorFilter
	{

		// exclude period collection as helper
		ITimePeriodCollection ExcludePeriods { get; }

		// years to include, empty = all
		IList<int> Years { get; }

		// months to include, empty = all
		IList<YearMonth> Months { get; }

		// days to include, empty = all
		IList<int> Days { get; }

		// week days to include, empty = all
		IList<System.DayOfWeek> WeekDays { get; }

		// hours to include, empty = all
		IList<int> Hours { get; }

		// include all working week days
		void AddWorkingWeekDays();

		// include all weekend week days
		void AddWeekendWeekDays();

		// clear all includes
		void Clear();

	} // interface ICalendarVisitorFilter
} // namespace Itenso.TimePeriod
