// Part of the MideVia stand-in server: its own test PKI. The root CA (key and certificate in pki/,
// test data only) issues the TSA certificate made at start, signs OCSP responses and CRLs, and
// checks certificates against its revocation list.
using System;
using System.Collections.Generic;
using System.IO;
using Org.BouncyCastle.Asn1;
using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Crypto.Operators;
using Org.BouncyCastle.Math;
using Org.BouncyCastle.Ocsp;
using Org.BouncyCastle.OpenSsl;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.Tsp;
using Org.BouncyCastle.X509;
using DorlaRex.Domain.Verification;
using NetCertificate = System.Security.Cryptography.X509Certificates.X509Certificate;

namespace MideViaStandIn
{
    public class TestPki
    {
        public static readonly string TsaPolicy = "1.3.6.1.4.1.99999.1.1";
        private readonly SecureRandom random = new SecureRandom();
        private readonly Dictionary<BigInteger, DateTime> revoked = new Dictionary<BigInteger, DateTime>();

        public X509Certificate CaCertificate { get; private set; }
        public AsymmetricKeyParameter CaKey { get; private set; }
        public X509Certificate TsaCertificate { get; private set; }
        public AsymmetricKeyParameter TsaKey { get; private set; }

        public TestPki(string folder)
        {
            CaCertificate = (X509Certificate)ReadPem(Path.Combine(folder, "ca.pem"));
            CaKey = (AsymmetricKeyParameter)ReadPem(Path.Combine(folder, "ca-key.pem"));
            AsymmetricCipherKeyPair tsa = NewKeyPair();
            TsaKey = tsa.Private;
            TsaCertificate = Issue("CN=MideVia Stand-in TSA, O=MideVia Stand-in, C=TR", tsa.Public, DateTime.UtcNow.AddYears(5),
                new X509Extension(true, new DerOctetString(new ExtendedKeyUsage(KeyPurposeID.id_kp_timeStamping))));
        }

        private static object ReadPem(string path)
        {
            using (TextReader reader = File.OpenText(path))
            {
                return new PemReader(reader).ReadObject();
            }
        }

        public AsymmetricCipherKeyPair NewKeyPair()
        {
            RsaKeyPairGenerator generator = new RsaKeyPairGenerator();
            generator.Init(new KeyGenerationParameters(random, 2048));
            return generator.GenerateKeyPair();
        }

        /// <summary>A certificate for the key, issued by the CA, valid from now.</summary>
        public X509Certificate Issue(string subject, AsymmetricKeyParameter publicKey, DateTime notAfter, X509Extension extendedKeyUsage = null)
        {
            X509V3CertificateGenerator generator = new X509V3CertificateGenerator();
            generator.SetSerialNumber(new BigInteger(64, random));
            generator.SetIssuerDN(CaCertificate.SubjectDN);
            generator.SetSubjectDN(new X509Name(subject));
            generator.SetNotBefore(DateTime.UtcNow.AddMinutes(-5));
            generator.SetNotAfter(notAfter);
            generator.SetPublicKey(publicKey);
            generator.AddExtension(X509Extensions.KeyUsage, true, new KeyUsage(KeyUsage.DigitalSignature | KeyUsage.NonRepudiation));
            if (extendedKeyUsage != null)
            {
                generator.AddExtension(X509Extensions.ExtendedKeyUsage, extendedKeyUsage.IsCritical, extendedKeyUsage.GetParsedValue());
            }
            return generator.Generate(new Asn1SignatureFactory("SHA256WithRSA", CaKey, random));
        }

        public void Revoke(BigInteger serial)
        {
            lock (revoked)
            {
                revoked[serial] = DateTime.UtcNow.AddSeconds(-1);
            }
        }

        private bool IsRevoked(BigInteger serial, out DateTime date)
        {
            lock (revoked)
            {
                return revoked.TryGetValue(serial, out date);
            }
        }

        public X509Crl Crl()
        {
            X509V2CrlGenerator generator = new X509V2CrlGenerator();
            generator.SetIssuerDN(CaCertificate.SubjectDN);
            generator.SetThisUpdate(DateTime.UtcNow.AddMinutes(-1));
            generator.SetNextUpdate(DateTime.UtcNow.AddDays(1));
            lock (revoked)
            {
                foreach (KeyValuePair<BigInteger, DateTime> entry in revoked)
                {
                    generator.AddCrlEntry(entry.Key, entry.Value, CrlReason.KeyCompromise);
                }
            }
            return generator.Generate(new Asn1SignatureFactory("SHA256WithRSA", CaKey, random));
        }

