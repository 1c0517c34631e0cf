/*
 * Connects the software-check view to its model. The view first lists the required software by
 * name. Check verifies the items and pushes the outcome back. Continue opens token detection for
 * the same product.
 */
using System.Linq;
using RalsaNex.Tester.Entities;
using RalsaNex.Tester.Models.Interfaces;
using RalsaNex.Tester.Presenters.Interfaces;
using RalsaNex.Tester.Views;
using RalsaNex.Tester.Views.Interfaces;

namespace RalsaNex.Tester.Presenters
{
    public class SistemYazilimTestPresenter : ISistemYazilimTestPresenter
    {
        private readonly ISistemYazilimTestView view;
        private readonly ISistemYazilimTestListModel model;
        private readonly MainPresenter main;
        private readonly Product product;

        public SistemYazilimTestPresenter(ISistemYazilimTestView view, ISistemYazilimTestListModel model, MainPresenter main, Product product)
        {
            this.view = view;
            this.model = model;
            this.main = main;
            this.product = product;
        }

        public bool IsPassed
        {
            get;
            set;
        }

        public bool IsChecked
        {
            get;
            set;
        }

        public void LoadSoftwares()
        {
            view.Softwares = model.Softwares;
        }

        /// <summary>
        /// Checks every required software; once all are found, the view offers to go on.
        /// </summary>
        public void Check()
        {
            model.Verify();
            // All is true only when every item reports itself valid.
            IsPassed = model.Softwares.All(s => s.IsValid);
            IsChecked = true;
            view.IsPassed = IsPassed;
            // IsChecked must reach the view before Softwares, because the view's Softwares setter
            // uses it to decide whether to draw names only or full results.
            view.IsChecked = IsChecked;
            view.Softwares = model.Softwares;
            // An empty message clears any warning left from an earlier failed check.
            ShowMessage(IsPassed ? "" : "Gerekli yazılımlar eksik.");
        }

        /// <summary>
        /// Opens the token detection.
        /// </summary>
        public void Continue()
        {
            // Continue is reached only through the button that the view shows once the check has
            // passed.
            main.ChangeContent(new TokenAlgilamaView(main, product));
        }

        public void ShowMessage(string message)
        {
            view.Message = message;
        }
    }
}
