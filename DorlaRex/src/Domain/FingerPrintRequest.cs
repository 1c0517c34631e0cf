/*
 * Gathers the inputs for a signing request: the message digest, signing time and certificate, OCSP
 * data, digest algorithm and optional signed attributes such as commitment type, signer location,
 * content hint, content reference, content timestamp, claimed role and signature policy. Callers
 * fill it through setters after the empty constructor, and the getters return the stored values.
 * Only setSigningCertificate does more than store a value, because it derives certificateReference
 * from the certificate text.
 */
using DorlaRex.Domain;
using System;

namespace DorlaRex.Domain
{
    public class FingerPrintRequest
    {
        /// <summary>
        /// The array is stored and returned by reference, so later changes to the caller's array
        /// show through getMessageDigest.
        /// </summary>
        private byte[] messageDigest;

        /// <summary>
        /// Holds default(DateTime) until setSigningTime is called; nothing here checks that it was
        /// set.
        /// </summary>
        private DateTime signingTime;

        private String signingCertificate;

        private String ocspResponse;

        /// <summary>
        /// Like includeAlgorithmId, certificateReference and serialSignature, this flag defaults to
        /// false and stays off unless a setter turns it on.
        /// </summary>
        private bool embedCrl;

        /// <summary>
        /// Kept as free text; nothing here checks it against a list of algorithm names.
        /// </summary>
        private String digestAlgorithm;

        private bool includeAlgorithmId;

        private bool certificateReference;

        private bool serialSignature;

        private String commitmentType;

        /// <summary>
        /// Like contentReference and signaturePolicyIdentifier, this is null until its setter runs;
        /// no default object is built.
        /// </summary>
        private SignerLocation signerLocation;

        private String contentIndentifier;

        private String contentHintDescription;

        private ContentReference contentReference;

        /// <summary>
        /// Raw bytes, kept by reference in the same way as messageDigest.
        /// </summary>
        private byte[] contentTimestamp;

        private String claimedRole;

        private SignaturePolicyIdentifier signaturePolicyIdentifier;

        public FingerPrintRequest()
        {

        }

        public DateTime getSigningTime()
        {
            return signingTime;
        }

        public void setSigningTime(DateTime signingTime)
        {
            this.signingTime = signingTime;
        }

        public String getSigningCertificate()
        {
            return signingCertificate;
        }

        public void setSigningCertificate(String signingCertificate)
        {
            // A value such as "ref::abc" turns certificateReference on. Any other value leaves the
            // flag unchanged, so an earlier true is not cleared. A later setCertificateReference
            // call overrides what this check set, and a null argument throws here before anything
            // is stored.
            if (signingCertificate.StartsWith("ref::"))
            {
                certificateReference = true;
            }
            this.signingCertificate = signingCertificate;
        }

        public byte[] getMessageDigest()
        {
            return messageDigest;
        }

        public void setMessageDigest(byte[] messageDigest)
        {
            this.messageDigest = messageDigest;
        }

        public String getOcspResponse()
        {
            return ocspResponse;
        }

        public void setOcspResponse(String ocspResponse)
        {
            this.ocspResponse = ocspResponse;
        }

        public bool isEmbedCrl()
        {
            return embedCrl;
        }

        public void setEmbedCrl(bool embedCrl)
        {
            this.embedCrl = embedCrl;
        }

        public void setIncludeAlgorithmId(bool includeAlgorithmId)
        {
            this.includeAlgorithmId = includeAlgorithmId;
        }


        public bool isIncludeAlgorithmId()
        {

            return includeAlgorithmId;
        }


        public String getDigestAlgorithm()
        {
            return digestAlgorithm;
        }

        public void setDigestAlgorithm(String digestAlgorithm)
        {
            this.digestAlgorithm = digestAlgorithm;
        }

        /// <summary>
        /// Reports the flag whether setSigningCertificate or setCertificateReference last set it.
        /// </summary>
        public bool isCertificateReference()
        {
            return certificateReference;
        }

        public void setCertificateReference(bool certificateReference)
        {
            this.certificateReference = certificateReference;
        }

        public bool isSerialSignature()
        {
            return serialSignature;
        }

        public void setSerialSignature(bool serialSignature)
        {
            this.serialSignature = serialSignature;
        }

        public String getCommitmentType()
        {
            return commitmentType;
        }

        public void setCommitmentType(String commitmentType)
        {
            this.commitmentType = commitmentType;
        }

        public SignerLocation getSignerLocation()
        {
            return signerLocation;
        }

        public void setSignerLocation(SignerLocation signerLocation)
        {
            this.signerLocation = signerLocation;
        }

        public String getContentIndentifier()
        {
            return contentIndentifier;
        }

        public void setContentIndentifier(String contentIndentifier)
        {
            this.contentIndentifier = contentIndentifier;
        }

        public String getContentHintDescription()
        {
            return contentHintDescription;
        }

        public void setContentHintDescription(String contentHintDescription)
        {
            this.contentHintDescription = contentHintDescription;
        }

        public ContentReference getContentReference()
        {
            return contentReference;
        }

        public void setContentReference(ContentReference contentReference)
        {
            this.contentReference = contentReference;
        }

        public byte[] getContentTimestamp()
        {
            return contentTimestamp;
        }

        public void setContentTimestamp(byte[] contentTimestamp)
        {
            this.contentTimestamp = contentTimestamp;
        }

        public String getClaimedRole()
        {
            return claimedRole;
        }

        public void setClaimedRole(String claimedRole)
        {
            this.claimedRole = claimedRole;
        }

        public SignaturePolicyIdentifier getSignaturePolicyIdentifier()
        {
            return signaturePolicyIdentifier;
        }

        public void setSignaturePolicyIdentifier(SignaturePolicyIdentifier signaturePolicyIdentifier)
        {
            this.signaturePolicyIdentifier = signaturePolicyIdentifier;
        }
    }
}
