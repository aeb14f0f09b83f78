/*
 * Gives a bottom bar whose XAML content is placed into an inner host panel, and whose buttons open
 * web pages or send named messages to one shared manager. Each click handler works on its own, and
 * no state is shared beyond that manager.
 */
using Dalriria.Core.Helpers;
using Dalriria.Core.Messenger;
using System.Windows;
using System.Windows.Controls;

namespace Dalriria.UI.Controls
{
    /// <summary>
    /// Interaction logic for BottomBarLogin.xaml
    /// </summary>
    [System.Windows.Markup.ContentProperty("Children")]
    public partial class BottomBarLogin : System.Windows.Controls.UserControl
    {
        /// <summary>
        /// Registered read-only, so only this class can set the value, through the key; reads go
        /// through the key's DependencyProperty.
        /// </summary>
        public static readonly DependencyPropertyKey ChildrenProperty = DependencyProperty.RegisterReadOnly("Children", typeof(UIElementCollection), typeof(BottomBarLogin), new PropertyMetadata());

        public UIElementCollection Children
        {
            get
            {
                return (UIElementCollection)GetValue(ChildrenProperty.DependencyProperty);
            }
            private set
            {
                SetValue(ChildrenProperty, value);
            }
        }

        /// <summary>
        /// Every menu action goes through the shared SYVAVOManager instance, not one per control.
        /// </summary>
        SYVAVOManager _uiManager = SYVAVOManager.Shared;

        public BottomBarLogin()
        {
            InitializeComponent();
            // This must run after InitializeComponent, because PART_Host only exists from then on.
            // Because of the ContentProperty attribute, elements written as this control's content
            // go straight into PART_Host.
            Children = PART_Host.Children;
        }

        private void Dalriria_Click(object sender, RoutedEventArgs e)
        {
            WebAPI.OpenUrlInBrowser(WebUrls.URL_BASE_REQUEST);
        }

        private void Preferences_Click(object sender, RoutedEventArgs e)
        {
            // The message asks the manager to show the preference control; the manager decides
            // how.
            _uiManager.UIMessageHandler(new JSMessage(JSMessageNames.UIShowControl, SYVAVOControlNames.UIControlPreference));
        }
        private void Takethetour_Click(object sender, RoutedEventArgs e)
        {
            _uiManager.UIMessageHandler(new JSMessage(JSMessageNames.ShowTourAgain));
        }

        private void Help_Click(object sender, RoutedEventArgs e)
        {
            WebAPI.OpenUrlInBrowser(WebUrls.URL_HELP);
        }
        private void Quit_Click(object sender, RoutedEventArgs e)
        {
            _uiManager.UIMessageHandler(new JSMessage(JSMessageNames.QuitDalriria));
        }
        /// <summary>
        /// The button's own context menu is enabled and opened, anchored directly below that
        /// button.
        /// </summary>
        private void Settings_Clicked(object sender, RoutedEventArgs e)
        {
            (sender as Button).ContextMenu.IsEnabled = true;
            (sender as Button).ContextMenu.PlacementTarget = (sender as Button);
            (sender as Button).ContextMenu.Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom;
            (sender as Button).ContextMenu.IsOpen = true;
        }
    }
}
