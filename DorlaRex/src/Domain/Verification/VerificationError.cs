/*
 * Describes one verification failure as a path, an error code, a message and an optional
 * exception, and converts it to and from a small XML fragment. toXMLEncoded writes a
 * verification-error element, and the string constructor reads its children back through
 * SimpleXmlParser. On the way back the exception survives only as a new Exception carrying its
 * text. Two static helpers supply display text: getLocalizedMsg looks up labels in a shared table
 * built on first use, and getLocalizedDate formats dates by language. The language-aware methods
 * recognise the codes "en" and "tr".
 */
using System;
using System.IO;
using System.Text;
using System.Collections;
using System.Runtime.CompilerServices;

namespace DorlaRex.Domain.Verification
{
    public class VerificationError {
        public const String LANG_EN="en";
        public const String LANG_TR="tr";

        private String path;
        private String errorCode;
        private String errorMessage;
        private Exception error;

        /// <summary>
        /// Null until the first getLocalizedMsg call builds it, then shared by all instances.
        /// </summary>
        private static Hashtable messages;

        /// <summary>
        /// Expects the output of toXMLEncoded, whose root is verification-error, so its four
        /// children are first-level tags. An absent tag yields "" rather than null, because
        /// getTagContent returns "" for unknown names.
        /// </summary>
        public VerificationError(String xmlEncoded) {
            SimpleXmlParser p = new SimpleXmlParser(xmlEncoded);

            path = p.getTagContent("path", false);
            errorCode = p.getTagContent("error-code", false);
            errorMessage = p.getTagContent("error-message", false);

            String exceptionStr = p.getTagContent("exception", false);
            // An empty or whitespace-only exception element, as written when there was no
            // exception, leaves error null. Any other text becomes the message of a plain
            // Exception, not the type that was originally written.
            if (!exceptionStr.Trim().Equals("")) {
                error = new Exception(exceptionStr);
            }            

        }   

        /// <summary>
        /// Leaves every field null; ToString then prints empty brackets for them.
        /// </summary>
        public VerificationError() {
        }

        public VerificationError(String errorCode, String errorMessage) {
            this.errorCode = errorCode;
            this.errorMessage = errorMessage;
        }   

        public VerificationError(String errorCode, String errorMessage, Exception error) {
            this.errorCode = errorCode;
            this.errorMessage = errorMessage;
            this.error = error;
        }
   
        /// <summary>
        /// The only constructor that sets all four fields, used by clone.
        /// </summary>
        public VerificationError(String path, String errorCode, String errorMessage, Exception error) {
            this.path = path;
            this.errorCode = errorCode;
            this.errorMessage = errorMessage;
            this.error = error;
        }
   
        public String getPath() {
            return path;
        }
   
        public void setPath(String path) {
            this.path = path;
        }
   
        public String getErrorCode() {
            return errorCode;
        }
   
        public void setErrorCode(String errorCode) {
            this.errorCode = errorCode;
        }
   
        public String getErrorMessage() {
            return errorMessage;
        }
   
        public void setErrorMessage(String errorMessage) {
            this.errorMessage = errorMessage;
        }
   
        /// <summary>
        /// These overloads replace the code and message together, and the last one the exception
        /// too, without touching path.
        /// </summary>
        public void setErrorMessage(String errorCode, String errorMessage) {
            this.errorCode = errorCode;
            this.errorMessage = errorMessage;
        }
   
        public void setErrorMessage(String errorCode, String errorMessage, Exception error) {
            this.errorCode = errorCode;
            this.errorMessage = errorMessage;
            this.error = error;
        }
   
        public Exception getError() {
            return error;
        }
   
        public void setError(Exception error) {
            this.error = error;
        }   
        
        public override string ToString()
        {
            // A null error prints as empty brackets. Null strings in the other fields also print
            // as nothing, because string concatenation treats null as empty.
            String errorString = error == null ? "" : error.Message;
            return "Verification Error: [" + path + "] - [" + errorCode + "] - [" + errorMessage + "] - [" + errorString + "]";
        }
        
