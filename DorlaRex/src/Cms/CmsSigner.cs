/*
 * Prepares a CMS signature in two round trips to a remote service reached through clientAPI. The
 * caller sets options through the setters, then calls getDataToSign. That runs init to compute
 * messageDigest from the content, or from an existing signature for parallel and serial modes. It
 * may also fetch an OCSP response and a content timestamp, and it asks the service for the data to
 * sign. The caller signs that data outside this class and passes the result to sign, which sends a
 * signature request built from the same fields and writes the returned CMS bytes to a stream.
 * Because messageDigest, ocspResponse, contentTimestamp and serialSignerPath are filled during
 * getDataToSign, sign must follow it on the same instance.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using DorlaRex.Api;
using DorlaRex.Domain;
using DorlaRex.Domain.Verification;

namespace DorlaRex.Cms
{
    /// <summary>
    /// Binary serialization covers every field, including clientAPI and endUserInfo, so any
    /// non-null value held there must be of a serializable type for serialization to succeed.
    /// </summary>
    [Serializable]
    public class CmsSigner
    {
        /// <summary>
        /// Commitment-type OIDs accepted by setCommitmentType.
        /// </summary>
        public const string COMMITMENT_TYPE_PROOF_OF_ORIGIN = "1.2.840.113549.1.9.16.6.1";
        public const string COMMITMENT_TYPE_PROOF_OF_RECEIPT = "1.2.840.113549.1.9.16.6.2";
        public const string COMMITMENT_TYPE_PROOF_OF_DELIVERY = "1.2.840.113549.1.9.16.6.3";
        public const string COMMITMENT_TYPE_PROOF_OF_SENDER = "1.2.840.113549.1.9.16.6.4";
        public const string COMMITMENT_TYPE_PROOF_OF_APPROVAL = "1.2.840.113549.1.9.16.6.5";
        public const string COMMITMENT_TYPE_PROOF_OF_CREATION = "1.2.840.113549.1.9.16.6.6";
        /// <summary>
        /// Carries every remote call made here: verifySignature, queryOCSP, requestTimestamp,
        /// requestFingerPrint and requestSignature. It must be set before getDataToSign or sign.
        /// </summary>
        private MideViaClientAPI clientAPI = null;

        private string signerCertificate = null;
        /// <summary>
        /// Compared with == against DIGEST_SHA1 and DIGEST_SHA2. For string operands this compares
        /// characters, so a different string instance with the same value still matches.
        /// </summary>
        private string digestAlgorithm = null;
        private string signatureAlgorithm = null;
        /// <summary>
        /// DateTime.MinValue marks that no signing time was given; the three-argument
        /// setSignatureParams resets it to this.
        /// </summary>
        private DateTime signingTime = DateTime.MinValue;
        /// <summary>
        /// Set by getDataToSign only when embedOcsp is on and the OCSP query returns status "0". It
        /// is never cleared, so a response from an earlier call is still sent if a later query
        /// fails.
        /// </summary>
        private string ocspResponse = null;
        /// <summary>
        /// Sent only by sign; getDataToSign does not pass it.
        /// </summary>
        private bool timeStampSignature = false;
        private bool embedOcsp = false;
        private bool embedCrl = false;
        /// <summary>
        /// Sent with sign. Its value is compared with CADES_A and CADES_A_NOESC to decide the
        /// external content of a detached signature.
        /// </summary>
        private int extendedSignatureFormat = 0;
        private bool addContentTimestamp = false;
        private string commitmentType = null;
        private SignerLocation signerLocation = null;
        private string contentIndentifier = null;
        private string contentHintDescription = null;
        private ContentReference contentReference = null;
        /// <summary>
        /// Once filled, it is reused on every later getDataToSign and sign, even if the content
        /// setters change afterwards.
        /// </summary>
        private byte[] contentTimestamp = null;
        private string claimedRole = null;
        private SignaturePolicyIdentifier signaturePolicyIdentifier = null;

        /// <summary>
        /// Read only in parallel mode, as the content to digest when verification returns no
        /// content.
        /// </summary>
        private byte[] externalContent = null;
        private byte[] messageDigest = null;
        /// <summary>
        /// Opened and read in full by init on each call, and read again by sign for a detached
        /// parallel or serial signature.
        /// </summary>
        private FileInfo encapsulatedContent = null;
        private byte[] encapsulatedContentAlt = null;
        /// <summary>
        /// The content being signed, as init last read it; the content timestamp stamps it.
        /// </summary>
        private byte[] signedContent = null;
        /// <summary>
        /// Passed unchanged to requestTimestamp, requestFingerPrint and requestSignature; it may be
        /// null.
        /// </summary>
        private EndUserInfo endUserInfo = null;
        private bool detachedSignature = false;
        private bool parallelSignature = false;

        private bool serialSignature = false;
        /// <summary>
        /// The first index selects a top-level signer. Each later index selects a counter-signature
        /// of the signer chosen so far.
        /// </summary>
        private int[] serialSignerPath = null;
        private string contentBase64 = null;
        private byte[] signedFile = null;

        /// <summary>
        /// Leaves clientAPI null, so setClientAPI must be called before any step that contacts the
        /// service.
        /// </summary>
        public CmsSigner()
        {

        }

        public CmsSigner(MideViaClientAPI clientAPI)
        {
            this.clientAPI = clientAPI;
        }

        public void setClientAPI(MideViaClientAPI clientAPI)
        {
            this.clientAPI = clientAPI;
        }

        /// <summary>
        /// The signing time is sent as given in both the fingerprint and the signature request.
        /// </summary>
        public void setSignatureParams(string signerCertificate, DateTime signingTime, string digestAlgorithm, string signatureAlgorithm)
        {
            this.signerCertificate = signerCertificate;
            this.digestAlgorithm = digestAlgorithm;
            this.signatureAlgorithm = signatureAlgorithm;
            this.signingTime = signingTime;
        }

        public void setSignatureParams(string signerCertificate, string digestAlgorithm, string signatureAlgorithm)
        {
            this.signerCertificate = signerCertificate;
            this.digestAlgorithm = digestAlgorithm;
            this.signatureAlgorithm = signatureAlgorithm;
            this.signingTime = DateTime.MinValue;
        }

        public void setSignaturePolicy(SignaturePolicyIdentifier signaturePolicyIdentifier)
        {
            this.signaturePolicyIdentifier = signaturePolicyIdentifier;
        }

        public void setCommitmentType(string commitmentType)
        {
            this.commitmentType = commitmentType;
        }

        public void setSignerLocation(SignerLocation signerLocation)
        {
            this.signerLocation = signerLocation;
        }

        public void setContentIndentifier(string contentIndentifier)
        {
            this.contentIndentifier = contentIndentifier;
        }

        public void setContentHintDescription(string contentHintDescription)
        {
            this.contentHintDescription = contentHintDescription;
        }

        public void setContentReference(ContentReference contentReference)
        {
            this.contentReference = contentReference;
        }

        public void setContentTimestamp(bool addContentTimestamp)
        {
            this.addContentTimestamp = addContentTimestamp;
        }

        public void setClaimedRole(string claimedRole)
        {
            this.claimedRole = claimedRole;
        }

        /// <summary>
        /// Replaces only the certificate and leaves the algorithms and the signing time as they
        /// were. Both requests send this field, so changing it between getDataToSign and sign makes
        /// them carry different certificates.
        /// </summary>
        public void updateCertificate(string signerCertificate)
        {
            this.signerCertificate = signerCertificate;
        }

        public void setEncapsulatedContent(FileInfo content)
        {
            this.encapsulatedContent = content;
        }

        public void setEncapsulatedContentAlt(byte[] content)
        {
            this.encapsulatedContentAlt = content;
        }

        public void setDetachedSignature(bool detachedSignature)
        {
            this.detachedSignature = detachedSignature;
        }

        public void setTimeStampSignature(bool timeStampSignature)
        {
            this.timeStampSignature = timeStampSignature;
        }

        public void setExtendedSignatureFormat(int extendedSignatureFormat)
        {
            this.extendedSignatureFormat = extendedSignatureFormat;
        }

        public void setEmbedOcsp(bool embedOcsp)
        {
            this.embedOcsp = embedOcsp;
        }

        public void setEmbedCrl(bool embedCrl)
        {
            this.embedCrl = embedCrl;
        }

        public void setParallelSignature(bool parallelSignature)
        {
            this.parallelSignature = parallelSignature;
        }

        public void setSerialSignature(bool serialSignature)
        {
            this.serialSignature = serialSignature;
        }

        /// <summary>
        /// A new SignatureRequest is created only to convert the string. The resulting array is
        /// read by init and sent again by sign.
        /// </summary>
        public void setSerialSignerPath(string serialSignerPathStr)
        {

            SignatureRequest request = new SignatureRequest();
            this.serialSignerPath = request.toSerialSignerPathArray(serialSignerPathStr);

        }

        public byte[] getExternalContent()
        {
            return this.externalContent;
        }

        public void setExternalContent(byte[] externalContent)
        {
            this.externalContent = externalContent;
        }

        /// <summary>
        /// Fills messageDigest according to the signing mode. Only the SHA-1 OID "1.3.14.3.2.26"
        /// and the SHA-256 OID "2.16.840.1.101.3.4.2.1" are recognised. Any other value leaves
        /// messageDigest as it was, which is null on a first call.
        /// </summary>
        private void init()
        {
            // Parallel and serial are mutually exclusive and are checked before any content is
            // read.
            if (serialSignature && parallelSignature)
            {
                throw new DorlaRexException(DorlaRexException.EC_CMS_INVALID_PARAMETER_COMBINATION, "The CMS signature cannot be both parallel and serial, please chose one", null);
            }
            try
            {

                byte[] contentOctets = null;

                // A file set with setEncapsulatedContent takes precedence over
                // setEncapsulatedContentAlt bytes.
                if (encapsulatedContent != null)
                {
                    // streamToByteArray closes the stream after reading, and the whole file is
                    // held in memory. Each call reopens the file, so it picks up any change to it.
                    contentOctets = streamToByteArray(encapsulatedContent.OpenRead());
                }
                else
                {
                    // If neither content setter was used, this is null. In parallel or serial mode
                    // the Base64 conversion below then throws ArgumentNullException. In plain mode
                    // ComputeHash throws it when the digest algorithm is recognised.
                    contentOctets = encapsulatedContentAlt;
                }
                // Parallel mode replaces this with the recovered content below. Serial and plain
                // modes keep the raw input, which is what the content timestamp will stamp.
                signedContent = contentOctets;

                // A parallel signature covers the same content as the existing signature. The
                // digest is therefore taken over the content recovered from the signed data, not
                // over the signed container itself.
                if (parallelSignature)
                {
                    // The existing CMS bytes are sent as Base64. The empty second argument is
                    // passed as shown.
                    SignatureVerificationResult signatureVerificationResult = clientAPI.verifySignature(System.Convert.ToBase64String(contentOctets), "");
                    byte[] content;

                    if (signatureVerificationResult.getContent() != null)
                    {
                        content = signatureVerificationResult.getContent();
                    }
                    else
                    {
                        // An error list without "vs-16" falls through to the externalContent
                        // check. Such input is treated as a detached signature rather than
                        // rejected.
                        foreach (VerificationError verificationError in signatureVerificationResult.getErrors())
                        {
                            // The server reports "vs-16" when the input is not a signature, and
                            // adding a signature requires an existing one.
                            if (verificationError.getErrorCode().Equals("vs-16"))
                            {
                                throw new DorlaRexException(DorlaRexException.EC_CMS_CONTENT_NOT_SIGNED, "Specified encapsulatedContent is not signed. Content must be already signed if multiple signature will be employed", null);
                            }
                        }
                        // Detached input carries no content, so the caller must supply the
                        // original data through setExternalContent.
                        if (externalContent != null)
                        {
                            content = externalContent;
                        }
                        else
                        {
                            throw new DorlaRexException(DorlaRexException.EC_CMS_SIGNATURE_CONTENT_NOT_FOUND, "Content not found in the signature. External message digest must be specified if multiple signature will be employed in detached signature", null);
                        }
                    }
                    // The content timestamp in getDataToSign then stamps the recovered content,
                    // not the signed container.
                    signedContent = content;
                    // The two checks are separate ifs, and only an exact match with one of the
                    // constants produces a digest.
                    if (digestAlgorithm == MideViaClientAPI.DIGEST_SHA1)
                    {
                        messageDigest = System.Security.Cryptography.SHA1.Create().ComputeHash(content);
                    }
                    if (digestAlgorithm == MideViaClientAPI.DIGEST_SHA2)
                    {
                        messageDigest = System.Security.Cryptography.SHA256.Create().ComputeHash(content);
                    }

                }
                else if (serialSignature)
                {
                    // Only the error list matters here. A countersignature does not need the
                    // original content, so getContent is not read.
                    SignatureVerificationResult signatureVerificationResult = clientAPI.verifySignature(System.Convert.ToBase64String(contentOctets), "");
                    foreach (VerificationError verificationError in signatureVerificationResult.getErrors())
                    {
                        if (verificationError.getErrorCode().Equals("vs-16"))
                        {
                            throw new DorlaRexException(DorlaRexException.EC_CMS_CONTENT_NOT_SIGNED, "Specified encapsulatedContent is not signed. Content must be already signed if multiple signature will be employed", null);
                        }
                    }
                    if (serialSignerPath == null)
                    {
                        // With no path set, the first top-level signer is countersigned.
                        this.serialSignerPath = new int[] { 0 };
                    }
                    try
                    {

                        // A negative or too large index raises ArgumentOutOfRangeException when
                        // the collection is a List or ArrayList, and that is reported as
                        // EC_CMS_SERIAL_SIGNER_PATH_NOT_FOUND. A bad cast or other failure becomes
                        // EC_CMS_INIT_ERROR instead.
                        SignerStatus signerStatus = (SignerStatus)signatureVerificationResult.getSigners()[serialSignerPath[0]];
                        for (int i = 1; i < serialSignerPath.Length; i++)
                        {
                            // Each step takes the first signer of the selected counter-signature.
                            // For example, path {1, 0} picks the second top-level signer, then the
                            // first signer of its first counter-signature.
                            signerStatus = (SignerStatus)((SignatureVerificationResult)signerStatus.getCounterSignatures()[serialSignerPath[i]]).getSigners()[0];
                        }
                        // A countersignature digests the chosen signer's signature value, decoded
                        // from Base64, rather than the content. So messageDigest here depends only
                        // on the selected signer.
                        if (digestAlgorithm == MideViaClientAPI.DIGEST_SHA1)
                        {
                            messageDigest = System.Security.Cryptography.SHA1.Create().ComputeHash(Convert.FromBase64String(signerStatus.getSignature()));
                        }
                        if (digestAlgorithm == MideViaClientAPI.DIGEST_SHA2)
                        {
                            messageDigest = System.Security.Cryptography.SHA256.Create().ComputeHash(Convert.FromBase64String(signerStatus.getSignature()));
                        }
                    }
                    catch (ArgumentOutOfRangeException e)
                    {
                        throw new DorlaRexException(DorlaRexException.EC_CMS_SERIAL_SIGNER_PATH_NOT_FOUND, "Cannot sign in serial, the serial signer path does not point to an available signer." + e.Message, e);
                    }
                    catch (Exception e)
                    {
                        throw new DorlaRexException(DorlaRexException.EC_CMS_INIT_ERROR, "Error calculating messageDigest in serial signature. " + e.Message, e);
                    }


                }
                else
                {
                    // Plain mode hashes the content octets directly. For example, with SHA-256 any
                    // input gives a 32-byte digest.
                    if (digestAlgorithm == MideViaClientAPI.DIGEST_SHA1)
                    {
                        messageDigest = System.Security.Cryptography.SHA1.Create().ComputeHash(contentOctets);
                    }
                    if (digestAlgorithm == MideViaClientAPI.DIGEST_SHA2)
                    {
                        messageDigest = System.Security.Cryptography.SHA256.Create().ComputeHash(contentOctets);
                    }
                }
            }
            catch (IOException ioe)
            {
                // Failures opening or reading the file become EC_CMS_INIT_ERROR. DorlaRexException
                // and other exceptions raised above reach the catch below and are rethrown.
                throw new DorlaRexException(DorlaRexException.EC_CMS_INIT_ERROR, "IO Error", ioe);
            }
            catch (Exception e)
            {
                throw e;
            }
        }

        /// <summary>
        /// Asks the service for the data without the algorithm identifier.
        /// </summary>
        public string getDataToSign()
        {
            return getDataToSign(false);
        }

        /// <summary>
        /// Runs init on every call, so the digest is recomputed from the current content settings.
        /// </summary>
        public string getDataToSign(bool includeAlgorithmId)
        {
            init();
            // The OCSP query runs on every call while embedOcsp is set, not just the first.
            if (embedOcsp)
            {
                // call ocsp service
                OcspResponse ocspResp = clientAPI.queryOCSP(signerCertificate);
                if (ocspResp.getStatusCode().Equals("0"))
                {
                    ocspResponse = ocspResp.getOcspResponse();
                }
            }
            // The content timestamp is requested at most once and cached. It stamps the content
            // being signed. A status other than "0" leaves it null, and the request continues
            // without it.
            if (addContentTimestamp && contentTimestamp == null)
            {
                // Sends signedContent, which init has just refreshed. In parallel mode this is the
                // content recovered from the existing signature.
                TimestampResponse contentTimestampResponse = clientAPI.requestTimestamp(this.signedContent, endUserInfo, false);
                if (contentTimestampResponse.getStatusCode().Equals("0"))
                {
                    this.contentTimestamp = contentTimestampResponse.getTimestamp();
                }
            }

            // Most of these fields are sent again by sign from the same members. Changing a setter
            // between the two calls makes the two requests disagree.
            FingerPrintRequest request = new FingerPrintRequest();

            request.setMessageDigest(messageDigest);
            request.setDigestAlgorithm(digestAlgorithm);
            request.setIncludeAlgorithmId(includeAlgorithmId);
            request.setSigningCertificate(signerCertificate);
            request.setSigningTime(signingTime);
            request.setOcspResponse(ocspResponse);
            request.setEmbedCrl(embedCrl);
            request.setSerialSignature(serialSignature);
            request.setCommitmentType(commitmentType);
            request.setSignerLocation(signerLocation);
            request.setContentIndentifier(contentIndentifier);
            request.setContentHintDescription(contentHintDescription);
            request.setContentReference(contentReference);
            request.setContentTimestamp(contentTimestamp);
            request.setClaimedRole(claimedRole);
            request.setSignaturePolicyIdentifier(signaturePolicyIdentifier);

            // messageDigest is null here if the digest algorithm matched neither constant, and the
            // request is sent anyway.
            FingerPrintResponse response = clientAPI.requestFingerPrint(request, endUserInfo);
            // A failed server result surfaces its own status code and message.
            if (!response.isResult())
            {
                throw new DorlaRexException(response.getStatusCode(), response.getStatusMessage(), null);
            }

            return response.getDataToSign();
        }

        /// <summary>
        /// Valid only after getDataToSign, because messageDigest is set by init.
        /// </summary>
        public string getMessageDigest()
        {
            // Convert.ToBase64String throws ArgumentNullException when messageDigest is still
            // null.
            return Convert.ToBase64String(messageDigest);
        }

        /// <summary>
        /// The signature must be made over the data returned by getDataToSign on this instance. The
        /// decoded CMS bytes are written to signedFile, which is left open and unflushed for the
        /// caller.
        /// </summary>
        public SignatureVerificationResult sign(string signature, Stream signedFile)
        {
            try
            {
                SignatureRequest request = new SignatureRequest();

                request.setDigestAlgorithm(digestAlgorithm);
                request.setMessageDigest(messageDigest);
                request.setSignature(signature);
                request.setSignatureAlgorithm(signatureAlgorithm);
                request.setSigningCertificate(signerCertificate);
                request.setSigningTime(signingTime);
                request.setTimeStampSignature(timeStampSignature);
                request.setOcspResponse(ocspResponse);
                request.setEmbedCrl(embedCrl);
                request.setExtendedSignatureFormat(extendedSignatureFormat);
                // The detached flag decides which content fields are attached below.
                request.setDetached(detachedSignature);
                // Attached signatures send both content sources. Detached ones send
                // encapsulatedContentAlt only for the formats CADES_A and CADES_A_NOESC, and the
                // existing signature, from either setter, when adding a parallel or serial signature.
                if (!detachedSignature)
                {
                    request.setEncapsulatedContent(encapsulatedContent);
                    request.setEncapsulatedContentAlt(encapsulatedContentAlt);
                }
                else
                {
                    if (extendedSignatureFormat == MideViaClientAPI.CADES_A || extendedSignatureFormat == MideViaClientAPI.CADES_A_NOESC)
                    {
                        request.setExternalContent(encapsulatedContentAlt);
                    }
                    if (parallelSignature || serialSignature)
                    {
                        // For a detached signature that is also parallel or serial, this call
                        // comes after the CADES_A check and overwrites it. With a file set,
                        // CADES_A and parallel, the file bytes are sent, not
                        // encapsulatedContentAlt.
                        request.setExternalContent(encapsulatedContent != null ? streamToByteArray(encapsulatedContent.OpenRead()) : encapsulatedContentAlt);
                    }
                }
                request.setParallelSignature(parallelSignature);
                request.setSerialSignature(serialSignature);
                // May hold the {0} that init filled in when no path was given.
                request.setSerialSignerPath(serialSignerPath);
                request.setCommitmentType(commitmentType);
                request.setSignerLocation(signerLocation);
                request.setContentIndentifier(contentIndentifier);
                request.setContentHintDescription(contentHintDescription);
                request.setContentReference(contentReference);
                request.setContentTimestamp(contentTimestamp);
                request.setClaimedRole(claimedRole);
                request.setSignaturePolicyIdentifier(signaturePolicyIdentifier);

                SignatureResponse response = clientAPI.requestSignature(request, endUserInfo);
                if (!response.isResult())
                {
                    // The status is also printed to standard output before the exception is
                    // thrown.
                    Console.WriteLine(response.getStatusCode() + " " + response.getStatusMessage());
                    // The service's own exception, if any, becomes the inner exception.
                    throw new DorlaRexException(response.getStatusCode(), response.getStatusMessage(), response.getException());
                }

                // A malformed Base64 string raises FormatException, which passes through unchanged
                // because only IOException is wrapped below.
                byte[] dataSigned = Convert.FromBase64String(response.getCmsSignedData());
                // Bytes are written at the stream's current position.
                signedFile.Write(dataSigned, 0, dataSigned.Length);

                return response.getSignatureVerificationResult();

            }
            catch (IOException ioe)
            {
                // Covers reading the file for detached multi-signatures and writing to signedFile.
                throw new DorlaRexException(DorlaRexException.EC_CMS_IO_ERROR, "I/O Error", ioe);
            }
        }

        /// <summary>
        /// Reads the stream to its end and closes it. A null stream yields null.
        /// </summary>
        private static byte[] streamToByteArray(Stream stream)
        {
            if (stream == null)
            {
                return null;
            }

            // Copies in 1024-byte reads until Read returns 0, so a stream of unknown length is
            // fully drained.
            MemoryStream ms = new MemoryStream();
            byte[] buffer = new byte[1024];
            int count = 0;
            while ((count = stream.Read(buffer, 0, buffer.Length)) > 0)
            {
                ms.Write(buffer, 0, count);
            }

            ms.Flush();
            // The stream is closed only after the copy loop has finished without an exception.
            stream.Close();
            return ms.ToArray();

        }

        public EndUserInfo getEndUserInfo()
        {
            return endUserInfo;
        }

        public void setEndUserInfo(EndUserInfo endUserInfo)
        {
            this.endUserInfo = endUserInfo;
        }

        public string getContentBase64()
        {
            return contentBase64;
        }

        public void setContentBase64(string contentBase64)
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
