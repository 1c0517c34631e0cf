/*
 * Signs content through CmsSigner on a shared token and checks each resulting CMS by verifying it
 * again through the client API and by parsing it directly with BouncyCastle. The tests cover
 * attached, detached, parallel and serial signatures, signed-attribute options, content
 * timestamps, attaching a detached signature, and format transforms. Every signature follows one
 * path: NewSigner sets the certificate and algorithms, the test sets its options, and SignWith
 * fetches the data to sign, signs it on the token and writes the CMS. Multi-signer cases feed one
 * SignAttached result back in as the content of a second signer.
 */
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using DorlaRex;
using DorlaRex.Api;
using DorlaRex.Cms;
using DorlaRex.Domain;
using DorlaRex.Domain.Verification;
using Org.BouncyCastle.Cms;
using Xunit;
using SignatureVerificationResult = DorlaRex.Domain.Verification.SignatureVerificationResult;

namespace Security.Tests
{
    /// <summary>
    /// xUnit never runs tests of one collection at the same time, so all tests in the "token"
    /// collection use the single token session one after another.
    /// </summary>
    [Collection("token")]
    public class CmsSignerTests : TokenSession
    {
        /// <summary>
        /// This shared array is only read; tests that alter bytes clone the CMS output and leave
        /// Content unchanged.
        /// </summary>
        public static readonly byte[] Content = Encoding.UTF8.GetBytes("content to sign");
        private readonly MideViaClientAPI client = StandIn.Client();

        /// <summary>
        /// Null content leaves the encapsulated content unset, so a test can supply it from a file
        /// or as external content instead.
        /// </summary>
        private CmsSigner NewSigner(byte[] content)
        {
            CmsSigner signer = new CmsSigner(client);
            signer.setSignatureParams(CertificateBase64, MideViaClientAPI.DIGEST_SHA2, MideViaClientAPI.ENCRYPTION_RSA);
            signer.setEncapsulatedContentAlt(content);
            return signer;
        }

        /// <summary>
        /// The order is required: sign completes this signer with a signature over exactly the
        /// bytes its getDataToSign returned. The returned VerificationResult describes the freshly
        /// written CMS, and the bytes come from the stream that sign wrote to.
        /// </summary>
        private byte[] SignWith(CmsSigner signer, out SignatureVerificationResult result)
        {
            string signature = Sign(signer.getDataToSign(true));
            MemoryStream output = new MemoryStream();
            result = signer.sign(signature, output);
            return output.ToArray();
        }

        /// <summary>
        /// Produces a plain attached single-signer CMS, which other tests use as the existing
        /// signature for parallel, serial or transform steps.
        /// </summary>
        public byte[] SignAttached(byte[] content)
        {
            SignatureVerificationResult result;
            return SignWith(NewSigner(content), out result);
        }

        [Fact]
        public void Attached_VerifiesValid_AndInvalidOnceTheContentChanges()
        {
            SignatureVerificationResult result;
            byte[] cms = SignWith(NewSigner(Content), out result);

            Assert.Equal(SignatureVerificationResult.VALID, result.getStatus());
            SignatureVerificationResult verified = client.verifySignature(Convert.ToBase64String(cms), "");
            Assert.Equal(SignatureVerificationResult.VALID, verified.getStatus());
            Assert.Equal(Content, verified.getContent());
            Org.BouncyCastle.Asn1.Cms.Attribute signingTime = new CmsSignedData(cms).GetSignerInfos().GetSigners().First().SignedAttributes[Org.BouncyCastle.Asn1.Cms.CmsAttributes.SigningTime];
            // The signing time read from the raw signed attribute must equal the verifier's value
            // after converting that value to UTC, so the verifier's result may be in local time.
            Assert.Equal(Org.BouncyCastle.Asn1.Cms.Time.GetInstance(signingTime.AttrValues[0]).ToDateTime(), ((SignerStatus)verified.getSigners()[0]).getSigningTime().ToUniversalTime());
            // Rebuilding a result from its XML and encoding it again must give identical XML, so
            // the encoding round-trips without loss.
            Assert.Equal(verified.toXMLEncoded(), new SignatureVerificationResult(verified.toXMLEncoded()).toXMLEncoded());
            // The English debug text must contain the signed content followed by a newline.
            Assert.Contains("content to sign" + Environment.NewLine, verified.debug("en"), StringComparison.Ordinal);
            // A fixed DateTime pins the English layout of getLocalizedDate, year-month-day then
            // hours and minutes.
            Assert.Equal("2021-03-05 15:30", VerificationError.getLocalizedDate(new DateTime(2021, 3, 5, 15, 30, 0), "en"));

            byte[] changed = (byte[])cms.Clone();
            // Encoding.ASCII turns each byte into one char, so the string index is also the byte
            // offset of the embedded content. XOR with 0x20 flips the case of its first letter
            // ('c' 0x63 becomes 'C' 0x43). The digest then no longer matches, and the verifier
            // reports vs-03.
            changed[Encoding.ASCII.GetString(cms).IndexOf("content to sign")] ^= 0x20;
            SignatureVerificationResult invalid = client.verifySignature(Convert.ToBase64String(changed), "");
            Assert.Equal(SignatureVerificationResult.INVALID, invalid.getStatus());
            Assert.Contains(invalid.getAllErrors("en").Cast<VerificationError>(), e => e.getErrorCode() == "vs-03");
            Assert.Contains("vs-03", invalid.debug("en"));
            // The error code appears in the debug text whatever the language asked for.
            Assert.Contains("vs-03", invalid.debug("tr"));
            Assert.Equal(SignatureVerificationResult.INVALID, new SignatureVerificationResult(invalid.toXMLEncoded()).getStatus());
        }

