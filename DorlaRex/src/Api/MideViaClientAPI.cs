/*
 * Wraps a remote signing and verification server behind one stateful client that talks to it with
 * HTTP POST requests. Most public methods check that the server URL is set, call checkLogin, and
 * then build their parameters. They send either a hand-escaped form string through makeRequest or
 * a multipart body through ClientHttpRequest. The XML-like reply is then read with subStrBetween,
 * SimpleXmlParser or a StringTokenizer split on angle brackets. All requests share one session
 * cookie field that each response may replace, and checkLogin reuses the username and password
 * kept by login, so MideViaUrl and login must come before the other calls. Failures are reported
 * in different ways per method: some return a response object with status "100", some throw
 * DorlaRexException, and some return null.
 */
using System;
using System.IO;
using System.Net;
using System.Collections;
using System.Text;
using DorlaRex.Domain;
using DorlaRex.Domain.Verification;
using DorlaRex.Pdf;
using System.Security.Cryptography.X509Certificates;


namespace DorlaRex.Api {
    /// <summary>
    /// Binary serialization covers every instance field not marked otherwise, which here includes
    /// the stored username, password and session cookie along with the URL, proxy, timeouts and
    /// debug flag.
    /// </summary>
    [Serializable]
    public class MideViaClientAPI {
        /// <summary>
        /// Bit flags summed into the "options" request parameter. Each private flag is a distinct
        /// power of two, so adding them gives the same result as OR'ing them.
        /// </summary>
        private const int PARALLEL_SIGNATURE = 1;
        private const int SERIAL_SIGNATURE = 2;
        /// <summary>
        /// Public, unlike the neighbouring flags. requestSignature adds it when
        /// isTimeStampSignature is true, and it is not used on the fingerprint path.
        /// </summary>
        public const int TIMESTAMP_SIGNATURE = 4;
        private const int EMBED_CRL = 8;
        private const int IS_PDF_SIGNATURE = 16;
        private const int INCLUDE_ALGORITHM_ID = 32;
        /// <summary>
        /// INCLUDE_ALGORITHM_ID and CERT_REF are added only by requestFingerPrint.
        /// PARALLEL_SIGNATURE, TIMESTAMP_SIGNATURE and IS_PDF_SIGNATURE are added only by
        /// requestSignature. SERIAL_SIGNATURE and EMBED_CRL are used by both.
        /// </summary>
        private const int CERT_REF = 64;
        /// <summary>
        /// The extended-format values share bits with each other and with the PAdES values.
        /// CADES_X_LONG_T2 is 1152 (1024 + 128), CADES_A is 896, CADES_A_NOESC is 640,
        /// CADES_X_LONG_T1 is 384.
        /// </summary>
        public const int CADES_X_LONG = 128;
        /// <summary>
        /// These format values reach the server in two ways. requestSignature adds
        /// getExtendedSignatureFormat to its flag sum, and transformSignature sends its
        /// signatureFormat argument directly as the options string.
        /// </summary>
        public const int CADES_X_LONG_T1 = 128 + 256;
        public const int CADES_X_LONG_T2 = 128 + 256 + 256 + 512;
        public const int CADES_A = 512 + 256 + 128;
        public const int CADES_A_NOESC = 512 + 128;

        /// <summary>
        /// PADES_LTV_NO_DTS is 2048 and PADES_LTV is 6144 (4096 + 2048). transformSignature handles
        /// only the exact value PADES_LTV locally; every other value, including PADES_LTV_NO_DTS,
        /// is sent to the server as "options".
        /// </summary>
        public const int PADES_LTV_NO_DTS = 1024 + 1024;
        public const int PADES_LTV = 1024 + 1024 + 1024 + 1024 + 1024 + 1024;

        /// <summary>
        /// The two digest OIDs here are the only keys placed in digestAlgs. The PAdES-LTV branch of
        /// transformSignature also passes DIGEST_SHA1 to PdfVerifier.verify for both its
        /// verification passes.
        /// </summary>
        public const string DIGEST_SHA1 = "1.3.14.3.2.26";
        public const string DIGEST_SHA2 = "2.16.840.1.101.3.4.2.1";
        public const string ENCRYPTION_RSA = "1.2.840.113549.1.1.1";

        /// <summary>
        /// PDF is 0, so it is what remains when no other bit is set. convertStreams forces the
        /// binary-response bit on top of whatever is passed, and convertFiles sends no options
        /// parameter at all.
        /// </summary>
        public const int CONVERSION_OPTION_PDF = 0;
        public const int CONVERSION_OPTION_SWF = 1;
        public const int CONVERSION_OPTION_BINARY_RESPONSE = 2;

        /// <summary>
        /// Holds the session cookie string, shared by every request and updated from each response.
        /// Concurrent use of one instance shares and overwrites it.
        /// </summary>
        private string cookie = "";

        /// <summary>
        /// Stored by login before its request is made, so they stay set even after a failed login.
        /// checkLogin uses them to log in again, and mobileSignature and mobileSign also read the
        /// password.
        /// </summary>
        private string username;
        private string password;

        /// <summary>
        /// If the DebugMode is set, errors and failed status messages are written to console
        /// </summary>
        public bool DebugMode {
            get { return debugMode; }
            set { debugMode = value; }
        }
        /// <summary>
        /// Debug output is on by default, so stack traces go to the console unless this is set to
        /// false.
        /// </summary>
        private bool debugMode = true;

        /// <summary>
        /// Every public server method tests this for null before doing anything else. getURL then
        /// builds each endpoint address from it, so it must be set before login and before any
        /// other call.
        /// </summary>
        public string MideViaUrl {
            get { return mideViaUrl; }
            set { mideViaUrl = value; }
        }
        private string mideViaUrl;

        /// <summary>
        /// When null, makeRequest leaves the request's proxy as WebRequest.Create set it. The
        /// multipart methods pass the field to ClientHttpRequest.setProxy unchanged, null included.
        /// </summary>
        private WebProxy webProxy;

        /// <summary>
        /// Both timeouts start at 240,000 ms, which is 240 seconds. makeRequest applies them to
        /// each form request. The multipart requests built through ClientHttpRequest are not handed
        /// these values in this class.
        /// </summary>
        private int mideViaConnectTimeout = 240000;
        /// <summary>
        /// Also bounds the mobile signing timeout. Example: a request timeout of 120 s is 120,000
        /// ms, which is allowed. 241 s is 241,000 ms, which exceeds 240,000 and is rejected before
        /// any request is sent.
        /// </summary>
        private int mideViaReadTimeout = 240000;

        /// <summary>
        /// Keyed by OID string and valued by hash name. It is written only by the static
        /// constructor and read only by getAlgorithmName, so its contents do not change after type
        /// initialisation.
        /// </summary>
        private static Hashtable digestAlgs;

        /// <summary>
        /// Fills the lookup table once, before getAlgorithmName is first used. Adding an algorithm
        /// means adding both an OID constant and an entry here.
        /// </summary>
        static MideViaClientAPI() {
            digestAlgs = new Hashtable();
            digestAlgs.Add(DIGEST_SHA1, "SHA1");
            digestAlgs.Add(DIGEST_SHA2, "SHA256");
        }

        /// <summary>
        /// Does no setup. The URL, timeouts, proxy and debug flag are all configured afterwards
        /// through properties and setters.
        /// </summary>
        public MideViaClientAPI() {
        }

        public bool login(string username, string password) {
            // The URL check comes first, so a missing URL throws before the username is even
            // looked at.
            if (mideViaUrl == null) {
                throw new Exception("Önce MideVia Url belirtilmelidir");
            }
            // Only the username is validated. An empty password is allowed, but a null password
            // reaches EscapeDataString below and throws, since nothing in login catches it.
            if (username == null || username.Trim().Equals("")) {
                throw new Exception("Kullanıcı adı boş olamaz");
            }
            // The credentials are kept before the request is sent, so checkLogin will retry with
            // them later even if this login fails.
            this.username = username;
            this.password = password;

            // Parameters are form-encoded by hand. Example: the password "a&b=c" is sent as
            // "a%26b%3Dc", so its '&' and '=' cannot split it into extra fields.
            string paramStr = "username=" + EscapeDataString(username) + "&password=" + EscapeDataString(password);
            // makeRequest keeps any cookie this response sets, and every later request sends that
            // cookie back as the session.
            string resultStr = getResultStr(makeRequest(getURL("/aa/login.htm"), paramStr));
            string statusCode = subStrBetween(resultStr, "<status-code>", "</status-code>");
            string statusMessage = subStrBetween(resultStr, "<status-message>", "</status-message>");
            if (statusCode.Equals("0")) {
                return true;
            } else {
                // Returns false only for a non-"0" status. A missing status tag makes Equals throw
                // on null.
                if (debugMode) Console.WriteLine("Login status: " + statusCode + " - " + statusMessage);
                return false;
            }
        }

        /// <summary>
        /// Sends an empty body with the current cookie. username and password are not cleared, so a
        /// later checkLogin can still log in again with them.
        /// </summary>
        public bool logout() {
            if (mideViaUrl == null) {
                throw new Exception("Önce MideVia Url belirtilmelidir");
            }

            // Uses the same request path as login. Any failure in makeRequest arrives as a
            // DorlaRexException and is not caught here.
            string resultStr = getResultStr(makeRequest(getURL("/aa/logout.htm"), ""));
            string statusCode = subStrBetween(resultStr, "<status-code>", "</status-code>");
            string statusMessage = subStrBetween(resultStr, "<status-message>", "</status-message>");
            if (statusCode.Equals("0")) {
                return true;
            } else {
                if (debugMode) Console.WriteLine("Login status: " + statusCode + " - " + statusMessage);
                return false;
            }
        }

        /// <summary>
        /// Asks the server whether the session cookie is still valid and logs in again with the
        /// stored credentials if not. Only IOException is caught; failures from makeRequest arrive
        /// wrapped in DorlaRexException and propagate to the caller.
        /// </summary>
        private void checkLogin() {
            try {
                // Uses the login endpoint with action=check instead of credentials. The session is
                // identified only by the cookie this instance holds.
                string paramStr = "action=check";
                string resultStr = getResultStr(makeRequest(getURL("/aa/login.htm"), paramStr));
                string statusCode = "";
                statusCode = subStrBetween(resultStr, "<status-code>", "</status-code>");
                // A status of "0" means the session is accepted, and no further request is made.
                if (statusCode.Equals("0")) {
                    return;
                }
                // The result of login is ignored. If re-login fails, the following request runs
                // with whatever cookie is held.
                login(username, password);
            } catch (IOException ex) {
                writeExceptionOnDebugMode(ex);
            }
        }

        public FingerPrintResponse requestFingerPrint(FingerPrintRequest fingerPrintRequest) {
            // Same as the two-argument form, with no end-user parameters appended.
            return requestFingerPrint(fingerPrintRequest, null);
        }

