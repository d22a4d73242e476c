// Stand-in for the M app's device in the 5.6 LAN exchange (the real phone app is not available
// here). It speaks the W2520 LAN server's protocol from the device side: sends an SMX package with
// the code, asks for its state, fetches the staged return, checks its SHA-256 and acknowledges it.
// Build: mcs -out:/tmp/mdevice.exe stubs/MDevice/MDevice.cs
// Use:   mono /tmp/mdevice.exe run http://ADDRESS:52120 CODE package.smx return.smx
using System;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading;

public static class MDevice
{
    public static int Main(string[] args)
    {
        try
        {
            if (args.Length == 5 && args[0] == "run")
            {
                string id = Send(args[1], args[2], File.ReadAllText(args[3], Encoding.UTF8));
                Console.WriteLine("gesendet: " + id);
                string state;
                while ((state = Status(args[1], args[2], id)) == "pending") Thread.Sleep(1000);
                Console.WriteLine("Status: " + state);
                if (state != "committed") return 1;
                File.WriteAllText(args[4], FetchReturn(args[1], args[2]), new UTF8Encoding(false));
                Console.WriteLine("Rückgabe geprüft: " + args[4]);
                Acknowledge(args[1], args[2], id);
                Console.WriteLine("quittiert");
                return 0;
            }
            Console.Error.WriteLine("mdevice run ADRESSE CODE PAKET.smx RUECKGABE.smx");
            return 2;
        }
        catch (Exception ex) { Console.Error.WriteLine(ex.Message); return 1; }
    }

    /// <summary>Sends one package; returns the packet id the server gives it.</summary>
    public static string Send(string address, string code, string smx) { return Field(Request(address, code, "POST", "/w2520/v1/packages", smx), "id"); }

    public static string Status(string address, string code, string id) { return Field(Request(address, code, "GET", "/w2520/v1/packages/" + id, null), "status"); }

    /// <summary>The staged return package, after its SHA-256 has been checked as the device re-reads it.</summary>
    public static string FetchReturn(string address, string code)
    {
        string smx = Request(address, code, "GET", "/w2520/v1/return", null);
        int at = smx.LastIndexOf(",\"Checksum\":\"", StringComparison.Ordinal);
        if (at < 0 || !smx.EndsWith("\"}", StringComparison.Ordinal)) throw new InvalidDataException("Rückgabe ohne Prüfsumme.");
        string expected = smx.Substring(at + 13, smx.Length - at - 15);
        using (SHA256 sha = SHA256.Create())
        {
            string actual = string.Concat(sha.ComputeHash(Encoding.UTF8.GetBytes(smx.Substring(0, at) + "}")).Select(b => b.ToString("x2")));
            if (actual != expected) throw new InvalidDataException("Prüfsumme der Rückgabe stimmt nicht.");
        }
        return smx;
    }

    public static void Acknowledge(string address, string code, string id) { Request(address, code, "POST", "/w2520/v1/packages/" + id + "/ack", ""); }

    private static string Request(string address, string code, string method, string path, string body)
    {
        Uri uri = new Uri(address);
        byte[] content = body == null ? new byte[0] : new UTF8Encoding(false).GetBytes(body);
        using (TcpClient client = new TcpClient(uri.Host, uri.Port))
        using (NetworkStream stream = client.GetStream())
        {
            string head = method + " " + path + " HTTP/1.1\r\nHost: " + uri.Authority + "\r\nX-W-Code: " + code + "\r\n"
                + (body == null ? "" : "Content-Type: application/json\r\nContent-Length: " + content.Length + "\r\n") + "Connection: close\r\n\r\n";
            byte[] headBytes = Encoding.ASCII.GetBytes(head);
            stream.Write(headBytes, 0, headBytes.Length);
            stream.Write(content, 0, content.Length);
            MemoryStream response = new MemoryStream();
            stream.CopyTo(response);
            string text = Encoding.UTF8.GetString(response.ToArray());
            int split = text.IndexOf("\r\n\r\n", StringComparison.Ordinal);
            string status = text.Split(' ')[1];
            string reply = split < 0 ? "" : text.Substring(split + 4);
            if (!status.StartsWith("2")) throw new IOException("W antwortet " + status + ": " + reply);
            return reply;
        }
    }

    private static string Field(string json, string name)
    {
        string key = "\"" + name + "\":\"";
        int at = json.IndexOf(key, StringComparison.Ordinal);
        if (at < 0) throw new InvalidDataException("Antwort ohne " + name + ".");
        at += key.Length;
        return json.Substring(at, json.IndexOf('"', at) - at);
    }
}
