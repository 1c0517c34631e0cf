/*
 * Presenter contract for token detection, exposing whether a token is present.
 */
namespace RalsaNex.Tester.Presenters.Interfaces
{
    public interface ITokenAlgilamaPresenter : IBaseUserControlPresenter
    {
        bool IsThereAToken
        {
            get;
            set;
        }
    }
}
