/*
 * Starts the WinForms application with visual styles and runs Form1 as its main window.
 */
using System;
using System.Windows.Forms;

namespace HotFix
{
    static class Program
    {
        #region Main

        [STAThread]
        static void Main()
        {
            Application.EnableVisualStyles();
            Application.Run(new Form1());
        }

        #endregion
    }
}
