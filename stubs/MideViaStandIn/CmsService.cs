// Part of the MideVia stand-in server: builds and verifies CMS SignedData with BouncyCastle from the
// request's fields, the signature value made by the client, and the stand-in's own PKI.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Org.BouncyCastle.Asn1;
using Org.BouncyCastle.Asn1.Cms;
using Org.BouncyCastle.Asn1.Esf;
using Org.BouncyCastle.Asn1.Nist;
using Org.BouncyCastle.Asn1.Pkcs;
using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.Cms;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.Tsp;
using Org.BouncyCastle.X509;
using DorlaRex.Domain.Verification;
using Attribute = Org.BouncyCastle.Asn1.Cms.Attribute;
using SignerInfo = Org.BouncyCastle.Asn1.Cms.SignerInfo;
using ContentInfo = Org.BouncyCastle.Asn1.Cms.ContentInfo;
using Time = Org.BouncyCastle.Asn1.Cms.Time;
using IssuerAndSerialNumber = Org.BouncyCastle.Asn1.Cms.IssuerAndSerialNumber;
using SignedData = Org.BouncyCastle.Asn1.Cms.SignedData;

namespace MideViaStandIn
{
    public class CmsService
    {
        public static readonly DerObjectIdentifier CommitmentType = new DerObjectIdentifier("1.2.840.113549.1.9.16.2.16");
        public static readonly DerObjectIdentifier SignerLocation = new DerObjectIdentifier("1.2.840.113549.1.9.16.2.17");
        public static readonly DerObjectIdentifier ContentIdentifier = new DerObjectIdentifier("1.2.840.113549.1.9.16.2.7");
        public static readonly DerObjectIdentifier ContentHint = new DerObjectIdentifier("1.2.840.113549.1.9.16.2.4");
        public static readonly DerObjectIdentifier ContentReference = new DerObjectIdentifier("1.2.840.113549.1.9.16.2.10");
        public static readonly DerObjectIdentifier ContentTimestamp = new DerObjectIdentifier("1.2.840.113549.1.9.16.2.20");
        public static readonly DerObjectIdentifier SignerAttributes = new DerObjectIdentifier("1.2.840.113549.1.9.16.2.18");
        public static readonly DerObjectIdentifier SignaturePolicy = new DerObjectIdentifier("1.2.840.113549.1.9.16.2.15");
        public static readonly DerObjectIdentifier SignatureTimestamp = new DerObjectIdentifier("1.2.840.113549.1.9.16.2.14");
        public static readonly DerObjectIdentifier SigningCertificateV2 = new DerObjectIdentifier("1.2.840.113549.1.9.16.2.47");
        public static readonly DerObjectIdentifier RevocationInfo = new DerObjectIdentifier("1.2.840.113583.1.1.8");
        public static readonly DerObjectIdentifier Role = new DerObjectIdentifier("2.5.4.72");
        public static readonly DerObjectIdentifier SpUri = new DerObjectIdentifier("1.2.840.113549.1.9.16.5.1");

        private readonly TestPki pki;

        public CmsService(TestPki pki)
        {
            this.pki = pki;
        }

        public static byte[] Hash(string digestOid, byte[] data)
        {
            return DigestUtilities.CalculateDigest(new DerObjectIdentifier(digestOid).Id, data);
        }

