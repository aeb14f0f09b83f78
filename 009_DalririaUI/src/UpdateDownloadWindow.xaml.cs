/*
 * Runs one installer download on a background task and shows its outcome in the window. The
 * constructor subscribes three handlers to the static download events of the updater utilities and
 * starts the first attempt. Those handlers may fire off the UI thread, so each one posts its
 * changes through the captured dispatcher. The flags hold the last outcome and decide whether the
 * main button launches the installer or retries. Closing cancels a running attempt and detaches
 * every handler.
 */
using Dalriria.Core;
using Dalriria.Core.Messenger;
using System;
using System.ComponentModel;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;

namespace Dalriria.UI
{
    /// <summary>
    /// Interaction logic for UpdateDownloadWindow.xaml
    /// </summary>
    public partial class UpdateDownloadWindow : Window
    {
        private string _installerURL;
        private string _installerName;
        private string _installerHash;
        /// <summary>
        /// Only downloadCompleted and downloadFailed are read, by Install_Click. While both are
        /// false, as during a download, that button does nothing.
        /// </summary>
        private bool downloading = true;
        private bool downloadCompleted = false;
        private bool downloadFailed = false;
        /// <summary>
        /// Captured in the constructor on the UI thread, so background callbacks can reach the
        /// controls through it.
        /// </summary>
        private Dispatcher _dispatcher;
        private Task task;
        private CancellationTokenSource ts;
        private CancellationToken ct;

        public UpdateDownloadWindow(string installerURL, string installerName, string installerHash)
        {
            InitializeComponent();
            Closing += Window_Closing;
            _dispatcher = Dispatcher.CurrentDispatcher;
            this.DataContext = this;

            this.WindowStartupLocation = WindowStartupLocation.CenterScreen;

            _installerURL = installerURL;
            _installerName = installerName;
            _installerHash = installerHash;


            // These events are static, so the subscriptions stay in place after the window closes
            // unless Window_Closing removes them.
            Dalriria.Updater.Utils.DownloadFailed += DownloadFailed;
            Dalriria.Updater.Utils.DownloadSuccessfull += DownloadSuccessfull;
            Dalriria.Updater.Utils.DownloadProgress += DownloadProgress;

            DownloadInstaller();
        }
        private void DownloadInstaller()
        {
            txtMessage.Text = "Downloading update…";
            btnInstall.Content = "Install Update";
            btnInstall.IsEnabled = false;
            btnInstall.Visibility = Visibility.Hidden;
            btnCancel.Visibility = Visibility.Visible;
            pbDownload.Value = 0;
            pbDownload.IsIndeterminate = false;
            // Each attempt gets its own source and token, and Window_Closing cancels only the
            // latest one.
            ts = new CancellationTokenSource();
            ct = ts.Token;
            // The token goes both to StartNew, which skips the body if cancellation came first,
            // and to the download call itself.
            task = Task.Factory.StartNew(() =>
            {
                Dalriria.Updater.Utils.DownloadInstaller(_installerURL, _installerName, _installerHash, ct);
            },ct);
        }

        private void DownloadFailed(object sender, string e)
        {

            Console.WriteLine(e);
            _dispatcher.BeginInvoke(new Action(() =>
            {
                downloading = false;
                downloadCompleted = false;
                downloadFailed = true;
                txtMessage.Text = "Downloading Failed";
                btnInstall.Content = "Retry";
                btnInstall.IsEnabled = true;
                btnInstall.Visibility = Visibility.Visible;
                btnCancel.Visibility = Visibility.Hidden;
                pbDownload.Value = 100;
                pbDownload.IsIndeterminate = false;
            }));
        }

        private void DownloadSuccessfull(object sender, string e)
        {
            Console.WriteLine(e);
            _dispatcher.BeginInvoke(new Action(() =>
            {
                downloading = false;
                downloadCompleted = true;
                downloadFailed = false;
                btnInstall.Content = "Install Update";
                btnInstall.IsEnabled = true;
                txtMessage.Text = "Ready to Install";
                btnInstall.Visibility = Visibility.Visible;
                btnCancel.Visibility = Visibility.Hidden;
                pbDownload.Value = 100;
                pbDownload.IsIndeterminate = false;
            }));
        }

        private void DownloadProgress(object sender, string e)
        {
            _dispatcher.BeginInvoke(new Action(() =>
            {
                downloading = true;
                // The progress text is parsed as a number: "42" sets the bar to 42, and any
                // negative value switches the bar to indeterminate mode.
                pbDownload.Value = Convert.ToDouble(e);
                pbDownload.IsIndeterminate = Convert.ToDouble(e) < 0;
            }));
        }

        private void Install_Click(object sender, RoutedEventArgs e)
        {
            // After success, the installer name goes to the manager in a launch message and the
            // window closes. After failure, the same button starts a new attempt.
            if (downloadCompleted)
            {
                JSMessage jsm = new JSMessage(JSMessageNames.LaunchInstaller, _installerName);
                SYVAVOManager.Shared.UIMessageHandler(jsm);
                this.Close();
            }else if (downloadFailed)
            {
                DownloadInstaller();
            }
        }

        private void Cancel_Click(object sender, RoutedEventArgs e)
        {
            this.Close();
        }

        private void Window_Closing(object sender, CancelEventArgs e)
        {
            // Cancellation is requested only while the attempt is still running; a finished task
            // needs nothing.
            if (task != null && !task.IsCompleted)
            {
                ts.Cancel();
            }
            // Removing the static handlers keeps the updater from holding this window and stops
            // late callbacks from touching its controls.
            Closing -= Window_Closing;
            Dalriria.Updater.Utils.DownloadFailed -= DownloadFailed;
            Dalriria.Updater.Utils.DownloadSuccessfull -= DownloadSuccessfull;
            Dalriria.Updater.Utils.DownloadProgress -= DownloadProgress;
        }
    }
}
