/*
 * Segmentation model choices, with None as the enum's default zero value.
 */
namespace Dalriria.CamHelper
{
    public enum SegmentationModelType
    {
        None,
        RVM,
        PPHumanSeg
    }
}
