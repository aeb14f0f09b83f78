namespace Itenso.TimePeriod
{
	// calendar year halfyears
	public enum YearHalfyear
	{

		/// <summary>
		/// Starting at 1 makes the values equal the halfyear numbers 1 and 2; 0 has no name.
		/// </summary>
		First	= 1, // January, February, March, April, May, June
		Second		 // July, August, September, October, November, December

	} // enum YearHalfyear
} // namespace Itenso.TimePeriod