        /// <summary>
        /// The DER SET of signed attributes: content type (not for a counter-signature), message
        /// digest, signing time, signing certificate v2, and each optional field that is not empty.
        /// </summary>
        public Asn1Set SignedAttributes(IDictionary<string, string> f, byte[] digest, X509Certificate certificate, DateTime signingTime, bool counterSignature)
        {
            Asn1EncodableVector attributes = new Asn1EncodableVector();
            if (!counterSignature)
            {
                attributes.Add(Attr(PkcsObjectIdentifiers.Pkcs9AtContentType, CmsObjectIdentifiers.Data));
            }
            attributes.Add(Attr(PkcsObjectIdentifiers.Pkcs9AtMessageDigest, new DerOctetString(digest)));
            attributes.Add(Attr(PkcsObjectIdentifiers.Pkcs9AtSigningTime, new Time(signingTime)));
            Asn1Encodable issuerSerial = Seq(Seq(new DerTaggedObject(true, 4, certificate.IssuerDN)), new DerInteger(certificate.SerialNumber));
            attributes.Add(Attr(SigningCertificateV2, Seq(Seq(Seq(
                new DerOctetString(Hash("2.16.840.1.101.3.4.2.1", certificate.GetEncoded())), issuerSerial)))));
            if (Has(f, "commitmentType"))
                attributes.Add(Attr(CommitmentType, Seq(new DerObjectIdentifier(f["commitmentType"]))));
            if (Has(f, "countryName") || Has(f, "localityName") || Has(f, "postalAddress"))
            {
                Asn1EncodableVector location = new Asn1EncodableVector();
                if (Has(f, "countryName")) location.Add(new DerTaggedObject(true, 0, new DerUtf8String(f["countryName"])));
                if (Has(f, "localityName")) location.Add(new DerTaggedObject(true, 1, new DerUtf8String(f["localityName"])));
                if (Has(f, "postalAddress")) location.Add(new DerTaggedObject(true, 2, Seq(new DerUtf8String(f["postalAddress"]))));
                attributes.Add(Attr(SignerLocation, new DerSequence(location)));
            }
            if (Has(f, "contentIdentifier"))
                attributes.Add(Attr(ContentIdentifier, Octets(f["contentIdentifier"])));
            if (Has(f, "contentHintDescription"))
                attributes.Add(Attr(ContentHint, Seq(new DerUtf8String(f["contentHintDescription"]), CmsObjectIdentifiers.Data)));
            if (Has(f, "otherContentType"))
                attributes.Add(Attr(ContentReference, Seq(new DerObjectIdentifier(f["otherContentType"]),
                    Octets(Get(f, "otherContentIdentifier")), Octets(Get(f, "otherSignatureValue")))));
            if (Has(f, "contentTimestamp"))
                attributes.Add(Attr(ContentTimestamp, Asn1Object.FromByteArray(Convert.FromBase64String(f["contentTimestamp"]))));
            if (Has(f, "claimedRole"))
                attributes.Add(Attr(SignerAttributes, Seq(new DerTaggedObject(true, 0,
                    Seq(Seq(Role, new DerSet(new DerUtf8String(f["claimedRole"]))))))));
            if (Has(f, "signaturePolicyOID"))
            {
                Asn1EncodableVector policy = new Asn1EncodableVector(new DerObjectIdentifier(f["signaturePolicyOID"]),
                    Seq(new AlgorithmIdentifier(new DerObjectIdentifier(Get(f, "hashAlgorithmOID", "2.16.840.1.101.3.4.2.1"))),
                        Octets(Get(f, "hashValue"))));
                if (Has(f, "spuri"))
                    policy.Add(Seq(Seq(SpUri, new DerIA5String(f["spuri"]))));
                attributes.Add(Attr(SignaturePolicy, new DerSequence(policy)));
            }
            if (Has(f, "ocspResponse"))
                attributes.Add(Attr(RevocationInfo, Seq(new DerTaggedObject(true, 1,
                    Seq(Asn1Object.FromByteArray(Convert.FromBase64String(f["ocspResponse"])))))));
            return new DerSet(attributes);
        }

