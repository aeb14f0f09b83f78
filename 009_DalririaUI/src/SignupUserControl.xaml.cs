/*
 * Code-behind for a sign-up view that turns clicks and the Return key into JSMessage requests to
 * the shared SYVAVOManager. Those requests cover switching to the login control, signing up with
 * name, email and password, email sign-up, and Google, Microsoft or Apple sign-up. State and
 * ErrorMessage are dependency properties so the view can bind to them, and SignupAction puts State
 * back to "Normal" before each form request. Holding Alt while clicking switches between the email
 * form panel and the email sign-up button. Destroy removes the visibility handler that the
 * constructor attaches.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;

using Dalriria.Core.Helpers;
using Dalriria.Core.Messenger;

namespace Dalriria.UI
{
    public partial class SignupUserControl : UserControl
    {
        private SYVAVOManager _uiManager = SYVAVOManager.Shared;

        /// <summary>
        /// This is registered under the name "State", not the field's name, and XAML bindings use
        /// the registered name. ErrorMessage below follows the same pattern.
        /// </summary>
        public static readonly DependencyProperty SignupStateProperty =
            DependencyProperty.Register("State", typeof(string),
                                typeof(SignupUserControl), new UIPropertyMetadata(string.Empty));

        public static readonly DependencyProperty SignupErrorStateProperty =
            DependencyProperty.Register("ErrorMessage", typeof(string),
                                typeof(SignupUserControl), new UIPropertyMetadata(string.Empty));

        public string State
        {
            get { return (string)GetValue(SignupStateProperty); }
            set { SetValue(SignupStateProperty, value); }
        }

        public string ErrorMessage
        {
            get { return (string)GetValue(SignupErrorStateProperty); }
            set { SetValue(SignupErrorStateProperty, value); }
        }

        public SignupUserControl()
        {
            InitializeComponent();
            this.IsVisibleChanged += UserControl_IsVisibleChanged;
        }

        private void Login_Clicked(object sender, RoutedEventArgs e)
        {
            _uiManager.UIMessageHandler(new JSMessage(JSMessageNames.UIShowControl, SYVAVOControlNames.UIControlLogin));
        }

        private void Terms_Clicked(object sender, RoutedEventArgs e)
        {
            WebAPI.OpenUrlInBrowser(WebUrls.URL_TERMS);
        }

        private void btnSignup_Clicked(object sender, RoutedEventArgs e)
        {
            // Holding Alt does not submit. It hides the form panel and shows the email sign-up
            // button and its terms, which reverses what EmailSignupBtn_Click does when Alt is
            // held.
            if (Keyboard.IsKeyDown(Key.LeftAlt) || Keyboard.IsKeyDown(Key.RightAlt))
            {
                EmailSignupButton.Visibility = System.Windows.Visibility.Visible;
                EmailSignupButtonTerms.Visibility = System.Windows.Visibility.Visible;
                EmailSignupPanel.Visibility = System.Windows.Visibility.Collapsed;
            }
            else
            {
                SignupAction();
            }
        }

        private void SignupAction()
        {
            // The form button and the Return key both go through here, so State is reset to
            // "Normal" on every form submit.
            this.State = "Normal";

            // The fields go in a fixed order: first name, last name, email, then the password read
            // as plain text from the PasswordBox.
            _uiManager.UIMessageHandler(new JSMessage(JSMessageNames.SignUpUser,
                    new string[] { txtBoxFirstName.Text, txtBoxLastName.Text, txtBoxEmail.Text, txtBoxPassword.Password }));
        }

        void OnKeyDownHandler(object sender, KeyEventArgs e)
        {
            // Return submits straight away, without the Alt check that the sign-up button applies.
            if (e.Key == Key.Return)
            {
                SignupAction();
            }
        }

        #region Clean Up
        void UserControl_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            if (((bool)e.NewValue) == true)
            {
                // Focusing is deferred to Input priority because an element that has only just
                // become visible may not yet accept focus.
                Dispatcher.BeginInvoke(DispatcherPriority.Input, new Action(() =>
                {
                    // Focus() sets logical focus and Keyboard.Focus sets keyboard focus, so the
                    // caret appears in the first-name box.
                    txtBoxFirstName.Focus();
                    Keyboard.Focus(txtBoxFirstName);
                }));
            }
        }

        /// <summary>
        /// This detaches the constructor's handler, so the first-name box is no longer focused each
        /// time the control is shown.
        /// </summary>
        internal void Destroy()
        {
            this.IsVisibleChanged -= UserControl_IsVisibleChanged;
        }
        #endregion

        /// <summary>
        /// Selecting everything on focus lets typing replace the existing text.
        /// </summary>
        private void txtBox_GotFocus(object sender, RoutedEventArgs e)
        {
            ((TextBox)sender).SelectAll();
        }

        private void passwordBox_GotFocus(object sender, RoutedEventArgs e)
        {
            ((PasswordBox)sender).SelectAll();
        }
        
        /// <summary>
        /// The provider buttons send a message with no field values, so anything typed in the form
        /// is not included.
        /// </summary>
        private void GoogleBtn_Click(object sender, RoutedEventArgs e)
        {
            _uiManager.UIMessageHandler(new JSMessage(JSMessageNames.SignUpUserGoogle));
        }

        private void MicrosoftBtn_Click(object sender, RoutedEventArgs e)
        {
            _uiManager.UIMessageHandler(new JSMessage(JSMessageNames.SignUpUserMicrosoft));
        }

        private void AppleBtn_Click(object sender, RoutedEventArgs e)
        {
            _uiManager.UIMessageHandler(new JSMessage(JSMessageNames.SignUpUserApple));
        }

        private void EmailSignupBtn_Click(object sender, RoutedEventArgs e)
        {
            if (Keyboard.IsKeyDown(Key.LeftAlt) || Keyboard.IsKeyDown(Key.RightAlt))
            {
                EmailSignupButton.Visibility = System.Windows.Visibility.Collapsed;
                EmailSignupButtonTerms.Visibility = System.Windows.Visibility.Collapsed;
                EmailSignupPanel.Visibility = System.Windows.Visibility.Visible;
            }
            else
            {
                // Without Alt, this sends SignupUserByEmail with no field values, unlike
                // SignupAction, which sends the form's contents.
                _uiManager.UIMessageHandler(new JSMessage(JSMessageNames.SignupUserByEmail));
            }
        }
    }
}
