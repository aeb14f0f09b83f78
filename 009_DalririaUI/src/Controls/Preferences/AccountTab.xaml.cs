using System.Windows;
using System.Windows.Controls;
using Dalriria.Core;
using Dalriria.Core.Helpers;
using Dalriria.Core.Messenger;

namespace Dalriria.UI.Controls.Preferences
{
    /// <summary>
    /// The signed-in account: name, e-mail, plan and workspace, with upgrade and sign-out. Both
    /// preferences windows show it.
    /// </summary>
    public partial class AccountTab : UserControl
    {
        public AccountTab()
        {
            InitializeComponent();
        }

        internal void LoadSettings()
        {
            NameText.Text = UserSettings.Default.UserName;
            EmailText.Text = UserSettings.Default.Email;
            PlanText.Text = "Plan: " + UserSettings.Default.UserType;
            WorkspaceText.Text = "Workspace: " + UserSettings.Default.TeamName;
            UpgradeButton.Visibility = UserData.IsFreeUser() ? Visibility.Visible : Visibility.Collapsed;
        }

        private void Upgrade_Click(object sender, RoutedEventArgs e)
        {
            WebAPI.RedirectToURLWithToken(WebUrls.URL_PRICING);
        }

        /// <summary>
        /// When the user is signed out, the app closes the preferences window.
        /// </summary>
        private void SignOut_Click(object sender, RoutedEventArgs e)
        {
            MessageManager.Shared.SendMessage(new JSMessage(JSMessageNames.LogOutUser));
        }
    }
}