        /// <summary>Reads back the optional attributes written by SignedAttributes, under the answer's tag names.</summary>
        public static Dictionary<string, string> ReadAttributes(SignerInfo signerInfo)
        {
            Dictionary<string, string> values = new Dictionary<string, string>();
            Org.BouncyCastle.Asn1.Cms.AttributeTable table = new Org.BouncyCastle.Asn1.Cms.AttributeTable(signerInfo.SignedAttrs);
            Asn1Encodable value;
            if ((value = First(table, PkcsObjectIdentifiers.Pkcs9AtSigningTime)) != null)
                values["signing-time"] = Millis(Time.GetInstance(value).ToDateTime()).ToString();
            if ((value = First(table, CommitmentType)) != null)
                values["commitment-type"] = ((Asn1Sequence)value)[0].ToString();
            if ((value = First(table, SignerLocation)) != null)
                foreach (Asn1TaggedObject part in (Asn1Sequence)value)
                {
                    Asn1Encodable inner = part.GetExplicitBaseObject();
                    string text = part.TagNo == 2 ? ((IAsn1String)((Asn1Sequence)inner)[0]).GetString() : ((IAsn1String)inner).GetString();
                    values[new[] { "country-name", "locality-name", "postal-address" }[part.TagNo]] = text;
                }
            if ((value = First(table, ContentIdentifier)) != null)
                values["content-identifier"] = Text(value);
            if ((value = First(table, ContentHint)) != null)
                values["content-hint-description"] = ((IAsn1String)((Asn1Sequence)value)[0]).GetString();
            if ((value = First(table, ContentReference)) != null)
            {
                Asn1Sequence reference = (Asn1Sequence)value;
                values["other-content-type"] = reference[0].ToString();
                values["other-content-identifier"] = Text(reference[1]);
                values["other-signature-value"] = Text(reference[2]);
            }
            if ((value = First(table, SignerAttributes)) != null)
            {
                Asn1Sequence claimed = (Asn1Sequence)((Asn1TaggedObject)((Asn1Sequence)value)[0]).GetExplicitBaseObject();
                values["claimed-role"] = ((IAsn1String)((Asn1Set)((Asn1Sequence)claimed[0])[1])[0]).GetString();
            }
            if ((value = First(table, SignaturePolicy)) != null)
            {
                Asn1Sequence policy = (Asn1Sequence)value;
                Asn1Sequence hash = (Asn1Sequence)policy[1];
                values["signature-policy-oid"] = policy[0].ToString();
                values["hash-algorithm-oid"] = AlgorithmIdentifier.GetInstance(hash[0]).Algorithm.Id;
                values["hash-value"] = Text(hash[1]);
                if (policy.Count > 2)
                    values["spuri"] = ((IAsn1String)((Asn1Sequence)((Asn1Sequence)policy[2])[0])[1]).GetString();
            }
            return values;
        }

        /// <summary>A SignedData holding one new signer, or the given one with a parallel or counter-signature added.</summary>
        public byte[] BuildSignedData(SignerInfo signer, X509Certificate certificate, byte[] content, byte[] existing, int[] serialPath, bool embedCrl)
        {
            List<SignerInfo> signers = new List<SignerInfo>();
            List<Asn1Encodable> certificates = new List<Asn1Encodable> { certificate.CertificateStructure };
            List<Asn1Encodable> crls = new List<Asn1Encodable>();
            List<Asn1Encodable> digestAlgorithms = new List<Asn1Encodable> { signer.DigestAlgorithm };
            ContentInfo encapsulated = new ContentInfo(CmsObjectIdentifiers.Data, content == null ? null : new DerOctetString(content));
            if (existing != null)
            {
                SignedData old = SignedData.GetInstance(ContentInfo.GetInstance(Asn1Object.FromByteArray(existing)).Content);
                encapsulated = old.EncapContentInfo;
                signers.AddRange(old.SignerInfos.Cast<Asn1Encodable>().Select(SignerInfo.GetInstance));
                certificates.AddRange(old.Certificates.Cast<Asn1Encodable>());
                if (old.CRLs != null) crls.AddRange(old.CRLs.Cast<Asn1Encodable>());
                digestAlgorithms.AddRange(old.DigestAlgorithms.Cast<Asn1Encodable>());
            }
            if (serialPath != null)
            {
                signers[serialPath[0]] = AtPath(signers[serialPath[0]], serialPath, 1, target =>
                    WithUnsigned(target, Unsigned(target).Concat(new[] { new Attribute(CmsAttributes.CounterSignature, new DerSet(signer)) }).ToList()));
            }
            else
            {
                signers.Add(signer);
            }
            if (embedCrl)
            {
                crls.Add(pki.Crl().CertificateList);
            }
            return Assemble(digestAlgorithms, encapsulated, certificates, crls, signers);
        }

