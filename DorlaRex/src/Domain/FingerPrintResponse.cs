using System;
namespace DorlaRex.Domain
{
    /// <summary>
    /// Result of a fingerprint request: the hash of the signed attributes and the data to sign.
    /// </summary>
    public class FingerPrintResponse
    {
        private bool result;
        private String statusCode;
        private String statusMessage;
        private String dataToSign;

        public FingerPrintResponse()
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

        /// <summary>
        /// The client hands on the answer's fingerprint; nothing reads it, so it is not kept.
        /// </summary>
        public void setFingerPrint(String fingerPrint)
        {
        }

        public String getDataToSign()
        {
            return dataToSign;
        }

        public void setDataToSign(String dataToSign)
        {
            this.dataToSign = dataToSign;
        }
    }
}
