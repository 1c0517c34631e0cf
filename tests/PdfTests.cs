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
            MemoryStream plain = new MemoryStream();
            Document document = new Document(PageSize.A4);
            PdfWriter.GetInstance(document, plain);
            document.Open();
            document.Add(new Paragraph("A document to sign."));
            document.Close();

            MemoryStream output = new MemoryStream();
            PdfStamper stamper = new PdfStamper(new PdfReader(plain.ToArray()), output);
            stamper.AddSignature("Signature1", 1, 50, 600, 250, 680);
            string[] names = { "name", "city" };
            for (int i = 0; i < names.Length; i++)
            {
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
            signer.setSignatureParams(CertificateBase64, MideViaClientAPI.DIGEST_SHA2, MideViaClientAPI.ENCRYPTION_RSA);
            signer.setPdfParams("Signature1", "Signed for the test");
            return signer;
        }

        private byte[] SignPdf(PdfSigner signer, byte[] pdf, out PdfVerificationResult result)
        {
            string dataToSign = signer.getDataToSign(pdf, true);
            MemoryStream output = new MemoryStream();
            result = signer.sign(Sign(dataToSign), output);
            return output.ToArray();
        }

        [Fact]
        public void Sign_IntoANamedFieldWithAppearance_VerifiesValid()
        {
            PdfSigner signer = NewSigner();
            signer.setPdfParamsEx("contact@example.org", "Test Signer", "Approval", "Ankara", null);
            PdfVerificationResult result;
            byte[] signed = SignPdf(signer, MakePdf(), out result);

            Assert.Equal(SignatureVerificationResult.VALID, result.getSignatureVerificationResult("Signature1").getStatus());
            PdfReader reader = new PdfReader(signed);
            PdfDictionary dictionary = reader.AcroFields.GetSignatureDictionary("Signature1");
            Assert.Equal("Approval", dictionary.GetAsString(PdfName.Reason).ToString());
            PdfVerificationResult verified = new PdfVerifier(client).verify(signed, MideViaClientAPI.DIGEST_SHA2, false);
            Assert.Equal(SignatureVerificationResult.VALID, verified.getSignatureVerificationResult("Signature1").getStatus());
        }
    }
}
