/*
 * Drives the mobile signature, archive, conversion and formal document calls of a MideViaClientAPI
 * from StandIn.Client(). Mobile signatures are checked outside the client: Verifies takes the
 * certificate the service returns and checks the signature over the original data. Most calls come
 * in two forms that are compared. One form throws DorlaRexException with an error code when
 * refused. The other returns a response whose isResult is false and whose status code carries the
 * same value.
 */
using System;
using System.Collections;
using System.IO;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using DorlaRex;
using DorlaRex.Api;
using DorlaRex.Domain;
using iTextSharp.text.pdf;
using Xunit;

namespace Security.Tests
{
    /// <summary>Mobile signature, archive, conversion and formal documents through the stand-in.</summary>
    public class MideViaServicesTests
    {
        private const string Phone = "+905550000001";
        private readonly MideViaClientAPI client = StandIn.Client();

        private static bool Verifies(string certificate, byte[] data, string signature, HashAlgorithmName hash)
        {
            // Takes the RSA public key from the Base64 DER certificate. VerifyData hashes the data
            // itself with the given algorithm, so the signature must be over the raw bytes with
            // PKCS#1 v1.5 padding.
            RSA key = (RSA)new X509Certificate2(Convert.FromBase64String(certificate)).PublicKey.Key;
            return key.VerifyData(data, Convert.FromBase64String(signature), hash, RSASignaturePadding.Pkcs1);
        }

        [Fact]
        public void QueryMobileCertificate_GivesThePhonesCertificateAndAlgorithms()
        {
            // The three query forms must agree on the certificate bytes. The reference form also
            // reports the supported digests: SHA-256 yes, SHA-512 no.
            QueryCertificateResponse reference = client.queryMobileSignCertificateReference(Phone, "Operator");
            QueryCertificateResponse query = client.queryMobileSignCertificate(Phone, "Operator");
            Assert.Contains(Phone, reference.getMobileSignCertificate().getSubject());
            Assert.True(reference.isAlgorithmSupported(DigestAlgorithm.SHA256));
            Assert.False(reference.isAlgorithmSupported(DigestAlgorithm.SHA512));
            Assert.Equal(reference.getMobileSignCertificate().getCertificate(), query.getMobileSignCertificate().getCertificate());
            Assert.Equal(query.getMobileSignCertificate().getCertificate(), client.queryMobileSignCertificateRef(Phone, "Operator").getCertificate());
        }

        [Fact]
        public void MobileSign_GivesASignatureTheCertificateVerifies_AndRefusesALongTimeOut()
        {
            byte[] data = Encoding.UTF8.GetBytes("sign on the phone");
            // The data is sent Base64-encoded with timeout argument 60 and SHA-256, and the same
            // request object goes to both mobileSignature and mobileSign.
            MobileSignRequest request = new MobileSignRequest(Phone, "Operator", "Please sign", Convert.ToBase64String(data), 60, DigestAlgorithm.SHA256);
            request.setLogDescription("test");
            MobileSignResponse thrown = client.mobileSignature(request);
            MobileSignResponse answered = client.mobileSign(request);
            Assert.True(Verifies(thrown.getCertificate(), data, thrown.getSignature(), HashAlgorithmName.SHA256));
            Assert.True(Verifies(answered.getCertificate(), data, answered.getSignature(), HashAlgorithmName.SHA256));

            // Once the client read timeout is 30000, the same request is refused: mobileSignature
            // throws with code "100", while mobileSign returns a failed response carrying the same
            // code.
            client.setMideViaReadTimeout(30000);
            Assert.Equal("100", Assert.Throws<DorlaRexException>(() => client.mobileSignature(request)).getErrorCode());
            MobileSignResponse refused = client.mobileSign(request);
            Assert.False(refused.isResult());
            Assert.Equal("100", refused.getStatusCode());
        }

        [Fact]
        public void AddMobileCertificate_ThenGetMobileCertificate_GivesItBack_ARefusedOneThrows()
        {
            string certificate = client.queryMobileSignCertificate(Phone, "Operator").getMobileSignCertificate().getCertificate();
            // A number that was never registered gives null, not an exception.
            Assert.Null(client.getMobileSignCertificate("05550000099"));
            client.addMobileSignCertificate("05550000002", certificate, 0);
            Assert.Equal(certificate, client.getMobileSignCertificate("05550000002").getCertificate());

            // Base64 that does not decode to a certificate is refused with error code "22", and
            // nothing is stored for that number.
            Assert.Equal("22", Assert.Throws<DorlaRexException>(() => client.addMobileSignCertificate("05550000003", "bm27KQRrE4TdiGxrzDFavIF=", 0)).getErrorCode());
            Assert.Null(client.getMobileSignCertificate("05550000003"));

            // An organization name with a comma in it.
            string withComma = Convert.ToBase64String(StandIn.Server.Pki.Issue("CN=Ayşe Yılmaz, O=Ar-Ge\\, Satış, C=TR", StandIn.Server.Pki.NewKeyPair().Public, DateTime.UtcNow.AddYears(1)).GetEncoded());
            // The issued DN holds an escaped comma inside the organization. Parsing must split
            // only on unescaped commas, so the full name comes from the CN alone and the
            // organization keeps its comma.
            client.addMobileSignCertificate("05550000004", withComma, 0);
            MobileSignCertificate registered = client.getMobileSignCertificate("05550000004");
            registered.parseCertificate(registered.getCertificate());
            Assert.Equal("Ayşe Yılmaz", registered.getFullName());
            Assert.Contains("Ar-Ge, Satış", registered.getOrganization());
        }

