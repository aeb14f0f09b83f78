namespace Itenso.TimePeriod
{
	// time interval edge
	public enum IntervalEdge
	{

		Closed,	// The associated time moment is include in the time interval
		/// <summary>
		/// Closed is 0, so default(IntervalEdge) is Closed.
		/// </summary>
		Open	// The associated time moment is not include in the time interval

	} // enum IntervalEdge
} // namespace Itenso.TimePeriod
