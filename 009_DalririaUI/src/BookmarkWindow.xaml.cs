/*
 * Lets the user submit a link for upload, prefilled from the clipboard when the clipboard text
 * passes the same check used on submit. Pressing Enter or clicking the button calls Upload. Upload
 * takes the text box content and checks it. If the check passes, it sends a TryUploadFiles message
 * with the URL and a BookmarkLink source through the shared MessageManager and closes the window;
 * otherwise it sends an invalid-link error notification. Closing unhooks the handlers and passes a
 * DestroyBookmark message to SYVAVOManager.Shared.
 */
using System.Windows;
using System.Windows.Input;
using Dalriria.Core.Messenger;
using Dalriria.Core.Helpers;

namespace Dalriria.UI
{
    /// <summary>
    /// Interaction logic for BookmarkWindow.xaml
    /// </summary>
    public partial class BookmarkWindow : Window
    {
        /// <summary>
        /// Defaults to an empty string rather than null, so Upload can call Equals on it before the
        /// user types anything.
        /// </summary>
        public static readonly DependencyProperty LinkToUploadProperty = DependencyProperty.Register(nameof(LinkToUpload), typeof(string), typeof(BookmarkWindow), new UIPropertyMetadata(""));

        public string LinkToUpload
        {
            get
            {
                return (string)GetValue(LinkToUploadProperty);
            }

            set
            {
                SetValue(LinkToUploadProperty, value);
            }
        }

        MessageManager messageManager = Core.Messenger.MessageManager.Shared;

        public BookmarkWindow()
        {
            InitializeComponent();
            Closing += Window_Closing;
            Loaded += Window_Loaded;
            KeyDown += BookmarkWindow_KeyDown;
            // GetData gives null when the clipboard holds no text, so the field then stays at its
            // empty default.
            var clipboardObj = System.Windows.Clipboard.GetDataObject().GetData(typeof(string));
            if (clipboardObj != null)
            {
                var clipboardText = (string)clipboardObj;
                if (UrlIsValid(clipboardText))
                {
                    LinkToUpload = clipboardText;
                }
            }
        }

        void BookmarkWindow_KeyDown(object sender, KeyEventArgs e)
        {
            // Runs on every key press but uploads only while Return is held down.
            if (e.IsDown && Keyboard.IsKeyDown(Key.Return))
            {
                Upload();
            }
        }


        private void Button_Click(object sender, RoutedEventArgs e)
        {
            Upload();
        }

        private void Upload()
        {

            // The text box is the source of truth at submit time, so its text replaces whatever
            // the clipboard prefill put here.
            if (!LinkToUpload.Equals(textBox.Text))
            {
                LinkToUpload = textBox.Text;
            }
            if (UrlIsValid(LinkToUpload))
            {
                messageManager.SendMessage(new JSMessage(JSMessageNames.TryUploadFiles, new System.Collections.Generic.Dictionary<string, object>
                {
                    { "URL", LinkToUpload},
                    { "UploadSource", UploadSource.BookmarkLink }
                }));
                // Closing raises Window_Closing, which tears down the handlers.
                Close();
            }
            else
            {
                messageManager.SendMessage(new JSMessage(JSMessageNames.ShowNotification, new JSNotifyMessage(JSNotifyMessageNames.InvalidLink, System.Windows.Forms.ToolTipIcon.Error)));
            }
        }

        /// <summary>
        /// Rejects null, spaces and "@", then needs a first dot that is not at index 0 and has at
        /// least two characters after it. For example, "a.bc" gives IndexOf 1 and suffix ".bc" of
        /// length 3, so it passes. "a.b" fails, because its suffix ".b" has length 2.
        /// </summary>
        private bool UrlIsValid(string url)
        {
            if (url == null)
            {
                return false;
            }
            // Check there aren't any spaces in the URL
            if (url.Contains(" "))
            {
                return false;
            }
            if (url.Contains("@"))
            {
                return false;
            }
            // Check the url includes the . separator, as well as some other text after it.
            if (url.Contains(".") && url.Substring(url.IndexOf(".")).Length > 2 && url.IndexOf(".") > 0)
            {
                return true;
            }
            return false;
        }


        private void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            Closing -= Window_Closing;
            Loaded -= Window_Loaded;
            KeyDown -= BookmarkWindow_KeyDown;
            SYVAVOManager.Shared.UIMessageHandler(new JSMessage(JSMessageNames.DestroyBookmark));
        }


        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            Keyboard.Focus(textBox);
            textBox.SelectAll();
        }
    }
}
