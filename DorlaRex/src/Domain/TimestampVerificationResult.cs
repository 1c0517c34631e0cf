/*
 * Serializable report of a timestamp check: whether it is valid, the error text when it is not,
 * and the details read from the token, namely the TSA certificate and name, generation time,
 * message imprint algorithm and serial number. Each value is set one by one through setters; none
 * is checked or derived here.
 */
using System;
using System.Security.Cryptography.X509Certificates;


namespace DorlaRex.Domain
{
    [Serializable()]
    public class TimestampVerificationResult
    {
        /// <summary>
        /// Defaults to false, so a result whose validity was never set reads as invalid.
        /// </summary>
        private bool valid;
        private String verificationError;
        private X509Certificate timestampCertificate;
        private String tsaName;
        /// <summary>
        /// Value type, so an unset generation time is DateTime.MinValue rather than null.
        /// </summary>
        private DateTime genTime;
        private String messageImprintAlgorithm;
        /// <summary>
        /// The serial number is kept as text, not as a number, so its format is whatever the caller
        /// wrote.
        /// </summary>
        private String serialNumber;

        public bool isValid()
        {
            return valid;
        }

        public void setValid(bool valid)
        {
            this.valid = valid;
        }

        public String getVerificationError()
        {
            return verificationError;
        }

        public void setVerificationError(String verificationError)
        {
            this.verificationError = verificationError;
        }

        public X509Certificate getTimestampCertificate()
        {
            return timestampCertificate;
        }

        public void setTimestampCertificate(X509Certificate timestampCertificate)
        {
            this.timestampCertificate = timestampCertificate;
        }

        public String getTsaName()
        {
            return tsaName;
        }

        public void setTsaName(String tsaName)
        {
            this.tsaName = tsaName;
        }

        public DateTime getGenTime()
        {
            return genTime;
        }

        public void setGenTime(DateTime genTime)
        {
            this.genTime = genTime;
        }

        public String getMessageImprintAlgorithm()
        {
            return messageImprintAlgorithm;
        }

        public void setMessageImprintAlgorithm(String messageImprintAlgorithm)
        {
            this.messageImprintAlgorithm = messageImprintAlgorithm;
        }

        public String getSerialNumber()
        {
            return serialNumber;
        }

        public void setSerialNumber(String serialNumber)
        {
            this.serialNumber = serialNumber;
        }
    }
}
