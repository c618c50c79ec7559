using System;
using System.Windows.Forms;

namespace DZRUpdater
{
    static class Program
    {
        /// <summary>
        /// Creates the update manager and the main window, joins the two and runs the window.
        /// </summary>
        [STAThread]
        static void Main()
        {
            Application.EnableVisualStyles();
            using (UpdateManager manager = new UpdateManager())
            {
                MainForm form = new MainForm(manager);
                manager.SetForm(form);
                Application.Run(form);
            }
        }
    }
}
