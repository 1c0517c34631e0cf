/*
 * Records the outcome of verifying one certificate: a stored status, the CA certificates of its
 * path, errors, the revocation result for the certificate itself and revocation results for the
 * CAs. getStatus combines the stored status with the revocation result, so the value it reports
 * can differ from the one written to XML. toXMLEncoded produces a text XML form that the string
 * constructor reads back, nesting CertificateRevocationResult elements that may in turn nest
 * verification results. The public Base64, DER and CN helpers are also used by
 * CertificateRevocationResult through a throwaway instance. debug and getAllErrors walk the same
 * tree to build a localized report and a flattened error list.
 */
using System;
using System.Collections;
using System.IO;
using System.Security.Cryptography.X509Certificates;
using System.Text;

namespace DorlaRex.Domain.Verification
{
    [Serializable]
    public class CertificateVerificationResult
    {
        /// <summary>
        /// Stored status codes; debug shows the text under "cert_status_" plus the code returned by
        /// getStatus.
        /// </summary>
        public const int CERT_VALID = 0;
        public const int CERT_INVALID = 1;
        public const int CERT_UNKNOWN = 2;
        X509Certificate certificate;
        DateTime verificationDate;
        /// <summary>
        /// CA certificates of the path, shown under "cert_path" by debug; only entries that decode
        /// to a certificate are added when parsing.
        /// </summary>
        ArrayList caCertificates;
        ArrayList errors;
        CertificateRevocationResult certificateRevocationResult;
        /// <summary>
        /// Revocation results for CA certificates, held as an untyped list of
        /// CertificateRevocationResult; the setter replaces the list object itself.
        /// </summary>
        ArrayList caCertificateRevocationResults;

        int status = CERT_UNKNOWN;

        /// <summary>
        /// Serves both as an empty result and as a helper instance for the certificate conversion
        /// methods; certificate stays null and the date stays at MinValue.
        /// </summary>
        public CertificateVerificationResult()
        {
            errors = new ArrayList();
            caCertificates = new ArrayList();
            caCertificateRevocationResults = new ArrayList();
        }

        /// <summary>
        /// Rebuilds the object from toXMLEncoded output, recursing into CertificateRevocationResult
        /// for the certificate's own revocation element and for each one under
        /// ca-certificate-revocation-results. Malformed Base64, DER or numbers make the constructor
        /// throw.
        /// </summary>
        public CertificateVerificationResult(String xmlEncoded)
        {
            errors = new ArrayList();
            caCertificates = new ArrayList();
            caCertificateRevocationResults = new ArrayList();

            SimpleXmlParser parser = new SimpleXmlParser(xmlEncoded);
            status = Convert.ToInt32(parser.getTagContent("status", false));
            certificate = toX509Certificate(parser.getTagContent("certificate", false));
            // The stored value is milliseconds since 1970-01-01 UTC, so it is multiplied by 10000
            // to get ticks and turned into local time. For example, 1000 gives 1970-01-01 00:00:01
            // UTC.
            verificationDate = (new DateTime(1970, 1, 1) + new TimeSpan(Convert.ToInt64(parser.getTagContent("verification-date", false)) * TimeSpan.TicksPerMillisecond)).ToLocalTime();
            SimpleXmlParser sectionParser = new SimpleXmlParser(parser.getTagContent("ca-certificates", true));
            // Blank certificate entries decode to null and are skipped.
            ArrayList items = sectionParser.getTagContents("certificate", false);
            foreach (String item in items)
            {
                X509Certificate caCertificate = toX509Certificate(item);
                if (caCertificate != null) caCertificates.Add(caCertificate);
            }
            sectionParser = new SimpleXmlParser(parser.getTagContent("errors", true));
            items = sectionParser.getTagContents("verification-error", true);
            foreach (String item in items)
            {
                this.errors.Add(new VerificationError(item));
            }

            {
                // Blank content leaves certificateRevocationResult null; getStatus shows what that
                // means when the stored status is CERT_VALID.
                String content = parser.getTagContent("certificate-revocation-result", true);
                if (!content.Trim().Equals(""))
                    certificateRevocationResult = new CertificateRevocationResult(content);
                sectionParser = new SimpleXmlParser(parser.getTagContent("ca-certificate-revocation-results", true));
                items = sectionParser.getTagContents("certificate-revocation-result", true);
                foreach (String item in items)
                {
                    // Blank entries are skipped, so the list can be shorter than the number of
                    // elements.
                    if (!item.Trim().Equals(""))
                        this.caCertificateRevocationResults.Add(new CertificateRevocationResult(item));
                }
            }
        }

        public CertificateVerificationResult(X509Certificate certificate, DateTime verificationDate)
        {
            this.certificate = certificate;
            this.verificationDate = verificationDate;

            errors = new ArrayList();
            caCertificates = new ArrayList();
            caCertificateRevocationResults = new ArrayList();
        }

