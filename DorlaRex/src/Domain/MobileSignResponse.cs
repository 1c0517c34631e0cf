/*
 * Carries the result of a mobile signing call: a success flag, a status code and message, and the
 * returned signature and certificate as strings, all filled through setters.
 */
using System;
namespace DorlaRex.Domain
{
    public class MobileSignResponse
    {
        private bool result;
        private String statusCode;
        private String statusMessage;
        private String signature;
        private String certificate;

        public MobileSignResponse()
        {

        }

        /// <summary>
        /// Named toString in lowercase, so it does not override Object.ToString and only runs when
        /// called by name. It puts a fixed header, result (True or False), statusCode and
        /// statusMessage on separate lines. Null parts show as empty, and the signature and
        /// certificate are left out.
        /// </summary>
        public String toString()
        {
            return "--İmza Sonucu--\n" + result + "\n" + statusCode + "\n" + statusMessage;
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

        public String getSignature()
        {
            return signature;
        }

        public void setSignature(String signature)
        {
            this.signature = signature;
        }

        public String getCertificate()
        {
            return certificate;
        }

        public void setCertificate(String certificate)
        {
            this.certificate = certificate;
        }
    }
}
