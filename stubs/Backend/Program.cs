// Small replacement for the provisioning backend server, which can't be had here. It listens on
// 127.0.0.1 and answers AppletProvisioner's four-message exchange (POST) and the SGX provider
// list (GET), making each certificate anew.
//   dotnet Backend.dll [--port 8731] [--provider ID=URL]... [--applet-days N] [--issuer-days N] [--sgx-days N]
using System.Collections.Concurrent;
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

var port = 8731;
var appletDays = 365.0;
var issuerDays = 365.0;
var sgxDays = 365.0;
var providers = new List<string[]>();
for (var i = 0; i + 1 < args.Length; i += 2)
{
    switch (args[i])
    {
        case "--port": port = int.Parse(args[i + 1]); break;
        case "--provider": providers.Add(args[i + 1].Split('=', 2)); break;
        case "--applet-days": appletDays = double.Parse(args[i + 1]); break;
        case "--issuer-days": issuerDays = double.Parse(args[i + 1]); break;
        case "--sgx-days": sgxDays = double.Parse(args[i + 1]); break;
        default: Console.Error.WriteLine("unknown argument " + args[i]); return 2;
    }
}

var sessions = new ConcurrentDictionary<string, bool>();
var listener = new HttpListener();
listener.Prefixes.Add($"http://127.0.0.1:{port}/");
listener.Start();
Console.WriteLine($"backend listening on 127.0.0.1:{port}");

while (true)
{
    var context = listener.GetContext();
    var request = context.Request;
    var status = 200;
    string body;
    if (request.HttpMethod == "GET")
    {
        body = new JsonArray(providers.Select(p => (JsonNode) new JsonObject
        {
            ["TokenId"] = p[0],
            ["Url"] = p.Length > 1 ? p[1] : "",
            ["Certificate"] = Convert.ToBase64String(MakeCertificate("CN=" + p[0], sgxDays))
        }).ToArray()).ToJsonString();
    }
    else
    {
        body = Sigma(new StreamReader(request.InputStream).ReadToEnd(), ref status);
    }
    Console.WriteLine($"{request.HttpMethod} {request.Url.AbsolutePath} -> {status}");
    var bytes = Encoding.UTF8.GetBytes(body);
    context.Response.StatusCode = status;
    context.Response.ContentType = "application/json";
    context.Response.OutputStream.Write(bytes);
    context.Response.Close();
}

// State 1 opens a session and is answered with S2; state 3 of an open session with M4, the
// applet certificate's expiry (YYMMDDHHmmssZ) followed by a new issuer certificate.
string Sigma(string json, ref int status)
{
    try
    {
        var sigma = JsonNode.Parse(json);
        var state = (int) sigma["sessionstate"];
        var sessionId = (string) sigma["sessionid"];
        byte[] data;
        if (state == 1)
        {
            sessionId = Guid.NewGuid().ToString("N");
            sessions[sessionId] = true;
            data = RandomNumberGenerator.GetBytes(32);
        }
        else if (state == 3 && sessionId != null && sessions.TryRemove(sessionId, out _))
        {
            var expiry = DateTime.UtcNow.AddDays(appletDays).ToString("yyMMddHHmmss") + "Z";
            data = Encoding.ASCII.GetBytes(expiry).Concat(MakeCertificate("CN=Issuer", issuerDays)).ToArray();
        }
        else
        {
            status = 400;
            return "{}";
        }
        return JsonSerializer.Serialize(new { sessionid = sessionId, sessionstate = state + 1, data = Convert.ToBase64String(data) });
    }
    catch (Exception)
    {
        status = 400;
        return "{}";
    }
}

static byte[] MakeCertificate(string subject, double days)
{
    using var rsa = RSA.Create(2048);
    var request = new CertificateRequest(subject, rsa, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
    var notAfter = DateTimeOffset.UtcNow.AddDays(days);
    var notBefore = (notAfter < DateTimeOffset.UtcNow ? notAfter : DateTimeOffset.UtcNow).AddDays(-1);
    using var certificate = request.CreateSelfSigned(notBefore, notAfter);
    return certificate.Export(X509ContentType.Cert);
}
