namespace Xceed.Wpf.Toolkit
{
    /// <summary>
    /// A resolved entry of a TokenizedTextBox. Its key ends with the delimiter, so the box's Text is
    /// the keys joined one after another ("a@x.com,b@y.com,").
    /// </summary>
    public class Token
    {
        private readonly string _tokenDelimiter;
        private string _tokenKey;

        public Token(string tokenDelimiter)
        {
            _tokenDelimiter = tokenDelimiter;
        }

        public string TokenKey
        {
            get { return _tokenKey; }
            set { _tokenKey = value + _tokenDelimiter; }
        }

        /// <summary>
        /// What the token shows: the matching ItemsSource item, or the typed text.
        /// </summary>
        public object Item { get; set; }
    }
}
