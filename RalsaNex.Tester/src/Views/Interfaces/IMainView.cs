/*
 * Contract for the main window view: its presenter, title, logo and current content control, plus
 * a progress bar that items are appended to and cleared from.
 */
using System.Drawing;
using System.Windows.Forms;
using RalsaNex.Tester.Presenters.Interfaces;

namespace RalsaNex.Tester.Views.Interfaces
{
    public interface IMainView
    {
        IMainPresenter Presenter
        {
            get;
        }

        string Title
        {
            get;
            set;
        }

        Image Logo
        {
            get;
            set;
        }

        UserControl Content
        {
            get;
            set;
        }

        void AddToProgressBar(IProgressBarItemView item);

        void ClearProgressBar();
    }
}
