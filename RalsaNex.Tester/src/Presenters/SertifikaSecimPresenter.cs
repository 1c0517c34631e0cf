/*
 * Backs the certificate choice. It wraps each certificate found on the token in a CertificateDTO
 * for the list and skips the choice when there is exactly one. It then moves to sample signing
 * with the certificate that the view reports as selected.
 */
using System.Collections.Generic;
using DorlaRex.Pkcs11;
using RalsaNex.Tester.Models.DTO;
using RalsaNex.Tester.Presenters.Interfaces;
using RalsaNex.Tester.Views;
using RalsaNex.Tester.Views.Interfaces;

namespace RalsaNex.Tester.Presenters
{
    public class SertifikaSecimPresenter : ISertifikaSecimPresenter
    {
        private readonly ISertifikaSecimView view;
        private readonly MainPresenter main;
        private readonly List<CertificateDTO> certificates = new List<CertificateDTO>();

        public SertifikaSecimPresenter(ISertifikaSecimView view, MainPresenter main)
        {
            this.view = view;
            this.main = main;
        }

        public void LoadSertifika()
        {
            // The list is cleared first, so loading again does not duplicate entries; the view
            // receives this same list instance.
            certificates.Clear();
            foreach (Certificate certificate in main.Shell.getCertificates())
            {
                certificates.Add(new CertificateDTO(certificate));
            }
            view.Certificates = certificates;
        }

        /// <summary>
        /// A single certificate is chosen at once.
        /// </summary>
        public bool IfThereIsOneCertificate()
        {
            // With zero certificates, or with several, nothing is chosen here and the user must
            // pick.
            if (certificates.Count != 1)
            {
                return false;
            }
            view.SelectedCertificate = certificates[0].Certificate;
            SelectCertificate();
            return true;
        }

        public void SelectCertificate()
        {
            // Without a selection the step stays where it is and shows a prompt.
            if (view.SelectedCertificate == null)
            {
                ShowMessage("Lütfen bir sertifika seçiniz.");
                return;
            }
            main.ChangeContent(new OrnekImzalamaView(main, view.SelectedCertificate));
        }

        public void ShowMessage(string message)
        {
            view.Message = message;
        }
    }
}
