namespace Itenso.TimePeriod
{
	// calendar name type
	public enum CalendarNameType
	{

		Full,			// January
		Abbreviated		// Jan

	} // enum CalendarNameType
} // namespace Itenso.TimePeriod