        public FingerPrintResponse requestFingerPrint(FingerPrintRequest fingerPrintRequest, EndUserInfo endUserInfo) {
            // The URL check and checkLogin run outside the try, so their exceptions reach the
            // caller and are not turned into a status-100 response.
            if (mideViaUrl == null) {
                throw new Exception("Önce MideVia Url belirtilmelidir");
            }
            checkLogin();
            try {
                // Flags are summed from zero. Example: embed CRL plus serial signature gives 8 + 2
                // = 10, and adding algorithm id and certificate reference as well gives 8 + 32 +
                // 64 + 2 = 106.
                int options = 0;
                // The fingerprint request carries only serial-signature, CRL, algorithm-id and
                // certificate-reference flags. Parallel and timestamp flags are not sent on this
                // path.
                if (fingerPrintRequest.isEmbedCrl()) options += EMBED_CRL;
                if (fingerPrintRequest.isIncludeAlgorithmId()) options += INCLUDE_ALGORITHM_ID;
                if (fingerPrintRequest.isCertificateReference()) options += CERT_REF;
                if (fingerPrintRequest.isSerialSignature()) options += SERIAL_SIGNATURE;

                // Base64 may contain '+', '/' and '=', which EscapeDataString escapes so the form
                // decoder does not turn '+' into a space.
                string messageDigest = EscapeDataString(Convert.ToBase64String(fingerPrintRequest.getMessageDigest()));
                // The digest algorithm and signing certificate are escaped without a null check. A
                // null value throws inside the try and comes back as a status-100 response.
                string digestAlgorithm = EscapeDataString(fingerPrintRequest.getDigestAlgorithm());
                string signingCertificate = EscapeDataString(fingerPrintRequest.getSigningCertificate());

                // Converts to Unix time in milliseconds: 10,000 ticks per millisecond, measured
                // from 1970-01-01. Example: 1970-01-01 00:00:01 UTC is 10,000,000 ticks after the
                // epoch, so it is sent as 1000. DateTime.MinValue is sent as "0", meaning no
                // signing time.
                string signingTime = (fingerPrintRequest.getSigningTime() == DateTime.MinValue) ? "0" : "" + ((fingerPrintRequest.getSigningTime().ToUniversalTime().Ticks - new DateTime(1970, 1, 1).Ticks) / TimeSpan.TicksPerMillisecond);
                // Blank optional values are sent as empty parameters rather than omitted, so every
                // parameter name is always present in the request.
                string ocspResponse = (fingerPrintRequest.getOcspResponse() == null || fingerPrintRequest.getOcspResponse().Trim().Equals("")) ? "" : EscapeDataString(fingerPrintRequest.getOcspResponse());

                string commitmentType = (fingerPrintRequest.getCommitmentType() == null || fingerPrintRequest.getCommitmentType().Trim().Equals("")) ? "" : EscapeDataString(fingerPrintRequest.getCommitmentType());
                // Each signer-location field is tested on its own. A location with only a country
                // name sends that value with empty localityName and postalAddress.
                string countryName = (fingerPrintRequest.getSignerLocation() == null || fingerPrintRequest.getSignerLocation().getCountryName() == null || fingerPrintRequest.getSignerLocation().getCountryName().Trim().Equals("")) ? "" : EscapeDataString(fingerPrintRequest.getSignerLocation().getCountryName());
                string localityName = (fingerPrintRequest.getSignerLocation() == null || fingerPrintRequest.getSignerLocation().getLocalityName() == null || fingerPrintRequest.getSignerLocation().getLocalityName().Trim().Equals("")) ? "" : EscapeDataString(fingerPrintRequest.getSignerLocation().getLocalityName());
                string postalAddress = (fingerPrintRequest.getSignerLocation() == null || fingerPrintRequest.getSignerLocation().getPostalAddress() == null || fingerPrintRequest.getSignerLocation().getPostalAddress().Trim().Equals("")) ? "" : EscapeDataString(fingerPrintRequest.getSignerLocation().getPostalAddress());
                string contentIndentifier = (fingerPrintRequest.getContentIndentifier() == null || fingerPrintRequest.getContentIndentifier().Trim().Equals("")) ? "" : EscapeDataString(fingerPrintRequest.getContentIndentifier());
                string contentHintDescription = (fingerPrintRequest.getContentHintDescription() == null || fingerPrintRequest.getContentHintDescription().Trim().Equals("")) ? "" : EscapeDataString(fingerPrintRequest.getContentHintDescription());
                // The content-reference fields follow the same rule. A null reference sends all
                // three parameters empty.
                string otherContentType = (fingerPrintRequest.getContentReference() == null || fingerPrintRequest.getContentReference().getOtherContentType() == null || fingerPrintRequest.getContentReference().getOtherContentType().Trim().Equals("")) ? "" : EscapeDataString(fingerPrintRequest.getContentReference().getOtherContentType());
                string otherContentIdentifier = (fingerPrintRequest.getContentReference() == null || fingerPrintRequest.getContentReference().getOtherContentIdentifier() == null || fingerPrintRequest.getContentReference().getOtherContentIdentifier().Trim().Equals("")) ? "" : EscapeDataString(fingerPrintRequest.getContentReference().getOtherContentIdentifier());
                string otherSignatureValue = (fingerPrintRequest.getContentReference() == null || fingerPrintRequest.getContentReference().getOtherSignatureValue() == null || fingerPrintRequest.getContentReference().getOtherSignatureValue().Trim().Equals("")) ? "" : EscapeDataString(fingerPrintRequest.getContentReference().getOtherSignatureValue());
                // Checked only for null. An empty array becomes the empty Base64 string and is
                // sent as an empty value, the same as when the array is absent.
                string contentTimestamp = (fingerPrintRequest.getContentTimestamp() == null) ? "" : EscapeDataString(Convert.ToBase64String(fingerPrintRequest.getContentTimestamp()));
                string claimedRole = (fingerPrintRequest.getClaimedRole() == null || fingerPrintRequest.getClaimedRole().Trim().Equals("")) ? "" : EscapeDataString(fingerPrintRequest.getClaimedRole());
                // The four signature-policy fields are each blanked independently when the
                // identifier or the individual value is null or blank.
                string signaturePolicyOID = (fingerPrintRequest.getSignaturePolicyIdentifier() == null || fingerPrintRequest.getSignaturePolicyIdentifier().getSignaturePolicyOID() == null || fingerPrintRequest.getSignaturePolicyIdentifier().getSignaturePolicyOID().Trim().Equals("")) ? "" : EscapeDataString(fingerPrintRequest.getSignaturePolicyIdentifier().getSignaturePolicyOID());
                string hashAlgorithmOID = (fingerPrintRequest.getSignaturePolicyIdentifier() == null || fingerPrintRequest.getSignaturePolicyIdentifier().getHashAlgorithmOID() == null || fingerPrintRequest.getSignaturePolicyIdentifier().getHashAlgorithmOID().Trim().Equals("")) ? "" : EscapeDataString(fingerPrintRequest.getSignaturePolicyIdentifier().getHashAlgorithmOID());
                string hashValue = (fingerPrintRequest.getSignaturePolicyIdentifier() == null || fingerPrintRequest.getSignaturePolicyIdentifier().getHashValue() == null || fingerPrintRequest.getSignaturePolicyIdentifier().getHashValue().Trim().Equals("")) ? "" : EscapeDataString(fingerPrintRequest.getSignaturePolicyIdentifier().getHashValue());
                string spuri = (fingerPrintRequest.getSignaturePolicyIdentifier() == null || fingerPrintRequest.getSignaturePolicyIdentifier().getSpuri() == null || fingerPrintRequest.getSignaturePolicyIdentifier().getSpuri().Trim().Equals("")) ? "" : EscapeDataString(fingerPrintRequest.getSignaturePolicyIdentifier().getSpuri());

                // Every value is escaped by now, and options and signingTime contain only digits
                // and possibly a minus sign, so the concatenation cannot gain stray '&' or '='
                // separators.
                string paramStr = "messageDigest=" + messageDigest + "&signingCertificate=" + signingCertificate + "&signingTime=" + signingTime + "&ocspResponse=" + ocspResponse + "&options=" + options + "&digestAlgorithm=" + digestAlgorithm
                    + "&commitmentType=" + commitmentType + "&countryName=" + countryName + "&localityName=" + localityName + "&postalAddress=" + postalAddress + "&contentIdentifier=" + contentIndentifier
                    + "&contentHintDescription=" + contentHintDescription + "&otherContentIdentifier=" + otherContentIdentifier + "&otherContentType=" + otherContentType + "&otherSignatureValue=" + otherSignatureValue
                    + "&contentTimestamp=" + contentTimestamp + "&claimedRole=" + claimedRole
                    + "&signaturePolicyOID=" + signaturePolicyOID + "&hashAlgorithmOID=" + hashAlgorithmOID + "&hashValue=" + hashValue + "&spuri=" + spuri;

                // End-user fields are appended last, and only when they are not blank.
                paramStr = addEndUserInfoParams(paramStr, endUserInfo);

                string resultStr = getResultStr(makeRequest(getURL("/api/requestFingerPrint.htm"), paramStr));

                FingerPrintResponse fingerPrintResponse = new FingerPrintResponse();
                // A missing result tag makes subStrBetween return null, so Equals throws, and the
                // catch below turns that into a status-100 response.
                string result = subStrBetween(resultStr, "<result>", "</result>");
                // Only the exact text "true" counts as success. "True" or " true" is read as
                // false.
                fingerPrintResponse.setResult(result.Equals("true"));
                result = subStrBetween(resultStr, "<status-code>", "</status-code>");
                fingerPrintResponse.setStatusCode(result);
                result = subStrBetween(resultStr, "<status-message>", "</status-message>");
                fingerPrintResponse.setStatusMessage(result);
                result = subStrBetween(resultStr, "<fingerprint>", "</fingerprint>");
                fingerPrintResponse.setFingerPrint(result);
                // The fingerprint and data-to-sign are stored as the text received, with no Base64
                // decoding here.
                result = subStrBetween(resultStr, "<data-to-sign>", "</data-to-sign>");
                fingerPrintResponse.setDataToSign(result);

                return fingerPrintResponse;
            } catch (Exception ex) {
                // Any failure inside the try, whether a null field, a connection error or a parse
                // error, returns a response with code 100 and the exception text instead of
                // throwing.
                Exception e = writeExceptionOnDebugMode(ex);
                FingerPrintResponse fingerPrintResponse = new FingerPrintResponse();
                fingerPrintResponse.setResult(false);
                fingerPrintResponse.setStatusCode("100");
                fingerPrintResponse.setStatusMessage("MideVia servisine erişilirken hata oluştu" + (e == null ? "" : e.Message + "\n" + e.StackTrace));
                return fingerPrintResponse;
            }
        }

        /// <summary>
        /// Differs from mobileSign in error handling. This variant throws DorlaRexException for
        /// any non-"0" status or access failure; mobileSign always returns a response object
        /// instead.
        /// </summary>
        public MobileSignResponse mobileSignature(MobileSignRequest mobileSignRequest) {
            // Passes a null EndUserInfo. The stricter throwing behaviour belongs to the overload
            // it calls.
            return mobileSignature(mobileSignRequest, null);
        }

        public MobileSignResponse mobileSignature(MobileSignRequest mobileSignRequest, EndUserInfo endUserInfo) {
            if (mideViaUrl == null) {
                throw new Exception("Önce MideVia Url belirtilmelidir");
            }
            checkLogin();
            try {
                // None of these request values is checked for null. A null throws inside the try
                // and is reported as DorlaRexException with code 100.
                string dataToBeSigned = EscapeDataString(mobileSignRequest.getDataToSign());
                string description = EscapeDataString(mobileSignRequest.getDescription());
                string phoneNumber = EscapeDataString(mobileSignRequest.getPhoneNumber());
                // The timeout is sent as plain decimal seconds, while the check below uses the
                // same value in milliseconds.
                string timeOut = "" + mobileSignRequest.getTimeOut();
                string logDescription = EscapeDataString(mobileSignRequest.getLogDescription());
                string operatorStr = EscapeDataString(mobileSignRequest.getOperator());
                string digestAlgorithm = EscapeDataString(mobileSignRequest.getDigestAlgorithm().getAlgorithm());

                // The login password is sent as the "spamCode" parameter without escaping.
                string paramStr = "phoneNumber=" + phoneNumber + "&spamCode=" + password + "&timeOut=" + timeOut + "&dataToBeSigned=" + dataToBeSigned + "&textToBeDisplayed=" + description + "&logDescription=" + logDescription + "&operator=" + operatorStr + "&algorithm=" + digestAlgorithm;
                paramStr = addEndUserInfoParams(paramStr, endUserInfo);

                // getTimeOut is in seconds; the read timeout is in milliseconds. Example: 300 s is
                // 300,000 ms, which exceeds the default 240,000 ms and throws before any request
                // is made.
                int mobileSignTimeoutInMiliseconds = mobileSignRequest.getTimeOut() * 1000;
                // The check rejects a mobile timeout longer than the read timeout, so the HTTP
                // read cannot expire while the phone is still waiting for the user.
                if (mobileSignTimeoutInMiliseconds > mideViaReadTimeout) {
                    throw new Exception("Mobil imza zaman aşımı süresi MideVia Sunucusuna bağlanma zaman aşımı süresinden kısa olamaz. Mobil İmza zaman aşımı süresi: " + mobileSignTimeoutInMiliseconds + " ms. Okuma zaman aşımı süresi: " + mideViaReadTimeout + " ms.");
                }

                // Reached only after the timeout check passes, so no request is made for an
                // oversized mobile timeout.
                string resultStr = getResultStr(makeRequest(getURL("/bssp/mobileSign.htm"), paramStr));
                MobileSignResponse mobileSignResponse = new MobileSignResponse();
                // Response fields are read in fixed order with subStrBetween. A missing result tag
                // throws on Equals and ends up as code 100.
                string result = subStrBetween(resultStr, "<result>", "</result>");
                mobileSignResponse.setResult(result.Equals("true"));
                result = subStrBetween(resultStr, "<status-code>", "</status-code>");
                mobileSignResponse.setStatusCode(result);
                result = subStrBetween(resultStr, "<status-message>", "</status-message>");
                mobileSignResponse.setStatusMessage(result);
                result = subStrBetween(resultStr, "<signature>", "</signature>");
                mobileSignResponse.setSignature(result);
                result = subStrBetween(resultStr, "<certificate>", "</certificate>");
                mobileSignResponse.setCertificate(result);
                // A non-"0" status is thrown here and rethrown unchanged by the first catch. Only
                // unexpected exceptions are converted to code "100".
                if (!mobileSignResponse.getStatusCode().Equals("0")) {
                    throw new DorlaRexException(mobileSignResponse.getStatusCode(), mobileSignResponse.getStatusMessage(), null);
                }

                return mobileSignResponse;
            } catch (DorlaRexException ex) {
                throw ex;
            } catch (Exception ex) {
                writeExceptionOnDebugMode(ex);
                // The replacement exception carries no inner exception. The original is only
                // printed, by writeExceptionOnDebugMode, and only when debug mode is on.
                throw new DorlaRexException("100", "MideVia server erişim hatası.", null);
            }
        }

        public MobileSignResponse mobileSign(MobileSignRequest mobileSignRequest) {
            // Passes a null EndUserInfo to the overload that always returns a response object.
            return mobileSign(mobileSignRequest, null);
        }

        public MobileSignResponse mobileSign(MobileSignRequest mobileSignRequest, EndUserInfo endUserInfo) {
            if (mideViaUrl == null) {
                throw new Exception("Önce MideVia Url belirtilmelidir");
            }
            checkLogin();
            try {
                // Request values are escaped exactly as in mobileSignature, and a null value
                // throws into the catch below.
                string dataToBeSigned = EscapeDataString(mobileSignRequest.getDataToSign());
                string description = EscapeDataString(mobileSignRequest.getDescription());
                string phoneNumber = EscapeDataString(mobileSignRequest.getPhoneNumber());
                string timeOut = "" + mobileSignRequest.getTimeOut();
                string logDescription = EscapeDataString(mobileSignRequest.getLogDescription());
                string operatorStr = EscapeDataString(mobileSignRequest.getOperator());
                string digestAlgorithm = EscapeDataString(mobileSignRequest.getDigestAlgorithm().getAlgorithm());

                string paramStr = "phoneNumber=" + phoneNumber + "&spamCode=" + password + "&timeOut=" + timeOut + "&dataToBeSigned=" + dataToBeSigned + "&textToBeDisplayed=" + description + "&logDescription=" + logDescription + "&operator=" + operatorStr + "&algorithm=" + digestAlgorithm;
                paramStr = addEndUserInfoParams(paramStr, endUserInfo);

                // Same seconds-to-milliseconds check as in mobileSignature. Here the exception is
                // caught below and turned into a status "100" response instead of propagating.
                int mobileSignTimeoutInMiliseconds = mobileSignRequest.getTimeOut() * 1000;
                if (mobileSignTimeoutInMiliseconds > mideViaReadTimeout) {
                    throw new Exception("Mobil imza zaman aşımı süresi MideVia Sunucusuna bağlanma zaman aşımı süresinden kısa olamaz. Mobil İmza zaman aşımı süresi: " + mobileSignTimeoutInMiliseconds + " ms. Okuma zaman aşımı süresi: " + mideViaReadTimeout + " ms.");
                }

                string resultStr = getResultStr(makeRequest(getURL("/bssp/mobileSign.htm"), paramStr));
                MobileSignResponse mobileSignResponse = new MobileSignResponse();
                string result = subStrBetween(resultStr, "<result>", "</result>");
                mobileSignResponse.setResult(result.Equals("true"));
                result = subStrBetween(resultStr, "<status-code>", "</status-code>");
                mobileSignResponse.setStatusCode(result);
                result = subStrBetween(resultStr, "<status-message>", "</status-message>");
                mobileSignResponse.setStatusMessage(result);
                result = subStrBetween(resultStr, "<signature>", "</signature>");
                mobileSignResponse.setSignature(result);
                result = subStrBetween(resultStr, "<certificate>", "</certificate>");
                mobileSignResponse.setCertificate(result);

                // A non-zero status is returned inside the response, not thrown, so callers must
                // inspect getResult or getStatusCode themselves.
                return mobileSignResponse;
            } catch (Exception ex) {
                // Any exception becomes a response with result false and code 100. The URL check
                // and checkLogin stay outside this handler.
                MobileSignResponse mobileSignResponse = new MobileSignResponse();
                mobileSignResponse.setResult(false);
                mobileSignResponse.setStatusCode("100");
                Exception e = writeExceptionOnDebugMode(ex);
                mobileSignResponse.setStatusMessage("MideVia servisine erişilirken hata oluştu" + (e == null ? "" : e.Message + "\n" + e.StackTrace));
                return mobileSignResponse;
            }
        }

        public SignatureResponse requestSignature(SignatureRequest signatureRequest) {
            // Passes a null EndUserInfo to the full overload.
            return requestSignature(signatureRequest, null);
        }

