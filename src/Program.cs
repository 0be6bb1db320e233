/*
 * Runs the main form with visual styles, passing the first command-line argument, or null when
 * there is none.
 */
using System;
using System.Windows.Forms;

namespace SimplePad
{
    internal static class Program
    {
        [STAThread]
        private static void Main(string[] args)
        {
            Application.EnableVisualStyles();
            Application.Run(new MainForm(args.Length > 0 ? args[0] : null));
        }
    }
}
