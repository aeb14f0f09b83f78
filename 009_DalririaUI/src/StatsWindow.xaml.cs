/*
 * Displays a stats web page in an embedded browser window that is kept alive and reused instead of
 * being closed. File and URL must be set before refresh, which puts File into the title, swaps the
 * browser for the loader, starts both storyboards and navigates to the token-bearing address built
 * by WebAPI from URL.
 */
using Dalriria.Core.Helpers;
using System.IO;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;
using System.Windows.Shapes;

namespace Dalriria.UI
{
    /// <summary>
    /// Interaction logic for StatsWindow.xaml
    /// </summary>
    public partial class StatsWindow
    {
        private UIHelper.WebBrowserHostUIHandler _wbHandler;
        public string File { get; internal set; }
        public string URL { get; internal set; }
        public StatsWindow()
        {
            InitializeComponent();
            // The browser's context menu is turned off and its script errors are suppressed.
            _wbHandler = new UIHelper.WebBrowserHostUIHandler(browser);
            _wbHandler.IsWebBrowserContextMenuEnabled = false;
            _wbHandler.ScriptErrorsSuppressed = true;
        }


        private void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            // Closing is cancelled and the window is only hidden, so the same instance can be
            // shown again and refreshed.
            e.Cancel = true;
            this.Visibility = System.Windows.Visibility.Hidden;

        }

        public void refresh()
        {
            this.Title = "View Stats - " + File;
            browser.Visibility = Visibility.Collapsed;
            loader.Visibility = Visibility.Visible;
            Storyboard anim_fadein_info = this.FindResource("StoryboardBrowser") as Storyboard;
            Storyboard anim_fadeout_info = this.FindResource("StoryboardLoader") as Storyboard;
            anim_fadein_info.Begin();
            anim_fadeout_info.Begin();
            // The URL is resolved through WebAPI on every refresh, before the path is chosen.
            string strURL = WebAPI.GetRedirectURLWithToken(URL);
            
            // An absolute URL is navigated as it is; any other is combined with the executable's
            // directory.
            string path = System.Uri.TryCreate(strURL, System.UriKind.Absolute, out _) ? strURL
                : System.IO.Path.Combine(System.IO.Path.GetDirectoryName(Assembly.GetExecutingAssembly().GetName().CodeBase), strURL);
            browser.Navigate(path);
        }
    }
}
