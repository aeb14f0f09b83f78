using System;
using System.Net.NetworkInformation;

namespace Dalriria.Core.Helpers
{
    public delegate void NetworkChangedEventHandler(object sender, NetworkChangedEventArgs e);

    /// <summary>
    /// Tells whether the network is available after a change.
    /// </summary>
    public class NetworkChangedEventArgs : EventArgs
    {
        public NetworkChangedEventArgs(bool isAvailable)
        {
            IsAvailable = isAvailable;
        }

        public NetworkChangedEventArgs(NetworkAvailabilityEventArgs e) : this(e.IsAvailable)
        {
        }

        public bool IsAvailable { get; }
    }
}
