/*
 * Tests signed release checks. Envelope builds a JSON payload describing the package file: its
 * origin, sequence, publish and expiry times, SHA-256 and size. It signs the payload with a
 * throwaway RSA key and wraps payload and signature as base64. Verify hands the envelope to
 * AgentUpdate.Verify with 111 as the last accepted sequence, the expected origin, the current time
 * and the public key. The manifest it returns is then used to accept or refuse package files.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using Xunit;

namespace LanleNia.Tests {
  public class AgentUpdateTests {
    /// <summary>
    /// PersistKeyInCsp false keeps the generated key out of the key container, so each run signs
    /// with a new key.
    /// </summary>
    static readonly RSACryptoServiceProvider Release = new RSACryptoServiceProvider(4096) { PersistKeyInCsp = false };
    /// <summary>
    /// Current time in Unix seconds, which the payload's published and expires fields use.
    /// </summary>
    static readonly long Now = (long)(DateTime.UtcNow - new DateTime(1970, 1, 1)).TotalSeconds;
    static readonly byte[] Package = Encoding.UTF8.GetBytes("the next release");
    static readonly string PackagePath = Write(Package);

    /// <summary>
    /// The defaults give an envelope that passes: sequence 112 is above 111, and expires 0 becomes
    /// one day after Now.
    /// </summary>
    static string Envelope(int sequence = 112, string origin = "https://manager.example", long expires = 0, bool tamper = false) {
      var payload = Encoding.UTF8.GetBytes(Wire.Json(new Dictionary<string, object> {
        { "schema", 1 }, { "product", "lanlenia" }, { "channel", "production" }, { "origin", origin }, { "sequence", sequence },
        { "published", Now - 60 }, { "expires", expires == 0 ? Now + 86400 : expires }, { "sha256", AgentUpdate.HashFile(PackagePath) },
        { "version", "0.1.12" }, { "size", Package.Length } }));
      var signature = Release.SignData(payload, "SHA256");
      // Flipping one bit of byte 7 breaks only the signature and leaves the payload readable, so
      // the refusal must come from the signature check.
      if (tamper) signature[7] ^= 1;
      return Wire.Json(new { payload = Convert.ToBase64String(payload), signature = Convert.ToBase64String(signature) });
    }
    static ReleaseManifest Verify(string envelope) { return AgentUpdate.Verify(envelope, 111, "https://manager.example", DateTimeOffset.UtcNow, Release.ToXmlString(false)); }
    static string Write(byte[] bytes) { var path = Path.GetTempFileName(); File.WriteAllBytes(path, bytes); return path; }

    [Fact]
    public void AcceptsASignedReleaseAndItsPackageOnly() {
      var manifest = Verify(Envelope());
      Assert.Equal(112, manifest.Sequence);
      Assert.Equal("0.1.12", manifest.Version);
      AgentUpdate.VerifyPackage(PackagePath, manifest);
      // Same length with one letter changed, so only the hash differs.
      Assert.Throws<CryptographicException>(() => AgentUpdate.VerifyPackage(Write(Encoding.UTF8.GetBytes("the next releasE")), manifest));
      // One extra byte, so the size differs from the manifest's.
      Assert.Throws<CryptographicException>(() => AgentUpdate.VerifyPackage(Write(Encoding.UTF8.GetBytes("the next release!")), manifest));
    }

    [Fact]
    public void RefusesReplayedForeignExpiredOrForgedReleases() {
      // Sequence 111 equals the last accepted sequence and is expected to be refused as a replay.
      Assert.Throws<InvalidDataException>(() => Verify(Envelope(sequence: 111)));
      Assert.Throws<InvalidDataException>(() => Verify(Envelope(origin: "https://other.example")));
      Assert.Throws<InvalidDataException>(() => Verify(Envelope(expires: Now - 1)));
      Assert.Throws<CryptographicException>(() => Verify(Envelope(tamper: true)));
    }
  }
}