        public static byte[] Assemble(IEnumerable<Asn1Encodable> digestAlgorithms, ContentInfo encapsulated, IEnumerable<Asn1Encodable> certificates, IEnumerable<Asn1Encodable> crls, IEnumerable<SignerInfo> signers)
        {
            Asn1Set crlSet = crls.Any() ? Distinct(crls) : null;
            SignedData signedData = new SignedData(Distinct(digestAlgorithms), encapsulated, Distinct(certificates), crlSet, new DerSet(signers.ToArray()));
            return new ContentInfo(CmsObjectIdentifiers.SignedData, signedData).GetEncoded(Asn1Encodable.Der);
        }

        private static Asn1Set Distinct(IEnumerable<Asn1Encodable> items)
        {
            List<Asn1Encodable> kept = new List<Asn1Encodable>();
            foreach (Asn1Encodable item in items)
            {
                if (!kept.Any(k => k.Equals(item))) kept.Add(item);
            }
            return new DerSet(kept.ToArray());
        }

        /// <summary>The signer at a path below the target ("0.1": counter-signature 1 of the target), changed.</summary>
        public static SignerInfo AtPath(SignerInfo target, int[] path, int depth, Func<SignerInfo, SignerInfo> change)
        {
            if (depth == path.Length) return change(target);
            List<Asn1Encodable> unsigned = Unsigned(target);
            int index = 0;
            for (int i = 0; i < unsigned.Count; i++)
            {
                Attribute attribute = Attribute.GetInstance(unsigned[i]);
                if (!attribute.AttrType.Equals(CmsAttributes.CounterSignature)) continue;
                Asn1Encodable[] values = attribute.AttrValues.ToArray();
                for (int v = 0; v < values.Length; v++, index++)
                {
                    if (index == path[depth])
                    {
                        values[v] = AtPath(SignerInfo.GetInstance(values[v]), path, depth + 1, change);
                        unsigned[i] = new Attribute(attribute.AttrType, new DerSet(values));
                        return WithUnsigned(target, unsigned);
                    }
                }
            }
            throw new ArgumentException("The signer path does not point to a signer");
        }

        public static List<Asn1Encodable> Unsigned(SignerInfo signer)
        {
            return signer.UnsignedAttrs == null ? new List<Asn1Encodable>() : signer.UnsignedAttrs.Cast<Asn1Encodable>().ToList();
        }

        public static SignerInfo WithUnsigned(SignerInfo signer, List<Asn1Encodable> unsigned)
        {
            return new SignerInfo(signer.SignerID, signer.DigestAlgorithm, signer.SignedAttrs, signer.SignatureAlgorithm,
                signer.Signature, unsigned.Count == 0 ? null : new DerSet(unsigned.ToArray()));
        }

        /// <summary>The signature timestamp attribute: a token over the signature value.</summary>
        public Attribute SignatureTimestampAttribute(byte[] signatureValue)
        {
            return Attr(SignatureTimestamp, Token(signatureValue));
        }

