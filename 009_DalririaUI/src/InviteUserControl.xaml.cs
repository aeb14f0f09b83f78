/*
 * Collects invite email addresses and a message through two string dependency properties and hands
 * them to the shared manager as a SendInvite message. While it is loaded it listens to the main
 * window's KeyDown so Escape can leave the control, and close() both switches the UI back to the
 * file panel and detaches that listener. Every time the control becomes visible, its text boxes
 * are cleared and the email box gets keyboard focus.
 */
using Dalriria.Core.Helpers;
using Dalriria.Core.Messenger;
using System;
using System.Collections.Specialized;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;

namespace Dalriria.UI
{
    /// <summary>
    /// Interaction logic for InviteUserControl.xaml
    /// </summary>
    public partial class InviteUserControl : UserControl
    {
        public static readonly DependencyProperty EmailsProperty = DependencyProperty.Register("Emails", typeof(string), typeof(InviteUserControl), new UIPropertyMetadata(""));
        public static readonly DependencyProperty MessageProperty = DependencyProperty.Register("Message", typeof(string), typeof(InviteUserControl), new UIPropertyMetadata(""));
        public string Emails
        {
            get { return (string)GetValue(EmailsProperty); }
            set { SetValue(EmailsProperty, value); }
        }

        public string Message
        {
            get { return (string)GetValue(MessageProperty); }
            set { SetValue(MessageProperty, value); }
        }

        private SYVAVOManager _uiManager = SYVAVOManager.Shared;

        public InviteUserControl()
        {
            InitializeComponent();
        }

        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            _uiManager.Window.KeyDown += new KeyEventHandler(HandleKeyPress);
        }
        private void InviteBox_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            if ((bool)e.NewValue)
            {
                // Queued at Input priority so the clearing and focusing run after the visibility
                // change has been handled, not inside it.
                Dispatcher.BeginInvoke(DispatcherPriority.Input, new Action(() =>
                {
                    Clear();
                    EmailTextBox.Focus();
                    Keyboard.Focus(EmailTextBox);
                }));
            }
        }

        private void HandleKeyPress(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Escape)
            {
                e.Handled = true;
                close();
            }
            base.OnKeyDown(e);
        }

        private void close()
        {
            _uiManager.UIMessageHandler(new JSMessage(JSMessageNames.UIShowControl, SYVAVOControlNames.UIControlFilePanel));
            // A fresh delegate still removes the one added in UserControl_Loaded, because
            // delegates compare equal by target and method.
            _uiManager.Window.KeyDown -= new KeyEventHandler(HandleKeyPress);
        }

        private void Clear()
        {
            EmailTextBox.Text = "";
            MessageTextBox.Text = "";
        }



        private void Button_Click(object sender, RoutedEventArgs e)
        {
            // Empty or whitespace-only input sends nothing.
            if (Emails.Trim().Equals("")) return;
            NameValueCollection inviteParams = new NameValueCollection();
            Emails = Emails.EndsWith(",") ? Emails.Remove(Emails.Length - 1, 1) : Emails;
            inviteParams.Add("emails", Emails);
            inviteParams.Add("message", Message);
            _uiManager.UIMessageHandler(new JSMessage(JSMessageNames.SendInvite, inviteParams));
        }


        private void Label_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            MessageManager.Shared.SendMessage(new JSMessage(JSMessageNames.ShowNotification,
                new JSNotifyMessage(JSNotifyMessageNames.CopyLinkInvite, System.Windows.Forms.ToolTipIcon.Info)));
            // The true argument keeps the copied URL on the clipboard after the application exits.
            Clipboard.SetDataObject(UserData.GetUserSettingsForKey("TeamInviteUrl"), true);
            close();
        }
    }
}
