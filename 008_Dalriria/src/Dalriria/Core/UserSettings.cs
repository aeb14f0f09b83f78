/*
 * Typed, user-scoped settings built on ApplicationSettingsBase. Each property reads and writes the
 * base indexer under its own name. When nothing is stored yet, the attribute's default string is
 * converted to the property's type on first read. One synchronized instance is reached through
 * Default. The controller fills many of these values from the server's user and workspace answer.
 * Setting a property changes only the value in memory until Save writes the user's user.config.
 */
using System.Configuration;

namespace Dalriria.Core
{
    /// <summary>
    /// What the app keeps about the signed-in user and the selected workspace's plan, in the
    /// user's user.config.
    /// </summary>
    public sealed class UserSettings : ApplicationSettingsBase
    {
        /// <summary>
        /// Synchronized wraps the instance so that reads and writes through it are serialized,
        /// since the controller sets these values from the threads that deliver messages while the
        /// UI reads them; the cast is needed because Synchronized returns SettingsBase.
        /// </summary>
        private static readonly UserSettings _default = (UserSettings)Synchronized(new UserSettings());

        /// <summary>
        /// Every caller shares this one instance, so a value set anywhere is seen everywhere at
        /// once, before any save.
        /// </summary>
        public static UserSettings Default
        {
            get { return _default; }
        }

        [UserScopedSetting]
        [DefaultSettingValue("")]
        public string AccessToken
        {
            // The indexer key must match the property name exactly: ApplicationSettingsBase throws
            // SettingsPropertyNotFoundException for a name it has no property for, and the same
            // holds for every property below.
            get { return (string)this["AccessToken"]; }
            set { this["AccessToken"] = value; }
        }

        [UserScopedSetting]
        [DefaultSettingValue("")]
        public string AvatarCachedUrl
        {
            get { return (string)this["AvatarCachedUrl"]; }
            set { this["AvatarCachedUrl"] = value; }
        }

        [UserScopedSetting]
        [DefaultSettingValue("")]
        public string AvatarFullCachedUrl
        {
            get { return (string)this["AvatarFullCachedUrl"]; }
            set { this["AvatarFullCachedUrl"] = value; }
        }

        [UserScopedSetting]
        [DefaultSettingValue("True")]
        public bool DownloadAllowed
        {
            // Default True, so downloads count as allowed until a workspace plan is read;
            // SetUserDataBasedOnWorkspacePlan then overwrites it with the workspace's flag.
            get { return (bool)this["DownloadAllowed"]; }
            set { this["DownloadAllowed"] = value; }
        }

        [UserScopedSetting]
        [DefaultSettingValue("")]
        public string Email
        {
            get { return (string)this["Email"]; }
            set { this["Email"] = value; }
        }

        [UserScopedSetting]
        [DefaultSettingValue("0")]
        public long FileSizeLimit
        {
            // Kept as a long, taken from the workspace's maximum file size; the default 0 stands
            // until a plan has been read.
            get { return (long)this["FileSizeLimit"]; }
            set { this["FileSizeLimit"] = value; }
        }

        [UserScopedSetting]
        [DefaultSettingValue("0")]
        public int FreeActionsAvailable
        {
            get { return (int)this["FreeActionsAvailable"]; }
            set { this["FreeActionsAvailable"] = value; }
        }

        [UserScopedSetting]
        [DefaultSettingValue("0")]
        public double GmtOffset
        {
            get { return (double)this["GmtOffset"]; }
            set { this["GmtOffset"] = value; }
        }

        [UserScopedSetting]
        [DefaultSettingValue("False")]
        public bool IllustratorStartedAfterInstallation
        {
            get { return (bool)this["IllustratorStartedAfterInstallation"]; }
            set { this["IllustratorStartedAfterInstallation"] = value; }
        }

        [UserScopedSetting]
        [DefaultSettingValue("Personal")]
        public string ListSelected
        {
            // Holds one of the names GetList knows ("Personal", "Team", "Favorites", "Shared");
            // LoadList stores it, and the controller uses it to pick the list handed to the panel
            // and the personal or team upload queue.
            get { return (string)this["ListSelected"]; }
            set { this["ListSelected"] = value; }
        }

        [UserScopedSetting]
        [DefaultSettingValue("0")]
        public double PercentageUsed
        {
            get { return (double)this["PercentageUsed"]; }
            set { this["PercentageUsed"] = value; }
        }

        [UserScopedSetting]
        [DefaultSettingValue("False")]
        public bool PhotoshopStartedAfterInstallation
        {
            get { return (bool)this["PhotoshopStartedAfterInstallation"]; }
            set { this["PhotoshopStartedAfterInstallation"] = value; }
        }

