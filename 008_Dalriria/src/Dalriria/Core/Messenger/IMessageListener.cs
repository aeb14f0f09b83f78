/*
 * Defines two listener contracts, each listing its message keys in a string array: one receives
 * messages, the other returns a reply object.
 */
namespace Dalriria.Core.Messenger
{
    public interface IMessageListener
    {
        string[] ListenTo { get; set; }

        void ReceiveMessage(JSMessage msg);
    }

    public interface ISynchronousMessageListener
    {
        string[] SynchronousListenTo { get; set; }

        object ReceiveSynchronousMessage(JSMessage msg);
    }
}
