using System;
using System.IO;
using System.Text;
using DorlaRex;
using DorlaRex.Api;
using DorlaRex.Cms;
using DorlaRex.Domain.Verification;
using Xunit;

namespace Security.Tests
{
    [Collection("token")]
    public class CmsSignerTests : TokenSession
    {
        private static readonly byte[] Content = Encoding.UTF8.GetBytes("content to sign");
        private readonly MideViaClientAPI client = StandIn.Client();

        private CmsSigner NewSigner(byte[] content)
        {
            CmsSigner signer = new CmsSigner(client);
            signer.setSignatureParams(CertificateBase64, MideViaClientAPI.DIGEST_SHA2, MideViaClientAPI.ENCRYPTION_RSA);
            signer.setEncapsulatedContentAlt(content);
            return signer;
        }

        private byte[] SignWith(CmsSigner signer, out SignatureVerificationResult result)
        {
            string signature = Sign(signer.getDataToSign(true));
            MemoryStream output = new MemoryStream();
            result = signer.sign(signature, output);
            return output.ToArray();
        }

        [Fact]
        public void Attached_SignatureVerifiesValid()
        {
            SignatureVerificationResult result;
            byte[] cms = SignWith(NewSigner(Content), out result);

            Assert.Equal(SignatureVerificationResult.VALID, result.getStatus());
            SignatureVerificationResult verified = client.verifySignature(Convert.ToBase64String(cms), "");
            Assert.Equal(SignatureVerificationResult.VALID, verified.getStatus());
            Assert.Equal(Content, verified.getContent());
        }
    }
}
