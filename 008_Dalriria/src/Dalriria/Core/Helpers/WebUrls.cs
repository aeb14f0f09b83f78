using System;

namespace Dalriria.Core.Helpers
{
    /// <summary>
    /// The Dalriria site's addresses. The site and the push server come from the settings
    /// <c>WebBaseUrl</c> and <c>PushServerUrl</c>, so a run or a test can point them at this machine.
    /// The paths below are relative to the site (or to a workspace's Uri) and are opened with
    /// <see cref="WebAPI.RedirectToURLWithToken(string, string)"/>.
    /// </summary>
    public static class WebUrls
    {
        /// <summary>
        /// The site, without a trailing slash.
        /// </summary>
        public static string URL_BASE_REQUEST => Settings.Default.WebBaseUrl.TrimEnd('/');

        public static string URL_PUSH_SERVER => Settings.Default.PushServerUrl.TrimEnd('/');

        /// <summary>
        /// The folder holding feed.json, changelog.html and the installer.
        /// </summary>
        public static string URL_UPDATE => URL_BASE_REQUEST + "/update/";

        /// <summary>
        /// The folder holding the camera background images 01.png to 14.png.
        /// </summary>
        public static string URL_CAMERA_BACKGROUND_IMAGES => URL_BASE_REQUEST + "/camera-backgrounds/";

        /// <summary>
        /// The folder holding the annotation background images 01.png to 10.png.
        /// </summary>
        public static string URL_BACKGROUND_IMAGES => URL_BASE_REQUEST + "/backgrounds/";

        /// <summary>
        /// The folder holding the tour videos 1.mp4, 2.mp4, ...
        /// </summary>
        public static string URL_TOUR => URL_BASE_REQUEST + "/tour/";

        /// <summary>
        /// The ffmpeg program the recorder needs, downloaded when it is missing.
        /// </summary>
        public static string URL_FFMPEG => URL_BASE_REQUEST + "/ffmpeg/ffmpeg.exe";

        public static string URL_HELP => URL_BASE_REQUEST + "/help";
        public static string URL_AFFILIATE => URL_BASE_REQUEST + "/affiliate";
        public static string URL_TERMS => URL_BASE_REQUEST + "/terms";
        public static string URL_FORGOT_PASSWORD => URL_BASE_REQUEST + "/password/reset";

        public const string URL_PRICING = "/pricing";
        public const string URL_BUSINESS = "/business";
        public const string URL_BUSINESS_TRY = "/business/trial";
        public const string URL_PLUS_HELP = "/help/plus";
        public const string URL_ADMIN = "/admin";
        public const string URL_ACTIVITIES = "/activities";

        /// <summary>
        /// Followed by the item's code.
        /// </summary>
        public const string URL_HISTORY = "/history/";

        /// <summary>
        /// Followed by the search text.
        /// </summary>
        public const string URL_WEB_SEARCH = "/search?q=";

        /// <summary>
        /// Follow an item's page ("/v/code" or "/b/code").
        /// </summary>
        public const string URL_WEB_SHARE = "/share";
        public const string URL_WEB_EMBED = "/embed";
        public const string URL_WEB_LOCK = "/lock";
        public const string URL_WEB_INVITE = "/invite";

        /// <summary>
        /// The desktop app's client for the Google sign-in.
        /// </summary>
        public const string GOOGLE_CLIENT_ID = "dalriria-windows";
        public const string GOOGLE_CLIENT_SECRET = "";

        /// <summary>
        /// The path and query of a full URL the server sent (a stats page, say); other text as it is.
        /// </summary>
        public static string GetRelativeUrl(string url)
        {
            return Uri.TryCreate(url, UriKind.Absolute, out Uri uri) && uri.Scheme.StartsWith("http") ? uri.PathAndQuery : url;
        }
    }
}
