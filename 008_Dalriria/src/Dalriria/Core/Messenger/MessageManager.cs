/*
 * Routes JSMessage objects to listeners registered under the message's Name, using two separate
 * registries. Asynchronous listeners each get the message on a thread-pool work item. Synchronous
 * listeners answer GetMessageResponse, and only the first one registered for a name is asked.
 * Listeners register under the names their ListenTo or SynchronousListenTo lists give, and removal
 * needs the names passed in explicitly. One shared instance is created on the first access to
 * Shared.
 */
namespace Dalriria.Core.Messenger
{
    using System;
    using System.Collections.Generic;
    using System.Threading;

    public sealed class MessageManager
    {
        private static MessageManager instance = null;

        private MessageManager()
        {

        }

        public static MessageManager Shared
        {
            get
            {
                if (instance == null)
                {
                    instance = new MessageManager();
                }
                return instance;
            }
        }

        /// <summary>
        /// Maps a message name to its listeners in registration order, and a listener appears at
        /// most once per name.
        /// </summary>
        private Dictionary<string, List<IMessageListener>> listeners = new Dictionary<string, List<IMessageListener>>();

        private Dictionary<string, List<ISynchronousMessageListener>> syncListeners = new Dictionary<string, List<ISynchronousMessageListener>>();

        /// <summary>
        /// Returns before any listener runs, so the order in which listeners handle the message is
        /// not fixed. All of them receive the same msg object. An unregistered name does nothing.
        /// </summary>
        public void SendMessage(JSMessage msg)
        {
            if (msg == null || msg.Name == "")
                return;
            List<IMessageListener> curListeners = null;

            if (listeners.TryGetValue(msg.Name, out curListeners))
            {
                foreach (IMessageListener curListener in curListeners)
                {
                    // Each lambda captures the listener of its own iteration, because C# 5 and
                    // later give every foreach iteration a fresh variable.
                    ThreadPool.QueueUserWorkItem((object o) =>
                    {
                        curListener.ReceiveMessage(msg);
                    });         
                }
            }
        }

        public object GetMessageResponse(JSMessage msg)
        {
            if (msg == null || msg.Name == "")
                return null;

            List<ISynchronousMessageListener> curListeners = null;

            if (syncListeners.TryGetValue(msg.Name, out curListeners))
            {
                foreach (ISynchronousMessageListener curListener in curListeners)
                {
                    // Returning inside the loop means only the first listener answers. For
                    // example, with A then B registered for the same name, B is never called.
                    return curListener.ReceiveSynchronousMessage(msg);
                }
            }

            // Reached when the name was never registered or its list was emptied by removal. The
            // result is a boxed false, not null.
            return false;
        }

        /// <summary>
        /// A null listener is ignored. ListenTo is read only here, so names added to it later are
        /// not registered.
        /// </summary>
        public void AddMessageListener(IMessageListener listener)
        {
            if (listener != null)
            {
                foreach (string msg in listener.ListenTo)
                {
                    List<IMessageListener> curListeners = null;

                    if (listeners.TryGetValue(msg, out curListeners))
                    {
                        // Prevents the same listener from being added twice under one name.
                        if (!curListeners.Contains(listener))
                        {
                            curListeners.Add(listener);
                        }
                    }
                    else
                    {
                        listeners.Add(msg, new List<IMessageListener> { listener });
                    }
                }
            }
        }

        /// <summary>
        /// Registration order decides which listener GetMessageResponse uses for each name.
        /// </summary>
        public void AddSynchronusMessageListener(ISynchronousMessageListener listener)
        {
            if (listener != null)
            {
                foreach (string msg in listener.SynchronousListenTo)
                {
                    List<ISynchronousMessageListener> curListeners = null;

                    if (syncListeners.TryGetValue(msg, out curListeners))
                    {
                        if (!curListeners.Contains(listener))
                        {
                            curListeners.Add(listener);
                        }
                    }
                    else
                    {
                        syncListeners.Add(msg, new List<ISynchronousMessageListener> { listener});
                    }
                }
            }
        }

        /// <summary>
        /// Unknown names are skipped. An emptied list stays in the dictionary, so later sends to
        /// that name find no one.
        /// </summary>
        public void RemoveMessageListener(string[] msgNames, IMessageListener listener)
        {
            foreach (string msg in msgNames)
            {
                List<IMessageListener> curListeners = null;

                if (listeners.TryGetValue(msg, out curListeners))
                {
                    curListeners.Remove(listener);
                }
            }
        }

        /// <summary>
        /// Removing the first synchronous listener makes the next registered one the answerer for
        /// that name.
        /// </summary>
        public void RemoveSynchronusMessageListener(string[] msgNames, ISynchronousMessageListener listener)
        {
            foreach (string msg in msgNames)
            {
                List<ISynchronousMessageListener> curListeners = null;

                if (syncListeners.TryGetValue(msg, out curListeners))
                {
                    curListeners.Remove(listener);
                }
            }
        }
    }

}
