namespace Xceed.Wpf.Toolkit
{
    /// <summary>
    /// This handler receives an EmailTextChangedEventArgs whenever the email text changes.
    /// </summary>
    public delegate void EmailTextChangedHandler(object sender, EmailTextChangedEventArgs e);

    /// <summary>
    /// The address being typed, not yet a token.
    /// </summary>
    public class EmailTextChangedEventArgs : System.EventArgs
    {
        public string Text { get; }

        public EmailTextChangedEventArgs(string text)
        {
            Text = text;
        }
    }
}
