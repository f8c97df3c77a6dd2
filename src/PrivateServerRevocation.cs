using System;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.X509;

namespace LanleNia {
  /// <summary>
  /// Revocation for the private device endpoint, checked against the private root's own CRL rather
  /// than any online lookup.
  /// </summary>
  static class PrivateServerRevocation {
    static readonly object gate = new object();
    static byte[] cached;
    static DateTime nextUpdate;

    /// <summary>
    /// The CRL from the public manager, kept until its next update.
    /// </summary>
    internal static byte[] Current() {
      lock (gate) if (cached != null && DateTime.UtcNow < nextUpdate) return cached;
      var request = (HttpWebRequest)WebRequest.Create("https://manager.example/api/device/crl");
      request.AllowAutoRedirect = false; request.Timeout = 10000; request.ReadWriteTimeout = 10000;
      using (var response = (HttpWebResponse)request.GetResponse())
      using (var input = response.GetResponseStream())
      using (var data = new MemoryStream()) {
        if (response.StatusCode != HttpStatusCode.OK) throw new WebException("Revocation list unavailable");
        var buffer = new byte[65536]; int count;
        while ((count = input.Read(buffer, 0, buffer.Length)) > 0) { data.Write(buffer, 0, count); if (data.Length > 1024 * 1024) throw new IOException("Revocation list too large"); }
        var list = data.ToArray();
        var crl = new X509CrlParser().ReadCrl(list);
        if (crl == null || crl.NextUpdate == null) throw new CryptographicException("Invalid revocation list");
        lock (gate) { cached = list; nextUpdate = crl.NextUpdate.Value.ToUniversalTime(); }
        return list;
      }
    }

    /// <summary>
    /// Refuses a CRL that is not the root's, not current or that lists the leaf; then builds the
    /// chain with the root as the only extra certificate and no online revocation.
    /// </summary>
    internal static X509Chain Build(X509Certificate2 leaf, X509Certificate2 root, byte[] list) {
      var authority = DotNetUtilities.FromX509Certificate(root);
      X509Crl crl;
      try {
        crl = new X509CrlParser().ReadCrl(list);
        if (crl == null || !crl.IssuerDN.Equivalent(authority.SubjectDN)) throw new CryptographicException("Revocation list of another authority");
        crl.Verify(authority.GetPublicKey());
      } catch (GeneralSecurityException error) { throw new CryptographicException("Revocation list not signed by the private root", error); }
      var now = DateTime.UtcNow;
      if (crl.ThisUpdate.ToUniversalTime() > now.AddMinutes(5) || crl.NextUpdate == null || crl.NextUpdate.Value.ToUniversalTime() < now) throw new CryptographicException("Revocation list is not current");
      if (crl.IsRevoked(DotNetUtilities.FromX509Certificate(leaf))) throw new CryptographicException("Server certificate revoked");
      var chain = new X509Chain();
      chain.ChainPolicy.ExtraStore.Add(root);
      chain.ChainPolicy.RevocationMode = X509RevocationMode.NoCheck;
      chain.Build(leaf);
      return chain;
    }
  }
}
