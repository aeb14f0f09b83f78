namespace Itenso.TimePeriod
{
	// calendar year quarters
	public enum YearQuarter
	{

		/// <summary>
		/// Starting at 1 makes a quarter number cast directly, First = 1 through Fourth = 4.
		/// </summary>
		First	= 1,	// January, February, March
		Second,			// April, May, June
		Third,			// July, August, September
		Fourth			// October, November, December

	} // enum YearQuarter
} // namespace Itenso.TimePeriod
