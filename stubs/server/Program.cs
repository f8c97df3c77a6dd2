// Stand-in for the GARTEDOR support server, for runs and tests on this machine only: a plain
// server that lets LanleNia's own code run (see ../../README.md). It makes its own authorities and
// release key in the folder named by its first argument, signs the CSRs it is sent, checks keys,
// invitations, secrets and client certificates, issues the private root's CRL and signs update
// manifests. Its console plays the technician: "key" and "invitation" print fresh ones, "short"
// makes the next enrollment's certificate expire within 30 days, "update FILE VERSION" offers a
// release, and a JSON line goes to the connected device that its "device_id" names, else to the
// one that authenticated last. Everything it prints is a JSON line.
using System.Collections.Concurrent;
using System.Net;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.Server.Kestrel.Https;

var state = Path.GetFullPath(args[0]);
Directory.CreateDirectory(state);
var publicCa = Stored("public-ca", () => Authority("GARTEDOR Test Public CA"));
var deviceRoot = Stored("device-ca", () => Authority("GARTEDOR Test Device Root"));
var publicServer = Stored("manager.example", () => Issue(Key(), "manager.example", publicCa, 365, "1.3.6.1.5.5.7.3.1"));
var deviceServer = Stored("devices.manager.example", () => Issue(Key(), "devices.manager.example", deviceRoot, 365, "1.3.6.1.5.5.7.3.1"));
var releaseKey = RSA.Create();
var releasePath = Path.Combine(state, "release-key.pem");
if (!File.Exists(releasePath)) {
  using var made = RSA.Create(4096);
  File.WriteAllText(releasePath, made.ExportRSAPrivateKeyPem());
  File.WriteAllText(Path.Combine(state, "release-public.xml"), made.ToXmlString(false));
}
releaseKey.ImportFromPem(File.ReadAllText(releasePath));
if (args.Contains("--init")) return;

var output = new object();
var keys = new ConcurrentDictionary<string, bool>();
var invitations = new ConcurrentDictionary<string, bool>();
var devices = new ConcurrentDictionary<string, Device>();
var days = 365;
Offer offer = null;
var connected = new List<Connection>();

var builder = WebApplication.CreateSlimBuilder();
builder.Logging.ClearProviders();
builder.WebHost.ConfigureKestrel(kestrel => kestrel.Listen(IPAddress.Loopback, 443, listen => listen.UseHttps(https => {
  https.ServerCertificateSelector = (connection, name) => name == "devices.manager.example" ? deviceServer : publicServer;
  https.ClientCertificateMode = ClientCertificateMode.AllowCertificate;
  // Any certificate may be presented; each call checks it against the device it claims.
  https.ClientCertificateValidation = (certificate, chain, errors) => true;
})));
var app = builder.Build();
app.UseWebSockets();

app.MapPost("/api/support/join", (JsonObject body) => Enroll(body, keys, true));
app.MapPost("/api/device/enroll", (JsonObject body) => Enroll(body, invitations, false));
app.MapPost("/api/device/renew", (JsonObject body, HttpContext context) => {
  var device = Known(body, context);
  if (device == null) return Results.StatusCode(403);
  var issued = Certify(device.Id, (string)body["csr"]);
  device.Certificate = Fingerprint(issued);
  Print(new { @event = "renewed", device_id = device.Id });
  return Results.Json(new { certificate = Convert.ToBase64String(issued.RawData), fingerprint = device.Certificate, certificate_expires = issued.NotAfter.ToUnixSeconds() });
});
app.MapPost("/api/device/update", (JsonObject body, HttpContext context) => {
  if (Known(body, context) == null) return Results.StatusCode(403);
  if (offer == null) return Results.Json(new { });
  if (body["hash"] == null) return Results.Json(new { payload = Convert.ToBase64String(offer.Payload), signature = Convert.ToBase64String(offer.Signature) });
  return (string)body["hash"] == offer.Hash ? Results.Bytes(offer.Package, "application/octet-stream") : Results.NotFound();
});
app.MapGet("/api/device/crl", () => Results.Bytes(new CertificateRevocationListBuilder().Build(deviceRoot, DateTime.UtcNow.Ticks, DateTimeOffset.UtcNow.AddDays(1), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1, DateTimeOffset.UtcNow.AddMinutes(-1)), "application/pkix-crl"));
app.Map("/ws/device", async context => {
  if (!context.WebSockets.IsWebSocketRequest) { context.Response.StatusCode = 400; return; }
  var connection = new Connection(await context.WebSockets.AcceptWebSocketAsync());
  var auth = await connection.Receive();
  if (auth == null) return;
  var claim = JsonNode.Parse(auth).AsObject();
  var device = (string)claim["type"] == "auth" ? Known(claim, context) : null;
  if (device == null) {
    Print(new { @event = "refused", device_id = (string)claim["device_id"] });
    await connection.Socket.CloseAsync(WebSocketCloseStatus.PolicyViolation, "Device not authenticated", default);
    return;
  }
  connection.Device = device.Id;
  lock (connected) connected.Add(connection);
  await connection.Send("{\"type\":\"ready\"}");
  // Printed only now, so a technician line that answers it finds this device connected.
  lock (output) Console.WriteLine(auth);
  try {
    for (var message = await connection.Receive(); message != null; message = await connection.Receive()) {
      lock (output) Console.WriteLine(message);
      if ((string)JsonNode.Parse(message)["type"] == "ping") await connection.Send("{\"type\":\"pong\"}");
    }
  } catch (WebSocketException) { }
  lock (connected) connected.Remove(connection);
  Print(new { @event = "closed", device_id = device.Id });
});

