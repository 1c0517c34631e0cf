/*
 * Signs the PDF built by MakePdf with PdfSigner and checks the results with PdfVerifier and iText.
 * The checks cover dictionary entries, fonts and images, error codes, certification, PAdES LTV,
 * revisions, CMS extraction and transformSignature. Signing takes two steps in a fixed order.
 * First getDataToSign returns the data to sign, and the token's Sign signs it. Then sign, called
 * on the same PdfSigner, writes the signed PDF and returns its verification result. Sign and
 * CertificateBase64 are not declared here and come from the TokenSession base. The token
 * collection keeps these tests from running alongside MideViaClientTests.
 */
using System;
using System.Collections;
using System.IO;
using System.Linq;
using System.Text;
using DorlaRex;
using DorlaRex.Api;
using DorlaRex.Domain.Verification;
using DorlaRex.Pdf;
using iTextSharp.text;
using iTextSharp.text.pdf;
using Xunit;
using SignatureVerificationResult = DorlaRex.Domain.Verification.SignatureVerificationResult;

namespace Security.Tests
{
    [Collection("token")]
    public class PdfTests : TokenSession
    {
        private readonly MideViaClientAPI client = StandIn.Client();

        /// <summary>A one-page PDF with a signature field "Signature1" and text fields "name" and "city".</summary>
        public static byte[] MakePdf()
        {
            // A plain one-page A4 PDF is written first and then reopened with PdfStamper, because
            // the signature and text fields are added by stamping.
            MemoryStream plain = new MemoryStream();
            Document document = new Document(PageSize.A4);
            PdfWriter.GetInstance(document, plain);
            document.Open();
            document.Add(new Paragraph("A document to sign."));
            document.Close();

            MemoryStream output = new MemoryStream();
            PdfStamper stamper = new PdfStamper(new PdfReader(plain.ToArray()), output);
            // Signature1 spans from (50,600) to (250,680) on page 1.
            stamper.AddSignature("Signature1", 1, 50, 600, 250, 680);
            string[] names = { "name", "city" };
            for (int i = 0; i < names.Length; i++)
            {
                // For i = 0 the field spans y 500 to 530, and for i = 1 it spans y 460 to 490. The
                // two fields sit 40 points apart and do not overlap.
                TextField field = new TextField(stamper.Writer, new Rectangle(50, 500 - 40 * i, 250, 530 - 40 * i), names[i]);
                field.Text = "old " + names[i];
                stamper.AddAnnotation(field.GetTextField(), 1);
            }
            stamper.Close();
            return output.ToArray();
        }

        private PdfSigner NewSigner()
        {
            PdfSigner signer = new PdfSigner(client);
            // Uses the token certificate with SHA-2 and RSA, and setPdfParams picks the existing
            // Signature1 field.
            signer.setSignatureParams(CertificateBase64, MideViaClientAPI.DIGEST_SHA2, MideViaClientAPI.ENCRYPTION_RSA);
            signer.setPdfParams("Signature1", "Signed for the test");
            return signer;
        }

        private byte[] SignPdf(PdfSigner signer, byte[] pdf, out PdfVerificationResult result)
        {
            // sign receives only the signature and the output stream, so the signer must carry
            // what getDataToSign prepared. The two calls have to run in this order on the same
            // signer.
            string dataToSign = signer.getDataToSign(pdf, true);
            MemoryStream output = new MemoryStream();
            result = signer.sign(Sign(dataToSign), output);
            return output.ToArray();
        }

        [Fact]
        public void Sign_IntoANamedFieldWithAppearance_VerifiesValid()
        {
            PdfSigner signer = NewSigner();
            // The four strings fill the signature dictionary, as the asserts below read back. The
            // last slot takes image bytes; null is passed here, and the next test passes a PNG in
            // the same slot.
            signer.setPdfParamsEx("contact@example.org", "Test Signer", "Approval", "Ankara", null);
            PdfVerificationResult result;
            byte[] signed = SignPdf(signer, MakePdf(), out result);

            Assert.Equal(SignatureVerificationResult.VALID, result.getSignatureVerificationResult("Signature1").getStatus());
            PdfReader reader = new PdfReader(signed);
            PdfDictionary dictionary = reader.AcroFields.GetSignatureDictionary("Signature1");
            Assert.Equal("Approval", dictionary.GetAsString(PdfName.Reason).ToString());
            Assert.Equal("Ankara", dictionary.GetAsString(PdfName.Location).ToString());
            Assert.Equal("contact@example.org", dictionary.GetAsString(PdfName.Contactinfo).ToString());
            // A separate PdfVerifier reading the output bytes must agree with the result that sign
            // returned.
            PdfVerificationResult verified = new PdfVerifier(client).verify(signed, MideViaClientAPI.DIGEST_SHA2, false);
            Assert.Equal(SignatureVerificationResult.VALID, verified.getSignatureVerificationResult("Signature1").getStatus());
        }

