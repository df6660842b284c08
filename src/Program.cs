using System;
using System.Windows.Forms;

namespace SPARKPCSoftLoader
{
    static class Program
    {
        /// <summary>
        /// The main entry point for the application.
        /// Point d'entrée principal de l'application.
        /// </summary>
        [STAThread]
        static void Main()
        {
            // Visual styles must be enabled before Application.Run creates the first window.
            Application.EnableVisualStyles();
            // Both settings must be applied before the form is created;
            // SetCompatibleTextRenderingDefault throws once a window exists.
            Application.SetCompatibleTextRenderingDefault(false);
            Application.Run(new MainForm());
        }
    }
}
