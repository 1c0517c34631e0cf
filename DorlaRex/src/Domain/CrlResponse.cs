/*
 * Carries the outcome of a CRL request: a success flag, a status code and message, and the CRL
 * data as a string. All four are filled by setters after the empty constructor.
 */
using System;
namespace DorlaRex.Domain
{
    public class CrlResponse
    {
        /// <summary>
        /// Stays false until setResult is called, so an unfilled response reads as failed.
        /// </summary>
        private bool result;
        private String statusCode;
        private String statusMessage;
        /// <summary>
        /// Null until setCrlResponse runs; the getter returns the stored string unchanged.
        /// </summary>
        private String crlResponse;

        public CrlResponse()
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

        public String getCrlResponse()
        {
            return crlResponse;
        }

        public void setCrlResponse(String crlResponse)
        {
            this.crlResponse = crlResponse;
        }
    }
}
