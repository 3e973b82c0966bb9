using System;
using System.Windows.Forms;

namespace EDSExport
{
    static class Program
    {
        /// <summary>
        /// The main entry point for the application.
        /// </summary>
        [STAThread]
        static void Main()
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            // Runs the message loop on the STA thread until the main form closes.
            Application.Run(new MainForm());
        }
    }
}
