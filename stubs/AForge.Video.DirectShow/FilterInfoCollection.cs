// Stand-in for AForge.Video.DirectShow's FilterInfoCollection: the system's devices of one category.
// This machine has one camera, the stand-in VideoCaptureDevice, and no devices of other categories.
using System;
using System.Collections;
using System.Collections.Generic;

namespace AForge.Video.DirectShow
{
    public class FilterInfoCollection : IEnumerable<FilterInfo>
    {
        private readonly List<FilterInfo> _devices = new List<FilterInfo>();

        public FilterInfoCollection(Guid category)
        {
            if (category == FilterCategory.VideoInputDevice)
            {
                _devices.Add(new FilterInfo(VideoCaptureDevice.StandInName, VideoCaptureDevice.StandInMoniker));
            }
        }

        public IEnumerator<FilterInfo> GetEnumerator()
        {
            return _devices.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }
}
