namespace Itenso.TimePeriod
{
	// year week types
	public enum YearWeekType
	{

		Calendar,	// regular calendar years, weeks start on sunday
		Iso8601		// ISO 8601: the 1. calendar week contains the 4. year day

	} // enum YearWeekType
} // namespace Itenso.TimePeriod
