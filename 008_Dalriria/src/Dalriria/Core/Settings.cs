/*
 * Keeps the program's per-user preferences as typed properties over ApplicationSettingsBase's
 * name-keyed store. Each getter and setter goes through the base indexer with the property's own
 * name as the key. The base class builds its list of settings from these properties and their
 * attributes, loads stored values from user.config on first access, and converts a
 * DefaultSettingValue string to the declared type for any setting the user has not stored. All
 * callers share one synchronized instance through Default. Assigned values stay in memory until
 * the base class's Save writes them out.
 */
using System.Configuration;

namespace Dalriria.Core
{
    /// <summary>
    /// The application's own settings (recording, screenshots, annotation, shortcuts, uploads),
    /// kept in the user's user.config. Shortcuts are stored as ShortcutRecorder writes them
    /// ("Ctrl + Shift + 5").
    /// </summary>
    public sealed class Settings : ApplicationSettingsBase
    {
        /// <summary>
        /// Built in the static initializer, so exactly one instance exists per application domain,
        /// created on the class's first use. Synchronized marks that instance so reads and writes
        /// of its values take a lock, and it hands back the same object, which is why the cast to
        /// Settings succeeds.
        /// </summary>
        private static readonly Settings _default = (Settings)Synchronized(new Settings());

        /// <summary>
        /// Every caller shares this one instance, so a value set through it is seen by all later
        /// readers at once, before anything is written to disk.
        /// </summary>
        public static Settings Default
        {
            // Returns the field and never builds a new instance, so repeated calls cost nothing
            // and always yield the same object.
            get { return _default; }
        }

        /// <summary>
        /// Each property pairs UserScopedSetting, which makes its value per user and writable at
        /// run time, with DefaultSettingValue, a string the base class converts to the property's
        /// type whenever the user has no stored value.
        /// </summary>
        [UserScopedSetting]
        [DefaultSettingValue("standard")]
        public string AnnotationArrowStyle
        {
            // The indexer key must match the property name exactly. The compiler does not check
            // it, and a key with no matching setting throws SettingsPropertyNotFoundException when
            // the line runs.
            get { return (string)this["AnnotationArrowStyle"]; }
            // Assigning raises SettingChanging, which a handler can cancel, and then
            // PropertyChanged. It changes only the in-memory value; user.config gets it when Save
            // is called, and a Reload before then drops it.
            set { this["AnnotationArrowStyle"] = value; }
        }

        [UserScopedSetting]
        [DefaultSettingValue("pixelate")]
        public string AnnotationBlurStyle
        {
            get { return (string)this["AnnotationBlurStyle"]; }
            set { this["AnnotationBlurStyle"] = value; }
        }

        /// <summary>
        /// Stored as hex text with the alpha byte first (#AARRGGBB), while VideoAnnotationColor's
        /// default is a color name, so code reading one must not assume the other's form.
        /// </summary>
        [UserScopedSetting]
        [DefaultSettingValue("#FFFF0000")]
        public string AnnotationColor
        {
            get { return (string)this["AnnotationColor"]; }
            set { this["AnnotationColor"] = value; }
        }

        /// <summary>
        /// Settings keeps this string exactly as assigned, with no format check. Any structure
        /// packed into it is validated only by the code that reads it.
        /// </summary>
        [UserScopedSetting]
        [DefaultSettingValue("")]
        public string AnnotationCustomColors
        {
            get { return (string)this["AnnotationCustomColors"]; }
            set { this["AnnotationCustomColors"] = value; }
        }

        /// <summary>
        /// AnnotationPresetSelected and AnnotationToolSelected are plain strings, not enums, so a
        /// value outside what their readers expect is stored without complaint.
        /// </summary>
        [UserScopedSetting]
        [DefaultSettingValue("")]
        public string AnnotationPresetSelected
        {
            get { return (string)this["AnnotationPresetSelected"]; }
            set { this["AnnotationPresetSelected"] = value; }
        }

        /// <summary>
        /// Bool defaults are written as "True" or "False", text that bool's converter parses. Any
        /// other default text would fail when the value is first read.
        /// </summary>
        [UserScopedSetting]
        [DefaultSettingValue("False")]
        public bool AnnotationShowBackgroundSidebar
        {
            get { return (bool)this["AnnotationShowBackgroundSidebar"]; }
            set { this["AnnotationShowBackgroundSidebar"] = value; }
        }

