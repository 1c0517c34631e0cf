/*
 * Holds the parameters of a mobile signing request: phone number, operator, description, data to
 * sign, timeout, password, log description and digest algorithm. Values come from one of three
 * constructors, from setParams, or from the individual setters.
 */
using System;
namespace DorlaRex.Domain
{
    public class MobileSignRequest
    {

        private String phoneNumber;
        /// <summary>
        /// Only setPassword fills this field; no constructor sets it, so otherwise it stays null.
        /// </summary>
        private String password;
        private String description;
        private String dataToSign;
        /// <summary>
        /// These defaults apply when a value is not supplied: timeOut 60, an empty operator and log
        /// description, and DigestAlgorithm.SHA256. The parameterless constructor keeps all of
        /// them.
        /// </summary>
        private int timeOut = 60;
        private String _operator = "";
        private String logDescription = "";
        private DigestAlgorithm digestAlgorithm = DigestAlgorithm.SHA256;

        public MobileSignRequest()
        {

        }

        /// <summary>
        /// Sets the same five fields as setParams, while password, logDescription and
        /// digestAlgorithm keep their defaults.
        /// </summary>
        public MobileSignRequest(String phoneNumber, String mobileOperator, String description, String dataToSign, int timeOut)
        {
            this.phoneNumber = phoneNumber;
            this.description = description;
            this.dataToSign = dataToSign;
            this.timeOut = timeOut;
            _operator = mobileOperator;
        }

        /// <summary>
        /// Overwrites phone number, operator, description, data and timeout together but leaves
        /// password, log description and digest algorithm untouched. An object reused for another
        /// request therefore keeps those three from the previous one.
        /// </summary>
        public void setParams(String phoneNumber, String mobileOperator, String description, String dataToSign, int timeOut)
        {
            this.phoneNumber = phoneNumber;
            this.description = description;
            this.dataToSign = dataToSign;
            this.timeOut = timeOut;
            _operator = mobileOperator;
        }

        /// <summary>
        /// Runs setParams first and then replaces the default SHA256 with the given algorithm.
        /// </summary>
        public MobileSignRequest(String phoneNumber, String _operator, String description, String dataToSign, int timeOut, DigestAlgorithm digestAlgorithm)
        {
            setParams(phoneNumber, _operator, description, dataToSign, timeOut);
            this.digestAlgorithm = digestAlgorithm;
        }

        public String getPhoneNumber()
        {
            return phoneNumber;
        }

        public void setPhoneNumber(String phoneNumber)
        {
            this.phoneNumber = phoneNumber;
        }

        public String getPassword()
        {
            return password;
        }

        public void setPassword(String password)
        {
            this.password = password;
        }

        public String getDescription()
        {
            return description;
        }

        public void setDescription(String description)
        {
            this.description = description;
        }

        public int getTimeOut()
        {
            return timeOut;
        }

        public void setTimeOut(int timeOut)
        {
            this.timeOut = timeOut;
        }

        public String getDataToSign()
        {
            return dataToSign;
        }

        public void setDataToSign(String dataToSign)
        {
            this.dataToSign = dataToSign;
        }

        public void setOperator(String mobileOperator)
        {
            _operator = mobileOperator;
        }

        public String getOperator()
        {
            return _operator;
        }

        public void setLogDescription(String logDescription)
        {
            this.logDescription = logDescription;
        }

        public String getLogDescription()
        {
            return logDescription;
        }

        public void setDigestAlgorithm(DigestAlgorithm digestAlgorithm)
        {
            this.digestAlgorithm = digestAlgorithm;
        }

        public DigestAlgorithm getDigestAlgorithm()
        {
            return digestAlgorithm;
        }

    }
}
