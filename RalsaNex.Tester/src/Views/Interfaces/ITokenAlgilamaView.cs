/*
 * View contract for token detection, holding a token-present flag.
 */
namespace RalsaNex.Tester.Views.Interfaces
{
    public interface ITokenAlgilamaView : IBaseUserControl
    {
        bool IsThereAToken
        {
            get;
            set;
        }
    }
}
