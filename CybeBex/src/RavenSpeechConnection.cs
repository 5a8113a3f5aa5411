using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace CybeBex
{
    /// <summary>
    /// One session with Raven's companion: it is started as "--connect port token", connects back
    /// on loopback and opens with a hello carrying the token and its process id.
    /// </summary>
    internal sealed class RavenSpeechConnection : IDisposable
    {
        private readonly TcpListener _listener = new TcpListener(IPAddress.Loopback, 0);
        private Process? _process;

        internal TcpClient Connect(string executable, CancellationToken cancellationToken, Action<string>? log)
        {
            _listener.Start(1);
            string port = ((IPEndPoint)_listener.LocalEndpoint).Port.ToString(CultureInfo.InvariantCulture);
            string token = Convert.ToBase64String(FrameworkCompatibility.random_bytes(24));
            var arguments = new[] { "--connect", port, token };
            _process = Process.Start(new ProcessStartInfo(executable,
                string.Join(" ", FrameworkCompatibility.IsWindows ? arguments.Select(RavenCompanionLocation.WindowsArg) : arguments))
            {
                UseShellExecute = false,
                CreateNoWindow = true
            });
            log?.Invoke($"Raven companion started (pid {_process.Id}).");
            TcpClient? client = null;
            // Cancelling stops the listener and closes the connection, which ends a blocked
            // accept or read.
            using (cancellationToken.Register(() => { _listener.Stop(); client?.Close(); }))
            {
                client = _listener.AcceptTcpClient();
                try
                {
                    (string kind, string value, string detail) = RavenSpeechProtocol.Read(client.GetStream());
                    if (kind != "hello" || value != token || detail != _process.Id.ToString(CultureInfo.InvariantCulture))
                        throw new InvalidDataException("The Raven companion did not identify itself.");
                    return client;
                }
                catch
                {
                    client.Dispose();
                    throw;
                }
            }
        }

        /// <summary>
        /// After a complete reply the companion exits by itself; otherwise it is stopped.
        /// </summary>
        internal void Finish(bool success)
        {
            if (_process == null) return;
            try
            {
                if (!success || !_process.WaitForExit(2000)) _process.Kill();
            }
            catch { }
        }

        public void Dispose()
        {
            _listener.Stop();
            _process?.Dispose();
        }
    }
}
