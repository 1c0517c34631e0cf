/*
 * Carries the outcome of a signing or verification call: a success flag, a status code and
 * message, the CMS signed data as a string, a verification result object and an exception. All of
 * them are filled through setters after the empty constructor.
 */
using System;

namespace DorlaRex.Domain
{
    public class SignatureResponse
    {
        /// <summary>
        /// Stays false until setResult is called, so an unfilled response reads as failed.
        /// </summary>
        private bool result;
        private String statusCode;
        private String statusMessage;
        /// <summary>
        /// Stores an exception object alongside the status fields. It is null unless setException
        /// was called, and storing it does not throw it.
        /// </summary>
        private Exception exception;
        /// <summary>
        /// The CMS data is kept as a string and returned exactly as it was stored.
        /// </summary>
        private String cmsSignedData;
        /// <summary>
        /// A type from the Verification namespace; it is null until setSignatureVerificationResult
        /// runs, and the getter returns that same object.
        /// </summary>
        private Verification.SignatureVerificationResult signatureVerificationResult;

        public SignatureResponse()
        {
            
        }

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
                
        public String getCmsSignedData()
        {
            return cmsSignedData;
        }

        public void setCmsSignedData(String cmsSignedData)
        {
            this.cmsSignedData = cmsSignedData;
        }

        public Verification.SignatureVerificationResult getSignatureVerificationResult()
        {
            return signatureVerificationResult;
        }

        public void setSignatureVerificationResult(Verification.SignatureVerificationResult signatureVerificationResult)
        {
            this.signatureVerificationResult = signatureVerificationResult;
        }

        public void setException(Exception exception)
        {
            this.exception = exception;
        }

        public Exception getException()
        {
            return exception;
        }

    }
}
