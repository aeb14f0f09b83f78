// Stand-in for AForge.Video.DirectShow's FilterCategory: the DirectShow device categories.
using System;

namespace AForge.Video.DirectShow
{
    public static class FilterCategory
    {
        /// <summary>
        /// Video capture devices (cameras).
        /// </summary>
        public static readonly Guid VideoInputDevice = new Guid("860BB310-5D01-11D0-BD3B-00A0C911CE86");
    }
}
