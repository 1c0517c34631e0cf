/*
 * Records the outcome of a revocation check for one certificate and converts it to and from a
 * small XML form and a localized text report. The outcome covers the status, the OCSP or CRL query
 * type, the certificate behind the answer, errors, raw data and an optional nested verification
 * result for that certificate. The XML constructor reads the tags toXMLEncoded writes, with dates
 * stored as milliseconds since 1970-01-01 UTC and a zero revocation date meaning none. A nested
 * CertificateVerificationResult is written inside the revocation element and parsed back, so the
 * two classes recurse into each other until a nested result is absent. getAllErrors flattens
 * errors from this object and its nested result, tagging each copy with a path.
 */
using System;
using System.Collections;
using System.IO;
using System.Security.Cryptography.X509Certificates;
using System.Text;

namespace DorlaRex.Domain.Verification
{
    [Serializable]
    public class CertificateRevocationResult
    {
        /// <summary>
        /// Status codes; a new object starts at REV_UNKNOWN. debug looks up the text under
        /// "rev_status_" plus the code, e.g. "rev_status_1" for REV_REVOKED.
        /// </summary>
        public const int REV_GOOD = 0;

        public const int REV_REVOKED = 1;

        public const int REV_UNKNOWN = 2;

        /// <summary>
        /// Query types, shown by debug through the key "rev_type_" plus the code, e.g. "rev_type_2"
        /// for CRL; the field defaults to REV_TYPE_NONE.
        /// </summary>
        public const int REV_TYPE_NONE = 0;

        public const int REV_TYPE_OCSP = 1;

        public const int REV_TYPE_CRL = 2;

        /// <summary>
        /// Certificate whose revocation was checked; its CN names this result in getAllErrors
        /// paths.
        /// </summary>
        private X509Certificate certificate;

        private DateTime verificationDate;

        /// <summary>
        /// Certificate behind the revocation answer; debug prints its name only when it is set, and
        /// the XML gets an empty element when it is null, which reads back as null.
        /// </summary>
        private X509Certificate revocationCertificate;

        private ArrayList errors;

        private int revocationType;

        /// <summary>
        /// Raw revocation data held only in memory: toXMLEncoded does not write it, so an object
        /// rebuilt from XML has it null.
        /// </summary>
        private byte[] revocationData;

        private CertificateVerificationResult revocationCertificateVerificationResult;

        private int status = REV_UNKNOWN;

        /// <summary>
        /// DateTime.MinValue means no revocation date; toXMLEncoded writes it as 0 and the XML
        /// constructor leaves a stored 0 as MinValue.
        /// </summary>
        private DateTime revocationDate = DateTime.MinValue;

        /// <summary>
        /// Leaves certificate null and the verification date at DateTime.MinValue.
        /// </summary>
        public CertificateRevocationResult()
        {
            errors = new ArrayList();
        }

        /// <summary>
        /// Rebuilds a result from the text toXMLEncoded produces. Certificates are decoded from
        /// Base64 DER through a throwaway CertificateVerificationResult used only for its helpers;
        /// a blank certificate element gives null, while malformed Base64 or numbers throw.
        /// </summary>
        public CertificateRevocationResult(String xmlEncoded)
        {
            errors = new ArrayList();

            SimpleXmlParser parser = new SimpleXmlParser(xmlEncoded);
            CertificateVerificationResult certificateHelper = new CertificateVerificationResult();
            status = Convert.ToInt32(parser.getTagContent("status", false));
            certificate = certificateHelper.toX509Certificate(parser.getTagContent("certificate", false));
            revocationCertificate = certificateHelper.toX509Certificate(parser.getTagContent("revocation-certificate", false));
            // Stored milliseconds since 1970-01-01 UTC are turned into local time, as in
            // CertificateVerificationResult.
            verificationDate = (new DateTime(1970, 1, 1) + new TimeSpan(Convert.ToInt64(parser.getTagContent("verification-date", false)) * TimeSpan.TicksPerMillisecond)).ToLocalTime();
            revocationType = Convert.ToInt32(parser.getTagContent("revocation-type", false));
            // A stored 0 means no revocation date; for example 86400000 becomes 1970-01-02 00:00
            // UTC, then shown in local time.
            long revocationMillis = Convert.ToInt64(parser.getTagContent("revocation-date", false));
            if (revocationMillis != 0)
            {
                revocationDate = (new DateTime(1970, 1, 1) + new TimeSpan(revocationMillis * TimeSpan.TicksPerMillisecond)).ToLocalTime();
            }
            // Errors are nested as verification-error elements inside the errors element, and each
            // one is parsed by VerificationError.
            SimpleXmlParser sectionParser = new SimpleXmlParser(parser.getTagContent("errors", true));
            ArrayList items = sectionParser.getTagContents("verification-error", true);
            foreach (String item in items)
            {
                this.errors.Add(new VerificationError(item));
            }

            {
                // The nested verification result is optional; blank content leaves the field null.
                String content = parser.getTagContent("certificate-verification-result", true);
                if (!content.Trim().Equals(""))
                    this.revocationCertificateVerificationResult = new CertificateVerificationResult(content);
            }
        }

