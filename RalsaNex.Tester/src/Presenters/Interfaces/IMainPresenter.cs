/*
 * Contract for the main window presenter, which changes the displayed user control.
 */
using System.Windows.Forms;

namespace RalsaNex.Tester.Presenters.Interfaces
{
    public interface IMainPresenter
    {
        void ChangeContent(UserControl content);
    }
}
