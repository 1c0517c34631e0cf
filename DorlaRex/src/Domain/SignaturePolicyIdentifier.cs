/*
 * Holds the CAdES signature policy attribute values as strings: the policy OID, the OID of the
 * hash algorithm, the policy hash value, an optional policy URI and an optional user notice.
 * Values are stored as given, with no parsing or checks.
 */
using System;

namespace DorlaRex.Domain
{
    /// <summary>
    /// This class contains sign policy identifier attribute which will be added to signed data and supports CAdES signatures.
    /// </summary>

    [Serializable()]
    public class SignaturePolicyIdentifier
    {
        private String signaturePolicyOID;
        private String hashAlgorithmOID;
        private String hashValue;
        private String spuri;
        private String spUserNotice;

        /// <summary>
        /// Leaves every field null; spuri and spUserNotice are null by default, so only the first
        /// three need assigning.
        /// </summary>
        public SignaturePolicyIdentifier()
        {
            signaturePolicyOID = null;
            hashAlgorithmOID = null;
            hashValue = null;
        }

        public SignaturePolicyIdentifier(String signaturePolicyOID, String hashAlgorithmOID, String hashValue, String spuri)
        {
            this.signaturePolicyOID = signaturePolicyOID;
            this.hashAlgorithmOID = hashAlgorithmOID;
            this.hashValue = hashValue;
            this.spuri = spuri;
        }

        /// <summary>
        /// Same as the four-argument form, but with no policy URI.
        /// </summary>
        public SignaturePolicyIdentifier(String signaturePolicyOID, String hashAlgorithmOID, String hashValue)
        {
            this.signaturePolicyOID = signaturePolicyOID;
            this.hashAlgorithmOID = hashAlgorithmOID;
            this.hashValue = hashValue;
            this.spuri = null;
        }

        public String getSignaturePolicyOID()
        {
            return signaturePolicyOID;
        }

        public void setSignaturePolicyOID(String signaturePolicyOID)
        {
            this.signaturePolicyOID = signaturePolicyOID;
        }

        public String getHashAlgorithmOID()
        {
            return hashAlgorithmOID;
        }

        public void setHashAlgorithmOID(String hashAlgorithmOID)
        {
            this.hashAlgorithmOID = hashAlgorithmOID;
        }

        public String getHashValue()
        {
            return hashValue;
        }

        public void setHashValue(String hashValue)
        {
            this.hashValue = hashValue;
        }

        /// <summary>
        /// There is no setter for spuri, so it can only be given through the four-argument
        /// constructor.
        /// </summary>
        public String getSpuri()
        {
            return spuri;
        }

        /// <summary>
        /// @param SpUserNotice the spUserNotice to set
        /// </summary>
        public void setSpUserNotice(String spUserNotice)
        {
            // No constructor takes the user notice, so this setter is the only way to set it;
            // otherwise it stays null.
            this.spUserNotice = spUserNotice;
        }

        /// <summary>
        /// User Notice Policy
        /// @return the spUserNotice
        /// </summary>
        public String getSpUserNotice()
        {
            return spUserNotice;
        }
    }
}
