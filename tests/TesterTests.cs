/*
 * Drives the Tester's Windows Forms UI through its real presenters, step by step. It fakes
 * installed software with registry uninstall entries and uses the shared SoftHSM token, or a fresh
 * expired one, for detection and signing. Each test builds and shows a MainForm. Assertions read
 * the visible text of whole control trees, so they check what the user would see. Dispose closes
 * the form and deletes every uninstall entry the test created.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using Microsoft.Win32;
using RalsaNex.Tester.Entities;
using RalsaNex.Tester.Presenters;
using RalsaNex.Tester.Views;
using Xunit;

namespace Security.Tests
{
    /// <summary>The Tester's steps through its real presenters and controls (needs an X display).</summary>
    [Collection("token")]
    public class TesterTests : IDisposable
    {
        /// <summary>
        /// Entries created under this key appear to the software check as installed programs.
        /// </summary>
        private const string Uninstall = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall";
        private readonly MainForm form;

        public TesterTests()
        {
            TestToken.Shared.Use();
            form = new MainForm();
            form.Show();
            // Processes the pending window messages so the form's initial content is in place
            // before a test inspects it.
            Application.DoEvents();
        }

        public void Dispose()
        {
            form.Close();
            form.Dispose();
            using (RegistryKey key = Registry.LocalMachine.CreateSubKey(Uninstall))
            {
                // Deletes every subkey that Install created, matching the prefix
                // case-insensitively, so registry state never leaks into the next test.
                foreach (string name in key.GetSubKeyNames().Where(n => n.StartsWith("Test-", StringComparison.OrdinalIgnoreCase)))
                {
                    key.DeleteSubKeyTree(name);
                }
            }
        }

        private MainPresenter Main
        {
            get { return (MainPresenter)form.Presenter; }
        }

        private static void Install(string name)
        {
            using (RegistryKey key = Registry.LocalMachine.CreateSubKey(Uninstall + @"\Test-" + name))
            {
                key.SetValue("DisplayName", name);
                key.SetValue("Publisher", "Test");
                key.SetValue("DisplayVersion", "1.0");
            }
        }

        private static Product Token(string driver)
        {
            return new Product { Name = "Test token", DriverLibraryName = driver, Software = new SafeNetAuthenticationClientSoftware() };
        }

        private static string Texts(Control control)
        {
            // Concatenates, depth-first, the text of a control and of all its descendants, one per
            // line, so a Contains check finds text anywhere in the view.
            return control.Text + "\n" + string.Join("\n", control.Controls.Cast<Control>().Select(Texts));
        }

        private static IEnumerable<Control> All(Control control)
        {
            // Returns every descendant in pre-order, each child followed by its own subtree; the
            // control itself is not included.
            return control.Controls.Cast<Control>().SelectMany(c => new[] { c }.Concat(All(c)));
        }

        [Fact]
        public void MainWindow_HasTitleLogoAndOneProgressItemPerStep_AlsoAfterStartingOver()
        {
            Assert.Equal("RalsaNex Token Test Aracı", form.Title);
            Assert.NotNull(form.Logo);
            // Starting over must rebuild the progress bar without duplicates: one item per entry
            // in Steps, and the flow returns to the product list.
            Main.Start();
            Assert.Equal(MainPresenter.Steps.Length, All(form).OfType<ProgressBarItemView>().Count());
            Assert.IsType<TokenListView>(form.Content);
        }

        [Fact]
        public void ChoosingAProduct_KeepsItAndOpensTheSoftwareCheck()
        {
            TokenListView view = (TokenListView)form.Content;
            Product product = view.Presenter.GetAllProducts().First();
            view.Presenter.SelectProduct(product);

            // The chosen product is kept on the list view even though the form has moved on to the
            // software check.
            Assert.Same(product, view.Product);
            Assert.IsType<SistemYazilimTestView>(form.Content);
            Assert.Contains("SafeNet Authentication Client", Texts(form.Content));
        }

        [Theory]
        [InlineData("SafeNet Authentication Client 10.8")]
        [InlineData("eToken PKI Client 5.1")]
        public void SoftwareCheck_PassesWhenFoundInTheRegistry(string safeNetName)
        {
            Install(safeNetName);
            Install("Java 8 Update 401");
            SistemYazilimTestView view = new SistemYazilimTestView(Main, Token(TestToken.Driver));
            Main.ChangeContent(view);
            view.Presenter.Check();

            Assert.True(view.Presenter.IsChecked);
            Assert.True(view.Presenter.IsPassed);
            string shown = Texts(view);
            // The expected texts come from software objects marked valid, so the test stays in
            // step with the messages the check itself produces.
            foreach (SistemYazilimTestSoftware found in new SistemYazilimTestSoftware[] { new SafeNetAuthenticationClientSoftware { IsValid = true }, new JavaSoftware { IsValid = true } })
            {
                Assert.Contains(found.Message, shown);
                Assert.Contains(found.Detail, shown);
            }
            // A passing check waits on the same view; only the continue button moves the flow to
            // token detection.
            Assert.Same(view, form.Content);
            All(view).OfType<Button>().Single(b => b.Text == "Devam Et").PerformClick();
            Assert.IsType<TokenAlgilamaView>(form.Content);
        }

        [Fact]
        public void SoftwareCheck_FailsWithMessageDetailAndLinkWhenJavaIsMissing()
        {
            Install("SafeNet Authentication Client 10.8");
            SistemYazilimTestView view = new SistemYazilimTestView(Main, Token(TestToken.Driver));
            Main.ChangeContent(view);
            view.Presenter.Check();

            Assert.True(view.Presenter.IsChecked);
            Assert.False(view.Presenter.IsPassed);
            string shown = Texts(view);
            JavaSoftware java = new JavaSoftware();
            Assert.Contains(java.Message, shown);
            Assert.Contains(java.Detail, shown);
            Assert.Contains(java.URL.Text, shown);
            Assert.Same(view, form.Content);
            // On failure the link to the missing software is shown and the continue button is
            // hidden, so the user cannot move on.
            Assert.False(All(view).OfType<Button>().Single(b => b.Text == "Devam Et").Visible);
        }

        [Fact]
        public void TokenDetection_FindsTheToken_OrShowsTheDriverError_AndCanBeRetried()
        {
            TokenAlgilamaView failing = new TokenAlgilamaView(Main, Token("notadriver.dll"));
            Main.ChangeContent(failing);
            // A driver that cannot be loaded leaves IsThereAToken false and shows the driver name.
            // Calling Detect again must also fail and keep this view rather than move on.
            failing.Presenter.Detect();
            Assert.False(failing.Presenter.IsThereAToken);
            Assert.Contains("notadriver.dll", Texts(failing));
            failing.Presenter.Detect();
            Assert.Same(failing, form.Content);

            TokenAlgilamaView view = new TokenAlgilamaView(Main, Token(TestToken.Driver));
            Main.ChangeContent(view);
            view.Presenter.Detect();
            Assert.True(view.Presenter.IsThereAToken);
            Assert.IsType<SertifikaSecimView>(form.Content);
        }

        [Fact]
        public void CertificateChoice_ChoosesTheOnlyCertificateAtOnce()
        {
            // The certificate view lists what the shell has already loaded, so the driver is added
            // first.
            Main.Shell.addModule(TestToken.Driver);
            SertifikaSecimView view = new SertifikaSecimView(Main);
            Main.ChangeContent(view);
            // Lets the view's load-time handling run; with only one certificate on the token it is
            // selected at once and the flow moves to sample signing.
            Application.DoEvents();

            Assert.NotNull(view.SelectedCertificate);
            Assert.IsType<OrnekImzalamaView>(form.Content);
        }

        private OrnekImzalamaView SampleSigning(string pin)
        {
            Main.Shell.addModule(TestToken.Driver);
            OrnekImzalamaView view = new OrnekImzalamaView(Main, (DorlaRex.Pkcs11.Certificate)Main.Shell.getCertificates()[0]);
            Main.ChangeContent(view);
            // The signing view has exactly one text box, the PIN field; Single throws if another
            // one is added.
            All(view).OfType<TextBox>().Single().Text = pin;
            view.Presenter.OrnekImzalamaBaslat();
            return view;
        }

        [Fact]
        public void SampleSigning_RightPin_AllChecksPass()
        {
            OrnekImzalamaView view = SampleSigning(TestToken.Pin);
            string shown = Texts(view);
            // Any failed check in the signing report is marked with ✘, so its absence means every
            // check passed.
            Assert.DoesNotContain("✘", shown);
            Assert.Contains(new GecerlilikSuresiOrnekImzalamaTestItem { State = true }.MessageTitle, shown);
        }

        [Fact]
        public void SampleSigning_WrongPin_IsReported_AndCanBeRunAgain()
        {
            OrnekImzalamaView view = SampleSigning("000000");
            Assert.Contains("✘ Karta giriş (PIN)", Texts(view));
            Assert.Contains("pkcs11-04", Texts(view));

            // Rerunning on the same view with the right PIN must clear the earlier failure.
            All(view).OfType<TextBox>().Single().Text = TestToken.Pin;
            view.Presenter.OrnekImzalamaBaslat();
            Assert.DoesNotContain("✘", Texts(view));
        }

        [Fact]
        public void SampleSigning_ExpiredCertificate_ReportsTheValidityPeriod()
        {
            // The driver is unloaded first so that SampleSigning loads it again and reads the
            // expired token's configuration.
            Main.Shell.deinitialize();
            new TestToken(expired: true).Use();
            try
            {
                OrnekImzalamaView view = SampleSigning(TestToken.Pin);
                string shown = Texts(view);
                Assert.Contains("✘ Geçerlilik Süresi", shown);
                Assert.Contains(new GecerlilikSuresiOrnekImzalamaTestItem { State = false }.Message, shown);
            }
            finally
            {
                // Unloads the expired token and points SoftHSM back at the shared one, so the next
                // test's constructor and driver load see the usual token.
                Main.Shell.deinitialize();
                TestToken.Shared.Use();
            }
        }
    }
}
