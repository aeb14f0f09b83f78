// Stand-in for Windows.Devices.Enumeration.DeviceInformation (the system's device list): this
// machine lists one video capture device and nothing of other classes.
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Windows.Devices.Enumeration
{
    public class DeviceInformation
    {
        private DeviceInformation(string id, string name)
        {
            Id = id;
            Name = name;
        }

        public string Id { get; }

        public string Name { get; }

        public static Task<IReadOnlyList<DeviceInformation>> FindAllAsync(DeviceClass deviceClass)
        {
            var devices = new List<DeviceInformation>();
            if (deviceClass == DeviceClass.VideoCapture)
            {
                devices.Add(new DeviceInformation(CameraDevice.Id, CameraDevice.Name));
            }
            return Task.FromResult<IReadOnlyList<DeviceInformation>>(devices);
        }
    }
}
