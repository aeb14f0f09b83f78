using System;
using System.Collections.ObjectModel;
using System.Windows.Forms;
using Newtonsoft.Json;
using System.Windows;

namespace Dalriria.ScreenHelper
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
                // Malformed JSON yields null rather than an exception; callers must check for it.
                return null;
            }
        }

        private Collection<CustomScreen> _CheckScreens()
        {
            Collection<CustomScreen> screens = new Collection<CustomScreen>();
            // Ratio of the primary screen's device pixels to WPF units; e.g. width 1920 over 1536
            // gives 1.25. Uses WorkingArea, so a taskbar can shrink the ratio.
            double scaleDown = Math.Max(Screen.PrimaryScreen.WorkingArea.Width / SystemParameters.PrimaryScreenWidth, Screen.PrimaryScreen.WorkingArea.Height / SystemParameters.PrimaryScreenHeight);

            foreach (var screen in Screen.AllScreens)
            {
                screen.GetDpi(DpiType.Effective, out var dpiX, out var dpiY);
                // 96 DPI is 100% scaling, so 144 DPI gives a scale of 1.5.
                var scaleX = (double)dpiX / 96;
                var scaleY = (double)dpiY / 96;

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