        [Fact]
        public void Detached_VerifiesWithContentOrHash_AndInvalidForOtherContent()
        {
            CmsSigner signer = NewSigner(Content);
            signer.setDetachedSignature(true);
            SignatureVerificationResult result;
            byte[] cms = SignWith(signer, out result);

            Assert.Equal(SignatureVerificationResult.VALID, result.getStatus());
            // A detached CMS carries no encapsulated content, so BouncyCastle reports
            // SignedContent as null.
            Assert.Null(new CmsSignedData(cms).SignedContent);
            // The detached signature can be checked against a Base64 SHA-256 digest of the content
            // alone, without the content itself.
            string hash = Convert.ToBase64String(SHA256.Create().ComputeHash(Content));
            Assert.Equal(SignatureVerificationResult.VALID, client.verifySignature(new MemoryStream(cms), hash).getStatus());
            Assert.Equal(SignatureVerificationResult.VALID, client.verifySignature(new MemoryStream(cms), null, null, null, new MemoryStream(Content)).getStatus());
            // Three zero bytes stand for content other than what was signed, so the signature must
            // come out INVALID.
            Assert.Equal(SignatureVerificationResult.INVALID, client.verifySignature(new MemoryStream(cms), null, null, null, new MemoryStream(new byte[3])).getStatus());
            // With neither a hash nor a content stream, verification fails with vs-05, not vs-03.
            SignatureVerificationResult neither = client.verifySignature(new MemoryStream(cms), "");
            Assert.Equal(SignatureVerificationResult.INVALID, neither.getStatus());
            Assert.Contains(neither.getAllErrors("en").Cast<VerificationError>(), e => e.getErrorCode() == "vs-05");
        }

        [Fact]
        public void Parallel_AddsASecondSigner()
        {
            // The existing attached CMS is passed as the content. setParallelSignature then adds a
            // second signer beside the first rather than wrapping the CMS as new content, so the
            // verified content is still Content.
            CmsSigner signer = NewSigner(SignAttached(Content));
            signer.setParallelSignature(true);
            SignatureVerificationResult result;
            byte[] cms = SignWith(signer, out result);

            SignatureVerificationResult verified = client.verifySignature(Convert.ToBase64String(cms), "");
            Assert.Equal(2, verified.getSigners().Count);
            Assert.Equal(SignatureVerificationResult.VALID, verified.getStatus());
            Assert.Equal(Content, verified.getContent());
        }

        [Fact]
        public void DetachedParallel_OnASignatureFile_KeepsTheExistingSigner()
        {
            CmsSigner first = NewSigner(Content);
            first.setDetachedSignature(true);
            SignatureVerificationResult result;
            string file = Path.GetTempFileName();
            // The first detached CMS goes through a temp file to exercise the FileInfo input path.
            File.WriteAllBytes(file, SignWith(first, out result));

            CmsSigner signer = NewSigner(null);
            // Here the encapsulated input is the existing detached CMS and setExternalContent
            // supplies the signed data, so the new parallel signer can be added although the CMS
            // holds no content.
            signer.setEncapsulatedContent(new FileInfo(file));
            signer.setDetachedSignature(true);
            signer.setParallelSignature(true);
            signer.setExternalContent(Content);
            byte[] cms = SignWith(signer, out result);

            SignatureVerificationResult verified = client.verifySignature(new MemoryStream(cms), null, null, null, new MemoryStream(Content));
            Assert.Equal(2, verified.getSigners().Count);
            Assert.Equal(SignatureVerificationResult.VALID, verified.getStatus());
        }