        /// <summary>
        /// Numeric defaults are converted with the invariant culture, so a fractional default needs
        /// a dot, as in "4.5", whatever the user's locale.
        /// </summary>
        [UserScopedSetting]
        [DefaultSettingValue("4")]
        public double AnnotationStrokeThickness
        {
            get { return (double)this["AnnotationStrokeThickness"]; }
            set { this["AnnotationStrokeThickness"] = value; }
        }

        /// <summary>
        /// The getter's cast unboxes the stored object, so it must name the declared type exactly.
        /// Here that is double; a cast to float or int over a boxed double throws
        /// InvalidCastException.
        /// </summary>
        [UserScopedSetting]
        [DefaultSettingValue("24")]
        public double AnnotationTextSizeNew
        {
            get { return (double)this["AnnotationTextSizeNew"]; }
            set { this["AnnotationTextSizeNew"] = value; }
        }

        [UserScopedSetting]
        [DefaultSettingValue("standard")]
        public string AnnotationTextStyle
        {
            get { return (string)this["AnnotationTextStyle"]; }
            set { this["AnnotationTextStyle"] = value; }
        }

        [UserScopedSetting]
        [DefaultSettingValue("Arrow")]
        public string AnnotationToolSelected
        {
            get { return (string)this["AnnotationToolSelected"]; }
            set { this["AnnotationToolSelected"] = value; }
        }

        /// <summary>
        /// Reads False for a user with nothing stored. It becomes True for later launches only once
        /// it is set and the settings are saved.
        /// </summary>
        [UserScopedSetting]
        [DefaultSettingValue("False")]
        public bool ApplyUpdateOnNextLaunch
        {
            get { return (bool)this["ApplyUpdateOnNextLaunch"]; }
            set { this["ApplyUpdateOnNextLaunch"] = value; }
        }

        [UserScopedSetting]
        [DefaultSettingValue("True")]
        public bool AutonameScreenshot
        {
            get { return (bool)this["AutonameScreenshot"]; }
            set { this["AutonameScreenshot"] = value; }
        }

        [UserScopedSetting]
        [DefaultSettingValue("False")]
        public bool CameraAutoLighting
        {
            get { return (bool)this["CameraAutoLighting"]; }
            set { this["CameraAutoLighting"] = value; }
        }

        /// <summary>
        /// CameraBackgroundModel, CameraBackgroundType and CameraBackgroundValue are three separate
        /// strings. Nothing here keeps them consistent with one another, so changing one leaves the
        /// others as they were.
        /// </summary>
        [UserScopedSetting]
        [DefaultSettingValue("rvm")]
        public string CameraBackgroundModel
        {
            get { return (string)this["CameraBackgroundModel"]; }
            set { this["CameraBackgroundModel"] = value; }
        }

        [UserScopedSetting]
        [DefaultSettingValue("none")]
        public string CameraBackgroundType
        {
            get { return (string)this["CameraBackgroundType"]; }
            set { this["CameraBackgroundType"] = value; }
        }

        [UserScopedSetting]
        [DefaultSettingValue("")]
        public string CameraBackgroundValue
        {
            get { return (string)this["CameraBackgroundValue"]; }
            set { this["CameraBackgroundValue"] = value; }
        }

        [UserScopedSetting]
        [DefaultSettingValue("False")]
        public bool CameraBeautify
        {
            get { return (bool)this["CameraBeautify"]; }
            set { this["CameraBeautify"] = value; }
        }

        /// <summary>
        /// Declared float, unlike the double thickness and size settings. The default "50" converts
        /// to 50f, and a caller holding a double must cast it before assigning, since the setter
        /// takes float.
        /// </summary>
        [UserScopedSetting]
        [DefaultSettingValue("50")]
        public float CameraBeautifyValue
        {
            get { return (float)this["CameraBeautifyValue"]; }
            set { this["CameraBeautifyValue"] = value; }
        }

        [UserScopedSetting]
        [DefaultSettingValue("Circle")]
        public string CameraShape
        {
            get { return (string)this["CameraShape"]; }
            set { this["CameraShape"] = value; }
        }

