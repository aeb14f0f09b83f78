/*
 * Adds a "Share with Dalriria" context-menu entry for any file class or directory, which passes
 * the selected paths to the Dalriria application under the "[upload]" tag. A click runs
 * SendFileToDalriria, which probes a named mutex. It then either starts Dalriria.exe with the
 * paths as arguments or writes them to the "Dalriria.WindowsApp.Pipe" named pipe.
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

[ComVisible(true)]
[COMServerAssociation(AssociationType.Class, "*")]
[COMServerAssociation(AssociationType.Directory, "*")]
public class DalririaUploadExt : SharpContextMenu
{
    protected override bool CanShowMenu()
    {
        // There is no filtering, so the entry appears for every selection, including several items
        // at once.
        return true;
    }

    protected override ContextMenuStrip CreateMenu()
    {
        var menu = new ContextMenuStrip();

        ToolStripMenuItem menuItem = new ToolStripMenuItem()
        {
            Text = "Share with Dalriria",
        };
        Stream stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("Dalriria.ShellExtension.kangaroo.ico");
        menuItem.Image = Image.FromStream(stream);
        menuItem.Click += (sender, args) => SendFileToDalriria();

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
                // A 10 ms probe where success means no other process holds the mutex, which is
                // then released straight away in finally.
                if (mutex.WaitOne(TimeSpan.FromMilliseconds(10), false))
                {
                    lockWasTaken = true;
                }
            }
            catch (System.Threading.AbandonedMutexException)
            {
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
            // Several items become one argument string, so "C:\a.txt" and "C:\b dir" give
            // `[upload]"C:\a.txt"::"C:\b dir"`, and the quotes keep spaces inside paths.
            var arguments = String.Join("::", SelectedItemPaths.Select(x => $"\"{x}\""));
            Process.Start(new ProcessStartInfo()
            {
                FileName = applicationPath,
                Arguments = "[upload]" + arguments
            });
        }
        else
        {
            // The pipe message joins the raw paths with "::" without quotes, and the client waits
            // up to 1000 ms to connect.
            var arguments = String.Join("::", SelectedItemPaths);
            var pipeHelper = new JSPipeClient();
            var message = "[upload]" + arguments;
            pipeHelper.Send(message, "Dalriria.WindowsApp.Pipe", 1000);
        }
    }
}
}
