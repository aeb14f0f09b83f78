// Does Explorer's part for the shell extension: hands the selected paths to each context-menu
// extension, asks for its menu and clicks its items, as a right-click and a click in Explorer do.
// ShellExtensionHost.exe PATH...
using System;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Dalriria.ShellExtension;
using SharpShell.SharpContextMenu;

namespace ShellExtensionHost
{
    internal static class Program
    {
        [STAThread]
        private static int Main(string[] args)
        {
            if (args.Length == 0)
            {
                Console.WriteLine("usage: ShellExtensionHost.exe PATH...");
                return 1;
            }

            // Explorer hands over full paths.
            var paths = args.Select(Path.GetFullPath).ToList();
            foreach (SharpContextMenu extension in new SharpContextMenu[] { new DalririaAnnotateExt(), new DalririaUploadExt() })
            {
                extension.Initialize(paths);
                using (ContextMenuStrip menu = extension.QueryContextMenu())
                {
                    if (menu == null)
                    {
                        Console.WriteLine(extension.GetType().Name + ": no menu");
                        continue;
                    }
                    foreach (var item in menu.Items.OfType<ToolStripMenuItem>())
                    {
                        Console.WriteLine(extension.GetType().Name + ": " + item.Text);
                        item.PerformClick();
                    }
                }
            }
            return 0;
        }
    }
}
