using System;

namespace Itenso.TimePeriod
{
	// time line moment interface
	public interface ITimeLineMoment
	{

		// moment (start or end)
		DateTime Moment { get; }

		// periods of this moment
		ITimePeriodCollection Periods { get; }

		// periods starting at this moment
		int StartCount { get; }

		// periods ending at this moment
		int EndCount { get; }

	} // interface ITimeLineMoment
} // namespace Itenso.TimePeriod
