using System;
using System.IO;
using System.IO.Pipes;
using System.Text;
using System.Threading.Tasks;

namespace FenvaTec
{
    partial class Program
    {
        private static async Task StartNamedPipeServer(string pipeName)
        {
            // One client at a time: CalmeLinPop writes one message, then waits for "OK" without
            // closing its end, so the message is read whole but not to the end of the stream.
            var buffer = new byte[64 * 1024];
            while (_running)
            {
                try
                {
                    // PipeSecurity, NamedPipeServerStreamAcl and message mode exist on Windows
                    // only; elsewhere a plain pipe of the same name serves the same clients.
                    using var server = OperatingSystem.IsWindows()
                        ? NamedPipeServerStreamAcl.Create(pipeName, PipeDirection.InOut, 1, PipeTransmissionMode.Message, PipeOptions.Asynchronous, 0, 0, CreatePipeSecurity())
                        : new NamedPipeServerStream(pipeName, PipeDirection.InOut, 1, PipeTransmissionMode.Byte, PipeOptions.Asynchronous);

                    await server.WaitForConnectionAsync();

                    using var received = new MemoryStream();
                    int read;
                    do
                    {
                        read = await server.ReadAsync(buffer, 0, buffer.Length);
                        received.Write(buffer, 0, read);
                    } while (read > 0 && server.ReadMode == PipeTransmissionMode.Message && !server.IsMessageComplete);

                    var message = Encoding.UTF8.GetString(received.ToArray());
                    LogMessage($"Received pipe message: {message}");
                    _messageQueue.Enqueue(message);
                    _messageEvent.Set();

                    var reply = Encoding.UTF8.GetBytes("OK");
                    await server.WriteAsync(reply, 0, reply.Length);
                    await server.FlushAsync();
                }
                catch (Exception ex)
                {
                    LogMessage($"Named pipe server error: {ex.Message}");
                }
            }
        }
    }
}
