namespace Itenso.TimePeriod
{
	// time period relations
	public enum PeriodRelation 
	{

		//     this    test
		//  |-------]
		//            |-------]
		After,

		//     this    test
		//  |-------]
		//          |-------]
		StartTouching,

		//        this    test
		//     |----|----|----|
		//          |----|----|
		//               |----|
		StartInside,

		//     this    test
		//       |-----|-----|
		//       |----|----|
		InsideStartTouching,

		//     this    test
		//  |-------------|----|
		//  |----|----|
		EnclosingStartTouching,

		//      this    test
		//  |------------------|
		//  |----|----|
		//       |----|----|
		//            |----|----|
		//                 |----|
		Enclosing,

		//     this    test
		//  |-------------|----|
		//               |----|
		EnclosingEndTouching,

		//     this    test
		//  |-------------|-----|
		//  |-------------|----|
		ExactMatch,

		//     this    test
		//  |-------------|-----|
		//     |----|
		Inside,

		//     this    test
		//  |-------------|-----|
		//        |----|----|
		InsideEndTouching,

		//     this    test
		//  |-------------|-----|
		//        |----|-----|
		//               |----|-----|
		EndInside,

		//     this    test
		//  |-------------|-----|
		//                      |----|
		EndTouching,

		//     this    test
		//  |-------------|
		//                |-------]
		Before

	} // enum PeriodRelation
} // namespace Itenso.TimePeriod
