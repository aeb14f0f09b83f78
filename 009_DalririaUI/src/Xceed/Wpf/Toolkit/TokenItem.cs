using System.Windows;
using System.Windows.Controls;

namespace Xceed.Wpf.Toolkit
{
    /// <summary>
    /// The chip a token is shown as inside the TokenizedTextBox; its button deletes the token through
    /// TokenizedTextBoxCommands.Delete with the token's key.
    /// </summary>
    public class TokenItem : ContentControl
    {
        public static readonly DependencyProperty TokenKeyProperty =
            DependencyProperty.Register("TokenKey", typeof(string), typeof(TokenItem), new UIPropertyMetadata(null));

        public string TokenKey
        {
            get { return (string)GetValue(TokenKeyProperty); }
            set { SetValue(TokenKeyProperty, value); }
        }

        static TokenItem()
        {
            DefaultStyleKeyProperty.OverrideMetadata(typeof(TokenItem), new FrameworkPropertyMetadata(typeof(TokenItem)));
        }
    }
}
