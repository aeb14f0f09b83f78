using System;
using System.Collections.Generic;

namespace Itenso.TimePeriod
{
	// container of time periods
	public interface ITimePeriodContainer : IList<ITimePeriod>
	{

		// is the container readonly ?
		bool IsReadOnly { get; }

		// does a explicit period exist?
		bool ContainsPeriod( ITimePeriod test );

		// add time periods
		void AddAll( System.Collections.Generic.IEnumerable<ITimePeriod> periods );

		// move all periods
		void Move( TimeSpan delta );
	} // interface ITimePeriodContainer
} // namespace Itenso.TimePeriod
