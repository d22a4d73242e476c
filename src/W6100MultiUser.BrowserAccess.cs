/*
 * Runs an HTTPS endpoint for browsers beside the multi-user server, and holds the constants and
 * locked state readers that the rest of the partial class shares. Starting it (TryStartBrowser,
 * then StartBrowserServerLocked) collects host names and private IPv4 addresses, loads or creates
 * a DPAPI-protected self-signed certificate, keeps only the hosts that certificate names, and
 * starts a background accept loop. Each admitted connection is handled on the thread pool with a
 * TLS 1.2 handshake, a bounded HTTP/1.1 parse, dispatch and one reply. Listener, certificate, host
 * set and status text are guarded by gate, and the loop and handlers are tied to a server epoch.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Security;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Runtime.Serialization.Json;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Security.Principal;
using System.Security;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using System.Xml.Linq;
using SchiesssportManagerW;
namespace SchiesssportManagerW {
	internal static partial class W6100MultiUser {
		internal const string ProtocolVersion="W-MEHRPLATZ-5";
		internal const int TcpPort=52100,DiscoveryPort=52101;
		/// <summary>
		/// Has the same number as DiscoveryPort, but this one is a TCP listener while discovery
		/// uses a UdpClient, and TCP and UDP ports are separate.
		/// </summary>
		internal const int BrowserPort=52101;
		const string BrowserProduct="W";
		const string BrowserCookieName="W1130Browser";
		const int BrowserBodyLimit=64*1024;
		/// <summary>
		/// Thread-static because each pool thread handles one browser connection at a time;
		/// HandleBrowserConnection resets it to "de" first, since pool threads are reused.
		/// </summary>
		[ThreadStatic]static string browserLanguage;
		static TcpListener browserListener;
		static X509Certificate2 browserCertificate;
		const string DemoNetworkAuthorizationId="W-DEMO-45-TAGE";
		const string NetworkGrantFormat="W-NETWORK-GRANT-1";
		static bool serverAuthorizationRevoked;
		static bool clientConnectionPaused;
		static bool clientConnectionChoiceReadFailure;
		internal static string BrowserStatus { get { lock(gate) return NativeBrowserText(browserStatus); } }
		internal static bool BrowserRunning { get { lock(gate) return browserListener!=null && IsServer; } }
		internal static string BrowserCertificateFile { get { lock(gate) return browserCertificateFile; } }
		/// <summary>
		/// SHA-256 over the DER certificate, as uppercase hex pairs joined by colons ("AB:01:...");
		/// empty while no certificate is loaded.
		/// </summary>
		internal static string BrowserCertificateFingerprint { get { lock(gate){if(browserCertificate==null)return "";using(SHA256 sha=SHA256.Create())return BitConverter.ToString(sha.ComputeHash(browserCertificate.RawData)).Replace("-",":");} } }
		internal static string[] BrowserAddresses { get { lock(gate) return browserHosts.Where(x=>x!="localhost" && x!="127.0.0.1").OrderBy(x=>x,StringComparer.OrdinalIgnoreCase).Select(x=>"https://"+x+":"+BrowserPort.ToString()+"/").ToArray(); } }
		internal static bool ClientConnectionPaused { get { lock(gate) return W1703EditionConfig.RequiresClientRole && clientConnectionPaused; } }
		static string ClientConnectionChoicePath{get{return Path.Combine(Path.GetDirectoryName(dataFile),"w2-verbindung.dat");}}
		internal static bool ClientConnectionHealthy { get { lock(gate) return activeRole==W6100NetworkRole.Client && !clientConnectionPaused && clientLease.WritesAllowed; } }
		/// <summary>
		/// Editions that do not require the client role may always write; otherwise writing needs
		/// an active client role, no pause and a lease that allows writes.
		/// </summary>
		internal static bool ClientWritesAllowed=>!W1703EditionConfig.RequiresClientRole || ClientConnectionHealthy;
		internal static TimeSpan ClientLicenseGraceRemaining { get { lock(gate) return clientLease.GraceRemaining; } }
		internal static bool ClientLicenseRevoked { get { lock(gate) return clientLease.Revoked; } }
		internal static bool ServerAuthorizationActive { get { lock(gate) return activeRole==W6100NetworkRole.Server && IsActiveServerAuthorizationValidLocked(activeServerLicenseId); } }
		internal static string ProductVersion=>"A00004";
		/// <summary>
		/// Clamped to 0..10, so 15 extra workstations give 10 and a negative count gives 0.
		/// </summary>
		internal static int LicensedMaximumClients=>Math.Max(0,Math.Min(10,W6320ProLicense.AdditionalWorkstations));
		static TcpListener tcpListener;
		static UdpClient discoveryListener;
		static System.Threading.Timer maintenanceTimer;
		static Mutex networkStateLifetimeMutex;
		static bool ownsNetworkStateLifetimeMutex;
		const int MaximumRequestMessageBytes=2*1024*1024;
		const int MaximumResponseMessageBytes=16*1024*1024;
		const int MaximumDataBytes=8*1024*1024;
		const int MaximumResultUpdates=4;
		const int MaximumLocksPerSession=4;
		const int MaximumTotalLocks=44;
		const int MaximumNotificationsPerSession=100;
		const int MaximumRequestsPerMinute=120;
		const int MaximumConcurrentConnections=16;
		const int MaximumConnectionsPerAddress=6;
		const int MaximumHelloAttemptsPerMinute=24;
		const int MaximumKnownWorkstations=256;
		const int InitialReceiveTimeoutMilliseconds=6000;
		const int PairingCodeLength=16;
		/// <summary>
		/// 32 symbols, without I, O, 0 and 1.
		/// </summary>
		const string PairingAlphabet="ABCDEFGHJKLMNPQRSTUVWXYZ23456789";
		const string DiscoveryRequest="W6100-SERVER-SUCHEN";
		const string ProtocolContext="SchiesssportManagerW|Mehrplatz|Generation3";
		static bool stopping,shutdownInProgress,settingsIntegrityFailure,legacySettingsMigrationInProgress;
		static bool serverPairingCreatedThisStart,legacyLedgerMigrationInProgress;
		static long serverEpoch,generation,settingsGeneration,workstationLedgerGeneration,requestSequence;
		static int maintenanceRunning;
		static byte[] serverProtocolKey,clientProtocolKey,clientSessionKey;
		static AppData serverData;
		static bool exclusiveMaintenanceActive;
		static long exclusiveMaintenanceStartGeneration;
		internal static bool IsClient=>ActiveRole==W6100NetworkRole.Client;
		internal static bool IsServer=>ActiveRole==W6100NetworkRole.Server;
		internal static W6100NetworkRole ActiveRole { get { lock(gate) return activeRole; } }
		internal static W6100NetworkRole ConfiguredRole { get { lock(gate) return configuredRole; } }
		internal static bool ClientModeSelected=>W1703EditionConfig.RequiresClientRole;
		internal static string ComputerName=>Environment.MachineName;
		internal static long KnownGeneration { get { lock(gate) return generation; } }
		/// <summary>
		/// An integrity failure always shows the stored message; otherwise a paused client with a
		/// required client role sees translated text that tells a choice-file read failure apart
		/// from a plain disconnect.
		/// </summary>
		internal static string StatusMessage { get { lock(gate){return settingsIntegrityFailure?statusMessage:(W1703EditionConfig.RequiresClientRole && clientConnectionPaused?W6400Text.T(clientConnectionChoiceReadFailure?"NetworkClientChoiceReadFailure":"NetworkClientDisconnected"):statusMessage);}} }
		internal static bool ServerFunctionActivated { get { string id; DateTime expires; string nonce; return TryGetW1NetworkAuthorization(out id,out expires,out nonce); } }
		internal static bool HasClientPairingCode { get { lock(gate) return clientProtocolKey!=null && clientProtocolKey.Length==32; } }
		internal static string ServerPairingCodeDisplay { get { lock(gate) return IsServer && !string.IsNullOrWhiteSpace(serverPairingCode)?FormatPairingCode(serverPairingCode):""; } }
		/// <summary>
		/// Expired sessions are pruned first, inside the same lock, so the count never includes
		/// stale ones.
		/// </summary>
		internal static int ConnectedClientCount { get { lock(gate){RemoveExpiredSessionsAndLocks(false);return sessions.Count;}}}
		/// <summary>
		/// Needs the server role; a running listener counts as success, and a start failure is
		/// stored in browserStatus so BrowserStatus reports it later.
		/// </summary>
		internal static bool TryStartBrowser(out string message){
			lock(gate){
				if(!IsServer){message=NativeBrowserText("Zuerst W1 als Server starten.");return false;}
				if(browserListener!=null){message=NativeBrowserText(browserStatus);return true;}
				try{StartBrowserServerLocked(serverEpoch);message=NativeBrowserText(browserStatus);return true;}
				catch(Exception ex){browserStatus="Browserzugang nicht verfügbar: "+ex.Message;message=NativeBrowserText(browserStatus);return false;}
			}
		}
		/// <summary>
		/// Best-effort start; the outcome can be read from BrowserStatus and BrowserRunning.
		/// </summary>
		internal static void EnsureBrowserServer(){string message;TryStartBrowser(out message);}
		internal static bool ExportBrowserCertificate(string path,out string message){
			// Cert export writes only the public certificate, never the private key; file errors
			// are caught and reported.
			try{lock(gate){if(browserCertificate==null){message=NativeBrowserText("Browser-Zertifikat ist noch nicht verfügbar.");return false;}if(string.IsNullOrWhiteSpace(path)){message=NativeBrowserText("Zielpfad fehlt.");return false;}File.WriteAllBytes(path,browserCertificate.Export(X509ContentType.Cert));message=NativeBrowserText("Öffentliches Browser-Zertifikat gespeichert.");return true;}}
			catch(Exception ex){message=NativeBrowserText("Zertifikat konnte nicht gespeichert werden: "+ex.Message);return false;}
		}
		/// <summary>
		/// Caller holds gate. The host set must be built before the certificate step, because a new
		/// certificate takes its names from it and an existing one filters it.
		/// </summary>
		static void StartBrowserServerLocked(long epoch){
			if(browserListener!=null)return;browserHosts.Clear();browserHosts.Add("localhost");browserHosts.Add("127.0.0.1");if(!string.IsNullOrWhiteSpace(Environment.MachineName))browserHosts.Add(Environment.MachineName.ToLowerInvariant());foreach(NetworkInterface nic in NetworkInterface.GetAllNetworkInterfaces()) if(nic.OperationalStatus==OperationalStatus.Up) foreach(UnicastIPAddressInformation ua in nic.GetIPProperties().UnicastAddresses) if(ua.Address.AddressFamily==AddressFamily.InterNetwork && IsPrivateOrLocalAddress(ua.Address))browserHosts.Add(ua.Address.ToString());
			// The accept thread gets its own listener, certificate and epoch, so it keeps serving
			// what it started with; status is set only after everything before it succeeded.
			EnsureBrowserCertificateLocked();TcpListener listener=new TcpListener(IPAddress.Any,BrowserPort);listener.Start(16);browserListener=listener;X509Certificate2 cert=browserCertificate;new Thread(()=>BrowserAcceptLoop(listener,cert,epoch)){IsBackground=true,Name="W1130-HTTPS"}.Start();browserStatus="HTTPS-Browserzugang aktiv · Port "+BrowserPort.ToString();
		}
		/// <summary>
		/// Stopping the listener makes the blocked accept call fail, and clearing browserSessions
		/// ends all browser logins.
		/// </summary>
		static void StopBrowserServerLocked(){try{if(browserListener!=null)browserListener.Stop();}catch{}browserListener=null;browserSessions.Clear();browserStatus="Browserzugang beendet.";}
		static void EnsureBrowserCertificateLocked(){
			// The key file sits beside the data file; the entropy string and CurrentUser scope
			// mean only this Windows user with the same context can unprotect it.
			if(string.IsNullOrWhiteSpace(dataFile))throw new InvalidOperationException("W-Datenordner fehlt.");string dir=Path.GetDirectoryName(dataFile),keyPath=Path.Combine(dir,"w-browser-key.dat");byte[] entropy=Encoding.UTF8.GetBytes(ProtocolContext+"|HTTPS-1");
			browserCertificateFile=Path.Combine(dir,"W-Browser-Zertifikat.cer");X509Extension sanExtension;
			// A stored blob over 32 KB is rejected before unprotecting; an expired certificate or
			// one without a private key throws, and the start fails. The decrypted PFX is wiped
			// afterwards.
			if(File.Exists(keyPath)){byte[] protectedBytes=File.ReadAllBytes(keyPath);if(protectedBytes.Length>32*1024)throw new InvalidDataException("Browser-Zertifikatsdatei ist ungültig.");byte[] bytes=ProtectedData.Unprotect(protectedBytes,entropy,DataProtectionScope.CurrentUser);try{browserCertificate=new X509Certificate2(bytes,"",X509KeyStorageFlags.Exportable|X509KeyStorageFlags.EphemeralKeySet);if(!browserCertificate.HasPrivateKey || browserCertificate.NotAfter.ToUniversalTime()<=DateTime.UtcNow)throw new InvalidDataException("Browser-Zertifikat ist abgelaufen oder unvollständig.");}finally{Array.Clear(bytes,0,bytes.Length);}}
			else{byte[] pfx;try{pfx=CreateBrowserCertificatePfx();}catch(TypeLoadException){pfx=CreateBrowserCertificatePfxWithoutCertificateRequest();}try{byte[] protectedBytes=ProtectedData.Protect(pfx,entropy,DataProtectionScope.CurrentUser);string tmp=keyPath+".new";File.WriteAllBytes(tmp,protectedBytes);File.Move(tmp,keyPath);browserCertificate=new X509Certificate2(pfx,"",X509KeyStorageFlags.Exportable|X509KeyStorageFlags.EphemeralKeySet);}finally{Array.Clear(pfx,0,pfx.Length);}}
			// Rewritten on every start, so the exported public file always matches the loaded
			// certificate.
			File.WriteAllBytes(browserCertificateFile,browserCertificate.Export(X509ContentType.Cert));
			// Looks up the Subject Alternative Name extension by its standard OID.
			sanExtension=browserCertificate.Extensions.Cast<X509Extension>().FirstOrDefault(x=>x.Oid.Value=="2.5.29.17");
			if(sanExtension==null)throw new InvalidDataException("Browser-Zertifikat besitzt keine Serveradressen.");
			HashSet<string> certifiedHosts=ReadBrowserCertificateNames(sanExtension.RawData);
			// Drops current hosts the certificate does not name; an address gained after the
			// certificate was made is not offered, and if nothing is left the start fails.
			browserHosts.RemoveWhere(x=>!certifiedHosts.Contains(x));
			if(browserHosts.Count<1)throw new InvalidDataException("Browser-Zertifikat passt nicht zum Rechnernamen.");
		}
		/// <summary>
		/// RSA 2048 with SHA-256 and PKCS#1, marked as no CA, server-authentication usage, names
		/// taken from browserHosts. Validity starts one day back and runs five years; the PFX has
		/// an empty password.
		/// </summary>
		static byte[] CreateBrowserCertificatePfx(){
			using(RSA rsa=RSA.Create(2048)){CertificateRequest request=new CertificateRequest("CN=W-Browser-"+Environment.MachineName,rsa,HashAlgorithmName.SHA256,RSASignaturePadding.Pkcs1);request.CertificateExtensions.Add(new X509BasicConstraintsExtension(false,false,0,true));request.CertificateExtensions.Add(new X509KeyUsageExtension(X509KeyUsageFlags.DigitalSignature|X509KeyUsageFlags.KeyEncipherment,true));OidCollection uses=new OidCollection();uses.Add(new Oid("1.3.6.1.5.5.7.3.1"));request.CertificateExtensions.Add(new X509EnhancedKeyUsageExtension(uses,true));SubjectAlternativeNameBuilder san=new SubjectAlternativeNameBuilder();foreach(string host in browserHosts){IPAddress ip;if(IPAddress.TryParse(host,out ip))san.AddIpAddress(ip);else san.AddDnsName(host);}request.CertificateExtensions.Add(san.Build(false));using(X509Certificate2 certificate=request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1),DateTimeOffset.UtcNow.AddYears(5)))return certificate.Export(X509ContentType.Pfx,"");}
		}
		static HashSet<string> ReadBrowserCertificateNames(byte[] raw){
			HashSet<string> names=new HashSet<string>(StringComparer.OrdinalIgnoreCase);int offset=0;
			if(raw==null || raw.Length<2 || raw[offset++]!=0x30)return names;int seqLength=BrowserDerLength(raw,ref offset),end=offset+seqLength;
			if(end>raw.Length)return names;
			while(offset<end){int tag=raw[offset++],length=BrowserDerLength(raw,ref offset);if(length<0 || offset+length>end)return names;if(tag==0x82)names.Add(Encoding.ASCII.GetString(raw,offset,length));if(tag==0x87 && length==4)names.Add(new IPAddress(raw.Skip(offset).Take(length).ToArray()).ToString());offset+=length;}
			return names;
		}
		/// <summary>
		/// Reads a DER length and advances offset. Below 0x80 the byte is the length; otherwise its
		/// low bits count 1 to 3 big-endian bytes, so 82 01 2C gives 300. Other forms throw.
		/// </summary>
		static int BrowserDerLength(byte[] raw,ref int offset){
			if(offset>=raw.Length)throw new InvalidDataException("Ungültiges Zertifikat.");int first=raw[offset++];if(first<0x80)return first;int bytes=first & 0x7f;if(bytes<1 || bytes>3 || offset+bytes>raw.Length)throw new InvalidDataException("Ungültiges Zertifikat.");int value=0;for(int i=0;i<bytes;i++)value=(value<<8)|raw[offset++];return value;
		}
		/// <summary>
		/// Runs while the epoch is active. Socket errors skip one accept, any other error ends the
		/// loop. Non-private peers are dropped, then the per-address slot and a browserConnections
		/// slot are taken. If either fails or queuing fails, whatever was taken is released at
		/// once; otherwise the worker's finally releases it.
		/// </summary>
		static void BrowserAcceptLoop(TcpListener listener,X509Certificate2 certificate,long epoch){
			while(IsServerEpochActive(epoch)){TcpClient accepted;try{accepted=listener.AcceptTcpClient();}catch(SocketException){continue;}catch{break;}
			IPAddress ip;try{ip=((IPEndPoint)accepted.Client.RemoteEndPoint).Address;}catch(SocketException){accepted.Close();continue;}if(!IsPrivateOrLocalAddress(ip)){accepted.Close();continue;}
			string remote=ip.ToString();if(!TryEnterConnection(remote)){accepted.Close();continue;}
			if(!browserConnections.Wait(0)){ExitConnection(remote);accepted.Close();continue;}
			if(!ThreadPool.QueueUserWorkItem(_=>{try{HandleBrowserConnection(accepted,remote,certificate,epoch);}finally{accepted.Close();ExitConnection(remote);browserConnections.Release();}})){accepted.Close();ExitConnection(remote);browserConnections.Release();}}
		}
		static void HandleBrowserConnection(TcpClient client,string remote,X509Certificate2 certificate,long epoch){
			// Socket timeouts of 6 seconds apply before and during the handshake.
			client.ReceiveTimeout=InitialReceiveTimeoutMilliseconds;client.SendTimeout=InitialReceiveTimeoutMilliseconds;browserLanguage="de";
			// The timer closes the socket after 15 seconds whatever the per-read timeouts are, so
			// a slow trickle cannot hold a slot. TLS 1.2 only, with no client certificate and no
			// revocation check.
			try{using(System.Threading.Timer deadline=new System.Threading.Timer(delegate(object state){try{client.Close();}catch{}},null,15000,Timeout.Infinite)){using(SslStream tls=new SslStream(client.GetStream(),false)){tls.ReadTimeout=InitialReceiveTimeoutMilliseconds;tls.WriteTimeout=InitialReceiveTimeoutMilliseconds;tls.AuthenticateAsServer(certificate,false,System.Security.Authentication.SslProtocols.Tls12,false);
			// The epoch is checked again after reading, so a request that arrives after the server
			// has stopped gets 503 and is not dispatched.
			BrowserReply reply;try{BrowserRequest request=ReadBrowserRequest(tls,remote);string requestedLanguage;browserLanguage=request.Headers.TryGetValue("X-W-Language",out requestedLanguage)?requestedLanguage:"de";reply=IsServerEpochActive(epoch)?DispatchBrowser(request,epoch):BrowserJson(503,false,"W1 ist nicht mehr aktiv.");}
			catch(Exception ex){reply=BrowserJson(400,false,"Anfrage konnte nicht verarbeitet werden: "+ex.Message);}
			// Handshake and write errors are swallowed; the accept loop's finally closes the
			// client.
			WriteBrowserReply(tls,reply);}}}catch{}
		}
		static BrowserRequest ReadBrowserRequest(Stream stream,string remote){
			// Reads byte by byte up to CRLFCRLF, so no body bytes are consumed with the head.
			List<byte> headBytes=new List<byte>();while(headBytes.Count<16384){int b=stream.ReadByte();if(b<0)throw new EndOfStreamException();headBytes.Add((byte)b);int c=headBytes.Count;if(c>=4 && headBytes[c-4]==13 && headBytes[c-3]==10 && headBytes[c-2]==13 && headBytes[c-1]==10)break;}
			// Reaching 16384 bytes counts as too large.
			if(headBytes.Count>=16384)throw new InvalidDataException("HTTP-Kopf ist zu groß.");
			string[] lines=Encoding.ASCII.GetString(headBytes.ToArray()).Split(new string[]{"\r\n"},StringSplitOptions.None);string[] first=lines[0].Split(' ');
			// The request line must have exactly three parts and HTTP/1.1, and a target of at most
			// 2048 characters that starts with one slash; "//host/x" is rejected.
			if(first.Length!=3 || first[2]!="HTTP/1.1" || first[1].Length>2048 || !first[1].StartsWith("/",StringComparison.Ordinal) || first[1].StartsWith("//",StringComparison.Ordinal))throw new InvalidDataException("Ungültige HTTP-Anfrage.");
			BrowserRequest request=new BrowserRequest{Method=first[0],Target=first[1],Remote=remote,Body=""};
			// Parsing stops at the blank line. Names must be letters, digits or hyphens, leading
			// whitespace (folded lines) is refused, and a repeated name is rejected.
			foreach(string line in lines.Skip(1)){if(line.Length==0)break;int p=line.IndexOf(':');if(p<=0 || char.IsWhiteSpace(line[0]))throw new InvalidDataException("Ungültige HTTP-Kopfzeile.");string key=line.Substring(0,p);if(key.Any(c=>!char.IsLetterOrDigit(c) && c!='-'))throw new InvalidDataException("Ungültige HTTP-Kopfzeile.");if(request.Headers.ContainsKey(key))throw new InvalidDataException("Doppelte HTTP-Kopfzeile.");request.Headers.Add(key,line.Substring(p+1).Trim());}
			string requestedLanguage;browserLanguage=request.Headers.TryGetValue("X-W-Language",out requestedLanguage)?requestedLanguage:"de";
			// Chunked bodies are refused, so only Content-Length bodies are read.
			// NumberStyles.None rejects signs and spaces, and the cap is 64 KB.
			if(request.Headers.ContainsKey("Transfer-Encoding"))throw new InvalidDataException("Übertragungscodierung wird nicht unterstützt.");int length=0;string value;if(request.Headers.TryGetValue("Content-Length",out value)){if(!int.TryParse(value,NumberStyles.None,CultureInfo.InvariantCulture,out length) || length<0 || length>BrowserBodyLimit)throw new InvalidDataException("Anfrageinhalt ist zu groß oder ungültig.");}
			// POST must state a length, which may be 0; any other method must carry no body.
			if(request.Method=="POST" && !request.Headers.ContainsKey("Content-Length"))throw new InvalidDataException("Inhaltslänge fehlt.");if(request.Method!="POST" && length!=0)throw new InvalidDataException("Unerwarteter Anfrageinhalt.");
			// The strict decoder throws on invalid UTF-8, which ends as a 400 reply.
			if(length>0)request.Body=new UTF8Encoding(false,true).GetString(ReadExactly(stream,length));
			return request;
		}
	}
}
