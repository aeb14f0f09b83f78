using System;

namespace Itenso.TimePeriod
{
	// clock interface
	public interface IClock
	{
		// the current time
		DateTime Now { get; }

	} // interface IClock
} // namespace Itenso.TimePeriod
