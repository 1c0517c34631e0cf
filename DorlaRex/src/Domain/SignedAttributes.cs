/*
 * Mutable holder for the signed attributes requested for a signature: signing time, commitment
 * type, signer location, content identifier and hint, content reference, claimed role and a CAdES
 * signature policy identifier. Each setter stores its argument as given with no checks, and every
 * reference field stays null until set, so consumers must treat null as absent.
 */
using System;

namespace DorlaRex.Domain
{
    public class SignedAttributes
    {

        /// <summary>
        /// DateTime is a value type, so an unset signing time is DateTime.MinValue, not null;
        /// compare against that value to tell whether a time was given.
        /// </summary>
        private DateTime signingTime;

        private String commitmentType;

        private SignerLocation signerLocation;

        private String contentIdentifier;

        private String contentHintDescription;

        private ContentReference contentReference;

        private String claimedRole;

        /// <summary>
        /// SignaturePolicyIdentifier  -> CAdES Attribute
        /// </summary>
        private SignaturePolicyIdentifier signaturePolicyIdentifier;

        public DateTime getSigningTime()
        {
            return signingTime;
        }

        public void setSigningTime(DateTime signingTime)
        {
            this.signingTime = signingTime;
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

        public String getContentIdentifier()
        {
            return contentIdentifier;
        }

        public void setContentIdentifier(String contentIdentifier)
        {
            this.contentIdentifier = contentIdentifier;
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

        public String getClaimedRole()
        {
            return claimedRole;
        }

        public void setClaimedRole(String claimedRole)
        {
            this.claimedRole = claimedRole;
        }

        /// <summary>
        /// CAdES Setter
        /// </summary>
        public void setSignaturePolicyIdentifier(SignaturePolicyIdentifier signaturePolicyIdentifier)
        {
            // Keeps the caller's object itself, not a copy, so later changes made through its
            // setters show up in these attributes.
            this.signaturePolicyIdentifier = signaturePolicyIdentifier;
        }

        /// <summary>
        /// CAdES Getter
        /// </summary>
        public SignaturePolicyIdentifier getSignaturePolicyIdentifier()
        {
            return signaturePolicyIdentifier;
        }

    }
}
