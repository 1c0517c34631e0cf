/*
 * Base view contract with a write-only Message for text to show.
 */
namespace RalsaNex.Tester.Views.Interfaces
{
    public interface IBaseUserControl
    {
        string Message
        {
            set;
        }
    }
}
