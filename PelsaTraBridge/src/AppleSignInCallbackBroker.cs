using System.Net;
using System.Net.Sockets;
using System.Text;

namespace PelsaTra.VirtualPrinter
{
    /// <summary>
    /// Hands a selromex://auth callback, which Windows gives to a new process, to the sign-in that
    /// waits for it in another process. The waiting sign-in listens on a loopback port that it
    /// writes into the data folder; the new process connects there, sends the callback address as
    /// one line and reads back whether it was taken.
    /// </summary>
    internal static class AppleSignInCallbackBroker
    {
        private const string Accepted = "OK";

        private static string PortFilePath => Path.Combine(AppDataPaths.PelsaTraRoot, "apple-signin-callback.port");

        public static WaitingSignIn StartWaiting() => new();

        /// <summary>
        /// False when no sign-in is waiting, or the waiting one has already had its callback.
        /// </summary>
        public static async Task<bool> ForwardToWaitingSignInAsync(Uri callbackUri, CancellationToken cancellationToken)
        {
            if (!File.Exists(PortFilePath) || !int.TryParse(File.ReadAllText(PortFilePath).Trim(), out var port))
            {
                return false;
            }

            using var client = new TcpClient();
            using var registration = cancellationToken.Register(client.Close);
            try
            {
                await client.ConnectAsync(IPAddress.Loopback, port).ConfigureAwait(false);
            }
            catch (SocketException)
            {
                // A port file left behind by a sign-in that ended without removing it.
                return false;
            }

            var stream = client.GetStream();
            var request = Encoding.UTF8.GetBytes(callbackUri.AbsoluteUri + "\n");
            await stream.WriteAsync(request, 0, request.Length, cancellationToken).ConfigureAwait(false);
            using var reader = new StreamReader(stream, Encoding.UTF8);
            return await reader.ReadLineAsync().ConfigureAwait(false) == Accepted;
        }

        /// <summary>
        /// One sign-in waiting for its callback; disposing it stops listening.
        /// </summary>
        internal sealed class WaitingSignIn : IDisposable
        {
            private readonly TcpListener _listener = new(IPAddress.Loopback, 0);
            private readonly TaskCompletionSource<Uri> _callback = new(TaskCreationOptions.RunContinuationsAsynchronously);
            private readonly string _port;

            public WaitingSignIn()
            {
                _listener.Start();
                _port = ((IPEndPoint)_listener.LocalEndpoint).Port.ToString();
                File.WriteAllText(PortFilePath, _port);
                _ = AcceptAsync();
            }

            public Task<Uri> WaitAsync(CancellationToken cancellationToken)
            {
                cancellationToken.Register(() => _callback.TrySetCanceled());
                return _callback.Task;
            }

            private async Task AcceptAsync()
            {
                while (true)
                {
                    TcpClient client;
                    try
                    {
                        client = await _listener.AcceptTcpClientAsync().ConfigureAwait(false);
                    }
                    catch (Exception)
                    {
                        // The listener was stopped.
                        return;
                    }

                    using (client)
                    {
                        try
                        {
                            var stream = client.GetStream();
                            var line = await new StreamReader(stream, Encoding.UTF8).ReadLineAsync().ConfigureAwait(false);
                            // Only the first callback is taken; a later one is refused.
                            var taken = Uri.TryCreate(line, UriKind.Absolute, out var uri) &&
                                        AppleSignInProtocolActivation.IsSelromexCallbackUri(uri) &&
                                        _callback.TrySetResult(uri!);
                            var answer = Encoding.UTF8.GetBytes((taken ? Accepted : "NO") + "\n");
                            await stream.WriteAsync(answer, 0, answer.Length).ConfigureAwait(false);
                        }
                        catch (Exception)
                        {
                        }
                    }
                }
            }

            public void Dispose()
            {
                _listener.Stop();
                _callback.TrySetCanceled();
                try
                {
                    // The file is removed only while it still names this sign-in's port.
                    if (File.Exists(PortFilePath) && File.ReadAllText(PortFilePath).Trim() == _port)
                    {
                        File.Delete(PortFilePath);
                    }
                }
                catch (IOException)
                {
                }
            }
        }
    }
}
