using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Dalriria.Core;
using Dalriria.Core.Helpers;
using Dalriria.Core.Messenger;

namespace Dalriria.UI.Controls
{
    /// <summary>
    /// The search box of the top bar. Return searches the files for its text (Search carries the
    /// text; the app is in SearchMode and SearchList while results show); the cancel button or
    /// Escape goes back to the selected list.
    /// </summary>
    public partial class SearchPanelUC : UserControl
    {
        private bool _searching;

        public SearchPanelUC()
        {
            InitializeComponent();
        }

        private void txtSearch_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Return)
            {
                Search();
            }
            else if (e.Key == Key.Escape)
            {
                CancelSearch_Click(sender, e);
            }
        }

        private void Search_Click(object sender, RoutedEventArgs e)
        {
            Search();
        }

        private void Search()
        {
            string text = txtSearch.Text.Trim();
            if (text.Length == 0)
            {
                return;
            }
            Settings.Default.SearchString = text;
            if (!_searching)
            {
                _searching = true;
                SetSearchState(true);
            }
            MessageManager.Shared.SendMessage(new JSMessage(JSMessageNames.Search, text));
        }

        /// <summary>
        /// Empties the box and leaves the search state. Sends no message: the CancelSearch and
        /// LoadList messages call this.
        /// </summary>
        public void CancelSearch()
        {
            txtSearch.Text = "";
            if (_searching)
            {
                _searching = false;
                SetSearchState(false);
            }
        }

        private void CancelSearch_Click(object sender, RoutedEventArgs e)
        {
            bool wasSearching = _searching;
            CancelSearch();
            if (wasSearching)
            {
                MessageManager.Shared.SendMessage(new JSMessage(JSMessageNames.LoadList, UserSettings.Default.ListSelected));
            }
        }

        private static void SetSearchState(bool searching)
        {
            JSApplicationStateHelper.UpdateAppStates(new List<KeyValuePair<object, bool>>
            {
                new KeyValuePair<object, bool>(JSApplicationState.SearchMode, searching),
                new KeyValuePair<object, bool>(JSApplicationState.SearchList, searching)
            });
        }
    }
}
