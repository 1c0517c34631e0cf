/*
 * Drives the sample-signing step through the token shell shared by MainPresenter. It logs in, has
 * the token sign a hash of fresh text, and checks the signature against the certificate's RSA key
 * in .NET. It then hands the view one pass/fail item per step plus a validity-period item. The PIN
 * is read from the view at click time.
 */
using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using DorlaRex;
using DorlaRex.Pkcs11;
using RalsaNex.Tester.Entities;
using RalsaNex.Tester.Entities.Interfaces;
using RalsaNex.Tester.Presenters.Interfaces;
using RalsaNex.Tester.Views.Interfaces;
using RalsaNex.Utilities;

namespace RalsaNex.Tester.Presenters
{
    public class OrnekImzalamaPresenter : IOrnekImzalamaPresenter
    {
        /// <summary>
        /// Placed in front of the 32-byte SHA-256 hash to form the bytes that the token signs.
        /// </summary>
        private static readonly byte[] Sha256DigestInfoPrefix = { 0x30, 0x31, 0x30, 0x0d, 0x06, 0x09, 0x60, 0x86, 0x48, 0x01, 0x65, 0x03, 0x04, 0x02, 0x01, 0x05, 0x00, 0x04, 0x20 };
        private readonly IOrnekImzalamaView view;
        private readonly MainPresenter main;
        private readonly Certificate certificate;

        public OrnekImzalamaPresenter(IOrnekImzalamaView view, MainPresenter main, Certificate certificate)
        {
            this.view = view;
            this.main = main;
            this.certificate = certificate;
        }

        /// <summary>
        /// Logs in with the PIN, signs a SHA-256 DigestInfo of sample text on the token, checks the
        /// signature with the certificate's public key and reports the validity period.
        /// </summary>
        public void OrnekImzalamaBaslat()
        {
            // All items are listed before any work starts, so a failure still shows every step. A
            // step after the failing one is never set to true.
            List<IOrnekImzalamaTestItem> results = new List<IOrnekImzalamaTestItem>();
            OrnekImzalamaTestItem login = new OrnekImzalamaTestItem { Title = "Karta giriş (PIN)" };
            OrnekImzalamaTestItem sign = new OrnekImzalamaTestItem { Title = "Örnek veri imzalama" };
            OrnekImzalamaTestItem verify = new OrnekImzalamaTestItem { Title = "İmza doğrulama" };
            results.Add(login);
            results.Add(sign);
            results.Add(verify);
            X509Certificate2 x509 = new X509Certificate2(certificate.X509Certificate);
            try
            {
                main.Shell.login(certificate, view.Pin, false, false);
                login.State = true;
                // The timestamp in round-trip format makes each run sign different data.
                byte[] data = Encoding.UTF8.GetBytes("RalsaNex örnek imzalama " + DateTime.Now.ToString("o"));
                byte[] hash = SHA256.Create().ComputeHash(data);
                byte[] digestInfo = new byte[Sha256DigestInfoPrefix.Length + hash.Length];
                Sha256DigestInfoPrefix.CopyTo(digestInfo, 0);
                hash.CopyTo(digestInfo, Sha256DigestInfoPrefix.Length);
                byte[] signature = main.Shell.sign(certificate, digestInfo);
                sign.State = true;
                // VerifyHash takes the bare hash and builds the PKCS#1 v1.5 encoding itself. It
                // passes only if the token signed that same hash with the certificate's private
                // key. A key that is not RSA fails the cast.
                verify.State = ((RSA)x509.PublicKey.Key).VerifyHash(hash, signature, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
                ShowMessage(verify.State ? "Örnek imzalama başarılı." : "İmza doğrulanamadı.");
            }
            catch (DorlaRexException e)
            {
                // Only DorlaRexException is handled here. The error code and its text are logged
                // and shown, and the code still goes on to show the results.
                Logger.Log("errors", e.getErrorCode() + " " + e.getMessage());
                ShowMessage(e.getErrorCode() + ": " + e.getMessage());
            }
            // This is added after the try, so the validity check runs even when login or signing
            // failed. Both bounds are inclusive and are compared with DateTime.Now.
            results.Add(new GecerlilikSuresiOrnekImzalamaTestItem { Title = "Geçerlilik Süresi", State = DateTime.Now >= x509.NotBefore && DateTime.Now <= x509.NotAfter });
            view.Results = results;
        }

        public void ShowMessage(string message)
        {
            view.Message = message;
        }
    }
}
