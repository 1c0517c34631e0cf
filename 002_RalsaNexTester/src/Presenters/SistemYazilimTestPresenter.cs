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

        public bool IsPassed { get; set; }

        public bool IsChecked { get; set; }

        public void LoadSoftwares()
        {
            view.Softwares = model.Softwares;
        }

        /// <summary>
        /// Checks every required software; the token detection opens once all are found.
        /// </summary>
        public void Check()
        {
            model.Verify();
            IsPassed = model.Softwares.All(s => s.IsValid);
            IsChecked = true;
            view.IsPassed = IsPassed;
            view.IsChecked = IsChecked;
            view.Softwares = model.Softwares;
            if (IsPassed)
            {
                main.ChangeContent(new TokenAlgilamaView(main, product));
            }
            else
            {
                ShowMessage("Gerekli yazılımlar eksik.");
            }
        }

        public void ShowMessage(string message)
        {
            view.Message = message;
        }
    }
}
