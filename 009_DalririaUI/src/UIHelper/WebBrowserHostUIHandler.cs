using System;
using System.Reflection;
using System.Windows.Controls;
using System.Windows.Navigation;
using Dalriria.Core.Helpers;

namespace Dalriria.UI.UIHelper
{
    /// <summary>
    /// Gives a WPF WebBrowser the host options its WinForms counterpart has: no context menu and no
    /// script error dialogs. Both are applied to every page the browser shows.
    /// </summary>
    public class WebBrowserHostUIHandler
    {
        private readonly WebBrowser _browser;

        public WebBrowserHostUIHandler(WebBrowser browser)
        {
            _browser = browser;
            _browser.Navigated += Browser_Navigated;
            _browser.LoadCompleted += Browser_LoadCompleted;
        }

        public bool IsWebBrowserContextMenuEnabled { get; set; } = true;

        public bool ScriptErrorsSuppressed { get; set; }

        /// <summary>
        /// The browser's ActiveX object exists once it has navigated; its Silent property keeps
        /// script errors from showing dialogs.
        /// </summary>
        private void Browser_Navigated(object sender, NavigationEventArgs e)
        {
            try
            {
                object activeX = typeof(WebBrowser).GetField("_axIWebBrowser2", BindingFlags.Instance | BindingFlags.NonPublic)?.GetValue(_browser);
                activeX?.GetType().InvokeMember("Silent", BindingFlags.SetProperty, null, activeX, new object[] { ScriptErrorsSuppressed });
            }
            catch (Exception ex)
            {
                JSLog.Log("WebBrowserHostUIHandler Silent " + ex.Message);
            }
        }

        private void Browser_LoadCompleted(object sender, NavigationEventArgs e)
        {
            if (IsWebBrowserContextMenuEnabled)
            {
                return;
            }
            try
            {
                _browser.InvokeScript("eval", "document.oncontextmenu = function () { return false; };");
            }
            catch (Exception ex)
            {
                JSLog.Log("WebBrowserHostUIHandler context menu " + ex.Message);
            }
        }
    }
}
