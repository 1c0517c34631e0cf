/*
 * Contract for one progress bar entry, identified by its display name.
 */
namespace RalsaNex.Tester.Views.Interfaces
{
    public interface IProgressBarItemView
    {
        string ProgressName
        {
            get;
            set;
        }
    }
}
