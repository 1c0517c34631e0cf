/*
 * Presenter contract for the sample-signing step, adding one operation that starts it.
 */
using RalsaNex.Tester.Views.Interfaces;

namespace RalsaNex.Tester.Presenters.Interfaces
{
    public interface IOrnekImzalamaPresenter : IBaseUserControlPresenter
    {
        void OrnekImzalamaBaslat();
    }
}
