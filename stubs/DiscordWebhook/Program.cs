// Stand-in for Discord's webhook endpoint: an HTTPS proxy on 127.0.0.1 that takes CONNECT to Discord's
// hosts, answers TLS with a certificate it makes at start (written as PEM for the caller to trust),
// prints each webhook message and answers as the endpoint does.
using System;
using System.IO;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

public static class Program
{
    static readonly string[] Hosts = { "discord.com", "discordapp.com", "canary.discord.com", "ptb.discord.com" };
    static X509Certificate2 _certificate;
    static long _nextId = 1000;

    public static int Main(string[] args)
    {
        if (args.Length != 4 || args[0] != "--port" || args[2] != "--cert") { Console.Error.WriteLine("usage: DiscordWebhook --port N --cert FILE.pem"); return 2; }
        Console.OutputEncoding = Encoding.UTF8;
        using RSA key = RSA.Create(2048);
        CertificateRequest request = new CertificateRequest("CN=discord.com", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        SubjectAlternativeNameBuilder names = new SubjectAlternativeNameBuilder();
        foreach (string host in Hosts) names.AddDnsName(host);
        request.CertificateExtensions.Add(names.Build());
        _certificate = request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddDays(30));
        File.WriteAllText(args[3], _certificate.ExportCertificatePem());
        TcpListener listener = new TcpListener(IPAddress.Loopback, int.Parse(args[1]));
        listener.Start();
        Console.WriteLine("Discord webhook stand-in: proxy on 127.0.0.1:" + ((IPEndPoint)listener.LocalEndpoint).Port + ", certificate in " + Path.GetFullPath(args[3]));
        while (true)
        {
            TcpClient client = listener.AcceptTcpClient();
            Task.Run(() => { using (client) try { Serve(client.GetStream()); } catch (Exception e) when (e is IOException || e is AuthenticationException) { } });
        }
    }

    static void Serve(Stream stream)
    {
        Match connect = Regex.Match(ReadHead(stream) ?? "", @"^CONNECT ([^ :]+):(\d+) ");
        if (!connect.Success || connect.Groups[2].Value != "443" || Array.IndexOf(Hosts, connect.Groups[1].Value.ToLowerInvariant()) < 0)
        {
            Write(stream, "HTTP/1.1 403 Forbidden\r\nContent-Length: 0\r\n\r\n");
            return;
        }
        Write(stream, "HTTP/1.1 200 Connection established\r\n\r\n");
        using SslStream tls = new SslStream(stream);
        tls.AuthenticateAsServer(_certificate);
        for (string head; (head = ReadHead(tls)) != null;)
        {
            Match length = Regex.Match(head, @"\r\nContent-Length:\s*(\d+)", RegexOptions.IgnoreCase);
            byte[] body = new byte[length.Success ? int.Parse(length.Groups[1].Value) : 0];
            tls.ReadExactly(body);
            Answer(tls, head.Substring(0, head.IndexOf('\r')), Encoding.UTF8.GetString(body));
        }
    }

    static void Answer(Stream stream, string requestLine, string body)
    {
        Match call = Regex.Match(requestLine, @"^POST /api/(?:v\d+/)?webhooks/(\d+)/[A-Za-z0-9_-]+/?(\?[^ ]*)? HTTP/1\.1$");
        // Any webhook id and any token match here and are served; Discord itself answers a webhook
        // that does not exist, or a token that does not match, with an error, which this stub
        // never gives.
        if (!call.Success) { Reply(stream, 404, "{\"message\": \"Unknown Webhook\", \"code\": 10015}"); return; }
        string content = null;
        try { using JsonDocument json = JsonDocument.Parse(body); if (json.RootElement.TryGetProperty("content", out JsonElement c)) content = c.GetString(); }
        catch (JsonException) { Reply(stream, 400, "{\"message\": \"Cannot send an empty message\", \"code\": 50006}"); return; }
        // A message that has embeds but no content is refused here, while Discord accepts it.
        if (string.IsNullOrEmpty(content)) { Reply(stream, 400, "{\"message\": \"Cannot send an empty message\", \"code\": 50006}"); return; }
        string webhook = call.Groups[1].Value;
        Console.WriteLine("[webhook " + webhook + "] " + content.Replace("\n", "\n[webhook " + webhook + "] "));
        if (!Regex.IsMatch(call.Groups[2].Value, @"[?&]wait=true(&|$)")) { Reply(stream, 204, null); return; }
        long id = System.Threading.Interlocked.Increment(ref _nextId);
        // This answer carries only a few of the fields of the message object that Discord returns
        // for wait=true.
        Reply(stream, 200, "{\"id\": \"" + id + "\", \"type\": 0, \"channel_id\": \"1\", \"webhook_id\": \"" + webhook + "\", \"content\": " + JsonSerializer.Serialize(content) + "}");
    }

    static void Reply(Stream stream, int status, string json)
    {
        byte[] body = Encoding.UTF8.GetBytes(json ?? "");
        string reason = status == 200 ? "OK" : status == 204 ? "No Content" : status == 400 ? "Bad Request" : "Not Found";
        Write(stream, "HTTP/1.1 " + status + " " + reason + "\r\nContent-Type: application/json\r\nContent-Length: " + body.Length + "\r\n\r\n");
        stream.Write(body);
    }

    // The request line and headers, up to the blank line; null when the connection ends first.
    static string ReadHead(Stream stream)
    {
        StringBuilder head = new StringBuilder();
        while (!head.ToString().EndsWith("\r\n\r\n", StringComparison.Ordinal))
        {
            int b = stream.ReadByte();
            if (b < 0) return null;
            head.Append((char)b);
        }
        return head.ToString();
    }

    static void Write(Stream stream, string text) { stream.Write(Encoding.ASCII.GetBytes(text)); }
}
