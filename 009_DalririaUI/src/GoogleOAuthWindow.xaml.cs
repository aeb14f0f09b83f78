using System;
using System.ComponentModel;
using System.Windows;
using Dalriria.Core.Helpers;
using Dalriria.Core.Messenger;
using Dalriria.GoogleOAuth;

namespace Dalriria.UI
{
    /// <summary>
    /// Interaction logic for GoogleOAuthWindow.xaml. Runs the google oauth sign-in and forwards
    /// the result to the rest of the app.
    /// </summary>
    public partial class GoogleOAuthWindow : Window
    {
        private GoogleOAuth.GoogleOAuth httpServer;

        public GoogleOAuthWindow()
        {
            InitializeComponent();
        }
        void Window_Closing(object sender, CancelEventArgs e)
        {
            // cancel window from closing and dereference httpServer
            e.Cancel = true;
            // The handlers are detached on a later dispatcher pass; the window itself stays open
            // because the close was cancelled.
            Dispatcher.BeginInvoke(new Action(() => {
                // If Refresh was never called, httpServer is null here and there is nothing
                // to detach.
                if (httpServer == null) return;
                httpServer.SuccessResponse -= HttpServer_SuccessResponse;
                httpServer.PermissionDenied -= HttpServer_PermissionDenied;
                httpServer.UserDenied -= HttpServer_UserDenied;
                httpServer.BadResponse -= HttpServer_BadResponse;
                httpServer = null;
            }));
        }



        /// <summary>
        /// Start listening for a response from google oauth servlet, we have to re-init
        /// the class when we want to re-use the object.
        /// </summary>
        public void Refresh()
        {
            // Each sign-in needs a fresh instance; the old one is dropped without unsubscribing
            // its handlers, so it can still raise events.
            httpServer = null; // dereference the current object
            httpServer = new GoogleOAuth.GoogleOAuth(WebUrls.GOOGLE_CLIENT_ID, WebUrls.GOOGLE_CLIENT_SECRET);
            httpServer.UserDenied += HttpServer_UserDenied;
            httpServer.BadResponse += HttpServer_BadResponse;
            httpServer.SuccessResponse += HttpServer_SuccessResponse;
            httpServer.PermissionDenied += HttpServer_PermissionDenied;
            // Handlers are attached before the sign-in starts so that no response event can be
            // missed.
            httpServer.GoogleSignin();
        }

        private void HttpServer_BadResponse(object sender, EventArgs e)
        {
            // A bad response sends the user back to the login screen, the same as a user denial.
            MessageManager.Shared.SendMessage(new JSMessage(JSMessageNames.UIShowControl, SYVAVOControlNames.UIControlLogin));
        }

        private void HttpServer_UserDenied(object sender, EventArgs e)
        {
            MessageManager.Shared.SendMessage(new JSMessage(JSMessageNames.UIShowControl, SYVAVOControlNames.UIControlLogin));
        }



        /// <summary>
        /// This delegate will fire when the user completes the google account login and authenticates the
        /// our app.
        /// </summary>
        private void HttpServer_SuccessResponse(object sender, EventArgs e)
        {
            // Only JSON event args carry a payload; any other args are ignored and no message is
            // sent.
            if (e is JSONEventArgs)
            {
                JSONEventArgs args = e as JSONEventArgs;
                MessageManager.Shared.SendMessage(new JSMessage(JSMessageNames.GoogleOAuthResponse, args.JSON));
                // The window is locked for 30 before the loader is shown, because the server
                // session takes a while to load.
                MessageManager.Shared.SendMessage(new JSMessage(JSMessageNames.LockWindowForTime, 30)); // takes a while for new session to load on server
                MessageManager.Shared.SendMessage(new JSMessage(JSMessageNames.UIShowControl, SYVAVOControlNames.UIControlLoader));
            }

        }

        private void HttpServer_PermissionDenied(object sender, EventArgs e)
        {
            // A permission failure opens the upgrade window with a notice instead of returning to
            // login.
            JSNotifyMessageItem item = new JSNotifyMessageItem(JSNotifyMessageNames.Windows7PermissionDenied);
            MessageManager.Shared.SendMessage(new JSMessage(JSMessageNames.UIShowConfirmationWindow, item));
        }
    }
}
