// Stand-in for Microsoft.AppCenter.Analytics' Analytics: usage events for an analytics service. No
// such service is reached here: each event is written to the trace listeners with its properties.
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;

namespace Microsoft.AppCenter.Analytics
{
    public static class Analytics
    {
        public static void TrackEvent(string name, IDictionary<string, string> properties = null)
        {
            string values = properties == null ? "" : string.Join(", ", properties.Select(p => p.Key + "=" + p.Value));
            Trace.WriteLine("Analytics event: " + name + " {" + values + "}");
        }
    }
}
