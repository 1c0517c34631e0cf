using System.Windows.Forms;
using DorlaRex.Pkcs11;
using RalsaNex.Tester.Presenters.Interfaces;
using RalsaNex.Tester.Views;
using RalsaNex.Tester.Views.Interfaces;

namespace RalsaNex.Tester.Presenters
{
    /// <summary>
    /// Runs the wizard in the main window; holds the Pkcs11Shell that the steps share.
    /// </summary>
    public class MainPresenter : IMainPresenter
    {
        public static readonly string[] Steps = { "Token Modeli", "Sistem Yazılımları", "Token Algılama", "Sertifika Seçimi", "Örnek İmzalama" };
        private readonly IMainView view;

        public MainPresenter(IMainView view)
        {
            this.view = view;
            view.Title = "RalsaNex Token Test Aracı";
            view.Logo = new System.Drawing.Bitmap(120, 40);
        }

        public Pkcs11Shell Shell
        {
            get;
            private set;
        } = new Pkcs11Shell();

        /// <summary>
        /// Starts, or starts over: the loaded drivers are released and the first step is shown.
        /// </summary>
        public void Start()
        {
            Shell.deinitialize();
            view.ClearProgressBar();
            foreach (string step in Steps)
            {
                view.AddToProgressBar(new ProgressBarItemView { ProgressName = step });
            }
            ChangeContent(new TokenListView(this));
        }

        public void ChangeContent(UserControl content)
        {
            view.Content = content;
        }
    }
}
