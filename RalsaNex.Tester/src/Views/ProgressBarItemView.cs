/*
 * A bordered, self-sizing label whose ProgressName is simply its text; it serves as one step's
 * name in the main window's progress strip.
 */
using System.Windows.Forms;
using RalsaNex.Tester.Views.Interfaces;

namespace RalsaNex.Tester.Views
{
    /// <summary>
    /// One step's name in the progress bar.
    /// </summary>
    public class ProgressBarItemView : Label, IProgressBarItemView
    {
        public ProgressBarItemView()
        {
            AutoSize = true;
            BorderStyle = BorderStyle.FixedSingle;
        }

        public string ProgressName
        {
            get
            {
                return Text;
            }
            set
            {
                Text = value;
            }
        }
    }
}
