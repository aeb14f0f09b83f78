/*
 * Exposes one shared routed command, Delete, that tokenized text box elements can bind to; its
 * instance is created once, when the class is first used.
 */
using System.Windows;
using System.Windows.Automation.Peers;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;

namespace Xceed.Wpf.Toolkit
{
    public static class TokenizedTextBoxCommands
    {
        public static RoutedCommand Delete
        {
            get
            {
                return _deleteCommand;
            }
        }

        static RoutedCommand _deleteCommand = new RoutedCommand();
    }
}
