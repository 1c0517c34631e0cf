/*
 * Signs a PDF in two phases with an external signer and a remote service reached through
 * clientAPI. getDataToSign runs init, which reserves a hex placeholder for /Contents, hashes the
 * byte ranges around it and keeps the prepared PDF, the placeholder offset and the digest in
 * fields; it then asks the service for the data the external signer must sign. sign sends the
 * resulting signature back, receives a CMS blob and writes it into the placeholder in place. For
 * the PAdES LTV formats, sign then appends a DSS of certificates, OCSP responses and CRLs, and for
 * PADES_LTV a document timestamp. Both phases must run on the same instance, in that order, after
 * the setters.
 */
using DorlaRex.Api;
using DorlaRex.Domain;
using DorlaRex.Domain.Verification;
using System;
using System.util;
using System.Collections.Generic;
using System.Collections;
using System.IO;
using System.Security.Cryptography.X509Certificates;
using Org.BouncyCastle.X509;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.Utilities.Encoders;
using Org.BouncyCastle.Crypto;

using iTextSharp.text;
using iTextSharp.text.pdf;
using System.Text;
using Org.BouncyCastle.Asn1;
using X509Certificate = System.Security.Cryptography.X509Certificates.X509Certificate;
using Org.BouncyCastle.Cms;
using DorlaRex.Lib.Kamusm;

namespace DorlaRex.Pdf
{
    /// <summary>
    /// Holds per-document signing state across the two phases, so one instance serves one PDF at a
    /// time.
    /// </summary>
    [Serializable()]
    public class PdfSigner
    {
        /// <summary>
        /// Sentinel value in fieldsToFlatten: the field keeps its current value but is still
        /// flattened when certifying, or made read-only otherwise.
        /// </summary>
        public const String FLATTEN_FIELD_ORIG_VALUE = "___skip";
        /// <summary>
        /// Sentinel value in fieldsToFlatten: the field is only marked read-only and is never
        /// flattened, even when certify is true.
        /// </summary>
        public const String FLATTEN_FIELD_SET_READONLY = "___readonly";

        /// <summary>
        /// Used for every remote step: OCSP and CRL queries, fingerprint and signature requests,
        /// timestamps and PAdES verification. It must be set before getDataToSign and sign.
        /// </summary>
        private MideViaClientAPI clientAPI;

        private string signerCertificate;

        private string digestAlgorithm;

        private string signatureAlgorithm;

        /// <summary>
        /// DateTime.MinValue means no signing time was given, and init then stamps the current
        /// clock.
        /// </summary>
        private DateTime signingTime;

        /// <summary>
        /// Filled by getDataToSign only when embedOcsp is set and the query returns status "0". The
        /// private putValidationData also overwrites it for each signer it processes.
        /// </summary>
        private string ocspResponse;

        private Boolean timeStampSignature;

        private Boolean embedOcsp;

        private Boolean embedCrl;

        /// <summary>
        /// Compared in sign against the MideViaClientAPI format constants (CADES_A, CADES_A_NOESC,
        /// PADES_LTV, PADES_LTV_NO_DTS) to choose the extra steps.
        /// </summary>
        private int extendedSignatureFormat;

        /// <summary>
        /// Bytes reserved for the CMS blob. A value of 0 becomes 10000 in init. The /Contents
        /// placeholder is twice this plus two characters, because the blob is written as hex
        /// between angle brackets.
        /// </summary>
        private int cmsSignatureSize;

        /// <summary>
        /// Byte offset of the /Contents placeholder inside signedPdfBytes, recorded by init and
        /// used by sign to splice in the hex signature.
        /// </summary>
        private int pdfSignaturePosition;

        /// <summary>
        /// Hash of the signed byte ranges, computed in init with digestAlgorithm and sent to the
        /// service in both phases.
        /// </summary>
        private byte[] messageDigest;

        /// <summary>
        /// The prepared PDF with an empty placeholder. sign overwrites the placeholder region in
        /// this array in place.
        /// </summary>
        private byte[] signedPdfBytes;

        /// <summary>
        /// The byte-range content, meaning the whole prepared PDF except the /Contents value. sign
        /// also sends it as alternative encapsulated content for the CADES_A formats.
        /// </summary>
        private byte[] content;

        /// <summary>
        /// On input, the visible field to sign into, or null. After init it holds the name the
        /// appearance actually used, and sign keys its result by that name.
        /// </summary>
        private string signatureFieldName;

        private string signatureText;

        private string signatureTextFontFile = null;

        /// <summary>
        /// -1 means no size was chosen, and this value is passed straight to the font constructor.
        /// </summary>
        private int signatureTextFontSize = -1;

        private string signatureTextFontEncoding = null;

        private Boolean certify = false;

        /// <summary>
        /// Maps form field names to a new value or to one of the two sentinel constants. init
        /// consults it only when it is non-null.
        /// </summary>
        private Hashtable fieldsToFlatten;

