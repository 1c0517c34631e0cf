/*
 * Carries a short string error code alongside the usual message and inner exception, so callers
 * can branch on the code instead of parsing message text. The public constants make up the code
 * vocabulary. Each is an area prefix (csp, cms, pdf, api or pkcs11), then a hyphen, then a
 * two-digit number. A thrower picks one constant and passes it to the constructor with a message
 * and the underlying cause, and a catcher reads it back through getErrorCode.
 */
using System;

namespace DorlaRex
{
    public class DorlaRexException : Exception
    {
        /// <summary>
        /// Set only by the constructor and never checked, so it holds whatever string the thrower
        /// passed, null included.
        /// </summary>
        private String errorCode;

        /// <summary>
        /// All constants in this class have distinct values, so a code names exactly one condition.
        /// A new code must take a number not yet used within its prefix.
        /// </summary>
        public const String EC_CSP_STORE_NOT_OPENED = "csp-00";
        public const String EC_CSP_CERT_NOT_FOUND = "csp-01";
        public const String EC_CSP_PRIVKEY_NOT_FOUND = "csp-02";
        public const String EC_CSP_HASH_NOT_CREATED = "csp-03";
        public const String EC_CSP_HASH_VALUE_NOT_SET = "csp-04";
        public const String EC_CSP_SIGNATURE_SIZE_NOT_RETRIEVED = "csp-05";
        public const String EC_CSP_COULD_NOT_SIGN = "csp-06";
        public const String EC_CSP_PIN_INCORRECT = "csp-07";
        public const String EC_CSP_NOT_LOGGED_IN = "csp-08";
        public const String EC_CSP_PIN_BLOCKED = "csp-09";
        public const String EC_CSP_UNKNOWN_LOGIN_ERROR = "csp-10";
        public const String EC_CSP_KEY_SPEC_NOT_FOUND = "csp-11";

        public const String EC_CMS_INIT_ERROR = "cms-00";
        public const String EC_CMS_IO_ERROR = "cms-01";
        public const String EC_CMS_SIGNATURE_CONTENT_NOT_FOUND = "cms-02";
        public const String EC_CMS_CONTENT_NOT_SIGNED = "cms-03";
        public const String EC_CMS_INVALID_PARAMETER_COMBINATION = "cms-04";
        public const String EC_CMS_SERIAL_SIGNER_PATH_NOT_FOUND = "cms-05";

        public const String EC_PDF_NULL = "pdf-00";
        public const String EC_PDF_SIGNATURE_FIELD_NOT_FOUND = "pdf-01";
        public const String EC_PDF_UNKNONW_ERROR = "pdf-02";
        public const String EC_PDF_IO_ERROR = "pdf-03";
        public const String EC_PDF_ERR_WRITE_TO_OUT = "pdf-04";
        public const String EC_PDF_INVALID_DIGEST_ALG = "pdf-05";
        public const String EC_PDF_NOT_LOGGED_IN = "pdf-06";
        public const String EC_PDF_ERR_ADD_SIGFIELD = "pdf-07";
        public const String EC_PDF_ERR_ADD_ANNOT = "pdf-08";
        public const String EC_PDF_ERR_ADD_FORM_FIELD = "pdf-09";
        public const String EC_PDF_ERR_ADD_FIELDS = "pdf-10";
        public const String EC_PDF_LTV_ERROR = "pdf-11";

        public const String EC_API_CONNECTION_ERROR = "api-00";

        /// <summary>
        /// The pkcs11 numbers do not follow declaration order: the not-logged-in code is 30, while
        /// the lines after it resume at 12. Look a value up by its name, not by its position in
        /// this list.
        /// </summary>
        public const String EC_PKCS11_MODULE_NOT_INITED = "pkcs11-00";
        public const String EC_PKCS11_MODULE_FILE_NOT_FOUND = "pkcs11-01";
        public const String EC_PKCS11_CERT_NOT_FOUND = "pkcs11-02";
        public const String EC_PKCS11_SESSION_NOT_OPENED = "pkcs11-03";
        public const String EC_PKCS11_PIN_INCORRECT = "pkcs11-04";
        public const String EC_PKCS11_TOKEN_NOT_RECOGNIZED = "pkcs11-05";
        public const String EC_PKCS11_PIN_BLOCKED = "pkcs11-06";
        public const String EC_PKCS11_CANCEL = "pkcs11-07";
        public const String EC_PKCS11_FUNCTION_FAILED = "pkcs11-08";
        public const String EC_PKCS11_UNKNOWN_ERROR = "pkcs11-09";
        public const String EC_PKCS11_PRIVKEY_SEARCH_ERROR = "pkcs11-10";
        public const String EC_PKCS11_PRIVKEY_NOT_FOUND = "pkcs11-11";
        public const String EC_PKCS11_NOT_LOGGED_IN = "pkcs11-30";
        public const String EC_PKCS11_DEVICE_ERROR = "pkcs11-12";
        public const String EC_PKCS11_PIN_EXPIRED = "pkcs11-13";
        public const String EC_PKCS11_PIN_LENGTH_INVALID = "pkcs11-14";
        public const String EC_PKCS11_PIN_INVALID = "pkcs11-15";
        public const String EC_PKCS11_USER_PIN_FINAL_TRY = "pkcs11-16";
        public const String EC_PKCS11_SO_PIN_FINAL_TRY = "pkcs11-17";
        public const String EC_PKCS11_USER_PIN_BLOCKED = "pkcs11-18";
        public const String EC_PKCS11_SO_PIN_BLOCKED = "pkcs11-19";
        public const String EC_PKCS11_SLOT_INDEX_INVALID = "pkcs11-20";
        public const String EC_PKCS11_CARD_REMOVED = "pkcs11-21";
        public const String EC_PKCS11_USER_ANOTHER_ALREADY_LOGGED_IN = "pkcs11-22";
        public const String EC_PKCS11_USER_PIN_NOT_INITIALIZED = "pkcs11-23";
        public const String EC_PKCS11_USER_ALREADY_LOGGED_IN = "pkcs11-24";
        public const String EC_PKCS11_OPERATION_CANCELLED = "pkcs11-25";
        public const String EC_PKCS11_ENCRYPTED_DATA_INVALID = "pkcs11-26";
        public const String EC_PKCS11_ENCRYPTED_DATA_LEN_RANGE = "pkcs11-27";
        public const String EC_PKCS11_KEY_FUNCTION_NOT_PERMITTED = "pkcs11-28";
        public const String EC_PKCS11_KEY_TYPE_INCONSISTENT = "pkcs11-29";

        /// <summary>
        /// The message and cause go straight to the base Exception, so Message and InnerException
        /// behave as for any other exception. The cause may be null when there is no underlying
        /// error.
        /// </summary>
        public DorlaRexException(String errorCode, String message, Exception cause) : base(message, cause) {
            this.errorCode = errorCode;
        }

        /// <summary>
        /// Returns the code exactly as it was given to the constructor, for comparison against the
        /// constants above.
        /// </summary>
        public String getErrorCode() {
            return errorCode;
        }

        /// <summary>
        /// Exposes the inherited Message property through a method, returning the text the
        /// constructor passed to the base class.
        /// </summary>
        public String getMessage() {
            return Message;
        }
    }
}
