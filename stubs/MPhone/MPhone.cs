// Stand-in for the M phone app (outside host): takes an invitation line, pairs with the club WP's
// training reception over HTTP (TCP 52110) and sends training sessions, sealed by TrainingSyncCrypto's rules.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Text;

namespace SchiesssportManagerW.Stubs
{
    internal sealed class MPhone
    {
        internal string Address, ServerId, ClubId, DeviceId, DeviceKey;

        /// <summary>Pairs with the invitation; afterwards DeviceKey holds the device key.</summary>
        internal Dictionary<string, object> Pair(string invitationLine, string deviceLabel, string shooterId, string shooterName)
        {
            Dictionary<string, object> invitation = TrainingSyncCrypto.Parse(invitationLine.Split('\n').First(x => x.TrimStart().StartsWith("{", StringComparison.Ordinal)).Trim());
            Address = TrainingSyncCrypto.Text(invitation, "address"); ServerId = TrainingSyncCrypto.Text(invitation, "serverId");
            DeviceId = DeviceId ?? Guid.NewGuid().ToString("N");
            byte[] secret = TrainingSyncCrypto.Unhex(TrainingSyncCrypto.Text(invitation, "secret"));
            Dictionary<string, object> reply = Call("/wp-training/v1/pair", secret, TrainingSyncCrypto.Text(invitation, "invitationId"),
                TrainingSyncCrypto.Object("deviceLabel", deviceLabel, "shooterId", shooterId, "shooterName", shooterName, "homeClub", TrainingSyncCrypto.Text(invitation, "clubName")));
            if (TrainingSyncCrypto.Text(reply, "status") == "paired") { DeviceKey = TrainingSyncCrypto.Text(reply, "deviceKey"); ClubId = TrainingSyncCrypto.Text(reply, "clubId"); }
            return reply;
        }

        /// <summary>Sends trainings (M training objects) as one batch; returns the server's answer.</summary>
        internal Dictionary<string, object> Send(IEnumerable<Dictionary<string, object>> trainings)
        {
            object[] sessions = trainings.Select(t =>
            {
                string payload = TrainingSyncCrypto.Json().Serialize(t);
                return (object)TrainingSyncCrypto.Object("trainingId", t["Id"], "revision", t["Revision"], "sha256", TrainingSyncCrypto.Hash(payload), "payload", payload);
            }).ToArray();
            return Call("/wp-training/v1/sessions", TrainingSyncCrypto.Unhex(DeviceKey), Guid.NewGuid().ToString("N"),
                TrainingSyncCrypto.Object("clubId", ClubId, "batchId", Guid.NewGuid().ToString("N"), "sessions", sessions));
        }

        private Dictionary<string, object> Call(string route, byte[] key, string requestId, Dictionary<string, object> body)
        {
            Dictionary<string, object> frame = TrainingSyncCrypto.Seal(key, "request", "POST", route, ServerId, DeviceId, requestId, body);
            byte[] json = TrainingSyncCrypto.Utf8.GetBytes(TrainingSyncCrypto.Json().Serialize(frame));
            Uri uri = new Uri(Address);
            using (TcpClient client = new TcpClient(uri.Host, uri.Port))
            using (NetworkStream stream = client.GetStream())
            {
                byte[] head = Encoding.ASCII.GetBytes("POST " + route + " HTTP/1.1\r\nHost: " + uri.Authority + "\r\nContent-Type: application/json\r\nContent-Length: " + json.Length + "\r\nConnection: close\r\n\r\n");
                stream.Write(head, 0, head.Length); stream.Write(json, 0, json.Length);
                string response = new StreamReader(stream, Encoding.UTF8).ReadToEnd();
                Dictionary<string, object> reply = TrainingSyncCrypto.Parse(response.Substring(response.IndexOf("\r\n\r\n", StringComparison.Ordinal) + 4));
                if (!reply.ContainsKey("ciphertext")) return reply;
                return TrainingSyncCrypto.Open(key, "response", "POST", route, ServerId, reply);
            }
        }

        /// <summary>MPhone pair &lt;invitation.txt&gt; &lt;shooterId&gt; &lt;phone.json&gt; | MPhone send &lt;phone.json&gt; &lt;trainings.json&gt;</summary>
        private static int Main(string[] args)
        {
            MPhone phone = new MPhone();
            if (args.Length == 4 && args[0] == "pair")
            {
                Console.WriteLine(TrainingSyncCrypto.Json().Serialize(phone.Pair(File.ReadAllText(args[1]), "MPhone " + Environment.MachineName, args[2], "")));
                File.WriteAllText(args[3], TrainingSyncCrypto.Json().Serialize(TrainingSyncCrypto.Object("address", phone.Address, "serverId", phone.ServerId, "clubId", phone.ClubId, "deviceId", phone.DeviceId, "deviceKey", phone.DeviceKey)));
                return phone.DeviceKey == null ? 1 : 0;
            }
            if (args.Length == 3 && args[0] == "send")
            {
                Dictionary<string, object> saved = TrainingSyncCrypto.Parse(File.ReadAllText(args[1]));
                phone.Address = (string)saved["address"]; phone.ServerId = (string)saved["serverId"]; phone.ClubId = (string)saved["clubId"]; phone.DeviceId = (string)saved["deviceId"]; phone.DeviceKey = (string)saved["deviceKey"];
                object[] trainings = (object[])TrainingSyncCrypto.Json().DeserializeObject(File.ReadAllText(args[2]));
                Dictionary<string, object> reply = phone.Send(trainings.Cast<Dictionary<string, object>>());
                Console.WriteLine(TrainingSyncCrypto.Json().Serialize(reply));
                return TrainingSyncCrypto.Text(reply, "status") == "committed" ? 0 : 1;
            }
            Console.Error.WriteLine("MPhone pair <invitation.txt> <shooterId> <phone.json> | MPhone send <phone.json> <trainings.json>");
            return 2;
        }
    }
}