        public SignatureResponse requestSignature(SignatureRequest signatureRequest, EndUserInfo endUserInfo) {
            if (mideViaUrl == null) {
                throw new Exception("Önce MideVia Url belirtilmelidir");
            }
            checkLogin();
            try {

                // Example: a parallel PDF signature with a timestamp gives 1 + 4 + 16 = 21. With
                // format CADES_X_LONG added, the final options value is 21 + 128 = 149.
                int options = 0;
                if (signatureRequest.isParallelSignature()) options += PARALLEL_SIGNATURE;
                if (signatureRequest.isSerialSignature()) options += SERIAL_SIGNATURE;
                if (signatureRequest.isTimeStampSignature()) options += TIMESTAMP_SIGNATURE;
                if (signatureRequest.isEmbedCrl()) options += EMBED_CRL;
                if (signatureRequest.isPdfSignature()) options += IS_PDF_SIGNATURE;
                // The format constant is added to the flag sum rather than OR'ed. The result is
                // the intended bit pattern only while the format's bits do not overlap the flags
                // set above. Bit 8 (EMBED_CRL) and bit 16 (IS_PDF_SIGNATURE) do not overlap any of
                // the CAdES or PAdES constants.
                options += signatureRequest.getExtendedSignatureFormat();

                // Built as a multipart request, not through makeRequest. Values below are passed
                // unescaped and byte content can be uploaded as file parts. The current cookie is
                // handed over before posting and copied back after.
                ClientHttpRequest post = new ClientHttpRequest(getURL("/api/requestSignature.htm"));
                post.setProxy(webProxy);
                post.setCookie(this.cookie);

                // A null digest makes Convert.ToBase64String throw inside the try, which yields a
                // status-100 response.
                string messageDigest = Convert.ToBase64String(signatureRequest.getMessageDigest());
                post.setParameter("messageDigest", messageDigest);
                post.setParameter("signingCertificate", signatureRequest.getSigningCertificate());
                // The signing time is encoded as Unix milliseconds, with DateTime.MinValue sent as
                // "0", the same as in requestFingerPrint.
                string signingTime = (signatureRequest.getSigningTime() == DateTime.MinValue) ? "0" : "" + ((signatureRequest.getSigningTime().ToUniversalTime().Ticks - new DateTime(1970, 1, 1).Ticks) / TimeSpan.TicksPerMillisecond);
                post.setParameter("signingTime", signingTime);
                // A blank OCSP response is left out entirely here, whereas requestFingerPrint
                // always sends the parameter, empty or not.
                if (signatureRequest.getOcspResponse() != null && !signatureRequest.getOcspResponse().Trim().Equals("")) {
                    post.setParameter("ocspResponse", signatureRequest.getOcspResponse());
                }
                // The string content takes precedence. The byte array is used only when the string
                // is null, and it is sent as a file part named "file0".
                if (signatureRequest.getEncapsulatedContent() != null) {
                    post.setParameter("encapsulatedContent", signatureRequest.getEncapsulatedContent());
                } else if (signatureRequest.getEncapsulatedContentAlt() != null) {
                    post.setParameter("encapsulatedContent", "file0", new MemoryStream(signatureRequest.getEncapsulatedContentAlt()));
                }
                // The digest algorithm, signature algorithm and signature are passed to
                // setParameter without null or blank checks.
                post.setParameter("digestAlgorithm", signatureRequest.getDigestAlgorithm());
                post.setParameter("signatureAlgorithm", signatureRequest.getSignatureAlgorithm());
                post.setParameter("signature", signatureRequest.getSignature());
                post.setParameter("options", "" + options);
                // The serial signer path is turned into a string by the request object's own
                // formatter.
                post.setParameter("serialSignerPath", signatureRequest.toSerialSignerPathStr(signatureRequest.getSerialSignerPath()));

                // commitmentType, contentIdentifier, contentHintDescription and claimedRole are
                // checked only for null, so a blank string is sent as is. The location,
                // content-reference and policy fields are also blanked when they contain only
                // whitespace.
                post.setParameter("commitmentType", (signatureRequest.getCommitmentType() == null) ? "" : signatureRequest.getCommitmentType());
                post.setParameter("countryName", (signatureRequest.getSignerLocation() == null || signatureRequest.getSignerLocation().getCountryName() == null || signatureRequest.getSignerLocation().getCountryName().Trim().Equals("")) ? "" : (signatureRequest.getSignerLocation().getCountryName()));
                post.setParameter("localityName", (signatureRequest.getSignerLocation() == null || signatureRequest.getSignerLocation().getLocalityName() == null || signatureRequest.getSignerLocation().getLocalityName().Trim().Equals("")) ? "" : (signatureRequest.getSignerLocation().getLocalityName()));
                post.setParameter("postalAddress", (signatureRequest.getSignerLocation() == null || signatureRequest.getSignerLocation().getPostalAddress() == null || signatureRequest.getSignerLocation().getPostalAddress().Trim().Equals("")) ? "" : (signatureRequest.getSignerLocation().getPostalAddress()));
                post.setParameter("contentIdentifier", (signatureRequest.getContentIndentifier() == null) ? "" : signatureRequest.getContentIndentifier());
                post.setParameter("contentHintDescription", (signatureRequest.getContentHintDescription() == null) ? "" : signatureRequest.getContentHintDescription());
                post.setParameter("otherContentType", (signatureRequest.getContentReference() == null || signatureRequest.getContentReference().getOtherContentType() == null || signatureRequest.getContentReference().getOtherContentType().Trim().Equals("")) ? "" : (signatureRequest.getContentReference().getOtherContentType()));
                post.setParameter("otherContentIdentifier", (signatureRequest.getContentReference() == null || signatureRequest.getContentReference().getOtherContentIdentifier() == null || signatureRequest.getContentReference().getOtherContentIdentifier().Trim().Equals("")) ? "" : (signatureRequest.getContentReference().getOtherContentIdentifier()));
                post.setParameter("otherSignatureValue", (signatureRequest.getContentReference() == null || signatureRequest.getContentReference().getOtherSignatureValue() == null || signatureRequest.getContentReference().getOtherSignatureValue().Trim().Equals("")) ? "" : (signatureRequest.getContentReference().getOtherSignatureValue()));
                post.setParameter("contentTimestamp", (signatureRequest.getContentTimestamp() == null) ? "" : Convert.ToBase64String(signatureRequest.getContentTimestamp()));
                post.setParameter("claimedRole", (signatureRequest.getClaimedRole() == null) ? "" : signatureRequest.getClaimedRole());
                post.setParameter("signaturePolicyOID", (signatureRequest.getSignaturePolicyIdentifier() == null || signatureRequest.getSignaturePolicyIdentifier().getSignaturePolicyOID() == null || signatureRequest.getSignaturePolicyIdentifier().getSignaturePolicyOID().Trim().Equals("")) ? "" : (signatureRequest.getSignaturePolicyIdentifier().getSignaturePolicyOID()));
                post.setParameter("hashAlgorithmOID", (signatureRequest.getSignaturePolicyIdentifier() == null || signatureRequest.getSignaturePolicyIdentifier().getHashAlgorithmOID() == null || signatureRequest.getSignaturePolicyIdentifier().getHashAlgorithmOID().Trim().Equals("")) ? "" : (signatureRequest.getSignaturePolicyIdentifier().getHashAlgorithmOID()));
                post.setParameter("hashValue", (signatureRequest.getSignaturePolicyIdentifier() == null || signatureRequest.getSignaturePolicyIdentifier().getHashValue() == null || signatureRequest.getSignaturePolicyIdentifier().getHashValue().Trim().Equals("")) ? "" : (signatureRequest.getSignaturePolicyIdentifier().getHashValue()));
                post.setParameter("spuri", (signatureRequest.getSignaturePolicyIdentifier() == null || signatureRequest.getSignaturePolicyIdentifier().getSpuri() == null || signatureRequest.getSignaturePolicyIdentifier().getSpuri().Trim().Equals("")) ? "" : (signatureRequest.getSignaturePolicyIdentifier().getSpuri()));

                // External content is added as the "file1" part only when present. Otherwise no
                // externalContent parameter is sent.
                if (signatureRequest.getExternalContent() != null) {
                    post.setParameter("externalContent", "file1", new MemoryStream(signatureRequest.getExternalContent()));
                }

                // bool concatenation in C# yields "True" or "False", with a capital first letter.
                post.setParameter("detachedSignature", signatureRequest.isDetached() + "");
                // Uses the multipart overload, which adds the IP and username unescaped and only
                // when they are not blank.
                addEndUserInfoParams(post, endUserInfo);

                // getResultStr reads the whole reply as UTF-8 and closes the stream that post()
                // returned.
                string resultStr = getResultStr(post.post());
                if (post.getCookie() != null) {
                    this.cookie = post.getCookie();
                }

                // Only the nested verification block is requested with true as the second
                // argument. Its content is passed whole to SignatureVerificationResult.
                SimpleXmlParser xmlParser = new SimpleXmlParser(resultStr);
                bool result = xmlParser.getTagContent("result", false).Equals("true");
                string statusCode = xmlParser.getTagContent("status-code", false);
                string statusMessage = xmlParser.getTagContent("status-message", false);
                string cmsSignedData = xmlParser.getTagContent("cms-signed-data", false);
                string signatureVerificationResultStr = xmlParser.getTagContent("signature-verification-result", true);

                SignatureResponse signatureResponse = new SignatureResponse();
                signatureResponse.setResult(result);
                signatureResponse.setStatusCode(statusCode);
                signatureResponse.setStatusMessage(statusMessage);

                // The CMS data and the verification result are set only on success. A failed
                // response leaves both unset even if the server sent them.
                if (result)
                    signatureResponse.setCmsSignedData(cmsSignedData);

                if (result)
                    signatureResponse.setSignatureVerificationResult(new SignatureVerificationResult(signatureVerificationResultStr));

                return signatureResponse;
            } catch (Exception ex) {
                Exception e = writeExceptionOnDebugMode(ex);
                SignatureResponse signatureResponse = new SignatureResponse();
                signatureResponse.setResult(false);
                signatureResponse.setStatusCode("100");
                signatureResponse.setStatusMessage("MideVia servisine erişilirken hata oluştu" + (e == null ? "" : e.Message + "\n" + e.StackTrace));
                // The original exception is attached, so callers can inspect the cause beyond the
                // status message.
                signatureResponse.setException(ex);
                return signatureResponse;
            }
        }

        /// <summary>
        /// The Base64 signature is decoded here. Malformed input throws FormatException before any
        /// request is made or the URL is checked.
        /// </summary>
        public SignatureVerificationResult verifySignature(String signature, String contentHash) {
            // The string form decodes Base64 into a MemoryStream and sends no end-user info,
            // signature path or content.
            return verifySignature(new MemoryStream(Convert.FromBase64String(signature)), contentHash, null);
        }

        public SignatureVerificationResult verifySignature(String signature, String contentHash, EndUserInfo endUserInfo) {
            // Same decoding as above, with the end-user info passed on and no signature path.
            return verifySignature(new MemoryStream(Convert.FromBase64String(signature)), contentHash, endUserInfo, null);
        }

        public SignatureVerificationResult verifySignature(String signature, String contentHash, EndUserInfo endUserInfo, String signaturePath) {
            return verifySignature(new MemoryStream(Convert.FromBase64String(signature)), contentHash, endUserInfo, signaturePath);
        }

        /// <summary>
        /// The stream overloads fill the missing end-user info, signature path and content with
        /// null, which the full overload sends as empty values or leaves out.
        /// </summary>
        public SignatureVerificationResult verifySignature(Stream signature, String contentHash) {
            return verifySignature(signature, contentHash, null, null);
        }

        public SignatureVerificationResult verifySignature(Stream signature, String contentHash, EndUserInfo endUserInfo) {
            return verifySignature(signature, contentHash, endUserInfo, null);
        }

        public SignatureVerificationResult verifySignature(Stream signature, String contentHash, EndUserInfo endUserInfo, String signaturePath) {
            return verifySignature(signature, contentHash, endUserInfo, signaturePath, null);
        }

        public SignatureVerificationResult verifySignature(Stream signature, String contentHash, EndUserInfo endUserInfo, String signaturePath, Stream content) {
            if (mideViaUrl == null) {
                throw new Exception("Önce MideVia Url belirtilmelidir");
            }
            // checkLogin runs before the try, so its failures are not wrapped in the connection
            // error code below.
            checkLogin();

            try {
                // The multipart request carries the signature as file part "file0" and,
                // optionally, content as "file1". This method neither closes nor rewinds the
                // caller's streams.
                ClientHttpRequest post = new ClientHttpRequest(getURL("/api/verifySignature2.htm"));
                post.setProxy(webProxy);
                post.setCookie(this.cookie);

                post.setParameter("signature", "file0", signature);
                // A null content hash or signature path is sent as an empty field, not left out.
                post.setParameter("contentHash", contentHash == null ? "" : contentHash);
                post.setParameter("signaturePath", signaturePath == null ? "" : signaturePath);
                addEndUserInfoParams(post, endUserInfo);
                if (content != null) {
                    // Content is uploaded only when the caller supplies it, for example when the
                    // signature is detached.
                    post.setParameter("content", "file1", content);
                }
                string resultStr = getResultStr(post.post());
                if (post.getCookie() != null) {
                    this.cookie = post.getCookie();
                }

                SimpleXmlParser xmlParser = new SimpleXmlParser(resultStr);
                bool result = xmlParser.getTagContent("result", false).Equals("true");
                string statusCode = xmlParser.getTagContent("status-code", false);
                string statusMessage = xmlParser.getTagContent("status-message", false);
                string signatureVerificationResultStr = xmlParser.getTagContent("signature-verification-result", true);

                // A server-side failure is thrown as DorlaRexException with the server's own
                // code. An empty verification body is thrown with code "v-x".
                if (!result) {
                    throw new DorlaRexException(statusCode, statusMessage, null);
                }
                if (signatureVerificationResultStr.Trim().Equals("")) {
                    throw new DorlaRexException("v-x", "Signature verification result could not be retrieved from server", null);
                }
                // The nested XML is handed whole to SignatureVerificationResult for parsing.
                return new SignatureVerificationResult(signatureVerificationResultStr);
            } catch (IOException ex) {
                throw new DorlaRexException(DorlaRexException.EC_API_CONNECTION_ERROR, "I/O Error connecting to MideVia Server", ex);
            }
        }

        public SignatureVerificationResult verifySignaturePades(Stream signature, String contentHash, EndUserInfo endUserInfo, String signaturePath, Stream content, String signingTimeOfPadesSignature) {
            if (mideViaUrl == null) {
                throw new Exception("Önce MideVia Url belirtilmelidir");
            }
            // Follows the same flow and endpoint as the full verifySignature, with one extra field
            // for the PAdES signing time.
            checkLogin();

            try {
                ClientHttpRequest post = new ClientHttpRequest(getURL("/api/verifySignature2.htm"));
                post.setProxy(webProxy);
                post.setCookie(this.cookie);

                post.setParameter("signature", "file0", signature);
                post.setParameter("contentHash", contentHash == null ? "" : contentHash);
                post.setParameter("signaturePath", signaturePath == null ? "" : signaturePath);

                // Passed unchecked; a null value is handed to ClientHttpRequest as is.
                post.setParameter("signingTimeOfPadesSignature", signingTimeOfPadesSignature);

                addEndUserInfoParams(post, endUserInfo);
                if (content != null) {
                    post.setParameter("content", "file1", content);
                }
                string resultStr = getResultStr(post.post());
                if (post.getCookie() != null) {
                    this.cookie = post.getCookie();
                }

                SimpleXmlParser xmlParser = new SimpleXmlParser(resultStr);
                bool result = xmlParser.getTagContent("result", false).Equals("true");
                string statusCode = xmlParser.getTagContent("status-code", false);
                string statusMessage = xmlParser.getTagContent("status-message", false);
                string signatureVerificationResultStr = xmlParser.getTagContent("signature-verification-result", true);

                if (!result) {
                    throw new DorlaRexException(statusCode, statusMessage, null);
                }
                if (signatureVerificationResultStr.Trim().Equals("")) {
                    throw new DorlaRexException("v-x", "Signature verification result could not be retrieved from server", null);
                }
                return new SignatureVerificationResult(signatureVerificationResultStr);
            } catch (IOException ex) {
                throw new DorlaRexException(DorlaRexException.EC_API_CONNECTION_ERROR, "I/O Error connecting to MideVia Server", ex);
            }
        }