        /// <summary>
        /// Status stays REV_UNKNOWN, type REV_TYPE_NONE and revocation date MinValue until the
        /// setters are called.
        /// </summary>
        public CertificateRevocationResult(X509Certificate certificate, DateTime verificationDate)
        {
            this.certificate = certificate;
            this.verificationDate = verificationDate;

            errors = new ArrayList();
        }

        public int getStatus()
        {
            return status;
        }

        public void setStatus(int status)
        {
            this.status = status;
        }

        /// <summary>
        /// Returns the live list, so items a caller adds become part of this result, its report and
        /// its XML.
        /// </summary>
        public ArrayList getErrors()
        {
            return this.errors;
        }

        public X509Certificate getCertificate()
        {
            return this.certificate;
        }

        public X509Certificate getRevocationCertificate()
        {
            return this.revocationCertificate;
        }

        public void setRevocationCertificate(X509Certificate revocationCertificate)
        {
            this.revocationCertificate = revocationCertificate;
        }

        public int getRevocationType()
        {
            return this.revocationType;
        }

        public void setRevocationType(int revocationType)
        {
            this.revocationType = revocationType;
        }

        public byte[] getRevocationData()
        {
            return this.revocationData;
        }

        public void setRevocationData(byte[] revocationData)
        {
            this.revocationData = revocationData;
        }

        public DateTime getRevocationDate()
        {
            return this.revocationDate;
        }

        public void setRevocationDate(DateTime revocationDate)
        {
            this.revocationDate = revocationDate;
        }

        public CertificateVerificationResult getRevocationCertificateVerificationResult()
        {
            return this.revocationCertificateVerificationResult;
        }

        public void setRevocationCertificateVerificationResult(CertificateVerificationResult revocationCertificateVerificationResult)
        {
            this.revocationCertificateVerificationResult = revocationCertificateVerificationResult;
        }

        public String debug()
        {
            return debug("", "en");
        }

        public String debug(String lang)
        {
            return debug("", lang);
        }

        /// <summary>
        /// Writes lines into a MemoryStream through a StreamWriter and decodes them as UTF-8; the
        /// Flush before ToArray is needed, otherwise buffered text would be missing. Lines of the
        /// nested result get a tab in front of the prefix.
        /// </summary>
        public String debug(String prefix, String lang)
        {
            MemoryStream os = new MemoryStream();
            StreamWriter dos = new StreamWriter(os);
            dos.WriteLine(prefix + ">" + VerificationError.getLocalizedMsg("revocation_status", lang) + ": " + VerificationError.getLocalizedMsg("rev_status_" + getStatus(), lang) + " " + VerificationError.getLocalizedMsg("revocation_date", lang) + ": " + VerificationError.getLocalizedDate(getRevocationDate(), lang) + " " + VerificationError.getLocalizedMsg("revocation_query_type", lang) + ": " + VerificationError.getLocalizedMsg("rev_type_" + getRevocationType(), lang));
            if (getRevocationCertificate() != null)
                dos.WriteLine(prefix + ">" + VerificationError.getLocalizedMsg("rev_cert", lang) + ": " + getRevocationCertificate().GetName());
            if (getErrors().Count > 0)
                dos.WriteLine(prefix + ">" + VerificationError.getLocalizedMsg("errors", lang) + ": ");
            foreach (VerificationError e in getErrors())
            {
                dos.WriteLine(prefix + "\t" + e.ToString(lang));
            }
            dos.WriteLine(prefix + ">" + VerificationError.getLocalizedMsg("rev_cert_ver_result", lang) + ":");
            if (getRevocationCertificateVerificationResult() != null)
                dos.Write(getRevocationCertificateVerificationResult().debug("\t" + prefix, lang));
            dos.Flush();
            return Encoding.UTF8.GetString(os.ToArray());
        }

