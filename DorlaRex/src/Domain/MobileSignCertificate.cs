/*
 * Parses a Base64-encoded X.509 certificate into readable fields: the subject name parts, the
 * validity dates, an e-mail from the subject alternative name, qualified-certificate statement
 * values and a qualified-signature flag. The certificate constructor and parseCertificate both run
 * fillFields. It decodes the string twice, as X509Certificate and X509Certificate2, and splits the
 * subject into components. It then reads two extensions, one through the .NET extension collection
 * and one with BouncyCastle ASN.1 parsing. With the parameterless constructor, the string fields
 * stay empty and the qc fields stay null.
 */
using System;
using System.Text.RegularExpressions;
using System.Security.Cryptography.X509Certificates;
using Org.BouncyCastle.Asn1.Pkcs;
using Org.BouncyCastle.Asn1;

namespace DorlaRex.Domain
{
    public class MobileSignCertificate
    {

        private String subject;
        private String certificate;
        private DateTime validFrom;
        private DateTime validTo;

        /// <summary>
        /// Empty-string defaults mean that a component absent from the subject reads as "" rather
        /// than null.
        /// </summary>
        private String fullName = "";
        private String citizenshipNumber = "";
        private String placeOfBirth = "";
        private String dateOfBirth = "";
        private String companyName = "";
        private String nationality = "";
        private String country = "";
        private String eMail = "";
        private String organization = "";
        private String organizationalUnit = "";
        private String subjectAlternativeName = "";

        private bool qualifiedDigitalSignatureCertificate = false;

        /// <summary>
        /// Null means the matching statement was not found, while "" means the statement was
        /// present without a value.
        /// </summary>
        private String qcLimitValue = null;
        private String qcCompliance = null;
        private String qcNes = null;

        public MobileSignCertificate()
        {

        }

        public MobileSignCertificate(String certificate)
        {
            fillFields(certificate);
        }

