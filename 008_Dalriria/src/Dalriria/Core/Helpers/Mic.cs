/*
 * Pairs an NAudio wave-in device's capabilities with its product id and name.
 */
using NAudio.Wave;

namespace Dalriria.Core.Helpers
{
    public class Mic
    {
        public WaveInCapabilities Capabilities { get; set; }
        public string ProductId { get; set; }
        public string ProductName { get; set; }
    }
}