        /// <summary>
        /// CameraShape and CameraSize default to plain words. A changed spelling or case here is
        /// handed unchanged to any user with no stored value.
        /// </summary>
        [UserScopedSetting]
        [DefaultSettingValue("Small")]
        public string CameraSize
        {
            get { return (string)this["CameraSize"]; }
            set { this["CameraSize"] = value; }
        }

        [UserScopedSetting]
        [DefaultSettingValue("True")]
        public bool CaptureScreenShot
        {
            get { return (bool)this["CaptureScreenShot"]; }
            set { this["CaptureScreenShot"] = value; }
        }

        [UserScopedSetting]
        [DefaultSettingValue("Show")]
        public string ControlsVisibility
        {
            get { return (string)this["ControlsVisibility"]; }
            set { this["ControlsVisibility"] = value; }
        }

        [UserScopedSetting]
        [DefaultSettingValue("False")]
        public bool DesktopUploads
        {
            get { return (bool)this["DesktopUploads"]; }
            set { this["DesktopUploads"] = value; }
        }

        /// <summary>
        /// Declared as string although its default is the digit text "3". Readers get text, not a
        /// number, and must parse it; a non-numeric value assigned here is stored unchanged.
        /// </summary>
        [UserScopedSetting]
        [DefaultSettingValue("3")]
        public string DrawingDuration
        {
            get { return (string)this["DrawingDuration"]; }
            set { this["DrawingDuration"] = value; }
        }

        /// <summary>
        /// Declared double while DrawingDuration beside it is a string, so the two drawing values
        /// come back in different types.
        /// </summary>
        [UserScopedSetting]
        [DefaultSettingValue("8")]
        public double DrawingThickness
        {
            get { return (double)this["DrawingThickness"]; }
            set { this["DrawingThickness"] = value; }
        }

        [UserScopedSetting]
        [DefaultSettingValue("0")]
        public int FileExists
        {
            get { return (int)this["FileExists"]; }
            set { this["FileExists"] = value; }
        }

        /// <summary>
        /// Reads True for any user whose user.config holds no value for it, including a user whose
        /// file was deleted.
        /// </summary>
        [UserScopedSetting]
        [DefaultSettingValue("True")]
        public bool FirstRun
        {
            get { return (bool)this["FirstRun"]; }
            set { this["FirstRun"] = value; }
        }

        [UserScopedSetting]
        [DefaultSettingValue("True")]
        public bool GifOptimization
        {
            get { return (bool)this["GifOptimization"]; }
            set { this["GifOptimization"] = value; }
        }

        /// <summary>
        /// GifQuality and RecordingFPS are plain int settings with no range set here, so any int
        /// assigned is stored as given.
        /// </summary>
        [UserScopedSetting]
        [DefaultSettingValue("12")]
        public int GifQuality
        {
            get { return (int)this["GifQuality"]; }
            set { this["GifQuality"] = value; }
        }

        [UserScopedSetting]
        [DefaultSettingValue("True")]
        public bool HardwareEncoding
        {
            get { return (bool)this["HardwareEncoding"]; }
            set { this["HardwareEncoding"] = value; }
        }

        [UserScopedSetting]
        [DefaultSettingValue("")]
        public string LastSelectedRegion
        {
            get { return (string)this["LastSelectedRegion"]; }
            set { this["LastSelectedRegion"] = value; }
        }

        [UserScopedSetting]
        [DefaultSettingValue("False")]
        public bool MonoRecording
        {
            get { return (bool)this["MonoRecording"]; }
            set { this["MonoRecording"] = value; }
        }

        [UserScopedSetting]
        [DefaultSettingValue("False")]
        public bool NoiseCancellation
        {
            get { return (bool)this["NoiseCancellation"]; }
            set { this["NoiseCancellation"] = value; }
        }

        [UserScopedSetting]
        [DefaultSettingValue("True")]
        public bool NotificationCopy
        {
            get { return (bool)this["NotificationCopy"]; }
            set { this["NotificationCopy"] = value; }
        }

        /// <summary>
        /// The folder of Tesseract's language data (eng.traineddata) that redaction reads; a
        /// relative path is taken from the program's folder.
        /// </summary>
        [UserScopedSetting]
        [DefaultSettingValue("tessdata")]
        public string OCRTessdataFolder
        {
            get { return (string)this["OCRTessdataFolder"]; }
            set { this["OCRTessdataFolder"] = value; }
        }