        /// <summary>
        /// Posts to a separate PAdES endpoint and reads the plural tag
        /// "signature-verification-results" into a PdfVerificationResult instead of a single
        /// result.
        /// </summary>
        public PdfVerificationResult verifyPAdESSignature(Stream signature, EndUserInfo endUserInfo, String signatureName) {
            if (mideViaUrl == null) {
                throw new Exception("Önce MideVia Url belirtilmelidir");
            }
            checkLogin();

            try {
                ClientHttpRequest post = new ClientHttpRequest(getURL("/api/verifyPAdESSignature.htm"));
                post.setProxy(webProxy);
                post.setCookie(this.cookie);

                post.setParameter("signature", "file0", signature);
                // A null signature name is sent as an empty string.
                post.setParameter("signatureName", signatureName == null ? "" : signatureName);
                addEndUserInfoParams(post, endUserInfo);

                string resultStr = getResultStr(post.post());
                if (post.getCookie() != null) {
                    this.cookie = post.getCookie();
                }

                SimpleXmlParser xmlParser = new SimpleXmlParser(resultStr);
                bool result = xmlParser.getTagContent("result", false).Equals("true");
                string statusCode = xmlParser.getTagContent("status-code", false);
                string statusMessage = xmlParser.getTagContent("status-message", false);
                string pdfVerificationResultStr = xmlParser.getTagContent("signature-verification-results", true);
                if (!result) {
                    throw new DorlaRexException(statusCode, statusMessage, null);
                }
                if (pdfVerificationResultStr.Trim().Equals("")) {
                    throw new DorlaRexException("v-x", "Signature verification result could not be retrieved from server", null);
                }
                // An empty result block throws with code "v-x", a false result throws with the
                // server's code, and otherwise the whole block is parsed.
                return new PdfVerificationResult(pdfVerificationResultStr);
            } catch (IOException ex) {
                throw new DorlaRexException(DorlaRexException.EC_API_CONNECTION_ERROR, "I/O Error connecting to MideVia Server", ex);
            }
        }

        public CertificateVerificationResult verifyCertificate(string certificate, DateTime verificationDate) {
            // Passes a null EndUserInfo to the full overload.
            return verifyCertificate(certificate, verificationDate, null);
        }

        public CertificateVerificationResult verifyCertificate(string certificate, DateTime verificationDate, EndUserInfo endUserInfo) {
            if (mideViaUrl == null) {
                throw new Exception("Please set MideVia Url first");
            }
            checkLogin();

            try {
                // A null certificate throws NullReferenceException here. That is not an
                // IOException, so it reaches the caller unwrapped.
                certificate = EscapeDataString(certificate);
                string verificationDateStr = "";
                // DateTime.MinValue is sent as "0". Otherwise the date is milliseconds since
                // 1970-01-01 UTC, as in requestFingerPrint.
                if (verificationDate == DateTime.MinValue) {
                    verificationDateStr = "0";
                } else {
                    // Example: 1970-01-02 00:00 UTC is 864,000,000,000 ticks after the epoch,
                    // which divides by 10,000 to give "86400000".
                    verificationDateStr = "" + ((verificationDate.ToUniversalTime().Ticks - new DateTime(1970, 1, 1).Ticks) / TimeSpan.TicksPerMillisecond);
                }
                string paramStr = "certificate=" + certificate + "&verificationDate=" + verificationDateStr;
                paramStr = addEndUserInfoParams(paramStr, endUserInfo);

                // makeRequest already wraps its own failures in DorlaRexException. The IOException
                // catch below can therefore only see I/O errors raised afterwards, such as while
                // getResultStr reads the body.
                string resultStr = getResultStr(makeRequest(getURL("/api/verifyCertificate.htm"), paramStr));

                SimpleXmlParser xmlParser = new SimpleXmlParser(resultStr);
                bool result = xmlParser.getTagContent("result", false).Equals("true");
                string statusCode = xmlParser.getTagContent("status-code", false);
                string statusMessage = xmlParser.getTagContent("status-message", false);
                string certificateVerificationResultStr = xmlParser.getTagContent("certificate-verification-result", true);

                if (!result) {
                    throw new DorlaRexException(statusCode, statusMessage, null);
                }
                if (certificateVerificationResultStr.Trim().Equals("")) {
                    // A true result with an empty body is still treated as a failure, with code
                    // "v-x".
                    throw new DorlaRexException("v-x", "Certificate verification result could not be retrieved from server", null);
                }
                return new CertificateVerificationResult(certificateVerificationResultStr);
            } catch (IOException ex) {
                throw new DorlaRexException(DorlaRexException.EC_API_CONNECTION_ERROR, "I/O Error connecting to MideVia Server", ex);
            }
        }

        public SignatureResponse attachSignature(byte[] signature, byte[] content) {
            // Passes a null EndUserInfo to the full overload.
            return attachSignature(signature, content, null);
        }

        public SignatureResponse attachSignature(byte[] signature, byte[] content, EndUserInfo endUserInfo) {
            if (mideViaUrl == null) {
                throw new Exception("Önce MideVia Url belirtilmelidir");
            }
            checkLogin();

            // Declared outside the try so the fallback response after the catch can include the
            // exception text.
            Exception e = null;
            try {
                ClientHttpRequest post = new ClientHttpRequest(getURL("/api/attachSignature.htm"));
                post.setProxy(webProxy);
                post.setCookie(this.cookie);

                // The signature goes as a Base64 text field and the content as a file part named
                // "file.pdf". A null array throws before the post and is not caught, because only
                // IOException is handled.
                post.setParameter("signature", Convert.ToBase64String(signature));
                post.setParameter("content", "file.pdf", new MemoryStream(content));
                addEndUserInfoParams(post, endUserInfo);
                string resultStr = getResultStr(post.post());
                if (post.getCookie() != null) {
                    this.cookie = post.getCookie();
                }
                SignatureResponse signatureResponse = new SignatureResponse();

                // Splitting on '<' and '>' makes every tag name a token followed by its content.
                // Closing tags start with '/', so they never match. StartsWith also matches tags
                // that merely begin with these names.
                StringTokenizer tokenizer = new StringTokenizer(resultStr, "<>");
                while (tokenizer.hasMoreTokens()) {
                    string str = tokenizer.nextToken();
                    if (str.StartsWith("result")) {
                        // If a tag has empty content, the next token is the closing tag, which is
                        // then stored as the value.
                        string r = tokenizer.nextToken();
                        // Only the exact text "true" sets a successful result. Any other token,
                        // including a closing tag, reads as false.
                        signatureResponse.setResult(r.Equals("true"));
                    }
                    if (str.StartsWith("status-code")) {
                        string r = tokenizer.nextToken();
                        signatureResponse.setStatusCode(r);

                    }
                    if (str.StartsWith("status-message")) {
                        string r = tokenizer.nextToken();
                        signatureResponse.setStatusMessage(r);
                    }
                    if (str.StartsWith("cms-signed-data")) {
                        string r = tokenizer.nextToken();
                        // The CMS data is kept as the Base64 text received and is not decoded
                        // here.
                        signatureResponse.setCmsSignedData(r);
                    }
                }
                return signatureResponse;
            } catch (IOException ex) {
                e = writeExceptionOnDebugMode(ex);
            }
            // Built only after an IOException, with result false and code 100.
            SignatureResponse signatureResponse2 = new SignatureResponse();
            signatureResponse2.setResult(false);
            signatureResponse2.setStatusCode("100");
            signatureResponse2.setStatusMessage("MideVia servisine erişilirken hata oluştu" + (e == null ? "" : e.Message + "\n" + e.StackTrace));

            return signatureResponse2;
        }

        public SignatureVerificationResult transformSignature(byte[] signature, int signatureFormat, Stream transformedSignature, String signerInfoPath) {
            // Passes a null EndUserInfo.
            return transformSignature(signature, signatureFormat, transformedSignature, signerInfoPath, null);
        }

        public SignatureVerificationResult transformSignature(byte[] signature, int signatureFormat, Stream transformedSignature, String signerInfoPath, EndUserInfo endUserInfo) {
            // Wrapping the array in a MemoryStream gives the seekable stream that the PAdES-LTV
            // branch needs. This overload never sends external content.
            return transformSignature(new MemoryStream(signature), signatureFormat, transformedSignature, signerInfoPath, null, endUserInfo);
        }

        public SignatureVerificationResult transformSignature(Stream signature, int signatureFormat, Stream transformedSignature, String signerInfoPath, Stream externalContent, EndUserInfo endUserInfo) {
            if (mideViaUrl == null) {
                throw new Exception("Please set MideVia Url first");
            }
            // checkLogin runs even on the PAdES-LTV path, which is built on the client but still
            // calls the server through PdfSigner and PdfVerifier.
            checkLogin();

            // PAdES-LTV is built on the client. The code verifies the PDF, embeds validation data,
            // then adds a document timestamp. The server transform endpoint is not called for this
            // format.
            if (signatureFormat == PADES_LTV) {
                try {
                    // Both helpers receive this client instance.
                    PdfSigner pdfSigner = new PdfSigner(this);
                    PdfVerifier pdfVerifier = new PdfVerifier(this);
                    // Holds the final extended PDF until it is copied to the caller's stream and
                    // verified again.
                    MemoryStream tmpOutput = new MemoryStream();
                    // Verification reads the signature stream. Both branches below rewind it with
                    // Position = 0, so the stream must be seekable.
                    PdfVerificationResult pdfVerificationResult = pdfVerifier.verify(signature, DIGEST_SHA1, false);
                    // An empty signerInfoPath adds validation data for every signature in the PDF.
                    // Otherwise only the field whose name equals signerInfoPath is processed. If
                    // no field matches, tmpOutput stays empty and nothing useful is written.
                    if (signerInfoPath == null || signerInfoPath.Trim().Equals("")) {
                        ArrayList verificationResults = pdfVerificationResult.getSignatureVerificationResults();
                        MemoryStream tmpOutput2 = new MemoryStream();

                        signature.Position = 0;
                        // Reads the original PDF from position 0 and writes the version with
                        // validation data into tmpOutput2.
                        pdfSigner.putValidationData(signature, tmpOutput2, verificationResults);
                        // putDocumentTimestamp gets a fresh stream over the intermediate bytes, so
                        // it reads from position 0 regardless of where putValidationData left
                        // tmpOutput2.
                        MemoryStream inputStream = new MemoryStream(tmpOutput2.ToArray());

                        MemoryStream outputStream = new MemoryStream();
                        // Adds a document timestamp on top of the validation data. The result
                        // becomes the candidate final output.
                        pdfSigner.putDocumentTimestamp(inputStream, outputStream);
                        byte[] buffer = outputStream.ToArray();
                        // tmpOutput is rewound before writing, so each match overwrites from the
                        // start rather than appending.
                        tmpOutput.Position = 0;

                        tmpOutput.Write(buffer, 0, buffer.Length);
                    } else {
                        // Validation data is added only for a field whose name equals
                        // signerInfoPath exactly. The comparison is case-sensitive.
                        ArrayList signerFieldNames = pdfVerificationResult.getSignatureFieldNames();

                        foreach (string signerFieldName in signerFieldNames) {
                            if (signerFieldName.Equals(signerInfoPath)) {
                                SignatureVerificationResult signerVerificationResult = pdfVerificationResult.getSignatureVerificationResult(signerFieldName);
                                MemoryStream tmpOutput2 = new MemoryStream();

                                signature.Position = 0;
                                ArrayList verificationResults = new ArrayList();
                                // The list holds a single result, so putValidationData receives
                                // data only for the named signature.
                                verificationResults.Add(signerVerificationResult);
                                pdfSigner.putValidationData(signature, tmpOutput2, verificationResults);
                                MemoryStream inputStream = new MemoryStream(tmpOutput2.ToArray());

                                MemoryStream outputStream = new MemoryStream();
                                pdfSigner.putDocumentTimestamp(inputStream, outputStream);
                                byte[] buffer = outputStream.ToArray();
                                tmpOutput.Position = 0;

                                tmpOutput.Write(buffer, 0, buffer.Length);
                            }
                        }

                    }


                    byte[] buffer2 = tmpOutput.ToArray();
                    // The caller's stream receives the whole extended PDF at once, and nothing is
                    // written to it before this point.
                    transformedSignature.Write(buffer2, 0, buffer2.Length);
                    // The caller's output stream is closed here. The result is re-verified from
                    // the in-memory copy, not from transformedSignature.
                    transformedSignature.Close();
                    // Re-verification checks the extended file. Its results, not the first pass,
                    // are what the caller gets back.
                    PdfVerificationResult pdfVerificationResult2 = pdfVerifier.verify(new MemoryStream(tmpOutput.ToArray()), DIGEST_SHA1, false);
                    if (signerInfoPath != null && !signerInfoPath.Trim().Equals("")) {

                        // Returns the result for the named field from the second verification.
                        return pdfVerificationResult2.getSignatureVerificationResult(signerInfoPath);
                    }
                    // With no signerInfoPath, only the first signature's result is returned, even
                    // though all signatures were extended.
                    return (SignatureVerificationResult)pdfVerificationResult2.getSignatureVerificationResults()[0];
                } catch (IOException ex) {
                    throw new DorlaRexException(DorlaRexException.EC_API_CONNECTION_ERROR, "I/O Error connecting to MideVia Server", ex);
                }
            }
            try {
                // All formats other than exactly PADES_LTV, including PADES_LTV_NO_DTS, take this
                // server path.
                ClientHttpRequest post = new ClientHttpRequest(getURL("/api/transformSignature.htm"));
                post.setProxy(webProxy);
                post.setCookie(this.cookie);

                // The signature is uploaded under the file name "file.imz". Optional external
                // content goes as "externalContent.tmp".
                post.setParameter("signature", "file.imz", signature);
                if (externalContent != null) {
                    post.setParameter("externalContent", "externalContent.tmp", externalContent);
                }
                // The format is sent as decimal text. Example: CADES_A is sent as "896", and
                // CADES_X_LONG_T2 as "1152".
                post.setParameter("options", Convert.ToString(signatureFormat));
                // A null path is sent as an empty value.
                post.setParameter("signerInfoPath", signerInfoPath == null ? "" : signerInfoPath);
                addEndUserInfoParams(post, endUserInfo);
                string resultStr = getResultStr(post.post());
                if (post.getCookie() != null) {
                    this.cookie = post.getCookie();
                }
                SimpleXmlParser xmlParser = new SimpleXmlParser(resultStr);
                bool result = xmlParser.getTagContent("result", false).Equals("true");
                string statusCode = xmlParser.getTagContent("status-code", false);
                string statusMessage = xmlParser.getTagContent("status-message", false);
                string cmsSignedData = xmlParser.getTagContent("cms-signed-data", false);
                string signatureVerificationResultStr = xmlParser.getTagContent("signature-verification-result", true);
                if (!result) {
                    throw new DorlaRexException(statusCode, statusMessage, null);
                }
                // Base64 decoding happens only after result is checked, so a failed transform
                // never writes to transformedSignature. Any other exception, not just I/O, is
                // reported as "api-00".
                byte[] buffer = Convert.FromBase64String(cmsSignedData);
                transformedSignature.Write(buffer, 0, buffer.Length);
                // The caller's stream is closed after the decoded CMS bytes are written, the same
                // as on the PAdES-LTV path.
                transformedSignature.Close();

                return new SignatureVerificationResult(signatureVerificationResultStr);
            } catch (DorlaRexException ex) {
                // Server-reported failures, with their own codes, are rethrown without being
                // wrapped.
                throw ex;
            } catch (Exception ex) {
                throw new DorlaRexException(DorlaRexException.EC_API_CONNECTION_ERROR, "I/O Error connecting to MideVia Server", ex);
            }
        }
        public OcspResponse queryOCSP(String certificate) {
            // Passes a null EndUserInfo.
            return queryOCSP(certificate, null);
        }
        public OcspResponse queryOCSP(String certificate, EndUserInfo endUserInfo) {
            if (mideViaUrl == null) {
                throw new Exception("Önce MideVia Url belirtilmelidir");
            }
            checkLogin();

            try {
                // A null certificate throws here and, like every failure inside the try, is
                // returned as a code-100 response.
                String certificatEscaped = EscapeDataString(certificate);

                string paramStr = "certificate=" + certificatEscaped;
                paramStr = addEndUserInfoParams(paramStr, endUserInfo);

                String resultStr = getResultStr(makeRequest(getURL("/api/queryOCSP.htm"), paramStr));

                OcspResponse ocspResponse = new OcspResponse();
                // Response fields are read in fixed order. A missing result tag makes Equals
                // throw, which also ends in the catch.
                String result = subStrBetween(resultStr, "<result>", "</result>");
                ocspResponse.setResult(result.Equals("true"));
                result = subStrBetween(resultStr, "<status-code>", "</status-code>");
                ocspResponse.setStatusCode(result);
                result = subStrBetween(resultStr, "<status-message>", "</status-message>");
                ocspResponse.setStatusMessage(result);
                result = subStrBetween(resultStr, "<response-data>", "</response-data>");
                // The OCSP data stays as the text from "response-data". No decoding happens here.
                ocspResponse.setOcspResponse(result);
                return ocspResponse;
            } catch (Exception ex) {
                OcspResponse ocspResponse = new OcspResponse();
                ocspResponse.setResult(false);
                ocspResponse.setStatusCode("100");
                Exception e = writeExceptionOnDebugMode(ex);
                ocspResponse.setStatusMessage("MideVia servisine erişilirken hata oluştu" + (e == null ? "" : e.Message + "\n" + e.StackTrace));
                return ocspResponse;
            }
        }

