/*
 * Two self-checks for the helper. Run tests parsing and validation helpers (support keys, file
 * names, server URLs, JSON roundtrip) and builds a throwaway RSA certificate without any network
 * use. Transport enrolls a real device against the lab server, then opens two WebSockets. The
 * first carries the client certificate and must get ready and pong replies. The second has no
 * certificate and must be dropped. Each check goes through Require, so the first failure throws
 * and the PASS line prints only when every earlier check held.
 */
using System;
using System.IO;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace LanleNia {
  static class SelfTest {
    /// <summary>
    /// Throws a plain Exception naming the check, so the first failed check stops the run and no
    /// later check executes.
    /// </summary>
    static void Require(bool condition, string name) { if (!condition) throw new Exception("Failed: " + name); }
    internal static async Task Transport(string configuration) {
      var lab = Wire.Parse(File.ReadAllText(configuration));
      string server = Wire.Str(lab, "server");
      // Only the lab server is accepted; any other value in the configuration stops the test
      // before enrollment, so nothing is enrolled elsewhere.
      Require(server == "https://manager.example", "transport test limited to lab");
      var identity = await DeviceIdentity.Enroll(server, Wire.Str(lab, "invitation"), Wire.Bool(lab, "attended"));
      // The new device id is written beside the configuration file, e.g. a configuration at
      // C:\lab\t.json gives C:\lab\transport-device-id.txt.
      File.WriteAllText(Path.Combine(Path.GetDirectoryName(Path.GetFullPath(configuration)), "transport-device-id.txt"), Wire.Str(identity, "device_id"));
      // One 20 second token covers connect, auth, ping and close; a timeout throws out of
      // Transport instead of being reported through Require.
      using (var timeout = new CancellationTokenSource(20000))
      using (var certificate = DeviceIdentity.Load(identity, false))
      using (var socket = new ClientWebSocket()) {
        socket.Options.ClientCertificates.Add(certificate);
        await socket.ConnectAsync(new Uri(server.Replace("https:", "wss:") + "/ws/device"), timeout.Token);
        var auth = Encoding.UTF8.GetBytes(Wire.Json(new { type = "auth", device_id = identity["device_id"], secret = identity["secret"], hostname = "transport-test", os = "Protocol test, no desktop capture", capabilities = "test" }));
        await socket.SendAsync(new ArraySegment<byte>(auth), WebSocketMessageType.Text, true, timeout.Token);
        // The server must answer auth with a ready message, which is where the client certificate
        // is shown to be accepted.
        Require(Wire.Str(Wire.Parse(await Wire.Receive(socket, timeout.Token)), "type") == "ready", "mTLS authentication");
        var ping = Encoding.UTF8.GetBytes("{\"type\":\"ping\"}");
        await socket.SendAsync(new ArraySegment<byte>(ping), WebSocketMessageType.Text, true, timeout.Token);
        Require(Wire.Str(Wire.Parse(await Wire.Receive(socket, timeout.Token)), "type") == "pong", "heartbeat relay");
        await socket.CloseAsync(WebSocketCloseStatus.NormalClosure, "Test complete", timeout.Token);
      }
      // This connection carries no client certificate, only a header claiming the enrolled
      // fingerprint, to check that the header alone grants nothing.
      using (var rejectionTimeout = new CancellationTokenSource(10000))
      using (var socket = new ClientWebSocket()) {
        socket.Options.SetRequestHeader("X-GARTEDOR-Client-Fingerprint", Wire.Str(identity, "fingerprint"));
        await socket.ConnectAsync(new Uri(server.Replace("https:", "wss:") + "/ws/device"), rejectionTimeout.Token);
        var auth = Encoding.UTF8.GetBytes(Wire.Json(new { type = "auth", device_id = identity["device_id"], secret = identity["secret"] }));
        await socket.SendAsync(new ArraySegment<byte>(auth), WebSocketMessageType.Text, true, rejectionTimeout.Token);
        bool rejected = false;
        // Only an IOException from Receive counts as rejection; a received message leaves rejected
        // false and fails, and any other exception escapes the test.
        try { await Wire.Receive(socket, rejectionTimeout.Token); } catch (IOException) { rejected = true; }
        Require(rejected, "missing certificate and forged fingerprint rejected");
      }
      Console.WriteLine("PASS: real Windows CSR enrollment, server TLS, client mTLS, WebSocket heartbeat, and forged certificate-header rejection. No capture, input, or service installed.");
    }
    internal static void Run() {
      // Spaces and hyphens pasted with a key are stripped while leading zeroes stay, so the result
      // is the twelve-character digit string.
      Require(Wire.SupportKey("0012 3456 7890") == "001234567890", "numeric support key preserves leading zeroes");
      Require(Wire.SupportKey("0012-3456-7890") == "001234567890", "numeric support key paste separators");
      // Eleven or thirteen digits, letters, and full-width digits must each raise
      // InvalidDataException; another exception type escapes instead of counting.
      foreach (string invalid in new string[] { "12345678901", "1234567890123", "1234ABCD5678", "１２３４５６７８９０１２" }) {
        bool rejected = false;
        try { Wire.SupportKey(invalid); } catch (InvalidDataException) { rejected = true; }
        Require(rejected, "invalid support key");
      }
      // Covers parent references, reserved device names with or without extension, stream syntax,
      // both path separators and a trailing dot or space; each must raise IOException.
      foreach (string invalid in new string[] { "..", "CON", "CON.txt", "file:stream", "..\\secret", "a/b", "bad.", "bad ", "LPT1.txt" }) {
        bool rejected = false;
        try { FileChannel.ValidName(invalid); } catch (IOException) { rejected = true; }
        Require(rejected, "unsafe file name");
      }
      Require(FileChannel.ValidName("report.pdf") == "report.pdf", "valid file name");
      // Plain http, embedded user info, a path and a query each make the URL unsafe; a lone
      // trailing slash is trimmed, as the next check shows.
      foreach (string server in new string[] { "http://manager.example", "https://user@manager.example", "https://manager.example/path", "https://manager.example?x=1" }) {
        bool rejected = false;
        try { Wire.ValidateServer(server); } catch (InvalidDataException) { rejected = true; }
        Require(rejected, "unsafe server URL");
      }
      Require(Wire.ValidateServer("https://manager.example/") == "https://manager.example", "HTTPS server");
      Require(Wire.Str(Wire.Parse(Wire.Json(new { type = "test" })), "type") == "test", "protocol roundtrip");
      // The 2048-bit key is not persisted, so the test leaves no key container behind.
      using (var key = new RSACryptoServiceProvider(2048)) {
      key.PersistKeyInCsp = false;
      var request = new CertificateRequest("CN=GARTEDOR Local Test", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
      Require(request.CreateSigningRequest().Length > 100, "certificate signing request");
      // Exporting only the public certificate, reattaching the key, then round-tripping through a
      // PFX with an empty password checks that the private key stays bound after a reload.
      using (var certificate = request.CreateSelfSigned(DateTimeOffset.UtcNow.AddMinutes(-1), DateTimeOffset.UtcNow.AddMinutes(10)))
      using (var noKey = new X509Certificate2(certificate.Export(X509ContentType.Cert)))
      using (var withKey = noKey.CopyWithPrivateKey(key))
      using (var reloaded = new X509Certificate2(withKey.Export(X509ContentType.Pfx, ""), "", X509KeyStorageFlags.UserKeySet))
        Require(reloaded.HasPrivateKey == true, "device certificate private key binding");
      }
      Console.WriteLine("GARTEDOR Windows pure self-tests passed. No screen capture, input, service installation, or network connections performed.");
    }
  }
}
