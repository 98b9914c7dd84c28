/*
 * Listens on a named pipe from a background thread. Each accepted client gets its own reader
 * thread, which passes every line to onMessage until the client closes. Both callbacks run on
 * these worker threads, not on a UI thread. PipeInfo keeps a shared reference to a server.
 */
using System;
using System.IO;
using System.IO.Pipes;
using System.Threading;

namespace KDKTCourseLiving.Utils
{
    public static class PipeInfo
    {
        public static PipeServer PipeServer;
    }

    //命名管道服务端：逐个接受客户端，客户端写入的每一行交给onMessage
    public class PipeServer
    {
        public PipeServer(string pipeName, Action<string> onMessage, Action<string> onConnected)
        {
            new Thread(() =>
            {
                while (true)
                {
                    // A fresh instance is created per connection, and MaxAllowedServerInstances
                    // lets new clients connect while earlier ones are still being read.
                    var server = new NamedPipeServerStream(pipeName, PipeDirection.In, NamedPipeServerStream.MaxAllowedServerInstances);
                    server.WaitForConnection();
                    onConnected(pipeName);
                    new Thread(() =>
                    {
                        using (var reader = new StreamReader(server))
                        {
                            string line;
                            // ReadLine returns null once the client disconnects, and using then
                            // disposes the reader and the pipe stream.
                            while ((line = reader.ReadLine()) != null)
                                onMessage(line);
                        }
                    }) { IsBackground = true }.Start();
                }
            }) { IsBackground = true }.Start();
        }
    }
}