        [Fact]
        public void ArchiveSignature_ThenRetrieve_GivesTheSameBytes_UnknownPathNull()
        {
            string file = Path.GetTempFileName();
            byte[] data = { 1, 2, 3, 0, 255 };
            File.WriteAllBytes(file, data);
            // The archive path holds & and /, and the data holds 0 and 255. The retrieved stream,
            // read back through PdfSigner.streamToByteArray, must match the file byte for byte.
            client.archiveSignature(new FileInfo(file), "meta", "R&D/2026/a.p7s");
            Assert.Equal(data, DorlaRex.Pdf.PdfSigner.streamToByteArray(client.retrieveArchivedSignature("R&D/2026/a.p7s")));
            Assert.Null(client.retrieveArchivedSignature("archive/none.p7s"));
            // Archiving a file that does not exist throws with error code "api-00".
            Assert.Equal("api-00", Assert.Throws<DorlaRexException>(() => client.archiveSignature(new FileInfo(file + ".missing"), "meta", "R&D/2026/b.p7s")).getErrorCode());
        }

        private static string PdfText(byte[] pdf)
        {
            // Decodes the raw content stream of page 1 as ASCII, so the asserts only find text
            // that is written there unencoded.
            return Encoding.ASCII.GetString(new PdfReader(pdf).GetPageContent(1));
        }

        [Fact]
        public void Conversion_WritesAPdfNamingEachFile_RefusedConversionFalse()
        {
            string file = Path.Combine(Path.GetTempPath(), "letter-" + Guid.NewGuid().ToString("N") + ".txt");
            File.WriteAllText(file, "Dear reader");
            MemoryStream fromFiles = new MemoryStream();
            // convertFiles takes FileInfo items in a non-generic ArrayList and writes one PDF to
            // the stream. The page must show both the file's name and its text.
            Assert.True(client.convertFiles(new ArrayList { new FileInfo(file) }, fromFiles).isResult());
            Assert.Contains(Path.GetFileName(file), PdfText(fromFiles.ToArray()));
            Assert.Contains("Dear reader", PdfText(fromFiles.ToArray()));

            MemoryStream fromStreams = new MemoryStream();
            ArrayList streams = new ArrayList { new MemoryStream(Encoding.UTF8.GetBytes("first text")), new MemoryStream(new byte[] { 0, 1, 2 }) };
            // Each stream is paired with the name at the same index, and binary input still gets
            // its name on the page.
            Assert.True(client.convertStreams(streams, new ArrayList { "first.txt", "second.bin" }, fromStreams, MideViaClientAPI.CONVERSION_OPTION_PDF, null).isResult());
            string text = PdfText(fromStreams.ToArray());
            Assert.Contains("first.txt", text);
            Assert.Contains("second.bin", text);

            // A request for the SWF option is refused with status "40" instead of an exception.
            ConversionResponse refused = client.convertStreams(new ArrayList { new MemoryStream(new byte[1]) }, new ArrayList { "a.txt" }, new MemoryStream(), MideViaClientAPI.CONVERSION_OPTION_SWF, null);
            Assert.False(refused.isResult());
            Assert.Equal("40", refused.getStatusCode());
        }

        [Fact]
        public void FormalDocuments_AddModifyRemove_RefuseATakenReference()
        {
            // A fresh GUID keeps the reference unique across runs, so the second add fails only
            // because of this test's own first add. The & and / test how references with these
            // characters are handled.
            string reference = "Ar-Ge & Satış/" + Guid.NewGuid().ToString("N");
            FormalDocument document = new FormalDocument();
            document.setDocumentReference(reference);
            document.setDescription("A formal letter");
            document.setNumber("1");
            document.setConfidentiality("normal");
            document.setPriority("high");
            document.setEntryOwner("tester");
            document.setDate(DateTime.Now);
            Assert.True(client.addDocument(document).isResult());
            DocumentResponse taken = client.addDocument(document);
            Assert.False(taken.isResult());
            // Adding a document under a reference that is already taken returns status "51".
            Assert.Equal("51", taken.getStatusCode());

            document.setDescription("Changed");
            // Modify and remove find the document by the same reference it was added under.
            Assert.True(client.modifyDocument(reference, document).isResult());
            Assert.True(client.removeDocument(reference).isResult());
        }
    }
}