        /// <summary>
        /// The signer brought to the CAdES format of a transformSignature "options" value (ETSI TS
        /// 101 733), each attribute added once: a signature timestamp; with 128 (X-Long) the complete
        /// certificate and revocation references and values of its chain, the CA and its CRL; with
        /// 256 the CAdES-C timestamp (Type 1); with 1024 the certs-and-CRLs timestamp (Type 2); with
        /// 512 an archive timestamp over the whole (CAdES-A).
        /// </summary>
        public SignerInfo Extend(SignerInfo signer, int options, SignedData signedData, byte[] externalContent)
        {
            List<Asn1Encodable> unsigned = Unsigned(signer);
            AddOnce(unsigned, SignatureTimestamp, () => Token(signer.Signature.GetOctets()));
            if ((options & 128) != 0)
            {
                X509CertificateStructure ca = pki.CaCertificate.CertificateStructure;
                CertificateList crl = pki.Crl().CertificateList;
                AddOnce(unsigned, EsfAttributes.CertificateRefs, () => new CompleteCertificateRefs(new[] {
                    new OtherCertID(Reference(ca), new IssuerSerial(ca.Issuer, ca.SerialNumber)) }));
                AddOnce(unsigned, EsfAttributes.RevocationRefs, () => new CompleteRevocationRefs(new[] {
                    new CrlOcspRef(new CrlListID(new[] { new CrlValidatedID(Reference(crl), new CrlIdentifier(crl.Issuer, crl.ThisUpdate.ToDateTime())) }), null, null),
                    new CrlOcspRef(null, null, null) }));
                AddOnce(unsigned, EsfAttributes.CertValues, () => new CertificateValues(new[] { ca }));
                AddOnce(unsigned, EsfAttributes.RevocationValues, () => new RevocationValues(new[] { crl }, null, null));
            }
            if ((options & 256) != 0)
                AddOnce(unsigned, EsfAttributes.EscTimeStamp, () => Token(ValidationData(WithUnsigned(signer, unsigned), EsfAttributes.EscTimeStamp)));
            if ((options & 1024) != 0)
                AddOnce(unsigned, EsfAttributes.CertCrlTimestamp, () => Token(ValidationData(WithUnsigned(signer, unsigned), EsfAttributes.CertCrlTimestamp)));
            if ((options & 512) != 0)
                AddOnce(unsigned, EsfAttributes.ArchiveTimestampV2, () => Token(ArchiveData(signedData, WithUnsigned(signer, unsigned), externalContent)));
            return WithUnsigned(signer, unsigned);
        }

        private static void AddOnce(List<Asn1Encodable> unsigned, DerObjectIdentifier type, Func<Asn1Encodable> value)
        {
            if (!unsigned.Any(a => Attribute.GetInstance(a).AttrType.Equals(type))) unsigned.Add(Attr(type, value()));
        }

        private Asn1Encodable Token(byte[] data)
        {
            return pki.Timestamp(data).ToCmsSignedData().ContentInfo;
        }

        private static OtherHash Reference(Asn1Encodable value)
        {
            return new OtherHash(new OtherHashAlgAndValue(new AlgorithmIdentifier(NistObjectIdentifiers.IdSha256),
                DigestUtilities.CalculateDigest("SHA-256", value.GetEncoded(Asn1Encodable.Der))));
        }

        /// <summary>
        /// The data a validation-data timestamp covers, as DER encodings: for the CAdES-C timestamp
        /// the signature value and the signature timestamp attribute, then for both the complete
        /// certificate and revocation references attributes.
        /// </summary>
        private static byte[] ValidationData(SignerInfo signer, DerObjectIdentifier type)
        {
            Org.BouncyCastle.Asn1.Cms.AttributeTable table = new Org.BouncyCastle.Asn1.Cms.AttributeTable(signer.UnsignedAttrs);
            Asn1Encodable[] references = { table[EsfAttributes.CertificateRefs], table[EsfAttributes.RevocationRefs] };
            return Der(type.Equals(EsfAttributes.EscTimeStamp) ? new Asn1Encodable[] { signer.Signature, table[SignatureTimestamp] }.Concat(references) : references);
        }

        /// <summary>
        /// The data an archive timestamp (v2) covers, as DER encodings: the encapsulated content info,
        /// the external content when it is detached, the certificates and CRLs, and the signer's fields
        /// with its unsigned attributes other than archive timestamps.
        /// </summary>
        private static byte[] ArchiveData(SignedData signedData, SignerInfo signer, byte[] externalContent)
        {
            byte[] content = signedData.EncapContentInfo.Content == null && externalContent != null ? externalContent : new byte[0];
            return Der(new Asn1Encodable[] { signedData.EncapContentInfo }).Concat(content).Concat(Der(new Asn1Encodable[] {
                signedData.Certificates, signedData.CRLs, signer.Version, signer.SignerID, signer.DigestAlgorithm,
                signer.SignedAttrs, signer.SignatureAlgorithm, signer.Signature }.Concat(Unsigned(signer)
                .Where(a => !Attribute.GetInstance(a).AttrType.Equals(EsfAttributes.ArchiveTimestampV2))))).ToArray();
        }

