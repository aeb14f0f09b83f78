/*
 * Shows release notes for an available update and lets the user install it, postpone it or skip
 * that version. The constructor stores the installer details and fills the version placeholders in
 * the detail text. The browser first loads an empty placeholder page, and its Navigated handler
 * then swaps in the release-notes HTML and scales it for the screen DPI. Install passes the
 * installer details on to the manager as a message, and Skip records the version in user settings.
 */
using Dalriria.Core;
using Dalriria.Core.Helpers;
using Dalriria.Core.Messenger;
using Dalriria.UI.UIHelper;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Reflection;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Navigation;

namespace Dalriria.UI
{
    /// <summary>
    /// Interaction logic for UpdateWindow.xaml
    /// </summary>
    public partial class UpdateWindow : Window
    {
        private WebBrowserHostUIHandler _wbHandler;
        private string htmlStringData;
        private string installerURLData;
        private string installerNameData;
        private string installerHashData;
        private string installerVersionData;
        /// <summary>
        /// This flag is static, so every instance of this window shares it. It marks that the next
        /// Navigated event comes from the placeholder page.
        /// </summary>
        private static bool isPlaceHolderPage;


        public UpdateWindow(string htmlString, string InstallerURL, string installerName, string installerHash, string installerVersion)
        {
            InitializeComponent();
            htmlStringData = htmlString;
            installerURLData = InstallerURL;
            installerNameData = installerName;
            installerHashData = installerHash;
            installerVersionData = installerVersion;


            // Configure the webview:
            _wbHandler = new WebBrowserHostUIHandler(this.releaseNotesWebView)
            {
                IsWebBrowserContextMenuEnabled = false,
                ScriptErrorsSuppressed = true,
            };


            Version v = Assembly.GetEntryAssembly().GetName().Version;
            string currentVersion = v.Major.ToString() + '.' + v.Minor.ToString() + '.' + v.Build.ToString();
            Version v2 = new Version(installerVersionData);
            string newInstallerVersion = v2.Major.ToString() + '.' + v2.Minor.ToString() + '.' + v2.Build.ToString();
            txtDetail.Text = txtDetail.Text.Replace("[new-version]", newInstallerVersion).Replace("[old-version]", currentVersion);
        }


        /// <summary>
        /// Depth-first search of the logical tree: each child is checked before its own subtree, so
        /// the first match in that order is returned, and null when no element has the uid.
        /// </summary>
        public static UIElement GetByUid(DependencyObject rootElement, string uid)
        {
            foreach (UIElement element in LogicalTreeHelper.GetChildren(rootElement).OfType<UIElement>())
            {
                if (element.Uid == uid) return element;
                UIElement resultChildren = GetByUid(element, uid);
                if (resultChildren != null) return resultChildren;
            }
            return null;
        }

        private void Later_Click(object sender, RoutedEventArgs e)
        {
            this.Close();
        }
        private void Relaunch_Click(object sender, RoutedEventArgs e)
        {
            Dictionary<string, string> jsnmi = new Dictionary<string, string>
            {
                {"InstallerURL", installerURLData},
                {"InstallerName", installerNameData},
                {"InstallerHash", installerHashData}
            };
            // The installer details go to the manager's UI handler as a message; this window then
            // closes without opening another window itself.
            JSMessage jsm = new JSMessage(JSMessageNames.UIShowUpdateDownloadWindow, jsnmi);
            SYVAVOManager.Shared.UIMessageHandler(jsm);
            this.Close();
        }
        private void Skip_Click(object sender, RoutedEventArgs e)
        {
            UserSettings.Default.SkippedVersion = installerVersionData;
            this.Close();
        }
        private void Browser_Navigating(object sender, NavigatingCancelEventArgs e)
        {
            // Pages loaded with NavigateToString have no Uri and pass through. Any other
            // navigation, such as a clicked link, is cancelled and handed to
            // WebAPI.OpenUrlInBrowser.
            if (e.Uri == null)
            {
                return;
            }
            e.Cancel = true;
            WebAPI.OpenUrlInBrowser(e.Uri.ToString());
        }
        private void Window_Closing(object sender, CancelEventArgs e)
        {
        }
        private void releaseNotesWebView_Loaded(object sender, RoutedEventArgs e)
        {
            isPlaceHolderPage = true;
            releaseNotesWebView.NavigateToString("<html></html>");
        }

        private void releaseNotesWebView_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            // Marking F5 handled keeps it from refreshing the browser content.
            if (e.Key == Key.F5)
            {
                e.Handled = true;
            }
        }

        private void releaseNotesWebView_Navigated(object sender, NavigationEventArgs e)
        {
            // The flag is cleared before the second navigation, so the Navigated event of the
            // release notes does not trigger another one. Null or empty HTML leaves the
            // placeholder page in place.
            if (isPlaceHolderPage && htmlStringData != null && htmlStringData.Length > 0)
            {
                DpiScale dpiInfo = VisualTreeHelper.GetDpi(releaseNotesWebView);
                isPlaceHolderPage = false;
                releaseNotesWebView.NavigateToString(htmlStringData);
                // Any exception while reading or styling the document is swallowed, and the notes
                // then show without zoom.
                try
                {
                    mshtml.HTMLDocument doc = (mshtml.HTMLDocument)releaseNotesWebView.Document;
                    if (doc.body != null && dpiInfo.DpiScaleX > 1)
                    {
                        // The zoom follows the horizontal DPI scale and is capped at 175%: 1.5
                        // gives 150% and 2.0 gives 175%. At a scale of 1 nothing is set.
                        double zoomValue = dpiInfo.DpiScaleX;
                        if(zoomValue > 1.75)
                        {
                            zoomValue = 1.75;
                        }
                        double zoom = zoomValue * 100;
                        doc.body.style.cssText = String.Format("zoom: {0}%;", zoom);
                    }
                }
                catch { }

            }
        }
    }
}
