/*
 * Shows tray balloon notifications through a Windows Forms NotifyIcon and acts when the user
 * clicks one. Show stores each message before displaying it, and the click handler reads that
 * stored message, so a click acts on the message passed to Show most recently. A link starting
 * with "action:" that contains "open_app" sends a ToggleWindowVisibility message, and any other
 * non-empty link is opened through WebAPI.
 */
using System;
using Dalriria.Core.Helpers;
using System.Windows.Forms;
using Dalriria.Core.Messenger;

namespace Dalriria.UI
{
    public class JSNotifier
    {
    	private NotifyIcon _notifyIcon;
    	
        private JSNotifyMessage _notifyMessage;
        public JSNotifyMessage NotifyMessage
        {
            get { return _notifyMessage; }
            set { _notifyMessage = value; }
        }
        
        public JSNotifier(NotifyIcon nIcon)
        {
        	// With a null icon, _notifyIcon stays null and no click handler is attached, so every
        	// later Show call returns at once.
        	if (nIcon == null) return;
        	
        	_notifyIcon = nIcon;
            _notifyIcon.BalloonTipClicked += new EventHandler(_notifyIcon_BalloonTipClicked);
        }
        
        public void Show(JSNotifyMessage nMsg)
        {
            if (_notifyIcon == null || nMsg == null) return;
            
            // This is stored before the empty-Message check, so a message that shows no balloon
            // still replaces the one a later balloon click acts on.
            _notifyMessage = nMsg;

            try
            {
                if (!string.IsNullOrEmpty(_notifyMessage.Message))
                    _notifyIcon.ShowBalloonTip(1000, _notifyMessage.Title, _notifyMessage.Message, _notifyMessage.Type);
            }
            catch {}
        }

        void _notifyIcon_BalloonTipClicked(object sender, EventArgs e)
        {
            if (_notifyMessage != null && _notifyMessage.Link != null && _notifyMessage.Link != "")
            {
                // An "action:" link is never opened as a URL, and any action other than open_app
                // does nothing.
                if (_notifyMessage.Link.StartsWith("action:"))
                {
                    if (_notifyMessage.Link.Contains("open_app"))
                    {
                        MessageManager.Shared.SendMessage(new JSMessage(JSMessageNames.ToggleWindowVisibility));
                        return;
                    }
                }
                else
                {
                    WebAPI.RedirectToURLWithoutToken(_notifyMessage.Link);
                }
            }
        }
    }
}