        private string contact;

        private string reason;

        private string name;

        private string location;

        private byte[] signatureImageBytes;

        private SignaturePolicyIdentifier signaturePolicyIdentifier;

        private string contentBase64;

        private byte[] signedFile;

        private Boolean acro6LayersActive = false;

        public PdfSigner()
        {

        }

        public PdfSigner(MideViaClientAPI clientAPI)
        {
            this.clientAPI = clientAPI;
        }

        public void setClientAPI(MideViaClientAPI clientAPI)
        {
            this.clientAPI = clientAPI;
        }

        /// <summary>
        /// A null field name makes init skip SetVisibleSignature, and the field name is then read
        /// back from the appearance.
        /// </summary>
        public void setPdfParams(String signatureFieldName, String signatureText)
        {
            this.signatureFieldName = signatureFieldName;
            this.signatureText = signatureText;
        }

        public void setSignatureParams(String signerCertificate, DateTime signingTime, String digestAlgorithm, String signatureAlgorithm)
        {
            this.signerCertificate = signerCertificate;
            this.digestAlgorithm = digestAlgorithm;
            this.signatureAlgorithm = signatureAlgorithm;
            this.signingTime = signingTime;
        }

        /// <summary>
        /// Leaves signingTime at DateTime.MinValue, so the signature date comes from the clock when
        /// init runs.
        /// </summary>
        public void setSignatureParams(String signerCertificate, String digestAlgorithm, String signatureAlgorithm)
        {
            this.signerCertificate = signerCertificate;
            this.digestAlgorithm = digestAlgorithm;
            this.signatureAlgorithm = signatureAlgorithm;
            this.signingTime = DateTime.MinValue;
        }

        /// <summary>
        /// Replaces only the certificate. The digest and any prepared PDF state stay as they are.
        /// </summary>
        public void updateCertificate(String signerCertificate)
        {
            this.signerCertificate = signerCertificate;
        }

        /// <summary>
        /// Any null text value is turned into an empty string by init before it goes into the
        /// signature dictionary.
        /// </summary>
        public void setPdfParamsEx(String contact, String name, String reason, String location, byte[] signatureImageBytes)
        {
            this.contact = contact;
            this.reason = reason;
            this.name = name;
            this.location = location;
            this.signatureImageBytes = signatureImageBytes;
        }

        public void setAcro6LayersActive(Boolean acro6LayersActive)
        {
            this.acro6LayersActive = acro6LayersActive;
        }

        public void setTimeStampSignature(Boolean timeStampSignature)
        {
            this.timeStampSignature = timeStampSignature;
        }
        public void setExtendedSignatureFormat(int extendedSignatureFormat)
        {
            this.extendedSignatureFormat = extendedSignatureFormat;
        }
        public void setEmbedOcsp(Boolean embedOcsp)
        {
            this.embedOcsp = embedOcsp;
        }
        public void setEmbedCrl(Boolean embedCrl)
        {
            this.embedCrl = embedCrl;
        }

        public void setSignaturePolicyIdentifier(SignaturePolicyIdentifier signaturePolicyIdentifier)
        {
            this.signaturePolicyIdentifier = signaturePolicyIdentifier;
        }

        public SignaturePolicyIdentifier getSignaturePolicyIdentifier()
        {
            return signaturePolicyIdentifier;
        }

        /// <summary>
        /// Must be at least the length of the CMS blob the service returns, or sign throws. A value
        /// of 0 selects the 10000-byte default.
        /// </summary>
        public void setSignatureSize(int signatureSize)
        {
            this.cmsSignatureSize = signatureSize;
        }
        public void setSignatureTextFont(String fontFilePath, String fontEncoding, int fontSize)
        {
            this.signatureTextFontFile = fontFilePath;
            this.signatureTextFontSize = fontSize;
            this.signatureTextFontEncoding = fontEncoding;
        }

        /// <summary>
        /// With a map, init first fills the listed fields, then flattens them when certifying or
        /// makes them read-only otherwise. The overload without a map skips that pre-pass.
        /// </summary>
        public void setCertifySignature(Boolean certify, Hashtable fieldsToFlatten)
        {
            this.certify = certify;
            this.fieldsToFlatten = fieldsToFlatten;
        }

        public void setCertifySignature(Boolean certify)
        {
            this.certify = certify;
            this.fieldsToFlatten = null;
        }

