/*
 * Collects the local diagnostic log, turns it into structured events and posts them as one JSON
 * document to a support server, returning a ticket or a readable German error. SupportSettings
 * supplies the endpoint (a per-user registry override, else the built-in default) and a persisted
 * device identity whose fingerprint is a SHA-256 hash. SupportSender.Send reads the current and
 * rotated logs, parses them with BuildEvents, builds the payload with BuildPayload and shrinks it
 * if it is too large. It then tries the POST up to three times, keeping any returned ticket in
 * device.json. Failures are mapped to messages by FriendlySendError and reported through
 * SupportResult rather than thrown.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Text.RegularExpressions;
using System.Security.Cryptography;
using System.Web.Script.Serialization;
using System.Net;
using System.IO;
using Microsoft.Win32;

namespace BelneLin
{
    /// <summary>Support: Geräte-ID und optionale Endpunkt-Konfiguration.</summary>
    public static class SupportSettings
    {
        /// <summary>
        /// Sent to the server as the appVersion field of every payload.
        /// </summary>
        public const string AppVersion = "0.5";
        /// <summary>
        /// Used whenever the registry holds no usable override; Send appends "/support-logs" to
        /// whichever endpoint is chosen.
        /// </summary>
        public const string DefaultEndpoint = "https://support-server.example/api/v1";

        static readonly string BaseDirectory = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "LANDAREN", "Signaturassistent");
        /// <summary>
        /// Each access creates the per-user application data folder if needed, so callers can read
        /// or write device.json without checking the directory first.
        /// </summary>
        public static string DevicePath { get { Directory.CreateDirectory(BaseDirectory); return Path.Combine(BaseDirectory, "device.json"); } }

        /// <summary>Support-Endpunkt: optionaler Registry-Wert unter HKCU\Software\LANDAREN\Signaturassistent\SupportEndpoint, sonst Standard.</summary>
        public static string Endpoint()
        {
            // Any registry failure, such as missing rights, is swallowed and leads to the default
            // endpoint.
            try
            {
                using (RegistryKey key = Registry.CurrentUser.OpenSubKey(@"Software\LANDAREN\Signaturassistent"))
                {
                    string value = key == null ? null : key.GetValue("SupportEndpoint") as string;
                    // A missing, non-string or blank value is ignored; a usable value is trimmed
                    // of surrounding whitespace.
                    if (!string.IsNullOrWhiteSpace(value)) return value.Trim();
                }
            }
            catch { }
            return DefaultEndpoint;
        }

        /// <summary>Geräteidentität aus device.json (wird bei Bedarf angelegt). Der Hardware-Fingerabdruck ist ein Hash — roh verlässt er das Gerät nie.</summary>
        public static Device LoadDevice()
        {
            // The fresh Device already carries a new random 32-character hex id, which is kept
            // only if the file has no non-blank deviceId.
            Device device = new Device();
            // Stays true when the file is simply absent, so a first run writes the new identity to
            // disk.
            bool readable = true;
            try
            {
                if (File.Exists(DevicePath))
                {
                    Device stored = new JavaScriptSerializer().Deserialize<Device>(File.ReadAllText(DevicePath, Encoding.UTF8));
                    if (stored != null)
                    {
                        if (!string.IsNullOrWhiteSpace(stored.deviceId)) device.deviceId = stored.deviceId;
                        // Null values from an older or partial file become empty strings, so the
                        // check below can fill in the fingerprint.
                        device.fingerprint = stored.fingerprint ?? "";
                        device.lastTicket = stored.lastTicket ?? "";
                    }
                }
            }
            catch { readable = false; }
            // The fingerprint is computed only once and then reused from the file on later loads.
            if (device.fingerprint == "") device.fingerprint = MachineFingerprint();
            // Nicht lesbare device.json nicht mit einer neuen Identität überschreiben.
            if (readable) SaveDevice(device);
            return device;
        }

        public static void SaveDevice(Device device)
        {
            // The UTF-8 encoding without a byte order mark writes plain JSON; write errors are
            // ignored, so a failed save only means the identity is rebuilt next time.
            try { File.WriteAllText(DevicePath, new JavaScriptSerializer().Serialize(device), new UTF8Encoding(false)); }
            catch { }
        }

        /// <summary>Roher Fingerabdruck (MachineGuid bzw. Computer\Domain) — bleibt lokal, wird nur gehasht.</summary>
        public static string MachineFingerprint()
        {
            // Candidate sources are tried in order: the 64-bit registry view, then the default
            // view, then machine name plus domain.
            string raw = null;
            try
            {
                // The explicit 64-bit view lets a 32-bit process read the same MachineGuid that a
                // 64-bit process would see.
                using (RegistryKey baseKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
                using (RegistryKey key = baseKey.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography"))
                    raw = key == null ? null : key.GetValue("MachineGuid") as string;
            }
            catch { }
            if (string.IsNullOrWhiteSpace(raw))
            {
                try
                {
                    using (RegistryKey key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography"))
                        raw = key == null ? null : key.GetValue("MachineGuid") as string;
                }
                catch { }
            }
            // The raw value is always hashed, so only a 64-character hex digest is returned.
            return Sha256Hex(string.IsNullOrWhiteSpace(raw) ? (Environment.MachineName + "\\" + Environment.UserDomainName) : raw);
        }

        public static string Sha256Hex(string input)
        {
            using (SHA256 sha = SHA256.Create())
            {
                // Null input is hashed as the empty string instead of throwing.
                byte[] bytes = sha.ComputeHash(Encoding.UTF8.GetBytes(input ?? ""));
                StringBuilder sb = new StringBuilder(bytes.Length * 2);
                // Each of the 32 digest bytes becomes two lowercase hex digits, giving 64
                // characters.
                foreach (byte b in bytes) sb.Append(b.ToString("x2"));
                return sb.ToString();
            }
        }

        /// <summary>
        /// Field names are the JSON keys in device.json, because JavaScriptSerializer uses member
        /// names as written.
        /// </summary>
        public sealed class Device
        {
            public string deviceId = Guid.NewGuid().ToString("N");
            public string fingerprint = "";
            public string lastTicket = "";
        }
    }

    /// <summary>Ergebnis des Versands.</summary>
    public sealed class SupportResult
    {
        public bool Ok;
        public string Ticket = "";
        public string Error = "";
    }

    /// <summary>Versand der Diagnose: Protokoll aufbereiten, im Hintergrund senden.</summary>
    public static class SupportSender
    {
        /// <summary>Protokolltext in Ereignisse zerlegen; mehrzeilige Nutzdaten
        /// (JSON-Antworten, Fehlertext) haften am vorigen Eintrag.</summary>
        public static List<SupportEvent> BuildEvents(string logText, int maxEvents)
        {
            List<SupportEvent> events = new List<SupportEvent>();
            // Blank lines are dropped, and both CRLF and LF line endings are accepted.
            string[] lines = (logText ?? "").Split(new[] { "\r\n", "\n" }, StringSplitOptions.RemoveEmptyEntries);
            for (int i = 0; i < lines.Length; i++)
            {
                string line = lines[i];
                // A log line must have a millisecond timestamp, a level of INFO, WARN or FEHLER,
                // and exactly two spaces before the message.
                Match m = Regex.Match(line, @"^(\d{4}-\d{2}-\d{2} \d{2}:\d{2}:\d{2}\.\d{3}) (INFO|WARN|FEHLER)  (.*)$");
                // For example, "2024-01-02 10:00:00.123 WARN  Zeitüberschreitung" becomes ts
                // "2024-01-02 10:00:00.123", level WARN and text "Zeitüberschreitung".
                if (m.Success)
                    events.Add(new SupportEvent { ts = m.Groups[1].Value, level = m.Groups[2].Value, text = m.Groups[3].Value });
                else if (line.IndexOf("────", StringComparison.Ordinal) == 0)
                    events.Add(new SupportEvent { ts = "", level = "INFO", text = line.Trim() });
                else if (events.Count > 0)
                    events[events.Count - 1].text += "\r\n" + line;
            }
            // Only the newest entries are kept: with 250 events and a maximum of 200, the first 50
            // are removed.
            if (events.Count > maxEvents) events.RemoveRange(0, events.Count - maxEvents);
            return events;
        }

        /// <summary>Ticket aus der Serverantwort ziehen (erstes "ticket":-Feld).</summary>
        public static string ParseTicket(string body)
        {
            if (body == null) return "";
            // Only the first match counts; the value runs up to the next quote character, and an
            // empty value does not match.
            Match m = Regex.Match(body, "\"ticket\"\\s*:\\s*\"([^\"]+)\"");
            return m.Success ? m.Groups[1].Value : "";
        }

        public static SupportResult Send(string app)
        {
            // Calls the full overload without progress reporting.
            return Send(app, null);
        }

        /// <summary>Send mit Fortschrittsmeldung für ein sichtbares Arbeitsfenster. Bis zu 3 Versuche — nur bei Verbindungs- und Serverfehlern.</summary>
        public static SupportResult Send(string app, Action<string> progress)
        {
            // A no-op delegate lets every later progress call skip a null check.
            if (progress == null) progress = delegate { };
            SupportResult result = new SupportResult();
            try
            {
                progress("Protokoll wird gelesen …");
                SupportSettings.Device device = SupportSettings.LoadDevice();
                JavaScriptSerializer serializer = new JavaScriptSerializer();
                // Missing log files are read as empty text rather than treated as an error.
                string logText = File.Exists(Log.FilePath) ? File.ReadAllText(Log.FilePath, Encoding.UTF8) : "";
                string rotated = File.Exists(Log.RotatedPath) ? File.ReadAllText(Log.RotatedPath, Encoding.UTF8) : "";
                // The rotated file is older, so it goes first, behind a separator line that
                // BuildEvents keeps as its own event.
                if (rotated != "") logText = "──── Historie: log-alt.txt ────\r\n" + rotated + "\r\n" + logText;
                List<SupportEvent> events = BuildEvents(logText, 200);
                progress("Protokoll wird aufbereitet … (" + events.Count + " Einträge)");
                Payload payload = BuildPayload(serializer, app, device, events);
                // Payloads over 256 KiB of UTF-8 lose their older half for up to eight rounds,
                // stopping at 20 events or fewer. Example: 200 to 100 to 50 to 25 to 13 events.
                for (int trim = 0; trim < 8 && Encoding.UTF8.GetByteCount(payload.json) > 262144 && events.Count > 20; trim++)
                {
                    events.RemoveRange(0, events.Count / 2);
                    progress("Protokoll ist groß — ältere Einträge werden gekürzt …");
                    payload = BuildPayload(serializer, app, device, events);
                }
                Log.Info("Support-Protokoll wird gesendet (Gerät " + device.deviceId.Substring(0, 8) + ", " + events.Count + " Einträge)");

                // Success returns from inside the loop, so code after the loop runs only when
                // every attempt failed or a 4xx ended the retries.
                for (int attempt = 0; attempt < 3; attempt++)
                {
                    if (attempt > 0)
                    {
                        progress("Kurz warten, dann Wiederholung " + (attempt + 1) + " von 3 …");
                        // The delay is 1 second before the second attempt and 3 seconds before the
                        // third.
                        System.Threading.Thread.Sleep(attempt == 1 ? 1000 : 3000);
                        Log.Info("Support-Übertragung: Wiederholung " + (attempt + 1));
                        progress("Verbindung wird erneut aufgebaut … (Wiederholung " + (attempt + 1) + " von 3)");
                    }
                    else
                    {
                        progress("Verbindung zum Support-Server wird aufgebaut …");
                    }
                    try
                    {
                        // The endpoint is read again on each attempt, so a registry change takes
                        // effect between attempts.
                        HttpWebRequest request = (HttpWebRequest)WebRequest.Create(SupportSettings.Endpoint() + "/support-logs");
                        request.Method = "POST";
                        request.ContentType = "application/json";
                        request.Headers["X-Landaren-App"] = app;
                        // The key is the digest of the event list, so every retry of the same
                        // events sends the same key.
                        request.Headers["Idempotency-Key"] = payload.digest;
                        // Each attempt may wait up to 10 seconds for the connection and for each
                        // read or write.
                        request.Timeout = 10000;
                        request.ReadWriteTimeout = 10000;
                        // TLS 1.2 erzwingen; gelingt das nicht, TLS 1.0 und 1.2 zulassen.
                        try { ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12; }
                        catch
                        {
                            try { ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls | SecurityProtocolType.Tls12; }
                            catch { }
                        }
                        Log.Info("Support-Übertragung: TLS-Protokoll aktiv = " + ServicePointManager.SecurityProtocol);
                        byte[] bytes = Encoding.UTF8.GetBytes(payload.json);
                        // The length is set before the request stream is opened, so the body is
                        // sent with a known size.
                        request.ContentLength = bytes.Length;
                        progress("Protokoll wird übertragen … (" + events.Count + " Einträge, Versuch " + (attempt + 1) + " von 3)");
                        using (Stream requestStream = request.GetRequestStream()) requestStream.Write(bytes, 0, bytes.Length);
                        progress("Bestätigung wird abgewartet …");
                        using (HttpWebResponse response = (HttpWebResponse)request.GetResponse())
                        {
                            string body = new StreamReader(response.GetResponseStream(), Encoding.UTF8).ReadToEnd();
                            string ticket = ParseTicket(body);
                            if (ticket != "")
                            {
                                // Only a non-empty ticket is stored, so an earlier lastTicket
                                // remains when the reply has none.
                                device.lastTicket = ticket;
                                SupportSettings.SaveDevice(device);
                            }
                            Log.Info("Support-Protokoll gesendet (Ticket: " + (ticket == "" ? "—" : ticket) + ")");
                            result.Ok = true;
                            result.Ticket = ticket;
                            result.Error = "";
                            return result;
                        }
                    }
                    catch (WebException webEx)
                    {
                        // Status stays 0 when no HTTP response came back, for example on DNS,
                        // connection or timeout failures; the message then depends only on
                        // webEx.Status.
                        int status = 0;
                        HttpWebResponse httpResponse = webEx.Response as HttpWebResponse;
                        if (httpResponse != null)
                        {
                            status = (int)httpResponse.StatusCode;
                            // Closing the error response releases its connection before the next
                            // attempt.
                            httpResponse.Close();
                        }
                        if (status >= 400 && status < 500)
                        {
                            // Server hat die Anlage endgültig abgewiesen (4xx) — Wiederholen hätte keinen Zweck.
                            result.Error = FriendlySendError(status, webEx.Status);
                            Log.Warn("Support-Übertragung abgelehnt: HTTP " + status + " — " + webEx.Message);
                            break;
                        }
                        // On the last of three attempts the message notes that all attempts were
                        // used.
                        if (attempt == 2)
                        {
                            result.Error = FriendlySendError(status, webEx.Status) + " (nach 3 Versuchen)";
                            break;
                        }
                        // This message is replaced by the next attempt's result, or returned if no
                        // attempt succeeds.
                        result.Error = FriendlySendError(status, webEx.Status);
                    }
                }
            }
            catch (Exception ex)
            {
                // Any other exception, whether while preparing the payload or inside an attempt,
                // ends the whole send without further retries.
                Log.Error("Support-Übertragung fehlgeschlagen", ex);
                result.Error = "Die Übertragung zum Support-Server ist fehlgeschlagen (Technisches Detail: " + ex.Message + ")";
            }
            // Reached on every failure path, including after the error logged by the catch above.
            Log.Info("Support-Übertragung fehlgeschlagen: " + result.Error);
            return result;
        }

        /// <summary>
        /// HTTP status takes precedence over the transport status; for example, 503 gives the
        /// server-problem message whatever webStatus is.
        /// </summary>
        public static string FriendlySendError(int httpStatus, WebExceptionStatus webStatus)
        {
            if (httpStatus == 400) return "Der Support-Server hat die Übertragung abgelehnt (ungültige Anlage). Bitte die IT informieren.";
            if (httpStatus == 401) return "Der Support-Server hat die Übertragung nicht angenommen (Zugriff verweigert). Bitte die IT informieren.";
            if (httpStatus == 403) return "Das Senden wurde abgelehnt — dieses Gerät ist auf dem Support-Server möglicherweise gesperrt. Bitte die IT informieren.";
            if (httpStatus == 404) return "Der Support-Endpunkt wurde nicht gefunden (URL falsch oder Dienst umgezogen). Bitte die IT informieren.";
            if (httpStatus == 429) return "Zu viele Übertragungen in kurzer Zeit — bitte in ein paar Minuten erneut versuchen.";
            // Covers every status of 500 and above, not just specific server errors.
            if (httpStatus >= 500) return "Der Support-Server meldet ein internes Problem — bitte später erneut versuchen.";
            switch (httpStatus)
            {
                case 409: return "Der Support-Server hat die Übertragung abgelehnt (Konflikt). Bitte die IT informieren.";
                default: break;
            }
            // Statuses not matched above, such as 418, and status 0 fall through to the transport
            // status; 418 with ProtocolError gives the generic rejection message.
            switch (webStatus)
            {
                case WebExceptionStatus.NameResolutionFailure: return "Der Support-Server ist nicht erreichbar — bitte Internetverbindung prüfen oder später erneut versuchen.";
                case WebExceptionStatus.ConnectFailure: return "Keine Verbindung zum Support-Server — bitte Internetverbindung prüfen. Bei Fortbestehen die IT informieren (Firewall/Proxy).";
                case WebExceptionStatus.SecureChannelFailure: return "Die verschlüsselte Verbindung zum Support-Server konnte nicht aufgebaut werden (Proxy- oder Netzfilter-Eingriff). Bitte die IT informieren — ein zweiter Versuch klappt oft.";
                case WebExceptionStatus.Timeout: return "Der Support-Server hat nicht rechtzeitig geantwortet — bitte später erneut versuchen.";
                case WebExceptionStatus.ReceiveFailure:
                case WebExceptionStatus.SendFailure: return "Die Datenübertragung wurde unterbrochen — bitte erneut versuchen.";
                case WebExceptionStatus.ProtocolError: return "Der Support-Server hat die Übertragung nicht angenommen. Bitte die IT informieren.";
                default: return "Die Übertragung zum Support-Server ist fehlgeschlagen. Bitte später erneut versuchen.";
            }
        }

        /// <summary>
        /// json is the full request body; digest is the hash of the events alone and also serves as
        /// the Idempotency-Key.
        /// </summary>
        public sealed class Payload { public string json; public string digest; }

        static Payload BuildPayload(JavaScriptSerializer serializer, string app, SupportSettings.Device device, List<SupportEvent> events)
        {
            string eventsJson = serializer.Serialize(events);
            // The digest covers only the serialized events, so it changes when trimming removes
            // events but not with the session, OS or runtime fields.
            string digest = SupportSettings.Sha256Hex(eventsJson);
            Dictionary<string, object> payload = new Dictionary<string, object>
            {
                { "schema", 1 }, { "app", app }, { "appVersion", SupportSettings.AppVersion },
                { "session", Log.SessionId },
                { "os", Environment.OSVersion.VersionString }, { "net", Environment.Version.ToString() },
                { "deviceId", device.deviceId }, { "fingerprint", device.fingerprint },
                { "events", events }, { "digest", digest }
            };
            // The same serializer produces both the event JSON that is hashed and the final body.
            return new Payload { json = serializer.Serialize(payload), digest = digest };
        }
    }

    /// <summary>Eine Logzeile als Support-Ereignis — Mehrzeilenbeschreibung (z. B. Server-Antworten) steckt im Text.</summary>
    public sealed class SupportEvent { public string ts; public string level; public string text; }
}