        [UserScopedSetting]
        [DefaultSettingValue("False")]
        public bool OpenBrowserAfterUpload
        {
            get { return (bool)this["OpenBrowserAfterUpload"]; }
            set { this["OpenBrowserAfterUpload"] = value; }
        }

        [UserScopedSetting]
        [DefaultSettingValue("False")]
        public bool PreserveRecordingPosition
        {
            get { return (bool)this["PreserveRecordingPosition"]; }
            set { this["PreserveRecordingPosition"] = value; }
        }

        /// <summary>
        /// The push server of the realtime channel.
        /// </summary>
        [UserScopedSetting]
        [DefaultSettingValue("https://push.dalriria.com")]
        public string PushServerUrl
        {
            get { return (string)this["PushServerUrl"]; }
            set { this["PushServerUrl"] = value; }
        }

        [UserScopedSetting]
        [DefaultSettingValue("native")]
        public string RecorderChoice
        {
            get { return (string)this["RecorderChoice"]; }
            set { this["RecorderChoice"] = value; }
        }

        [UserScopedSetting]
        [DefaultSettingValue("30")]
        public int RecordingFPS
        {
            get { return (int)this["RecordingFPS"]; }
            set { this["RecordingFPS"] = value; }
        }

        [UserScopedSetting]
        [DefaultSettingValue("")]
        public string RedactionOptions
        {
            get { return (string)this["RedactionOptions"]; }
            set { this["RedactionOptions"] = value; }
        }

        /// <summary>
        /// SaveAnnotationsLoc and SaveRecordingsLoc hold paths as text. Whether the folder exists
        /// is not checked when one is stored.
        /// </summary>
        [UserScopedSetting]
        [DefaultSettingValue("")]
        public string SaveAnnotationsLoc
        {
            get { return (string)this["SaveAnnotationsLoc"]; }
            set { this["SaveAnnotationsLoc"] = value; }
        }

        /// <summary>
        /// Kept apart from SaveRecordingsLoc, so the location keeps its value while this flag is
        /// False.
        /// </summary>
        [UserScopedSetting]
        [DefaultSettingValue("False")]
        public bool SaveRecordings
        {
            get { return (bool)this["SaveRecordings"]; }
            set { this["SaveRecordings"] = value; }
        }

        [UserScopedSetting]
        [DefaultSettingValue("")]
        public string SaveRecordingsLoc
        {
            get { return (string)this["SaveRecordingsLoc"]; }
            set { this["SaveRecordingsLoc"] = value; }
        }

        [UserScopedSetting]
        [DefaultSettingValue("False")]
        public bool SaveScreenShot
        {
            get { return (bool)this["SaveScreenShot"]; }
            set { this["SaveScreenShot"] = value; }
        }

        [UserScopedSetting]
        [DefaultSettingValue("False")]
        public bool ScreenCastSnapWebCam
        {
            get { return (bool)this["ScreenCastSnapWebCam"]; }
            set { this["ScreenCastSnapWebCam"] = value; }
        }

        /// <summary>
        /// A bare string whose default is "PNG"; no list of allowed formats is enforced here.
        /// </summary>
        [UserScopedSetting]
        [DefaultSettingValue("PNG")]
        public string ScreenshotFormat
        {
            get { return (string)this["ScreenshotFormat"]; }
            set { this["ScreenshotFormat"] = value; }
        }

        /// <summary>
        /// The stock image search that ImageImport asks (query, per_page and page are added); a run
        /// or a test points it at the stand-in server.
        /// </summary>
        [UserScopedSetting]
        [DefaultSettingValue("https://api.pexels.com/v1/search")]
        public string StockImagesSearchUrl
        {
            get { return (string)this["StockImagesSearchUrl"]; }
            set { this["StockImagesSearchUrl"] = value; }
        }

        [UserScopedSetting]
        [DefaultSettingValue("")]
        public string SearchString
        {
            get { return (string)this["SearchString"]; }
            set { this["SearchString"] = value; }
        }

