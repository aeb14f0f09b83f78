using System.Windows;
using System.Windows.Controls;
using Dalriria.Core.Helpers;

namespace Dalriria.UI.Controls
{
    /// <summary>
    /// The notice at the top of the file list; hidden while Notification is null, and dismissed
    /// (set to null) by its close button.
    /// </summary>
    public partial class NotificationPanelUC : UserControl
    {
        public static readonly DependencyProperty NotificationProperty =
            DependencyProperty.Register("Notification", typeof(JSNotification), typeof(NotificationPanelUC),
                new UIPropertyMetadata(null));

        public JSNotification Notification
        {
            get { return (JSNotification)GetValue(NotificationProperty); }
            set { SetValue(NotificationProperty, value); }
        }

        public NotificationPanelUC()
        {
            InitializeComponent();
        }

        private void Close_Click(object sender, RoutedEventArgs e)
        {
            Notification = null;
        }
    }
}
