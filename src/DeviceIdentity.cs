/*
 * Enrolls this device by making a fresh RSA-2048 key, sending a PKCS#10 certificate request to the
 * server, and joining the returned certificate to the in-memory key as a base64 PFX stored under
 * "pfx" in the response dictionary. Renew repeats that exchange once the certificate is within 30
 * days of expiry, sending the current certificate with the request. It saves the merged result and
 * then rewrites the caller's dictionary in place. Load turns a stored PFX back into a certificate
 * in machine or user key storage.
 */
using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Threading.Tasks;

namespace LanleNia {
  static class DeviceIdentity {
    /// <summary>
    /// Signs the request with SHA-256 and PKCS#1 v1.5 padding under a fixed subject, and returns
    /// the DER encoding as base64.
    /// </summary>
    static string CSR(RSA key) {
      var r = new CertificateRequest("CN=LanleNia Enrollment", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
      return Convert.ToBase64String(r.CreateSigningRequest());
    }

    /// <summary>
    /// Exports with an empty password, which Load relies on when it imports the same PFX.
    /// </summary>
    static string Package(Dictionary<string, object> response, RSA key) {
      using (var pub = new X509Certificate2(Convert.FromBase64String(Wire.Str(response, "certificate"))))
      using (var bound = pub.CopyWithPrivateKey(key)) return Convert.ToBase64String(bound.Export(X509ContentType.Pfx, ""));
    }

    internal static async Task<Dictionary<string, object>> Enroll(string server, string invitation, bool attended) {
      if (server != "https://manager.example") throw new System.IO.InvalidDataException("Use the helper built for this support server");
      if (attended) invitation = Wire.SupportKey(invitation);
      var timing = System.Diagnostics.Stopwatch.StartNew();
      using (var key = new RSACryptoServiceProvider(2048)) {
        // The key is not kept in a CSP container after disposal, so it survives only inside the
        // exported PFX.
        key.PersistKeyInCsp = false;
        var csr = CSR(key);
        AgentLog.Timing(false, "enrollment.key_prepared", timing.ElapsedMilliseconds);
        timing.Restart();
        var response = await Wire.Post(server, attended ? "/api/support/join" : "/api/device/enroll", new { invitation_key = invitation, name = Environment.MachineName, csr }).ConfigureAwait(false);
        ServerTrust.DeviceEndpoint(response);
        AgentLog.Timing(false, "enrollment.https_completed", timing.ElapsedMilliseconds);
        timing.Restart();
        response["pfx"] = Package(response, key);
        AgentLog.Timing(false, "enrollment.identity_ready", timing.ElapsedMilliseconds);
        return response;
      }
    }

    internal static X509Certificate2 Load(Dictionary<string, object> identity, bool service) {
      var flags = service ? X509KeyStorageFlags.MachineKeySet : X509KeyStorageFlags.UserKeySet;
      return new X509Certificate2(Convert.FromBase64String(Wire.Str(identity, "pfx")), "", flags);
    }

    internal static bool RenewalDue(Dictionary<string, object> identity) {
      var expires = Convert.ToDouble(identity["certificate_expires"]);
      // The expiry is taken as Unix seconds, and 30 * 24 * 3600 = 2,592,000 seconds. A certificate
      // that expires 20 days from now is due, and one that expires in 40 days is not.
      return DateTime.UtcNow.Subtract(new DateTime(1970, 1, 1)).TotalSeconds + 30 * 24 * 3600 > expires;
    }

    internal static async Task Renew(Dictionary<string, object> identity) {
      if (!RenewalDue(identity)) return;
      // The current certificate is loaded from machine key storage and passed to Wire.Post with
      // the renewal request.
      using (var old = Load(identity, true))
      using (var key = new RSACryptoServiceProvider(2048)) {
        key.PersistKeyInCsp = false;
        var response = await Wire.Post(ServerTrust.DeviceEndpoint(identity), "/api/device/renew", new { device_id = identity["device_id"], secret = identity["secret"], csr = CSR(key) }, old);
        // Response values overwrite copied keys, and the caller's dictionary changes only after
        // SaveDevice returns. A failed save therefore leaves it untouched.
        var next = new Dictionary<string, object>(identity);
        foreach (var value in response) next[value.Key] = value.Value;
        next["pfx"] = Package(response, key);
        Installer.SaveDevice(next);
        // The dictionary is cleared and refilled rather than replaced, so every holder of the same
        // reference sees the renewed identity.
        identity.Clear();
        foreach (var value in next) identity[value.Key] = value.Value;
      }
    }
  }
}
