/*
 * Carries the outcome of a document call as a success flag plus a status code and message, filled
 * through setters after the empty constructor.
 */
using System;
namespace DorlaRex.Domain
{
    public class DocumentResponse
    {
        /// <summary>
        /// Stays false until setResult is called, so a response that is never filled reads as
        /// failed.
        /// </summary>
        private bool result;
        private String statusCode;
        private String statusMessage;

        public DocumentResponse()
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
    }
}
