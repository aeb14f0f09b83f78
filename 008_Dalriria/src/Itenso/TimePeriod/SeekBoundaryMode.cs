namespace Itenso.TimePeriod
{
	// seek boundary
	public enum SeekBoundaryMode
	{

		Fill,	// fill previous or following bucket
		/// <summary>
		/// Fill is 0, so default(SeekBoundaryMode) is Fill.
		/// </summary>
		Next	// next boundary, no consideration of the bucket size

	} // enum SeekBoundaryMode
} // namespace Itenso.TimePeriod