        /// <summary>
        /// Prepares the PDF for signing and fills content, messageDigest, signedPdfBytes,
        /// pdfSignaturePosition and signatureFieldName. It throws DorlaRexException on a null
        /// stream, a missing signature field, or I/O and document errors.
        /// </summary>
        private void init(Stream pdfToSign)
        {

            if (pdfToSign == null)
            {
                throw new DorlaRexException(
                        DorlaRexException.EC_PDF_NULL, "Pdf to sign cannot be null", null);
            }

            try
            {

                PdfReader reader = new PdfReader(pdfToSign);

                // Optional pre-pass that edits form fields in a temporary copy, then re-reads that
                // copy so the signature covers the edited form.
                if (fieldsToFlatten != null)
                {
                    MemoryStream msTemp = new MemoryStream();
                    // Append mode is used only when not certifying, so earlier revisions stay
                    // untouched. Certifying rewrites the file, which allows flattening. '\0' keeps
                    // the existing PDF version.
                    PdfStamper stamperTemp = new PdfStamper(reader, msTemp, '\0', !certify);

                    if (certify)
                    {
                        // With partial flattening, only the fields passed to PartialFormFlattening
                        // below are flattened.
                        stamperTemp.FormFlattening = true;
                    }

                    AcroFields formTemp = stamperTemp.AcroFields;
                    INullValueDictionary<string, AcroFields.Item> fieldsTemp = formTemp.Fields;
                    // Iterates the document's fields, not the map. Map keys that match no field
                    // are ignored, and fields absent from the map get a null lookup and are left
                    // alone.
                    foreach (string fieldName in fieldsTemp.Keys)
                    {
                        String fieldValue = (String)fieldsToFlatten[fieldName];
                        if (fieldValue != null)
                        {
                            if (fieldValue.Equals(FLATTEN_FIELD_SET_READONLY))
                            {
                                formTemp.SetFieldProperty(fieldName, "setfflags", PdfFormField.FF_READ_ONLY, null);
                                // Read-only fields skip the value and flattening steps below.
                                continue;
                            }
                            else if (!fieldValue.Equals(FLATTEN_FIELD_ORIG_VALUE))
                            {
                                formTemp.SetField(fieldName, fieldValue);
                            }
                            if (certify)
                            {
                                stamperTemp.PartialFormFlattening(fieldName);
                            }
                            else
                            {
                                formTemp.SetFieldProperty(fieldName, "setfflags", PdfFormField.FF_READ_ONLY, null);
                            }

                        }
                    }
                    stamperTemp.Close();
                    // Later steps read the edited copy; the original reader is no longer used.
                    reader = new PdfReader(msTemp.ToArray());
                }

                // No output stream is passed; the prepared bytes are fetched later with
                // GetSignedPdfBytes. Append mode again applies only when not certifying.
                PdfStamper stamper = PdfStamper.CreateSignature(
                        reader, null, '\0', null, !certify);
                {
                    PdfSignatureAppearance appearance = stamper
                            .SignatureAppearance;
                    {
                        Font font = null;
                        {
                            // A custom font file is embedded. Both branches fall back to "Cp1254"
                            // when no encoding was set.
                            if (signatureTextFontFile != null)
                            {
                                BaseFont bf = BaseFont.CreateFont(
                                  signatureTextFontFile,
                                  signatureTextFontEncoding == null ? "Cp1254" : signatureTextFontEncoding,
                                  true);
                                font = new Font(bf, signatureTextFontSize);
                            }
                            else
                            {
                                font = FontFactory.GetFont("Times-Roman", signatureTextFontEncoding == null ? "Cp1254" : signatureTextFontEncoding, true, signatureTextFontSize);
                            }
                            appearance.Layer2Font = font;
                            appearance.Layer2Text = signatureText;
                            appearance.Acro6Layers = acro6LayersActive;
                            if (certify)
                            {
                                // Certifying allows later form filling and annotations without
                                // invalidating the certification.
                                appearance.CertificationLevel = PdfSignatureAppearance.CERTIFIED_FORM_FILLING_AND_ANNOTATIONS;
                            }

                            if (signatureImageBytes != null)
                            {
                                Image image = Image.GetInstance(signatureImageBytes);
                                appearance.Image = image;
                            }
                            try
                            {
                                if (signatureFieldName != null)
                                {
                                    // SetVisibleSignature throws when the named field is absent,
                                    // and that error is rethrown with
                                    // EC_PDF_SIGNATURE_FIELD_NOT_FOUND.
                                    appearance.SetVisibleSignature(signatureFieldName);
                                }
                            }
                            catch (Exception e)
                            {
                                throw new DorlaRexException(
                                        DorlaRexException.EC_PDF_SIGNATURE_FIELD_NOT_FOUND, "Specified signature field not found", e);
                            }

                            {
                                // The ETSI.CAdES.detached subfilter marks the signature as a
                                // detached CAdES blob in PAdES style.
                                PdfSignature signatureDictionary = new PdfSignature(PdfName.AdobePpklite, new PdfName("ETSI.CAdES.detached"));
                                // The signing time given to setSignatureParams, else the clock.
                                signatureDictionary.Date = signingTime == DateTime.MinValue ? new PdfDate() : new PdfDate(signingTime);

                                // Null values are replaced on the fields themselves, so they stay
                                // empty strings on later calls too.
                                if (contact == null)
                                    contact = "";

                                signatureDictionary.Contact = contact;

                                if (name == null)
                                    name = "";

                                signatureDictionary.Name = name;

                                if (reason == null)

                                    reason = "";

                                signatureDictionary.Reason = reason;

                                if (location == null)
                                    location = "";

                                signatureDictionary.Location = location;

                                appearance.CryptoDictionary = signatureDictionary;

                                if (cmsSignatureSize == 0)
                                    cmsSignatureSize = 10000;


                                // Reserves the /Contents hole. With the default 10000 bytes, this
                                // is 10000*2+2 = 20002 characters: hex digits plus the two
                                // brackets.
                                NullValueDictionary<PdfName, int> exc = new NullValueDictionary<PdfName, int>();
                                exc.Add(PdfName.Contents, cmsSignatureSize * 2 + 2);
                                appearance.PreClose(exc);

                                // RangeStream yields the file minus the reserved hole, which is
                                // exactly what the signature must cover.
                                content = streamToByteArray(appearance
                                        .RangeStream);


                                // getAlgorithmName turns the configured digest name into a name
                                // HashAlgorithm.Create accepts.
                                messageDigest = System.Security.Cryptography.HashAlgorithm.Create(
                                    MideViaClientAPI.getAlgorithmName(digestAlgorithm)).ComputeHash(content);

                                signedPdfBytes = appearance.GetSignedPdfBytes();

                                {
                                    Hashtable excs = appearance
                                            .GetExclusionLocations();
                                    // The exclusion entry for /Contents records where the
                                    // placeholder starts. Without it the signature could not be
                                    // spliced in later.
                                    PdfLiteral literalTemp = (PdfLiteral)excs[PdfName.Contents];

                                    if (literalTemp == null)
                                    {
                                        throw new DorlaRexException(
                                                DorlaRexException.EC_PDF_UNKNONW_ERROR, "Unknown error in signing, please report this.", null);
                                    }
                                    pdfSignaturePosition = literalTemp.Position;

                                    // Reads the name back from the appearance, because
                                    // signatureFieldName may have been null on entry.
                                    signatureFieldName = appearance.FieldName;
                                }
                            }
                        }
                    }
                }

            }
            catch (System.IO.IOException ex)
            {
                throw new DorlaRexException(DorlaRexException.EC_PDF_IO_ERROR, "I/O Error", ex);
            }
            catch (DocumentException ex)
            {
                throw new DorlaRexException(DorlaRexException.EC_PDF_ERR_WRITE_TO_OUT,
                        "Error writing to pdf output stream", ex);
            }


        }

