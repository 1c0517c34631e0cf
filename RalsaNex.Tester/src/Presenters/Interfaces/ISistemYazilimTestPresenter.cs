/*
 * Presenter contract for the required-software test: load the software list, run the check, and
 * expose whether it has run and passed.
 */
using RalsaNex.Tester.Views.Interfaces;

namespace RalsaNex.Tester.Presenters.Interfaces
{
    public interface ISistemYazilimTestPresenter : IBaseUserControlPresenter
    {
        void LoadSoftwares();

        void Check();

        bool IsPassed
        {
            get;
            set;
        }

        bool IsChecked
        {
            get;
            set;
        }
    }
}
