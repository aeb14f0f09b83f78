using System;
using System.IO;
using System.IO.Pipes;
using System.Text;
using System.Threading;
using Dalriria.Core;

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
            while (true)
            {
                try
                {
                    using (var pipe = new NamedPipeServerStream(pipeName, PipeDirection.In, 1, PipeTransmissionMode.Byte))
                    {
                        pipe.WaitForConnection();
                        using (var reader = new StreamReader(pipe, Encoding.UTF8))
                        {
                            PipeMessage?.Invoke(reader.ReadToEnd());
                        }
                    }
                }
                catch (Exception e)
                {
                    JSLog.Log("Recorder pipe failed: " + e.Message, JSLog.LogType.Recorder, JSLog.LogLevel.Critical);
                    Thread.Sleep(500);
                }
            }
        }
    }
}
