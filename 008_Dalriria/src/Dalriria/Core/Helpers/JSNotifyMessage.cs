using System.Windows.Forms;

namespace Dalriria.Core.Helpers
{
    /// <summary>
    /// A balloon notice of the tray icon: title, text, icon and an optional link opened when the
    /// balloon is clicked.
    /// </summary>
    public class JSNotifyMessage
    {
        public JSNotifyMessage(string title, string message, string link, ToolTipIcon type)
        {
            Title = title;
            Message = message;
            Link = link;
            Type = type;
        }

        public JSNotifyMessage(string title, string message, ToolTipIcon type) : this(title, message, null, type)
        {
        }

        public JSNotifyMessage(JSNotifyMessageItem item, string link, ToolTipIcon type) : this(item.Title, item.Message, link, type)
        {
        }

        public JSNotifyMessage(JSNotifyMessageItem item, ToolTipIcon type) : this(item.Title, item.Message, null, type)
        {
        }

        public JSNotifyMessage(JSNotifyMessageItem item) : this(item, ToolTipIcon.Info)
        {
        }

        public string Title { get; set; }

        public string Message { get; set; }

        public string Link { get; set; }

        public ToolTipIcon Type { get; set; }
    }
}
