/*
 * Runs a WPF window that asks the user to confirm their email address and sends each choice as a
 * JSMessage through MessageManager.Shared. ShowMe stores a source string, and closing the window
 * only hides it. Resend and Continue show a loader until ResendMailDone or
 * UserInformationRefreshed is called back on this window. Status messages stay up for two seconds
 * and are then hidden through the Dispatcher, because the Task.Delay continuation may run off the
 * UI thread.
 */
using Dalriria.Core.Helpers;
using Dalriria.Core.Messenger;
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Input;
using System.Windows.Threading;

namespace Dalriria.UI
{
    /// <summary>
    /// Interaction logic for VerificationEmailWindow.xaml
    /// </summary>
    public partial class VerificationEmailWindow : Window
    {
        private DispatcherTimer timer1;
        private string _source;
        private bool _continueClicked;
        public VerificationEmailWindow()
        {
            InitializeComponent();
        }

        public void ShowMe(string source)
        {
            this._source = source;
            this.Show();
        }

        /// <summary>
        /// Cancels the close so the same instance is only hidden and can be shown again, and clears
        /// the first-run flag on the way.
        /// </summary>
        private void Window_Closing(object sender, CancelEventArgs e)
        {
            if ((bool)UserData.GetSettingsForKey("FirstRun"))
            {
                UserData.SetSettingsForKey("FirstRun", false);
            }
            this.Visibility = Visibility.Hidden;
            _source = "";
            e.Cancel = true;
            // After Continue, mailVerified sends the visibility toggle itself with the saved
            // source, so the plain toggle here is sent only when the user closes without
            // continuing.
            if(!_continueClicked)
                MessageManager.Shared.SendMessage(new JSMessage(JSMessageNames.ToggleWindowVisibility));
        }

        private void ResendMailClick(object sender, MouseButtonEventArgs e)
        {
            // Each click makes a new one-minute timer, and the label stays disabled until Tick, so
            // it cannot be clicked again during that minute.
            timer1 = new DispatcherTimer
            {
                Interval = new TimeSpan(0, 1, 0)
            };
            timer1.Tick += new EventHandler(Timer1_Tick);
            timer1.Start();
            resendMailLabel.IsEnabled = false;
            loader.Visibility = Visibility.Visible;
            MessageManager.Shared.SendMessage(new JSMessage(JSMessageNames.ResendVerificationEmail));
        }

        private void Timer1_Tick(object sender, EventArgs e)
        {
            resendMailLabel.IsEnabled = true;
            timer1.Stop();
            // Unhooks and drops the timer so the next resend starts with a fresh one.
            timer1.Tick -= new EventHandler(Timer1_Tick);
            timer1 = null;
        }

        public void ResendMailDone()
        {
            loader.Visibility = Visibility.Collapsed;
            verificationMessage.Visibility = Visibility.Visible;
            System.Threading.Tasks.Task.Delay(2000).ContinueWith(_ =>
            {
                Dispatcher.BeginInvoke((Action)(() =>
                {
                    verificationMessage.Visibility = Visibility.Collapsed;
                }));
            });
        }

        private void ChangeMailClick(object sender, MouseButtonEventArgs e)
        {
            MessageManager.Shared.SendMessage(new JSMessage(JSMessageNames.ChangeEmail));
        }

        private void Continue_Click(object sender, RoutedEventArgs e)
        {
            _continueClicked = true;
            // If the cached setting already says verified, no refresh round trip is needed.
            if ((bool)UserData.GetUserSettingsForKey("Verified") == true)
            {
                mailVerified();
            }
            else
            {
                loader.Visibility = Visibility.Visible;
                // Tags the refresh request with this window's name under the updateUI key.
                MessageManager.Shared.SendMessage(new JSMessage(JSMessageNames.RefreshUserInformation, new System.Collections.Generic.Dictionary<string, string> { { "updateUI", "VerificationEmailWindow" } }));
            }
        }

        public void UserInformationRefreshed()
        {
            loader.Visibility = Visibility.Collapsed;
            if ((bool)UserData.GetUserSettingsForKey("Verified") != true)
            {
                // Resets the flag so a later close sends the plain toggle again.
                _continueClicked = false;
                notVerifiedMessage.Visibility = Visibility.Visible;
                System.Threading.Tasks.Task.Delay(2000).ContinueWith(_ =>
                {
                    Dispatcher.BeginInvoke((Action)(() =>
                    {
                        notVerifiedMessage.Visibility = Visibility.Collapsed;
                    }));
                });
            }
            else
            {
                mailVerified();
            }
        }

        private void mailVerified()
        {
            verifiedMessage.Visibility = Visibility.Visible;
            System.Threading.Tasks.Task.Delay(2000).ContinueWith(_ =>
            {
                Dispatcher.BeginInvoke((Action)(() =>
                {
                    // Copies the source first, because Close runs Window_Closing, which resets
                    // _source to an empty string before the message below is sent.
                    var copiedSource = _source;
                    verifiedMessage.Visibility = Visibility.Collapsed;
                    this.Close();
                    MessageManager.Shared.SendMessage(new JSMessage(JSMessageNames.ToggleWindowVisibility, copiedSource));
                }));
            });
        }
    }
}