        /// <summary>
        /// Only a stored CERT_VALID is refined by the revocation result, which must then be set,
        /// since it is dereferenced without a check. Revoked maps to CERT_INVALID only if the
        /// revocation date is before verificationDate: a certificate revoked on 1 March and
        /// verified on 10 March gives CERT_INVALID, and one verified on 20 February gives
        /// CERT_VALID. An unset revocation date is MinValue, so it counts as earlier than any later
        /// verification date.
        /// </summary>
        public int getStatus()
        {
            if (status != CERT_VALID)
                return status;
            int revocationStatus = certificateRevocationResult.getStatus();
            if (revocationStatus == CertificateRevocationResult.REV_GOOD)
                return CERT_VALID;
            if (revocationStatus == CertificateRevocationResult.REV_UNKNOWN)
                return CERT_UNKNOWN;
            if (revocationStatus == CertificateRevocationResult.REV_REVOKED)
            {
                if (certificateRevocationResult.getRevocationDate().CompareTo(verificationDate) < 0)
                    return CERT_INVALID;
                else return CERT_VALID;
            }

            // Reached only for a revocation status outside the three defined codes.
            return CERT_UNKNOWN;
        }

        public void setStatus(int status)
        {
            this.status = status;
        }

        /// <summary>
        /// Returns the live list, so a caller's changes show up in this result's report, XML and
        /// getAllErrors.
        /// </summary>
        public ArrayList getErrors()
        {
            return this.errors;
        }

        public X509Certificate getCertificate()
        {
            return this.certificate;
        }

        public ArrayList getCaCertificates()
        {
            return this.caCertificates;
        }

        public CertificateRevocationResult getCertificateRevocationResult()
        {
            return this.certificateRevocationResult;
        }

        public void setCertificateRevocationResult(CertificateRevocationResult certificateRevocationResult)
        {
            this.certificateRevocationResult = certificateRevocationResult;
        }

        public ArrayList getCaCertificateRevocationResults()
        {
            return this.caCertificateRevocationResults;
        }