        /// <summary>
        /// Uses the same flow as queryOCSP against the CRL endpoint. Here "response-data" is stored
        /// through setCrlResponse.
        /// </summary>
        public CrlResponse queryCRL(String certificate, EndUserInfo endUserInfo) {
            if (mideViaUrl == null) {
                throw new Exception("Önce MideVia Url belirtilmelidir");
            }
            checkLogin();

            try {
                String certificatEscaped = EscapeDataString(certificate);

                string paramStr = "certificate=" + certificatEscaped;
                paramStr = addEndUserInfoParams(paramStr, endUserInfo);

                String resultStr = getResultStr(makeRequest(getURL("/api/queryCRL.htm"), paramStr));

                CrlResponse crlResponse = new CrlResponse();
                String result = subStrBetween(resultStr, "<result>", "</result>");
                crlResponse.setResult(result.Equals("true"));
                result = subStrBetween(resultStr, "<status-code>", "</status-code>");
                crlResponse.setStatusCode(result);
                result = subStrBetween(resultStr, "<status-message>", "</status-message>");
                crlResponse.setStatusMessage(result);
                result = subStrBetween(resultStr, "<response-data>", "</response-data>");
                crlResponse.setCrlResponse(result);
                return crlResponse;
            } catch (Exception ex) {
                CrlResponse crlResponse = new CrlResponse();
                crlResponse.setResult(false);
                crlResponse.setStatusCode("100");
                Exception e = writeExceptionOnDebugMode(ex);
                // Any failure becomes result false with code 100 and the exception text appended.
                crlResponse.setStatusMessage("MideVia servisine erişilirken hata oluştu" + (e == null ? "" : e.Message + "\n" + e.StackTrace));
                return crlResponse;
            }
        }

        /**
         * Requests a time stamp from the MideVia Server
         *
         * @param dataToTimestamp        The data to be timestamped.
         * @param endUserInfo            The end user info
         * @return                       A time stamp response from server
         */
        public TimestampResponse timestamp(Stream dataToTimestamp, EndUserInfo endUserInfo) {
            if (mideViaUrl == null) {
                throw new Exception("Önce MideVia Url belirtilmelidir");
            }
            checkLogin();

            try {
                // Posts to the same endpoint as requestTimestamp, but uploads the content itself
                // under "content" instead of a digest.
                ClientHttpRequest post = new ClientHttpRequest(getURL("/api/requestTimestamp.htm"));
                post.setProxy(webProxy);
                post.setCookie(this.cookie);

                post.setParameter("content", "file0", dataToTimestamp);
                // Content is sent as a file and documentTimeStamp is always false.
                // requestTimestamp sends a digest under the "signature" part instead.
                post.setParameter("documentTimeStamp", bool.FalseString);

                addEndUserInfoParams(post, endUserInfo);

                string resultStr = getResultStr(post.post());

                if (post.getCookie() != null) {
                    this.cookie = post.getCookie();
                }

                TimestampResponse timestampResponse = new TimestampResponse();
                // The tokenizer approach reads result, status and timestamp by tag-name prefix, as
                // in attachSignature.
                StringTokenizer tokenizer = new StringTokenizer(resultStr, "<>");
                while (tokenizer.hasMoreTokens()) {
                    string str = tokenizer.nextToken();
                    if (str.StartsWith("result")) {
                        string result = tokenizer.nextToken();
                        timestampResponse.setResult(result.Equals("true"));
                    }
                    if (str.StartsWith("status-code")) {
                        string statusCode = tokenizer.nextToken();
                        timestampResponse.setStatusCode(statusCode);

                    }
                    if (str.StartsWith("status-message")) {
                        string statusMessage = tokenizer.nextToken();
                        timestampResponse.setStatusMessage(statusMessage);
                    }
                    // "timestamp" is matched by prefix, so any tag starting with it is also
                    // Base64-decoded here.
                    if (str.StartsWith("timestamp")) {
                        string timestamp = tokenizer.nextToken();
                        // A timestamp value that is not valid Base64 throws FormatException. That
                        // is not caught here, because only IOException is handled.
                        timestampResponse.setTimestamp(Convert.FromBase64String(timestamp));
                    }
                }
                return timestampResponse;
            } catch (IOException ex) {
                // The wrapped exception has an empty code. The I/O message and the exception
                // itself are passed along.
                throw new DorlaRexException("", ex.Message, ex);
            }
        }

        public TimestampVerificationResult verifyTimestamp(Stream content, Stream timestamp, EndUserInfo endUserInfo) {
            if (mideViaUrl == null) {
                throw new Exception("Please set MideVia Url first");
            }
            checkLogin();

            try {
                ClientHttpRequest post = new ClientHttpRequest(getURL("/api/verifyTimestamp.htm"));
                post.setProxy(webProxy);
                post.setCookie(this.cookie);

                // The content and the timestamp token are uploaded as file parts "file0" and
                // "file1".
                post.setParameter("content", "file0", content);
                post.setParameter("timestamp", "file1", timestamp);
                addEndUserInfoParams(post, endUserInfo);

                string resultStr = getResultStr(post.post());

                if (post.getCookie() != null) {
                    this.cookie = post.getCookie();
                }

                SimpleXmlParser xmlParser = new SimpleXmlParser(resultStr);
                bool result = xmlParser.getTagContent("result", false).Equals("true");
                string statusCode = xmlParser.getTagContent("status-code", false);
                string statusMessage = xmlParser.getTagContent("status-message", false);

                // The server's own code and message are thrown when result is not "true", before
                // any of the verification fields are read.
                if (!result) {
                    throw new DorlaRexException(statusCode, statusMessage, null);
                }

                TimestampVerificationResult timestampVerificationResult = new TimestampVerificationResult();
                // bool.Parse throws FormatException when the "valid" tag is missing. That
                // exception is not an IOException, so it propagates unwrapped.
                bool isValid = bool.Parse(xmlParser.getTagContent("valid", false));
                timestampVerificationResult.setValid(isValid);
                // The verification error, TSA name, imprint algorithm and serial number are stored
                // as text without checks.
                string verificationError = xmlParser.getTagContent("verification-error", false);
                timestampVerificationResult.setVerificationError(verificationError);
                string timestampCertificate = xmlParser.getTagContent("timestamp-certificate", false);
                // The certificate is decoded only when present, so a response without one leaves
                // the field unset.
                if (timestampCertificate != null && !timestampCertificate.Trim().Equals("")) {
                    byte[] certBytes = Convert.FromBase64String(timestampCertificate);
                    // The decoded bytes are parsed as an X.509 certificate. Malformed data throws
                    // an exception that is not an IOException and so propagates.
                    X509Certificate timestampX509Cert = new X509Certificate(certBytes);
                    timestampVerificationResult.setTimestampCertificate(timestampX509Cert);
                }
                string tsaName = xmlParser.getTagContent("tsa-name", false);
                timestampVerificationResult.setTsaName(tsaName);
                string genTime = xmlParser.getTagContent("gen-time", false);
                if (genTime != null && !genTime.Trim().Equals("")) {
                    // Reverses the millisecond encoding used when sending dates. Example: "1000"
                    // gives 10,000,000 ticks, which is 00:00:01 on 1970-01-01. The
                    // unspecified-kind epoch is treated as UTC by ToLocalTime, so the result is in
                    // local time.
                    DateTime genTimeDate = (new DateTime(1970, 1, 1) + new TimeSpan(Convert.ToInt64(genTime) * TimeSpan.TicksPerMillisecond)).ToLocalTime();
                    timestampVerificationResult.setGenTime(genTimeDate);
                }
                string messageImprintAlgorithm = xmlParser.getTagContent("message-imprint-algorithm", false);
                timestampVerificationResult.setMessageImprintAlgorithm(messageImprintAlgorithm);
                string serialNumber = xmlParser.getTagContent("serial-number", false);
                timestampVerificationResult.setSerialNumber(serialNumber);

                return timestampVerificationResult;
            } catch (IOException ex) {
                // Same wrapping as in timestamp: an empty code with the I/O message.
                throw new DorlaRexException("", ex.Message, ex);
            }
        }

        /**
         * Requests a time stamp from the MideVia Server
         *
         * @param messageDigest          The message digest of data to be timestamped.
         * @param documentTimeStamp      Whether a document time stamp is requested
         * @return                       A time stamp response from server
         */
        public TimestampResponse requestTimestamp(byte[] messageDigest, bool documentTimeStamp) {
            // Passes a null EndUserInfo. The boolean decides what the server is asked to produce.
            return requestTimestamp(messageDigest, null, documentTimeStamp);
        }

        public TimestampResponse requestTimestamp(byte[] messageDigest, EndUserInfo endUserInfo, bool documentTimeStamp) {
            if (mideViaUrl == null) {
                throw new Exception("Please set MideVia Url first");
            }
            checkLogin();

            // Declared outside the try so the fallback response after the catch can carry the
            // exception text.
            Exception e = null;
            try {
                // The digest bytes are wrapped as a stream and uploaded as a file part named
                // "signature".
                MemoryStream baos = new MemoryStream(messageDigest);

                ClientHttpRequest post = new ClientHttpRequest(getURL("/api/requestTimestamp.htm"));
                post.setProxy(webProxy);
                post.setCookie(this.cookie);

                post.setParameter("signature", "file0", baos);
                // bool.ToString gives "True" or "False". Example: false is sent as "False".
                post.setParameter("documentTimeStamp", documentTimeStamp.ToString());

                addEndUserInfoParams(post, endUserInfo);

                string resultStr = getResultStr(post.post());

                if (post.getCookie() != null) {
                    this.cookie = post.getCookie();
                }

                TimestampResponse timestampResponse = new TimestampResponse();
                StringTokenizer tokenizer = new StringTokenizer(resultStr, "<>");
                while (tokenizer.hasMoreTokens()) {
                    string str = tokenizer.nextToken();
                    if (str.StartsWith("result")) {
                        string result = tokenizer.nextToken();
                        timestampResponse.setResult(result.Equals("true"));
                    }
                    if (str.StartsWith("status-code")) {
                        string statusCode = tokenizer.nextToken();
                        timestampResponse.setStatusCode(statusCode);

                    }
                    if (str.StartsWith("status-message")) {
                        string statusMessage = tokenizer.nextToken();
                        timestampResponse.setStatusMessage(statusMessage);
                    }
                    if (str.StartsWith("timestamp")) {
                        string timestamp = tokenizer.nextToken();
                        // A timestamp value that is not valid Base64 throws FormatException, which
                        // is not caught, so it propagates instead of producing the fallback
                        // response.
                        timestampResponse.setTimestamp(Convert.FromBase64String(timestamp));
                    }
                }
                return timestampResponse;
            } catch (IOException ex) {
                e = writeExceptionOnDebugMode(ex);
            }
            // Reached only after an IOException. The result is false with code 100.
            TimestampResponse timestampResponse2 = new TimestampResponse();
            timestampResponse2.setResult(false);
            timestampResponse2.setStatusCode("100");
            timestampResponse2.setStatusMessage("MideVia servisine erişilirken hata oluştu" + (e == null ? "" : e.Message + "\n" + e.StackTrace));
            return timestampResponse2;
        }

        public SignedAttributes getSignedAttributes(Stream signature, String signerInfoPath) {
            // Passes a null EndUserInfo.
            return getSignedAttributes(signature, signerInfoPath, null);
        }