        /// <summary>
        /// Needs a non-blank Base64 string. For null or blank input both converters return null, so
        /// the first GetName call throws, and text that is not Base64 makes
        /// Convert.FromBase64String throw FormatException. Parsing a second certificate into the
        /// same object overwrites the fields it finds but keeps earlier values for anything the new
        /// certificate lacks.
        /// </summary>
        private void fillFields(String certificateBase64)
        {
            X509Certificate x509 = toX509Certificate(certificateBase64);
            X509Certificate2 x509V2 = toX509Certificate2(certificateBase64);
            setSubject(x509.GetName());
            setCertificate(certificateBase64);
            subject = x509.GetName();
            // Converts the certificate's date string back into a DateTime with DateTime.Parse,
            // which reads it using the current culture.
            validFrom = DateTime.Parse(x509.GetEffectiveDateString());
            validTo = DateTime.Parse(x509.GetExpirationDateString());

            // Commas inside a quoted value, such as O="Ar-Ge, Satış", do not split it.
            String[] subjectNameArr = Regex.Split(subject, ",(?=(?:[^\"]*\"[^\"]*\")*[^\"]*$)");
        // The split pattern's lookahead accepts a comma only when an even number of quote marks
        // follows it to the end of the subject, that is, when the comma lies outside quotes. Keys
        // are trimmed so a space after a comma does not block a match, but values keep their
        // spaces.
        foreach (String str in subjectNameArr) {
            // Only the text between the first '=' and any second '=' becomes subFields[1], so
            // "CN=a=b" yields "a".
            String[] subFields = str.Split(new char[]{'='});
            if(subFields[0].Trim().Equals("CN"))
            {
                fullName = subFields[1];
            }
            else if(subFields[0].Trim().Equals("SERIALNUMBER"))
            {
                citizenshipNumber = subFields[1];
            }
            else if (subFields[0].Trim().Equals("OID.2.5.4.5"))
            {
                // The named SERIALNUMBER key and the OID.2.5.4.5 form both fill citizenshipNumber,
                // so whichever comes later in the subject wins.
                citizenshipNumber = subFields[1];
            }
            else if (subFields[0].Trim().Equals("OID.1.3.6.1.5.5.7.9.4"))
            {
                nationality = subFields[1];
            }else if (subFields[0].Trim().Equals("OID.1.3.6.1.5.5.7.9.2"))
            {
                placeOfBirth = subFields[1];
            }else if (subFields[0].Trim().Equals("OU"))
            {
                // The OU value is stored in dateOfBirth, and getOrganizationalUnit later reads it
                // from there.
                dateOfBirth = subFields[1];
            }
            else if (subFields[0].Trim().Equals("O"))
            {
                organization = subFields[1];
            }
            else if (subFields[0].Trim().Equals("COMPANY"))
            {
                companyName = subFields[1];
            }else if (subFields[0].Trim().Equals("C"))
            {
                country = subFields[1];
            }
                

        }

        qualifiedDigitalSignatureCertificate = checkQualifiedDigitalSignatureCertificate(x509V2);

        try
        {
            X509Extension ext = x509V2.Extensions["2.5.29.17"];
            if (ext != null)
            {
                subjectAlternativeName = ext.Format(false);

                // For each comma-separated entry that contains "RFC822", the text after the first
                // '=' is taken, so with several such entries the last one wins. An entry without
                // '=' gives IndexOf -1 and index 0, so the whole trimmed entry is used.
                String[] SANs = this.subjectAlternativeName.Split(new char[] {','});
                foreach (String SAN in SANs) {
                    if (SAN.Contains("RFC822")) {
                        int index = SAN.IndexOf("=") + 1;
                        if (index < SAN.Length) {
                            eMail = SAN.Substring(index).Trim();
                        }
                    }
                }
                
            }

        }
        catch (Exception e)
        {
            throw e;
        }
        try
        {
            // The extension is read as a DER sequence of statements. Each statement is a sequence
            // whose first item is an OID and whose optional second item is its value.
            X509Extension ext = x509V2.Extensions["1.3.6.1.5.5.7.1.3"];
            if (ext != null)
            {
                Asn1InputStream asn = new Asn1InputStream(ext.RawData);
                Asn1Sequence seq = (Asn1Sequence)asn.ReadObject();
                for (int i = 0; i < seq.Count; i++)
                {
                    Asn1Sequence qcSeq = (Asn1Sequence)seq[i];
                    DerObjectIdentifier qcData = (DerObjectIdentifier)qcSeq[0];
                    // Each recognised OID sets one qc field, and unknown OIDs are skipped. A
                    // repeat of the same OID overwrites the earlier value.
                    if (qcData.Id.Equals("0.4.0.1862.1.1"))
                    {
                        if (qcSeq.Count > 1)
                        {
                            Asn1Encodable qcDataValue = qcSeq[1];
                            qcCompliance = qcDataValue.ToString();
                        }
                        else
                        {
                            qcCompliance = "";
                        }

                    }
                    else if (qcData.Id.Equals("2.16.792.1.61.0.1.5070.1.1"))
                    {
                        if (qcSeq.Count > 1)
                        {
                            DerUtf8String qcDataValue = (DerUtf8String)qcSeq[1];
                            qcNes = qcDataValue.ToString();
                        }
                        else
                        {
                            qcNes = "";
                        }

                    }
                    else if (qcData.Id.Equals("0.4.0.1862.1.2"))
                    {
                        if (qcSeq.Count > 1)
                        {
                            DerSequence qcDataValue = (DerSequence)qcSeq[1];
                            DerPrintableString currency = (DerPrintableString)qcDataValue[0];
                            DerInteger amount = (DerInteger)qcDataValue[1];
                            DerInteger exponent = (DerInteger)qcDataValue[2];
                            // The limit is amount times 10 to the power of exponent, followed by a
                            // space and the currency text. For example, amount 5 and exponent 3
                            // give 5000 and then the currency. Math.Pow makes the product a
                            // double, so it prints with double formatting.
                            this.qcLimitValue = (amount.Value.LongValue * Math.Pow(10.0, exponent.Value.LongValue)) + " " + currency.ToString();
                        }
                        else
                        {
                            this.qcLimitValue = "";
                        }

                    }
                }
            }
        }
        catch (Exception e)
        {
            // A failed cast or parse, such as a value of another ASN.1 type, is written to the
            // console and swallowed. qc fields set before the failure keep their values, and
            // fillFields returns normally.
            Console.WriteLine(e.StackTrace);
        }
        }