        /// <summary>An OCSP response signed by the CA for the certificate: good, revoked when listed, or unknown when the CA did not issue it.</summary>
        public OcspResp Ocsp(X509Certificate certificate)
        {
            BasicOcspRespGenerator generator = new BasicOcspRespGenerator(new RespID(CaCertificate.SubjectDN));
            CertificateID id = new CertificateID(Org.BouncyCastle.Asn1.Oiw.OiwObjectIdentifiers.IdSha1.Id, CaCertificate, certificate.SerialNumber);
            DateTime date;
            CertificateStatus status = !IssuedByCa(certificate) ? new UnknownStatus()
                : IsRevoked(certificate.SerialNumber, out date) ? new RevokedStatus(date, CrlReason.KeyCompromise) : CertificateStatus.Good;
            generator.AddResponse(id, status, DateTime.UtcNow, DateTime.UtcNow.AddDays(1), null);
            BasicOcspResp basic = generator.Generate(new Asn1SignatureFactory("SHA256WithRSA", CaKey, random), new[] { CaCertificate }, DateTime.UtcNow);
            return new OCSPRespGenerator().Generate(OcspRespStatus.Successful, basic);
        }

        /// <summary>A timestamp token over the SHA-256 hash of the data.</summary>
        public TimeStampToken Timestamp(byte[] data)
        {
            byte[] hash = DigestUtilities.CalculateDigest("SHA-256", data);
            TimeStampRequestGenerator requestGenerator = new TimeStampRequestGenerator();
            requestGenerator.SetCertReq(true);
            TimeStampRequest request = requestGenerator.Generate(TspAlgorithms.Sha256, hash);
            TimeStampTokenGenerator generator = new TimeStampTokenGenerator(TsaKey, TsaCertificate, TspAlgorithms.Sha256, TsaPolicy);
            generator.SetCertificates(Org.BouncyCastle.Utilities.Collections.CollectionUtilities.CreateStore(new[] { TsaCertificate }));
            return generator.Generate(request, new BigInteger(64, random), DateTime.UtcNow);
        }

        /// <summary>
        /// Valid when it chains to the CA, is within its validity at the date, and is not revoked;
        /// the revocation result is from the CA's own OCSP answer.
        /// </summary>
        public CertificateVerificationResult Verify(X509Certificate certificate, DateTime date)
        {
            CertificateVerificationResult result = new CertificateVerificationResult(ToNet(certificate), date.ToLocalTime());
            result.getCaCertificates().Add(ToNet(CaCertificate));
            CertificateRevocationResult revocation = new CertificateRevocationResult(ToNet(certificate), date.ToLocalTime());
            revocation.setRevocationType(CertificateRevocationResult.REV_TYPE_OCSP);
            revocation.setRevocationCertificate(ToNet(CaCertificate));
            revocation.setRevocationData(Ocsp(certificate).GetEncoded());
            DateTime revokedAt;
            if (IsRevoked(certificate.SerialNumber, out revokedAt))
            {
                revocation.setStatus(CertificateRevocationResult.REV_REVOKED);
                revocation.setRevocationDate(revokedAt.ToLocalTime());
            }
            else
            {
                revocation.setStatus(CertificateRevocationResult.REV_GOOD);
            }
            result.setCertificateRevocationResult(revocation);
            result.setStatus(CertificateVerificationResult.CERT_VALID);
            if (!IssuedByCa(certificate))
            {
                result.setStatus(CertificateVerificationResult.CERT_INVALID);
                result.getErrors().Add(new VerificationError("cv-01", "Certificate does not chain to a trusted CA"));
            }
            if (!certificate.IsValid(date))
            {
                result.setStatus(CertificateVerificationResult.CERT_INVALID);
                result.getErrors().Add(new VerificationError("cv-02", "Certificate is not within its validity at " + date.ToString("u")));
            }
            return result;
        }

        private bool IssuedByCa(X509Certificate certificate)
        {
            try
            {
                certificate.Verify(CaCertificate.GetPublicKey());
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        public static NetCertificate ToNet(X509Certificate certificate)
        {
            return new NetCertificate(certificate.GetEncoded());
        }
    }
}
