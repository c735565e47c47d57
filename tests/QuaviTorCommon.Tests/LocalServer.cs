using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace QuaviTorCommon.Tests
{
    /// <summary>
    /// A real server on 127.0.0.1, started on a free port over a new temporary folder and
    /// stopped, with the folder removed, on Dispose.
    /// </summary>
    sealed class LocalServer : IDisposable
    {
        public readonly int Port;
        public readonly string Folder = Directory.CreateTempSubdirectory().FullName;
        private readonly Process process;

        /// <param name="argumentsFormat">{0} is the port, {1} the folder.</param>
        public LocalServer(string fileName, string argumentsFormat)
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            Port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();

            var startInfo = new ProcessStartInfo(fileName, string.Format(argumentsFormat, Port, Folder)) {
                RedirectStandardOutput = true, RedirectStandardError = true };
            process = Process.Start(startInfo);
            process.BeginOutputReadLine();
            process.BeginErrorReadLine();

            for (var deadline = DateTime.Now.AddSeconds(20); ; Thread.Sleep(100)) {
                try {
                    using (new TcpClient("127.0.0.1", Port)) return;
                } catch (SocketException) when (DateTime.Now < deadline && !process.HasExited) {
                }
            }
        }

        public void Dispose()
        {
            process.Kill();
            process.WaitForExit();
            Directory.Delete(Folder, true);
        }
    }
}
