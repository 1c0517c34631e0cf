/*
 * Gives the view the product list. When a product is picked, it records the product on the view
 * and replaces the window content with the software check for that product.
 */
using System.Collections.Generic;
using RalsaNex.Tester.Entities;
using RalsaNex.Tester.Models.Interfaces;
using RalsaNex.Tester.Presenters.Interfaces;
using RalsaNex.Tester.Views;
using RalsaNex.Tester.Views.Interfaces;

namespace RalsaNex.Tester.Presenters
{
    public class TokenListPresenter : ITokenListPresenter
    {
        private readonly ITokenListView view;
        private readonly IProductListModel model;
        private readonly MainPresenter main;

        public TokenListPresenter(ITokenListView view, IProductListModel model, MainPresenter main)
        {
            this.view = view;
            this.model = model;
            this.main = main;
        }

        public ICollection<Product> GetAllProducts()
        {
            return model.Products;
        }

        /// <summary>
        /// Keeps the chosen product and opens the software check for it.
        /// </summary>
        public void SelectProduct(Product product)
        {
            view.Product = product;
            // The product is passed on, so every later step uses its driver and software.
            main.ChangeContent(new SistemYazilimTestView(main, product));
        }

        public void ShowMessage(string message)
        {
            view.Message = message;
        }
    }
}