        private static byte[] Der(IEnumerable<Asn1Encodable> items)
        {
            MemoryStream data = new MemoryStream();
            foreach (Asn1Encodable item in items.Where(i => i != null))
            {
                byte[] encoded = item.GetEncoded(Asn1Encodable.Der);
                data.Write(encoded, 0, encoded.Length);
            }
            return data.ToArray();
        }

        /// <summary>The CAdES format that a signer's unsigned attributes reach.</summary>
        private static string Format(Org.BouncyCastle.Asn1.Cms.AttributeTable unsigned)
        {
            if (unsigned[SignatureTimestamp] == null) return "CAdES-BES";
            if (unsigned[EsfAttributes.CertificateRefs] == null || unsigned[EsfAttributes.RevocationRefs] == null) return "CAdES-T";
            if (unsigned[EsfAttributes.CertValues] == null || unsigned[EsfAttributes.RevocationValues] == null) return "CAdES-C";
            if (unsigned[EsfAttributes.ArchiveTimestampV2] != null) return "CAdES-A";
            return unsigned[EsfAttributes.EscTimeStamp] != null ? "CAdES-X-Long-Type-1"
                : unsigned[EsfAttributes.CertCrlTimestamp] != null ? "CAdES-X-Long-Type-2" : "CAdES-X-Long";
        }

        /// <summary>
        /// Verifies every signer of a CMS. Input that is not a CMS gives one vs-16 error and no
        /// signer. A detached content comes as bytes or as its hash.
        /// </summary>
        public SignatureVerificationResult Verify(byte[] cms, byte[] externalContent, byte[] contentHash)
        {
            SignatureVerificationResult result = new SignatureVerificationResult();
            SignedData signedData;
            try
            {
                // A PDF's /Contents holds the CMS followed by zero padding: the first object is read.
                ContentInfo info = ContentInfo.GetInstance(new Asn1InputStream(cms).ReadObject());
                if (!info.ContentType.Equals(CmsObjectIdentifiers.SignedData)) throw new ArgumentException("not signed data");
                signedData = SignedData.GetInstance(info.Content);
            }
            catch (Exception e)
            {
                result.getErrors().Add(new VerificationError("vs-16", "The data is not a CMS signature: " + e.Message.Replace("<", "").Replace(">", "")));
                return result;
            }
            Asn1OctetString attached = (Asn1OctetString)signedData.EncapContentInfo.Content;
            byte[] content = attached != null ? attached.GetOctets() : externalContent;
            result.setContent(attached != null ? content : null);
            List<X509Certificate> certificates = signedData.Certificates.Cast<Asn1Encodable>()
                .Select(c => new X509Certificate(X509CertificateStructure.GetInstance(c))).ToList();
            foreach (Asn1Encodable signer in signedData.SignerInfos)
            {
                result.getSigners().Add(VerifySigner(SignerInfo.GetInstance(signer), signedData, certificates, content, contentHash));
            }
            return result;
        }