        public SignedAttributes getSignedAttributes(Stream signature, String signerInfoPath, EndUserInfo endUserInfo) {
            if (mideViaUrl == null) {
                throw new Exception("Please set MideVia Url first");
            }
            checkLogin();

            try {
                ClientHttpRequest post = new ClientHttpRequest(getURL("/api/requestSignedAttributes.htm"));
                post.setProxy(webProxy);
                post.setCookie(this.cookie);

                post.setParameter("signature", "file0", signature);
                // A null path is sent empty. The signature stream goes as "file0" and is not
                // closed here.
                post.setParameter("signerInfoPath", signerInfoPath == null ? "" : signerInfoPath);
                addEndUserInfoParams(post, endUserInfo);

                string resultStr = getResultStr(post.post());

                if (post.getCookie() != null) {
                    this.cookie = post.getCookie();
                }

                SimpleXmlParser xmlParser = new SimpleXmlParser(resultStr);
                bool result = xmlParser.getTagContent("result", false).Equals("true");
                string statusCode = xmlParser.getTagContent("status-code", false);
                string statusMessage = xmlParser.getTagContent("status-message", false);

                // A failed result throws with the server's code before any attribute is read.
                if (!result) {
                    throw new DorlaRexException(statusCode, statusMessage, null);
                }

                string signingTime = xmlParser.getTagContent("signing-time", false);
                string commitmentType = xmlParser.getTagContent("commitment-type", false);
                string countryName = xmlParser.getTagContent("country-name", false);
                string localityName = xmlParser.getTagContent("locality-name", false);
                string postalAddress = xmlParser.getTagContent("postal-address", false);
                string contentIdentifier = xmlParser.getTagContent("content-identifier", false);
                string contentHintDescription = xmlParser.getTagContent("content-hint-description", false);
                string otherContentType = xmlParser.getTagContent("other-content-type", false);
                string otherContentIdentifier = xmlParser.getTagContent("other-content-identifier", false);
                string otherSignatureValue = xmlParser.getTagContent("other-signature-value", false);
                string claimedRole = xmlParser.getTagContent("claimed-role", false);
                string signaturePolicyOID = xmlParser.getTagContent("signature-policy-oid", false);
                string hashAlgorithmOID = xmlParser.getTagContent("hash-algorithm-oid", false);
                string hashValue = xmlParser.getTagContent("hash-value", false);
                string spuri = xmlParser.getTagContent("spuri", false);
                SignedAttributes signedAttributes = new SignedAttributes();
                if (signingTime != null && !signingTime.Trim().Equals("")) {
                    // Same millisecond-to-DateTime conversion as for timestamp gen-time. An empty
                    // or missing signing-time leaves the attribute unset.
                    DateTime signingTimeDateTime = (new DateTime(1970, 1, 1) + new TimeSpan(Convert.ToInt64(signingTime) * TimeSpan.TicksPerMillisecond)).ToLocalTime();
                    signedAttributes.setSigningTime(signingTimeDateTime);
                }
                // The text fields are stored as read, whether null or empty, without checks.
                signedAttributes.setCommitmentType(commitmentType);
                // The location, content-reference and policy objects are always created, even when
                // every value in them is empty or missing.
                signedAttributes.setSignerLocation(new SignerLocation(countryName, localityName, postalAddress));
                signedAttributes.setContentIdentifier(contentIdentifier);
                signedAttributes.setContentHintDescription(contentHintDescription);
                signedAttributes.setContentReference(new ContentReference(otherContentType, otherContentIdentifier, otherSignatureValue));
                signedAttributes.setClaimedRole(claimedRole);
                signedAttributes.setSignaturePolicyIdentifier(new SignaturePolicyIdentifier(signaturePolicyOID, hashAlgorithmOID, hashValue, spuri));
                return signedAttributes;
            } catch (IOException ex) {
                throw new DorlaRexException(DorlaRexException.EC_API_CONNECTION_ERROR, "I/O Error connecting to MideVia Server", ex);
            }
        }

        public SignedAttributes getSignedAttributes(byte[] signature, String signerInfoPath) {
            // Wraps the bytes in a MemoryStream and goes through the two-argument stream overload,
            // so no end-user info is sent.
            return getSignedAttributes(new MemoryStream(signature), signerInfoPath);
        }

        public MobileSignCertificate getMobileSignCertificate(string phoneNumber) {
            // Passes a null EndUserInfo.
            return getMobileSignCertificate(phoneNumber, null);
        }

        public MobileSignCertificate getMobileSignCertificate(string phoneNumber, EndUserInfo endUserInfo) {
            if (mideViaUrl == null) {
                throw new Exception("Önce MideVia Url belirtilmelidir");
            }
            checkLogin();

            try {
                // A null phone number throws here. The catch below turns that, like every other
                // failure, into a null result.
                phoneNumber = EscapeDataString(phoneNumber);

                string paramStr = "phoneNumber=" + phoneNumber;
                paramStr = addEndUserInfoParams(paramStr, endUserInfo);
                string resultStr = getResultStr(makeRequest(getURL("/user/getMobileSignCertificate.htm"), paramStr));

                string statusCode = "";
                string statusMessage = "";

                MobileSignCertificate mobileSignCertificate = new MobileSignCertificate();
                // Subject and certificate are read before the status, so they are filled even when
                // the status later causes a null return.
                string result = subStrBetween(resultStr, "<subject>", "</subject>");
                mobileSignCertificate.setSubject(result);
                result = subStrBetween(resultStr, "<certificate-base64>", "</certificate-base64>");
                mobileSignCertificate.setCertificate(result);

                result = subStrBetween(resultStr, "<result>", "</result>");
                statusCode = subStrBetween(resultStr, "<status-code>", "</status-code>");
                statusMessage = subStrBetween(resultStr, "<status-message>", "</status-message>");

                // A status-code other than "0" makes this method return null.
                if (statusCode != null && !statusCode.Equals("0")) {
                    if (debugMode)
                        Console.WriteLine("Mobil imza sertifikası alınamadı durum: " + statusCode + " - " + statusMessage);
                    return null;
                }
                // A missing status-code tag makes statusCode null and skips the check above, so in
                // that case the certificate value alone decides the outcome.
                if (mobileSignCertificate.getCertificate() == null) {
                    return null;
                }
                return mobileSignCertificate;
            } catch (Exception ex) {
                writeExceptionOnDebugMode(ex);
            }
            return null;
        }

        public QueryCertificateResponse queryMobileSignCertificateReference(string phoneNumber, string mobileOperator) {
            // Passes a null EndUserInfo to the overload that throws on failure.
            return queryMobileSignCertificateReference(phoneNumber, mobileOperator, null);
        }

        public QueryCertificateResponse queryMobileSignCertificateReference(string phoneNumber, string mobileOperator, EndUserInfo endUserInfo) {
            if (mideViaUrl == null) {
                throw new Exception("Önce MideVia Url belirtilmelidir");
            }
            checkLogin();

            try {
                phoneNumber = EscapeDataString(phoneNumber);
                // A null operator is sent as an empty value, but a null phone number throws on
                // escaping.
                mobileOperator = (mobileOperator == null) ? "" : EscapeDataString(mobileOperator);

                string paramStr = "phoneNumber=" + phoneNumber + "&operator=" + mobileOperator;
                paramStr = addEndUserInfoParams(paramStr, endUserInfo);
                string resultStr = getResultStr(makeRequest(getURL("/bssp/queryMobileSignCertificateRef.htm"), paramStr));

                MobileSignCertificate mobileSignCertificate = new MobileSignCertificate();
                QueryCertificateResponse response = new QueryCertificateResponse();
                // The certificate object is attached before it is filled, so the setters below
                // update the one the response already holds.
                response.setMobileSignCertificate(mobileSignCertificate);

                SimpleXmlParser xmlParser = new SimpleXmlParser(resultStr);
                bool result = xmlParser.getTagContent("result", false).Equals("true");
                response.setResult(result);
                response.setStatusCode(xmlParser.getTagContent("status-code", false));
                response.setStatusMessage(xmlParser.getTagContent("status-message", false));
                mobileSignCertificate.setSubject(xmlParser.getTagContent("subject", false));
                mobileSignCertificate.setCertificate(xmlParser.getTagContent("certificate-base64", false));
                // Throws only when both the certificate is empty and the status code is not "0". A
                // response that carries a certificate is returned even with a non-zero status.
                if (string.IsNullOrEmpty(mobileSignCertificate.getCertificate()) && !response.getStatusCode().Equals("0")) {
                    throw new DorlaRexException(response.getStatusCode(), response.getStatusMessage(), null);
                }
                // Read only after the status check passes, so a failed query never parses
                // algorithm names.
                string supportedAlgorithmsStr = xmlParser.getTagContent("supported-algorithms", true);

                if (supportedAlgorithmsStr != null && supportedAlgorithmsStr.Trim().Length > 0) {
                    SimpleXmlParser algorithmsParser = new SimpleXmlParser(supportedAlgorithmsStr);
                    ArrayList supportedAlgorithmStrs = algorithmsParser.getTagContents("supported-algorithm", false);
                    ArrayList supportedAlgorithms = new ArrayList();
                    // Each "supported-algorithm" value goes through DigestAlgorithm.valueOf. An
                    // unrecognised value throws, and that exception is rethrown as status "100".
                    foreach (string supportedAlgorithmStr in supportedAlgorithmStrs) {
                        DigestAlgorithm digestAlgorithm = DigestAlgorithm.valueOf(supportedAlgorithmStr);
                        supportedAlgorithms.Add(digestAlgorithm);
                    }
                    // The ArrayList is converted to a typed array. Example: two recognised names
                    // give a DigestAlgorithm[] of length 2, in response order.
                    DigestAlgorithm[] supportedAlgoritmsArray = (DigestAlgorithm[])supportedAlgorithms.ToArray(typeof(DigestAlgorithm));

                    response.setSupportedAlgorithms(supportedAlgoritmsArray);
                } else {
                    // Always yields an array, possibly empty, never null. Callers can iterate
                    // supported algorithms without a null check.
                    response.setSupportedAlgorithms(new DigestAlgorithm[0]);
                }

                return response;

            } catch (DorlaRexException ex) {
                // Server-reported failures keep their own code and message.
                throw ex;
            } catch (Exception ex) {
                writeExceptionOnDebugMode(ex);
                // Any other failure is reported with code 100, and the original exception is not
                // attached.
                throw new DorlaRexException("100", "MideVia server erişim hatası.", null);
            }
        }

        public QueryCertificateResponse queryMobileSignCertificate(string phoneNumber, string mobileOperator) {
            // Passes a null EndUserInfo.
            return queryMobileSignCertificate(phoneNumber, mobileOperator, null);
        }

        public QueryCertificateResponse queryMobileSignCertificate(string phoneNumber, string mobileOperator, EndUserInfo endUserInfo) {
            if (mideViaUrl == null) {
                throw new Exception("Önce MideVia Url belirtilmelidir");
            }
            checkLogin();

            try {
                phoneNumber = EscapeDataString(phoneNumber);
                mobileOperator = (mobileOperator == null) ? "" : EscapeDataString(mobileOperator);

                string paramStr = "phoneNumber=" + phoneNumber + "&operator=" + mobileOperator;
                paramStr = addEndUserInfoParams(paramStr, endUserInfo);
                // Uses the same endpoint as queryMobileSignCertificateReference but does not check
                // the status. A non-zero status is returned inside the response.
                string resultStr = getResultStr(makeRequest(getURL("/bssp/queryMobileSignCertificateRef.htm"), paramStr));

                MobileSignCertificate mobileSignCertificate = new MobileSignCertificate();
                QueryCertificateResponse response = new QueryCertificateResponse();
                response.setMobileSignCertificate(mobileSignCertificate);

                SimpleXmlParser xmlParser = new SimpleXmlParser(resultStr);
                bool result = xmlParser.getTagContent("result", false).Equals("true");
                response.setResult(result);
                response.setStatusCode(xmlParser.getTagContent("status-code", false));
                response.setStatusMessage(xmlParser.getTagContent("status-message", false));
                mobileSignCertificate.setSubject(xmlParser.getTagContent("subject", false));
                mobileSignCertificate.setCertificate(xmlParser.getTagContent("certificate-base64", false));
                string supportedAlgorithmsStr = xmlParser.getTagContent("supported-algorithms", true);

                if (supportedAlgorithmsStr != null && supportedAlgorithmsStr.Trim().Length > 0) {
                    SimpleXmlParser algorithmsParser = new SimpleXmlParser(supportedAlgorithmsStr);
                    ArrayList supportedAlgorithmStrs = algorithmsParser.getTagContents("supported-algorithm", false);
                    ArrayList supportedAlgorithms = new ArrayList();
                    foreach (string supportedAlgorithmStr in supportedAlgorithmStrs) {
                        // An unrecognised algorithm name throws, and the catch below then returns
                        // null for the whole query.
                        DigestAlgorithm digestAlgorithm = DigestAlgorithm.valueOf(supportedAlgorithmStr);
                        supportedAlgorithms.Add(digestAlgorithm);
                    }
                    DigestAlgorithm[] supportedAlgoritmsArray = (DigestAlgorithm[])supportedAlgorithms.ToArray(typeof(DigestAlgorithm));

                    response.setSupportedAlgorithms(supportedAlgoritmsArray);
                } else {
                    response.setSupportedAlgorithms(new DigestAlgorithm[0]);
                }

                return response;

            } catch (Exception ex) {
                writeExceptionOnDebugMode(ex);
            }
            return null;
        }

        public MobileSignCertificate queryMobileSignCertificateRef(string phoneNumber, string operatorStr) {
            return this.queryMobileSignCertificateRef(phoneNumber, operatorStr, null);
        }

        public MobileSignCertificate queryMobileSignCertificateRef(string phoneNumber, string operatorStr, EndUserInfo endUserInfo) {
            // queryMobileSignCertificate answers null on any failure.
            QueryCertificateResponse response = this.queryMobileSignCertificate(phoneNumber, operatorStr, endUserInfo);
            if (response == null) {
                throw new DorlaRexException("100", "MideVia server erişim hatası.", null);
            }
            // The status code is not examined here, so a response that reported an error still
            // yields its certificate object, possibly with empty fields.
            return response.getMobileSignCertificate();
        }

        public void addMobileSignCertificate(String phoneNumber, string certificate, int options) {
            // Passes a null EndUserInfo.
            this.addMobileSignCertificate(phoneNumber, certificate, options, null);
        }

        public void addMobileSignCertificate(string phoneNumber, string certificate, int options, EndUserInfo endUserInfo) {
            if (mideViaUrl == null) {
                throw new Exception("Önce MideVia Url belirtilmelidir");
            }
            checkLogin();

            try {
                phoneNumber = EscapeDataString(phoneNumber);
                certificate = EscapeDataString(certificate);

                // The options value is sent as decimal text without validation.
                string paramStr = "phoneNumber=" + phoneNumber + "&certificate=" + certificate + "&options=" + options;
                paramStr = addEndUserInfoParams(paramStr, endUserInfo);

                string resultStr = getResultStr(makeRequest(getURL("/user/addMobileSignCertificate.htm"), paramStr));

                string statusCode = subStrBetween(resultStr, "<status-code>", "</status-code>");
                string statusMessage = subStrBetween(resultStr, "<status-message>", "</status-message>");
                // Calling Equals on the literal tolerates a null statusCode. A missing tag
                // therefore throws a DorlaRexException with a null code instead of a
                // NullReferenceException.
                if (!"0".Equals(statusCode)) {
                    throw new DorlaRexException(statusCode, statusMessage, null);
                }
            } catch (DorlaRexException ex) {
                throw ex;
            } catch (Exception ex) {
                writeExceptionOnDebugMode(ex);
                throw new DorlaRexException("100", "MideVia server erişim hatası.", null);
            }
        }

        public void archiveSignature(FileInfo signatureFile, string metaData, string path) {
            if (mideViaUrl == null) {
                // The same null-URL check as elsewhere, with a different message text.
                throw new Exception("Önce Bssp Url belirtilmelidir");
            }
            checkLogin();

            try {
                ClientHttpRequest post = new ClientHttpRequest(getURL("/adminapi/archiveSignature.htm"));
                post.setProxy(webProxy);
                post.setCookie(this.cookie);
                // A status other than "0" and an I/O error are thrown as DorlaRexException.
                post.setParameter("file0", signatureFile);
                // path and metaData are passed to setParameter without null or blank checks.
                post.setParameter("path", path);
                post.setParameter("metaData", metaData);

                string resultStr = getResultStr(post.post());
                if (post.getCookie() != null) {
                    this.cookie = post.getCookie();
                }

                StringTokenizer tokenizer = new StringTokenizer(resultStr, "<>");
                string statusCode = null;
                string statusMessage = null;

                while (tokenizer.hasMoreTokens()) {
                    string str = tokenizer.nextToken();
                    if (str.StartsWith("result")) {
                        // The token after the result tag is consumed and discarded, so only the
                        // status code decides success.
                        tokenizer.nextToken();
                    }
                    if (str.StartsWith("status-code")) {
                        statusCode = tokenizer.nextToken();
                    }
                    if (str.StartsWith("status-message")) {
                        statusMessage = tokenizer.nextToken();
                    }
                }
                // A missing status-code tag leaves statusCode null, which is not "0", so the
                // method throws with a null code.
                if (!"0".Equals(statusCode)) {
                    throw new DorlaRexException(statusCode, statusMessage, null);
                }
            } catch (IOException ex) {
                throw new DorlaRexException(DorlaRexException.EC_API_CONNECTION_ERROR, "I/O Error connecting to MideVia Server", ex);
            }
        }

