using System;
using System.Windows;

namespace NorleRio
{
    /// <summary>
    /// The start: the account dialog first, then the main window for the session it returns.
    /// </summary>
    public class App : Application
    {
        [STAThread]
        public static void Main()
        {
            // Explicit shutdown while the dialog is open, so closing it does not end the
            // application before the main window exists.
            var app = new App { ShutdownMode = ShutdownMode.OnExplicitShutdown };
            var auth = new AuthWindow();
            // Closing or cancelling the dialog leaves ResultSession null and ends the program.
            if (auth.ShowDialog() != true || auth.ResultSession == null) return;

            // A stored licence is checked with the server before use; a refused one is removed.
            var lic = CryptoLicense.LoadLocalLicense();
            string verifyMsg;
            if (lic != null) CryptoLicense.VerifyOnline(lic, out verifyMsg);

            var main = new MainWindow(auth.ResultSession);
            app.MainWindow = main;
            app.ShutdownMode = ShutdownMode.OnMainWindowClose;
            app.Run(main);
        }
    }
}
