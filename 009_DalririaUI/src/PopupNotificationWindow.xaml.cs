using System;
using System.Windows;
using System.Windows.Threading;

namespace Dalriria.UI
{
    /// <summary>
    /// The short "Saved" popup in the corner of the work area; it closes itself after two seconds.
    /// </summary>
    public partial class PopupNotificationWindow : Window
    {
        private static readonly TimeSpan ShowTime = TimeSpan.FromSeconds(2);
        private static PopupNotificationWindow _current;

        public PopupNotificationWindow()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Shows the popup; one already up is replaced.
        /// </summary>
        public static new void Show()
        {
            _current?.Close();
            var popup = new PopupNotificationWindow();
            _current = popup;
            popup.ContentRendered += (s, e) =>
            {
                popup.Left = SystemParameters.WorkArea.Right - popup.ActualWidth - 16;
                popup.Top = SystemParameters.WorkArea.Bottom - popup.ActualHeight - 16;
            };
            popup.Closed += (s, e) =>
            {
                if (_current == popup)
                {
                    _current = null;
                }
            };
            var timer = new DispatcherTimer { Interval = ShowTime };
            timer.Tick += (s, e) =>
            {
                timer.Stop();
                popup.Close();
            };
            ((Window)popup).Show();
            timer.Start();
        }
    }
}
