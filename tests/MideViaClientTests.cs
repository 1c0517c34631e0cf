/*
 * Exercises a MideViaClientAPI from StandIn.Client() against the server's PKI: login and logout,
 * certificate verification with revocation, OCSP and CRL queries, and timestamping. The
 * [Collection("token")] attribute puts these tests in the same xUnit collection as PdfTests, so
 * the two classes never run their tests in parallel. One DER certificate from the shared token
 * folder is read once and reused by every test, always sent Base64-encoded.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using DorlaRex.Api;
using DorlaRex.Domain;
using DorlaRex.Domain.Verification;
using Org.BouncyCastle.Ocsp;
using Org.BouncyCastle.Tsp;
using Org.BouncyCastle.X509;
using Xunit;
using SignatureVerificationResult = DorlaRex.Domain.Verification.SignatureVerificationResult;

namespace Security.Tests
{
    [Collection("token")]
    public class MideViaClientTests
    {
        /// <summary>
        /// Read once, when the type is first used, from the ca folder of the shared token.
        /// </summary>
        private static readonly byte[] TokenCertificate = File.ReadAllBytes(Path.Combine(TestToken.Shared.Folder, "ca", "cert.der"));
        private readonly MideViaClientAPI client = StandIn.Client();

        [Fact]
        public void Login_RightPasswordTrue_WrongPasswordFalse()
        {
            // A second client built with false is used so that a wrong password can be tried
            // first. The true result that follows shows a failed login does not block a later
            // correct one.
            MideViaClientAPI other = StandIn.Client(false);
            Assert.False(other.login(StandIn.User, "wrong"));
            Assert.True(other.login(StandIn.User, StandIn.Password));
        }

        [Fact]
        public void CallAfterLogout_LogsInAgainThroughCheckLogin()
        {
            Assert.True(client.logout());
            // After logout the OCSP query must still succeed with status "0", which shows the
            // client logs in again by itself before the call.
            OcspResponse response = client.queryOCSP(Convert.ToBase64String(TokenCertificate));
            Assert.Equal("0", response.getStatusCode());
        }

        [Fact]
        public void VerifyCertificate_TokenCertificateValidWithChain_RevokedOneRevoked()
        {
            CertificateVerificationResult valid = client.verifyCertificate(Convert.ToBase64String(TokenCertificate), DateTime.MinValue);
            Assert.Equal(CertificateVerificationResult.CERT_VALID, valid.getStatus());
            Assert.Single(valid.getCaCertificates());

            // Issues a fresh certificate valid for one day and revokes its serial at the PKI.
            // Verifying it at the current time must then report it as revoked and the overall
            // status as invalid.
            X509Certificate revoked = StandIn.Server.Pki.Issue("CN=Revoked", StandIn.Server.Pki.NewKeyPair().Public, DateTime.UtcNow.AddDays(1));
            StandIn.Server.Pki.Revoke(revoked.SerialNumber);
            CertificateVerificationResult result = client.verifyCertificate(Convert.ToBase64String(revoked.GetEncoded()), DateTime.Now);
            Assert.Equal(CertificateRevocationResult.REV_REVOKED, result.getCertificateRevocationResult().getStatus());
            Assert.Equal(CertificateVerificationResult.CERT_INVALID, result.getStatus());
            // Round trip: parsing the XML form back and encoding it again must give the same text.
            Assert.Equal(result.toXMLEncoded(), new CertificateVerificationResult(result.toXMLEncoded()).toXMLEncoded());
        }

        [Fact]
        public void QueryOcspAndCrl_GiveResponsesForTheCertificate_OcspUnknownForOneTheCaDidNotSign()
        {
            X509Certificate certificate = new X509CertificateParser().ReadCertificate(TokenCertificate);
            BasicOcspResp ocsp = (BasicOcspResp)new OcspResp(Convert.FromBase64String(client.queryOCSP(Convert.ToBase64String(TokenCertificate)).getOcspResponse())).GetResponseObject();
            Assert.Equal(certificate.SerialNumber, ocsp.Responses[0].GetCertID().SerialNumber);
            // BouncyCastle returns null from GetCertStatus for a good status, so null means the
            // token certificate is not revoked.
            Assert.Null(ocsp.Responses[0].GetCertStatus());
            byte[] forged = (byte[])TokenCertificate.Clone();
            // The last byte of a DER certificate lies in its signature value, so flipping its
            // lowest bit gives a certificate the CA did not sign. OCSP must then answer
            // UnknownStatus.
            forged[forged.Length - 1] ^= 1;
            BasicOcspResp unknown = (BasicOcspResp)new OcspResp(Convert.FromBase64String(client.queryOCSP(Convert.ToBase64String(forged)).getOcspResponse())).GetResponseObject();
            Assert.IsType<UnknownStatus>(unknown.Responses[0].GetCertStatus());

            // The CRL returned for the certificate must come from the certificate's own issuer.
            X509Crl crl = new X509CrlParser().ReadCrl(Convert.FromBase64String(client.queryCRL(Convert.ToBase64String(TokenCertificate), null).getCrlResponse()));
            Assert.Equal(certificate.IssuerDN, crl.IssuerDN);
        }

        [Fact]
        public void Timestamps_CoverTheDataSent_AndVerifyOnlyForIt()
        {
            byte[] data = Encoding.UTF8.GetBytes("stamp me");
            byte[] hash = SHA256.Create().ComputeHash(data);
            TimestampResponse plain = client.timestamp(new MemoryStream(data), null);
            TimestampResponse document = client.requestTimestamp(data, true);
            // The message imprint in each token must equal the SHA-256 of the data, both for the
            // stream form and for requestTimestamp with the raw bytes.
            Assert.Equal(hash, new TimeStampToken(new Org.BouncyCastle.Cms.CmsSignedData(plain.getTimestamp())).TimeStampInfo.GetMessageImprintDigest());
            Assert.Equal(hash, new TimeStampToken(new Org.BouncyCastle.Cms.CmsSignedData(document.getTimestamp())).TimeStampInfo.GetMessageImprintDigest());

            TimestampVerificationResult valid = client.verifyTimestamp(new MemoryStream(data), new MemoryStream(plain.getTimestamp()), null);
            Assert.True(valid.isValid());
            // A single zero byte is different data, so the same token must not verify against it.
            Assert.False(client.verifyTimestamp(new MemoryStream(new byte[1]), new MemoryStream(plain.getTimestamp()), null).isValid());
        }
    }
}