        public string ToString(string lang)
        {
            string errorString = error == null ? "" : error.Message;
            // A null lang throws NullReferenceException here. For "en" and "tr" the path bracket
            // is left out when path is null or blank, unlike the plain ToString.
            if(lang.Equals(LANG_EN)){
                return "Verification Error: " +  
                    (path == null || path.Trim().Equals("") ? "" : "[" + path + "] -")+                     
                    " [" + errorCode + "] - [" + errorMessage + "] - [" + errorString + "]";
            }
            else if(lang.Equals(LANG_TR)){
                return "Doğrulama hatası: " +
                    (path == null || path.Trim().Equals("") ? "" : "[" + path + "] -") + 
                    " [" + errorCode + "] - [" + errorMessage + "] - [" + errorString + "]";                
            }
            else {
                // Any other code falls back to the untranslated form, which always prints the path
                // brackets.
                return ToString();
            }
        }
             

        /// <summary>
        /// Builds the label table only once. Keys are a base name plus "_tr" or "_en". Status keys
        /// take a numeric suffix before the language, e.g. "sig_status_1_en" gives "INVALID".
        /// Hashtable.Add throws on a duplicate key, so every key added here must be unique. It runs
        /// on one thread at a time, so no caller sees the table half filled.
        /// </summary>
        [MethodImpl(MethodImplOptions.Synchronized)]
        private static void InitLocalizedMessages() {
            // Checked again inside the synchronized method, so a second caller that waited on the
            // lock does not rebuild or re-add keys.
            if (messages != null) {
                return;
            }

            messages = new Hashtable();

            messages.Add("signature_policy_oid_tr", "İmza İlkesi");
            messages.Add("signature_policy_oid_en", "Signature Policy");

            messages.Add("signature_policy_identifier_tr", "İmza İlkesi Tanımlayıcısı");
            messages.Add("signature_policy_identifier_en", "Signature Policy Identifier");

            messages.Add("signature_policy_spuri_tr", "İmza İlkesi URI");
            messages.Add("signature_policy_spuri_en", "Signature Policy URI");

            messages.Add("signature_policy_sp_user_notice_tr", "İmza İlkesi Kullanıcı Bildirimi");
            messages.Add("signature_policy_sp_user_notice_en", "Signature Policy User Notice");

            messages.Add("signature_policy_hash_alg_tr", "İmza İlkesi Özet Algoritması");
            messages.Add("signature_policy_hash_alg_en", "Signature Policy Digest Algorithm");

            messages.Add("signature_policy_hash_tr", "İmza İlkesi Özet Değeri");
            messages.Add("signature_policy_hash_en", "Signature Policy Digest Value");

            messages.Add("signature_tr", "İmza");
            messages.Add("signature_en", "Signature");

            messages.Add("overall_status_tr", "Genel Sonuç");
            messages.Add("overall_status_en", "Overall Status");

            // The numeric suffix is a status value: 0 is valid, 1 is invalid, and 2 is incomplete
            // or unknown. The cert_status keys below use the same numbering.
            messages.Add("sig_status_0_tr", "GEÇERLİ");
            messages.Add("sig_status_0_en", "VALID");

            messages.Add("sig_status_1_tr", "GEÇERSİZ");
            messages.Add("sig_status_1_en", "INVALID");

            messages.Add("sig_status_2_tr", "DOĞRULAMA TAMAMLANAMADI / BİLİNMİYOR");
            messages.Add("sig_status_2_en", "VERIFICATION INCOMPLETE / UNKNOWN");


            messages.Add("signature_format_tr", "İmza Formatı");
            messages.Add("signature_format_en", "Signature Format");

            messages.Add("content_tr", "İçerik");
            messages.Add("content_en", "Content");


            messages.Add("sig_general_errors_tr", "İmza Genel Hataları");
            messages.Add("sig_general_errors_en", "Signature General Errors");

            messages.Add("signer_info_tr", "İmzalayan Bilgisi");
            messages.Add("signer_info_en", "Signer Info");

            messages.Add("status_tr", "Durum");
            messages.Add("status_en", "Status");

            messages.Add("signature_date_tr", "İmza Tarihi");
            messages.Add("signature_date_en", "Signature Date");

            messages.Add("ts_date_tr", "Zaman Damgası Tarihi");
            messages.Add("ts_date_en", "Timestamp Date");
            
            messages.Add("errors_tr", "Hatalar");
            messages.Add("errors_en", "Errors");

            messages.Add("timestamps_tr", "Zaman Damgaları");
            messages.Add("timestamps_en", "Timestamps");

            messages.Add("timestamp_tr", "Zaman Damgası");
            messages.Add("timestamp_en", "Timestamp");

            messages.Add("validationdata_timestamps_tr", "Doğrulama Verisi Zaman Damgaları");
            messages.Add("validationdata_timestamps_en", "Validation Data Timestamps");

            messages.Add("validationdata_timestamp_tr", "Doğrulama Verisi Zaman Damgası");
            messages.Add("validationdata_timestamp_en", "Validation Data Timestamp");

            messages.Add("archive_timestamps_tr", "Arşiv Zaman Damgaları");
            messages.Add("archive_timestamps_en", "Archive Timestamps");

            messages.Add("archive_timestamp_tr", "Arşiv Zaman Damgası");
            messages.Add("archive_timestamp_en", "Archive Timestamp");



            messages.Add("counter_signatures_tr", "Seri İmzalar");
            messages.Add("counter_signatures_en", "Counter Signatures");

            messages.Add("counter_signature_tr", "Seri İmza");
            messages.Add("counter_signature_en", "Counter Signature");


            
            messages.Add("cert_ver_result_tr", "Sertifika Doğrulama Sonucu");
            messages.Add("cert_ver_result_en", "Certificate Verification Result");
            
            messages.Add("cert_tr", "Sertifika");
            messages.Add("cert_en", "Certificate");      

            messages.Add("cert_path_tr", "Sertifika Zinciri");
            messages.Add("cert_path_en", "Certification Path");            

            messages.Add("cert_status_0_tr", "GEÇERLİ");
            messages.Add("cert_status_0_en", "VALID");           
            
            messages.Add("cert_status_1_tr", "GEÇERSİZ");
            messages.Add("cert_status_1_en", "INVALID");          
            
            messages.Add("cert_status_2_tr", "DOĞRULAMA TAMAMLANAMADI / BİLİNMİYOR");
            messages.Add("cert_status_2_en", "VERIFICATION INCOMPLETE / UNKNOWN");          
            

            messages.Add("cert_rev_result_tr", "İptal Sonucu");
            messages.Add("cert_rev_result_en", "Revocation Result");

            messages.Add("ca_cert_rev_result_tr", "ESHS Sertifikaları İptal Sonucu");
            messages.Add("ca_cert_rev_result_en", "CA Certificates Revocation Result");            

            messages.Add("revocation_status_tr", "İptal Durumu");
            messages.Add("revocation_status_en", "Revocation Status");

            messages.Add("revocation_date_tr", "İptal Tarihi");
            messages.Add("revocation_date_en", "Revocation Date");

            messages.Add("revocation_query_type_tr", "İptal Sorgu Türü");
            messages.Add("revocation_query_type_en", "Revocation Query Type");            
   
            messages.Add("rev_cert_tr", "İptal Sonucunu İmzalayan Sertifika");
            messages.Add("rev_cert_en", "Revocation Response Signing Certificate");
            
            messages.Add("rev_cert_ver_result_tr", "İptal Sonucunu İmzalayan Sertifikanın Doğrulama Sonucu");
            messages.Add("rev_cert_ver_result_en", "Verification Result for Revocation Response Signing Certificate");            

            // For revocation status, 1 means revoked rather than invalid.
            messages.Add("rev_status_0_tr", "GEÇERLİ");
            messages.Add("rev_status_0_en", "VALID");            

            messages.Add("rev_status_1_tr", "İPTAL EDİLMİŞ");
            messages.Add("rev_status_1_en", "REVOKED");            

            messages.Add("rev_status_2_tr", "İPTAL SORGUSU TAMAMLANAMADI / BİLİNMİYOR");
            messages.Add("rev_status_2_en", "REVOCATION CHECK INCOMPLETE / UNKNOWN");
            

            // Revocation query type codes 0 to 2, looked up as, e.g., "rev_type_1" plus the
            // language.
            messages.Add("rev_type_0_tr", "YOK");
            messages.Add("rev_type_0_en", "NONE");            

            messages.Add("rev_type_1_tr", "OCSP");
            messages.Add("rev_type_1_en", "OCSP");
			

            messages.Add("rev_type_2_tr", "SİL");
            messages.Add("rev_type_2_en", "CRL");                        
            

        }   
    
