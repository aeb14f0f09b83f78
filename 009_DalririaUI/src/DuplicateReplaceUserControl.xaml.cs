using System.Windows;
using System.Windows.Controls;
using Dalriria.Core.Helpers;
using Dalriria.Core.Messenger;

namespace Dalriria.UI
{
    /// <summary>
    /// Asks what to do with an upload whose name already exists: ReplaceItem, DuplicateItem or
    /// CancelReplaceDuplicate, each carrying the item. Any answer unlocks the main window and
    /// brings back the file list.
    /// </summary>
    public partial class DuplicateReplaceUserControl : UserControl
    {
        public DuplicateReplaceUserControl()
        {
            InitializeComponent();
        }

        /// <summary>
        /// The item the question is about.
        /// </summary>
        public JSItem jsItem { get; set; }

        /// <summary>
        /// Shows the file name ("name.ext") the question is about.
        /// </summary>
        public void SetDescription(string description)
        {
            txtDescription.Text = description;
        }

        private void Replace_Click(object sender, RoutedEventArgs e)
        {
            Answer(JSMessageNames.ReplaceItem);
        }

        private void Duplicate_Click(object sender, RoutedEventArgs e)
        {
            Answer(JSMessageNames.DuplicateItem);
        }

        private void Cancel_Click(object sender, RoutedEventArgs e)
        {
            Answer(JSMessageNames.CancelReplaceDuplicate);
        }

        private void Answer(string messageName)
        {
            MessageManager.Shared.SendMessage(new JSMessage(messageName, jsItem));
            MessageManager.Shared.SendMessage(new JSMessage(JSMessageNames.UnlockWindow));
            MessageManager.Shared.SendMessage(new JSMessage(JSMessageNames.UIShowControl, SYVAVOControlNames.UIControlFilePanel));
        }
    }
}