        [Fact]
        public void Serial_CounterSignsTheSignerAtThePath_PathIntoCounterSignatures()
        {
            CmsSigner first = NewSigner(SignAttached(Content));
            first.setSerialSignature(true);
            // The path counts signers from 0 and uses dots to go into counter-signatures. "0"
            // counter-signs the only top-level signer, and "0.0" then counter-signs that
            // counter-signature, giving a chain two deep.
            first.setSerialSignerPath("0");
            SignatureVerificationResult result;
            byte[] once = SignWith(first, out result);

            CmsSigner second = NewSigner(once);
            second.setSerialSignature(true);
            second.setSerialSignerPath("0.0");
            byte[] twice = SignWith(second, out result);

            SignatureVerificationResult verified = client.verifySignature(Convert.ToBase64String(twice), "");
            SignerStatus top = (SignerStatus)Assert.Single(verified.getSigners());
            // The counter-signature is exposed as a nested VerificationResult whose first signer
            // is the counter-signer itself.
            SignerStatus counter = (SignerStatus)((SignatureVerificationResult)Assert.Single(top.getCounterSignatures())).getSigners()[0];
            Assert.Single(counter.getCounterSignatures());
            Assert.Equal(SignatureVerificationResult.VALID, verified.getStatus());
            // Verifying at path "0.0" returns just the nested counter-signer, which is checked by
            // comparing its signature value with the one found by walking the tree.
            SignatureVerificationResult atPath = client.verifySignature(new MemoryStream(twice), "", null, "0.0");
            Assert.Equal(counter.getSignature(), ((SignerStatus)Assert.Single(atPath.getSigners())).getSignature());
        }

        [Fact]
        public void MultipleSignature_Errors_Cms03ForUnsignedContent_Cms04ForBoth()
        {
            CmsSigner parallel = NewSigner(Content);
            parallel.setParallelSignature(true);
            // Parallel or serial signing on content that is not yet a CMS gives cms-03. Both flags
            // together give cms-04, and that check applies even to plain content.
            Assert.Equal("cms-03", Assert.Throws<DorlaRexException>(() => parallel.getDataToSign(true)).getErrorCode());
            CmsSigner serial = NewSigner(Content);
            serial.setSerialSignature(true);
            Assert.Equal("cms-03", Assert.Throws<DorlaRexException>(() => serial.getDataToSign(true)).getErrorCode());
            serial.setParallelSignature(true);
            Assert.Equal("cms-04", Assert.Throws<DorlaRexException>(() => serial.getDataToSign(true)).getErrorCode());
            CmsSigner nowhere = NewSigner(SignAttached(Content));
            nowhere.setSerialSignature(true);
            // Path "1" names a second top-level signer, but SignAttached gave a CMS with only
            // signer 0, so getDataToSign fails with cms-05.
            nowhere.setSerialSignerPath("1");
            Assert.Equal("cms-05", Assert.Throws<DorlaRexException>(() => nowhere.getDataToSign(true)).getErrorCode());
        }

