using System;
using System.Net.NetworkInformation;

namespace Dalriria.Core.Helpers
{
    public delegate void NetworkChangedEventHandler(object sender, NetworkChangedEventArgs e);

    /// <summary>
    /// The argument of <see cref="NetworkChangedEventHandler"/>.
    /// </summary>
    public class NetworkChangedEventArgs : EventArgs
    {
    }
}
