/*
 * Starts the application in one of two modes. With a --selftest argument it runs the core
 * self-test without any window, writes its log next to the app logs, and exits with 0 on pass, 1
 * on fail or 2 on a crash. Otherwise it logs unhandled UI exceptions, records whether this process
 * created the named mutex, and shows the main window.
 */
using System.Linq;
using System.Windows;

namespace TalreLia
{
    /// <summary>
    /// Interaction logic for App.xaml
    /// </summary>
    public partial class App : Application
    {
        private static System.Threading.Mutex? _appMutex;
        public static bool IsFirstInstance { get; private set; } = true;

        protected override void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);

            if (e.Args.Any(a => a.Equals("--selftest", StringComparison.OrdinalIgnoreCase)))
            {
                // No window opens in this mode, so the app stays alive until Shutdown(code) is
                // called explicitly.
                ShutdownMode = ShutdownMode.OnExplicitShutdown;
                string logPath = System.IO.Path.Combine(AppLog.Dir, "selftest.txt");
                int code;
                try
                {
                    // The self-test runs on a pool thread and is waited on synchronously, so the
                    // UI thread blocks without its continuations needing the dispatcher, whose loop
                    // this wait holds up.
                    bool ok = Task.Run(() => Core.SelfTest.RunAsync(AppContext.BaseDirectory, logPath)).GetAwaiter().GetResult();
                    code = ok ? 0 : 1;
                }
                catch (Exception ex)
                {
                    AppLog.Write("Selftest crash: " + ex);
                    code = 2;
                }
                Shutdown(code);
                return;
            }

            bool showingError = false;
            DispatcherUnhandledException += (_, args) =>
            {
                AppLog.Write("Unhandled: " + args.Exception);
                args.Handled = true;
                // The message box runs a nested message loop, so an exception raised meanwhile
                // re-enters here; the flag keeps boxes from stacking.
                if (showingError) return;
                showingError = true;
                try { MessageBox.Show("Đã xảy ra lỗi không mong muốn.", "SELVEZO Face Blur", MessageBoxButton.OK, MessageBoxImage.Error); }
                finally { showingError = false; }
            };

            // createdNew is false when another process already holds this name; the static field
            // keeps the mutex referenced for the process lifetime.
            _appMutex = new System.Threading.Mutex(false, @"TalreLia_AppMutex", out bool createdNew);
            IsFirstInstance = createdNew;

            var window = new MainWindow();
            MainWindow = window;
            window.Show();
        }
    }
}
