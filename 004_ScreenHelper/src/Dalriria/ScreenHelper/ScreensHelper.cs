/*
 * Describes every attached monitor as a collection of CustomScreen records and carries that
 * collection as JSON between processes. Measuring reads each WinForms Screen and its effective DPI
 * in the calling process, and the serializer and deserializer move the result across standard
 * output. GetScreens runs the helper executable, parses what it prints, and measures locally
 * whenever that yields nothing. CurrentCustomScreen maps a WPF window onto one entry by monitor
 * device name.
 */
using System;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.Windows.Forms;
using Newtonsoft.Json;
using System.Windows;

namespace Dalriria.Core.Helpers
{
    public class ScreensHelper
    {
        #region Constructors

        public ScreensHelper()
        {
        }

        #endregion Constructors

        #region Methods

        public Collection<CustomScreen> CheckScreens()
        {
            return _CheckScreens();
        }

        /// <summary>
        /// The screens as Dalriria.ScreenHelper.exe beside the app prints them; measured in this
        /// process when the helper can't be run or its answer can't be read.
        /// </summary>
        public Collection<CustomScreen> GetScreens()
        {
            Collection<CustomScreen> screens = null;
            try
            {
                // The helper is looked up in the application's base directory and prints only when
                // given this exact argument.
                var info = new ProcessStartInfo(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Dalriria.ScreenHelper.exe"), "DalririaApp")
                {
                    UseShellExecute = false,
                    RedirectStandardOutput = true,
                    CreateNoWindow = true
                };
                using (var process = Process.Start(info))
                {
                    // Reading all of standard output before WaitForExit keeps the child from
                    // blocking on a full pipe while the parent waits.
                    screens = DeSerializeScreens(process.StandardOutput.ReadToEnd());
                    process.WaitForExit();
                }
            }
            catch (Exception e)
            {
                Console.WriteLine("GetScreens :: " + e.Message);
            }
            // A start failure, unparsable output, null or an empty list all fall back to measuring
            // in this process.
            return screens != null && screens.Count > 0 ? screens : CheckScreens();
        }

        /// <summary>
        /// The monitor that holds the larger part of the window, in device pixels.
        /// </summary>
        public Screen CurrentScreen(Window window)
        {
            return Screen.FromHandle(new System.Windows.Interop.WindowInteropHelper(window).Handle);
        }

        /// <summary>
        /// The entry of screens for the monitor that holds the window; the primary screen when none
        /// matches its device name.
        /// </summary>
        public CustomScreen CurrentCustomScreen(Window window, Collection<CustomScreen> screens)
        {
            string name = CurrentScreen(window).DeviceName;
            CustomScreen fallback = null;
            foreach (var screen in screens)
            {
                if (screen.Name == name)
                    return screen;
                // Keeps the first screen until a primary one is seen; an empty collection yields
                // null.
                if (fallback == null || screen.IsPrimary)
                    fallback = screen;
            }
            return fallback;
        }

        public string GetScreensSerialized(Collection<CustomScreen> screens)
        {
            return JsonConvert.SerializeObject(screens);
        }

        public Collection<CustomScreen> DeSerializeScreens(string serializedScreenData)
        {
            try
            {
                return JsonConvert.DeserializeObject<Collection<CustomScreen>>(serializedScreenData);
            }
            catch
            {
                // Any malformed or mismatched JSON yields null instead of an exception, and
                // GetScreens treats that as failure.
                return null;
            }
        }

        private Collection<CustomScreen> _CheckScreens()
        {
            Collection<CustomScreen> screens = new Collection<CustomScreen>();
            // Divides the primary working area in device pixels by the primary screen size in
            // device-independent units, for example 3840x2100 over 2560x1440 gives max(1.5, 1.458)
            // = 1.5. That one factor is applied to every monitor.
            double scaleDown = Math.Max(Screen.PrimaryScreen.WorkingArea.Width / SystemParameters.PrimaryScreenWidth, Screen.PrimaryScreen.WorkingArea.Height / SystemParameters.PrimaryScreenHeight);

            foreach (var screen in Screen.AllScreens)
            {
                screen.GetDpi(DpiType.Effective, out var dpiX, out var dpiY);
                // Effective DPI over 96 gives the scale, for example 144 gives 1.5.
                var scaleX = (double)dpiX / 96;
                var scaleY = (double)dpiY / 96;

                // Bounds divides by the primary-derived factor, BoundsScaled divides by this
                // monitor's own scale, and BoundsReal keeps device pixels. XAdjustment is the
                // origin minus the scaled origin, for example X = 3840 at 1.5 gives 3840 − 2560 =
                // 1280.
                screens.Add(new CustomScreen()
                {
                    Name = screen.DeviceName,
                    Bounds = new System.Drawing.Rectangle(Convert.ToInt32(screen.Bounds.Left / scaleDown), Convert.ToInt32(screen.Bounds.Top / scaleDown), Convert.ToInt32(screen.Bounds.Width / scaleDown), Convert.ToInt32(screen.Bounds.Height / scaleDown)),
                    BoundsScaled = new System.Drawing.Rectangle(Convert.ToInt32(screen.Bounds.Left / scaleX), Convert.ToInt32(screen.Bounds.Top / scaleY), Convert.ToInt32(screen.Bounds.Width / scaleX), Convert.ToInt32(screen.Bounds.Height / scaleY)),
                    BoundsReal = new System.Drawing.Rectangle(Convert.ToInt32(screen.Bounds.X), Convert.ToInt32(screen.Bounds.Y), Convert.ToInt32(screen.Bounds.Width), Convert.ToInt32(screen.Bounds.Height)),
                    ScaleX = scaleX,
                    ScaleY = scaleY,
                    XAdjustment = screen.Bounds.X - screen.Bounds.X / scaleX,
                    YAdjustment = screen.Bounds.Y - screen.Bounds.Y / scaleY,
                    IsPrimary = screen.Primary,
                });
            }
            return screens;
        }

        #endregion Methods
    }
}
