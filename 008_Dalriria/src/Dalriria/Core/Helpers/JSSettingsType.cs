namespace Dalriria.Core.Helpers
{
    /// <summary>
    /// Which settings a save or restore is about: the application's (Settings), the user's
    /// (UserSettings) or all. The other names are synonyms of these.
    /// </summary>
    public enum JSSettingsType
    {
        Application,
        User,
        All,
        Global = Application,
        AppOptions = Application,
        Flag = Application,
        Recording = Application,
        SETTINGS_LOCAL = Application,
        Account = User,
        StartupSettings = User
    }
}
