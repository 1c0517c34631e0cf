/*
 * Lists the token's certificates, keeps the chosen one in SelectedCertificate, and lets the
 * presenter move on, either at once for a single certificate or on the button.
 */
using System.Collections.Generic;
using System.Windows.Forms;
using DorlaRex.Pkcs11;
using RalsaNex.Tester.Models.DTO;
using RalsaNex.Tester.Presenters;
using RalsaNex.Tester.Views.Interfaces;

namespace RalsaNex.Tester.Views
{
    /// <summary>
    /// Certificate choice; a single certificate is chosen at once.
    /// </summary>
    public class SertifikaSecimView : StepView, ISertifikaSecimView
    {
        private readonly ListBox list = new ListBox { Width = 600, Height = 200 };

        public SertifikaSecimView(MainPresenter main) : base("Sertifika seçimi")
        {
            Presenter = new SertifikaSecimPresenter(this, main);
            Body.Controls.Add(list);
            // The items are CertificateDTOs, so the selection is mapped back to the underlying
            // Certificate; it is null when nothing is selected.
            list.SelectedIndexChanged += (sender, e) => SelectedCertificate = list.SelectedItem == null ? null : ((CertificateDTO)list.SelectedItem).Certificate;
            AddButton("Seç", Presenter.SelectCertificate);
            Presenter.LoadSertifika();
            // This is posted to the message loop once the handle exists, so the one-certificate
            // jump happens only after this view is installed as content. If it ran inside the
            // constructor, the caller's ChangeContent would afterwards replace the signing view
            // with this one.
            HandleCreated += (sender, e) => BeginInvoke((MethodInvoker)(() => Presenter.IfThereIsOneCertificate()));
        }

        public SertifikaSecimPresenter Presenter
        {
            get;
            private set;
        }

        public List<CertificateDTO> Certificates
        {
            set
            {
                list.Items.Clear();
                list.Items.AddRange(value.ToArray());
            }
        }

        public Certificate SelectedCertificate
        {
            get;
            set;
        }
    }
}
