// Stand-in for Mono builds only: Mono has no working CertificateRequest (see ../shared/NOTES.md),
// so this one holds just the members LanleNia calls and hands the work to BouncyCastle.
using System;
using Org.BouncyCastle.Asn1;
using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Operators;
using Org.BouncyCastle.Math;
using Org.BouncyCastle.Pkcs;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.X509;

namespace System.Security.Cryptography.X509Certificates {
  sealed class CertificateRequest {
    readonly X509Name subject;
    readonly RSA key;
    readonly string algorithm;

    public CertificateRequest(string subjectName, RSA key, HashAlgorithmName hashAlgorithm, RSASignaturePadding padding) {
      if (padding != RSASignaturePadding.Pkcs1) throw new PlatformNotSupportedException("Only PKCS#1 signatures");
      subject = new X509Name(subjectName);
      this.key = key;
      algorithm = hashAlgorithm.Name + "WITHRSA";
    }

    public byte[] CreateSigningRequest() {
      var pair = DotNetUtilities.GetRsaKeyPair(key);
      return new Pkcs10CertificationRequest(new Asn1SignatureFactory(algorithm, pair.Private), subject, pair.Public, new DerSet()).GetEncoded();
    }

    public X509Certificate2 CreateSelfSigned(DateTimeOffset notBefore, DateTimeOffset notAfter) {
      var pair = DotNetUtilities.GetRsaKeyPair(key);
      var generator = new X509V3CertificateGenerator();
      generator.SetSerialNumber(new BigInteger(64, new SecureRandom()).Add(BigInteger.One));
      generator.SetIssuerDN(subject);
      generator.SetSubjectDN(subject);
      generator.SetNotBefore(notBefore.UtcDateTime);
      generator.SetNotAfter(notAfter.UtcDateTime);
      generator.SetPublicKey(pair.Public);
      using (var certificate = new X509Certificate2(generator.Generate(new Asn1SignatureFactory(algorithm, pair.Private)).GetEncoded()))
        return certificate.CopyWithPrivateKey(key);
    }
  }
}
