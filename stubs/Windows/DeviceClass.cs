// Stand-in for Windows.Devices.Enumeration.DeviceClass.
namespace Windows.Devices.Enumeration
{
    public enum DeviceClass
    {
        VideoCapture = 4
    }
}
