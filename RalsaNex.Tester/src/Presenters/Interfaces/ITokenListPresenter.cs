/*
 * Presenter contract for the token product list: fetch all products and select one.
 */
using System.Collections.Generic;
using RalsaNex.Tester.Entities;

namespace RalsaNex.Tester.Presenters.Interfaces
{
    public interface ITokenListPresenter : IBaseUserControlPresenter
    {
        void SelectProduct(Product product);

        ICollection<Product> GetAllProducts();
    }
}