        /// <summary>
        /// UploadAction and SecondaryUploadAction are ints with different defaults ("1" and "2").
        /// What each number selects is decided only by the code that reads them.
        /// </summary>
        [UserScopedSetting]
        [DefaultSettingValue("2")]
        public int SecondaryUploadAction
        {
            get { return (int)this["SecondaryUploadAction"]; }
            set { this["SecondaryUploadAction"] = value; }
        }

        [UserScopedSetting]
        [DefaultSettingValue("True")]
        public bool ShowRecordingCountdown
        {
            get { return (bool)this["ShowRecordingCountdown"]; }
            set { this["ShowRecordingCountdown"] = value; }
        }

        [UserScopedSetting]
        [DefaultSettingValue("Text")]
        public string TextEditorSelectedStyle
        {
            get { return (string)this["TextEditorSelectedStyle"]; }
            set { this["TextEditorSelectedStyle"] = value; }
        }

        /// <summary>
        /// TimeSpan defaults use the hh:mm:ss form that TimeSpan's converter parses. "00:00:15"
        /// becomes 15 seconds, "00:05:00" five minutes, "00:01:00" one minute and "01:00:00" one
        /// hour.
        /// </summary>
        [UserScopedSetting]
        [DefaultSettingValue("00:00:15")]
        public System.TimeSpan TimeLimitFreeGIF
        {
            get { return (System.TimeSpan)this["TimeLimitFreeGIF"]; }
            set { this["TimeLimitFreeGIF"] = value; }
        }

        [UserScopedSetting]
        [DefaultSettingValue("00:05:00")]
        public System.TimeSpan TimeLimitFreeVideo
        {
            get { return (System.TimeSpan)this["TimeLimitFreeVideo"]; }
            set { this["TimeLimitFreeVideo"] = value; }
        }

        /// <summary>
        /// Starts equal to TimeLimitFreeVideo, five minutes, yet is stored as its own setting, so
        /// changing either one leaves the other unchanged.
        /// </summary>
        [UserScopedSetting]
        [DefaultSettingValue("00:05:00")]
        public System.TimeSpan TimeLimitFreeVideo4K
        {
            get { return (System.TimeSpan)this["TimeLimitFreeVideo4K"]; }
            set { this["TimeLimitFreeVideo4K"] = value; }
        }

        [UserScopedSetting]
        [DefaultSettingValue("00:01:00")]
        public System.TimeSpan TimeLimitPlusGIF
        {
            get { return (System.TimeSpan)this["TimeLimitPlusGIF"]; }
            set { this["TimeLimitPlusGIF"] = value; }
        }

        [UserScopedSetting]
        [DefaultSettingValue("01:00:00")]
        public System.TimeSpan TimeLimitPlusVideo
        {
            get { return (System.TimeSpan)this["TimeLimitPlusVideo"]; }
            set { this["TimeLimitPlusVideo"] = value; }
        }

        /// <summary>
        /// UpdateSettings and UpdateShellExtension both read True until a value is stored; this
        /// class only keeps them.
        /// </summary>
        [UserScopedSetting]
        [DefaultSettingValue("True")]
        public bool UpdateSettings
        {
            get { return (bool)this["UpdateSettings"]; }
            set { this["UpdateSettings"] = value; }
        }

        [UserScopedSetting]
        [DefaultSettingValue("True")]
        public bool UpdateShellExtension
        {
            get { return (bool)this["UpdateShellExtension"]; }
            set { this["UpdateShellExtension"] = value; }
        }

        [UserScopedSetting]
        [DefaultSettingValue("1")]
        public int UploadAction
        {
            get { return (int)this["UploadAction"]; }
            set { this["UploadAction"] = value; }
        }

        /// <summary>
        /// The key repeats the property name, spelling included. Renaming the property without the
        /// key makes the getter throw, and renaming both leaves any value saved under the old name
        /// unread.
        /// </summary>
        [UserScopedSetting]
        [DefaultSettingValue("False")]
        public bool UseMediaCapureWebCam
        {
            get { return (bool)this["UseMediaCapureWebCam"]; }
            set { this["UseMediaCapureWebCam"] = value; }
        }

        [UserScopedSetting]
        [DefaultSettingValue("False")]
        public bool UseSystemAudio
        {
            get { return (bool)this["UseSystemAudio"]; }
            set { this["UseSystemAudio"] = value; }
        }

