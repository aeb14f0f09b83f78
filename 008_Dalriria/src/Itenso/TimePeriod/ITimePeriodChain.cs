using System;

namespace Itenso.TimePeriod
{
	// chain of time periods
	public interface ITimePeriodChain : ITimePeriodContainer
	{

		// the new start
		new DateTime Start { get; set; }
		
		// the new end
		new DateTime End { get; set; }

		// the first time period of the chain
		ITimePeriod First { get; }

		// the last time period of the chain
		ITimePeriod Last { get; }
	} // interface ITimePeriodChain
} // namespace Itenso.TimePeriod