await app.StartAsync();
Print(new { listening = "https://127.0.0.1:443" });
new Thread(Technician) { IsBackground = true }.Start();
await app.WaitForShutdownAsync();

void Technician() {
  for (string line; (line = Console.ReadLine()) != null;) {
    try {
      var words = line.Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries);
      if (words.Length == 0) continue;
      if (words[0] == "key") { var key = string.Concat(Enumerable.Range(0, 12).Select(_ => RandomNumberGenerator.GetInt32(10))); keys[key] = true; Print(new { key }); }
      else if (words[0] == "invitation") { var invitation = Convert.ToHexString(RandomNumberGenerator.GetBytes(12)).ToLowerInvariant(); invitations[invitation] = true; Print(new { invitation }); }
      else if (words[0] == "short") { days = 20; Print(new { certificate_days = days }); }
      else if (words[0] == "update") { offer = Release(File.ReadAllBytes(words[1]), words[2]); Print(new { offered = words[2], sha256 = offer.Hash }); }
      else if (line.TrimStart().StartsWith('{')) {
        var to = (string)JsonNode.Parse(line)["device_id"];
        Connection target;
        lock (connected) target = connected.LastOrDefault(connection => to == null || connection.Device == to);
        if (target == null) Print(new { error = "no device connected" }); else target.Send(line.Trim()).Wait();
      } else Print(new { error = "unknown command " + words[0] });
    } catch (Exception error) { Print(new { error = error.Message }); }
  }
}

IResult Enroll(JsonObject body, ConcurrentDictionary<string, bool> accepted, bool attended) {
  if (!accepted.TryRemove((string)body["invitation_key"] ?? "", out _)) return Results.Text(attended ? "Unknown support key" : "Unknown invitation", statusCode: 403);
  var id = Guid.NewGuid().ToString("N");
  var issued = Certify(id, (string)body["csr"]);
  days = 365;
  var device = devices[id] = new Device { Id = id, Secret = Convert.ToBase64String(RandomNumberGenerator.GetBytes(32)), Certificate = Fingerprint(issued) };
  Print(new { @event = "enrolled", device_id = id, attended, name = (string)body["name"] });
  return Results.Json(new {
    device_id = id, secret = device.Secret, certificate = Convert.ToBase64String(issued.RawData), fingerprint = device.Certificate,
    certificate_expires = issued.NotAfter.ToUnixSeconds(), server = "https://manager.example", device_server = "https://devices.manager.example",
    server_ca = Convert.ToBase64String(deviceRoot.RawData) });
}

// The device named in the body, when its secret and the TLS client certificate are both its own.
Device Known(JsonObject body, HttpContext context) {
  var certificate = context.Connection.ClientCertificate;
  return devices.TryGetValue((string)body["device_id"] ?? "", out var device) && (string)body["secret"] == device.Secret
    && certificate != null && Fingerprint(certificate) == device.Certificate ? device : null;
}

