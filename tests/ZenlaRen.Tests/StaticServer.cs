/*
 * Starts python3's http.server over a folder on a free loopback port, waits until it accepts
 * connections, and kills it on Dispose. Url is fixed before the process starts, so callers can
 * build links from it at once.
 */
using System;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace ZenlaRen.Tests
{
    /// <summary>
    /// Serves a folder with python3's http.server on 127.0.0.1, as the update server does.
    /// </summary>
    internal sealed class StaticServer : IDisposable
    {
        private readonly Process _process;

        public string Url { get; }

        public StaticServer(string folder)
        {
            // Port 0 lets the system choose a free port; the listener is stopped at once so that
            // python can bind that port.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            Url = "http://127.0.0.1:" + port;
            _process = Process.Start(new ProcessStartInfo("python3",
                "-m http.server " + port + " --bind 127.0.0.1 --directory \"" + folder + "\"") { UseShellExecute = false });
            // Polls up to 100 times, 100 ms apart (about 10 seconds), until a connection succeeds.
            for (int i = 0; i < 100; i++)
            {
                try
                {
                    using (new TcpClient("127.0.0.1", port))
                        return;
                }
                catch (SocketException)
                {
                    Thread.Sleep(100);
                }
            }
            // Kills the process before throwing, because the caller never receives an instance it
            // could dispose.
            Dispose();
            throw new InvalidOperationException("http.server did not start on " + Url);
        }

        public void Dispose()
        {
            if (!_process.HasExited)
            {
                _process.Kill();
                _process.WaitForExit();
            }
        }
    }
}
