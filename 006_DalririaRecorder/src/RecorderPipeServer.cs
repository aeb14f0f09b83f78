using System;
using System.IO;
using System.IO.Pipes;
using System.Text;
using System.Threading;
using Dalriria.Core.Helpers;

namespace Dalriria.Recorder
{
    /// <summary>
    /// Serves a named pipe on a background thread: each connection brings one UTF-8 message
    /// ([pause], [resume], [end]), handed to PipeMessage; then the pipe waits for the next one.
    /// </summary>
    public class RecorderPipeServer
    {
        public event RecorderDelegateMessage PipeMessage;

        public void Listen(string pipeName)
        {
            new Thread(() => Serve(pipeName)) { IsBackground = true, Name = "RecorderPipeServer" }.Start();
        }

        private void Serve(string pipeName)
        {
            NamedPipeServerStream pipe = null;
            while (true)
            {
                try
                {
                    pipe = pipe ?? NewPipe(pipeName);
                    pipe.WaitForConnection();
                    // The next instance listens before this one closes, so a message sent meanwhile waits for it.
                    var connected = pipe;
                    pipe = NewPipe(pipeName);
                    string message;
                    using (var reader = new StreamReader(connected, Encoding.UTF8))
                    {
                        message = reader.ReadToEnd();
                    }
                    PipeMessage?.Invoke(message);
                }
                catch (Exception e) when (!(e is ThreadAbortException))
                {
                    JSLog.Log("Recorder pipe failed: " + e.Message, JSLog.LogType.Recorder, JSLog.LogLevel.Critical);
                    pipe?.Dispose();
                    pipe = null;
                    Thread.Sleep(500);
                }
            }
        }

        private static NamedPipeServerStream NewPipe(string pipeName)
        {
            return new NamedPipeServerStream(pipeName, PipeDirection.In, NamedPipeServerStream.MaxAllowedServerInstances, PipeTransmissionMode.Byte);
        }
    }
}
