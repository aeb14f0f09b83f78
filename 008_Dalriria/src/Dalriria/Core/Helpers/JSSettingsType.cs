namespace Dalriria.Core.Helpers
{
    public enum JSSettingsType
    {
        Application,
        User
    }
}
