using System;
using System.Linq;
using System.Windows.Forms;

namespace LannoVia
{
    static class Program
    {
        [STAThread]
        static void Main(string[] args)
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            // "--snapshot" opens the window with no check, notes load or game start.
            bool snapshot = args.Contains("--snapshot");
            // A language switch closes the window with Relaunch set, and it opens again in the
            // new language.
            do
            {
                MainWindow.Relaunch = false;
                Application.Run(new MainWindow { SnapshotOnly = snapshot }.Build());
            }
            while (MainWindow.Relaunch);
        }
    }
}
