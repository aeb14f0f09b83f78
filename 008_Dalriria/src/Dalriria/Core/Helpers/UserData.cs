using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Configuration;
using System.IO;
using Newtonsoft.Json;

namespace Dalriria.Core.Helpers
{
    /// <summary>
    /// Reads and writes <see cref="Settings"/> and <see cref="UserSettings"/> by key, keeps the
    /// access token, and saves the settings with a copy in the app's data folder that
    /// <see cref="RestoreAllSettings"/> reads back after an update or a reset.
    /// </summary>
    public static class UserData
    {
        private static readonly object _lock = new object();

        public static object GetSettingsForKey(string key)
        {
            return Settings.Default[key];
        }

        /// <summary>
        /// Sets the application setting and saves it.
        /// </summary>
        public static void SetSettingsForKey(string key, object value)
        {
            Settings.Default[key] = value;
            SaveSettings(JSSettingsType.Application);
        }

        public static object GetUserSettingsForKey(string key)
        {
            return UserSettings.Default[key];
        }

        /// <summary>
        /// The signed-in user's access token; empty when nobody is signed in.
        /// </summary>
        public static string GetAccessToken()
        {
            return UserSettings.Default.AccessToken ?? "";
        }

        public static void SetAccessToken(string token)
        {
            UserSettings.Default.AccessToken = token ?? "";
            SaveSettings(JSSettingsType.User);
        }

        public static bool IsFreeUser()
        {
            return "Free".Equals(UserSettings.Default.UserType, StringComparison.InvariantCultureIgnoreCase);
        }

        public static void SaveSettings()
        {
            SaveSettings(JSSettingsType.All, true);
        }

        public static void SaveSettings(JSSettingsType type)
        {
            SaveSettings(type, true);
        }

        /// <summary>
        /// Saves both settings files, whichever type is named, so no change is lost. With keepCopy,
        /// the values of the named type (Application, User or All) are also copied to the app's
        /// data folder for <see cref="RestoreAllSettings"/>.
        /// </summary>
        public static void SaveSettings(JSSettingsType type, bool keepCopy)
        {
            lock (_lock)
            {
                try
                {
                    Settings.Default.Save();
                    UserSettings.Default.Save();
                    if (keepCopy)
                    {
                        if (type != JSSettingsType.User)
                            WriteCopy(Settings.Default);
                        if (type != JSSettingsType.Application)
                            WriteCopy(UserSettings.Default);
                    }
                }
                catch (Exception ex)
                {
                    JSLog.Log("UserData > SaveSettings failed: " + ex.Message, JSLog.LogType.Exception, JSLog.LogLevel.Error);
                }
            }
        }

        /// <summary>
        /// Puts back the values last copied by <see cref="SaveSettings(JSSettingsType, bool)"/> for
        /// the type (User or Application) and saves them. Empty when no copy exists.
        /// </summary>
        public static SettingsRestoreResult RestoreAllSettings(JSSettingsType type)
        {
            lock (_lock)
            {
                return ReadCopy(type == JSSettingsType.User ? (ApplicationSettingsBase)UserSettings.Default : Settings.Default);
            }
        }

        private static string CopyPath(ApplicationSettingsBase settings)
        {
            return Path.Combine(JSPaths.GetFolder("Settings"), settings.GetType().Name + ".json");
        }

        private static void WriteCopy(ApplicationSettingsBase settings)
        {
            var values = new Dictionary<string, string>();
            foreach (SettingsProperty property in settings.Properties)
            {
                var converter = TypeDescriptor.GetConverter(property.PropertyType);
                values[property.Name] = converter.ConvertToInvariantString(settings[property.Name]);
            }
            File.WriteAllText(CopyPath(settings), JsonConvert.SerializeObject(values, Formatting.Indented));
        }

        private static SettingsRestoreResult ReadCopy(ApplicationSettingsBase settings)
        {
            string path = CopyPath(settings);
            if (!File.Exists(path))
                return SettingsRestoreResult.Empty;
            try
            {
                var values = JsonConvert.DeserializeObject<Dictionary<string, string>>(File.ReadAllText(path));
                foreach (SettingsProperty property in settings.Properties)
                {
                    if (values == null || !values.TryGetValue(property.Name, out string value))
                        continue;
                    settings[property.Name] = TypeDescriptor.GetConverter(property.PropertyType).ConvertFromInvariantString(value);
                }
                settings.Save();
                return SettingsRestoreResult.Success;
            }
            catch (Exception ex)
            {
                JSLog.Log("UserData > RestoreAllSettings failed: " + ex.Message, JSLog.LogType.Exception, JSLog.LogLevel.Error);
                return SettingsRestoreResult.Failed;
            }
        }
    }
}