        /// <summary>
        /// The default is a color name, while AnnotationColor holds hex text. A value of either
        /// form is kept exactly as given.
        /// </summary>
        [UserScopedSetting]
        [DefaultSettingValue("red")]
        public string VideoAnnotationColor
        {
            get { return (string)this["VideoAnnotationColor"]; }
            set { this["VideoAnnotationColor"] = value; }
        }

        /// <summary>
        /// WatermarkFillColor, WatermarkLogoUrl and WatermarkMode are plain strings, and
        /// WatermarkOpacity and WatermarkShadow plain doubles. No range is enforced on the numbers.
        /// </summary>
        [UserScopedSetting]
        [DefaultSettingValue("none")]
        public string WatermarkFillColor
        {
            get { return (string)this["WatermarkFillColor"]; }
            set { this["WatermarkFillColor"] = value; }
        }

        [UserScopedSetting]
        [DefaultSettingValue("")]
        public string WatermarkLogoUrl
        {
            get { return (string)this["WatermarkLogoUrl"]; }
            set { this["WatermarkLogoUrl"] = value; }
        }

        [UserScopedSetting]
        [DefaultSettingValue("")]
        public string WatermarkMode
        {
            get { return (string)this["WatermarkMode"]; }
            set { this["WatermarkMode"] = value; }
        }

        [UserScopedSetting]
        [DefaultSettingValue("50")]
        public double WatermarkOpacity
        {
            get { return (double)this["WatermarkOpacity"]; }
            set { this["WatermarkOpacity"] = value; }
        }

        [UserScopedSetting]
        [DefaultSettingValue("0")]
        public double WatermarkShadow
        {
            get { return (double)this["WatermarkShadow"]; }
            set { this["WatermarkShadow"] = value; }
        }

        /// <summary>
        /// The Dalriria site that WebUrls and WebAPI use; a run or a test points it at the stand-in server.
        /// </summary>
        [UserScopedSetting]
        [DefaultSettingValue("https://dalriria.com")]
        public string WebBaseUrl
        {
            get { return (string)this["WebBaseUrl"]; }
            set { this["WebBaseUrl"] = value; }
        }

        [UserScopedSetting]
        [DefaultSettingValue("Ctrl + Shift + J")]
        public string DalririaHotkey
        {
            get { return (string)this["DalririaHotkey"]; }
            set { this["DalririaHotkey"] = value; }
        }

        /// <summary>
        /// Shortcut values are stored as text only. Settings neither parses the text nor checks
        /// that two shortcuts differ, so a string in another format, or a clash, surfaces only in
        /// the code that registers them.
        /// </summary>
        [UserScopedSetting]
        [DefaultSettingValue("Ctrl + Shift + 5")]
        public string CaptureArea
        {
            get { return (string)this["CaptureArea"]; }
            set { this["CaptureArea"] = value; }
        }

        [UserScopedSetting]
        [DefaultSettingValue("")]
        public string CaptureAreaAndUpload
        {
            get { return (string)this["CaptureAreaAndUpload"]; }
            set { this["CaptureAreaAndUpload"] = value; }
        }

        [UserScopedSetting]
        [DefaultSettingValue("")]
        public string CaptureScrollingArea
        {
            get { return (string)this["CaptureScrollingArea"]; }
            set { this["CaptureScrollingArea"] = value; }
        }

        /// <summary>
        /// Along with CaptureArea and the hotkey setting above, one of only three Ctrl + Shift
        /// defaults (letters J, 5 and 6). The other global shortcuts declared around them default
        /// to empty strings.
        /// </summary>
        [UserScopedSetting]
        [DefaultSettingValue("Ctrl + Shift + 6")]
        public string RecordScreen
        {
            get { return (string)this["RecordScreen"]; }
            set { this["RecordScreen"] = value; }
        }

        [UserScopedSetting]
        [DefaultSettingValue("")]
        public string RecordGifScreen
        {
            get { return (string)this["RecordGifScreen"]; }
            set { this["RecordGifScreen"] = value; }
        }

        [UserScopedSetting]
        [DefaultSettingValue("")]
        public string RecordVoice
        {
            get { return (string)this["RecordVoice"]; }
            set { this["RecordVoice"] = value; }
        }

