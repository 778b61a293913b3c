// Stand-in für den Support-Server (https://support-server.example/api/v1),
// nach SupportSender.Send geschrieben: nimmt auf 127.0.0.1 am angegebenen Port
// POST /api/v1/support-logs mit der Nutzlast aus SupportSender.BuildPayload an,
// legt jede Meldung als Datei ab und antwortet mit einem neuen Ticket.
// Start: mono SupportServer.exe PORT [ORDNER]
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;

namespace BelneLin.Stubs
{
    public sealed class SupportServer : IDisposable
    {
        private readonly HttpListener listener = new HttpListener();
        private readonly string folder;
        private readonly Dictionary<string, string> tickets = new Dictionary<string, string>();

        public SupportServer(int port, string folder)
        {
            this.folder = folder;
            Directory.CreateDirectory(folder);
            listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
            listener.Start();
            new Thread(Serve) { IsBackground = true }.Start();
        }

        public static void Main(string[] args)
        {
            string folder = args.Length > 1 ? args[1] : Path.Combine(Path.GetTempPath(), "landaren-support-logs");
            using (new SupportServer(int.Parse(args[0]), folder))
            {
                Console.WriteLine("Support-Server-Stand-in: http://127.0.0.1:" + args[0] + "/api/v1 · Meldungen in " + folder);
                Thread.Sleep(Timeout.Infinite);
            }
        }

        public void Dispose() { listener.Close(); }

        private void Serve()
        {
            while (true)
            {
                HttpListenerContext context;
                try { context = listener.GetContext(); }
                catch (Exception) { return; }
                try { Answer(context); }
                catch (Exception error) { Console.Error.WriteLine(error); }
            }
        }

        private void Answer(HttpListenerContext context)
        {
            int status = 404;
            string body = "{\"error\":\"unbekannter Pfad\"}";
            if (context.Request.HttpMethod == "POST" && context.Request.Url.AbsolutePath == "/api/v1/support-logs")
            {
                string text = new StreamReader(context.Request.InputStream, Encoding.UTF8).ReadToEnd();
                string key = context.Request.Headers["Idempotency-Key"];
                status = 400;
                body = "{\"error\":\"keine gültige Support-Meldung\"}";
                if (IsReport(text, context.Request.Headers["X-Landaren-App"], key))
                {
                    lock (tickets)
                    {
                        string ticket;
                        if (!tickets.TryGetValue(key, out ticket))
                        {
                            ticket = "SUP-" + (tickets.Count + 1).ToString("D6");
                            File.WriteAllText(Path.Combine(folder, ticket + ".json"), text, new UTF8Encoding(false));
                            tickets.Add(key, ticket);
                        }
                        status = 200;
                        body = "{\"ticket\":\"" + ticket + "\"}";
                    }
                }
            }
            byte[] bytes = Encoding.UTF8.GetBytes(body);
            context.Response.StatusCode = status;
            context.Response.ContentType = "application/json";
            context.Response.ContentLength64 = bytes.Length;
            context.Response.OutputStream.Write(bytes, 0, bytes.Length);
            context.Response.Close();
        }

        // Die Nutzlast aus SupportSender.BuildPayload: schema 1, Textfelder, Ereignisliste; App-Kopfzeile passt dazu.
        private static bool IsReport(string text, string app, string key)
        {
            if (string.IsNullOrEmpty(app) || string.IsNullOrEmpty(key)) return false;
            Dictionary<string, object> payload;
            try { payload = new JavaScriptSerializer { MaxJsonLength = int.MaxValue }.Deserialize<Dictionary<string, object>>(text); }
            catch (Exception) { return false; }
            object value;
            if (payload == null || !payload.TryGetValue("schema", out value) || !Equals(value, 1)) return false;
            foreach (string name in new[] { "app", "appVersion", "session", "os", "net", "deviceId", "fingerprint", "digest" })
                if (!payload.TryGetValue(name, out value) || string.IsNullOrEmpty(value as string)) return false;
            return (string)payload["app"] == app && payload.TryGetValue("events", out value) && value is ArrayList;
        }
    }
}
