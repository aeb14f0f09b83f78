namespace Xceed.Wpf.Toolkit
{
    /// <summary>
    /// This handler receives an EmailTextChangedEventArgs whenever the email text changes.
    /// </summary>
    public delegate void EmailTextChangedHandler(object sender, EmailTextChangedEventArgs e);
}
