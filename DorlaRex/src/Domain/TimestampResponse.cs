/*
 * Outcome of a timestamp request: a success flag, a status code and message, and the raw timestamp
 * bytes. Nothing is set at construction, so result starts false and the rest stay null until the
 * setters run.
 */
using System;

namespace DorlaRex.Domain
{
    public class TimestampResponse
    {

        private bool result;

        private String statusCode;

        private String statusMessage;

        private byte[] timestamp;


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

        public byte[] getTimestamp()
        {
            return timestamp;
        }

        public void setTimestamp(byte[] timestamp)
        {
            // Stores the caller's array, not a copy, so later changes to that array show through
            // getTimestamp.
            this.timestamp = timestamp;
        }
    }
}
