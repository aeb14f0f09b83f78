/*
 * Shows a window the user cannot close and opens a sign-in, sign-up, single sign-on or provider
 * auth page in an external handler, chosen by a type string; launch failures are logged, not
 * thrown.
 */
using Newtonsoft.Json;
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Net.Http;
using System.Windows;

namespace Dalriria.UI
{
    /// <summary>
    /// Interaction logic for OAuthWindow.xaml
    /// </summary>
    
    public partial class OAuthWindow : Window
    {
        public OAuthWindow()
        {
            InitializeComponent();
        }

        private void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            // Every close request is cancelled, so this window stays open.
            e.Cancel = true;
        }

        public void Refresh(string type)
        {
            var url = "";
            // Matching is case-sensitive, and a null type throws here.
            if (type.Equals("email_signin"))
            {
                url = Core.Helpers.WebUrls.URL_BASE_REQUEST + "/login?src=windows";
            }
            else if (type.Equals("email_signup"))
            {
                url = Core.Helpers.WebUrls.URL_BASE_REQUEST + "/signup?src=windows";
            }
            else if (type.Equals("sso"))
            {
                url = Core.Helpers.WebUrls.URL_BASE_REQUEST + "/login/sso/?src=windows";
            }
            else
            {
                // Any other value is used as a path segment, so "x" gives
                // "/auth/x?response_type=code".
                url = Core.Helpers.WebUrls.URL_BASE_REQUEST + "/auth/" + type + "?response_type=code";
            }
            try
            {
                // Errors are logged and swallowed.
                Process.Start(url);
            }
            catch (Exception e)
            {
                Core.Helpers.JSLog.Log("OAUth Lauch Issue" + e.ToString(), Core.Helpers.JSLog.LogType.Exception);
            }
        }
    }
}
