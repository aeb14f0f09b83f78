using System.Net.NetworkInformation;

namespace Dalriria.Core.Helpers
{
    public delegate void NetworkChangedEventHandler(object sender, NetworkChangedEventArgs e);
}
