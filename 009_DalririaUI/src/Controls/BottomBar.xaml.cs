/*
 * Code-behind for a bar of buttons that re-raises each button click as a public event, passing the
 * original sender and routed event arguments through so subscribers see which element was clicked.
 * The AppState dependency property defaults to ACTIVE, and no code in this file reads it.
 */
using System.Windows;
using System.Windows.Controls;
using Dalriria.Core.Helpers;

namespace Dalriria.UI.Controls
{
    /// <summary>
    /// Interaction logic for BottomBar.xaml
    /// </summary>
    public partial class BottomBar : UserControl
    {
        public BottomBar()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Registered with no change callback, so setting AppState runs no code in this class.
        /// </summary>
        public static readonly DependencyProperty AppStateProperty =
            DependencyProperty.Register("AppState", typeof(JSApplicationState), typeof(BottomBar), new UIPropertyMetadata(JSApplicationState.ACTIVE));
        public JSApplicationState AppState
        {
            get { return (JSApplicationState)GetValue(AppStateProperty); }
            set { SetValue(AppStateProperty, value); }
        }

        /// <summary>
        /// These delegate types all have the same signature as RoutedEventHandler.
        /// </summary>
        public delegate void Refresh_ClickEventHandler(object sender, RoutedEventArgs e);
        public delegate void Invite_ClickEventHandler(object sender, RoutedEventArgs e);
        public delegate void Dalriria_ClickEventHandler(object sender, RoutedEventArgs e);
        public delegate void Upgrade_ClickEventHandler(object sender, RoutedEventArgs e);

        public event Refresh_ClickEventHandler Refresh_Clicked;
        public event Dalriria_ClickEventHandler Dalriria_Clicked;
        public event Upgrade_ClickEventHandler Upgrade_Clicked;

        /// <summary>
        /// Uses the same delegate signature as Dalriria_Clicked.
        /// </summary>
        public event Dalriria_ClickEventHandler Invite_Clicked;

        private void Refresh_Click(object sender, RoutedEventArgs e)
        {
            // The null check skips raising when no handler is attached. All four click handlers
            // follow this pattern.
            if (Refresh_Clicked != null)
            {
                Refresh_Clicked(sender, e);
            }
        }

        private void Dalriria_Click(object sender, RoutedEventArgs e)
        {
            if (Dalriria_Clicked != null)
            {
                Dalriria_Clicked(sender, e);
            }
        }

        private void Upgrade_Click(object sender, RoutedEventArgs e)
        {
            if (Upgrade_Clicked != null)
            {
                Upgrade_Clicked(sender, e);
            }
        }

        private void Invite_Click(object sender, RoutedEventArgs e)
        {
            if (Invite_Clicked != null)
            {
                Invite_Clicked(sender, e);
            }
        }

    }
}
