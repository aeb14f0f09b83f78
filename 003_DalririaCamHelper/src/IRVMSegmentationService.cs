/*
 * Contract for a disposable segmenter that returns a mask Mat per input frame, can be reset, and
 * reports GPU details as text.
 */
using OpenCvSharp;
using System;

namespace Dalriria.CamHelper
{
    public interface IRVMSegmentationService : IDisposable
    {
        Mat GetMask(Mat frame);
        void Reset();
        string GetGpuInfo();
    }
}
