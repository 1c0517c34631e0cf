/*
 * Runs token detection for the chosen product. It loads the product's PKCS#11 driver into the
 * shared shell and counts the certificates it can see. It then either moves on to certificate
 * choice or leaves a message, so the user can try again.
 */
using DorlaRex;
using RalsaNex.Tester.Entities;
using RalsaNex.Tester.Presenters.Interfaces;
using RalsaNex.Tester.Views;
using RalsaNex.Tester.Views.Interfaces;
using RalsaNex.Utilities;

namespace RalsaNex.Tester.Presenters
{
    public class TokenAlgilamaPresenter : ITokenAlgilamaPresenter
    {
        private readonly ITokenAlgilamaView view;
        private readonly MainPresenter main;
        private readonly Product product;

        public TokenAlgilamaPresenter(ITokenAlgilamaView view, MainPresenter main, Product product)
        {
            this.view = view;
            this.main = main;
            this.product = product;
        }

        public bool IsThereAToken
        {
            get;
            set;
        }

        /// <summary>
        /// Loads the product's driver and looks for a token with certificates; may be run again.
        /// </summary>
        public void Detect()
        {
            try
            {
                main.Shell.addModule(product.DriverLibraryName);
                // A token counts as present only if at least one certificate is found on it.
                IsThereAToken = main.Shell.getCertificates().Count > 0;
            }
            catch (DorlaRexException e)
            {
                // A driver or token error leaves the step in place with the library's message, so
                // Detect can run again.
                Logger.Log("errors", e.getErrorCode() + " " + e.getMessage());
                IsThereAToken = false;
                view.IsThereAToken = false;
                ShowMessage(e.getMessage());
                return;
            }
            view.IsThereAToken = IsThereAToken;
            if (IsThereAToken)
            {
                // The next view loads the certificates again itself.
                main.ChangeContent(new SertifikaSecimView(main));
            }
            else
            {
                ShowMessage("Takılı bir token bulunamadı.");
            }
        }

        public void ShowMessage(string message)
        {
            view.Message = message;
        }
    }
}
