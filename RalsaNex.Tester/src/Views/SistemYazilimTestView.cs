/*
 * Draws the software check. Before checking, it lists the required names. After checking, it shows
 * each item's result and detail, with a download link for any missing one. The presenter sets
 * IsChecked and IsPassed, which control this layout and whether the continue button is visible.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Windows.Forms;
using RalsaNex.Tester.Entities;
using RalsaNex.Tester.Models;
using RalsaNex.Tester.Presenters;
using RalsaNex.Tester.Views.Interfaces;
using RalsaNex.Utilities;

namespace RalsaNex.Tester.Views
{
    /// <summary>
    /// System software check: a line per required software, with its download link when missing.
    /// </summary>
    public class SistemYazilimTestView : StepView, ISistemYazilimTestView
    {
        private readonly Button next;
        private bool isPassed;

        public SistemYazilimTestView(MainPresenter main, Product product) : base("Sistem yazılımları kontrolü")
        {
            Presenter = new SistemYazilimTestPresenter(this, new SistemYazilimTestListModel(product, new RegistryModel()), main, product);
            // Added first, so in the right-to-left button row it sits rightmost. It stays hidden
            // until a check passes.
            next = AddButton("Devam Et", Presenter.Continue);
            next.Visible = false;
            AddButton("Kontrol Et", Presenter.Check);
            // IsChecked is still false here, so only the names are drawn.
            Presenter.LoadSoftwares();
        }

        public SistemYazilimTestPresenter Presenter
        {
            get;
            private set;
        }

        /// <summary>
        /// Shows the button that goes on to the token detection when the check passed.
        /// </summary>
        public bool IsPassed
        {
            get
            {
                return isPassed;
            }
            set
            {
                isPassed = value;
                next.Visible = value;
            }
        }

        public bool IsChecked
        {
            get;
            set;
        }

        public ICollection<SistemYazilimTestSoftware> Softwares
        {
            set
            {
                // Every assignment rebuilds the whole body from scratch.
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
                        // The address travels in Tag and is opened when the link is clicked.
                        LinkLabel link = new LinkLabel { Text = software.URL.Text, AutoSize = true, Tag = software.URL.Address };
                        link.LinkClicked += (sender, e) => Open((string)link.Tag);
                        Body.Controls.Add(link);
                    }
                }
            }
        }

        /// <summary>
        /// Opens a download address in the machine's browser; a failure is shown and logged.
        /// </summary>
        private void Open(string address)
        {
            try
            {
                // The address is handed to Process.Start as given. When no program can be started
                // for it, the error is shown in the step's message line and logged.
                Process.Start(address);
            }
            catch (Win32Exception e)
            {
                Message = address + " açılamadı: " + e.Message;
                Logger.Log("errors", address + " " + e.Message);
            }
        }
    }
}
