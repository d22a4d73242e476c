/*
 * Runs this installation's multi-user server on loopback and drives it three ways. The tests send
 * raw wire messages sealed with keys derived from the pairing code, run a second workstation in
 * its own application domain, and open browser sessions over HTTPS with a cookie and CSRF token.
 * The constructor makes sure the server is on and that the authoritative data holds a competition
 * with at least three participants, seeding demo data if needed. Dispose switches the server off
 * after every test. Private protocol functions of W6100MultiUser are reached by reflection through
 * Call, and Saved rereads the authoritative data so assertions see what the server stored.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Text;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using SchiesssportManagerW;
using Xunit;

// J33-J35: W1 server, a W2 workstation's wire requests and browser access, on loopback.
public class WorkstationNetworkTests : IDisposable
{
    /// <summary>
    /// Base address for all browser requests; the port must be the one the server listens on for
    /// HTTPS.
    /// </summary>
    private const string Host = "https://127.0.0.1:52101";
    private readonly CompetitionRecord competition;
    private readonly string code;

    public WorkstationNetworkTests()
    {
        // The role is loaded before multi-user initialization, which is given the competition file
        // and the shared file of the edition's data folder.
        W1703InstalledRole.Initialize();
        W6100MultiUser.Initialize(W1703DataSeparation.WCompetitionFile(W400Edition.DataSubfolder), W1703DataSeparation.SharedFile(W400Edition.DataSubfolder));
        string message;
        // Setup is skipped when the server is already running.
        if (!W6100MultiUser.IsServer)
        {
            AppData data = null;
            // An InvalidOperationException while loading is treated like having no data, so demo
            // data is seeded instead.
            try { data = W6100MultiUser.LoadAuthoritativeData(); } catch (InvalidOperationException) { }
            // Tests use participants 0 and 1 of one competition, so demo data is created when no
            // competition has three or more participants.
            if (data == null || !data.Competitions.Any(c => c.Participants.Count >= 3))
            {
                data = data ?? new AppData();
                W1713DemoData.CreateOrReplace(data);
                // Saved with the generation currently known, so the write is accepted as the next
                // version of the authoritative data.
                W6100MultiUser.SaveAuthoritativeData(data, W6100MultiUser.KnownGeneration);
            }
            Assert.True(W6100MultiUser.SetServerEnabled(true, out message), message);
        }
        // Every test works on the first competition with at least three participants, read from
        // the authoritative data rather than from memory.
        competition = W6100MultiUser.LoadAuthoritativeData().Competitions.First(c => c.Participants.Count >= 3);
        // The display form may contain hyphens; code checks strip them before counting the 16
        // characters.
        code = W6100MultiUser.ServerPairingCodeDisplay;
    }

    public void Dispose()
    {
        string message;
        // The result is ignored. Switching off is refused while workstations are logged in, so
        // each test logs its sessions out before ending.
        W6100MultiUser.SetServerEnabled(false, out message);
    }

    // J33: the server shows its 16-character code, listens, and switches off once nobody is
    // logged in; while a workstation is logged in it refuses.
    [Fact]
    public void ServerShowsCodeAndStopsOnlyWhenNoWorkstationIsLoggedIn()
    {
        Assert.True(W6100MultiUser.IsServer);
        Assert.Equal(16, code.Replace("-", "").Length);
        // A logged-in browser counts as a workstation, which is what blocks switching the server
        // off.
        var browser = new Browser();
        Assert.True(Ok(browser.Login("Pult", code)));
        string message;
        Assert.False(W6100MultiUser.SetServerEnabled(false, out message));
        Assert.Contains("SOLANGE ARBEITSPLÄTZE ANGEMELDET", message);
        // After logout no workstation remains, so the second attempt to switch off must succeed.
        Assert.True(Ok(browser.Post("/api/logout", new { })));
        Assert.True(W6100MultiUser.SetServerEnabled(false, out message), message);
        Assert.False(W6100MultiUser.IsServer);
    }

    // J34: a W2 pairs through HELLO with the key of the code, locks a participant and saves a
    // series through the server; a replayed or stale message is refused.
    [Fact]
    public void WorkstationPairsLocksAndSavesThroughTheServer()
    {
        // The pairing code is normalized, then turned into the protocol key; the server id is
        // computed from that key, so client and server agree without exchanging the code.
        byte[] pairingKey = (byte[])Call("DeriveProtocolKey", Call("NormalizePairingCode", code));
        string serverId = (string)Call("ComputeServerId", pairingKey);
        var hello = NewMessage("HELLO", Guid.NewGuid().ToString("N"));
        hello.ServerId = serverId;
        // HELLO is the only message sealed with the pairing key; the grant returns the session,
        // license and key used for the rest.
        W6100WireMessage granted = Send(hello, pairingKey, serverId);
        Assert.True(granted.Success, granted.Message);
        // The second line of the grant payload is the base64 session key that seals every later
        // message.
        byte[] sessionKey = Convert.FromBase64String(granted.Payload.Split('\n')[1]);
        ParticipantResult participant = competition.Participants[0];

        var lockRequest = NewMessage("LOCK", hello.InstallationId);
        // Sequence rises by one with each message in this session (1 to 4 here).
        lockRequest.SessionId = granted.SessionId; lockRequest.LicenseId = granted.LicenseId; lockRequest.ServerId = serverId; lockRequest.Sequence = 1;
        lockRequest.LockKey = (string)Call("ParticipantLockKey", competition.Id, participant.Id);
        Assert.True(Send(lockRequest, sessionKey, serverId).Success);
        // The identical message, with the same nonce and sequence, is sent again and must be
        // refused.
        Assert.False(Send(lockRequest, sessionKey, serverId).Success);

        var stale = NewMessage("HEARTBEAT", hello.InstallationId);
        stale.SessionId = granted.SessionId; stale.LicenseId = granted.LicenseId; stale.ServerId = serverId; stale.Sequence = 2;
        // A timestamp ten minutes in the past is refused even though the sequence number is new.
        stale.TimestampUtcTicks = DateTime.UtcNow.AddMinutes(-10).Ticks;
        Assert.False(Send(stale, sessionKey, serverId).Success);

        var batch = new W6100ResultUpdateBatch();
        batch.Updates.Add(Update(participant, 40M));
        var save = NewMessage("SAVE_RESULTS", hello.InstallationId);
        save.SessionId = granted.SessionId; save.LicenseId = granted.LicenseId; save.ServerId = serverId; save.Sequence = 3;
        // The batch is serialized by the server's own private routine, so the payload has exactly
        // the format SAVE_RESULTS expects.
        save.Payload = (string)Call("SerializeResultBatch", batch);
        W6100WireMessage saved = Send(save, sessionKey, serverId);
        Assert.True(saved.Success, saved.Message);
        // The saved value is read from freshly loaded authoritative data, not from the participant
        // object held by the test.
        Assert.Equal(40M, Saved(participant).SeriesValues[0]);

        var logout = NewMessage("LOGOUT", hello.InstallationId);
        logout.SessionId = granted.SessionId; logout.LicenseId = granted.LicenseId; logout.ServerId = serverId; logout.Sequence = 4;
        Assert.True(Send(logout, sessionKey, serverId).Success);
    }

    // J34: a new W2's 3-second maintenance tick connects once more behind its start-up connect;
    // that connect finds the session up and leaves the W2 logged in at the W1.
    [Fact]
    public void SecondConnectLeavesTheWorkstationLoggedIn()
    {
        int before = W6100MultiUser.ConnectedClientCount;
        // A new domain with the current setup loads the same assemblies but has its own static
        // multi-user state, so it behaves as a separate W2.
        AppDomain domain = AppDomain.CreateDomain("W2", null, AppDomain.CurrentDomain.SetupInformation);
        try
        {
            // Workstation derives from MarshalByRefObject, so the returned proxy runs every call
            // inside the new domain.
            var workstation = (Workstation)domain.CreateInstanceAndUnwrap(typeof(Workstation).Assembly.FullName, typeof(Workstation).FullName);
            // The server id is computed in this domain from the code and passed in, as the W2
            // domain is given the W1's identity directly.
            string message = workstation.Pair(code, (string)Call("ComputeServerId", Call("DeriveProtocolKey", Call("NormalizePairingCode", code))));
            Assert.True(message == null, message);
            // The second automatic connect must succeed and leave the W2 still a client, not drop
            // the session set up at start-up.
            Assert.True(workstation.ConnectAgain(out message), message);
            Assert.True(workstation.IsClient, message);
            // Exactly one more client is connected, so the second connect reused the session
            // rather than adding another.
            Assert.Equal(before + 1, W6100MultiUser.ConnectedClientCount);
            workstation.Logout();
        }
        finally { AppDomain.Unload(domain); }
    }

    // J34: a W2 that selects in W-03 a participant the W1 holds is told so and keeps
    // its window.
    [Fact]
    public void SelectingAParticipantTheW1HoldsGivesTheMessage()
    {
        string held = competition.Participants[1].Id, message;
        // The W1 itself takes the lock on participant 1, so the W2's selection meets a lock held
        // on the server.
        Assert.True(W6100MultiUser.TryAcquireParticipantLock(competition.Id, held, out message), message);
        AppDomain domain = AppDomain.CreateDomain("W2", null, AppDomain.CurrentDomain.SetupInformation);
        try
        {
            var workstation = (Workstation)domain.CreateInstanceAndUnwrap(typeof(Workstation).Assembly.FullName, typeof(Workstation).FullName);
            message = workstation.Pair(code, (string)Call("ComputeServerId", Call("DeriveProtocolKey", Call("NormalizePairingCode", code))));
            Assert.True(message == null, message);
            var screen = (W03)domain.CreateInstanceAndUnwrap(typeof(W03).Assembly.FullName, typeof(W03).FullName);
            // The dialog text combines title and message, so one Contains check covers both.
            Assert.Contains("Datensatz ist in Bearbeitung | Dieser Schütze wird gerade am Arbeitsplatz", screen.Select(competition.Id, held));
            workstation.Logout();
        }
        finally { AppDomain.Unload(domain); }
    }

    // W-03 on the W2 (its main window, not shown), with the competition open; selecting the row
    // answers the message boxes and returns their title and text.
    public sealed class W03 : MarshalByRefObject
    {
        public string Select(string competitionId, string participantId)
        {
            // Every message box the selection raises is acknowledged with OK and recorded in Seen.
            using (var host = new MainForm(true))
            using (var dialogs = new ModalDialogs((f, text) => ModalDialogs.Press(f, "OK")))
            {
                host.CreateControl();
                // The competition must open by id before its participant grid holds rows.
                Assert.True(host.WPSelectCompetition(competitionId));
                var grid = (DataGridView)ModalDialogs.Get(host, "gridParticipants");
                // Setting Selected on the participant's row triggers the selection handling, which
                // tries to lock the participant.
                grid.Rows.Cast<DataGridViewRow>().First(r => (string)r.Cells["Id"].Value == participantId).Selected = true;
                return string.Join("\n", dialogs.Seen);
            }
        }
    }

    // The W2 in its own application domain (its own network state) with its own data folder; it
    // knows the W1 at 127.0.0.1, as discovery does not reach it on loopback.
    public sealed class Workstation : MarshalByRefObject
    {
        public string Pair(string pairingCode, string serverId)
        {
            // Private static fields of W1703InstalledRole are set so this domain acts as a W2
            // without reading an installed role.
            typeof(W1703InstalledRole).GetField("installedRole", ModalDialogs.AnyMember).SetValue(null, W1703WorkstationRole.W2);
            typeof(W1703InstalledRole).GetField("roleLoaded", ModalDialogs.AnyMember).SetValue(null, true);
            // A fresh folder under the product root gives the W2 its own competition and shared
            // files.
            string folder = Path.Combine(W1703DataSeparation.ProductRoot, "W2-" + Guid.NewGuid().ToString("N"));
            W6100MultiUser.Initialize(Path.Combine(folder, "W-Wettkaempfe.xml"), Path.Combine(folder, "W-Stammdaten.xml"));
            string message;
            if (!W6100MultiUser.SetClientPairingCode(pairingCode, out message)) return message;
            // The last server address and id are preset, so the start-up connect goes straight to
            // the W1.
            typeof(W6100MultiUser).GetField("lastServerAddress", ModalDialogs.AnyMember).SetValue(null, "127.0.0.1");
            typeof(W6100MultiUser).GetField("lastServerId", ModalDialogs.AnyMember).SetValue(null, serverId);
            // Returns null on success, otherwise the refusal message.
            return W6100MultiUser.RequireClientConnectionAtStartup(out message) ? null : message;
        }

        /// <summary>
        /// Runs the same automatic connect as the W2's maintenance tick.
        /// </summary>
        public bool ConnectAgain(out string message) { return W6100MultiUser.ConnectAutomatically(out message); }

        public bool IsClient { get { return W6100MultiUser.IsClient; } }

        /// <summary>
        /// Switching the client off logs the W2 out at the W1, so the connected count and locks
        /// return to their earlier state.
        /// </summary>
        public void Logout() { string message; W6100MultiUser.SetClientEnabled(false, out message); }
    }

    // J35: a browser logs in over HTTPS, locks a participant, enters a series and saves it; a
    // second browser cannot lock the same participant until the first lets go.
    [Fact]
    public void BrowserLogsInLocksAndSavesOverHttps()
    {
        // The start page must be served over HTTPS without a login.
        Assert.Contains("W Browser-Arbeitsplatz", new Browser().Get("/"));
        ParticipantResult participant = competition.Participants[1];
        var first = new Browser();
        var second = new Browser();
        Assert.True(Ok(first.Login("Tablet 1", code)));
        Assert.True(Ok(second.Login("Tablet 2", code)));
        var target = new { competitionId = competition.Id, participantId = participant.Id };
        // The lock reply carries the participant, including the revision a later save must name.
        var locked = first.Post("/api/lock", target);
        Assert.True(Ok(locked), (string)locked["message"]);
        // The second browser is refused while the first holds the lock.
        Assert.False(Ok(second.Post("/api/lock", target)));

        // JavaScriptSerializer returns whole JSON numbers as int, so the cast holds.
        int revision = (int)((Dictionary<string, object>)locked["participant"])["Revision"];
        var update = Update(participant, 38M);
        // The revision from the lock reply replaces the one read from storage, so the save names
        // the version the lock returned.
        update.ExpectedRevision = revision;
        var result = first.Post("/api/save", update);
        Assert.True(Ok(result), (string)result["message"]);
        Assert.Equal(38M, Saved(participant).SeriesValues[0]);

        // Once the first browser unlocks, the second can take the same lock.
        Assert.True(Ok(first.Post("/api/unlock", target)));
        Assert.True(Ok(second.Post("/api/lock", target)));
        // Both sessions log out so Dispose can switch the server off.
        first.Post("/api/logout", new { });
        second.Post("/api/logout", new { });
    }

    // Browser login: a wrong code and a malformed one are refused with the program's messages.
    [Fact]
    public void BrowserLoginRefusesWrongOrMalformedCode()
    {
        // The reversed code is of the right form but wrong. A code that reads the same both ways
        // falls back to a fixed sixteen-letter string.
        string wrong = new string(code.Replace("-", "").Reverse().ToArray());
        var refused = new Browser().Login("Tablet", wrong == code.Replace("-", "") ? "ABCDEFGHJKLMNPQR" : wrong);
        Assert.False(Ok(refused));
        Assert.Equal("Arbeitsplatz-Code stimmt nicht.", (string)refused["message"]);
        // Three characters is too short to be a valid code, so it is refused as malformed.
        var malformed = new Browser().Login("Tablet", "ABC");
        Assert.False(Ok(malformed));
        Assert.Contains("ungültig", (string)malformed["message"]);
    }

    /// <summary>
    /// Every browser reply carries a boolean "ok".
    /// </summary>
    private static bool Ok(Dictionary<string, object> reply) { return (bool)reply["ok"]; }

    /// <summary>
    /// Picks the first non-public static method of W6100MultiUser with the given name and number of
    /// parameters. Overloads of equal arity are not told apart.
    /// </summary>
    private static object Call(string name, params object[] arguments)
    {
        MethodInfo method = typeof(W6100MultiUser).GetMethods(BindingFlags.NonPublic | BindingFlags.Static)
            .First(m => m.Name == name && m.GetParameters().Length == arguments.Length);
        // The inner exception is rethrown, so callers see the method's own exception type; Send
        // relies on this to catch InvalidDataException.
        try { return method.Invoke(null, arguments); }
        catch (TargetInvocationException ex) { throw ex.InnerException; }
    }

    /// <summary>
    /// Each message gets a fresh nonce and the current time; LicenseId stays empty until HELLO
    /// grants one.
    /// </summary>
    private static W6100WireMessage NewMessage(string kind, string installation)
    {
        return new W6100WireMessage
        {
            Kind = kind, Protocol = W6100MultiUser.ProtocolVersion, ProductVersion = W6100MultiUser.ProductVersion, InstallationId = installation,
            LicenseId = "", ComputerName = "W2-Test", Nonce = (string)Call("NewNonce"), TimestampUtcTicks = DateTime.UtcNow.Ticks
        };
    }

    /// <summary>
    /// A refused message may throw InvalidDataException rather than return a reply. Both outcomes
    /// become a failed reply, so tests only check Success.
    /// </summary>
    private static W6100WireMessage Send(W6100WireMessage request, byte[] key, string serverId)
    {
        try { return (W6100WireMessage)Call("Send", "127.0.0.1", request, key, serverId); }
        catch (InvalidDataException ex) { return new W6100WireMessage { Success = false, Message = ex.Message }; }
    }

    /// <summary>
    /// Copies the series values and replaces only the first, e.g. 40 for the first series, so the
    /// test's participant object is not changed. ExpectedRevision comes from stored data, so the
    /// save is not rejected as stale.
    /// </summary>
    private W6100ResultUpdate Update(ParticipantResult participant, decimal first)
    {
        var values = participant.SeriesValues.ToList();
        values[0] = first;
        return new W6100ResultUpdate { CompetitionId = competition.Id, ParticipantId = participant.Id, ExpectedRevision = Saved(participant).Revision, SeriesValues = values, Note = participant.Note ?? "" };
    }

    /// <summary>
    /// Reloads the authoritative data on every call and finds the participant by id across all
    /// competitions.
    /// </summary>
    private static ParticipantResult Saved(ParticipantResult participant)
    {
        return W6100MultiUser.LoadAuthoritativeData().Competitions.SelectMany(c => c.Participants).First(p => p.Id == participant.Id);
    }

    /// <summary>
    /// One browser session: keeps the session cookie and the latest CSRF token between requests, as
    /// a browser would.
    /// </summary>
    private sealed class Browser
    {
        private string cookie = "", csrf = "";

        /// <summary>
        /// installationId is a new GUID per login, so every Browser logs in as a different
        /// workstation.
        /// </summary>
        public Dictionary<string, object> Login(string name, string pairingCode)
        {
            return Post("/api/login", new { name, code = pairingCode, installationId = Guid.NewGuid().ToString("N") });
        }

        public string Get(string path) { return Request("GET", path, null); }

        /// <summary>
        /// Any reply carrying a "csrf" value replaces the stored token, so the login reply arms
        /// later POSTs.
        /// </summary>
        public Dictionary<string, object> Post(string path, object body)
        {
            var values = new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(Request("POST", path, new JavaScriptSerializer().Serialize(body)));
            if (values.ContainsKey("csrf")) csrf = (string)values["csrf"];
            return values;
        }

        private string Request(string method, string path, string body)
        {
            var request = (HttpWebRequest)WebRequest.Create(Host + path);
            request.Method = method;
            // No keep-alive and no Expect: 100-continue, so each request is sent whole on its own
            // connection.
            request.KeepAlive = false;
            request.ServicePoint.Expect100Continue = false;
            request.ServerCertificateValidationCallback = delegate { return true; };
            // Only the "name=value" part of the last Set-Cookie is sent back.
            if (cookie.Length > 0) request.Headers["Cookie"] = cookie;
            if (body != null)
            {
                // Every request with a body sends Origin and the CSRF header, which are needed for
                // POSTs to be accepted.
                request.Headers["Origin"] = Host;
                request.Headers["X-W-CSRF"] = csrf;
                request.ContentType = "application/json";
                byte[] bytes = Encoding.UTF8.GetBytes(body);
                request.ContentLength = bytes.Length;
                using (Stream stream = request.GetRequestStream()) stream.Write(bytes, 0, bytes.Length);
            }
            HttpWebResponse response;
            try { response = (HttpWebResponse)request.GetResponse(); }
            catch (WebException ex) when (ex.Response != null) { response = (HttpWebResponse)ex.Response; }
            using (response)
            using (var reader = new StreamReader(response.GetResponseStream(), Encoding.UTF8))
            {
                string setCookie = response.Headers["Set-Cookie"];
                // Attributes after the first ";" are dropped, leaving the session's "name=value"
                // pair.
                if (setCookie != null) cookie = setCookie.Split(';')[0];
                return reader.ReadToEnd();
            }
        }
    }
}