        public String toXMLEncoded()
        {
            return toXMLEncoded("");
        }

        /// <summary>
        /// Emits the elements the XML constructor reads, indented by prefix; a nested verification
        /// result, if any, follows revocation-date with one more tab of indentation.
        /// </summary>
        public String toXMLEncoded(String prefix)
        {
            MemoryStream os = new MemoryStream();
            StreamWriter dos = new StreamWriter(os);
            CertificateVerificationResult certificateHelper = new CertificateVerificationResult();
            dos.WriteLine(prefix + "<certificate-revocation-result>");
            dos.WriteLine(prefix + "\t<status>" + status + "</status>");
            dos.WriteLine(prefix + "\t<certificate>" + certificateHelper.getCertEncoded(certificate) + "</certificate>");
            // Milliseconds since 1970-01-01 UTC: the date is moved to UTC, the epoch's ticks are
            // subtracted and the rest is divided by 10000 ticks per millisecond, so 00:00:01 UTC
            // on that day gives 1000.
            dos.WriteLine(prefix + "\t<verification-date>" + (verificationDate.ToUniversalTime().Ticks - new DateTime(1970, 1, 1).Ticks) / TimeSpan.TicksPerMillisecond + "</verification-date>");
            dos.WriteLine(prefix + "\t<revocation-certificate>" + certificateHelper.getCertEncoded(revocationCertificate) + "</revocation-certificate>");

            dos.WriteLine(prefix + "\t<errors>");
            foreach (VerificationError ve in getErrors())
            {
                dos.Write(ve.toXMLEncoded(prefix + "\t\t"));
            }
            dos.WriteLine(prefix + "\t</errors>");
            dos.WriteLine(prefix + "\t<revocation-type>" + revocationType + "</revocation-type>");
            dos.Write(prefix + "\t<revocation-date>");
            if (revocationDate == DateTime.MinValue)
                dos.Write("0");
            else dos.Write((revocationDate.ToUniversalTime().Ticks - new DateTime(1970, 1, 1).Ticks) / TimeSpan.TicksPerMillisecond);
            dos.WriteLine("</revocation-date>");
            if (getRevocationCertificateVerificationResult() != null)
                dos.Write(getRevocationCertificateVerificationResult().toXMLEncoded("\t" + prefix));
            dos.WriteLine(prefix + "</certificate-revocation-result>");
            dos.Flush();
            return Encoding.UTF8.GetString(os.ToArray());
        }

        /**
         * Devuelve todos los errores encontrados en esta clase (incluidos cadena y
         * respuesta OCSP subyacentes) Incluye el path de los errores teniendo como
         * raiz esta clase.
         * 
         * @param lang
         * @return
         */
        public ArrayList getAllErrors(String lang)
        {
            return getAllErrors("", lang);
        }


        /// <summary>
        /// Sets the path on a clone of each own error rather than on the stored error, then appends
        /// the nested verification result's errors under the same path. " -&gt; " always follows
        /// prefix, so an empty prefix gives a path such as " -&gt; &lt;label&gt;(Example CA)".
        /// </summary>
        public ArrayList getAllErrors(String prefix, String lang)
        {
            ArrayList allErrors = new ArrayList();
            VerificationError ve;
            CertificateVerificationResult certificateHelper = new CertificateVerificationResult();
            String path = prefix + " -> " + VerificationError.getLocalizedMsg("cert_rev_result", lang) + "(" + certificateHelper.getCN(certificate) + ")";
            foreach (VerificationError error in this.errors)
            {
                ve = (VerificationError)error.clone();
                ve.setPath(path);
                allErrors.Add(ve);
            }
            if (revocationCertificateVerificationResult != null)
                allErrors.AddRange(revocationCertificateVerificationResult.getAllErrors(path, lang));
            return allErrors;

        }
    }
}
