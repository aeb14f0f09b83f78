using System;
using System.IO.Pipes;
using System.Text;

namespace Dalriria.ShellExtension.Helpers
{
/// <summary>
/// Sends one UTF-8 message to a local named pipe server, writing one way only.
/// </summary>
public class JSPipeClient
{
    // 1000(ms=1sec)
    /// <summary>
    /// Send a message to the named pipe server.
    /// </summary>
    /// <param name="SendStr">A string that is sent to the server.</param>
    /// <param name="PipeName">The name of the named pipe.</param>
    /// <param name="TimeOut">Connection TimeOut(ms)</param>
    public bool Send(string SendStr, string PipeName, int TimeOut = 1000)
    {
        try
        {
            NamedPipeClientStream pipeStream = new NamedPipeClientStream(".", PipeName,
                PipeDirection.Out, PipeOptions.Asynchronous);
            // Throws TimeoutException when no server accepts within TimeOut milliseconds. Send
            // then returns false.
            pipeStream.Connect(TimeOut);

            byte[] buff = Encoding.UTF8.GetBytes(SendStr);

            // AsyncSend waits for the write, flushes and closes the stream before Send returns, so
            // the caller may exit right after. True only means the connection succeeded.
            AsyncSend(pipeStream.BeginWrite(buff, 0, buff.Length, null, pipeStream));
        }
        catch (TimeoutException)
        {
            return false;
        }

        return true;
    }

    private void AsyncSend(IAsyncResult iar)
    {
        try
        {
            NamedPipeClientStream pipeStream = (NamedPipeClientStream)iar.AsyncState;

            // Close pipestream.
            pipeStream.EndWrite(iar);
            // Flushed and closed once the write has completed.
            pipeStream.Flush();
            pipeStream.Close();
            pipeStream.Dispose();
        }
        catch (Exception)
        {
        }
    }
}
}