        [UserScopedSetting]
        [DefaultSettingValue("")]
        public string RecordingRatio
        {
            get { return (string)this["RecordingRatio"]; }
            set { this["RecordingRatio"] = value; }
        }

        [UserScopedSetting]
        [DefaultSettingValue("")]
        public string SelectedWorkspaceId
        {
            get { return (string)this["SelectedWorkspaceId"]; }
            // GetUserInformation looks the workspace up by this id first; an id no longer among
            // the user's workspaces falls back to the default one, then the first. Sign-out clears
            // it.
            set { this["SelectedWorkspaceId"] = value; }
        }

        [UserScopedSetting]
        [DefaultSettingValue("")]
        public string SelectedWorkspaceURI
        {
            get { return (string)this["SelectedWorkspaceURI"]; }
            set { this["SelectedWorkspaceURI"] = value; }
        }

        [UserScopedSetting]
        [DefaultSettingValue("False")]
        public bool ShortUrl
        {
            get { return (bool)this["ShortUrl"]; }
            set { this["ShortUrl"] = value; }
        }

        [UserScopedSetting]
        [DefaultSettingValue("")]
        public string SkippedVersion
        {
            get { return (string)this["SkippedVersion"]; }
            set { this["SkippedVersion"] = value; }
        }

        [UserScopedSetting]
        [DefaultSettingValue("0")]
        public long StorageSize
        {
            get { return (long)this["StorageSize"]; }
            set { this["StorageSize"] = value; }
        }

        [UserScopedSetting]
        [DefaultSettingValue("0")]
        public long StorageUsed
        {
            get { return (long)this["StorageUsed"]; }
            set { this["StorageUsed"] = value; }
        }

        [UserScopedSetting]
        [DefaultSettingValue("")]
        public string TeamInviteUrl
        {
            get { return (string)this["TeamInviteUrl"]; }
            set { this["TeamInviteUrl"] = value; }
        }

        [UserScopedSetting]
        [DefaultSettingValue("")]
        public string TeamName
        {
            get { return (string)this["TeamName"]; }
            set { this["TeamName"] = value; }
        }

        /// <summary>
        /// Defaults to "light", but GetUserInformation writes "" when the server's answer has no
        /// theme, so readers can meet an empty value.
        /// </summary>
        [UserScopedSetting]
        [DefaultSettingValue("light")]
        public string Theme
        {
            get { return (string)this["Theme"]; }
            set { this["Theme"] = value; }
        }

        [UserScopedSetting]
        [DefaultSettingValue("")]
        public string TrialType
        {
            get { return (string)this["TrialType"]; }
            set { this["TrialType"] = value; }
        }

        [UserScopedSetting]
        [DefaultSettingValue("0")]
        public int UnreadActivitiesCount
        {
            get { return (int)this["UnreadActivitiesCount"]; }
            set { this["UnreadActivitiesCount"] = value; }
        }

        [UserScopedSetting]
        [DefaultSettingValue("True")]
        public bool UploadAllowed
        {
            // Default True, like DownloadAllowed, until the workspace's own flag replaces it.
            get { return (bool)this["UploadAllowed"]; }
            set { this["UploadAllowed"] = value; }
        }

        [UserScopedSetting]
        [DefaultSettingValue("0")]
        public int UploadsAvailable
        {
            // UpdateUploadsAvailable lowers this by one per completed upload where the limit is
            // enforced, never below 0.
            get { return (int)this["UploadsAvailable"]; }
            set { this["UploadsAvailable"] = value; }
        }

        [UserScopedSetting]
        [DefaultSettingValue("")]
        public string UserName
        {
            get { return (string)this["UserName"]; }
            set { this["UserName"] = value; }
        }

        [UserScopedSetting]
        [DefaultSettingValue("Free")]
        public string UserType
        {
            // Default "Free"; SetUserDataBasedOnWorkspacePlan title-cases the workspace plan, so
            // "BUSINESS" is stored as "Business".
            get { return (string)this["UserType"]; }
            set { this["UserType"] = value; }
        }

        [UserScopedSetting]
        [DefaultSettingValue("False")]
        public bool Verified
        {
            // Cleared on sign-out; RefreshUserInformationAndResendVerificationEmail resends the
            // e-mail only while this is false.
            get { return (bool)this["Verified"]; }
            set { this["Verified"] = value; }
        }

        [UserScopedSetting]
        [DefaultSettingValue("")]
        public string WatermarkLogoUrl
        {
            get { return (string)this["WatermarkLogoUrl"]; }
            set { this["WatermarkLogoUrl"] = value; }
        }
    }
}