        public string getDataToSign(Stream pdfToSign)
        {
            return getDataToSign(pdfToSign, false);
        }

        /// <summary>
        /// First phase. It prepares the PDF, optionally fetches OCSP, and asks the service to build
        /// the data the external signer must sign. includeAlgorithmId is passed to the service
        /// unchanged.
        /// </summary>
        public string getDataToSign(Stream pdfToSign, Boolean includeAlgorithmId)
        {

            init(pdfToSign);

            OcspResponse ocspResp;
            // A status other than "0" leaves ocspResponse as it was, which is null on a fresh
            // instance, and does not raise an error.
            if (embedOcsp)
            {
                ocspResp = clientAPI.queryOCSP(signerCertificate);
                if (ocspResp.getStatusCode().Equals("0"))
                {
                    ocspResponse = ocspResp.getOcspResponse();
                }
            }

            // The service builds the data to sign from the local digest, the certificate, the
            // policy and the revocation options. The PDF bytes themselves are not sent.
            FingerPrintRequest fingerPrintRequest = new FingerPrintRequest();
            fingerPrintRequest.setMessageDigest(messageDigest);
            fingerPrintRequest.setIncludeAlgorithmId(includeAlgorithmId);
            fingerPrintRequest.setDigestAlgorithm(digestAlgorithm);
            fingerPrintRequest.setSigningCertificate(signerCertificate);
            fingerPrintRequest.setSignaturePolicyIdentifier(signaturePolicyIdentifier);
            fingerPrintRequest.setOcspResponse(ocspResponse);
            fingerPrintRequest.setEmbedCrl(embedCrl);

            FingerPrintResponse fingerPrintResponse = clientAPI.requestFingerPrint(fingerPrintRequest);

            // A failed response becomes an exception that carries the service's own status code
            // and message.
            if (!fingerPrintResponse.isResult())
            {
                throw new DorlaRexException(fingerPrintResponse.getStatusCode(),
                     fingerPrintResponse.getStatusMessage(), null);
            }

            return fingerPrintResponse.getDataToSign();
        }

        public string getDataToSign(byte[] pdfToSign, Boolean includeAlgorithmId)
        {
            return getDataToSign(new MemoryStream(pdfToSign), includeAlgorithmId);
        }

        /// <summary>
        /// Valid only after getDataToSign, because messageDigest is null before init runs.
        /// </summary>
        public string getMessageDigest()
        {
            return Convert.ToBase64String(this.messageDigest);
        }

