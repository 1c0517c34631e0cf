/*
 * Presenter contract for certificate selection: loading, a single-certificate check, and
 * selecting.
 */
namespace RalsaNex.Tester.Presenters.Interfaces
{
    public interface ISertifikaSecimPresenter : IBaseUserControlPresenter
    {
        void LoadSertifika();

        bool IfThereIsOneCertificate();

        void SelectCertificate();
    }
}
