/*
 * Loading indicator whose only state is a bindable Message string.
 */
using System.Windows;
using System.Windows.Controls;

namespace Dalriria.UI
{
    public partial class LoaderUserControl : UserControl
    {
        /// <summary>
        /// The default is the empty string rather than null, so a binding with no source gives the
        /// view an empty message.
        /// </summary>
        public static readonly DependencyProperty MessageProperty =
            DependencyProperty.Register("Message", typeof(string),
                typeof(LoaderUserControl), new UIPropertyMetadata(""));

        public string Message
        {
            get => (string) GetValue(MessageProperty);
            set => SetValue(MessageProperty, value);
        }

        public LoaderUserControl()
        {
            InitializeComponent();
        }
    }
}
