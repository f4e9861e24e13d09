using System;
using System.Windows.Forms;

namespace CVTray
{
    static class Program
    {
        [STAThread]
        static void Main()
        {
            Application.EnableVisualStyles();
            using (var icon = new CVTrayIcon())
            {
                icon.Display();
                // Runs until the menu's Exit calls Application.Exit.
                Application.Run();
            }
        }
    }
}