X509Certificate2 Certify(string id, string csr) {
  var request = CertificateRequest.LoadSigningRequest(Convert.FromBase64String(csr), HashAlgorithmName.SHA256);
  var device = new CertificateRequest(new X500DistinguishedName("CN=" + id), request.PublicKey, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
  device.CertificateExtensions.Add(new X509EnhancedKeyUsageExtension(new OidCollection { new Oid("1.3.6.1.5.5.7.3.2") }, false));
  return device.Create(deviceRoot, DateTimeOffset.UtcNow.AddMinutes(-5), DateTimeOffset.UtcNow.AddDays(days), RandomNumberGenerator.GetBytes(16));
}

Offer Release(byte[] package, string version) {
  var hash = Convert.ToHexString(SHA256.HashData(package)).ToLowerInvariant();
  var now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
  var payload = JsonSerializer.SerializeToUtf8Bytes(new {
    schema = 1, product = "lanlenia", channel = "production", origin = "https://manager.example", sequence = 112,
    published = now - 60, expires = now + 7 * 86400, sha256 = hash, version, size = package.Length });
  return new Offer { Package = package, Hash = hash, Payload = payload, Signature = releaseKey.SignData(payload, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1) };
}

void Print(object value) { lock (output) Console.WriteLine(JsonSerializer.Serialize(value)); }
static string Fingerprint(X509Certificate2 certificate) => certificate.GetCertHashString(HashAlgorithmName.SHA256);
static RSA Key() => RSA.Create(2048);

X509Certificate2 Stored(string name, Func<X509Certificate2> make) {
  var path = Path.Combine(state, name + ".pfx");
  if (!File.Exists(path)) {
    using var made = make();
    File.WriteAllBytes(path, made.Export(X509ContentType.Pfx));
    if (name.EndsWith("-ca")) File.WriteAllText(Path.Combine(state, name + ".pem"), made.ExportCertificatePem());
  }
  return X509CertificateLoader.LoadPkcs12FromFile(path, null);
}

static X509Certificate2 Authority(string name) {
  using var key = Key();
  var request = new CertificateRequest("CN=" + name, key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
  request.CertificateExtensions.Add(new X509BasicConstraintsExtension(true, true, 0, true));
  request.CertificateExtensions.Add(new X509KeyUsageExtension(X509KeyUsageFlags.KeyCertSign | X509KeyUsageFlags.CrlSign, true));
  request.CertificateExtensions.Add(new X509SubjectKeyIdentifierExtension(request.PublicKey, false));
  return request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddYears(5));
}

static X509Certificate2 Issue(RSA key, string host, X509Certificate2 issuer, int days, string usage) {
  var request = new CertificateRequest("CN=" + host, key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
  var names = new SubjectAlternativeNameBuilder();
  names.AddDnsName(host);
  request.CertificateExtensions.Add(names.Build());
  request.CertificateExtensions.Add(new X509EnhancedKeyUsageExtension(new OidCollection { new Oid(usage) }, false));
  using var issued = request.Create(issuer, DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddDays(days), RandomNumberGenerator.GetBytes(16));
  return issued.CopyWithPrivateKey(key);
}

sealed class Device { public string Id, Secret, Certificate; }
sealed class Offer { public byte[] Package, Payload, Signature; public string Hash; }

sealed class Connection(WebSocket socket) {
  readonly SemaphoreSlim sending = new(1, 1);
  public WebSocket Socket => socket;
  public string Device;
  public async Task Send(string text) {
    await sending.WaitAsync();
    try { await socket.SendAsync(Encoding.UTF8.GetBytes(text), WebSocketMessageType.Text, true, default); } finally { sending.Release(); }
  }
  // One text message, or null once the device has closed the socket.
  public async Task<string> Receive() {
    var buffer = new byte[65536];
    using var message = new MemoryStream();
    while (true) {
      var result = await socket.ReceiveAsync(buffer, default);
      if (result.MessageType == WebSocketMessageType.Close) { await socket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, "", default); return null; }
      message.Write(buffer, 0, result.Count);
      if (result.EndOfMessage) return Encoding.UTF8.GetString(message.ToArray());
    }
  }
}

static class Time {
  public static long ToUnixSeconds(this DateTime time) => new DateTimeOffset(time.ToUniversalTime()).ToUnixTimeSeconds();
}
