namespace Itenso.TimePeriod
{
	// seek direction
	public enum SeekDirection
	{

		Forward,	// 2003-01-01 => 2003-01-02 = +1
		/// <summary>
		/// Forward is 0, so default(SeekDirection) is Forward.
		/// </summary>
		Backward	// 2003-01-01 => 2002-12-31 = -1

	} // enum SeekDirection
} // namespace Itenso.TimePeriod
