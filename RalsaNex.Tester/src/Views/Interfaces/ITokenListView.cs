/*
 * View contract for the token product list: a load operation plus the current product and a title.
 */
using RalsaNex.Tester.Entities;

namespace RalsaNex.Tester.Views.Interfaces
{
    public interface ITokenListView : IBaseUserControl
    {
        void LoadProducts();

        Product Product
        {
            get;
            set;
        }

        string Title
        {
            get;
            set;
        }
    }
}
