namespace Itenso.TimePeriod
{
	// year types
	public enum YearType
	{

		SystemYear,		// the current running system year
		CalendarYear,	// the calendar year
		FiscalYear,		// the fiscal year (e.g. 2002-AR => October 2002 - September 2003)
		SchoolYear,		// the school year
		CustomYear		// the custom year
	} // enum YearType
} // namespace Itenso.TimePeriod
