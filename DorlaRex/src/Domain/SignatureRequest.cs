/*
 * Holds every input for one signature request as private fields behind get/set or is/set pairs,
 * none of which validate, convert or check one field against another. Callers fill it field by
 * field before handing it on, and a field never set keeps its language default: null for strings,
 * arrays, FileInfo and the other reference types, false for flags, 0 for the int,
 * DateTime.MinValue for the time. The two serial-path helpers are pure conversions between an int
 * array and a dotted string; they neither read nor write the stored serialSignerPath.
 */
using System;
using System.IO;
using System.Collections;

namespace DorlaRex.Domain
{
    /// <summary>
    /// Full set of inputs for building a signature; content can come from a file, from a byte
    /// array, or from external bytes for a detached signature.
    /// </summary>
    public class SignatureRequest
    {
        /// <summary>
        /// Stored as given; the setter keeps the caller's array reference, so later changes to that
        /// array show through the getter.
        /// </summary>
        private byte[] messageDigest;

        /// <summary>
        /// Stays DateTime.MinValue until setSigningTime is called, since DateTime is a value type
        /// with no null.
        /// </summary>
        private DateTime signingTime;

        private String signingCertificate;

        private String ocspResponse;

        private bool embedCrl;

        private String commitmentType;

        private SignerLocation signerLocation;

        private String contentIndentifier;

        private String contentHintDescription;

        private ContentReference contentReference;

        private byte[] contentTimestamp;

        private String claimedRole;

        private SignaturePolicyIdentifier signaturePolicyIdentifier;


        /// <summary>
        /// Independent of externalContent; nothing here ties the flag to whether external bytes
        /// were supplied.
        /// </summary>
        private bool detached;

        /// <summary>
        /// This and encapsulatedContentAlt can both be set at once; the class does not choose
        /// between them.
        /// </summary>
        private FileInfo encapsulatedContent;

        private byte[] encapsulatedContentAlt;

        private String digestAlgorithm;

        private String signatureAlgorithm;

        private String signature;

        private byte[] externalContent;

        /// <summary>
        /// parallelSignature and serialSignature are separate flags, so both may be true together;
        /// nothing here rejects that.
        /// </summary>
        private bool parallelSignature;

        private bool serialSignature;

        private int[] serialSignerPath;

        private bool timeStampSignature;

        /// <summary>
        /// An int that starts at 0 and is stored unchecked, so any value is accepted.
        /// </summary>
        private int extendedSignatureFormat;

        private bool pdfSignature;

        public SignatureRequest()
        {
            
        }

        public String getSignature()
        {
            return signature;
        }

        public void setSignature(String signature)
        {
            this.signature = signature;
        }

        public bool isTimeStampSignature()
        {
            return timeStampSignature;
        }

        public void setTimeStampSignature(bool timeStampSignature)
        {
            this.timeStampSignature = timeStampSignature;
        }

        public byte[] getMessageDigest()
        {
            return messageDigest;
        }

        public void setMessageDigest(byte[] messageDigest)
        {
            this.messageDigest = messageDigest;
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
            this.signingCertificate = signingCertificate;
        }


        public String getDigestAlgorithm()
        {
            return digestAlgorithm;
        }

        public void setDigestAlgorithm(String digestAlgorithm)
        {
            this.digestAlgorithm = digestAlgorithm;
        }

        public String getSignatureAlgorithm()
        {
            return signatureAlgorithm;
        }

        public void setSignatureAlgorithm(String signatureAlgorithm)
        {
            this.signatureAlgorithm = signatureAlgorithm;
        }

        public FileInfo getEncapsulatedContent()
        {
            return encapsulatedContent;
        }

        public void setEncapsulatedContent(FileInfo encapsulatedContent)
        {
            this.encapsulatedContent = encapsulatedContent;
        }

        public byte[] getEncapsulatedContentAlt()
        {
            return encapsulatedContentAlt;
        }

        public void setEncapsulatedContentAlt(byte[] encapsulatedContentAlt)
        {
            this.encapsulatedContentAlt = encapsulatedContentAlt;
        }

        public bool isParallelSignature()
        {
            return parallelSignature;
        }

        public void setParallelSignature(bool parallelSignature)
        {
            this.parallelSignature = parallelSignature;
        }

