/*
 * Shows a window for one design application, chosen by the key "photoshop" or "illustrator".
 * SetApp picks the matching title and image. Closing the window only hides it, marks that
 * application's setting that it has started after installation, and saves the startup settings.
 */
using Dalriria.Core;
using Dalriria.Core.Helpers;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;

namespace Dalriria.UI
{
    public partial class ShareWithDalririaWindow
    {
        /// <summary>
        /// Set by SetApp. On close it decides which after-installation setting is set.
        /// </summary>
        private string _key;
        Dictionary<string, string> titles = new Dictionary<string, string>
        {
            {"photoshop", "Share Photoshop designs with Dalriria"},
            {"illustrator", "Share Illustrator designs with Dalriria"}
        };

        Dictionary<string, string> filePaths = new Dictionary<string, string>
        {
            {"photoshop", "/Dalriria.UI;component/Resources/Images/PS@2x.png"},
            {"illustrator", "/Dalriria.UI;component/Resources/Images/AI@2x.png"}
        };

        public ShareWithDalririaWindow()
        {
            InitializeComponent();
        }

        private void Button_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        /// <summary>
        /// The close is cancelled and the window hidden, so the same instance can be shown again.
        /// </summary>
        private void window_Closing(object sender, CancelEventArgs e)
        {
            e.Cancel = true;
            this.Visibility = Visibility.Hidden;
            if (_key == "photoshop")
            {
                UserSettings.Default.PhotoshopStartedAfterInstallation = true;
            }
            else if (_key == "illustrator")
            {
                UserSettings.Default.IllustratorStartedAfterInstallation = true;
            }
            
            // Settings are saved even when _key matches neither application.
            UserData.SaveSettings(JSSettingsType.StartupSettings, true);
        }

        /// <summary>
        /// _key is stored before the lookups run. An unknown key throws from the dictionary
        /// indexer, which is swallowed, so Title and the image stay as they were.
        /// </summary>
        internal void SetApp(string key)
        {
            _key = key;
            try
            {
                Title = titles[key];
                appImage.Source = new BitmapImage(new Uri(filePaths[key], UriKind.Relative)); 
            }
            catch (Exception)
            {
            }
        }
    }
}
