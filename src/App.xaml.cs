/*
 * Starts the app by reading the command-line flags, hooking three global error sources (the UI
 * dispatcher, the app domain and unobserved tasks), logging an environment banner and then handing
 * off to the base startup. All three handlers write to AppLogger, so its log path is what the
 * error dialogs show. In self-test mode the handlers skip dialogs so a run never waits on the
 * user.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows;
using System.Threading.Tasks;
using System.Windows.Threading;
using WinFixCleanPortable.Helpers;

namespace WinFixCleanPortable
{
    public partial class App : Application
    {
        /// <summary>
        /// Set once in OnStartup before any handler can run, so the handlers always see the final
        /// value.
        /// </summary>
        public static bool IsSelfTest { get; private set; }

        protected override void OnStartup(StartupEventArgs e)
        {
            // Matches the flag anywhere in the argument list, ignoring case, so "--SELFTEST" also
            // enables it.
            IsSelfTest = e.Args.Any(a => a.Equals("--selftest", StringComparison.OrdinalIgnoreCase));

            // Wire up global unhandled exception handlers
            DispatcherUnhandledException += OnDispatcherUnhandledException;
            // These handlers only log and report; they cannot keep a failing process alive.
            AppDomain.CurrentDomain.UnhandledException += OnDomainUnhandledException;
            TaskScheduler.UnobservedTaskException += OnUnobservedTaskException;

            AppLogger.LogInfo("============================================================");
            AppLogger.LogInfo("VelremexFixer (WinFix & Clean Portable) v1.5.0 Starting..." +
                              (IsSelfTest ? " [SELFTEST MODE]" : ""));
            AppLogger.LogInfo($"OS: {FormatHelper.GetWindowsFriendlyName()} | 64-bit OS: {Environment.Is64BitOperatingSystem}");
            AppLogger.LogInfo($".NET Runtime: {Environment.Version} | Admin Mode: {FormatHelper.IsRunningAsAdministrator()}");
            AppLogger.LogInfo($"Executable: {Environment.ProcessPath}");
            AppLogger.LogInfo($"Log Path: {AppLogger.LogFilePath}");

            // Runs after the handlers are attached, so errors raised while building the StartupUri
            // window are already logged.
            base.OnStartup(e);
        }

        protected override void OnExit(ExitEventArgs e)
        {
            AppLogger.LogInfo($"Application exiting normally (ExitCode={e.ApplicationExitCode}).");
            base.OnExit(e);
        }

        private void OnDispatcherUnhandledException(object sender, DispatcherUnhandledExceptionEventArgs e)
        {
            AppLogger.LogError("UI Unhandled Exception", e.Exception);
            // Marking it handled keeps the dispatcher running after the dialog instead of ending
            // the process.
            e.Handled = true;

            if (IsSelfTest)
            {
                AppLogger.LogInfo("SELFTEST RESULT: FAIL (unhandled UI exception)");
                // Exit code 2 lets a script tell a self-test failure apart from a normal exit;
                // OnExit logs this code.
                Shutdown(2);
                return;
            }

            MessageBox.Show(
                $"An unexpected error occurred:\n\n{e.Exception.Message}\n\n" +
                $"Full crash details have been saved to:\n{AppLogger.LogFilePath}",
                "VelremexFixer — Error Log Saved",
                MessageBoxButton.OK,
                MessageBoxImage.Error);
        }

        private void OnDomainUnhandledException(object sender, UnhandledExceptionEventArgs e)
        {
            // ExceptionObject can be a non-Exception object, and then nothing is logged.
            if (e.ExceptionObject is Exception ex)
            {
                AppLogger.LogError("Fatal Domain Unhandled Exception", ex);
                if (IsSelfTest) return;
                MessageBox.Show(
                    $"A fatal error occurred during startup or execution:\n\n{ex.Message}\n\n" +
                    $"Full diagnostic log saved to:\n{AppLogger.LogFilePath}",
                    "VelremexFixer — Crash Report",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
            }
        }

        private void OnUnobservedTaskException(object? sender, UnobservedTaskExceptionEventArgs e)
        {
            AppLogger.LogError("Background Task Exception", e.Exception);
            // Marks the task exception as observed once it is logged.
            e.SetObserved();
        }
    }
}
