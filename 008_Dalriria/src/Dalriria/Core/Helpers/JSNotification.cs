namespace Dalriria.Core.Helpers
{
    /// <summary>
    /// A notice shown at the top of the file list (the Notification message carries it to the
    /// files panel): a title and a line of text.
    /// </summary>
    public class JSNotification
    {
        public JSNotification(string title, string message)
        {
            Title = title;
            Message = message;
        }

        public string Title { get; set; }

        public string Message { get; set; }
    }
}
