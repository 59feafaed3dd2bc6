/*
 * Starts a ControllerServer on a loopback port found by letting the OS pick one, with data read
 * from data/controller.json beside the test binaries. Tests then drive it through Simulate, wait
 * with Within, and check collected lines with Logged; Dispose stops the server.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using S2Controller;

namespace S2Access.Tests
{
    /// <summary>
    /// Starts the controller stand-in in-process on a free loopback port, with fresh data, and keeps
    /// the library's log lines.
    /// </summary>
    public sealed class StandIn : IDisposable
    {
        private readonly ControllerServer _server;
        private readonly List<string> _log = new List<string>();

        public StandIn()
        {
            // Port 0 makes the OS choose a free port. The probe is stopped before Start so the
            // server can bind that same port.
            TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            _server = new ControllerServer(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "data", "controller.json"));
            _server.Start(port);
        }

        public string Url => _server.Url;

        public void Log(string line)
        {
            // Log and Logged share the lock on _log, so lines added while a test reads stay
            // consistent.
            lock (_log) _log.Add(line);
        }

        public bool Logged(string text)
        {
            lock (_log) return _log.Any(l => l.Contains(text));
        }

        public void Simulate(string path, string body)
        {
            // The path is appended to Url/simulate/. For example, "door" posts the body to Url +
            // "/simulate/door".
            new WebClient().UploadString(Url + "/simulate/" + path, body);
        }

        /// <summary>
        /// Waits up to ten seconds for the condition.
        /// </summary>
        public static bool Within(Func<bool> condition)
        {
            // There are up to 100 checks with 100 ms sleeps, then one last check. A condition that
            // is already true returns at once, without sleeping.
            for (int i = 0; i < 100 && !condition(); i++)
                Thread.Sleep(100);
            return condition();
        }

        public void Dispose()
        {
            _server.Stop();
        }
    }
}