        [Fact]
        public void Options_TimestampsRevocationDataAndSignedAttributes_ReadBack()
        {
            CmsSigner signer = NewSigner(Content);
            signer.setTimeStampSignature(true);
            signer.setContentTimestamp(true);
            signer.setEmbedOcsp(true);
            signer.setEmbedCrl(true);
            signer.setCommitmentType(CmsSigner.COMMITMENT_TYPE_PROOF_OF_ORIGIN);
            signer.setSignerLocation(new SignerLocation("TR", "Ankara", "Street 1"));
            signer.setContentIndentifier("content-1");
            signer.setContentHintDescription("Ar-Ge & Satış");
            signer.setContentReference(new ContentReference("1.2.840.113549.1.7.1", "other-id", "other-value"));
            signer.setClaimedRole("Manager");
            // The policy hash value is passed as a Base64 string and is expected back unchanged
            // from getHashValue.
            signer.setSignaturePolicy(new SignaturePolicyIdentifier("2.16.792.1.61.0.1.5070.3.1.1", MideViaClientAPI.DIGEST_SHA2, "cG9saWN5", "http://policy.example/p"));
            SignatureVerificationResult result;
            byte[] cms = SignWith(signer, out result);

            SignerStatus status = (SignerStatus)result.getSigners()[0];
            Assert.Equal(SignatureVerificationResult.VALID, result.getStatus());
            // The signature timestamp is checked both by count and by its own nested verification
            // status.
            Assert.Single(status.getTimeStamps());
            Assert.Equal(SignatureVerificationResult.VALID, ((SignatureVerificationResult)status.getTimeStamps()[0]).getStatus());
            CmsSignedData parsed = new CmsSignedData(cms);
            // setEmbedCrl must leave exactly one CRL in the CMS certificate store. Passing a null
            // selector to EnumerateMatches matches every entry.
            Assert.Single(parsed.GetCrls().EnumerateMatches(null));
            Org.BouncyCastle.Asn1.Cms.AttributeTable attributes = parsed.GetSignerInfos().GetSigners().First().SignedAttributes;
            // Both attributes are looked up by OID in the first signer's signed attributes. The
            // second OID is the same one the content-timestamp test below reads the stamp from.
            Assert.NotNull(attributes[new Org.BouncyCastle.Asn1.DerObjectIdentifier("1.2.840.113583.1.1.8")]);
            Assert.NotNull(attributes[new Org.BouncyCastle.Asn1.DerObjectIdentifier("1.2.840.113549.1.9.16.2.20")]);

            // The attributes are read back from the encoded CMS for signer "0", so every option
            // set above is checked after encoding, not on the signer object.
            SignedAttributes read = client.getSignedAttributes(cms, "0");
            // Signing time is taken when signing, so it must fall within five minutes of the local
            // clock.
            Assert.True(Math.Abs((read.getSigningTime() - DateTime.Now).TotalMinutes) < 5);
            Assert.Equal(CmsSigner.COMMITMENT_TYPE_PROOF_OF_ORIGIN, read.getCommitmentType());
            Assert.Equal("Ankara", read.getSignerLocation().getLocalityName());
            Assert.Equal("Street 1", read.getSignerLocation().getPostalAddress());
            Assert.Equal("content-1", read.getContentIdentifier());
            // The non-ASCII text and the ampersand must survive encoding unchanged.
            Assert.Equal("Ar-Ge & Satış", read.getContentHintDescription());
            Assert.Equal("other-value", read.getContentReference().getOtherSignatureValue());
            Assert.Equal("Manager", read.getClaimedRole());
            Assert.Equal("http://policy.example/p", read.getSignaturePolicyIdentifier().getSpuri());
            Assert.Equal("cG9saWN5", read.getSignaturePolicyIdentifier().getHashValue());
        }

        [Fact]
        public void ContentTimestamp_StampsTheSignedContent_FromAFile_AndUnderAParallelSignature()
        {
            string file = Path.GetTempFileName();
            File.WriteAllBytes(file, Content);
            CmsSigner fromFile = NewSigner(null);
            fromFile.setEncapsulatedContent(new FileInfo(file));
            CmsSigner parallel = NewSigner(SignAttached(Content));
            parallel.setParallelSignature(true);
            byte[] hash = SHA256.Create().ComputeHash(Content);

            // Both signers get the same treatment. The file case reads Content from disk, and the
            // parallel case has the original CMS as input, so the stamp must cover the inner
            // content, not the CMS bytes.
            foreach (CmsSigner signer in new[] { fromFile, parallel })
            {
                signer.setContentTimestamp(true);
                SignatureVerificationResult result;
                CmsSignedData cms = new CmsSignedData(SignWith(signer, out result));
                // The null-conditional skips signers without signed attributes. Single then
                // requires exactly one signer to carry the stamp, which is the new one in the
                // parallel case.
                Org.BouncyCastle.Asn1.Cms.Attribute stamp = cms.GetSignerInfos().GetSigners().Select(s => s.SignedAttributes?[new Org.BouncyCastle.Asn1.DerObjectIdentifier("1.2.840.113549.1.9.16.2.20")]).Single(a => a != null);
                // The attribute value is itself a CMS holding a timestamp token. Its message
                // imprint must equal the SHA-256 of Content.
                Assert.Equal(hash, new Org.BouncyCastle.Tsp.TimeStampToken(new CmsSignedData(stamp.AttrValues[0].GetEncoded())).TimeStampInfo.GetMessageImprintDigest());
            }
        }

