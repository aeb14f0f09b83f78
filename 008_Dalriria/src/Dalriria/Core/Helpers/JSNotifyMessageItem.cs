namespace Dalriria.Core.Helpers
{
    /// <summary>
    /// The title and text of a notice. Type names the dialog that shows it (a JSMessageNames
    /// value such as ConfirmationWindow or DialogWindow; none shows the upgrade dialog) and Size
    /// its window size.
    /// </summary>
    public class JSNotifyMessageItem
    {
        public enum MessageWindowSize
        {
            Normal,
            Large,
            XL
        }

        public JSNotifyMessageItem(string title, string message, string type = null, MessageWindowSize size = MessageWindowSize.Normal)
        {
            Title = title;
            Message = message;
            Type = type;
            Size = size;
        }

        /// <summary>
        /// A copy whose text can be changed without changing the original.
        /// </summary>
        public JSNotifyMessageItem(JSNotifyMessageItem item) : this(item.Title, item.Message, item.Type, item.Size)
        {
        }

        public string Title { get; set; }

        public string Message { get; set; }

        public string Type { get; set; }

        public MessageWindowSize Size { get; set; }
    }
}