        [UserScopedSetting]
        [DefaultSettingValue("")]
        public string ComposeNote
        {
            get { return (string)this["ComposeNote"]; }
            set { this["ComposeNote"] = value; }
        }

        [UserScopedSetting]
        [DefaultSettingValue("")]
        public string UploadClipboard
        {
            get { return (string)this["UploadClipboard"]; }
            set { this["UploadClipboard"] = value; }
        }

        /// <summary>
        /// SaveScreenshotShortcut, CopyScreenshotShortcut and UploadScreenshotShortcut default to
        /// Ctrl with one letter (S, C, U). None of these matches another default in the class.
        /// </summary>
        [UserScopedSetting]
        [DefaultSettingValue("Ctrl + S")]
        public string SaveScreenshotShortcut
        {
            get { return (string)this["SaveScreenshotShortcut"]; }
            set { this["SaveScreenshotShortcut"] = value; }
        }

        [UserScopedSetting]
        [DefaultSettingValue("Ctrl + C")]
        public string CopyScreenshotShortcut
        {
            get { return (string)this["CopyScreenshotShortcut"]; }
            set { this["CopyScreenshotShortcut"] = value; }
        }

        [UserScopedSetting]
        [DefaultSettingValue("Ctrl + U")]
        public string UploadScreenshotShortcut
        {
            get { return (string)this["UploadScreenshotShortcut"]; }
            set { this["UploadScreenshotShortcut"] = value; }
        }

        /// <summary>
        /// The Recording shortcuts all default to Alt + Shift plus one letter, and each letter is
        /// distinct among the nine: S, P, R, C, D, B, F, N and T.
        /// </summary>
        [UserScopedSetting]
        [DefaultSettingValue("Alt + Shift + S")]
        public string RecordingStartStop
        {
            get { return (string)this["RecordingStartStop"]; }
            set { this["RecordingStartStop"] = value; }
        }

        [UserScopedSetting]
        [DefaultSettingValue("Alt + Shift + P")]
        public string RecordingPauseResume
        {
            get { return (string)this["RecordingPauseResume"]; }
            set { this["RecordingPauseResume"] = value; }
        }

        [UserScopedSetting]
        [DefaultSettingValue("Alt + Shift + R")]
        public string RecordingRestart
        {
            get { return (string)this["RecordingRestart"]; }
            set { this["RecordingRestart"] = value; }
        }

        [UserScopedSetting]
        [DefaultSettingValue("Alt + Shift + C")]
        public string RecordingCancel
        {
            get { return (string)this["RecordingCancel"]; }
            set { this["RecordingCancel"] = value; }
        }

        [UserScopedSetting]
        [DefaultSettingValue("Alt + Shift + D")]
        public string RecordingDraw
        {
            get { return (string)this["RecordingDraw"]; }
            set { this["RecordingDraw"] = value; }
        }

        [UserScopedSetting]
        [DefaultSettingValue("Alt + Shift + B")]
        public string RecordingBlurMode
        {
            get { return (string)this["RecordingBlurMode"]; }
            set { this["RecordingBlurMode"] = value; }
        }

        [UserScopedSetting]
        [DefaultSettingValue("Alt + Shift + F")]
        public string RecordingConfetti
        {
            get { return (string)this["RecordingConfetti"]; }
            set { this["RecordingConfetti"] = value; }
        }

        [UserScopedSetting]
        [DefaultSettingValue("Alt + Shift + N")]
        public string RecordingPlayPauseSpeakerNotes
        {
            get { return (string)this["RecordingPlayPauseSpeakerNotes"]; }
            set { this["RecordingPlayPauseSpeakerNotes"] = value; }
        }

        /// <summary>
        /// A new setting follows the same pattern: UserScopedSetting, a DefaultSettingValue string
        /// and a key equal to its name. Nothing else in this class is needed for it to be loaded
        /// and saved.
        /// </summary>
        [UserScopedSetting]
        [DefaultSettingValue("Alt + Shift + T")]
        public string RecordingToggleSpeakerNotes
        {
            get { return (string)this["RecordingToggleSpeakerNotes"]; }
            set { this["RecordingToggleSpeakerNotes"] = value; }
        }
    }
}
