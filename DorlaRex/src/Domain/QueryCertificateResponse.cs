/*
 * Result of a certificate query: a success flag, a status code and message, the certificate found,
 * and the digest algorithms it supports. isAlgorithmSupported lets callers check one algorithm
 * against that list before using it.
 */
using System;

namespace DorlaRex.Domain
{
    public class QueryCertificateResponse
    {
        private bool result;

        private String statusCode;

        private String statusMessage;

        private MobileSignCertificate mobileSignCertificate;

        /// <summary>
        /// Starts as an empty array, so a response whose algorithms were never set reports no
        /// algorithm as supported instead of failing.
        /// </summary>
        private DigestAlgorithm[] supportedAlgorithms = new DigestAlgorithm[0];


        public bool isResult()
        {
            return result;
        }

        public void setResult(bool result)
        {
            this.result = result;
        }

        public String getStatusCode()
        {
            return statusCode;
        }

        public void setStatusCode(String statusCode)
        {
            this.statusCode = statusCode;
        }

        public String getStatusMessage()
        {
            return statusMessage;
        }

        public void setStatusMessage(String statusMessage)
        {
            this.statusMessage = statusMessage;
        }

        public MobileSignCertificate getMobileSignCertificate()
        {
            return mobileSignCertificate;
        }

        public void setMobileSignCertificate(MobileSignCertificate mobileSignCertificate)
        {
            this.mobileSignCertificate = mobileSignCertificate;
        }

        public DigestAlgorithm[] getSupportedAlgorithms()
        {
            return supportedAlgorithms;
        }

        public void setSupportedAlgorithms(DigestAlgorithm[] supportedAlgorithms)
        {
            this.supportedAlgorithms = supportedAlgorithms;
        }

        /// <summary>
        /// Linear scan using DigestAlgorithm.Equals, which is reference equality, so it matches the
        /// shared static instances. A null list gives false, and a null element in the list throws
        /// NullReferenceException when the scan reaches it.
        /// </summary>
        public bool isAlgorithmSupported(DigestAlgorithm digestAlgorithm)
        {
            if (supportedAlgorithms != null)
            {
                for (int i = 0; i < supportedAlgorithms.Length; i++)
                {
                    if (supportedAlgorithms[i].Equals(digestAlgorithm))
                    {
                        return true;
                    }
                }
                return false;
            }
            return false;
        }
    }
}
