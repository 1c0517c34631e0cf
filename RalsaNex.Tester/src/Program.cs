/*
 * Starts the Windows Forms application on a single-threaded apartment and runs MainForm until the
 * window closes.
 */
using System;
using System.Windows.Forms;
using RalsaNex.Tester.Views;

namespace RalsaNex.Tester
{
    public static class Program
    {
        [STAThread]
        public static void Main()
        {
            Application.EnableVisualStyles();
            Application.Run(new MainForm());
        }
    }
}
