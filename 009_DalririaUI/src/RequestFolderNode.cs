/*
 * Holds the state of one row in a folder tree that a UI binds to: names, inline error text,
 * expansion, selection and loading. The text and state setters raise PropertyChanged only when the
 * value actually changes, and ShowExpander is computed from several flags, so the setters that
 * affect it raise that notification themselves. Parent and Children link the nodes into a tree.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;

namespace Dalriria.UI
{
    public class RequestFolderNode : INotifyPropertyChanged
    {
        private string _name = "";
        private string _editorName = "";
        private string _inlineError = "";
        private bool _isExpanded;
        private bool _isSelected;
        private bool _isLoading;
        private bool _childrenLoaded;
        private bool? _hasChildren;

        public event PropertyChangedEventHandler PropertyChanged;

        public string Code { get; set; } = "";
        public RequestFolderNode Parent { get; set; }
        public ObservableCollection<RequestFolderNode> Children { get; } = new ObservableCollection<RequestFolderNode>();
        public bool IsLibraryRoot { get; set; }
        public bool IsTeamLibrary { get; set; }
        public bool IsEditor { get; set; }
        public bool IsLoadMore { get; set; }
        public int NextOffset { get; set; }

        public string Name
        {
            get => _name;
            set
            {
                if (_name == value) return;
                _name = value;
                Notify(nameof(Name));
            }
        }

        public string EditorName
        {
            get => _editorName;
            set
            {
                if (_editorName == value) return;
                _editorName = value;
                Notify(nameof(EditorName));
            }
        }

        public string InlineError
        {
            get => _inlineError;
            set
            {
                if (_inlineError == value) return;
                // Null is stored as "", so HasInlineError stays consistent and bindings never
                // receive null text.
                _inlineError = value ?? "";
                Notify(nameof(InlineError));
                Notify(nameof(HasInlineError));
            }
        }

        public bool HasInlineError => !string.IsNullOrEmpty(_inlineError);

        public bool IsExpanded
        {
            get => _isExpanded;
            set
            {
                if (_isExpanded == value) return;
                _isExpanded = value;
                Notify(nameof(IsExpanded));
            }
        }

        public bool IsSelected
        {
            get => _isSelected;
            set
            {
                if (_isSelected == value) return;
                _isSelected = value;
                Notify(nameof(IsSelected));
            }
        }

        public bool IsLoading
        {
            get => _isLoading;
            set
            {
                if (_isLoading == value) return;
                _isLoading = value;
                Notify(nameof(IsLoading));
            }
        }

        // null = unknown (server did not say), so we keep the expander until we actually load and see the result.
        public bool? HasChildren
        {
            get => _hasChildren;
            set
            {
                if (_hasChildren == value) return;
                _hasChildren = value;
                // Only ShowExpander is announced here, since it is what depends on this value.
                Notify(nameof(ShowExpander));
            }
        }

        public bool ChildrenLoaded
        {
            get => _childrenLoaded;
            set
            {
                if (_childrenLoaded == value) return;
                _childrenLoaded = value;
                Notify(nameof(ChildrenLoaded));
                // ShowExpander is announced as well, because once children are loaded it follows
                // Children.Count instead of HasChildren.
                Notify(nameof(ShowExpander));
            }
        }

        public bool ShowExpander
        {
            get
            {
                // Editor and load-more rows never expand; for ordinary folders an unknown
                // HasChildren still shows the expander, and only an explicit false hides it before
                // loading.
                if (IsEditor || IsLoadMore)
                    return false;
                // Always give the synthetic library roots an expander so the personal workspace and Team Library stay visible.
                if (IsLibraryRoot)
                    return true;
                if (ChildrenLoaded)
                    return Children.Count > 0;
                if (HasChildren == false)
                    return false;
                return true;
            }
        }

        // Called after the children collection changes so ShowExpander can be re-evaluated.
        public void NotifyChildrenChanged() => Notify(nameof(ShowExpander));

        private void Notify(string propertyName) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }
}