        /// <summary>
        /// Builds the key as key + "_" + lang, e.g. ("rev_status_1", "en") reads "rev_status_1_en"
        /// and gives "REVOKED". An unknown key or language gives null, since the Hashtable indexer
        /// returns null for a missing key.
        /// </summary>
        public static String getLocalizedMsg(String key, String lang) {
            // Checked outside the lock so that later calls skip the synchronized method once the
            // table exists.
            if (messages == null) {
                InitLocalizedMessages();
            }

            return (String)messages[key + "_" + lang];
        }

        /// <summary>
        /// DateTime.MinValue is treated as "no date" and gives "". The hour is on the 24-hour
        /// clock, e.g. "05.03.2021 14:30" in Turkish form.
        /// </summary>
        public static String getLocalizedDate(DateTime date, String lang) {
            if(date == DateTime.MinValue){
                return "";
            }

            // A null lang throws here. Every code except "tr", including "en", gets the year-first
            // form, e.g. "2021-03-05 14:30".
            if (lang.Equals(LANG_TR)) {
                return date.ToString("dd.MM.yyyy HH:mm");
            }

            return date.ToString("yyyy-MM-dd HH:mm");
        }
        
        public String toXMLEncoded() {
            return toXMLEncoded("");
        }
        
        /// <summary>
        /// prefix is written before each element line so the fragment can be indented inside a
        /// larger document. The exception text lines are the exception that is not prefixed.
        /// </summary>
        public String toXMLEncoded(String prefix) {
            MemoryStream baos = new MemoryStream();
            StreamWriter writer = new StreamWriter(baos);

            writer.WriteLine(prefix + "<verification-error>");
            writer.WriteLine(prefix + "\t<path>" + (path == null ? "" : path) + "</path>");
            writer.WriteLine(prefix + "\t<error-code>" + errorCode + "</error-code>");
            writer.WriteLine(prefix + "\t<error-message>" + errorMessage + "</error-message>");
            // Written without a line break so that an absent exception yields
            // "<exception></exception>", which the string constructor reads back as no exception.
            writer.Write(prefix + "\t<exception>");
            if (error != null) {
                // Exception.ToString adds the type name and stack trace, so the element holds
                // several lines. The Source line follows only when Source is set.
                writer.WriteLine(error.ToString());   
                if(error.Source != null){
                    writer.WriteLine(" - " + error.Source.ToString());
                }
            }
            writer.WriteLine("</exception>");
            writer.WriteLine(prefix + "</verification-error>");

            // Without this flush, text still buffered in the writer would be missing from the
            // array read below.
            writer.Flush();
            
            // StreamWriter(Stream) writes UTF-8 by default, so decoding the bytes as UTF-8
            // restores the text.
            return Encoding.UTF8.GetString(baos.ToArray());
        }        
  

        /// <summary>
        /// A new instance with the same four values; the Exception object itself is shared, not
        /// copied.
        /// </summary>
        public Object clone() {
            return new VerificationError(path, errorCode, errorMessage, error);
        }   
    }
}
