using System.Windows;
using Dalriria.Core.Helpers;

namespace Dalriria.UI
{
    /// <summary>
    /// A debug window that shows the application state flags as they change.
    /// </summary>
    public partial class AppStateWindow : Window
    {
        public static readonly DependencyProperty AppStateProperty =
            DependencyProperty.Register("AppState", typeof(JSApplicationState), typeof(AppStateWindow),
                new UIPropertyMetadata(JSApplicationState.None));

        public JSApplicationState AppState
        {
            get { return (JSApplicationState)GetValue(AppStateProperty); }
            set { SetValue(AppStateProperty, value); }
        }

        public AppStateWindow()
        {
            InitializeComponent();
        }
    }
}