        /// <summary>
        /// Second phase. signature is the external signer's output over the data returned by
        /// getDataToSign. It needs the state left by init on this instance and writes the final PDF
        /// to signedPdf.
        /// </summary>
        public PdfVerificationResult sign(String signature, Stream signedPdf)
        {
            PdfVerificationResult pdfVerificationResult = null;
            UTF8Encoding utf8 = new UTF8Encoding();

            try
            {
                SignatureRequest signatureRequest = new SignatureRequest();
                signatureRequest.setDigestAlgorithm(digestAlgorithm);
                signatureRequest.setMessageDigest(messageDigest);
                signatureRequest.setSignature(signature);
                signatureRequest.setSignatureAlgorithm(signatureAlgorithm);
                signatureRequest.setSigningCertificate(signerCertificate);
                signatureRequest.setSignaturePolicyIdentifier(signaturePolicyIdentifier);
                signatureRequest.setTimeStampSignature(timeStampSignature);
                signatureRequest.setOcspResponse(ocspResponse);
                signatureRequest.setEmbedCrl(embedCrl);
                signatureRequest.setExtendedSignatureFormat(extendedSignatureFormat);

                signatureRequest.setPdfSignature(true);
                // The CAdES-A formats also send the byte-range content, so the service can include
                // it in place of the detached content.
                if (extendedSignatureFormat == MideViaClientAPI.CADES_A ||
                    extendedSignatureFormat == MideViaClientAPI.CADES_A_NOESC)
                {
                    signatureRequest.setEncapsulatedContentAlt(this.content);
                }

                // Both PAdES LTV formats force a signature timestamp, whatever
                // setTimeStampSignature chose.
                if (extendedSignatureFormat == MideViaClientAPI.PADES_LTV ||
                    extendedSignatureFormat == MideViaClientAPI.PADES_LTV_NO_DTS)
                {
                    signatureRequest.setTimeStampSignature(true);
                }

                SignatureResponse signatureResponse = clientAPI.requestSignature(signatureRequest);

                if (!signatureResponse.isResult())
                {
                    throw new DorlaRexException(signatureResponse.getStatusCode(),
                            signatureResponse.getStatusMessage(), signatureResponse.getException());
                }

                // A zero-filled buffer of exactly cmsSignatureSize bytes makes the hex string
                // exactly as long as the placeholder. For example, a 7000-byte blob in a
                // 10000-byte buffer still yields 20002 characters.
                byte[] cmsSignedData = new byte[cmsSignatureSize];

                byte[] cmsSignedDataBytes = Convert.FromBase64String(
                        signatureResponse.getCmsSignedData());

                if (cmsSignedDataBytes.Length > cmsSignatureSize)
                {
                    throw new DorlaRexException(
                      DorlaRexException.EC_PDF_IO_ERROR, "Signature size is less than the required size. Current signatureSize value: "
                          + cmsSignatureSize + " Set signatureSize paremeter to a value greater than "
                          + cmsSignedDataBytes.Length, null);
                }

                Array.Copy(cmsSignedDataBytes, 0, cmsSignedData, 0,
                        cmsSignedDataBytes.Length);

                MemoryStream stream = new MemoryStream();
                // Hex writing produces "<...>" with two digits per byte, matching the reserved
                // width.
                new PdfString(cmsSignedData).SetHexWriting(true).ToPdf(null,
                        stream);
                byte[] encodedBytesAsHexString = stream.ToArray();

                // Overwrites only the placeholder region. The byte ranges are unchanged, so the
                // digest computed in init still matches.
                Array.Copy(encodedBytesAsHexString, 0, signedPdfBytes,
                        pdfSignaturePosition, encodedBytesAsHexString.Length);

                // PADES_LTV first adds revocation data in an incremental update, then a document
                // timestamp over the result. The timestamp has to come last so that it also covers
                // the DSS.
                if (extendedSignatureFormat == MideViaClientAPI.PADES_LTV)
                {
                    MemoryStream fsSigned = new MemoryStream(signedPdfBytes);
                    MemoryStream fsLTV = new MemoryStream();

                    ArrayList svrList = new ArrayList();
                    svrList.Add(signatureResponse.getSignatureVerificationResult());

                    // Adds the DSS as an incremental update, then timestamps that output, so the
                    // timestamp covers the DSS.
                    putValidationData(fsSigned, fsLTV, svrList);

                    MemoryStream mrTemp = new MemoryStream(fsLTV.ToArray());
                    MemoryStream fsLT = new MemoryStream();
                    putDocumentTimestamp(mrTemp, fsLT);

                    byte[] ltValidatedPdfBytes = fsLT.ToArray();
                    signedPdf.Write(ltValidatedPdfBytes, 0, ltValidatedPdfBytes.Length);
                    pdfVerificationResult = clientAPI.verifyPAdESSignature(new MemoryStream(ltValidatedPdfBytes), null, null);
                }
                else if (extendedSignatureFormat == MideViaClientAPI.PADES_LTV_NO_DTS)
                {
                    MemoryStream fsSigned = new MemoryStream(signedPdfBytes);
                    MemoryStream fsLTV = new MemoryStream();

                    ArrayList svrList = new ArrayList();
                    svrList.Add(signatureResponse.getSignatureVerificationResult());

                    putValidationData(fsSigned, fsLTV, svrList);

                    // Same as PADES_LTV but without the document timestamp; the DSS update is the
                    // final revision.
                    byte[] ltValidatedPdfBytes = fsLTV.ToArray();
                    signedPdf.Write(ltValidatedPdfBytes, 0, ltValidatedPdfBytes.Length);
                    pdfVerificationResult = clientAPI.verifyPAdESSignature(new MemoryStream(ltValidatedPdfBytes), null, null);
                }
                else
                {
                    // Other formats need no extra revision. The result is built from the signature
                    // response and keyed by the field name recorded in init.
                    signedPdf.Write(signedPdfBytes, 0, signedPdfBytes.Length);

                    pdfVerificationResult = new PdfVerificationResult();
                    pdfVerificationResult.addSignatureVerificationResult(signatureFieldName,
                            signatureResponse.getSignatureVerificationResult());
                }
            }
            catch (System.IO.IOException ex)
            {
                throw new DorlaRexException(DorlaRexException.EC_PDF_IO_ERROR, "I/O Error", ex);
            }

            return pdfVerificationResult;
        }