        private SignerStatus VerifySigner(SignerInfo signer, SignedData signedData, List<X509Certificate> certificates, byte[] content, byte[] contentHash)
        {
            SignerStatus status = new SignerStatus();
            IssuerAndSerialNumber id = IssuerAndSerialNumber.GetInstance(signer.SignerID.ID);
            X509Certificate certificate = certificates.First(c => c.SerialNumber.Equals(id.SerialNumber.Value) && c.IssuerDN.Equivalent(id.Issuer));
            string digestOid = signer.DigestAlgorithm.Algorithm.Id;
            Org.BouncyCastle.Asn1.Cms.AttributeTable table = new Org.BouncyCastle.Asn1.Cms.AttributeTable(signer.SignedAttrs);
            byte[] messageDigest = ((Asn1OctetString)First(table, PkcsObjectIdentifiers.Pkcs9AtMessageDigest)).GetOctets();
            Asn1Encodable time = First(table, PkcsObjectIdentifiers.Pkcs9AtSigningTime);
            Asn1Encodable contentType = First(table, PkcsObjectIdentifiers.Pkcs9AtContentType);
            DateTime signingTime = time == null ? DateTime.UtcNow : Time.GetInstance(time).ToDateTime();

            bool valid = true;
            byte[] expected = content != null ? Hash(digestOid, content) : contentHash;
            if (expected == null)
            {
                valid = false;
                status.getErrors().Add(new VerificationError("vs-05", "The content or its hash is needed to check the message digest of a detached signature"));
            }
            else if (!expected.SequenceEqual(messageDigest))
            {
                valid = false;
                status.getErrors().Add(new VerificationError("vs-03", "The message digest does not match the content"));
            }
            Org.BouncyCastle.Crypto.ISigner verifier = SignerUtilities.GetSigner(DigestUtilities.GetAlgorithmName(signer.DigestAlgorithm.Algorithm) + "withRSA");
            verifier.Init(false, certificate.GetPublicKey());
            byte[] signed = signer.SignedAttrs.GetEncoded(Asn1Encodable.Der);
            verifier.BlockUpdate(signed, 0, signed.Length);
            byte[] signature = signer.Signature.GetOctets();
            if (!verifier.VerifySignature(signature))
            {
                valid = false;
                status.getErrors().Add(new VerificationError("vs-04", "The signature value does not verify with the signer certificate"));
            }
            status.setStatus(valid ? SignerStatus.VALID : SignerStatus.INVALID);
            status.setSignerCertificate(TestPki.ToNet(certificate));
            status.setSignerCertificateVerificationResult(pki.Verify(certificate, signingTime));
            status.setSigningTime(time == null ? DateTime.MinValue : signingTime.ToLocalTime());
            status.setDigestAlgorithm(digestOid);
            status.setSignatureAlgorithm(signer.SignatureAlgorithm.Algorithm.Id);
            status.setSignature(Convert.ToBase64String(signature));
            status.setMessageDigest(Convert.ToBase64String(messageDigest));
            status.setContentType(contentType == null ? "" : contentType.ToString());
            status.setSignatureFormat(signer.UnsignedAttrs == null ? "CAdES-BES" : Format(new Org.BouncyCastle.Asn1.Cms.AttributeTable(signer.UnsignedAttrs)));
            if (signer.UnsignedAttrs != null)
            {
                foreach (Asn1Encodable item in signer.UnsignedAttrs)
                {
                    Attribute attribute = Attribute.GetInstance(item);
                    foreach (Asn1Encodable value in attribute.AttrValues)
                    {
                        if (attribute.AttrType.Equals(SignatureTimestamp))
                        {
                            SignatureVerificationResult timestamp = VerifyTimestampToken(value.GetEncoded(Asn1Encodable.Der), signature);
                            status.getTimeStamps().Add(timestamp);
                            status.setTimeStampDate(GenTime(value));
                        }
                        else if (attribute.AttrType.Equals(EsfAttributes.EscTimeStamp) || attribute.AttrType.Equals(EsfAttributes.CertCrlTimestamp))
                        {
                            status.getValidationDataTimeStamps().Add(VerifyTimestampToken(value.GetEncoded(Asn1Encodable.Der), ValidationData(signer, attribute.AttrType)));
                            status.setValidationDataTimeStampDate(GenTime(value));
                        }
                        else if (attribute.AttrType.Equals(EsfAttributes.ArchiveTimestampV2))
                        {
                            status.getArchiveTimeStamps().Add(VerifyTimestampToken(value.GetEncoded(Asn1Encodable.Der), ArchiveData(signedData, signer, content)));
                            status.setArchiveTimeStampDate(GenTime(value));
                        }
                        else if (attribute.AttrType.Equals(CmsAttributes.CounterSignature))
                        {
                            SignatureVerificationResult counter = new SignatureVerificationResult();
                            counter.getSigners().Add(VerifySigner(SignerInfo.GetInstance(value), signedData, certificates, signature, null));
                            status.getCounterSignatures().Add(counter);
                        }
                    }
                }
            }
            return status;
        }