        public Stream retrieveArchivedSignature(string path) {
            if (mideViaUrl == null) {
                throw new Exception("Önce Bssp Url belirtilmelidir");
            }
            checkLogin();

            // No exception handling wraps the request.
            string paramStr = "path=" + EscapeDataString(path);
            // makeRequest failures reach the caller as DorlaRexException, because this method has
            // no handler of its own.
            string resultStr = getResultStr(makeRequest(getURL("/adminapi/getArchive.htm"), paramStr));

            StringTokenizer tokenizer = new StringTokenizer(resultStr, "<>");
            while (tokenizer.hasMoreTokens()) {
                string str = tokenizer.nextToken();
                if (str.StartsWith("result")) {
                    // The values after result, status-code and status-message are consumed so they
                    // are not tested as tag names. The status itself is not used.
                    tokenizer.nextToken();
                }
                if (str.StartsWith("status-code")) {
                    tokenizer.nextToken();
                }
                if (str.StartsWith("status-message")) {
                    tokenizer.nextToken();
                }
                // Returns as soon as the first file-content tag is seen. It returns null when the
                // response carries none, including on a server error.
                if (str.StartsWith("file-content")) {
                    string content = tokenizer.nextToken();
                    // A file-content value that is not valid Base64 throws FormatException to the
                    // caller.
                    byte[] decodedData = Convert.FromBase64String(content);
                    return new MemoryStream(decodedData);
                }
            }
            return null;
        }

        public ConversionResponse convertFiles(ArrayList files, Stream outputStream) {

            if (mideViaUrl == null) {
                throw new Exception("Önce MideVia Url belirtilmelidir");
            }
            checkLogin();

            try {

                // Posts to the same conversion endpoint as convertStreams, but without options or
                // end-user info.
                ClientHttpRequest post = new ClientHttpRequest(getURL("/conversion/convertFiles.htm"));
                post.setProxy(webProxy);
                post.setCookie(this.cookie);
                int i = 0;

                // Every element must be a FileInfo, otherwise the cast in foreach throws. Parts
                // are named file0, file1 and so on, in list order.
                foreach (FileInfo fileInfo in files) {
                    post.setParameter("file" + (i++), fileInfo);
                }

                // The raw response stream is read here instead of through getResultStr, because
                // the payload follows the status lines.
                Stream resultStream = post.post();

                if (post.getCookie() != null) {
                    this.cookie = post.getCookie();
                }

                string result = "";
                string statusCode = "";
                string statusMessage = "";
                StreamReader sr = new StreamReader(resultStream, Encoding.UTF8);
                StringBuilder sb = new StringBuilder();
                string line;

                while ((line = sr.ReadLine()) != null) {

                    if (line.Trim().StartsWith("<result>")) {
                        String tmpLine = line.Trim();
                        // The length argument subtracts only the tag length. This works because
                        // the trimmed line starts with the tag, so IndexOf("<result>") is 0.
                        // Example: for "<result>true</result>" the start is 8, "</result>" is at
                        // 12, and the length is 12 - 8 = 4, giving "true". The status-code (13)
                        // and status-message (16) lines below rely on the same rule.
                        result = tmpLine.Substring(8 + tmpLine.IndexOf("<result>"), tmpLine.IndexOf("</result>") - 8);
                    } else if (line.Trim().StartsWith("<status-code>")) {
                        String tmpLine = line.Trim();
                        // Example: for "<status-code>0</status-code>" the value starts at 13, the
                        // closing tag is at 14, and the length is 14 - 13 = 1, giving "0".
                        statusCode = tmpLine.Substring(13 + tmpLine.IndexOf("<status-code>"), tmpLine.IndexOf("</status-code>") - 13);
                    } else if (line.Trim().StartsWith("<status-message>")) {
                        String tmpLine = line.Trim();
                        statusMessage = tmpLine.Substring(16 + tmpLine.IndexOf("<status-message>"), tmpLine.IndexOf("</status-message>") - 16);
                    } else if (line.Trim().StartsWith("<converted-data>")) {
                        // Only the single line after "<converted-data>" is kept, so the Base64
                        // payload must arrive on one line.
                        line = sr.ReadLine();
                        sb.Append(line);
                    }
                }
                // Closing the StreamReader also closes the response stream beneath it.
                sr.Close();

                // Only an explicit "false" result is treated as failure. An absent result tag
                // leaves "" and is decoded as success.
                if (result.Equals("false")) {
                    ConversionResponse conversionResponse = new ConversionResponse();
                    conversionResponse.setResult(false);
                    conversionResponse.setStatusCode(statusCode);
                    conversionResponse.setStatusMessage(statusMessage);

                    return conversionResponse;
                }
                // An empty payload decodes to zero bytes. Nothing is written, but the response
                // still reports success.
                byte[] buffer = Convert.FromBase64String(sb.ToString());
                // The caller's output stream is written but neither flushed nor closed.
                outputStream.Write(buffer, 0, buffer.Length);

                ConversionResponse conversionResponse2 = new ConversionResponse();
                conversionResponse2.setResult(true);
                conversionResponse2.setStatusCode(statusCode);
                conversionResponse2.setStatusMessage(statusMessage);

                return conversionResponse2;
            } catch (Exception ex) {
                ConversionResponse conversionResponse = new ConversionResponse();
                conversionResponse.setResult(false);
                conversionResponse.setStatusCode("100");
                Exception e = writeExceptionOnDebugMode(ex);
                conversionResponse.setStatusMessage("MideVia servisine erişilirken hata oluştu" + (e == null ? "" : e.Message + "\n" + e.StackTrace));

                return conversionResponse;
            }
        }

        public ConversionResponse convertStreams(ArrayList streams, ArrayList fileNames, Stream outputStream, int options, EndUserInfo endUserInfo) {
            if (mideViaUrl == null) {
                throw new Exception("Önce MideVia Url belirtilmelidir");
            }

            checkLogin();

            // Sets the CONVERSION_OPTION_BINARY_RESPONSE bit (2) if it is missing, because the
            // parsing below expects raw bytes after the "<converted-data>" line, not Base64.
            // Example: options 0 (PDF) becomes 2, options 1 (SWF) becomes 3, and 3 stays 3.
            if ((options & CONVERSION_OPTION_BINARY_RESPONSE) == 0) {
                options = options + CONVERSION_OPTION_BINARY_RESPONSE;
            }

            // Created before the try so the success, failure and exception paths all fill and
            // return the same object.
            ConversionResponse conversionResponse = new ConversionResponse();
            try {

                ClientHttpRequest post = new ClientHttpRequest(getURL("/conversion/convertFiles.htm"));
                post.setProxy(webProxy);
                post.setCookie(this.cookie);

                // Sent as decimal text. Example: an options value of 0 arrives here as 2 and is
                // sent as "2".
                post.setParameter("options", options + "");
                addEndUserInfoParams(post, endUserInfo);
                // fileNames must have at least as many entries as streams; names are matched by
                // index.
                for (int i = 0; i < streams.Count; i++) {
                    string fileName = (string)fileNames[i];
                    Stream stream = (Stream)streams[i];

                    // Each stream is uploaded under its matching name as part "file" + i. Example:
                    // the third stream becomes "file2".
                    post.setParameter("file" + i, fileName, stream);
                }

                Stream resultStream = post.post();

                if (post.getCookie() != null) {
                    this.cookie = post.getCookie();
                }

                String result = "";
                String statusCode = "";
                String statusMessage = "";
                StringBuilder sb = new StringBuilder();
                String line;

                // Header lines are read with readLineFromStream, not a StreamReader, so nothing
                // past the "<converted-data>" line is consumed. The break leaves resultStream
                // positioned at the first byte of the converted output, which copyStream then
                // passes through unchanged.
                while ((line = readLineFromStream(resultStream)) != null) {

                    if (line.Trim().StartsWith("<result>")) {
                        String tmpLine = line.Trim();
                        result = tmpLine.Substring(8 + tmpLine.IndexOf("<result>"), tmpLine.IndexOf("</result>") - 8);
                    } else if (line.Trim().StartsWith("<status-code>")) {
                        String tmpLine = line.Trim();
                        statusCode = tmpLine.Substring(13 + tmpLine.IndexOf("<status-code>"), tmpLine.IndexOf("</status-code>") - 13);
                    } else if (line.Trim().StartsWith("<status-message>")) {
                        String tmpLine = line.Trim();
                        statusMessage = tmpLine.Substring(16 + tmpLine.IndexOf("<status-message>"), tmpLine.IndexOf("</status-message>") - 16);
                    } else if (line.Trim().StartsWith("<converted-data>")) {
                        break;
                    }
                }

                if (result.Equals("false")) {
                    // The response stream is closed on the failure path as well, before the status
                    // fields are returned.
                    resultStream.Close();
                    conversionResponse.setResult(false);
                    conversionResponse.setStatusCode(statusCode);
                    conversionResponse.setStatusMessage(statusMessage);

                    return conversionResponse;
                }
                // Copies every byte after the "<converted-data>" line into the caller's stream,
                // which stays open.
                this.copyStream(resultStream, outputStream);
                resultStream.Close();
                conversionResponse.setResult(true);
                conversionResponse.setStatusCode(statusCode);
                conversionResponse.setStatusMessage(statusMessage);

                return conversionResponse;
            } catch (Exception ex) {
                // In debug mode the stack trace is printed twice, here and in
                // writeExceptionOnDebugMode.
                if (debugMode) {
                    Console.WriteLine(ex.StackTrace);
                }

                conversionResponse.setResult(false);
                conversionResponse.setStatusCode("100");
                Exception e = writeExceptionOnDebugMode(ex);
                conversionResponse.setStatusMessage("MideVia servisine erişilirken hata oluştu" + (e == null ? "" : e.Message + "\n" + e.StackTrace));

                return conversionResponse;
            }
        }

        public DocumentResponse addDocument(FormalDocument document) {
            if (mideViaUrl == null) {
                throw new Exception("Önce MideVia Url belirtilmelidir");
            }
            checkLogin();
            Exception e = null;
            try {
                ClientHttpRequest post = new ClientHttpRequest(getURL("/exchangeapi/addDocument.htm"));
                post.setProxy(webProxy);
                post.setCookie(this.cookie);

                // The file part is optional, but the other fields are always sent, even when null.
                if (document.getFileToSend() != null)
                    post.setParameter("file0", document.getFileToSend());
                post.setParameter("description", document.getDescription());
                post.setParameter("confidentiality", document.getConfidentiality());
                // Sends the document date as milliseconds since 1970-01-01 UTC. Unlike the
                // signing-time fields, DateTime.MinValue is not mapped to "0" here.
                string date = "" + ((document.getDate().ToUniversalTime().Ticks - new DateTime(1970, 1, 1).Ticks) / TimeSpan.TicksPerMillisecond);
                post.setParameter("date", date);
                post.setParameter("number", document.getNumber());
                post.setParameter("priority", document.getPriority());
                post.setParameter("documentReference", document.getDocumentReference());
                post.setParameter("entryOwner", document.getEntryOwner());
                // The status is sent as its decimal text.
                post.setParameter("status", "" + document.getStatus());
                // The notification and signer lists are each sent as one field built by
                // toDelimitedString with '|' as the separator.
                post.setParameter("notifications", this.toDelimitedString(document.getNotificationList(), "|"));
                post.setParameter("signers", this.toDelimitedString(document.getSignerList(), "|"));

                string resultStr = getResultStr(post.post());
                if (post.getCookie() != null) {
                    this.cookie = post.getCookie();
                }

                DocumentResponse documentResponse = new DocumentResponse();

                // The result and status are read with the same tokenizer scheme as the other
                // document methods. Fields the server omits stay unset in the response.
                StringTokenizer tokenizer = new StringTokenizer(resultStr, "<>");
                while (tokenizer.hasMoreTokens()) {
                    string str = tokenizer.nextToken();
                    if (str.StartsWith("result")) {
                        string result = tokenizer.nextToken();
                        documentResponse.setResult(result.Equals("true"));
                    }
                    if (str.StartsWith("status-code")) {
                        string statusCode = tokenizer.nextToken();
                        documentResponse.setStatusCode(statusCode);

                    }
                    if (str.StartsWith("status-message")) {
                        string statusMessage = tokenizer.nextToken();
                        documentResponse.setStatusMessage(statusMessage);
                    }
                }
                return documentResponse;
            } catch (Exception ex) {
                e = writeExceptionOnDebugMode(ex);
            }
            DocumentResponse documentResponse2 = new DocumentResponse();
            documentResponse2.setResult(false);
            documentResponse2.setStatusCode("100");
            documentResponse2.setStatusMessage("MideVia servisine erişilirken hata oluştu" + (e == null ? "" : e.Message + "\n" + e.StackTrace));
            return documentResponse2;
        }

        public DocumentResponse modifyDocument(string documentReference, FormalDocument newDocument) {
            if (mideViaUrl == null) {
                throw new Exception("Önce MideVia Url belirtilmelidir");
            }
            checkLogin();
            Exception e = null;
            try {
                ClientHttpRequest post = new ClientHttpRequest(getURL("/exchangeapi/modifyDocument.htm"));
                post.setProxy(webProxy);
                post.setCookie(this.cookie);
                // The reference of the document being changed goes in "_documentReference". The
                // "documentReference" field below carries the new value.
                post.setParameter("_documentReference", documentReference);

                if (newDocument.getFileToSend() != null)
                    post.setParameter("file0", newDocument.getFileToSend());
                post.setParameter("description", newDocument.getDescription());
                post.setParameter("confidentiality", newDocument.getConfidentiality());
                // The date is encoded in the same way as in addDocument, with DateTime.MinValue
                // not mapped to "0".
                string date = "" + ((newDocument.getDate().ToUniversalTime().Ticks - new DateTime(1970, 1, 1).Ticks) / TimeSpan.TicksPerMillisecond);
                post.setParameter("date", date);
                post.setParameter("number", newDocument.getNumber());
                post.setParameter("priority", newDocument.getPriority());
                post.setParameter("documentReference", newDocument.getDocumentReference());
                post.setParameter("entryOwner", newDocument.getEntryOwner());
                post.setParameter("status", "" + newDocument.getStatus());
                post.setParameter("notifications", this.toDelimitedString(newDocument.getNotificationList(), "|"));
                post.setParameter("signers", this.toDelimitedString(newDocument.getSignerList(), "|"));

                string resultStr = getResultStr(post.post());
                if (post.getCookie() != null) {
                    this.cookie = post.getCookie();
                }

                DocumentResponse documentResponse = new DocumentResponse();

                StringTokenizer tokenizer = new StringTokenizer(resultStr, "<>");
                while (tokenizer.hasMoreTokens()) {
                    string str = tokenizer.nextToken();
                    if (str.StartsWith("result")) {
                        string result = tokenizer.nextToken();
                        documentResponse.setResult(result.Equals("true"));
                    }
                    if (str.StartsWith("status-code")) {
                        string statusCode = tokenizer.nextToken();
                        documentResponse.setStatusCode(statusCode);

                    }
                    if (str.StartsWith("status-message")) {
                        string statusMessage = tokenizer.nextToken();
                        documentResponse.setStatusMessage(statusMessage);
                    }
                }
                return documentResponse;
            } catch (Exception ex) {
                // Any failure leads to the code-100 fallback below.
                e = writeExceptionOnDebugMode(ex);
            }
            DocumentResponse documentResponse2 = new DocumentResponse();
            documentResponse2.setResult(false);
            documentResponse2.setStatusCode("100");
            documentResponse2.setStatusMessage("MideVia servisine erişilirken hata oluştu" + (e == null ? "" : e.Message + "\n" + e.StackTrace));
            return documentResponse2;
        }

