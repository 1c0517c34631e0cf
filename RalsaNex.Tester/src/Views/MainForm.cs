/*
 * Builds the application window: a header with title, logo and restart button, a strip of step
 * names, and a panel that holds one step view at a time. MainPresenter receives the form as its
 * view and drives it through Title, Logo, Content and the progress-bar methods.
 */
using System.Drawing;
using System.Windows.Forms;
using RalsaNex.Tester.Presenters;
using RalsaNex.Tester.Presenters.Interfaces;
using RalsaNex.Tester.Views.Interfaces;

namespace RalsaNex.Tester.Views
{
    /// <summary>
    /// The main window: title, logo, the progress bar of steps and the content area.
    /// </summary>
    public class MainForm : Form, IMainView
    {
        private readonly Label titleLabel = new Label { Dock = DockStyle.Fill, Font = new Font(FontFamily.GenericSansSerif, 14, FontStyle.Bold), TextAlign = ContentAlignment.MiddleLeft };
        private readonly PictureBox logo = new PictureBox { Dock = DockStyle.Left, Width = 130, SizeMode = PictureBoxSizeMode.CenterImage };
        private readonly FlowLayoutPanel progressBar = new FlowLayoutPanel { Dock = DockStyle.Top, Height = 30 };
        private readonly Panel contentArea = new Panel { Dock = DockStyle.Fill };
        private readonly MainPresenter presenter;

        public MainForm()
        {
            ClientSize = new Size(640, 480);
            // Controls added later are docked first. The fill panel is therefore added first so it
            // takes the space left over, and the header, added last, sits above the progress
            // strip.
            Controls.Add(contentArea);
            Controls.Add(progressBar);
            Panel header = new Panel { Dock = DockStyle.Top, Height = 50 };
            header.Controls.Add(titleLabel);
            header.Controls.Add(logo);
            Button restart = new Button { Text = "Baştan Başla", Dock = DockStyle.Right, Width = 110 };
            header.Controls.Add(restart);
            Controls.Add(header);
            presenter = new MainPresenter(this);
            // Restart calls Start again on the same presenter and the same shell.
            restart.Click += (sender, e) => presenter.Start();
            // The token shell is released when the window closes.
            FormClosed += (sender, e) => presenter.Shell.deinitialize();
            // Start runs once every control exists, and before Application.Run shows the form.
            presenter.Start();
        }

        public IMainPresenter Presenter
        {
            get
            {
                return presenter;
            }
        }

        public string Title
        {
            get
            {
                return Text;
            }
            set
            {
                Text = value;
                titleLabel.Text = value;
            }
        }

        public Image Logo
        {
            get
            {
                return logo.Image;
            }
            set
            {
                logo.Image = value;
            }
        }

        public UserControl Content
        {
            get
            {
                // Only the first child counts; the setter always leaves exactly one child.
                return contentArea.Controls.Count == 0 ? null : (UserControl)contentArea.Controls[0];
            }
            set
            {
                contentArea.Controls.Clear();
                contentArea.Controls.Add(value);
            }
        }

        public void AddToProgressBar(IProgressBarItemView item)
        {
            // Items must be Controls, such as ProgressBarItemView, or the cast throws.
            progressBar.Controls.Add((Control)item);
        }

        public void ClearProgressBar()
        {
            progressBar.Controls.Clear();
        }
    }
}
