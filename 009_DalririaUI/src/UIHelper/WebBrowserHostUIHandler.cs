using System;
using System.Reflection;
using System.Windows.Controls;
using System.Windows.Navigation;
using Dalriria.Core.Helpers;

namespace Dalriria.UI.UIHelper
{
    /// <summary>
    /// Sets how a WPF WebBrowser behaves as a host: without the browser's context menu and without
    /// script error dialogs, as the app's windows that show web pages want.
    /// </summary>
    public class WebBrowserHostUIHandler
    {
        private readonly WebBrowser _browser;

        public bool IsWebBrowserContextMenuEnabled { get; set; } = true;

        public bool ScriptErrorsSuppressed { get; set; }

        public WebBrowserHostUIHandler(WebBrowser browser)
        {
            _browser = browser;
            _browser.Navigated += Browser_Navigated;
            _browser.LoadCompleted += Browser_LoadCompleted;
        }

        /// <summary>
        /// The browser control exists from the first navigation on; its Silent flag turns off the
        /// script error dialogs.
        /// </summary>
        private void Browser_Navigated(object sender, NavigationEventArgs e)
        {
            if (!ScriptErrorsSuppressed)
            {
                return;
            }
            object activeX = typeof(WebBrowser).GetField("_axIWebBrowser2", BindingFlags.Instance | BindingFlags.NonPublic)?.GetValue(_browser);
            activeX?.GetType().InvokeMember("Silent", BindingFlags.SetProperty, null, activeX, new object[] { true });
        }

        /// <summary>
        /// Each loaded page gets a handler that cancels its context menu.
        /// </summary>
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
            catch (Exception x)
            {
                JSLog.Log("WebBrowserHostUIHandler > context menu not turned off: " + x.Message, JSLog.LogType.Exception);
            }
        }
    }
}
