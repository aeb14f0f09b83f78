using System.Windows;
using Dalriria.Core.Messenger;

namespace Dalriria.UI
{
    /// <summary>
    /// The reminder shown when a new user has captured nothing for a while (ShowNoActivityBoard).
    /// </summary>
    public partial class NoActivityWindow : Window
    {
        public NoActivityWindow()
        {
            InitializeComponent();
        }

        private void Screenshot_Click(object sender, RoutedEventArgs e)
        {
            Close();
            MessageManager.Shared.SendMessage(new JSMessage(JSMessageNames.UIUploadScreenshot));
        }

        private void Close_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}
