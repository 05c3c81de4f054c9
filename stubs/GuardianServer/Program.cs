// Stand-in for the Guardian authentication server (HTTPS API + STOMP over secure websocket) and the user's phone app.
// It is not the real service: each request waits until a tester answers it as the phone would, with plain HTTP calls:
//   POST /phone/answer?channelKey=K (or userKey=U: that user's newest request)&status=AUTHCOMPLETED|AUTHCANCELED|AUTHFAILED
//   POST /phone/scan?qrId=Q&userKey=U   scans the QR code as U; answers the channel key to answer then
// Settings (command line or environment): --urls https://localhost:8443, --ClientKey (as in config.json),
// --CertificateFile (the self-signed certificate's PEM, written at the first start, for `cert-sync --user`).
using System.Collections.Concurrent;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json.Nodes;

// Keeps authentication requests and QR codes in memory as Channel objects, served through an HTTPS
// API and STOMP websockets. A request's outcome is set only by a tester's call to /phone/answer or
// by a DELETE cancel. The outcome is stored on the Channel and pushed to each websocket subscribed
// to it; a SUBSCRIBE that arrives after the answer gets the stored answer at once.
var builder = WebApplication.CreateBuilder(args);
var clientKey = builder.Configuration["ClientKey"] ?? "guardian-for-windows-client-key";
var certificate = SelfSigned(builder.Configuration["CertificateFile"] ?? "guardian-server.pem");
builder.WebHost.ConfigureKestrel(kestrel => kestrel.ConfigureHttpsDefaults(https => https.ServerCertificate = certificate));
var app = builder.Build();
app.UseWebSockets();

var channels = new ConcurrentDictionary<string, Channel>();
var qrCodes = new ConcurrentDictionary<string, Channel>();

app.MapGet("/", () => "Guardian server stand-in");

app.MapGet("/api/v3/qr/generate", (HttpRequest request) =>
{
    if (request.Query["clientKey"] != clientKey)
    {
        return Answer(2000);
    }
    var qr = new Channel();
    qrCodes[qr.Key] = qr;
    return Answer(0, new JsonObject { ["qrId"] = qr.Key, ["qrUrl"] = "guardian://qr/" + qr.Key });
});

app.MapPost("/api/v3/auth", async (HttpRequest request) =>
{
    var body = await Body(request);
    if ((string)body["clientKey"] != clientKey)
    {
        return Answer(2000);
    }
    var channel = new Channel { UserKey = (string)body["userKey"] };
    channels[channel.Key] = channel;
    return Answer(0, new JsonObject { ["channelKey"] = channel.Key });
});

app.MapGet("/api/v3/auth", (HttpRequest request) =>
{
    if (request.Query["clientKey"] != clientKey || !channels.TryGetValue(request.Query["channelKey"].ToString(), out var channel))
    {
        return Answer(2004);
    }
    return channel.Status switch
    {
        "AUTHCOMPLETED" => Answer(0, new JsonObject { ["userKey"] = channel.UserKey, ["channelKey"] = channel.Key }),
        "AUTHCANCELED" or "REQUESTCANCEL" => Answer(2001),
        "AUTHFAILED" => Answer(2002),
        _ => Answer(2007)
    };
});

app.MapDelete("/api/v3/auth", async (HttpRequest request) =>
{
    var body = await Body(request);
    var channel = body["qrId"] != null ? qrCodes.GetValueOrDefault((string)body["qrId"]) : Newest(channels, (string)body["userKey"]);
    if ((string)body["clientKey"] != clientKey || channel == null)
    {
        return Answer(2004);
    }
    await channel.Answer("REQUESTCANCEL");
    return Answer(0);
});

app.Map("/ws/v3/app/websocket", context => Stomp(context, channels.GetValueOrDefault(context.Request.Query["channelKey"].ToString())));
app.Map("/ws/v3/app/qr/websocket", context => Stomp(context, qrCodes.GetValueOrDefault(context.Request.Query["qrId"].ToString())));

app.MapPost("/phone/answer", async (HttpRequest request) =>
{
    var channel = request.Query.ContainsKey("channelKey") ? channels.GetValueOrDefault(request.Query["channelKey"].ToString()) : Newest(channels, request.Query["userKey"]);
    if (channel == null)
    {
        return Results.NotFound();
    }
    await channel.Answer(request.Query["status"]);
    return Results.Ok(channel.Key);
});

app.MapPost("/phone/scan", (HttpRequest request) =>
{
    if (!qrCodes.TryGetValue(request.Query["qrId"].ToString(), out var qr))
    {
        return Results.NotFound();
    }
    var channel = new Channel { UserKey = request.Query["userKey"], Qr = qr, Subscribers = qr.Subscribers };
    channels[channel.Key] = channel;
    return Results.Ok(channel.Key);
});

