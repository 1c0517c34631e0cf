using System.Collections.Generic;
using System.Diagnostics;
using System.Windows.Forms;
using RalsaNex.Tester.Entities;
using RalsaNex.Tester.Models;
using RalsaNex.Tester.Presenters;
using RalsaNex.Tester.Views.Interfaces;

namespace RalsaNex.Tester.Views
{
    /// <summary>System software check: a line per required software, with its download link when missing.</summary>
    public class SistemYazilimTestView : StepView, ISistemYazilimTestView
    {
        public SistemYazilimTestView(MainPresenter main, Product product) : base("Sistem yazılımları kontrolü")
        {
            Presenter = new SistemYazilimTestPresenter(this, new SistemYazilimTestListModel(product, new RegistryModel()), main, product);
            AddButton("Kontrol Et", Presenter.Check);
            Presenter.LoadSoftwares();
        }

        public SistemYazilimTestPresenter Presenter { get; private set; }

        public bool IsPassed { get; set; }

        public bool IsChecked { get; set; }

        public ICollection<SistemYazilimTestSoftware> Softwares
        {
            set
            {
                Body.Controls.Clear();
                foreach (SistemYazilimTestSoftware software in value)
                {
                    if (!IsChecked)
                    {
                        AddLine(software.Name);
                        continue;
                    }
                    AddLine(software.Message).Font = new System.Drawing.Font(Font, System.Drawing.FontStyle.Bold);
                    AddLine(software.Detail);
                    if (!software.IsValid)
                    {
                        LinkLabel link = new LinkLabel { Text = software.URL.Text, AutoSize = true, Tag = software.URL.Address };
                        link.LinkClicked += (sender, e) => Process.Start((string)link.Tag);
                        Body.Controls.Add(link);
                    }
                }
            }
        }
    }
}
