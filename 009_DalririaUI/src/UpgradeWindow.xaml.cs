/*
 * Shows one modal dialog whose buttons depend on the type of a notify message. Show builds the
 * window from the message, hides every panel, adjusts the size for Large and XL messages, then
 * makes one panel visible, with the upgrade panel as the fallback for unmatched types. A
 * DispatcherTimer started just before ShowDialog keeps pushing the window to the top until it
 * closes. Most buttons send one message through the message manager and then close. The
 * relaunch-as-admin button passes its message to the manager's UI handler and leaves the window
 * open.
 */
using Dalriria.Core;
using Dalriria.Core.Helpers;
using Dalriria.Core.Messenger;
using Dalriria.UI;
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Threading;

namespace Dalriria.UI
{
    /// <summary>
    /// Interaction logic for UpgradeWindow.xaml
    /// </summary>
    public partial class UpgradeWindow : Window
    {
        /// <summary>
        /// Created in the constructor and started by BringToFront; Window_Closing stops it, so the
        /// ticks end with the window.
        /// </summary>
        private DispatcherTimer BringToFrontTimer;
        /// <summary>
        /// Show sets Size, Message and Type from the notify message. Because DataContext is the
        /// window itself, bindings can read them.
        /// </summary>
        public JSNotifyMessageItem.MessageWindowSize Size { get; set; }
        public string Message { get; set; }
        public string Type { get; set; }

        public UpgradeWindow()
        {
            InitializeComponent();
            this.DataContext = this;
            this.WindowStartupLocation = WindowStartupLocation.CenterScreen;
            Closing += Window_Closing;
            this.BringToFrontTimer = new DispatcherTimer();
        }

        private void Window_Closing(object sender, CancelEventArgs e)
        {
            Closing -= Window_Closing;
            if(BringToFrontTimer != null)
            {
                BringToFrontTimer.Stop();
            }
        }

        public static bool? Show(JSNotifyMessageItem jmi)
        {
            UpgradeWindow win = new UpgradeWindow() { Type = jmi.Type, Message = jmi.Message, Title = jmi.Title, Size = jmi.Size };
            // Every panel is hidden first, so only the one chosen below is visible whatever the
            // XAML defaults are.
            win.btnPanelUpgrade.Visibility = Visibility.Hidden;
            win.btnPanelDialog.Visibility = Visibility.Hidden;
            win.btnPanelPermissions.Visibility = Visibility.Hidden;
            win.btnPanelConfirmation.Visibility = Visibility.Hidden;
            win.btnPanelRecordingCancellationConfirmation.Visibility = Visibility.Hidden;
            win.btnPanelRecordingRestartConfirmation.Visibility = Visibility.Hidden;
            win.PanelAddPreset.Visibility = Visibility.Hidden;
            win.PanelDeletePreset.Visibility = Visibility.Hidden;
            // These changes apply on top of the XAML dimensions: Large adds 25 to the height and
            // XL takes 100 off the width. Other sizes keep the defaults.
            if (win.Size == JSNotifyMessageItem.MessageWindowSize.Large)
            {
                win.Height += 25;
            }
            else if (win.Size == JSNotifyMessageItem.MessageWindowSize.XL)
            {
                win.Width -= 100;
            }
            // Type is compared with the message-name constants in order, and any type that matches
            // none of them shows the upgrade panel.
            if (win.Type == JSMessageNames.Windows7PermissionDenied) {
                win.btnPanelPermissions.Visibility = Visibility.Visible;
            }
            else if (win.Type == JSMessageNames.DialogWindow) {
                win.btnPanelDialog.Visibility = Visibility.Visible;
            }
            else if (win.Type == JSMessageNames.ConfirmationWindow) {
                win.btnPanelConfirmation.Visibility = Visibility.Visible;
            }
            else if (win.Type == JSMessageNames.DiscardRecording) {
                win.btnPanelRecordingCancellationConfirmation.Visibility = Visibility.Visible;
            }
            else if (win.Type == JSMessageNames.RestartRecording) {
                win.btnPanelRecordingRestartConfirmation.Visibility = Visibility.Visible;
            }
            else if (win.Type == JSMessageNames.AddPresetPopup)
            {
                win.PanelAddPreset.Visibility = Visibility.Visible;
                // The add-preset panel needs 40 more height, and the name box takes focus so
                // typing starts there.
                win.Height += 40;
                win.txtPresetName.Focus();
            }
            else if (win.Type == JSMessageNames.DeletePresetConfirmation)
            {
                win.PanelDeletePreset.Visibility = Visibility.Visible;
            }
            else {
                win.btnPanelUpgrade.Visibility = Visibility.Visible;
            }
            win.BringToFront();
            return win.ShowDialog();
        }

        private void Upgrade_Click(object sender, RoutedEventArgs e)
        {
            WebAPI.RedirectToURLWithToken(WebUrls.URL_PRICING);
            // Each action button calls Cancel_Click after sending, so every close goes through the
            // same path and Window_Closing.
            Cancel_Click(sender, e);
        }
        private void Continue_Click(object sender, RoutedEventArgs e)
        {
            MessageManager.Shared.SendMessage(new JSMessage(JSMessageNames.StartRecording));
            Cancel_Click(sender, e);
        }
        private void Discard_Click(object sender, RoutedEventArgs e)
        {
            MessageManager.Shared.SendMessage(new JSMessage(JSMessageNames.DiscardRecording));
            Cancel_Click(sender, e);
        }

        private void Restart_Click(object sender, RoutedEventArgs e)
        {
            MessageManager.Shared.SendMessage(new JSMessage(JSMessageNames.RestartRecording));
            Cancel_Click(sender, e);
        }
        private void Resume_Click(object sender, RoutedEventArgs e)
        {
            MessageManager.Shared.SendMessage(new JSMessage(JSMessageNames.ResumeRecording));
            Cancel_Click(sender, e);
        }



        private void Cancel_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        private void PermissionCancel_Click(object sender, RoutedEventArgs e)
        {
            // Leaving the permission dialog also sends a visibility toggle with true before
            // closing.
            MessageManager.Shared.SendMessage(new JSMessage(JSMessageNames.ToggleWindowVisibility, true));
            Close();
        }

        private void RelaunchAdmin_Click(object sender, RoutedEventArgs e)
        {
            JSMessage jsm = new JSMessage(JSMessageNames.RelaunchDalririaAsAdmin);
            SYVAVOManager.Shared.UIMessageHandler(jsm);
        }

        private void AddPreset_Click(object sender, RoutedEventArgs e)
        {
            // The preset name is sent exactly as typed, including empty text.
            MessageManager.Shared.SendMessage(new JSMessage(JSMessageNames.SaveNewPreset, txtPresetName.Text));
            Cancel_Click(sender, e);
        }
        private void DeletePreset_Click(object sender, RoutedEventArgs e)
        {
            MessageManager.Shared.SendMessage(new JSMessage(JSMessageNames.DeletePresetConfirmed));
            Cancel_Click(sender, e);
        }

        private void BringToFront()
        {
            // A handler is added on each call, and Show calls this once per window. Each tick,
            // about every 10 ms, turns Topmost off and on again, pushing the window back above
            // other windows.
            BringToFrontTimer.Tick += (a, c) =>
            {
                this.Topmost = false;
                this.Topmost = true;
            };
            this.BringToFrontTimer.Interval = new TimeSpan(0, 0, 0, 0, 10);
            this.BringToFrontTimer.Start();
        }
    }
}
