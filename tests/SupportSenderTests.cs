using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using BelneLin.Stubs;
using Microsoft.Win32;
using Xunit;

namespace BelneLin.Tests
{
    // „An Support senden“ gegen den Support-Server-Stand-in (stubs/SupportServer) auf 127.0.0.1.
    public class SupportSenderTests : IDisposable
    {
        private const string Key = @"Software\LANDAREN\Signaturassistent";
        /// <summary>
        /// Each test instance picks a new port, and the refused-connection test depends on nothing
        /// listening on it.
        /// </summary>
        private readonly int port = FreePort();
        private readonly List<string> progress = new List<string>();

        public SupportSenderTests()
        {
            // Writes a known line to the log so the upload test can find it again in the stored
            // JSON.
            Log.Info("Einrichtung gestartet");
        }

        public void Dispose()
        {
            using (RegistryKey key = Registry.CurrentUser.CreateSubKey(Key)) key.DeleteValue("SupportEndpoint", false);
        }

        /// <summary>
        /// Port 0 lets the system choose a free port, and the listener is stopped again so
        /// SupportServer can bind to it.
        /// </summary>
        private static int FreePort()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        private SupportResult Send(string endpoint)
        {
            // The endpoint is written before every call, and Dispose removes it afterwards.
            using (RegistryKey key = Registry.CurrentUser.CreateSubKey(Key)) key.SetValue("SupportEndpoint", endpoint);
            return SupportSender.Send("assistant", progress.Add);
        }

        [Fact]
        public void SendReturnsTheTicketAndKeepsIt()
        {
            string folder = TestEnvironment.NewFolder("support");
            string history = "";
            // Fills the rotated log with 250 older lines before anything is sent.
            for (int i = 0; i < 250; i++) history += "2026-12-01 10:00:00.000 INFO  alt " + i + "\r\n";
            File.WriteAllText(Log.RotatedPath, history);
            using (new SupportServer(port, folder))
            {
                SupportResult result = Send("http://127.0.0.1:" + port + "/api/v1");

                Assert.True(result.Ok, result.Error);
                // The server's folder is new, so its first ticket is expected.
                Assert.Equal("SUP-000001", result.Ticket);
                Assert.Equal("SUP-000001", SupportSettings.LoadDevice().lastTicket);
                Assert.Contains("Einrichtung gestartet", File.ReadAllText(Path.Combine(folder, "SUP-000001.json")));
            }
        }

        [Fact]
        public void AClientErrorEndsAfterOneTry()
        {
            using (new SupportServer(port, TestEnvironment.NewFolder("support")))
            {
                // Without the /api/v1 path the expected error is the one for a 404, and a single
                // transfer message in the progress list shows that a client error is not retried.
                SupportResult result = Send("http://127.0.0.1:" + port);

                Assert.False(result.Ok);
                Assert.Equal(SupportSender.FriendlySendError(404, WebExceptionStatus.ProtocolError), result.Error);
                Assert.Single(progress.FindAll(p => p.StartsWith("Protokoll wird übertragen", StringComparison.Ordinal)));
            }
        }

        [Fact]
        public void ARefusedConnectionIsTriedThreeTimes()
        {
            // No server is started, so the connection is refused, and both the error suffix and
            // the progress list show three attempts.
            SupportResult result = Send("http://127.0.0.1:" + port + "/api/v1");

            Assert.False(result.Ok);
            Assert.Equal(SupportSender.FriendlySendError(0, WebExceptionStatus.ConnectFailure) + " (nach 3 Versuchen)", result.Error);
            Assert.Contains("Verbindung wird erneut aufgebaut … (Wiederholung 3 von 3)", progress);
        }

        [Fact]
        public void LogTextBecomesEventsAndTheAnswerATicket()
        {
            string log = "──── Start · Sitzung 1 ────\r\n"
                + "2026-12-01 10:00:00.000 INFO  eins\r\n"
                + "2026-12-01 10:00:01.000 FEHLER  zwei\r\n  COMException: weg\r\n  bei Word\r\n"
                + "2026-12-01 10:00:02.000 WARN  drei\r\n";
            // The log holds four entries: the session header, eins, zwei with its two indented
            // continuation lines, and drei. A limit of 2 keeps only zwei and drei, and a limit of
            // 10 keeps the header as the first event.
            List<SupportEvent> events = SupportSender.BuildEvents(log, 2);

            Assert.Equal(2, events.Count);
            Assert.Equal(new[] { "2026-12-01 10:00:01.000", "FEHLER", "zwei\r\n  COMException: weg\r\n  bei Word" }, new[] { events[0].ts, events[0].level, events[0].text });
            Assert.Equal("drei", events[1].text);
            Assert.Equal("──── Start · Sitzung 1 ────", SupportSender.BuildEvents(log, 10)[0].text);
            // Spaces around the colon are accepted, and the first ticket value wins over the
            // second.
            Assert.Equal("T-1", SupportSender.ParseTicket("{\"status\":\"ok\", \"ticket\" : \"T-1\", \"ticket\":\"T-2\"}"));
        }
    }
}