        /// <summary>
        /// Appends a DSS revision that keeps any existing DSS entries and adds validation data for
        /// each result's first signer and that signer's timestamp signers. Every failure is wrapped
        /// as EC_PDF_LTV_ERROR.
        /// </summary>
        public void putValidationData(Stream signedPdf, Stream signedPdfWithLTV, ArrayList/*<SignatureVerificationResult>*/ svrList)
        {
            try
            {
                byte[] signedPdfBytes = streamToByteArray(signedPdf);
                PdfReader reader = new PdfReader(signedPdfBytes);
                // Append mode is required, because rewriting the file would invalidate the
                // existing signature's byte ranges.
                PdfStamper stamper = new PdfStamper(reader, signedPdfWithLTV, '\0', true);

                PdfDocumentSecurityStore dss = getDocumentSecurityStore(reader);

                foreach (SignatureVerificationResult svr in svrList)
                {
                    // Only the first signer of each verification result is processed.
                    SignerStatus signerStatus = (SignerStatus)svr.getSigners()[0];
                    putValidationData(dss, signerStatus);

                    if (signerStatus.getTimeStamps().Count > 0)
                    {
                        foreach (SignatureVerificationResult timestampSVR in signerStatus.getTimeStamps())
                        {
                            SignerStatus tsSignerStatus = (SignerStatus)
                                timestampSVR.getSigners()[0];
                            putValidationData(dss, tsSignerStatus);
                        }
                    }
                }

                stamper.addDocumentSecurityStore(dss);
                stamper.Close();
            }
            catch (Exception e)
            {
                throw new DorlaRexException(DorlaRexException.EC_PDF_LTV_ERROR, "PAdES-LTV iptal bilgileri eklenirken hata oluştu!", e);
            }
        }

        /// <summary>
        /// Seeds a new store with the certificates, OCSP responses and CRLs of an existing DSS, so
        /// the DSS written later keeps the earlier entries. Without a DSS in the catalog, the store
        /// starts empty.
        /// </summary>
        private PdfDocumentSecurityStore getDocumentSecurityStore(PdfReader reader)
        {
            PdfDocumentSecurityStore dss = new PdfDocumentSecurityStore();

            try
            {
                // check if document already have DSS (append modus)
                PdfDictionary catalog = reader.Catalog;
                PdfDictionary dict = catalog.GetAsDict(new PdfName("DSS"));
                if (dict != null)
                {
                    // read existing certificates
                    PdfArray certArray = dict.GetAsArray(new PdfName("Certs"));
                    if (certArray != null)
                    {
                        for (int i = 0; i < certArray.Size; i++)
                        {
                            // Each array entry is read as an indirect reference to a stream, and
                            // the raw stream bytes are registered.
                            PdfIndirectReference certRef = certArray.GetAsIndirectObject(i);
                            int certNumber = certRef.Number;
                            PrStream stream = (PrStream)reader.GetPdfObject(certNumber);
                            byte[] bytes = PdfReader.GetStreamBytes(stream);
                            dss.registerCertificate(bytes);
                        }
                    }

                    // read existing OCSP responses
                    PdfArray ocspArray = dict.GetAsArray(new PdfName("OCSPs"));
                    if (ocspArray != null)
                    {
                        for (int i = 0; i < ocspArray.Size; i++)
                        {
                            PdfIndirectReference ocspRef = ocspArray.GetAsIndirectObject(i);
                            int ocspNumber = ocspRef.Number;
                            var stream = (PrStream)reader.GetPdfObject(ocspNumber);
                            var bytes = PdfReader.GetStreamBytes(stream);
                            dss.registerOcspResp(bytes);
                        }
                    }

                    // read existing CRL
                    PdfArray crlArray = dict.GetAsArray(new PdfName("CRLs"));
                    if (crlArray != null)
                    {
                        for (int i = 0; i < crlArray.Size; i++)
                        {
                            PdfIndirectReference crlRef = crlArray.GetAsIndirectObject(i);
                            int crlNumber = crlRef.Number;
                            var stream = (PrStream)reader.GetPdfObject(crlNumber);
                            var bytes = PdfReader.GetStreamBytes(stream);
                            dss.registerCrl(bytes);
                        }
                    }
                }
            }
            catch (IOException e)
            {
                throw new DorlaRexException(DorlaRexException.EC_PDF_LTV_ERROR, "PAdES-LTV mevcut DSS iptal bilgileri okunurken hata oluştu!", e);
            }

            return dss;
        }

