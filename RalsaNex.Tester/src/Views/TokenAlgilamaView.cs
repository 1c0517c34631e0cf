/*
 * Shows the detection prompt with the driver library's name and a button that runs the presenter's
 * Detect. The button can be pressed again after a failure.
 */
using RalsaNex.Tester.Entities;
using RalsaNex.Tester.Presenters;
using RalsaNex.Tester.Views.Interfaces;

namespace RalsaNex.Tester.Views
{
    /// <summary>
    /// Token detection through the product's PKCS#11 driver; may be tried again.
    /// </summary>
    public class TokenAlgilamaView : StepView, ITokenAlgilamaView
    {
        public TokenAlgilamaView(MainPresenter main, Product product) : base("Token algılama")
        {
            Presenter = new TokenAlgilamaPresenter(this, main, product);
            AddLine("Tokenınızı takınız ve \"Algıla\" düğmesine basınız. Sürücü: " + product.DriverLibraryName);
            AddButton("Algıla", Presenter.Detect);
        }

        public TokenAlgilamaPresenter Presenter
        {
            get;
            private set;
        }

        /// <summary>
        /// Set by the presenter; nothing in this view is drawn from it.
        /// </summary>
        public bool IsThereAToken
        {
            get;
            set;
        }
    }
}
