/*
 * Shows the sample-signing step: a masked PIN box, a sign button wired to the presenter, and a
 * result list that is redrawn from the items the presenter reports.
 */
using System.Collections.Generic;
using System.Windows.Forms;
using DorlaRex.Pkcs11;
using RalsaNex.Tester.Entities;
using RalsaNex.Tester.Entities.Interfaces;
using RalsaNex.Tester.Presenters;
using RalsaNex.Tester.Views.Interfaces;

namespace RalsaNex.Tester.Views
{
    /// <summary>
    /// Sample signing: the PIN, then one line per check.
    /// </summary>
    public class OrnekImzalamaView : StepView, IOrnekImzalamaView
    {
        private readonly TextBox pin = new TextBox { UseSystemPasswordChar = true, Width = 160 };
        private readonly FlowLayoutPanel results = new FlowLayoutPanel { FlowDirection = FlowDirection.TopDown, AutoSize = true, WrapContents = false };

        public OrnekImzalamaView(MainPresenter main, Certificate certificate) : base("Örnek imzalama")
        {
            // The presenter must exist before AddButton, because the method group
            // Presenter.OrnekImzalamaBaslat is bound to that instance there.
            Presenter = new OrnekImzalamaPresenter(this, main, certificate);
            AddLine("Token PIN:");
            Body.Controls.Add(pin);
            Body.Controls.Add(results);
            AddButton("İmzala", Presenter.OrnekImzalamaBaslat);
        }

        public OrnekImzalamaPresenter Presenter
        {
            get;
            private set;
        }

        public string Pin
        {
            get
            {
                return pin.Text;
            }
        }

        public List<IOrnekImzalamaTestItem> Results
        {
            set
            {
                // Each assignment replaces the previous results rather than appending to them.
                results.Controls.Clear();
                foreach (IOrnekImzalamaTestItem item in value)
                {
                    results.Controls.Add(new Label { Text = (item.State ? "✔ " : "✘ ") + item.Title, AutoSize = true });
                    // The validity item also gets its own bold title and an explanation below its
                    // check line.
                    GecerlilikSuresiOrnekImzalamaTestItem validity = item as GecerlilikSuresiOrnekImzalamaTestItem;
                    if (validity != null)
                    {
                        results.Controls.Add(new Label { Text = validity.MessageTitle, AutoSize = true, Font = new System.Drawing.Font(Font, System.Drawing.FontStyle.Bold) });
                        // A maximum width of 560 with height 0 makes the auto-sized label wrap
                        // long text instead of growing wider.
                        results.Controls.Add(new Label { Text = validity.Message, AutoSize = true, MaximumSize = new System.Drawing.Size(560, 0) });
                    }
                }
            }
        }
    }
}
