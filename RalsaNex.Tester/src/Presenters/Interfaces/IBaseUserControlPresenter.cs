/*
 * Base contract shared by content-control presenters, with a ShowMessage operation.
 */
using RalsaNex.Tester.Views.Interfaces;

namespace RalsaNex.Tester.Presenters.Interfaces
{
    public interface IBaseUserControlPresenter
    {
        void ShowMessage(string message);
    }
}
