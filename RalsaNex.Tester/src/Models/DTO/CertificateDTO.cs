/*
 * Parses a token certificate's bytes once in the constructor and copies its subject name, issuer
 * name, validity dates and serial into read-only properties. It also keeps the Certificate itself,
 * which the signing step needs.
 */
using System;
using System.Security.Cryptography.X509Certificates;
using DorlaRex.Pkcs11;

namespace RalsaNex.Tester.Models.DTO
{
    /// <summary>
    /// What the certificate list shows of a token certificate, and the Certificate it stands for.
    /// </summary>
    public class CertificateDTO
    {
        public CertificateDTO(Certificate certificate)
        {
            X509Certificate2 x509 = new X509Certificate2(certificate.X509Certificate);
            Certificate = certificate;
            // Passing false asks GetNameInfo for the subject's simple name, and passing true asks
            // for the issuer's.
            Owner = x509.GetNameInfo(X509NameType.SimpleName, false);
            Issuer = x509.GetNameInfo(X509NameType.SimpleName, true);
            ValidFrom = x509.NotBefore;
            ValidTo = x509.NotAfter;
            Serial = x509.SerialNumber;
        }

        public Certificate Certificate
        {
            get;
            private set;
        }

        public string Owner
        {
            get;
            private set;
        }

        public string Issuer
        {
            get;
            private set;
        }

        public DateTime ValidFrom
        {
            get;
            private set;
        }

        public DateTime ValidTo
        {
            get;
            private set;
        }

        public string Serial
        {
            get;
            private set;
        }

        public override string ToString()
        {
            // The certificate ListBox displays each item through ToString, so this line is what
            // the user picks from. The dates follow the current culture.
            return Owner + " (" + Issuer + ") " + ValidFrom.ToShortDateString() + " - " + ValidTo.ToShortDateString() + " #" + Serial;
        }
    }
}
