/*
 * Parses the launch arguments, shows the splash screen and builds the main window, starting the
 * render process only after the window has loaded.
 */
using System;
using System.Windows.Forms;
using KDKTCourseLiving.BLL;
using KDKTCourseLiving.Utils;
using Sentry;

namespace ZxLauncher
{
    public static class Program
    {
        [STAThread]
        public static void Main(string[] args)
        {
            Argument.SetParameter(string.Join(" ", args));
            Application.Run(Start());
        }

        public static MainWindow Start()
        {
            SentrySdk.Init();
            SplashScreen.Show();
            var mainWindow = new MainWindow("ZxLauncherMain");
            // Waiting for Load means the window handle exists, which BeginInvoke needs to post
            // each render-process line to the UI thread.
            mainWindow.Load += (s, e) => BrowserClientManager.Start(msg => mainWindow.BeginInvoke(new Action(() => mainWindow.OnCopyData(msg))));
            return mainWindow;
        }
    }
}
