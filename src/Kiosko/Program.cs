/*
 * Starts the kiosk window once per app name, taken from the first argument or defaulting to
 * "renvania".
 */
using System;
using System.Threading;
using System.Windows.Forms;

namespace Kiosko
{
    static class Program
    {
        [STAThread]
        static void Main(string[] args)
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);

            string appname = ((args != null) && (args.Length != 0)) ? args[0] : "renvania";

            bool createdNew;
            // The mutex name includes the app name, so kiosks with different names can run side by
            // side.
            Mutex mutex = new Mutex(true, "pelnotro.kiosko." + appname, out createdNew);
            if (!createdNew)
            {
                MessageBox.Show("Another instance of Pelnotro Kiosko is already running.");
                return;
            }

            Application.Run(new Kiosko(appname));
            GC.KeepAlive(mutex);
        }
    }
}
