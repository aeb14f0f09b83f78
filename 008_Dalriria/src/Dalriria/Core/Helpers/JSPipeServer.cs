using System;
using System.IO;
using System.IO.Pipes;
using System.Text;
using System.Threading;

namespace Dalriria.Core.Helpers
{
    /// <summary>
    /// Receives UTF-8 messages on a local named pipe, one message per connection: a client
    /// connects, writes its text and closes. PipeMessage is raised on the listening thread.
    /// </summary>
    public class JSPipeServer
    {
        public event DelegateMessage PipeMessage;

        /// <summary>
        /// Starts a background thread that accepts connections on the pipe one after another for
        /// the life of the process.
        /// </summary>
        public void Listen(string pipeName)
        {
            var thread = new Thread(() => AcceptConnections(pipeName));
            thread.IsBackground = true;
            thread.Name = "JSPipeServer " + pipeName;
            thread.Start();
        }

        private void AcceptConnections(string pipeName)
        {
            NamedPipeServerStream next = null;
            while (true)
            {
                try
                {
                    using (var pipeStream = next ?? Open(pipeName))
                    {
                        next = null;
                        pipeStream.WaitForConnection();
                        // The next instance is open before this one closes, so a client that
                        // connects meanwhile is taken by it rather than turned away or lost.
                        next = Open(pipeName);
                        string message;
                        using (var reader = new StreamReader(pipeStream, Encoding.UTF8))
                        {
                            message = reader.ReadToEnd();
                        }
                        PipeMessage?.Invoke(message);
                    }
                }
                catch (Exception e)
                {
                    JSLog.Log("JSPipeServer > " + pipeName + ": " + e, JSLog.LogType.Exception);
                    // A pipe that cannot be opened (its name taken) is tried again after a pause.
                    Thread.Sleep(1000);
                }
            }
        }

        private static NamedPipeServerStream Open(string pipeName)
        {
            return new NamedPipeServerStream(pipeName, PipeDirection.In, NamedPipeServerStream.MaxAllowedServerInstances);
        }
    }
}
