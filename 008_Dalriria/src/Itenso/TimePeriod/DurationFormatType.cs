namespace Itenso.TimePeriod
{
	// duration format
	public enum DurationFormatType
	{

		Compact,	// 1,1:30
		Detailed	// 1 day, 1 hour 30 mins

	} // enum DurationFormatType
} // namespace Itenso.TimePeriod
