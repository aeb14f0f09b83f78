using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using Dalriria.Core.Messenger;

namespace Dalriria.UI
{
    /// <summary>
    /// The feedback form of the main window. Send hands the text (and whether to attach the logs)
    /// on as SendFeedback, which also hides the window; both buttons bring back the panel that
    /// was up before (LastControlName).
    /// </summary>
    public partial class FeedbackUserControl : UserControl
    {
        public FeedbackUserControl()
        {
            InitializeComponent();
        }

        /// <summary>
        /// The SYVAVOControlNames entry of the panel to return to.
        /// </summary>
        public string LastControlName { get; set; }

        private string ReturnControlName
        {
            get { return string.IsNullOrEmpty(LastControlName) ? SYVAVOControlNames.UIControlFilePanel : LastControlName; }
        }

        private void Send_Click(object sender, RoutedEventArgs e)
        {
            string message = txtFeedback.Text.Trim();
            bool sendLogs = chkSendLogs.IsChecked == true;
            if (message.Length == 0 && !sendLogs)
            {
                return;
            }
            SYVAVOManager.Shared.UIMessageHandler(new JSMessage(JSMessageNames.SendFeedback, new Dictionary<string, string>
            {
                { "message", message },
                { "send_logs", sendLogs ? "true" : "false" }
            }));
            txtFeedback.Text = "";
            chkSendLogs.IsChecked = false;
            MessageManager.Shared.SendMessage(new JSMessage(JSMessageNames.UISetWindowControl, ReturnControlName));
        }

        private void Cancel_Click(object sender, RoutedEventArgs e)
        {
            SYVAVOManager.Shared.UIMessageHandler(new JSMessage(JSMessageNames.UIShowControl, ReturnControlName));
        }
    }
}
