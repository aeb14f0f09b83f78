/*
 * Declares a progress callback that reports the change as a double.
 */
namespace Dalriria.Core.Lib
{
    public delegate void ProgressChangedDoubleEventHandler(object sender, double progressChange);
}