        public bool isSerialSignature()
        {
            return serialSignature;
        }

        /// <summary>
        /// Returns the stored array itself, not a copy, so writing into it changes this request.
        /// </summary>
        public int[] getSerialSignerPath()
        {
            return serialSignerPath;
        }

        /// <summary>
        /// Joins the path with dots, so {1,2,3} gives "1.2.3"; null and an empty array both give
        /// "".
        /// </summary>
        public String toSerialSignerPathStr(int[] serialSignerPath)
        {
            String str = "";
            // Checked before the loop, which would otherwise throw on a null array's Length.
            if (serialSignerPath == null)
            {
                return "";
            }
            for (int i = 0; i < serialSignerPath.Length; i++)
            {
                // Each element is written with its sign, so {-1,2} gives "-1.2";
                // toSerialSignerPathArray turns that back into {0,2}, so a round trip is exact
                // only for positive elements.
                str = str + serialSignerPath[i];
                // A dot goes between elements but not after the last one, so {7} gives "7" with no
                // separator.
                if (i != serialSignerPath.Length - 1)
                {
                    str = str + ".";
                }
            }
            return str;
        }

        /// <summary>
        /// Reverse of toSerialSignerPathStr, with changes: "1.-4.x.3" gives {1,0,3}, because zero
        /// and negative values become 0 and parts that fail int.Parse are dropped.
        /// </summary>
        public int[] toSerialSignerPathArray(String serialSignerPathStr)
        {
             // A null string gives {0}, a one-element array, not an empty one.
             if (serialSignerPathStr == null)
            {
                return new int[1];
            }
            ArrayList list = new ArrayList();
            // Splitting keeps empty parts, so "" gives one empty part and "1..2" gives "1", "",
            // "2"; the empty parts then fail parsing and are dropped, so "" yields an empty array
            // and "1..2" yields {1,2}.
            String[] strArray = serialSignerPathStr.Split(new char[]{'.'});
            foreach (String part in strArray)
            {
                try
                {
                    // Uses the current culture and the default integer style, which allows
                    // surrounding whitespace, so " 3" parses as 3; a value too large for int
                    // throws OverflowException and is dropped like any other bad part.
                    int index = int.Parse(part);
                    if (index > 0)
                    {
                        list.Add(index);
                        continue;
                    }
                    // Zero and negative parts are kept as 0 rather than dropped, so the element
                    // count still matches the number of numeric parts.
                    list.Add(0);
                    continue;
                }
                catch (Exception)
                {
                    // Every parse failure is swallowed here, so a string with no valid numbers
                    // gives an empty array rather than an error.
                    continue;
                }
            }
            // The ArrayList holds boxed ints, so the loop below unboxes each one into a plain int
            // array sized to the number of kept parts.
            int[] path = new int[list.Count];
            for (int i = 0; i < list.Count; i++)
            {
                path[i] = (int) list[i];
            }
            return path;
        }

        /// <summary>
        /// Stores the reference as given; a null here makes toSerialSignerPathStr return "" for it.
        /// </summary>
        public void setSerialSignerPath(int[] serialSignerPath)
        {
            this.serialSignerPath = serialSignerPath;
        }

        public void setSerialSignature(bool serialSignature)
        {
            this.serialSignature = serialSignature;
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

        public int getExtendedSignatureFormat()
        {
            return extendedSignatureFormat;
        }

        public void setExtendedSignatureFormat(int extendedSignatureFormat)
        {
            this.extendedSignatureFormat = extendedSignatureFormat;
        }

        public bool isPdfSignature()
        {
            return pdfSignature;
        }

        public void setPdfSignature(bool pdfSignature)
        {
            this.pdfSignature = pdfSignature;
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


        public byte[] getExternalContent()
        {
            return externalContent;
        }

        /// <summary>
        /// Kept by reference like the other byte arrays; the bytes are neither copied nor checked
        /// against the detached flag.
        /// </summary>
        public void setExternalContent(byte[] externalContent)
        {
            this.externalContent = externalContent;
        }

        public bool isDetached()
        {
            return detached;
        }

        public void setDetached(bool detached)
        {
            this.detached = detached;
        }
    }
}
