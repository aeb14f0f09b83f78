/*
 * Provides fixed text identifiers for the program's controls, upload modes, update windows,
 * sign-in windows and a share window. The identifiers are get-only static properties, so callers
 * can read them but never reassign them. A property is evaluated at run time, unlike a const,
 * which is copied into calling assemblies. Changing a literal here therefore reaches callers
 * without recompiling them.
 */
namespace Dalriria.Core.Messenger
{
    /// <summary>
    /// Fixed names for the app's windows and panels, exposed as static read-only properties. Each
    /// getter returns its own property name as text, except UIAppShareWithDalriria.
    /// </summary>
    public class SYVAVOControlNames
    {
        /// <summary>
        /// Every read returns an equal string, so names can be compared by value with == or used as
        /// dictionary keys.
        /// </summary>
        public static string UIControlTour { get { return "UIControlTour"; } }
        public static string UIControlSSTour { get { return "UIControlSSTour"; } }
        public static string UIControlLoader { get { return "UIControlLoader"; } }
        public static string UIControlLogin { get { return "UIControlLogin"; } }
        public static string UIControlSignup { get { return "UIControlSignup"; } }
        public static string UIControlPreference { get { return "UIControlPreference"; } }
        public static string UIControlShare { get { return "UIControlShare"; } }
        public static string UIControlInvite { get { return "UIControlInvite"; } }
        public static string UIControlShedule { get { return "UIControlShedule"; } }
        public static string UIControlFilePanel { get { return "UIControlFilePanel"; } }
        public static string UIControlFeedback { get { return "UIControlFeedback"; } }
        /// <summary>
        /// Window names, as distinct from the control and panel names above.
        /// </summary>
        public static string UIAuthenticateWindow { get { return "UIAuthenticateWindow"; } }
        public static string UISnapperWindow { get { return "UISnapperWindow"; } }
        /// <summary>
        /// One name per upload kind. UIUploadScreencastOrGif and UIUploadAudioNew are separate
        /// identifiers, so matching UIUploadScreencast, UIUploadGif or UIUploadAudio does not match
        /// them.
        /// </summary>
        public static string UIUploadFile { get { return "UIUploadFile"; } }
        public static string UIUploadFolder { get { return "UIUploadFolder"; } }
        public static string UIUploadLink { get { return "UIUploadLink"; } }
        public static string UIUploadText { get { return "UIUploadText"; } }
        public static string UIUploadScreenshot { get { return "UIUploadScreenshot"; } }
        public static string UIUploadScrollingScreenshot { get { return "UIUploadScrollingScreenshot"; } }
        public static string UIUploadScreencast { get { return "UIUploadScreencast"; } }
        public static string UIUploadScreencastOrGif { get { return "UIUploadScreencastOrGif"; } }
        public static string UIUploadGif { get { return "UIUploadGif"; } }
        public static string UIUploadAudio { get { return "UIUploadAudio"; } }
        public static string UIUploadAudioNew { get { return "UIUploadAudioNew"; } }
        public static string UIAnnotateImage { get { return "UIAnnotateImage"; } }
        public static string UIWindowStats { get { return "UIWindowStats"; } }

        /// <summary>
        /// Two separate update identifiers, one for the update window and one for downloading the
        /// update.
        /// </summary>
        public static string UIWindowUpdate { get {  return "UIWindowUpdate"; } }
        public static string UIWindowDownloadUpdate { get {  return "UIWindowDownloadUpdate"; } }

        public static string UIScreenshotEnable { get {  return "UIScreenshotEnable"; } }

        public static string UIReplaceDuplicate { get {  return "UIReplaceDuplicate"; } }

        /// <summary>
        /// One identifier per sign-in route. Email signup and email signin are distinct values, so
        /// each is matched on its own.
        /// </summary>
        public static string UIWindowSSOOAuth { get {  return "UIWindowSSOOAuth"; } }
        public static string UIWindowGoogleOAuth { get {  return "UIWindowGoogleOAuth"; } }
        public static string UIWindowMicrosoftOAuth { get {  return "UIWindowMicrosoftOAuth"; } }
        public static string UIWindowAppleOAuth { get {  return "UIWindowAppleOAuth"; } }
        public static string UIWindowEmailSignupOAuth { get {  return "UIWindowEmailSignupOAuth"; } }
        public static string UIWindowEmailSigninOAuth { get {  return "UIWindowEmailSigninOAuth"; } }

        /// <summary>
        /// The value differs from the property name. Code matching on the text must use
        /// "ShareWithDalririaWindow", not "UIAppShareWithDalriria".
        /// </summary>
        public static string UIAppShareWithDalriria { get {  return "ShareWithDalririaWindow"; } }
    }
}
