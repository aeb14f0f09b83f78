// Stand-in for SharpShell's SharpContextMenu: Explorer (the host) sets the selected paths, asks
// CanShowMenu and shows the menu CreateMenu builds. Initialize and QueryContextMenu are Explorer's part.
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;

namespace SharpShell.SharpContextMenu
{
    public abstract class SharpContextMenu
    {
        protected IEnumerable<string> SelectedItemPaths { get; private set; } = Enumerable.Empty<string>();

        protected abstract bool CanShowMenu();

        protected abstract ContextMenuStrip CreateMenu();

        /// <summary>Explorer hands over the selected items.</summary>
        public void Initialize(IEnumerable<string> selectedItemPaths)
        {
            SelectedItemPaths = selectedItemPaths.ToList();
        }

        /// <summary>Explorer asks for the menu: null when the extension does not show one.</summary>
        public ContextMenuStrip QueryContextMenu()
        {
            return CanShowMenu() ? CreateMenu() : null;
        }
    }
}
