/*
 * Two event-argument types whose values are fixed at construction and exposed only through
 * getters: one carries whether Alt was held plus a list of dropped file paths, the other carries a
 * shortcut string.
 */
using System;

namespace Dalriria.UI.UIHelper
{
    public class FileDropEventArgs : EventArgs
    {
        private bool _altPressed = false;
        public bool AltPressed
        {
            get
            {
                return _altPressed;
            }
        }

        private string[] _fileList = null;
        public string[] FileList
        {
            get
            {
                return _fileList;
            }
        }

        public FileDropEventArgs(bool altPressed, string[] fileList)
        {
            _altPressed = altPressed;
            // Keeps the caller's array reference as given, so later changes to that array show
            // through FileList.
            _fileList = fileList;
        }
    }
    public class ShortcutChangedEventArgs : EventArgs
    {
        private string _shortcut = "";
        public string Shortcut
        {
            get
            {
                return _shortcut;
            }
        }
        public ShortcutChangedEventArgs(string shortcut)
        {
            _shortcut = shortcut;
        }
    }
}
