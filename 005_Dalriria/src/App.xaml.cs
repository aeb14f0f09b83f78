/*
 * Starts error reporting when the WPF application starts and stops it on exit, sending exceptions
 * from the UI dispatcher, the app domain and unobserved tasks to SentryHelper.TrackException.
 */
using System;
using System.Security;
using System.Windows;
using System.Threading.Tasks;
using Dalriria.Core.Helpers;
using System.Windows.Threading;
using System.Runtime.ExceptionServices;

namespace Dalriria
{
    public partial class App
    {
        /// <summary>
        /// Handle returned by SentryHelper.InitializeSentry, which OnExit disposes.
        /// </summary>
        private IDisposable _sentry;

        public App()
        {
            // App.xaml is built as a page (Program.Main is the entry point), so nothing else loads
            // its resources.
            InitializeComponent();
        }

        protected override async void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);

            _sentry = SentryHelper.InitializeSentry();
            DispatcherUnhandledException += new System.Windows.Threading.DispatcherUnhandledExceptionEventHandler(App_DispatcherUnhandledException);

            AppDomain.CurrentDomain.UnhandledException += CurrentDomain_UnhandledException;
            TaskScheduler.UnobservedTaskException += TaskScheduler_UnobservedTaskException;
        }

        private void App_DispatcherUnhandledException(object sender, DispatcherUnhandledExceptionEventArgs e)
        {
            // e.Handled is left unset, so WPF still treats the exception as unhandled after it is
            // tracked.
            SentryHelper.TrackException(e.Exception);
        }

        [HandleProcessCorruptedStateExceptions, System.Security.SecurityCritical]
        void CurrentDomain_UnhandledException(object sender, UnhandledExceptionEventArgs e)
        {
            // ExceptionObject need not be an Exception, in which case the cast yields null and
            // null is passed on.
            SentryHelper.TrackException(e.ExceptionObject as Exception);
        }

        void TaskScheduler_UnobservedTaskException(object sender, UnobservedTaskExceptionEventArgs e)
        {
            SentryHelper.TrackException(e.Exception);
            // Marking the exception observed keeps the runtime from treating it as unobserved
            // later.
            e.SetObserved();
        }

        protected override void OnExit(ExitEventArgs e)
        {
            _sentry?.Dispose();
            base.OnExit(e);
        }
    }
}
