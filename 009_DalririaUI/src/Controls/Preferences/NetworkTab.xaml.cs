using System.Windows;
using System.Windows.Controls;
using Dalriria.Core;
using Dalriria.Core.Helpers;

namespace Dalriria.UI.Controls.Preferences
{
    /// <summary>
    /// The addresses of the Dalriria server and of its live updates. Web requests use the proxy
    /// set in Windows.
    /// </summary>
    public partial class NetworkTab : UserControl
    {
        public NetworkTab()
        {
            InitializeComponent();
        }

        internal void LoadSettings()
        {
            WebBaseUrlText.Text = Settings.Default.WebBaseUrl;
            PushServerUrlText.Text = Settings.Default.PushServerUrl;
        }

        /// <summary>
        /// An address that is not http(s) is put back to the saved one.
        /// </summary>
        private void Url_LostFocus(object sender, RoutedEventArgs e)
        {
            if (!JSHelperFuncs.ValidateUrl(WebBaseUrlText.Text) || !JSHelperFuncs.ValidateUrl(PushServerUrlText.Text))
            {
                LoadSettings();
                return;
            }
            Settings.Default.WebBaseUrl = WebBaseUrlText.Text.Trim();
            Settings.Default.PushServerUrl = PushServerUrlText.Text.Trim();
            UserData.SaveSettings(JSSettingsType.All, false);
        }
    }
}