        public void setCaCertificateRevocationResults(ArrayList caCertificateRevocationResults)
        {
            this.caCertificateRevocationResults = caCertificateRevocationResults;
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
        /// Calls getStatus and certificate.GetName, so it needs the same preconditions plus a
        /// non-null certificate. Text is written through a StreamWriter into memory, flushed, then
        /// decoded as UTF-8; nested results are indented by a tab placed before the prefix.
        /// </summary>
        public String debug(String prefix, String lang)
        {
            MemoryStream os = new MemoryStream();
            StreamWriter dos = new StreamWriter(os);
            dos.WriteLine(prefix + ">" + VerificationError.getLocalizedMsg("cert_ver_result", lang) + ": " + VerificationError.getLocalizedMsg("cert_status_" + getStatus(), lang));
            dos.WriteLine(prefix + ">" + VerificationError.getLocalizedMsg("cert", lang) + ": " + certificate.GetName());
            dos.WriteLine(prefix + ">" + VerificationError.getLocalizedMsg("cert_path", lang) + ": ");
            foreach (X509Certificate caCert in getCaCertificates())
            {
                dos.WriteLine(prefix + "\t" + caCert.GetName());
            }
            if (getErrors().Count > 0)
                dos.WriteLine(prefix + ">" + VerificationError.getLocalizedMsg("errors", lang) + ": ");
            foreach (VerificationError e in getErrors())
            {
                dos.WriteLine(prefix + "\t" + e.ToString(lang));
            }
            dos.WriteLine(prefix + ">" + VerificationError.getLocalizedMsg("cert_rev_result", lang) + ":");
            if (getCertificateRevocationResult() != null)
                dos.Write(getCertificateRevocationResult().debug("\t" + prefix, lang));
            dos.WriteLine(prefix + ">" + VerificationError.getLocalizedMsg("ca_cert_rev_result", lang) + ":");
            foreach (CertificateRevocationResult crr in getCaCertificateRevocationResults())
            {
                dos.Write(crr.debug("\t" + prefix, lang));
            }
            dos.Flush();
            return Encoding.UTF8.GetString(os.ToArray());
        }
        /// <summary>
        /// Returns the certificate's DER bytes in Base64, or an empty string for null or when
        /// reading the raw data throws; an empty element reads back as null in toX509Certificate.
        /// </summary>
        public String getCertEncoded(X509Certificate cert)
        {
            if (cert == null)
                return "";
            try
            {
                return Convert.ToBase64String(cert.GetRawCertData());
            }
            catch (Exception)
            {
                return "";
            }
        }

        /// <summary>
        /// Inverse of getCertEncoded; null or blank input gives null, while invalid Base64 throws
        /// FormatException and bytes that are not a certificate throw from the X509Certificate
        /// constructor.
        /// </summary>
        public X509Certificate toX509Certificate(String certEncoded)
        {
            if (certEncoded == null || certEncoded.Trim().Equals(""))
                return null;
            byte[] certDER = Convert.FromBase64String(certEncoded);
            return new X509Certificate(certDER);
        }

        /// <summary>
        /// Splits the name on ',' and each part on '=', keeping the value of the last part whose
        /// trimmed key is CN; e.g. "C=XX, O=Example, CN=Example CA" gives "Example CA". Returns
        /// empty when there is no certificate, no name or no CN part.
        /// </summary>
        public String getCN(X509Certificate cert)
        {
            if (cert == null)
                return "";
            String dn = cert.GetName();
            if (dn == null || dn.Trim().Equals(""))
                return "";
            String cn = "";
            foreach (String part in dn.Split(','))
            {
                String[] subparts = part.Split('=');
                if (subparts[0].Trim().Equals("CN"))
                    cn = subparts[1];
            }
            return cn;
        }

        public String toXMLEncoded()
        {
            return toXMLEncoded("");
        }

        /// <summary>
        /// Writes the raw status field, not getStatus, so readers get the stored value back and
        /// recompute the combination. The certificate's own revocation result is indented one tab
        /// beyond prefix, and each CA revocation result two tabs, inside the
        /// ca-certificate-revocation-results element.
        /// </summary>
        public String toXMLEncoded(String prefix)
        {
            MemoryStream os = new MemoryStream();
            StreamWriter dos = new StreamWriter(os);
            dos.WriteLine(prefix + "<certificate-verification-result>");
            dos.WriteLine(prefix + "\t<status>" + status + "</status>");
            dos.WriteLine(prefix + "\t<certificate>" + getCertEncoded(certificate) + "</certificate>");
            // The date is written as milliseconds since 1970-01-01 UTC.
            dos.WriteLine(prefix + "\t<verification-date>" + ((verificationDate.ToUniversalTime().Ticks - new DateTime(1970, 1, 1).Ticks) / TimeSpan.TicksPerMillisecond) + "</verification-date>");
            dos.WriteLine(prefix + "\t<ca-certificates>");
            foreach (X509Certificate caCert in getCaCertificates())
            {
                dos.WriteLine(prefix + "\t\t<certificate>" + getCertEncoded(caCert) + "</certificate>");
            }
            dos.WriteLine(prefix + "\t</ca-certificates>");

            dos.WriteLine(prefix + "\t<errors>");
            foreach (VerificationError ve in getErrors())
            {
                dos.Write(ve.toXMLEncoded(prefix + "\t\t"));
            }
            dos.WriteLine(prefix + "\t</errors>");

            if (getCertificateRevocationResult() != null)
                dos.Write(getCertificateRevocationResult().toXMLEncoded("\t" + prefix));
            dos.WriteLine(prefix + "\t<ca-certificate-revocation-results>");
            foreach (CertificateRevocationResult crr in getCaCertificateRevocationResults())
            {
                dos.Write(crr.toXMLEncoded("\t\t" + prefix));
            }
            dos.WriteLine(prefix + "\t</ca-certificate-revocation-results>");

            dos.WriteLine(prefix + "</certificate-verification-result>");
            dos.Flush();
            return Encoding.UTF8.GetString(os.ToArray());
        }

        /**
         * Devuelve todos los errores encontrados en esta clase (incluidos los de
         * cadena) Incuye el path de los errores teniendo como raiz esta clase.
         * @param lang
         * @return
         */
        public ArrayList getAllErrors(String lang)
        {
            return getAllErrors("", lang);
        }

        /// <summary>
        /// The root path has no arrow: with a blank prefix it is the localized label and CN, e.g.
        /// "&lt;label&gt;(Example CA)", and nested results extend it as "&lt;label&gt;(Example CA)
        /// -&gt; &lt;revocation label&gt;(CN)". Own errors come first as clones carrying the path,
        /// then the certificate's revocation errors, then those of each CA revocation result in
        /// list order.
        /// </summary>
        public ArrayList getAllErrors(String prefix, String lang)
        {
            ArrayList allErrors = new ArrayList();
            VerificationError ve;
            String path = (prefix.Trim().Equals("") ? "" : prefix + " -> ") + VerificationError.getLocalizedMsg("cert_ver_result", lang) + "(" + getCN(certificate) + ")";
            foreach (VerificationError error in this.errors)
            {
                ve = (VerificationError)error.clone();
                ve.setPath(path);
                allErrors.Add(ve);
            }
            if (certificateRevocationResult != null)
                allErrors.AddRange(certificateRevocationResult.getAllErrors(path, lang));

            foreach (CertificateRevocationResult crr in this.caCertificateRevocationResults)
            {
                allErrors.AddRange(crr.getAllErrors(path, lang));
            }
            return allErrors;
        }
    }
}