        private static byte[] Png()
        {
            MemoryStream png = new MemoryStream();
            // A blank 40 by 20 bitmap saved as PNG is used as the signature image.
            using (System.Drawing.Bitmap bitmap = new System.Drawing.Bitmap(40, 20))
            {
                bitmap.Save(png, System.Drawing.Imaging.ImageFormat.Png);
            }
            return png.ToArray();
        }

        [Fact]
        public void Sign_WithFontFileAndImage_AndErrors_Pdf01ForUnknownField_Pdf03ForSmallSize()
        {
            PdfSigner signer = NewSigner();
            // The font file must exist at that path. Its name then appears in the output bytes
            // because the font is embedded.
            signer.setSignatureTextFont("/usr/share/fonts/truetype/dejavu/DejaVuSans.ttf", null, 10);
            signer.setPdfParamsEx("c", "n", "r", "l", Png());
            PdfVerificationResult result;
            byte[] signed = SignPdf(signer, MakePdf(), out result);
            Assert.Equal(SignatureVerificationResult.VALID, result.getSignatureVerificationResult("Signature1").getStatus());
            Assert.Contains("DejaVuSans", Encoding.ASCII.GetString(signed));

            PdfSigner unknown = NewSigner();
            unknown.setPdfParams("NoSuchField", "text");
            // An unknown field is reported by getDataToSign itself, with "pdf-01".
            Assert.Equal("pdf-01", Assert.Throws<DorlaRexException>(() => unknown.getDataToSign(MakePdf(), true)).getErrorCode());

            PdfSigner small = NewSigner();
            // A signature size of 100 makes signing throw "pdf-03".
            small.setSignatureSize(100);
            Assert.Equal("pdf-03", Assert.Throws<DorlaRexException>(() => SignPdf(small, MakePdf(), out result)).getErrorCode());
        }

        [Fact]
        public void Certify_FlattensAndLocksTheFieldsNamed()
        {
            PdfSigner signer = NewSigner();
            Hashtable fields = new Hashtable();
            fields["name"] = "Alice";
            fields["city"] = PdfSigner.FLATTEN_FIELD_SET_READONLY;
            // The asserts show that name, which is given a value, is flattened and no longer a
            // field, while city stays a field marked read-only. The catalog gains a Perms entry
            // for the certification.
            signer.setCertifySignature(true, fields);
            PdfVerificationResult result;
            byte[] signed = SignPdf(signer, MakePdf(), out result);

            Assert.Equal(SignatureVerificationResult.VALID, result.getSignatureVerificationResult("Signature1").getStatus());
            PdfReader reader = new PdfReader(signed);
            Assert.False(reader.AcroFields.Fields.ContainsKey("name"));
            Assert.Equal(PdfFormField.FF_READ_ONLY, reader.AcroFields.GetFieldItem("city").GetMerged(0).GetAsNumber(PdfName.Ff).IntValue & PdfFormField.FF_READ_ONLY);
            Assert.NotNull(reader.Catalog.GetAsDict(PdfName.Perms));
        }

        private byte[] SignLtv(int format, out PdfVerificationResult result)
        {
            PdfSigner signer = NewSigner();
            signer.setExtendedSignatureFormat(format);
            return SignPdf(signer, MakePdf(), out result);
        }

        [Fact]
        public void PadesLtv_AddsDssAndADocumentTimestamp_WithoutTimestampFor2048()
        {
            PdfVerificationResult result;
            // PADES_LTV adds a DSS with at least two certificates and one OCSP response. It also
            // adds a document timestamp, which counts as a second signature, and both signatures
            // must verify.
            byte[] ltv = SignLtv(MideViaClientAPI.PADES_LTV, out result);
            PdfReader reader = new PdfReader(ltv);
            PdfDictionary dss = reader.Catalog.GetAsDict(new PdfName("DSS"));
            Assert.True(dss.GetAsArray(new PdfName("Certs")).Size >= 2);
            Assert.True(dss.GetAsArray(new PdfName("OCSPs")).Size >= 1);
            Assert.Equal(2, reader.AcroFields.GetSignatureNames().Count);
            Assert.Equal(2, result.getSignatureVerificationResults().Count);
            Assert.All(result.getSignatureVerificationResults().Cast<SignatureVerificationResult>(), r => Assert.Equal(SignatureVerificationResult.VALID, r.getStatus()));

            // PADES_LTV_NO_DTS still adds the DSS but no timestamp, so Signature1 is the only
            // signature.
            byte[] noTimestamp = SignLtv(MideViaClientAPI.PADES_LTV_NO_DTS, out result);
            reader = new PdfReader(noTimestamp);
            Assert.NotNull(reader.Catalog.GetAsDict(new PdfName("DSS")));
            Assert.Single(reader.AcroFields.GetSignatureNames());
            Assert.Equal(SignatureVerificationResult.VALID, result.getSignatureVerificationResult("Signature1").getStatus());
        }

