using System;
using System.Windows.Forms;

namespace SensoWin
{
    static class Program
    {
        /// <summary>
        /// Opens the main window, titled with the application title of the branding texts.
        /// </summary>
        [STAThread]
        static void Main()
        {
            Application.EnableVisualStyles();
            Application.Run(new Form { Text = Manufacturer.KEY_APPLICATION_TITLE });
        }
    }
}
