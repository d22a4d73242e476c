/*
 * Serves a small HTTPS browser interface for the multi-user server and keeps the network role and
 * authorization state that goes with it. DispatchBrowser checks the Host, Origin, fetch-site,
 * method and content-type headers. It then returns a bundled static file, handles a login, or,
 * under the shared gate lock, resolves the cookie-bound browser session, checks the CSRF header,
 * sends a HEARTBEAT and routes the API action. Browser actions become signed wire messages through
 * BrowserWireRequestLocked, so they are handled by the same ProcessRequest path as other requests.
 * The remaining methods load and save the client connection preference, choose the installed role,
 * clear client state after license deactivation or transport loss, decide whether the server may
 * authorize clients, and build the grant text. Shared state such as sessions, browserSessions,
 * recordLocks, statusMessage, activeRole and clientLease is changed under gate.
 */
using System;
using System.IO;
using System.Text;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Xml.Linq;
using System.Reflection;
using System.Net;
using System.Net.Sockets;

namespace SchiesssportManagerW
{
 internal static partial class W6100MultiUser
 {
        /// <summary>
        /// Routes one parsed browser request to a reply; epoch is passed to every ProcessRequest
        /// call so the server can reject work that belongs to an older server run.
        /// </summary>
        private static BrowserReply DispatchBrowser(BrowserRequest request, long epoch)
        {
            string host;
            // A missing Host header, or a Host value not in the allow list, is refused before any
            // other check runs.
            if (!request.Headers.TryGetValue("Host", out host) || !IsBrowserHostAllowed(host))
                return BrowserJson(403, false, "Serveradresse ist nicht erlaubt.");
            string origin;
            if (request.Headers.TryGetValue("Origin", out origin) && !string.Equals(origin, "https://" + host, StringComparison.OrdinalIgnoreCase))
                return BrowserJson(403, false, "Fremder Ursprung wurde abgelehnt.");
            // Only the value "cross-site" is refused; "same-origin", "same-site", "none" and a
            // missing header all pass.
            string fetchSite; if (request.Headers.TryGetValue("Sec-Fetch-Site", out fetchSite) && fetchSite == "cross-site") return BrowserJson(403, false, "Fremder Ursprung wurde abgelehnt.");
            if (request.Method != "GET" && request.Method != "POST") return BrowserJson(405, false, "Methode ist nicht erlaubt.");
            // The query string is removed only for routing; BrowserQuery reads it from the full
            // Target later.
            string path = request.Target.Split('?')[0];
            // Static files are served before any session check, so the login page can load without
            // a cookie.
            if (request.Method == "GET" && (path == "/" || path == "/app.js" || path == "/app.css")) return BrowserStatic(path);
            if (!path.StartsWith("/api/", StringComparison.Ordinal)) return BrowserJson(404, false, "Seite nicht gefunden.");
            // The info endpoint needs no session and returns fixed product data.
            if (request.Method == "GET" && path == "/api/info") return BrowserJson(new { ok = true, product = "W", version = "SOLVEVIK-ALRITRA-2.0.1-R2", requiresLogin = true }, 200);
            // POST requests must carry an Origin header (GET requests need not) and a JSON media
            // type; parameters after ';' are ignored, so "application/json; charset=utf-8" is
            // accepted.
            if (request.Method == "POST") { if (!request.Headers.TryGetValue("Origin", out origin) || !string.Equals(origin, "https://" + host, StringComparison.OrdinalIgnoreCase)) return BrowserJson(403, false, "Ursprungsprüfung fehlgeschlagen."); string contentType; if (!request.Headers.TryGetValue("Content-Type", out contentType) || !contentType.Split(';')[0].Trim().Equals("application/json", StringComparison.OrdinalIgnoreCase)) return BrowserJson(415, false, "JSON-Anfrage erforderlich."); }
            // Login is routed before the session lookup, because the caller has no session yet.
            if (request.Method == "POST" && path == "/api/login") return BrowserLogin(request, epoch);
            // The license state is refreshed before gate is taken, so the refresh is not done
            // while the lock is held.
            W6320ProLicense.Refresh();
            lock (gate) {
                // Expired sessions are removed first, and then browser entries whose server
                // session is gone are pruned, so the lookup below finds only live pairs.
                RemoveExpiredSessionsAndLocks(true); PruneBrowserSessionsLocked();
                BrowserSession browser; W6100SessionInfo session;
                // A 401 is returned when the cookie is missing, duplicated or unknown; the message
                // tells the user that unsaved input stays in the browser.
                if (!TryGetBrowserSessionLocked(request, out browser, out session)) return BrowserJson(401, false, "Bitte erneut am W1 anmelden. Ungespeicherte Eingaben bleiben im Browser erhalten.");
                // Only POST needs the CSRF header, which must equal the token issued at login;
                // ConstantEquals is used for the comparison.
                if (request.Method == "POST") { string token; if (!request.Headers.TryGetValue("X-W-CSRF", out token) || !ConstantEquals(token, browser.Csrf)) return BrowserJson(403, false, "Sicherheitskennung fehlt. Bitte Seite neu laden."); }
                // Every authenticated request, including GET, sends a HEARTBEAT first; if it
                // fails, the request ends with 403 and no action runs.
                W6100WireMessage keepAlive = BrowserWireRequestLocked(session, "HEARTBEAT", "", "", epoch);
                if (!keepAlive.Success) return BrowserJson(403, false, keepAlive.Message);
                if (request.Method == "GET" && path == "/api/state") return BrowserStateLocked(browser);
                // A missing id query value gives "", which matches only a competition whose Id is
                // also "".
                if (request.Method == "GET" && path == "/api/competition") { CompetitionRecord c = BrowserCompetitionLocked(BrowserQuery(request.Target, "id")); return c == null ? BrowserJson(404, false, "Wettkampf wurde nicht gefunden.") : BrowserCompetitionReplyLocked(c); }
                // After the two GET routes, every remaining action accepts only POST.
                if (request.Method != "POST") return BrowserJson(405, false, "Diese Aktion benötigt POST.");
                // The body is parsed as a loose key-to-value map; a JSON body of null gives a null
                // map, which yields 400.
                var values = BrowserSerializer().Deserialize<Dictionary<string, object>>(request.Body);
                if (values == null) return BrowserJson(400, false, "Anfrageinhalt fehlt.");
                switch (path)
                {
                    // The heartbeat action only reports the HEARTBEAT already sent above, along
                    // with the current generation.
                    case "/api/heartbeat": return BrowserJson(new { ok = true, generation = generation, message = BrowserText(keepAlive.Message) }, 200);
                    case "/api/logout": {
                            // Pruning after LOGOUT drops the browser entry if its server session
                            // no longer exists.
                            W6100WireMessage result = BrowserWireRequestLocked(session, "LOGOUT", "", "", epoch); PruneBrowserSessionsLocked();
                            // The cookie is expired with Max-Age=0 even when LOGOUT fails, so the
                            // browser discards it either way.
                            BrowserReply closed = BrowserJson(result.Success ? 200 : 409, result.Success, result.Message); closed.Cookie = "W1130Browser=; Path=/; Max-Age=0; Secure; HttpOnly; SameSite=Strict"; return closed;
                        }
                    case "/api/lock": case "/api/unlock": {
                            string competitionId = BrowserString(values, "competitionId"), participantId = BrowserString(values, "participantId");
                            // The lock key comes from ParticipantLockKey; LOCK and UNLOCK share
                            // the same code, and only the kind differs.
                            W6100WireMessage lockRequest = BrowserWireRequestLocked(session, path == "/api/lock" ? "LOCK" : "UNLOCK", ParticipantLockKey(competitionId, participantId), "", epoch);
                            // The participant is looked up by ordinal Id match; the result is null
                            // when the competition or the participant is missing.
                            CompetitionRecord c = BrowserCompetitionLocked(competitionId); ParticipantResult r = c == null ? null : (c.Participants ?? new List<ParticipantResult>()).FirstOrDefault(x => string.Equals(x.Id, participantId, StringComparison.Ordinal));
                            // The current participant is returned even on a 409, so the page can
                            // show the latest data when a lock is refused.
                            return BrowserJson(new { ok = lockRequest.Success, message = BrowserText(lockRequest.Message), revision = lockRequest.RecordRevision, participant = r == null ? null : BrowserParticipant(r) }, lockRequest.Success ? 200 : 409);
                        }
                    case "/api/save": {
                            // The same body is parsed a second time as one result update and
                            // wrapped in a batch of one.
                            var update = BrowserSerializer().Deserialize<W6100ResultUpdate>(request.Body);
                            if (update == null) return BrowserJson(400, false, "Ergebnisdatensatz fehlt.");
                            W6100ResultUpdateBatch batch = new W6100ResultUpdateBatch(); batch.Updates.Add(update);
                            W6100WireMessage saveRequest;
                            // Exceptions from serializing the batch or from processing it are
                            // turned into a 409 that carries the exception message.
                            try { saveRequest = BrowserWireRequestLocked(session, "SAVE_RESULTS", "", SerializeResultBatch(batch), epoch); }
                            catch (Exception exception) { return BrowserJson(409, false, exception.Message); }
                            if (!saveRequest.Success) return BrowserJson(409, false, saveRequest.Message);
                            // The competition is read again after the save, so the reply holds the
                            // stored state and the new generation.
                            CompetitionRecord c = BrowserCompetitionLocked(update.CompetitionId);
                            return BrowserJson(new { ok = true, message = BrowserText(saveRequest.Message), generation = generation, competition = c == null ? null : BrowserCompetition(c) }, 200);
                        }
                    default: return BrowserJson(404, false, "Aktion nicht gefunden.");
                }
            }
        }
        /// <summary>
        /// Pairs a browser with the server by checking the pairing code and sending a HELLO for it;
        /// a success issues a session cookie and a CSRF token.
        /// </summary>
        private static BrowserReply BrowserLogin(BrowserRequest request, long epoch)
        {
            // The attempt limit per remote address is checked before the body is parsed, so
            // rejected attempts do little work.
            if (!AllowHelloAttempt(request.Remote)) return BrowserJson(429, false, "Zu viele Anmeldeversuche. Bitte eine Minute warten.");
            var values = BrowserSerializer().Deserialize<Dictionary<string, object>>(request.Body);
            if (values == null) return BrowserJson(400, false, "Anmeldedaten fehlen.");
            string code = NormalizePairingCode(BrowserString(values, "code")); string installation = BrowserString(values, "installationId"); string name = BrowserString(values, "name");
            // Shape checks run before gate is taken: the normalized code must be PairingCodeLength
            // long, installationId must be exactly 32 hex digits, and the name must be 1 to 50
            // characters.
            if (code.Length != PairingCodeLength || installation.Length != 32 || installation.Any(c => !Uri.IsHexDigit(c)) || name.Length < 1 || name.Length > 50) return BrowserJson(400, false, "Arbeitsplatzname, Browserkennung oder Arbeitsplatz-Code ist ungültig.");
            W6320ProLicense.Refresh();
            lock (gate)
            {
                // A request accepted by the listener of an earlier server epoch is refused with
                // 503.
                if (!IsServerEpochActiveLocked(epoch)) return BrowserJson(503, false, "W1 ist nicht mehr aktiv.");
                // The pairing code is compared with ConstantEquals against the current
                // serverPairingCode.
                if (!ConstantEquals(code, serverPairingCode)) return BrowserJson(403, false, "Arbeitsplatz-Code stimmt nicht.");
                RemoveExpiredSessionsAndLocks(true); PruneBrowserSessionsLocked(); W6100SessionInfo existing;
                BrowserSession existingBrowser;
                // A browser that already holds a live session gets its existing CSRF token back,
                // and no second session is created.
                if (TryGetBrowserSessionLocked(request, out existingBrowser, out existing)) return BrowserJson(new { ok = true, message = BrowserText("Bereits am W1 angemeldet."), csrf = existingBrowser.Csrf }, 200);
                // The HELLO is built and signed here with the server protocol key; InstallationId
                // and ComputerName get "browser-" and "Browser-" prefixes to mark browser
                // sessions.
                W6100WireMessage hello = new W6100WireMessage { Kind = "HELLO", Protocol = ProtocolVersion, ProductVersion = ProductVersion, InstallationId = "browser-" + installation.ToLowerInvariant(), LicenseId = "", ComputerName = "Browser-" + CleanComputerName(name), Nonce = NewNonce(), TimestampUtcTicks = DateTime.UtcNow.Ticks, ServerId = ComputeServerId(GetServerProtocolKey()) }; Sign(hello, GetServerProtocolKey()); byte[] ignored;
                W6100WireMessage result = ProcessRequest(hello, out ignored, epoch);
                if (!result.Success) return BrowserJson(409, false, result.Message);
                // Two separate 64-hex-digit tokens are made; the first names the cookie entry, and
                // the second is the CSRF token sent back in the JSON body.
                string identifier = BrowserToken(), csrf = BrowserToken(); browserSessions.Add(identifier, new BrowserSession { SessionId = result.SessionId, Csrf = csrf });
                // The cookie has no Max-Age, so it ends when the browser session ends; HttpOnly
                // keeps it out of page script.
                BrowserReply reply = BrowserJson(new { ok = true, message = BrowserText("Am W1 angemeldet."), csrf = csrf }, 200); reply.Cookie = "W1130Browser=" + identifier + "; Path=/; Secure; HttpOnly; SameSite=Strict"; return reply;
            }
        }
        /// <summary>
        /// Turns a browser action into a wire message for an existing session and processes it
        /// locally; every caller holds gate.
        /// </summary>
        private static W6100WireMessage BrowserWireRequestLocked(W6100SessionInfo session, string kind, string key, string payload, long epoch)
        {
            // The identity fields are copied from the session, and Sequence is LastSequence + 1
            // (for example, 7 becomes 8); the payload is protected before the message is signed
            // with the session MessageKey.
            W6100WireMessage request = new W6100WireMessage { Kind = kind, Protocol = ProtocolVersion, ProductVersion = ProductVersion, InstallationId = session.InstallationId, LicenseId = session.LicenseId, ComputerName = session.ComputerName, SessionId = session.SessionId, LockKey = key, Payload = payload, Nonce = NewNonce(), TimestampUtcTicks = DateTime.UtcNow.Ticks, Sequence = session.LastSequence + 1, ServerId = ComputeServerId(GetServerProtocolKey()) }; ProtectPayload(request, session.MessageKey); Sign(request, session.MessageKey); byte[] ignored;
            return ProcessRequest(request, out ignored, epoch);
        }
        /// <summary>
        /// Removes every browser entry whose SessionId is no longer in sessions; ToList is called
        /// first, so the dictionary is not changed while it is being enumerated.
        /// </summary>
        private static void PruneBrowserSessionsLocked() { foreach (string key in browserSessions.Where(x => !sessions.ContainsKey(x.Value.SessionId)).Select(x => x.Key).ToList()) browserSessions.Remove(key); }
        private static bool TryGetBrowserSessionLocked(BrowserRequest request, out BrowserSession browser, out W6100SessionInfo session)
        {
            // Exactly one "W1130Browser=" cookie pair must be present, since two pairs give a
            // count of 2 and fail; its value must be 64 characters long and must map to both a
            // browser entry and a live session.
            browser = null; session = null; string cookie; if (!request.Headers.TryGetValue("Cookie", out cookie)) return false; const string prefix = "W1130Browser="; List<string> values = cookie.Split(';').Select(x => x.Trim()).Where(x => x.StartsWith(prefix, StringComparison.Ordinal)).ToList(); if (values.Count != 1) return false; string id = values[0].Substring(prefix.Length); return id.Length == 64 && browserSessions.TryGetValue(id, out browser) && sessions.TryGetValue(browser.SessionId, out session);
        }
        /// <summary>
        /// Builds the overview the page needs after login: CSRF token, license text, client counts,
        /// generation and a short competition list.
        /// </summary>
        private static BrowserReply BrowserStateLocked(BrowserSession browser)
        {
            // Data is loaded on demand before serverData is read.
            EnsureServerDataLoaded();
            // clients counts every entry in sessions, browser sessions included; dates use the
            // invariant culture in the form yyyy-MM-dd.
            return BrowserJson(new { ok = true, csrf = browser.Csrf, product = "W", version = "SOLVEVIK-ALRITRA-2.0.1-R2", licenseStatus = BrowserText(W6320Activation.IsFullVersion ? "Vollversion aktiv" : "45-Tage-Demo"), clients = sessions.Count, maximumClients = LicensedMaximumClients, generation = generation, competitions = (serverData.Competitions ?? new List<CompetitionRecord>()).Where(x => x != null).Select(x => new { x.Id, x.Name, Date = x.Date.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture), x.DisciplineName, x.Status, x.Revision }).ToArray() }, 200);
        }
        /// <summary>
        /// Finds a competition by exact ordinal Id match, skipping null entries; a null
        /// Competitions list is treated as empty.
        /// </summary>
        private static CompetitionRecord BrowserCompetitionLocked(string id) { EnsureServerDataLoaded(); return (serverData.Competitions ?? new List<CompetitionRecord>()).FirstOrDefault(x => x != null && string.Equals(x.Id, id, StringComparison.Ordinal)); }
        /// <summary>
        /// The ranking is built on each request from the competition and the whole server data.
        /// </summary>
        private static BrowserReply BrowserCompetitionReplyLocked(CompetitionRecord competition) { return BrowserJson(new { ok = true, competition = BrowserCompetition(competition), ranking = W1130Ranking.Build(competition, serverData), generation = generation }, 200); }
        /// <summary>
        /// Projects a competition into an anonymous object for JSON, leaving out null participants.
        /// </summary>
        private static object BrowserCompetition(CompetitionRecord value) { return new { value.Id, value.Name, Date = value.Date.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture), value.DisciplineName, value.Status, value.SeriesCount, value.ShotsPerSeries, value.MaxPerShot, value.OfficialMaximumResultSnapshot, Participants = (value.Participants ?? new List<ParticipantResult>()).Where(x => x != null).Select(BrowserParticipant).ToArray() }; }
        /// <summary>
        /// Projects a participant's editable and computed fields, including Revision, for the
        /// browser.
        /// </summary>
        private static object BrowserParticipant(ParticipantResult value) { return new { value.Id, value.StartNumber, value.FullName, value.Club, value.ValueClass, value.Execution, value.Sight, value.Team, value.SeriesValues, value.Total, value.HasTotalCorrection, value.CorrectedTotal, value.TotalCorrectionReason, value.TieDistanceMm, value.TieDistanceEntered, value.ManualPriority, value.Note, value.Revision }; }
        /// <summary>
        /// Returns one of the three static files, looking first in the embedded resources and then
        /// in a BROWSER folder.
        /// </summary>
        private static BrowserReply BrowserStatic(string path)
        {
            // "/" maps to index.html; any other path loses its leading slash, so "/app.js" becomes
            // the resource "W1130.Browser.app.js".
            string name = path == "/" ? "index.html" : path.Substring(1); byte[] body;
            // When no embedded resource exists, the file is read from BROWSER beside the
            // application base directory; if that file is also missing, the reply is 503.
            using (Stream manifest = typeof(W6100MultiUser).Assembly.GetManifestResourceStream("W1130.Browser." + name)) { if (manifest != null) using (MemoryStream output = new MemoryStream()) { manifest.CopyTo(output); body = output.ToArray(); } else { string fallback = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "BROWSER", name); if (!File.Exists(fallback)) return BrowserJson(503, false, "Browseroberfläche fehlt im Programmpaket."); body = File.ReadAllBytes(fallback); } }
            // Static files larger than MaximumRequestMessageBytes are refused rather than sent.
            if (body.Length > MaximumRequestMessageBytes) return BrowserJson(503, false, "Browseroberfläche ist ungültig.");
            // The content type follows the path: HTML for "/", JavaScript for ".js", and CSS for
            // anything else.
            return new BrowserReply { ContentType = path == "/" ? "text/html; charset=utf-8" : path.EndsWith(".js", StringComparison.Ordinal) ? "application/javascript; charset=utf-8" : "text/css; charset=utf-8", Body = body };
        }
        /// <summary>
        /// The Host value must end with ":" and BrowserPort; for example, with port 8443,
        /// "pc1:8443" leaves "pc1", which must be in browserHosts. A Host without a port, or one
        /// longer than 260 characters, fails.
        /// </summary>
        private static bool IsBrowserHostAllowed(string host) { if (host == null || host.Length > 260) return false; string suffix = ":" + BrowserPort.ToString(); if (!host.EndsWith(suffix, StringComparison.Ordinal)) return false; lock (gate) return browserHosts.Contains(host.Substring(0, host.Length - suffix.Length)); }
        private static string BrowserQuery(string target, string name)
        {
            // Returns the first parameter whose name matches exactly, URL-unescaped, or "" when
            // none matches; parts without '=' or with an empty name are skipped.
            int index = target.IndexOf('?'); if (index < 0) return ""; foreach (string item in target.Substring(index + 1).Split('&')) { int separator = item.IndexOf('='); if (separator > 0 && item.Substring(0, separator) == name) return Uri.UnescapeDataString(item.Substring(separator + 1)); } return "";
        }
        /// <summary>
        /// A missing key or a non-string value (number, bool, object) gives "", so later length
        /// checks reject it.
        /// </summary>
        private static string BrowserString(Dictionary<string, object> body, string key) { object value; return body.TryGetValue(key, out value) && value is string ? (string)value : ""; }
        /// <summary>
        /// The 32 random bytes become 64 lowercase hex characters, which is the length
        /// TryGetBrowserSessionLocked requires.
        /// </summary>
        private static string BrowserToken() { return BitConverter.ToString(RandomBytes(32)).Replace("-", "").ToLowerInvariant(); }
        /// <summary>
        /// A new serializer is made for each call, with MaxJsonLength set to MaximumDataBytes and
        /// nesting limited to 32 levels.
        /// </summary>
        private static System.Web.Script.Serialization.JavaScriptSerializer BrowserSerializer() { return new System.Web.Script.Serialization.JavaScriptSerializer { MaxJsonLength = MaximumDataBytes, RecursionLimit = 32 }; }
        /// <summary>
        /// Replies larger than MaximumResponseMessageBytes throw instead of being cut short.
        /// </summary>
        private static BrowserReply BrowserJson(object value, int status = 200) { byte[] body = Encoding.UTF8.GetBytes(BrowserSerializer().Serialize(value)); if (body.Length > MaximumResponseMessageBytes) throw new InvalidDataException("Browserantwort ist zu groß."); return new BrowserReply { Status = status, Body = body }; }
        /// <summary>
        /// Localizes text for the browser's language, falling back to "de" when browserLanguage is
        /// null.
        /// </summary>
        private static string BrowserText(string text) { return W1130BrowserText.ForLanguage(text, browserLanguage ?? "de", "W"); }
        /// <summary>
        /// Localizes with the application's current UI language rather than the browser language.
        /// </summary>
        private static string NativeBrowserText(string text) { return W1130BrowserText.ForLanguage(text, W500Localization.CurrentLanguage, "W"); }
        /// <summary>
        /// Builds the common {ok, message} reply, with the message localized for the browser.
        /// </summary>
        private static BrowserReply BrowserJson(int status, bool ok, string message) { return BrowserJson(new { ok, message = BrowserText(message) }, status); }
        private static void WriteBrowserReply(Stream stream, BrowserReply reply)
        {
            // Only six status codes get their own reason phrase; every other code, such as 400,
            // 405, 415 or 503, is sent as "Request Rejected".
            string status = reply.Status == 200 ? "OK" : reply.Status == 401 ? "Unauthorized" : reply.Status == 403 ? "Forbidden" : reply.Status == 404 ? "Not Found" : reply.Status == 409 ? "Conflict" : reply.Status == 429 ? "Too Many Requests" : "Request Rejected";
            // Connection: close means one reply per connection; Content-Length is the body's byte
            // count.
            StringBuilder headers = new StringBuilder("HTTP/1.1 " + reply.Status.ToString() + " " + status + "\r\n"); headers.Append("Content-Type: " + reply.ContentType + "\r\nContent-Length: " + reply.Body.Length.ToString() + "\r\nConnection: close\r\n");
            headers.Append("Cache-Control: no-store\r\nX-Content-Type-Options: nosniff\r\nX-Frame-Options: DENY\r\nReferrer-Policy: no-referrer\r\n");
            // The policy allows scripts, styles and fetches only from the same origin and forbids
            // framing, which matches the self-hosted app.js and app.css.
            headers.Append("Content-Security-Policy: default-src 'self'; script-src 'self'; style-src 'self'; img-src 'self' data:; connect-src 'self'; object-src 'none'; base-uri 'none'; frame-ancestors 'none'; form-action 'self'\r\n");
            // The empty line ends the header block; the cookie header is added only when the reply
            // sets or clears one.
            if (reply.Cookie != null) headers.Append("Set-Cookie: " + reply.Cookie + "\r\n"); headers.Append("\r\n");
            // Headers are written as ASCII, then the body bytes, and then the stream is flushed.
            byte[] head = Encoding.ASCII.GetBytes(headers.ToString()); stream.Write(head, 0, head.Length); stream.Write(reply.Body, 0, reply.Body.Length); stream.Flush();
        }
        /// <summary>
        /// Restores the stored connect or pause choice for client-role editions; a missing file
        /// leaves the client connected.
        /// </summary>
        private static void LoadClientConnectionChoice()
        {
            clientConnectionPaused = false;
            clientConnectionChoiceReadFailure = false;
            if (!W1703EditionConfig.RequiresClientRole) return;
            try
            {
                // GetAttributes is used as an existence check; a missing file or folder leaves the
                // default unpaused state.
                try { System.IO.File.GetAttributes(ClientConnectionChoicePath); }
                catch (System.IO.FileNotFoundException) { return; }
                catch (System.IO.DirectoryNotFoundException) { return; }
                // The file is read with a purpose string tied to installationId.
                string choice = ReadProtectedPairingFile(ClientConnectionChoicePath, "W2-VERBINDUNGSWAHL|" + installationId);
                bool connect;
                // Only these two exact contents are accepted; anything else throws and is handled
                // below.
                if (choice == "W2-CONNECTION-1\nConnect=0") connect = false;
                else if (choice == "W2-CONNECTION-1\nConnect=1") connect = true;
                else throw new System.IO.InvalidDataException("Invalid W2 connection preference.");
                clientConnectionPaused = !connect;
            }
            catch
            {
                // Any read or format failure pauses the connection and records the failure,
                // instead of connecting on unknown data.
                clientConnectionPaused = true;
                clientConnectionChoiceReadFailure = true;
            }
        }
        /// <summary>
        /// Stores the choice and, only after the write succeeds, updates the in-memory flags under
        /// gate.
        /// </summary>
        private static bool TrySaveClientConnectionChoice(bool connect, out string message)
        {
            message = "";
            try
            {
                lock (gate)
                {
                    WriteProtectedPairingFile(
                        ClientConnectionChoicePath,
                        "W2-CONNECTION-1\nConnect=" + (connect ? "1" : "0"),
                        "W2-VERBINDUNGSWAHL|" + installationId);
                    clientConnectionPaused = !connect;
                    clientConnectionChoiceReadFailure = false;
                }
                return true;
            }
            catch (Exception exception)
            {
                // On failure the flags stay unchanged, and the message joins a localized heading
                // with the exception text.
                message = W6400Text.T("NetworkClientChoiceSaveFailure") + "\r\n\r\n" + exception.Message;
                return false;
            }
        }
        /// <summary>
        /// Decides whether a client-role edition may finish starting; it returns true at once for
        /// other editions.
        /// </summary>
        internal static bool RequireClientConnectionAtStartup(out string message)
        {
            message = "";
            if (!W1703EditionConfig.RequiresClientRole) return true;
            // A deliberate pause counts as success, with the current status returned as an
            // information message.
            if (ClientConnectionPaused)
            {
                message = StatusMessage;
                return true;
            }
            if (ClientConnectionHealthy) return true;
            // Without a pairing code there is no way to reach the server, so startup fails.
            if (!HasClientPairingCode)
            {
                message = "W2 benötigt den Arbeitsplatz-Code von W1 und eine erreichbare W1. W2 kann nicht allein starten.";
                return false;
            }

            // Startup succeeds only if enabling works and the connection is then healthy;
            // otherwise the reason is appended to a fixed message.
            if (SetClientEnabled(true, out message) && ClientConnectionHealthy) return true;
            message = "W2 kann nicht allein starten. Bitte W1 starten und die Netzwerkverbindung prüfen.\r\n\r\n" + message;
            return false;
        }
        /// <summary>
        /// Reconciles the saved role with what this edition and its license allow, and resets
        /// activeRole and statusMessage to match.
        /// </summary>
        private static void ApplyInstalledNetworkRole()
        {
            // Nothing is changed while the settings have an integrity failure.
            if (settingsIntegrityFailure) return;
            string ignoredId;
            DateTime ignoredExpires;
            string ignoredError;
            // Client editions are always Client; otherwise Server is kept only when it was already
            // configured and network authorization is available, and any other case falls back to
            // Local.
            W6100NetworkRole role = W1703EditionConfig.RequiresClientRole
                ? W6100NetworkRole.Client
                : TryGetW1NetworkAuthorization(out ignoredId, out ignoredExpires, out ignoredError) && configuredRole == W6100NetworkRole.Server
                ? W6100NetworkRole.Server
                : W6100NetworkRole.Local;
            if (configuredRole != role)
            {
                configuredRole = role;
                // Settings are saved only when the role actually changed.
                SaveSettings();
            }
            // Any non-local role starts as Unavailable until a connection or server is
            // established.
            activeRole = configuredRole == W6100NetworkRole.Local
                ? W6100NetworkRole.Local
                : W6100NetworkRole.Unavailable;
            if (configuredRole == W6100NetworkRole.Local)
                statusMessage = "Lokaler Einzelplatz";
            else if (configuredRole == W6100NetworkRole.Client)
            {
                // Authorization inherited from an earlier connection is cleared, so a client must
                // be authorized again.
                W6320Activation.ClearInheritedAuthorization();
                statusMessage = "W2 wartet auf die verifizierte Freigabe von W1 – Eingaben gesperrt.";
            }
        }
        /// <summary>
        /// Reacts to license deactivation by marking server authorization revoked and dropping
        /// every record lock at once.
        /// </summary>
        internal static void NotifyLicenseDeactivated()
        {
            lock (gate)
            {
                serverAuthorizationRevoked = true;
                recordLocks.Clear();
                statusMessage = "W1-Lizenz deaktiviert – W2-Freigaben gesperrt.";
            }
        }
        private static W6100WireMessage LicenseDeactivatedResponse()
        {
            // Builds the failed response that tells a client the server license was deactivated
            // and that its grace period does not apply.
            W6100WireMessage response = NewResponse(false, "W1 hat die Lizenz deaktiviert. Die W2-Vollfreigabe ist sofort beendet; die 60-Minuten-Frist gilt hier nicht.");
            response.Kind = "LICENSE_DEACTIVATED";
            return response;
        }
        /// <summary>
        /// Applies a verified deactivation reported by the server: revokes the lease and clears the
        /// session, key, held locks and authorization id.
        /// </summary>
        private static void ApplyVerifiedServerDeactivation(string message)
        {
            lock (gate)
            {
                clientLease.Revoke();
                activeRole = W6100NetworkRole.Unavailable;
                sessionId = "";
                clientSessionKey = null;
                clientHeldLockRevisions.Clear();
                clientNetworkAuthorizationId = "";
                statusMessage = message;
            }
            // Inherited authorization is cleared after gate is released.
            W6320Activation.ClearInheritedAuthorization();
        }
        /// <summary>
        /// Handles a lost connection on a client-role edition: the lease is marked disconnected
        /// rather than revoked, and session data is cleared so reconnecting starts a new session.
        /// </summary>
        private static void MarkClientTransportLost()
        {
            lock (gate)
            {
                if (!W1703EditionConfig.RequiresClientRole) return;
                clientLease.MarkDisconnected();
                activeRole = W6100NetworkRole.Unavailable;
                sessionId = ""; clientSessionKey = null; clientHeldLockRevisions.Clear();
                // The status distinguishes a revoked lease from a plain disconnect, which
                // reconnects automatically.
                statusMessage = clientLease.Revoked ? "W1-Lizenz deaktiviert – W2-Freigabe gesperrt." : "VERBINDUNG ZU W1 VERLOREN – Eingaben pausiert; automatische Wiederverbindung läuft.";
            }
            // Lease expiry is checked after gate is released, because the check takes gate itself.
            ExpireClientAuthorizationIfNecessary();
        }
        /// <summary>
        /// Clears inherited authorization once the client lease no longer provides it.
        /// </summary>
        private static void ExpireClientAuthorizationIfNecessary()
        {
            if (!W1703EditionConfig.RequiresClientRole) return;
            bool expired;
            lock (gate)
            {
                expired = !clientLease.AuthorizationAvailable;
                // The authorization id is cleared only when the client role is not currently
                // active.
                if (expired && activeRole != W6100NetworkRole.Client)
                {
                    clientNetworkAuthorizationId = "";
                    if (clientLease.Revoked) statusMessage = "W1-Lizenz deaktiviert – W2-Freigabe gesperrt.";
                }
            }
            // ClearInheritedAuthorization runs outside gate; expired was captured while the lock
            // was held.
            if (expired) W6320Activation.ClearInheritedAuthorization();
        }
        /// <summary>
        /// Decides whether this installation may act as a server. The order is: server edition, not
        /// deactivated, no integrity failure, then a full license with a signed source, or else an
        /// unexpired time-limited demo.
        /// </summary>
        private static bool TryGetW1NetworkAuthorization(out string authorizationId, out DateTime demoExpiresUtc, out string error)
        {
            authorizationId = "";
            demoExpiresUtc = DateTime.MinValue;
            error = "";
            if (!W1703EditionConfig.RequiresServerRole)
            {
                error = "W2 kann keine W1-Serverrolle übernehmen.";
                return false;
            }
            if (W1101LicenseMove.IsDeactivated)
            {
                error = "Die W1-Lizenz wurde deaktiviert. W2-Freigaben bleiben gesperrt.";
                return false;
            }
            if (W6320ProLicense.HasIntegrityFailure)
            {
                error = W6320ProLicense.IntegrityFailureMessage;
                return false;
            }
            if (W6320Activation.IsFullVersion)
            {
                authorizationId = W6320Activation.EffectiveLicenseId;
                // A full version needs both an effective license id and signed source text; if
                // either is blank, authorization fails.
                if (!string.IsNullOrWhiteSpace(authorizationId) && !string.IsNullOrWhiteSpace(W6320Activation.SignedSourceTextForNetwork))
                    return true;
                error = "Die signierte W1-Freischaltung ist unvollständig.";
                return false;
            }
            // The demo path is open only to time-limited editions that have a data file path.
            if (!W1703EditionConfig.BaseTimeLimited || string.IsNullOrWhiteSpace(dataFile))
            {
                error = "W1 besitzt keine gültige Netzwerkfreigabe.";
                return false;
            }
            // The demo status file sits in the same folder as the data file.
            W1703LicenseStatus demo = W1703LicenseManager.Evaluate(Path.Combine(Path.GetDirectoryName(dataFile), "lizenz-w1703.dat"));
            if (demo.IsExpired)
            {
                error = "Die 45-Tage-Demo von W1 ist abgelaufen.";
                return false;
            }
            // A demo uses the fixed DemoNetworkAuthorizationId and reports its expiry, so the
            // server can enforce it later.
            authorizationId = DemoNetworkAuthorizationId;
            demoExpiresUtc = demo.ExpiresUtc;
            return true;
        }

        /// <summary>
        /// Checks again, under gate, that the authorization the server started with is still valid;
        /// any revocation, deactivation, integrity failure or id mismatch fails it.
        /// </summary>
        private static bool IsActiveServerAuthorizationValidLocked(string authorizationId)
        {
            if (serverAuthorizationRevoked || W1101LicenseMove.IsDeactivated || W6320ProLicense.HasIntegrityFailure ||
                string.IsNullOrWhiteSpace(authorizationId) || !string.Equals(authorizationId, activeServerLicenseId, StringComparison.Ordinal))
                return false;
            // A demo id stays valid only while the edition is time-limited, no full version is
            // active, and the stored expiry is still in the future.
            if (string.Equals(authorizationId, DemoNetworkAuthorizationId, StringComparison.Ordinal))
                return W1703EditionConfig.BaseTimeLimited && !W6320Activation.IsFullVersion && activeDemoExpiresUtc > DateTime.UtcNow;
            // A full-license id must still equal the effective license id, and the signed source
            // must still be present.
            return W6320Activation.IsFullVersion && string.Equals(authorizationId, W6320Activation.EffectiveLicenseId, StringComparison.Ordinal) && !string.IsNullOrWhiteSpace(W6320Activation.SignedSourceTextForNetwork);
        }

        /// <summary>
        /// Builds the five-line grant text: header, Base64 session key, Base64 UTF-8 signed source
        /// (empty for a demo), demo expiry ticks (0 for a full license), and the maximum number of
        /// clients.
        /// </summary>
        private static string CreateW1NetworkGrant(byte[] sessionKey)
        {
            bool demo = string.Equals(activeServerLicenseId, DemoNetworkAuthorizationId, StringComparison.Ordinal);
            string signedSource = demo ? "" : W6320Activation.SignedSourceTextForNetwork;
            // A full license without signed source text throws rather than sending an incomplete
            // grant.
            if (!demo && string.IsNullOrWhiteSpace(signedSource))
                throw new InvalidDataException("Die W1-Freigabe fehlt.");
            return "W-NETWORK-GRANT-1\n" +
                Convert.ToBase64String(sessionKey) + "\n" +
                Convert.ToBase64String(Encoding.UTF8.GetBytes(signedSource)) + "\n" +
                (demo ? activeDemoExpiresUtc.Ticks : 0L).ToString(System.Globalization.CultureInfo.InvariantCulture) + "\n" +
                LicensedMaximumClients.ToString(System.Globalization.CultureInfo.InvariantCulture);
        }
 }
}