app.Run();

static IResult Answer(int rtCode, JsonObject data = null) => Results.Json(new JsonObject { ["rtCode"] = rtCode, ["data"] = data ?? new JsonObject() });

static async Task<JsonNode> Body(HttpRequest request) => JsonNode.Parse(await new StreamReader(request.Body).ReadToEndAsync()) ?? new JsonObject();

static Channel Newest(ConcurrentDictionary<string, Channel> channels, string userKey) =>
    channels.Values.Where(c => c.UserKey == userKey && c.Status == null).OrderBy(c => c.Created).LastOrDefault();

// The self-signed certificate for localhost, made once and kept beside its PEM (<pem>.pfx), so that Mono keeps trusting it.
static X509Certificate2 SelfSigned(string pemFile)
{
    if (!File.Exists(pemFile + ".pfx"))
    {
        using var key = RSA.Create(2048);
        var request = new CertificateRequest("CN=localhost", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        var names = new SubjectAlternativeNameBuilder();
        names.AddDnsName("localhost");
        request.CertificateExtensions.Add(names.Build());
        using var created = request.CreateSelfSigned(DateTimeOffset.Now.AddDays(-1), DateTimeOffset.Now.AddYears(10));
        File.WriteAllBytes(pemFile + ".pfx", created.Export(X509ContentType.Pfx));
        File.WriteAllText(pemFile, created.ExportCertificatePem());
    }
    return X509CertificateLoader.LoadPkcs12FromFile(pemFile + ".pfx", null);
}

// STOMP over the websocket: CONNECTED for CONNECT; after SUBSCRIBE, one MESSAGE with the answer (at once if already given).
static async Task Stomp(HttpContext context, Channel channel)
{
    if (!context.WebSockets.IsWebSocketRequest || channel == null)
    {
        context.Response.StatusCode = 404;
        return;
    }
    using var socket = await context.WebSockets.AcceptWebSocketAsync();
    var sending = new SemaphoreSlim(1);
    async Task Send(string frame)
    {
        await sending.WaitAsync();
        try
        {
            await socket.SendAsync(Encoding.UTF8.GetBytes(frame), WebSocketMessageType.Text, true, default);
        }
        finally
        {
            sending.Release();
        }
    }
    var buffer = new byte[8192];
    while (socket.State == WebSocketState.Open)
    {
        var received = await socket.ReceiveAsync(buffer, default);
        if (received.MessageType == WebSocketMessageType.Close)
        {
            await socket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, null, default);
            break;
        }
        var frame = Encoding.UTF8.GetString(buffer, 0, received.Count);
        // Only CONNECT and SUBSCRIBE frames get a reply, unlike a STOMP 1.2 server. The STOMP
        // connect frame is not recognised. UNSUBSCRIBE leaves the subscriber registered. No
        // RECEIPT is sent when a frame asks for one.
        if (frame.StartsWith("CONNECT"))
        {
            await Send("CONNECTED\nversion:1.2\n\n\0");
        }
        else if (frame.StartsWith("SUBSCRIBE"))
        {
            var destination = frame.Split('\n').FirstOrDefault(line => line.StartsWith("destination:"))?.Substring(12);
            // Every MESSAGE carries subscription:0 and the SUBSCRIBE frame's id header is never
            // read, whereas STOMP 1.2 requires the subscription header to repeat that id.
            Func<string, Task> deliver = body => Send("MESSAGE\ndestination:" + destination + "\nsubscription:0\nmessage-id:" + Guid.NewGuid().ToString("N") + "\ncontent-type:application/json\n\n" + body + "\0");
            lock (channel.Subscribers)
            {
                channel.Subscribers.Add(deliver);
            }
            if (channel.Message != null)
            {
                await deliver(channel.Message);
            }
        }
    }
}

class Channel
{
    public readonly string Key = Guid.NewGuid().ToString("N");
    public readonly DateTime Created = DateTime.Now;
    public string UserKey;
    public string Status;
    public string Message;
    public Channel Qr;
    public List<Func<string, Task>> Subscribers = new();

    // The phone's answer, to every subscriber of this channel (for a scanned QR code: the QR code's).
    public async Task Answer(string status)
    {
        Status = status;
        Message = new JsonObject { ["status"] = status, ["userKey"] = UserKey, ["channelKey"] = Key }.ToJsonString();
        if (Qr != null)
        {
            Qr.Message = Message;
        }
        List<Func<string, Task>> subscribers;
        lock (Subscribers)
        {
            subscribers = Subscribers.ToList();
        }
        foreach (var deliver in subscribers)
        {
            try
            {
                await deliver(Message);
            }
            catch (WebSocketException)
            {
            }
        }
    }
}
