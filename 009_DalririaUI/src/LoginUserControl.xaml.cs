/*
 * Provides the sign-in form: credentials and provider choices become JSMessage objects passed to
 * the shared SYVAVOManager, which handles them outside this control. Holding Alt while clicking
 * switches the layout between the provider buttons and the email/password panel instead of sending
 * a message. Each time the control becomes visible, focus moves to the email box, and Destroy
 * removes that visibility handler.
 */
using Dalriria;
using Dalriria.Core.Helpers;
using Dalriria.Core.Messenger;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;

namespace Dalriria.UI
{
    /// <summary>
    /// Interaction logic for LoginUserControl.xaml
    /// </summary>
    public partial class LoginUserControl : UserControl
    {
        public LoginUserControl()
        {
            InitializeComponent();

            this.IsVisibleChanged += UserControl_IsVisibleChanged;
        }

        /// <summary>
        /// Alt+click returns from the email panel to the provider buttons; a plain click submits
        /// the credentials.
        /// </summary>
        private void btnLogin_Clicked(object sender, RoutedEventArgs e)
        {
            if ((Keyboard.IsKeyDown(Key.LeftAlt) || Keyboard.IsKeyDown(Key.RightAlt)))
            {
                EmailSigninButton.Visibility = Visibility.Visible;
                SSOButton.Visibility = Visibility.Visible;
                EmailSigninPanel.Visibility = Visibility.Collapsed;
                return;
            }

            LoginAction();
        }

        /// <summary>
        /// Registered under the name "State" with an empty-string default; LoginAction sets it to
        /// "Normal" on each attempt.
        /// </summary>
        public static readonly DependencyProperty LoginStateProperty =
               DependencyProperty.Register("State", typeof(string), typeof(LoginUserControl),
                new UIPropertyMetadata(string.Empty));

        public string State
        {
            get { return (string)GetValue(LoginStateProperty); }
            set { SetValue(LoginStateProperty, value); }
        }

        /// <summary>
        /// Registered under the name "ErrorMessage", matching the property below, with an
        /// empty-string default.
        /// </summary>
        public static readonly DependencyProperty SignupErrorStateProperty =
            DependencyProperty.Register("ErrorMessage", typeof(string), typeof(LoginUserControl),
                new UIPropertyMetadata(string.Empty));

        public string ErrorMessage
        {
            get { return (string)GetValue(SignupErrorStateProperty); }
            set { SetValue(SignupErrorStateProperty, value); }
        }

        /// <summary>
        /// Every message this control sends goes through this shared manager instance.
        /// </summary>
        SYVAVOManager _uiManager = SYVAVOManager.Shared;
        private void LoginAction()
        {
            State = "Normal";
            // The message carries the email text and then the password, read at the moment of the
            // call.
            _uiManager.UIMessageHandler(new JSMessage(JSMessageNames.LoginUser, new string[] {
                            txtBoxEmail.Text,
                            txtBoxPassword.Password
                        }));
        }

        private void ForgotPassword_Clicked(object sender, RoutedEventArgs e)
        {
            WebAPI.OpenUrlInBrowser(WebUrls.URL_FORGOT_PASSWORD);
        }

        private void SignUp_Clicked(object sender, RoutedEventArgs e)
        {
            _uiManager.UIMessageHandler(new JSMessage(JSMessageNames.UIShowControl, SYVAVOControlNames.UIControlSignup));
        }

        /// <summary>
        /// Enter submits directly, without the Alt check that the button click applies.
        /// </summary>
        private void OnKeyDownHandler(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Return)
            {
                LoginAction();
            }
        }

        private void UserControl_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            if ((bool)e.NewValue)
            {
                // Queued at Input priority so focus is set after the visibility change has been
                // processed; Focus sets logical focus and Keyboard.Focus makes the box receive
                // keystrokes.
                this.Dispatcher.BeginInvoke(DispatcherPriority.Input, new System.Action(delegate ()
                {
                    txtBoxEmail.Focus();
                    Keyboard.Focus(txtBoxEmail);
                }));
            }
        }

        /// <summary>
        /// Selecting all on focus lets typed text replace an earlier entry.
        /// </summary>
        private void txtBoxEmail_GotFocus(object sender, RoutedEventArgs e)
        {
            (sender as TextBox).SelectAll();
        }

        private void txtBoxPassword_GotFocus(object sender, RoutedEventArgs e)
        {
            (sender as PasswordBox).SelectAll();
        }

        /// <summary>
        /// Each provider button sends a message with no arguments, leaving the sign-up flow to the
        /// manager.
        /// </summary>
        private void SSOBtn_Click(object sender, RoutedEventArgs e)
        {
            _uiManager.UIMessageHandler(new JSMessage(JSMessageNames.SignUpUserSSO));
        }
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

        /// <summary>
        /// Alt+click reveals the email/password panel, the reverse of the Alt path in
        /// btnLogin_Clicked; a plain click sends SigninUserByEmail.
        /// </summary>
        private void EmailSigninBtn_Click(object sender, RoutedEventArgs e)
        {
            if ((Keyboard.IsKeyDown(Key.LeftAlt) || Keyboard.IsKeyDown(Key.RightAlt)))
            {
                EmailSigninButton.Visibility = Visibility.Collapsed;
                SSOButton.Visibility = Visibility.Collapsed;
                EmailSigninPanel.Visibility = Visibility.Visible;
                return;
            }
            _uiManager.UIMessageHandler(new JSMessage(JSMessageNames.SigninUserByEmail));
        }

        /// <summary>
        /// Unhooks the visibility handler added in the constructor, so a discarded control stops
        /// moving focus.
        /// </summary>
        internal void Destroy()
        {
            this.IsVisibleChanged -= UserControl_IsVisibleChanged;
        }
    }
}
