/*
 * Builds a throwaway PKI with BouncyCastle: a root, a leaf for devices.manager.example signed by
 * that root, and an unrelated key. Crl makes CRLs with a chosen signer and next-update, optionally
 * revoking the leaf. PrivateServerRevocation.Build takes leaf, root and CRL as .NET certificates
 * and must return a two-element chain or throw CryptographicException. The last test hands
 * ServerTrust.DeviceEndpoint identity dictionaries of server, device server and base64 authority.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Crypto.Operators;
using Org.BouncyCastle.Math;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.X509;
using Xunit;

namespace LanleNia.Tests {
  /// <summary>
  /// The private root's CRL and the checks on the device endpoint an enrollment names.
  /// </summary>
  public class TrustTests {
    /// <summary>
    /// One generator supplies both the keys and the serial numbers.
    /// </summary>
    static readonly SecureRandom Random = new SecureRandom();
    /// <summary>
    /// 2048-bit RSA pairs, made once when the class is first used.
    /// </summary>
    static readonly AsymmetricCipherKeyPair RootKey = Key(), LeafKey = Key(), OtherKey = Key();
    static readonly X509Name RootName = new X509Name("CN=Test Device Root");
    /// <summary>
    /// Both certificates name RootName as issuer and are signed by RootKey, so the root is
    /// self-signed.
    /// </summary>
    static readonly Org.BouncyCastle.X509.X509Certificate Root = Issue(RootName, RootKey.Public, true), Leaf = Issue(new X509Name("CN=devices.manager.example"), LeafKey.Public, false);

    static AsymmetricCipherKeyPair Key() { var generator = new RsaKeyPairGenerator(); generator.Init(new KeyGenerationParameters(Random, 2048)); return generator.GenerateKeyPair(); }
    static Org.BouncyCastle.X509.X509Certificate Issue(X509Name subject, AsymmetricKeyParameter key, bool authority) {
      var generator = new X509V3CertificateGenerator();
      // The serial is random in 1..int.MaxValue-1. The leaf's serial is the one a CRL can revoke.
      generator.SetSerialNumber(BigInteger.ValueOf(Random.Next(1, int.MaxValue)));
      generator.SetIssuerDN(RootName); generator.SetSubjectDN(subject);
      // Valid from a day ago to 30 days ahead, so the certificates are current when the tests run.
      generator.SetNotBefore(DateTime.UtcNow.AddDays(-1)); generator.SetNotAfter(DateTime.UtcNow.AddDays(30));
      generator.SetPublicKey(key);
      if (authority) {
        // A critical CA flag with path length 0: the root may sign end certificates but no
        // intermediate CA.
        generator.AddExtension(X509Extensions.BasicConstraints, true, new BasicConstraints(0));
        // The root signs both certificates and CRLs, so it needs both usages.
        generator.AddExtension(X509Extensions.KeyUsage, true, new KeyUsage(KeyUsage.KeyCertSign | KeyUsage.CrlSign));
      }
      // Every certificate is signed by RootKey, whatever its subject.
      return generator.Generate(new Asn1SignatureFactory("SHA256WITHRSA", RootKey.Private));
    }
    static byte[] Crl(AsymmetricKeyParameter signer, int nextUpdateDays, bool listLeaf = false) {
      var generator = new X509V2CrlGenerator();
      generator.SetIssuerDN(RootName);
      // thisUpdate is two days back. A negative nextUpdateDays makes the CRL already stale, so -1
      // means it expired a day ago.
      generator.SetThisUpdate(DateTime.UtcNow.AddDays(-2));
      generator.SetNextUpdate(DateTime.UtcNow.AddDays(nextUpdateDays));
      // Revokes the leaf an hour ago with reason KeyCompromise.
      if (listLeaf) generator.AddCrlEntry(Leaf.SerialNumber, DateTime.UtcNow.AddHours(-1), CrlReason.KeyCompromise);
      // The issuer name always says root while the signer varies, so the foreign case differs only
      // in its signature.
      return generator.Generate(new Asn1SignatureFactory("SHA256WITHRSA", signer)).GetEncoded();
    }
    /// <summary>
    /// Re-encodes to DER so .NET can load the certificate.
    /// </summary>
    static X509Certificate2 Dotnet(Org.BouncyCastle.X509.X509Certificate certificate) { return new X509Certificate2(certificate.GetEncoded()); }
    static X509Chain Build(byte[] crl) { return PrivateServerRevocation.Build(Dotnet(Leaf), Dotnet(Root), crl); }

    [Fact]
    public void CurrentCrlOfTheRootBuildsTheChainToIt() {
      using (var chain = Build(Crl(RootKey.Private, 7))) {
        // Two elements: the leaf, then the root.
        Assert.Equal(2, chain.ChainElements.Count);
        Assert.Equal(Root.GetEncoded(), chain.ChainElements[1].Certificate.RawData);
      }
    }

    [Fact]
    public void RefusesListedLeafStaleOrForeignCrl() {
      // The CRL revokes the leaf.
      Assert.Throws<CryptographicException>(() => Build(Crl(RootKey.Private, 7, listLeaf: true)));
      // The CRL's next update is past.
      Assert.Throws<CryptographicException>(() => Build(Crl(RootKey.Private, -1)));
      // The CRL is signed by a key other than the root's.
      Assert.Throws<CryptographicException>(() => Build(Crl(OtherKey.Private, 7)));
    }

    [Fact]
    public void DeviceEndpointRefusesOtherServersAndBadAuthorities() {
      Func<string, string, Org.BouncyCastle.X509.X509Certificate, Dictionary<string, object>> identity = (server, devices, authority) =>
        new Dictionary<string, object> { { "server", server }, { "device_server", devices }, { "server_ca", Convert.ToBase64String(authority.GetEncoded()) } };
      Assert.Throws<InvalidDataException>(() => ServerTrust.DeviceEndpoint(identity("https://other.example", "https://devices.manager.example", Root)));
      // The device server is not under the manager's host.
      Assert.Throws<InvalidDataException>(() => ServerTrust.DeviceEndpoint(identity("https://manager.example", "https://devices.other.example", Root)));
      // The authority given is the leaf, which is not a CA.
      Assert.Throws<InvalidDataException>(() => ServerTrust.DeviceEndpoint(identity("https://manager.example", "https://devices.manager.example", Leaf)));
    }
  }
}
