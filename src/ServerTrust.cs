/*
 * Pins TLS trust for the helper's two hosts. Install replaces the process-wide ServicePointManager
 * callback: the public manager host must pass normal system validation, while the private device
 * host is accepted only through Validate against a root pinned by DeviceEndpoint from the enrolled
 * identity. DeviceEndpoint therefore has to run before any connection to the device host, or that
 * host is refused. The pinned root lives in a static field guarded by trustLock and, once set,
 * stays fixed for the life of the process. ConnectionError turns trust failures into user
 * guidance.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Net.Security;
using System.Net.WebSockets;
using System.Security.Cryptography.X509Certificates;
using System.Web.Script.Serialization;

namespace LanleNia {
  static class ServerTrust {
    /// <summary>
    /// Guards productionRoot, which the validation callback reads during connections while
    /// DeviceEndpoint may set it.
    /// </summary>
    static readonly object trustLock = new object();
    static X509Certificate2 productionRoot;
    static RemoteCertificateValidationCallback cf;
    internal static void Install() {
      // Turns on revocation checking for every ServicePointManager connection in the process, not
      // only the helper's own.
      ServicePointManager.CheckCertificateRevocationList = true;
      ServicePointManager.ServerCertificateValidationCallback = delegate(object sender, X509Certificate cert, X509Chain chain, SslPolicyErrors errors) {
        HttpWebRequest request = sender as HttpWebRequest;
        // Only HttpWebRequest senders are recognised; any other sender is refused because its
        // target URL can't be checked.
        if (request == null) return false;
        Uri target = request.RequestUri;
        if ((target.Scheme != "https" && target.Scheme != "wss") || !String.IsNullOrEmpty(target.UserInfo)) return false;
        // The public manager host gets no private root: any SSL policy error, including a name
        // mismatch, refuses it.
        if (target.Authority == new Uri("https://manager.example").Authority) return errors == SslPolicyErrors.None;
        // After enrollment, the private device host must present this exact root.
        lock (trustLock) {
          // Before DeviceEndpoint runs, productionRoot is null, so every host other than the
          // manager is refused; revocation is on with no list, so Validate uses
          // PrivateServerRevocation.Current().
          return productionRoot != null && Validate(sender, cert, chain, errors, new Uri("https://devices.manager.example"), productionRoot, true, null);
        }
      };
    }
    /// <summary>
    /// Checks that the stored identity names both expected hosts and carries a well-formed
    /// self-signed CA, pins that CA on first call, and returns the device host URL.
    /// </summary>
    internal static string DeviceEndpoint(Dictionary<string, object> identity) {
      if (Wire.Str(identity, "server") != "https://manager.example") throw new InvalidDataException("Device identity belongs to a different server");
      if (Wire.Str(identity, "device_server") != "https://devices.manager.example") throw new InvalidDataException("Device endpoint does not match this GARTEDOR helper");
      string der = Wire.Str(identity, "server_ca");
      // The bounds apply to the base64 text, not the decoded bytes; an empty or oversized value is
      // refused before decoding.
      if (der.Length < 100 || der.Length > 16000) throw new InvalidDataException("Missing private server authority");
      using (X509Certificate2 authority = new X509Certificate2(Convert.FromBase64String(der))) {
        bool constrainedAuthority = false, signsCertificates = false;
        foreach (X509Extension extension in authority.Extensions) {
          X509BasicConstraintsExtension basic = extension as X509BasicConstraintsExtension;
          // A CA with path length 0 may sign only end-entity certificates, so no intermediate CA
          // can sit below it.
          if (basic != null) constrainedAuthority = basic.CertificateAuthority && basic.HasPathLengthConstraint && basic.PathLengthConstraint == 0;
          X509KeyUsageExtension usage = extension as X509KeyUsageExtension;
          if (usage != null) signsCertificates = (usage.KeyUsages & X509KeyUsageFlags.KeyCertSign) != 0;
        }
        // Refuses a root shipped with its private key, one that is not self-issued, or one outside
        // its validity window.
        if (authority.HasPrivateKey || !constrainedAuthority || !signsCertificates || authority.Subject != authority.Issuer || DateTime.UtcNow < authority.NotBefore.ToUniversalTime() || DateTime.UtcNow > authority.NotAfter.ToUniversalTime())
          throw new InvalidDataException("Invalid private server authority");
        lock (trustLock) {
          // The first pin wins: a later identity with different root bytes throws instead of
          // replacing it. The stored copy is rebuilt from RawData because authority is disposed
          // when the using block ends.
          if (productionRoot != null && !SameCertificate(productionRoot, authority)) throw new InvalidDataException("Server authority changed. Contact your GARTEDOR administrator; access was blocked.");
          if (productionRoot == null) productionRoot = new X509Certificate2(authority.RawData);
        }
      }
      return "https://devices.manager.example";
    }
    /// <summary>
    /// Accepts only when the target matches origin's host and port, chain errors are the only
    /// policy error, and the chain ends at exactly root with every element in date; parse, crypto,
    /// I/O and web exceptions all yield false.
    /// </summary>
    internal static bool Validate(object sender, X509Certificate certificate, X509Chain suppliedChain, SslPolicyErrors errors, Uri origin, X509Certificate2 root, bool revocation = false, byte[] revocationList = null) {
      try {
        HttpWebRequest request = sender as HttpWebRequest;
        if (request == null || certificate == null || root == null) return false;
        Uri target = request.RequestUri;
        if ((target.Scheme != "https" && target.Scheme != "wss") || target.Host != origin.Host || target.Port != origin.Port || !String.IsNullOrEmpty(target.UserInfo)) return false;
        // A name mismatch or missing certificate is never forgiven; chain errors are expected
        // because root is not in the system store, and are judged below.
        if ((errors & ~SslPolicyErrors.RemoteCertificateChainErrors) != 0) return false;
        using (var leaf = new X509Certificate2(certificate))
        using (var chain = revocation ? PrivateServerRevocation.Build(leaf, root, revocationList ?? PrivateServerRevocation.Current()) : new X509Chain()) {
          chain.ChainPolicy.VerificationFlags = X509VerificationFlags.NoFlag;
          chain.ChainPolicy.RevocationMode = revocation ? X509RevocationMode.Online : X509RevocationMode.NoCheck;
          chain.ChainPolicy.RevocationFlag = X509RevocationFlag.ExcludeRoot;
          chain.ChainPolicy.UrlRetrievalTimeout = TimeSpan.FromSeconds(10);
          // Requires the TLS server authentication extended key usage on the chain.
          chain.ChainPolicy.ApplicationPolicy.Add(new System.Security.Cryptography.Oid("1.3.6.1.5.5.7.3.1"));
          chain.ChainPolicy.ExtraStore.Add(root);
          if (suppliedChain != null) foreach (X509ChainElement part in suppliedChain.ChainElements) chain.ChainPolicy.ExtraStore.Add(part.Certificate);
          // With revocation on, Build is not called here and built is taken as true, so the status
          // checks below decide alone.
          bool built = revocation || chain.Build(leaf), untrustedRoot = false;
          foreach (X509ChainStatus status in chain.ChainStatus) {
            // UntrustedRoot is expected for a private root and skipped, since the pinned-anchor
            // check replaces system trust; any other status refuses.
            if (status.Status == X509ChainStatusFlags.UntrustedRoot) { untrustedRoot = true; continue; }
            if (status.Status != X509ChainStatusFlags.NoError) return false;
          }
          if (!built && !untrustedRoot) return false;
          // At least two elements means a leaf plus a root, so the root itself can't be presented
          // as the server certificate.
          if (chain.ChainElements.Count < 2) return false;
          X509Certificate2 anchor = chain.ChainElements[chain.ChainElements.Count - 1].Certificate;
          if (!SameCertificate(anchor, root)) return false;
          DateTime now = DateTime.UtcNow;
          // Every element, not just the leaf, must be inside its validity period at the current
          // UTC time.
          foreach (X509ChainElement element in chain.ChainElements) if (now < element.Certificate.NotBefore.ToUniversalTime() || now > element.Certificate.NotAfter.ToUniversalTime()) return false;
          return true;
        }
      } catch (System.Security.Cryptography.CryptographicException) { return false; } catch (ArgumentException) { return false; } catch (IOException) { return false; } catch (WebException) { return false; }
    }
    /// <summary>
    /// Compares the DER bytes of both certificates; unequal lengths return early.
    /// </summary>
    static bool SameCertificate(X509Certificate2 left, X509Certificate2 right) {
      byte[] a = left.RawData, b = right.RawData;
      if (a.Length != b.Length) return false;
      int diff = 0;
      // The length is already public; avoid the first differing byte.
      for (int i = 0; i < a.Length; i++) diff |= a[i] ^ b[i];
      return diff == 0;
    }
    internal static string ConnectionError(Exception error) {
      // Walks inner exceptions so that a trust failure wrapped in another exception is still
      // recognised; otherwise the outer message is shown.
      for (Exception walk = error; walk != null; walk = walk.InnerException) {
        WebException web = walk as WebException;
        if (web != null && (web.Status == WebExceptionStatus.TrustFailure || web.Status == WebExceptionStatus.SecureChannelFailure)) return "Cannot verify the GARTEDOR server. Check this PC's date and time and ask your technician for the latest support program. The connection was blocked for your protection.";
      }
      return "Unable to connect: " + error.Message;
    }
  }
}
