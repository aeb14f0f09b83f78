/*
 * Adds an "Annotate with Dalriria" context-menu entry for a single selected .png, .jpg or .jpeg
 * file and passes its path to the Dalriria application. CanShowMenu decides whether the entry
 * appears, and CreateMenu builds it with an embedded icon. A click runs SendFileToDalriria, which
 * probes a named mutex and then either starts Dalriria.exe with the path as an argument or sends
 * it over a named pipe.
 */
using System.Diagnostics;
using SharpShell.Attributes;
using SharpShell.SharpContextMenu;
using System.Linq;
using System.Windows.Forms;
using System.Drawing;
using System.Reflection;
using System.IO;
using System;
using System.Runtime.InteropServices;
using Dalriria.ShellExtension.Helpers;

namespace Dalriria.ShellExtension
{

/// <summary>
/// The COM association covers all files, and CanShowMenu applies the extension filter.
/// </summary>
[ComVisible(true)]
[COMServerAssociation(AssociationType.AllFiles, "*")]
public class DalririaAnnotateExt : SharpContextMenu
{
    protected override bool CanShowMenu()
    {
        // ToLower makes the extension check case-insensitive, so "Photo.JPG" qualifies, while
        // selecting two files hides the entry.
        return SelectedItemPaths.Count() == 1 && (Path.GetExtension(SelectedItemPaths.First()).ToLower() == ".png" || Path.GetExtension(SelectedItemPaths.First()).ToLower() == ".jpg" || Path.GetExtension(SelectedItemPaths.First()).ToLower() == ".jpeg" || Path.GetExtension(SelectedItemPaths.First()).ToLower() == ".PNG");
    }

    protected override ContextMenuStrip CreateMenu()
    {
        var menu = new ContextMenuStrip();

        ToolStripMenuItem menuItem = new ToolStripMenuItem
        {
            Text = "Annotate with Dalriria",
        };
        Stream stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("Dalriria.ShellExtension.kangaroo.ico");
        menuItem.Image = Image.FromStream(stream);

        menuItem.Click += (sender, args) => SendFileToDalriria();
        // The separator goes above the item, setting it apart from the entries listed before it.
        menu.Items.Add(new ToolStripSeparator());
        menu.Items.Add(menuItem);

        return menu;
    }

    private void SendFileToDalriria()
    {
        var lockName = "Dalriria.WindowsApp.Mutex.Lock";
        bool lockWasTaken = false;
        using (var mutex = new System.Threading.Mutex(false, lockName))
        {
            try
            {
                // Waits at most 10 ms, and a free mutex acquired here is released in finally at
                // once, so this only probes whether another process holds it.
                if (mutex.WaitOne(TimeSpan.FromMilliseconds(10), false))
                {
                    lockWasTaken = true;
                }
            }
            catch (System.Threading.AbandonedMutexException)
            {
                // An abandoned mutex, left by an owner that exited without releasing it, still
                // gives this thread ownership, so it counts as taken and must be released.
                lockWasTaken = true;
            }
            finally
            {
                if (lockWasTaken)
                    mutex.ReleaseMutex();
            }
        }

        if (lockWasTaken)
        {
            var applicationPath = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) + @"\Dalriria.exe";
            // Each path is quoted and joined with "::", so a single file gives
            // `[annotate]"C:\pics\a.png"`.
            var arguments = String.Join("::", SelectedItemPaths.Select(x => $"\"{x}\""));
            Process.Start(new ProcessStartInfo()
            {
                FileName = applicationPath,
                Arguments = "[annotate]" + arguments
            });
        }
        else
        {
            var arguments = String.Join("::", SelectedItemPaths);
            var pipeHelper = new JSPipeClient();
            var message = "[annotate]" + arguments;
            pipeHelper.Send(message, "Dalriria.WindowsApp.Pipe", 1000);
        }
    }
}
}