        public DocumentResponse removeDocument(string documentReference) {
            if (mideViaUrl == null) {
                throw new Exception("Önce MideVia Url belirtilmelidir");
            }
            checkLogin();
            Exception e = null;
            try {
                // A null reference throws on escaping inside the try and leads to the code-100
                // fallback.
                string paramStr = "documentReference=" + EscapeDataString(documentReference);
                // Sent as a form request through makeRequest, which supplies the cookie. The other
                // document methods use multipart requests.
                string resultStr = getResultStr(makeRequest(getURL("/exchangeapi/removeDocument.htm"), paramStr));

                DocumentResponse documentResponse = new DocumentResponse();

                StringTokenizer tokenizer = new StringTokenizer(resultStr, "<>");
                while (tokenizer.hasMoreTokens()) {
                    string str = tokenizer.nextToken();
                    if (str.StartsWith("result")) {
                        string result = tokenizer.nextToken();
                        documentResponse.setResult(result.Equals("true"));
                    }
                    if (str.StartsWith("status-code")) {
                        string statusCode = tokenizer.nextToken();
                        documentResponse.setStatusCode(statusCode);

                    }
                    if (str.StartsWith("status-message")) {
                        string statusMessage = tokenizer.nextToken();
                        documentResponse.setStatusMessage(statusMessage);
                    }
                }
                return documentResponse;
            } catch (Exception ex) {
                e = writeExceptionOnDebugMode(ex);
            }
            DocumentResponse documentResponse2 = new DocumentResponse();
            documentResponse2.setResult(false);
            documentResponse2.setStatusCode("100");
            documentResponse2.setStatusMessage("MideVia servisine erişilirken hata oluştu" + (e == null ? "" : e.Message + "\n" + e.StackTrace));
            return documentResponse2;
        }

        /// <summary>
        /// A plain wrapper over Convert. Malformed input throws FormatException and null throws
        /// ArgumentNullException.
        /// </summary>
        public byte[] FromBase64String(string data) {
            return Convert.FromBase64String(data);
        }

        public string ToBase64String(byte[] data) {
            return Convert.ToBase64String(data);
        }

        /// <summary>
        /// Stores any cookies returned by the server in the shared cookie field for later requests.
        /// If the response sets no cookies, the previous value is kept. Every failure, including
        /// HTTP error statuses, is rethrown as DorlaRexException "api-00".
        /// </summary>
        private Stream makeRequest(Uri url, String paramStr) {
            try {
                // Starts from prepareWebRequest's POST form request. The proxy, cookie and
                // timeouts are then set per call.
                HttpWebRequest webRequest = prepareWebRequest(url);
                // When no proxy is set, the request keeps the proxy that WebRequest.Create
                // assigned.
                if (webProxy != null) {
                    webRequest.Proxy = webProxy;
                }

                // A new container per request, so only the single stored cookie string is sent,
                // and only for this URL.
                webRequest.CookieContainer = new CookieContainer();
                if (cookie != null && !cookie.Equals("")) {
                    webRequest.CookieContainer.SetCookies(
                        url, cookie
                        );
                }

                // ContentLength must count bytes, not characters. Example: "a=ş" is 3 characters
                // but 4 UTF-8 bytes.
                byte[] buffer = Encoding.UTF8.GetBytes(paramStr);
                webRequest.ContentLength = buffer.Length;

                // These per-instance timeouts replace the 300,000 ms defaults set in
                // prepareWebRequest, so the instance getters and setters are what take effect.
                webRequest.ReadWriteTimeout = mideViaReadTimeout;
                webRequest.Timeout = mideViaConnectTimeout;
                Stream outputStream = webRequest.GetRequestStream();

                outputStream.Write(buffer, 0, buffer.Length);
                // Closing the request stream ends the body before GetResponse waits for the reply.
                outputStream.Close();

                HttpWebResponse webResponse = (HttpWebResponse)webRequest.GetResponse();

                string cookieStr = null;
                // Each cookie is formatted with Cookie.ToString and the results are combined into
                // the single shared string.
                foreach (Cookie cook in webResponse.Cookies) {
                    if (cookieStr == null) {
                        cookieStr = cook.ToString();
                    } else {
                        // Multiple cookies are joined with ";". SetCookies expects comma-separated
                        // cookies, so a joined value with more than one cookie is split
                        // differently when it is sent back.
                        cookieStr = cookieStr + ";" + cook.ToString();
                    }
                }

                if (cookieStr != null) {
                    cookie = cookieStr;
                }


                // The caller owns the returned stream and must close it, which getResultStr does.
                return webResponse.GetResponseStream();
            } catch (Exception ex) {
                throw new DorlaRexException(DorlaRexException.EC_API_CONNECTION_ERROR, "Could not connect to MideVia server", ex);
            }
        }

        private string getResultStr(Stream stream) {
            // Closing the response stream releases its connection for the next request.
            using (StreamReader reader = new StreamReader(stream, Encoding.UTF8)) {
                // The whole reply is read into memory as one UTF-8 string.
                return reader.ReadToEnd();
            }
        }

        private HttpWebRequest prepareWebRequest(Uri requestURI) {
            // This is a process-wide ServicePointManager setting. It affects every HttpWebRequest
            // in the application, not only this client.
            ServicePointManager.Expect100Continue = false;
            HttpWebRequest webRequest = (HttpWebRequest)WebRequest.Create(requestURI);
            webRequest.Timeout = 300000;
            webRequest.ReadWriteTimeout = 300000;
            // With keep-alive off, each request is sent as Connection: close, so no connection is
            // reused between calls.
            webRequest.KeepAlive = false;
            webRequest.UserAgent = "MideVia API 1.1";
            // Redirects are not followed, so a redirect response is read as the result body.
            webRequest.AllowAutoRedirect = false;
            webRequest.Method = "POST";
            // The form content type applies only to makeRequest's requests. Multipart requests are
            // built separately by ClientHttpRequest.
            webRequest.ContentType = "application/x-www-form-urlencoded";
            return webRequest;
        }

        private Uri getURL(string relativePath) {
            try {
                // mideViaUrl is joined to the path by plain concatenation, so a trailing '/' on
                // the base URL produces a double slash.
                return new Uri(mideViaUrl + relativePath);
            } catch (Exception ex) {
                // Any URI parse failure is rethrown as a plain Exception, with the original
                // attached as the inner exception.
                throw new Exception("mideViaUrl hatalı", ex);
            }
        }

        /// <summary>
        /// Returns null when start_string does not occur, or when too few characters remain after
        /// it. Returns "" when the end string is not found or when an exception is caught. Callers
        /// that call Equals on the result therefore throw on a missing tag, and that exception is
        /// caught by their own handlers.
        /// </summary>
        private string subStrBetween(string thestring, string start_string, string end_string) {
            if (start_string == null || end_string == null) {
                return "";
            }
            try {
                // Only the first occurrence of the start tag is used, so a repeated tag yields the
                // first value.
                int pos_start_string = thestring.IndexOf(start_string);
                if (pos_start_string < 0)
                    return null;

                if (pos_start_string + end_string.Length > thestring.Length) {
                    return null;
                }

                // The search for the end tag starts end_string.Length characters after the start
                // tag's position, not after the start tag's end. For "<result>" (8) and
                // "</result>" (9), the search begins one character into the content.
                int pos_end_string = thestring.IndexOf(end_string, pos_start_string + end_string.Length);
                // Example: for "<result>true</result>", the start tag is at 0 and the end tag is
                // found at 12, so the substring runs from 8 for 12 - 8 = 4 characters and gives
                // "true".
                if (pos_end_string > 0) {
                    //This removes the start and end strings from our resultant string
                    return thestring.Substring(pos_start_string + start_string.Length, pos_end_string - (pos_start_string + start_string.Length));
                } else {
                    return "";
                }

            } catch (Exception ex) {
                writeExceptionOnDebugMode(ex);
                return "";
            }
        }

        private string toDelimitedString(ArrayList list, string delimiter) {
            if (list == null) return "";
            string finalString = "";
            // Each item is followed by the delimiter, so the result ends with it. Example: ["a",
            // "b"] with "|" gives "a|b|"; an empty list gives "". A null list also gives "".
            foreach (string str in list) {
                finalString += str + delimiter;
            }
            return finalString;
        }

        /// <summary>
        /// Maps a digest OID to a .NET hash name. Only the SHA-1 and SHA-256 OIDs are registered;
        /// any other OID returns null, because the Hashtable indexer returns null for missing keys.
        /// </summary>
        public static string getAlgorithmName(String algorithm) {
            return (String)digestAlgs[algorithm];
        }

        /// <summary>
        /// Escapes only '%', '+', '=', '/', space and '&amp;', which are the characters of Base64 and
        /// of a form delimiter that would otherwise change meaning. Non-ASCII characters pass
        /// through unescaped. A null argument throws NullReferenceException, so callers check
        /// optional values before calling.
        /// </summary>
        private static string EscapeDataString(string dataToEscape) {
            // '%' must be replaced first. Example: escaping '+' first gives "%2B", and escaping
            // '%' afterwards would turn that into "%252B".
            dataToEscape = dataToEscape.Replace("%", "%25");
            dataToEscape = dataToEscape.Replace("+", "%2B");
            dataToEscape = dataToEscape.Replace("=", "%3D");
            dataToEscape = dataToEscape.Replace("/", "%2F");
            dataToEscape = dataToEscape.Replace(" ", "%20");
            dataToEscape = dataToEscape.Replace("&", "%26");
            return dataToEscape;
        }

        private void addEndUserInfoParams(ClientHttpRequest req, EndUserInfo endUserInfo) {
            // A null endUserInfo adds nothing, and blank values are left out rather than sent
            // empty.
            if (endUserInfo != null) {
                if (endUserInfo.getIp() != null && !endUserInfo.getIp().Trim().Equals("")) {
                    req.setParameter("endUserInfoIp", endUserInfo.getIp());
                }
                if (endUserInfo.getUsername() != null && !endUserInfo.getUsername().Trim().Equals("")) {
                    req.setParameter("endUserInfoUsername", endUserInfo.getUsername());
                }
            }
        }

        /// <summary>
        /// Only non-blank IP and username values are appended, and they are escaped like the other
        /// URL-encoded parameters. The multipart overload below sends them unescaped, because form
        /// fields there are not URL-encoded.
        /// </summary>
        private string addEndUserInfoParams(string paramStr, EndUserInfo endUserInfo) {
            if (endUserInfo != null) {
                if (endUserInfo.getIp() != null && !endUserInfo.getIp().Trim().Equals("")) {
                    paramStr = paramStr + "&endUserInfoIp=" + EscapeDataString(endUserInfo.getIp());
                }
                if (endUserInfo.getUsername() != null && !endUserInfo.getUsername().Trim().Equals("")) {
                    paramStr = paramStr + "&endUserInfoUsername=" + EscapeDataString(endUserInfo.getUsername());
                }
            }
            return paramStr;
        }

        /// <summary>
        /// Copies until Read returns 0. The output stream is neither flushed nor closed here; the
        /// caller owns it.
        /// </summary>
        private void copyStream(Stream inputStream, Stream outputStream) {
            // Copies in 4096-byte chunks. Each Write uses the count that Read returned, so a short
            // final read is copied exactly.
            int size = 4096;
            byte[] bytes = new byte[size];
            int numBytes = 0;
            while (0 < (numBytes = inputStream.Read(bytes, 0, size))) {
                outputStream.Write(bytes, 0, numBytes);
            }
        }

        /// <summary>
        /// Reads one byte at a time on purpose, so the stream position stops right after the
        /// newline. A StreamReader would buffer ahead and swallow bytes that belong to the binary
        /// payload copied later. The newline is dropped, but a preceding '\r' is kept, and callers
        /// remove it with Trim. It returns null only when the stream is at its end and no bytes
        /// were read, so a final line without a newline is still returned.
        /// </summary>
        private string readLineFromStream(Stream inputStream) {
            MemoryStream lineBytes = new MemoryStream();
            int b;
            while ((b = inputStream.ReadByte()) != -1) {
                // UTF-8 continuation bytes are never 0x0A, so this byte test cannot split a
                // multibyte character.
                if ((char)b == '\n') {
                    return Encoding.UTF8.GetString(lineBytes.ToArray());
                }
                // Bytes are buffered and decoded only once the whole line is known, so multibyte
                // characters are decoded together.
                lineBytes.WriteByte((byte)b);
            }

            if (lineBytes.Length == 0) {
                return null;
            }

            return Encoding.UTF8.GetString(lineBytes.ToArray());
        }

        /// <summary>
        /// Returns the int field widened to long.
        /// </summary>
        public long getMideViaConnectTimeout() {
            return this.mideViaConnectTimeout;
        }

        /// <summary>
        /// Zero is accepted. HttpWebRequest treats a 0 ms timeout as expiring at once, not as no
        /// limit.
        /// </summary>
        public void setMideViaConnectTimeout(int mideViaConnectTimeout) {
            if (mideViaConnectTimeout < 0) {
                throw new Exception("Connection timeout must be a non negative integer.");
            }
            // The new value takes effect on the next makeRequest call, where it sets
            // HttpWebRequest.Timeout.
            this.mideViaConnectTimeout = mideViaConnectTimeout;
        }

        public int getMideViaReadTimeout() {
            return this.mideViaReadTimeout;
        }

        /// <summary>
        /// This value is also the upper bound for mobile signing timeouts. Example: setting 60,000
        /// makes any mobile timeout above 60 s fail.
        /// </summary>
        public void setMideViaReadTimeout(int mideViaReadTimeout) {
            if (mideViaReadTimeout < 0) {
                throw new Exception("Read timeout must be a non negative integer.");
            }
            this.mideViaReadTimeout = mideViaReadTimeout;
        }

        /// <summary>
        /// Passing null clears the proxy. makeRequest then leaves the default proxy in place.
        /// </summary>
        public void setWebProxy(WebProxy webProxy) {
            this.webProxy = webProxy;
        }

        /// <summary>
        /// Returns the same exception, so callers can log and build a message in one expression.
        /// </summary>
        private Exception writeExceptionOnDebugMode(Exception ex) {
            // Only the stack trace is printed, not the message. Callers add the message to their
            // status text themselves.
            if (debugMode) {
                Console.WriteLine(ex.StackTrace);
            }
            return ex;
        }

    }

}
