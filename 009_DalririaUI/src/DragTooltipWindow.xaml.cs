using System.Windows;

namespace Dalriria.UI
{
    /// <summary>
    /// The hint beside the tray icon while something is dragged onto it. Made hidden; its owner
    /// places it and sets Visibility.
    /// </summary>
    public partial class DragTooltipWindow : Window
    {
        public DragTooltipWindow()
        {
            InitializeComponent();
        }
    }
}