        private static DateTime GenTime(Asn1Encodable token)
        {
            return new TimeStampToken(new CmsSignedData(token.GetEncoded(Asn1Encodable.Der))).TimeStampInfo.GenTime.ToLocalTime();
        }

        /// <summary>A timestamp token verified as a signature, its imprint checked against the SHA-256 hash of the data.</summary>
        public SignatureVerificationResult VerifyTimestampToken(byte[] token, byte[] stampedData)
        {
            token = new Asn1InputStream(token).ReadObject().GetEncoded(Asn1Encodable.Der);
            SignatureVerificationResult result = Verify(token, null, null);
            result.setType("TS");
            TimeStampToken parsed = new TimeStampToken(new CmsSignedData(token));
            byte[] expected = DigestUtilities.CalculateDigest(parsed.TimeStampInfo.MessageImprintAlgOid, stampedData);
            if (!expected.SequenceEqual(parsed.TimeStampInfo.GetMessageImprintDigest()))
            {
                SignerStatus signer = (SignerStatus)result.getSigners()[0];
                signer.setStatus(SignerStatus.INVALID);
                signer.getErrors().Add(new VerificationError("ts-01", "The timestamp does not cover this data"));
            }
            return result;
        }

        /// <summary>The signer that a path such as "0.1" names: a top-level signer, then counter-signatures.</summary>
        public static SignerInfo SignerAt(byte[] cms, string path)
        {
            SignedData signedData = SignedData.GetInstance(ContentInfo.GetInstance(Asn1Object.FromByteArray(cms)).Content);
            int[] indexes = ParsePath(path);
            SignerInfo signer = SignerInfo.GetInstance(signedData.SignerInfos[indexes[0]]);
            for (int i = 1; i < indexes.Length; i++)
            {
                signer = CounterSignatures(signer)[indexes[i]];
            }
            return signer;
        }

        public static int[] ParsePath(string path)
        {
            return string.IsNullOrEmpty(path) ? new[] { 0 } : path.Split('.').Select(int.Parse).ToArray();
        }

        private static List<SignerInfo> CounterSignatures(SignerInfo signer)
        {
            List<SignerInfo> counters = new List<SignerInfo>();
            if (signer.UnsignedAttrs == null) return counters;
            foreach (Asn1Encodable item in signer.UnsignedAttrs)
            {
                Attribute attribute = Attribute.GetInstance(item);
                if (attribute.AttrType.Equals(CmsAttributes.CounterSignature))
                    counters.AddRange(attribute.AttrValues.Cast<Asn1Encodable>().Select(SignerInfo.GetInstance));
            }
            return counters;
        }

        public static long Millis(DateTime utc)
        {
            return (utc.ToUniversalTime().Ticks - new DateTime(1970, 1, 1).Ticks) / 10000;
        }

        private static DerSequence Seq(params Asn1Encodable[] items)
        {
            return new DerSequence(items);
        }

        private static Attribute Attr(DerObjectIdentifier type, Asn1Encodable value)
        {
            return new Attribute(type, new DerSet(value));
        }

        private static Asn1Encodable First(Org.BouncyCastle.Asn1.Cms.AttributeTable table, DerObjectIdentifier type)
        {
            Attribute attribute = table[type];
            return attribute == null ? null : attribute.AttrValues[0];
        }

        private static bool Has(IDictionary<string, string> f, string key)
        {
            return f.ContainsKey(key) && f[key].Trim().Length > 0;
        }

        private static string Get(IDictionary<string, string> f, string key, string otherwise = "")
        {
            return Has(f, key) ? f[key] : otherwise;
        }

        private static DerOctetString Octets(string text)
        {
            return new DerOctetString(Encoding.UTF8.GetBytes(text));
        }

        private static string Text(Asn1Encodable octets)
        {
            return Encoding.UTF8.GetString(((Asn1OctetString)octets).GetOctets());
        }
    }
}
