using Dalriria.ScreenHelper;
using Dalriria.Core.Helpers;
using System;
using System.Runtime.InteropServices;
using System.Windows;

namespace Dalriria.ScreenHelper
{
    /// <summary>
    /// Interaction logic for App.xaml
    /// </summary>
    public partial class App : Application
    {
        [DllImport("Kernel32.dll")]
        public static extern bool AttachConsole(int processId);

        protected override void OnStartup(StartupEventArgs e)
        {
            // -1 attaches to the parent process's console so Console output reaches the caller; a
            // WPF app has no console of its own.
            AttachConsole(-1);

            // Only the exact, case-sensitive argument "DalririaApp" triggers output; any other
            // launch exits silently.
            if (e.Args.Length == 0 || !e.Args[0].Equals("DalririaApp"))
            {
                Shutdown();
                return;
            }

            ScreensHelper screensHelper = new ScreensHelper();
            var screens = screensHelper.CheckScreens();
            Console.WriteLine(screensHelper.GetScreensSerialized(screens));

            Shutdown();
        }
    }
}
