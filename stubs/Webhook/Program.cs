// Stand-in for the Discord webhook server: an HTTPS proxy on 127.0.0.1 for the webhook hosts the plug-in
// accepts. It answers a CONNECT to one of them itself, with a certificate it makes for them (written to a
// file for the game machine to trust), and prints the body of each request as "[webhook] BODY".
// dotnet run --project stubs/Webhook -- [--port 3660] [--cert webhook-cert.pem]
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading.Tasks;

string[] hosts = { "discord.com", "discordapp.com", "canary.discord.com", "ptb.discord.com" };
string Option(string key, string fallback)
{
    int at = Array.IndexOf(args, key);
    return at >= 0 && at + 1 < args.Length ? args[at + 1] : fallback;
}
int port = int.Parse(Option("--port", "3660"));
string certFile = Path.GetFullPath(Option("--cert", "webhook-cert.pem"));

using var key = RSA.Create(2048);
var request = new CertificateRequest("CN=discord.com", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
var names = new SubjectAlternativeNameBuilder();
foreach (string host in hosts) names.AddDnsName(host);
request.CertificateExtensions.Add(names.Build());
request.CertificateExtensions.Add(new X509BasicConstraintsExtension(true, false, 0, true));
using var made = request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddDays(30));
var cert = X509CertificateLoader.LoadPkcs12(made.Export(X509ContentType.Pfx), null);
File.WriteAllText(certFile, made.ExportCertificatePem() + "\n");

var listener = new TcpListener(IPAddress.Loopback, port);
listener.Start();
Console.WriteLine("[webhook] listening on 127.0.0.1:" + ((IPEndPoint)listener.LocalEndpoint).Port + ", certificate in " + certFile);
while (true)
{
    TcpClient client = listener.AcceptTcpClient();
    _ = Task.Run(() => Serve(client));
}

// One proxy connection: the CONNECT line, then TLS as the host, then HTTP requests until it closes.
void Serve(TcpClient client)
{
    try
    {
        using (client)
        {
            Stream raw = client.GetStream();
            string[] connect = Head(raw);
            string[] line = connect.Length > 0 ? connect[0].Split(' ') : new string[0];
            string host = line.Length > 1 ? line[1].Split(':')[0] : "";
            if (line.Length < 2 || line[0] != "CONNECT" || !hosts.Contains(host.ToLowerInvariant()))
            {
                Console.WriteLine("[webhook] refused: " + (connect.Length > 0 ? connect[0] : "nothing"));
                Write(raw, "HTTP/1.1 403 Forbidden\r\nContent-Length: 0\r\n\r\n");
                return;
            }
            Write(raw, "HTTP/1.1 200 Connection established\r\n\r\n");
            using var tls = new SslStream(raw);
            tls.AuthenticateAsServer(cert);
            while (true)
            {
                string[] head = Head(tls);
                if (head.Length == 0) return;
                string Header(string name) => head.Skip(1).Where(h => h.StartsWith(name + ":", StringComparison.OrdinalIgnoreCase))
                    .Select(h => h.Substring(name.Length + 1).Trim()).FirstOrDefault();
                if (string.Equals(Header("Expect"), "100-continue", StringComparison.OrdinalIgnoreCase)) Write(tls, "HTTP/1.1 100 Continue\r\n\r\n");
                byte[] body = new byte[int.Parse(Header("Content-Length") ?? "0")];
                for (int got = 0, n; got < body.Length; got += n)
                    if ((n = tls.Read(body, got, body.Length - got)) == 0) return;
                Console.WriteLine("[webhook] " + Encoding.UTF8.GetString(body));
                Write(tls, "HTTP/1.1 204 No Content\r\n\r\n");
            }
        }
    }
    catch (Exception e) when (e is IOException || e is AuthenticationException || e is SocketException)
    {
        Console.WriteLine("[webhook] connection ended: " + e.Message);
    }
}

// The lines of a request head, up to the empty line; none when the connection closed first.
static string[] Head(Stream stream)
{
    var text = new StringBuilder();
    int b;
    while (!text.ToString().EndsWith("\r\n\r\n") && (b = stream.ReadByte()) >= 0) text.Append((char)b);
    return text.ToString().Split(new[] { "\r\n" }, StringSplitOptions.RemoveEmptyEntries);
}

static void Write(Stream stream, string text)
{
    byte[] data = Encoding.ASCII.GetBytes(text);
    stream.Write(data, 0, data.Length);
    stream.Flush();
}