        /// <summary>
        /// Registers the signer and CA certificates, then the revocation data. OCSP is tried for
        /// the signer, with a CRL as fallback. When OCSP succeeds, the CRL of the revocation
        /// certificate is fetched, and then the CRL of each CA certificate. Failed CRL queries are
        /// skipped silently.
        /// </summary>
        private void putValidationData(PdfDocumentSecurityStore dss, SignerStatus ss)
        {
            // Slot 0 holds the signer certificate's registration key, and slots 1..n hold those of
            // the CA certificates in list order.
            int[] signerCertKey = new int[ss.getSignerCertificateVerificationResult().getCaCertificates().Count + 1];
            signerCertKey[0] = dss.registerCertificate(ss.getSignerCertificate().GetRawCertData());
            for (int i = 0; i < ss.getSignerCertificateVerificationResult().getCaCertificates().Count; i++)
            {
                X509Certificate cert = (X509Certificate)ss.getSignerCertificateVerificationResult().getCaCertificates()[i];
                signerCertKey[i + 1] = dss.registerCertificate(cert.GetRawCertData());
            }

            Boolean isOCSPValidationValue = true;

            OcspResponse ocspResp = clientAPI.queryOCSP(ss.getSignerCertificateBase64());
            // Status "0" is the success code throughout this class.
            if (ocspResp.getStatusCode().Equals("0"))
            {
                // This also updates the instance's ocspResponse, which getDataToSign and sign send
                // to the service.
                this.ocspResponse = ocspResp.getOcspResponse();
                byte[] ocspBytes = Convert.FromBase64String(ocspResponse);
                if (ocspBytes != null)
                {
                    dss.registerOcspResp(ocspBytes);
                }
                else
                {
                    isOCSPValidationValue = false;
                }
            }
            else
            {
                isOCSPValidationValue = false;
            }

            String fileBase64CrlResp = null;
            byte[] fileBytesCrlResp = null;
            CrlResponse crlResp = null;

            String fileBase64CrlRespAra = null;
            byte[] fileBytesCrlRespAra = null;
            CrlResponse crlRespAra = null;

            // CRL fallback for the signer, used only when OCSP did not give a usable response.
            if (!isOCSPValidationValue)
            {
                crlResp = clientAPI.queryCRL(ss.getSignerCertificateBase64(), null);
                if (crlResp.getStatusCode().Equals("0"))
                {
                    fileBase64CrlResp = crlResp.getCrlResponse();
                    fileBytesCrlResp = Convert.FromBase64String(fileBase64CrlResp);
                    if (fileBytesCrlResp != null)
                    {
                        dss.registerCrl(fileBytesCrlResp);
                    }
                }
            }

            if (isOCSPValidationValue)
            {
                // Re-imported as X509Certificate2 because the older X509Certificate type does not
                // expose extensions.
                X509Certificate certRevocation = ss.getSignerCertificateVerificationResult().getCertificateRevocationResult().getRevocationCertificate();
                byte[] certBytes = certRevocation.Export(X509ContentType.Cert);
                X509Certificate2 revokedCert2 = new X509Certificate2(certBytes);
                // Looks up the OCSP no-check extension by its OID. Its presence means the
                // certificate needs no revocation check of its own.
                X509Extension ocspNocheckExt = revokedCert2.Extensions["1.3.6.1.5.5.7.48.1.5"];

                // A certificate whose subject and issuer names match is treated as self-signed, so
                // it gets no CRL query, and neither does a certificate with the no-check
                // extension.
                if (!certRevocation.GetName().Equals(certRevocation.GetIssuerName()) && ocspNocheckExt == null)
                {
                    crlRespAra = clientAPI.queryCRL(Convert.ToBase64String(certRevocation.GetRawCertData()), null);
                    if (crlRespAra.getStatusCode().Equals("0"))
                    {
                        fileBase64CrlRespAra = crlRespAra.getCrlResponse();
                        fileBytesCrlRespAra = Convert.FromBase64String(fileBase64CrlRespAra);
                        if (fileBytesCrlRespAra != null)
                        {
                            dss.registerCrl(fileBytesCrlRespAra);
                        }
                    }
                }
            }
            // Fetches a CRL for each CA certificate, skipping self-signed ones by the same name
            // comparison.
            for (int i = 0; i < ss.getSignerCertificateVerificationResult().getCaCertificates().Count; i++)
            {
                X509Certificate certCa = (X509Certificate)ss.getSignerCertificateVerificationResult().getCaCertificates()[i];
                if (!certCa.GetName().Equals(certCa.GetIssuerName()))
                {
                    crlResp = clientAPI.queryCRL(Convert.ToBase64String(certCa.GetRawCertData()), null);
                    if (crlResp.getStatusCode().Equals("0"))
                    {
                        fileBase64CrlResp = crlResp.getCrlResponse();
                        fileBytesCrlResp = Convert.FromBase64String(fileBase64CrlResp);
                        if (fileBytesCrlResp != null)
                        {
                            dss.registerCrl(fileBytesCrlResp);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Appends a document timestamp signature over the whole input PDF, writing the result to
        /// timestampedPdf. Any error, including a failed timestamp response, is wrapped as
        /// EC_PDF_LTV_ERROR.
        /// </summary>
        public void putDocumentTimestamp(Stream originalPdf, Stream timestampedPdf)
        {
            try
            {
                PdfReader reader = new PdfReader(originalPdf);
                // Append mode keeps earlier signatures and the DSS intact, and the timestamp's
                // byte ranges cover them.
                PdfStamper stp = PdfStamper.CreateSignature(reader, timestampedPdf, '\0', null, true);
                PdfSignatureAppearance sap = stp.SignatureAppearance;

                // The ETSI.RFC3161 subfilter and the DocTimeStamp type mark this as a document
                // timestamp, not a signer's signature.
                PdfSignature dic = new PdfSignature(PdfName.AdobePpklite, new PdfName("ETSI.RFC3161"));
                dic.Put(PdfName.V, new PdfNumber(0));
                dic.Put(PdfName.TYPE, new PdfName("DocTimeStamp"));

                sap.CryptoDictionary = dic;

                // 6000 bytes are reserved for the token, so the placeholder is 6000*2+2 = 12002
                // characters. A longer token makes Array.Copy throw, and that error is wrapped
                // below.
                int contentEstimated = 6000;
                NullValueDictionary<PdfName, int> exc = new NullValueDictionary<PdfName, int>();
                exc[PdfName.Contents] = contentEstimated * 2 + 2;
                sap.PreClose(exc);

                byte[] content = streamToByteArray(sap.RangeStream);

                // The byte-range content is sent to the service, which returns the timestamp
                // token.
                TimestampResponse tsr = clientAPI.requestTimestamp(content, true);
                if (!tsr.isResult())
                {
                    throw new DorlaRexException(DorlaRexException.EC_PDF_LTV_ERROR, tsr.getStatusCode() + " - " + tsr.getStatusMessage(), null);
                }

                byte[] timestampedBytes = tsr.getTimestamp();
                byte[] paddedSig = new byte[contentEstimated];
                Array.Copy(timestampedBytes, 0, paddedSig, 0, timestampedBytes.Length);

                PdfDictionary dic2 = new PdfDictionary();
                PdfString str = new PdfString(paddedSig).SetHexWriting(true);
                dic2.Put(PdfName.Contents, str);

                // Close fills the reserved /Contents with the padded hex token and writes the
                // finished file.
                sap.Close(dic2);
            }
            catch (Exception e)
            {
                throw new DorlaRexException(DorlaRexException.EC_PDF_LTV_ERROR, "PAdES-LTV Belge zaman damgası eklenirken hata oluştu!", e);
            }
        }

        /// <summary>
        /// Copies a stream from its current position to its end in 1024-byte chunks and returns
        /// null for a null stream. The source stream is neither rewound nor closed.
        /// </summary>
        public static byte[] streamToByteArray(Stream stream)
        {
            if (stream == null)
            {
                return null;
            }

            MemoryStream baos = new MemoryStream();
            byte[] b = new byte[1024];
            int i = 0;
            while ((i = stream.Read(b, 0, b.Length)) > 0)
            {
                baos.Write(b, 0, i);
            }
            baos.Flush();

            return baos.ToArray();
        }

        public String getContentBase64()
        {
            return contentBase64;
        }

        public void setContentBase64(String contentBase64)
        {
            this.contentBase64 = contentBase64;
        }

        public byte[] getSignedFile()
        {
            return signedFile;
        }

        public void setSignedFile(byte[] signedFile)
        {
            this.signedFile = signedFile;
        }
    }
}