        [Fact]
        public void AttachSignature_GivesAnAttachedCmsThatVerifies()
        {
            CmsSigner signer = NewSigner(Content);
            signer.setDetachedSignature(true);
            SignatureVerificationResult result;
            byte[] detached = SignWith(signer, out result);

            // attachSignature merges the detached CMS with its content, and isResult reports
            // success before the merged CMS is read.
            SignatureResponse attached = client.attachSignature(detached, Content);
            Assert.True(attached.isResult());
            SignatureVerificationResult verified = client.verifySignature(attached.getCmsSignedData(), "");
            Assert.Equal(SignatureVerificationResult.VALID, verified.getStatus());
            Assert.Equal(Content, verified.getContent());
        }

        [Theory]
        [InlineData(MideViaClientAPI.CADES_X_LONG, "CAdES-X-Long", "")]
        [InlineData(MideViaClientAPI.CADES_X_LONG_T1, "CAdES-X-Long-Type-1", " 25")]
        [InlineData(MideViaClientAPI.CADES_X_LONG_T2, "CAdES-X-Long-Type-2", " 26")]
        [InlineData(MideViaClientAPI.CADES_A, "CAdES-A", " 25 48")]
        [InlineData(MideViaClientAPI.CADES_A_NOESC, "CAdES-A", " 48")]
        public void TransformSignature_BuildsTheFormatAsked(int format, string name, string timestamps)
        {
            MemoryStream output = new MemoryStream();
            // The path "" transforms the only signer of an attached CMS, and the transformed CMS
            // goes to output.
            SignatureVerificationResult result = client.transformSignature(SignAttached(Content), format, output, "");

            SignerStatus status = (SignerStatus)result.getSigners()[0];
            Assert.Equal(SignatureVerificationResult.VALID, result.getStatus());
            Assert.Equal(name, status.getSignatureFormat());
            SignerInformation signer = new CmsSignedData(output.ToArray()).GetSignerInfos().GetSigners().First();
            // The expected OID set is built from the suffixes. For the row " 25 48" the split
            // gives 14, 21, 22, 23, 24, 25 and 48, each prefixed with 1.2.840.113549.1.9.16.2.
            // With "" only the five base suffixes remain. Both sides are sorted, so attribute
            // order in the CMS does not matter.
            Assert.Equal(("14 21 22 23 24" + timestamps).Split(' ').Select(n => "1.2.840.113549.1.9.16.2." + n).OrderBy(n => n),
                signer.UnsignedAttributes.ToAsn1EncodableVector().Cast<Org.BouncyCastle.Asn1.Cms.Attribute>().Select(a => a.AttrType.Id).OrderBy(n => n));
            // A date after DateTime.MinValue counts as present. Suffix 25 or 26 must go with a
            // validation-data timestamp and 48 with an archive timestamp, following the rows
            // above.
            Assert.Equal(timestamps.Contains("25") || timestamps.Contains("26"), status.getValidationDataTimeStampDate() > DateTime.MinValue);
            Assert.Equal(timestamps.Contains("48"), status.getArchiveTimeStampDate() > DateTime.MinValue);
            // Every validation-data and archive timestamp the verifier found must itself verify as
            // VALID, and an empty list passes.
            Assert.All(status.getValidationDataTimeStamps().Cast<SignatureVerificationResult>().Concat(status.getArchiveTimeStamps().Cast<SignatureVerificationResult>()),
                t => Assert.Equal(SignatureVerificationResult.VALID, t.getStatus()));
            string file = Path.GetTempFileName();
            File.WriteAllBytes(file, output.ToArray());
            // The external openssl tool must also accept the transformed CMS, checking its chain
            // against the repository's test CA file. The extracted content is sent to /dev/null.
            TestToken.Run("openssl", "cms -verify -inform DER -in " + file + " -out /dev/null -CAfile " + Path.Combine(TestToken.RepoRoot, "stubs", "MideViaStandIn", "pki", "ca.pem"));
        }

        [Fact]
        public void TransformSignature_AtASignerPath_LeavesTheOtherSigner()
        {
            CmsSigner signer = NewSigner(SignAttached(Content));
            signer.setParallelSignature(true);
            SignatureVerificationResult result;
            MemoryStream output = new MemoryStream();
            // Path "1" picks the second, parallel signer, so only that signer is raised to
            // CAdES-X-Long and signer 0 stays CAdES-BES.
            SignatureVerificationResult transformed = client.transformSignature(SignWith(signer, out result), MideViaClientAPI.CADES_X_LONG, output, "1");

            Assert.Equal("CAdES-BES", ((SignerStatus)transformed.getSigners()[0]).getSignatureFormat());
            Assert.Equal("CAdES-X-Long", ((SignerStatus)transformed.getSigners()[1]).getSignatureFormat());
        }
    }
}
