/*
 * Holds one static message name, kept apart from JSMessageNames.
 */
namespace Dalriria.Core.Messenger
{
    public class JSSynchronousMessageNames
    {

        public static string CanRegisterShortcut
        {
            get { return "CanRegisterShortcut"; }
        }
    }
}
