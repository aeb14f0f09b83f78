using System;

namespace Itenso.TimePeriod
{
	// time period mapper
	public interface ITimePeriodMapper
	{

		// map start moment
		DateTime MapStart( DateTime moment );

		// map end moment
		DateTime MapEnd( DateTime moment );

		// unmap start moment
		DateTime UnmapStart( DateTime moment );

		// unmap end moment
		DateTime UnmapEnd( DateTime moment );

	} // interface ITimePeriodMapper
} // namespace Itenso.TimePeriod