        [Fact]
        public void Verify_PlainAndDssDocuments_WithRevisions_InvalidOnceASignedByteChanges()
        {
            PdfVerificationResult result;
            byte[] signed = SignPdf(NewSigner(), MakePdf(), out result);
            PdfVerifier verifier = new PdfVerifier(client);

            PdfVerificationResult plain = verifier.verify(signed, MideViaClientAPI.DIGEST_SHA2, true);
            Assert.Equal(new ArrayList { "Signature1" }, plain.getSignatureFieldNames());
            Assert.Equal(SignatureVerificationResult.VALID, plain.getSignatureVerificationResult("Signature1").getStatus());
            // The revision covered by Signature1 is itself a readable one-page PDF.
            Assert.Equal(1, new PdfReader(PdfSigner.streamToByteArray(plain.getSignedRevision("Signature1"))).NumberOfPages);

            byte[] changed = (byte[])signed.Clone();
            // Flips the 0x20 bit of the letter after the first "/Producer", changing its case
            // inside the signed byte range. The digest then no longer matches.
            changed[Encoding.ASCII.GetString(signed).IndexOf("/Producer") + 1] ^= 0x20;
            Assert.Equal(SignatureVerificationResult.INVALID, verifier.verify(changed, MideViaClientAPI.DIGEST_SHA2, false).getSignatureVerificationResult("Signature1").getStatus());

            byte[] ltv = SignLtv(MideViaClientAPI.PADES_LTV, out result);
            PdfVerificationResult dss = verifier.verify(ltv, MideViaClientAPI.DIGEST_SHA2, false);
            Assert.Equal(2, dss.getSignatureFieldNames().Count);
            Assert.All(dss.getSignatureVerificationResults().Cast<SignatureVerificationResult>(), r => Assert.Equal(SignatureVerificationResult.VALID, r.getStatus()));
            // toXMLEncoded gives only the inner elements, so they are wrapped in a root element
            // before parsing. The field names must survive, compared in any order.
            PdfVerificationResult reread = new PdfVerificationResult("<signature-verification-results>" + dss.toXMLEncoded("") + "</signature-verification-results>");
            Assert.Equal(dss.getSignatureFieldNames().Cast<string>().OrderBy(n => n), reread.getSignatureFieldNames().Cast<string>().OrderBy(n => n));
        }

        [Fact]
        public void ConvertToCms_WritesTheCmsAndTheSignedBytes()
        {
            PdfVerificationResult result;
            byte[] signed = SignPdf(NewSigner(), MakePdf(), out result);
            MemoryStream cms = new MemoryStream();
            MemoryStream content = new MemoryStream();
            // Writes signature 1 as CMS into cms and the signed byte ranges into content, which
            // then verify together as a detached signature.
            new PdfVerifier(client).convertToCMS(new MemoryStream(signed), cms, content, 1);

            SignatureVerificationResult verified = client.verifySignature(new MemoryStream(cms.ToArray()), null, null, null, new MemoryStream(content.ToArray()));
            Assert.Equal(SignatureVerificationResult.VALID, verified.getStatus());
            // The content is the whole file minus the hex Contents value: two hex digits per CMS
            // byte plus 2 for the angle brackets. A 3000-byte CMS, for example, would leave 6002
            // bytes out.
            Assert.Equal(signed.Length - (cms.ToArray().Length * 2 + 2), content.ToArray().Length);
        }

        [Fact]
        public void TransformSignature_PadesLtv_ForAllSignaturesAndForOneField()
        {
            PdfVerificationResult result;
            // null transforms every signature, while "Signature1" transforms only that field. Each
            // run signs a fresh PDF, and both runs end with a DSS and two signatures.
            foreach (string field in new[] { null, "Signature1" })
            {
                byte[] signed = SignPdf(NewSigner(), MakePdf(), out result);
                MemoryStream output = new MemoryStream();
                SignatureVerificationResult transformed = client.transformSignature(new MemoryStream(signed), MideViaClientAPI.PADES_LTV, output, field, null, null);

                Assert.Equal(SignatureVerificationResult.VALID, transformed.getStatus());
                PdfReader reader = new PdfReader(output.ToArray());
                Assert.NotNull(reader.Catalog.GetAsDict(new PdfName("DSS")));
                Assert.Equal(2, reader.AcroFields.GetSignatureNames().Count);
            }
        }
    }
}