        public void parseCertificate(String certificateBase64)
        {
            fillFields(certificateBase64);
        }

        public String getSubject()
        {
            return subject;
        }

        public void setSubject(String subject)
        {
            this.subject = subject;
        }

        public String getCertificate()
        {
            return certificate;
        }

        public void setCertificate(String certificate)
        {
            this.certificate = certificate;
        }

        /// <summary>
        /// Works from the stored certificate field and returns null when that field is null or
        /// blank.
        /// </summary>
        public X509Certificate toX509Certificate()
        {
            if (certificate == null || certificate.Trim().Equals(""))
            {
                return null;
            }
            byte[] byteX509Cert = Convert.FromBase64String(certificate);
            return new X509Certificate(byteX509Cert);
        }

        public X509Certificate2 toX509Certificate2(String certificate)
        {
            if (certificate == null || certificate.Trim().Equals(""))
            {
                return null;
            }
            byte[] byteX509Cert = Convert.FromBase64String(certificate);
            return new X509Certificate2(byteX509Cert);
        }

        public X509Certificate toX509Certificate(String certificate)
        {
            if (certificate == null || certificate.Trim().Equals(""))
            {
                return null;
            }
            byte[] byteX509Cert = Convert.FromBase64String(certificate);
            return new X509Certificate(byteX509Cert);
        }

    public String getFullName(){
    return fullName;
}

public String getCitizenshipNumber(){
    return citizenshipNumber;
}

public String getPlaceOfBirth(){
    return placeOfBirth;
}

public String getDateOfBirth(){
    return dateOfBirth;
}

public DateTime getValidFrom(){
    return validFrom;
}

public void setValidFrom(DateTime validFrom){
    this.validFrom = validFrom;
}

public DateTime getValidTo(){
    return validTo;
}

public void setValidTo(DateTime validTo){
    this.validTo = validTo;
}

public String getNationality(){
    return nationality;
}

public String getCompanyName(){
    return companyName;
}

public String getCountry(){
    return country;
}

public String getEMail(){
    return eMail;
}

public String getOrganization(){
    return organization;
}

public String getOrganizationalUnit(){
    // Each call copies the OU value held in dateOfBirth into organizationalUnit, so that field is
    // only filled once this getter has run.
    organizationalUnit = dateOfBirth;
    return organizationalUnit;
}

public String getQcCompliance(){
    return qcCompliance;
}

public String getQcLimitValue(){
    return qcLimitValue;
}

public String getQcNes(){
    return qcNes;
}

public String getSubjectAlternativeName(){
return subjectAlternativeName;
}

        public bool checkQualifiedDigitalSignatureCertificate(X509Certificate2 certificate2)
        {
            bool ret = false;
            bool qcStatement = false;
            foreach (X509Extension ext in certificate2.Extensions)
            {
                if (ext.Oid.Value.Equals("2.5.29.15"))
                {
                    X509KeyUsageExtension ext2 = (X509KeyUsageExtension) ext;
                    if ((X509KeyUsageFlags.DigitalSignature & ext2.KeyUsages) != 0)
                    {
                        ret = true;
                    }
                }
                if (ext.Oid.Value.Equals("1.3.6.1.5.5.7.1.3"))
                {
                    qcStatement = true;
                }
            }
            return ret && qcStatement;
        }

        /// <summary>
        /// Returns the value computed in the last fillFields run; an object built with the
        /// parameterless constructor returns false.
        /// </summary>
        public bool isQualifiedDigitalSignatureCertificate()
        {
            return qualifiedDigitalSignatureCertificate;
        }
    }
}
