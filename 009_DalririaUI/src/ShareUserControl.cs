/*
 * Drives a WPF panel for sharing one item either by email or as a link, with optional expiry and
 * download limits. The item comes in through ShareBucket; the Share button handler reads it along
 * with the dependency properties bound to the expiry controls, builds a dictionary payload and
 * sends it as a SendShare message through the shared SYVAVOManager. The same manager also receives
 * requests for contact suggestions, the schedule view, notifications and panel switches. The
 * control keeps separate checkbox states for the email and link modes and swaps them when a mode
 * button is clicked. Becoming visible resets the form unless the source marks a return from the
 * schedule view.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using Dalriria.Core.Helpers;
using Dalriria.Core.Messenger;
using Dalriria.UI.UIHelper;
using Xceed.Wpf.Toolkit;
using Forms = System.Windows.Forms;

namespace Dalriria.UI
{
    /// <summary>
    /// Interaction logic for ShareUserControl.xaml
    /// </summary>
    public partial class ShareUserControl
    {
        #region Dependancy Properties

        /// <summary>
        /// Holds the active mode as a string; Button_Click acts only on "Email" or "AdvanceLink",
        /// and "Email" is the default.
        /// </summary>
        public static readonly DependencyProperty ShareTypeProperty = DependencyProperty.Register(
            "ShareType",
            typeof(string),
            typeof(ShareUserControl),
            new UIPropertyMetadata("Email"));

        /// <summary>
        /// The item being shared; Button_Click and the suggestion request read it, so it must be
        /// set before the user acts.
        /// </summary>
        public static readonly DependencyProperty ShareBucketProperty = DependencyProperty.Register(
            "ShareBucket",
            typeof(JSItem),
            typeof(ShareUserControl),
            new UIPropertyMetadata(null));

        public static readonly DependencyProperty ShareBucketFullNameProperty = DependencyProperty.Register(
            "ShareBucketFullName",
            typeof(string),
            typeof(ShareUserControl),
            new UIPropertyMetadata(null));

        /// <summary>
        /// Number of expiry units sent as expiry_count; defaults to 1, and clearSelectedOptions
        /// also resets it to 1.
        /// </summary>
        private static readonly DependencyProperty ExpiryCountProperty =
            DependencyProperty.RegisterAttached(
                "ExpiryCount",
                typeof(int),
                typeof(ShareUserControl),
                new PropertyMetadata(1)
            );

        /// <summary>
        /// Selected index of the expiry type list; chkBoxExpiryEnabled_Checked moves it from 2 back
        /// to 0 when DisableDownloadCheckbox is true.
        /// </summary>
        private static readonly DependencyProperty ExpirySelectedIndexProperty =
            DependencyProperty.RegisterAttached(
                "ExpirySelectedIndex",
                typeof(int),
                typeof(ShareUserControl),
                new PropertyMetadata(0)
            );

        private static readonly DependencyProperty ExpiryEnabledProperty =
            DependencyProperty.RegisterAttached(
                "ExpiryEnabled",
                typeof(bool),
                typeof(ShareUserControl),
                new PropertyMetadata(false)
            );

        /// <summary>
        /// When true, Button_Click adds disable_download = "1" to both email and link payloads.
        /// </summary>
        private static readonly DependencyProperty DisableDownloadProperty =
            DependencyProperty.RegisterAttached(
                "DisableDownload",
                typeof(bool),
                typeof(ShareUserControl),
                new PropertyMetadata(false)
            );

        /// <summary>
        /// Set to false by ExpiryType_SelectionChanged when the chosen expiry type starts with
        /// "download", and set to true otherwise or when expiry is unchecked.
        /// </summary>
        private static readonly DependencyProperty DisableDownloadCheckboxProperty =
            DependencyProperty.RegisterAttached(
                "DisableDownloadCheckbox",
                typeof(bool),
                typeof(ShareUserControl),
                new PropertyMetadata(false)
            );

        #endregion

        #region Fields

        /// <summary>
        /// Shared manager that receives every outgoing message and exposes the window whose KeyDown
        /// drives HandleKeyPress.
        /// </summary>
        private readonly SYVAVOManager _uiManager;
        /// <summary>
        /// Compared with JSMessageNames.ShowSchedule when the panel reappears; on that match the
        /// form is not cleared, so entries survive a trip to the schedule view.
        /// </summary>
        public string source;

        /// <summary>
        /// Unit string sent as expiry_type, taken from the selected combo item's text with "(s)"
        /// removed.
        /// </summary>
        private string ExpiryType { set; get; }
        /// <summary>
        /// Saved checkbox states for each mode, so switching between Email and AdvanceLink restores
        /// what the user had ticked in that mode.
        /// </summary>
        private bool emailExpiryEnabled;
        private bool emailDisableDownloadEnabled;
        private bool advanceExpiryEnabled;
        private bool advanceDisableDownloadEnabled;

        #endregion

        #region Properties

        public JSItem ShareBucket
        {
            get { return (JSItem) GetValue(ShareBucketProperty); }
            // Only assignments through this wrapper update ShareBucketFullName; a value set by
            // SetValue or a binding skips this setter.
            set
            {
                SetValue(ShareBucketProperty, value);
                // An empty extension gives the bare name, otherwise a dot is inserted, so "report"
                // with "pdf" becomes "report.pdf".
                this.ShareBucketFullName = value.Name + (value.FileExt == "" ? "" : "." + value.FileExt);
            }
        }
        public string ShareBucketFullName
        {
            get { return (string) GetValue(ShareBucketFullNameProperty); }
            set { SetValue(ShareBucketFullNameProperty, value); }
        }        

        public string ShareType
        {
            get { return (string) GetValue(ShareTypeProperty); }
            set { SetValue(ShareTypeProperty, value); }
        }

        public int ExpiryCount
        {
            get { return (int)GetValue(ExpiryCountProperty); }
            set { SetValue(ExpiryCountProperty, value); }
        }

        public int ExpirySelectedIndex
        {
            get { return (int)GetValue(ExpirySelectedIndexProperty); }
            set { SetValue(ExpirySelectedIndexProperty, value); }
        }

        public bool ExpiryEnabled
        {
            get { return (bool)GetValue(ExpiryEnabledProperty); }
            set { SetValue(ExpiryEnabledProperty, value); }
        }

        public bool DisableDownload
        {
            get { return (bool)GetValue(DisableDownloadProperty); }
            set { SetValue(DisableDownloadProperty, value); }
        }

        public bool DisableDownloadCheckbox
        {
            get { return (bool)GetValue(DisableDownloadCheckboxProperty); }
            set { SetValue(DisableDownloadCheckboxProperty, value); }
        }
        #endregion

        #region Constructor

        public ShareUserControl()
        {
            this._uiManager = SYVAVOManager.Shared;
            this.InitializeComponent();
            // Each change to the typed text triggers a suggestion request to the manager.
            EmailTextBox.EmailTextChanged += EmailTextBox_EmailTextChanged;
        }

        /// <summary>
        /// Applies suggestions only while the typed token still equals the text they were requested
        /// for, so results for older text are ignored; an empty result keeps the current list.
        /// </summary>
        public void UpdateSuggestion(string match, string[] result)
        {
            if (EmailTextBox.TokenText == match && result.Length != 0)
            {
                EmailTextBox.Suggestions = new List<string>(result);
            }
        }

        private void EmailTextBox_EmailTextChanged(object sender, EmailTextChangedEventArgs e)
        {
            // Empty text sends no request.
            if (e.Text.Length == 0)
            {
                return;
            }

            this._uiManager.UIMessageHandler(new JSMessage(JSMessageNames.GetContactsSuggestion, new Dictionary<string, object> { { "JSBucket", this.ShareBucket }, { "match", e.Text } }));
        }

        #endregion

        #region Window event handlers

        /// <summary>
        /// Escape returns to the file panel and removes this handler from the window;
        /// UserControl_Loaded attaches it again.
        /// </summary>
        private void HandleKeyPress(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Escape)
            {
                e.Handled = true;
                this._uiManager.UIMessageHandler(new JSMessage(JSMessageNames.UIShowControl,
                    SYVAVOControlNames.UIControlFilePanel));
                this._uiManager.Window.KeyDown -= HandleKeyPress;
            }

            base.OnKeyDown(e);
        }

        private void Email_Click(object sender, RoutedEventArgs e)
        {
            this.ShareType = "Email";
            // In WPF a MaxLength of 0 means no length limit on the message box.
            MessageTextBox.MaxLength = 0;
            changeSelectedOptions();
        }

        /// <summary>
        /// Runs after ShareType has already been changed. Switching to Email stores the checkboxes
        /// as the link-mode values and loads the email values; the else branch does the reverse.
        /// </summary>
        private void changeSelectedOptions() {
            if (this.ShareType.Equals("Email")) {
                advanceExpiryEnabled = (bool)chkBoxExpiryEnabled.IsChecked;
                advanceDisableDownloadEnabled = (bool)chkBoxDisableDownload.IsChecked;
                chkBoxExpiryEnabled.IsChecked = emailExpiryEnabled;
                chkBoxDisableDownload.IsChecked = emailDisableDownloadEnabled;
            } else {
                emailExpiryEnabled = (bool)chkBoxExpiryEnabled.IsChecked;
                emailDisableDownloadEnabled = (bool)chkBoxDisableDownload.IsChecked;
                chkBoxExpiryEnabled.IsChecked = advanceExpiryEnabled;
                chkBoxDisableDownload.IsChecked = advanceDisableDownloadEnabled;
            }
        }

        /// <summary>
        /// Resets both modes' saved states as well as the visible checkboxes, so a fresh panel
        /// starts unticked in either mode.
        /// </summary>
        private void clearSelectedOptions() {
            emailExpiryEnabled = false;
            emailDisableDownloadEnabled = false;
            advanceExpiryEnabled = false;
            advanceDisableDownloadEnabled = false;
            chkBoxExpiryEnabled.IsChecked = false;
            chkBoxDisableDownload.IsChecked = false;
            ExpiryCount = 1;
        }

        private void AdvanceLink_Click(object sender, RoutedEventArgs e)
        {
            this.ShareType = "AdvanceLink";
            changeSelectedOptions();
        }

        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            this._uiManager.Window.KeyDown += HandleKeyPress;
        }

        /// <summary>
        /// Builds the share request from ShareBucket and the current controls, then either sends
        /// it, queues it on the item, or shows a notification and stops.
        /// </summary>
        private void Button_Click(object sender, RoutedEventArgs e)
        {
            string type = "";
            string id = "";
            string name = this.ShareBucket.Name;
            // A missing schedule is sent as an empty string; otherwise the time is written in
            // month-abbreviation, 12-hour form with AM/PM.
            string schedule_date = this.ShareBucket.ScheduleTime == null ? "" : this.ShareBucket.ScheduleTime.Value.ToString("MMM d, yyyy h:mm tt");

            if (this.ShareBucket.Type == JSListItemType.Files)
            {
                type = "file";
                id = this.ShareBucket.Code;
                // Only files get the extension appended, so the link payload name matches the
                // displayed full name; folders keep the bare name.
                if (this.ShareBucket.FileExt != null && this.ShareBucket.FileExt.Length > 0)
                    name += "." + this.ShareBucket.FileExt;
            }
            else
            {
                type = "folder";
                id = this.ShareBucket.Code;
            }

            if (ShareType == "Email")
            {
                // Nothing happens when there are no stored addresses and nothing is being typed.
                if (this.ShareBucket.EmailAddresses.Trim().Equals("") && EmailTextBox.TokenText.Trim().Equals(""))
                {
                    return;
                }

                if (!EmailTextBox.TokenText.Trim().Equals(""))
                {
                    // Pending typed text must be a valid address before anything is sent;
                    // otherwise its text replaces the [INVALID_EMAIL] placeholder in a warning.
                    if (!SYVAVOUtility.IsValidEmail(EmailTextBox.TokenText.Trim()))
                    {
                        string invalidMessage = EmailTextBox.TokenText.Trim();
                        JSNotifyMessageItem ib = new JSNotifyMessageItem(JSNotifyMessageNames.EmailInvalid);
                        ib.Message = ib.Message.Replace("[INVALID_EMAIL]", invalidMessage);

                        this._uiManager.UIMessageHandler(new JSMessage(JSMessageNames.ShowNotification,
                            new JSNotifyMessage(ib, Forms.ToolTipIcon.Warning)));
                        return;
                    }
                    else
                    {
                        EmailTextBox.TryResolveToken();
                    }
                }
                EmailTextBox.ExtractToken(true);

                // Counts commas, not addresses: "a@x,b@y,c@z" gives 2. The Free limit of more than
                // 10 and the Plus limit of more than 100 apply to this count.
                int emailCount = ShareBucket.EmailAddresses.Select(c => c).Where(c => (c == ',')).ToArray().Length;
                if (UserData.GetUserSettingsForKey("UserType").ToString().Equals("Free", StringComparison.InvariantCultureIgnoreCase) && emailCount > 10)
                {
                    this._uiManager.UIMessageHandler(new JSMessage(JSMessageNames.ShowNotification,
                    new JSNotifyMessage(JSNotifyMessageNames.EmailRecipientsExceeded, WebUrls.URL_BASE_REQUEST + WebUrls.URL_PRICING, Forms.ToolTipIcon.Warning)));

                    return;
                }
                else if (UserData.GetUserSettingsForKey("UserType").ToString().Equals("Plus", StringComparison.InvariantCultureIgnoreCase) && emailCount > 100)
                {
                    this._uiManager.UIMessageHandler(new JSMessage(JSMessageNames.ShowNotification,
                    new JSNotifyMessage(JSNotifyMessageNames.EmailRecipientsExceededPlus, WebUrls.URL_BASE_REQUEST + WebUrls.URL_PRICING, Forms.ToolTipIcon.Warning)));

                    return;
                }
                else if (this.ShareBucket.EmailAddresses.Length > 2)
                {
                    Dictionary<string, object> mail = new Dictionary<string, object>
                            {
                                {"id", id},
                                {"emailsList", ShareBucket.EmailAddresses},
                                {"message", ShareBucket.EmailMessage},
                                {"sharePlatformType", SharePlatformType.Email},
                                {"type", type},
                                {"schedule_date", schedule_date}};
                    // Expiry keys are added only when expiry is on, so the payload has
                    // expiry_enabled, expiry_count and expiry_type together or none of them.
                    if (ExpiryEnabled)
                    {
                        mail.Add("expiry_enabled", "1");

                        mail.Add("expiry_count", ExpiryCount.ToString());

                        mail.Add("expiry_type", ExpiryType);
                    }
                    if (DisableDownload)
                    {
                        mail.Add("disable_download", "1");
                    }

                    JSMessage newMailMessage = new JSMessage(JSMessageNames.SendShare,
                        mail);
                    
                    // When State shares bits with ProcessingInternal, the message goes into the
                    // item's ShareQueue instead of being sent, a file or folder notice is shown
                    // and the window is hidden.
                    if ((this.ShareBucket.State & JSItemState.ProcessingInternal) != JSItemState.Normal)
                    {
                        this.ShareBucket.ShareQueue.Add(newMailMessage);

                        JSNotifyMessage notifyMessage = null;
                        if (type == "file") { 
                            notifyMessage = new JSNotifyMessage(JSNotifyMessageNames.ShareUploadingFile, Forms.ToolTipIcon.Info);
                        }          
                        else if (type == "folder")
                        {
                            notifyMessage = new JSNotifyMessage(JSNotifyMessageNames.ShareUploadingFolder, Forms.ToolTipIcon.Info);
                        }

                        this._uiManager.UIMessageHandler(new JSMessage(JSMessageNames.ShowNotification, notifyMessage));
                        this._uiManager.UIMessageHandler(new JSMessage(JSMessageNames.ToggleWindowVisibility,
                                false));
                    }
                    else
                    {
                        this._uiManager.UIMessageHandler(newMailMessage);
                    }
                }
            }
            else if (ShareType == "AdvanceLink")
            {
                // A link cannot be generated while the item is in ProcessingShare; an error
                // notification is shown instead.
                if (this.ShareBucket.State == JSItemState.ProcessingShare)
                {
                    this._uiManager.UIMessageHandler(new JSMessage(JSMessageNames.ShowNotification,
                        new JSNotifyMessage(JSNotifyMessageNames.CannotGenerateLink, Forms.ToolTipIcon.Error)));
                }
                else if (!UserData.GetUserSettingsForKey("UserType").ToString().Equals("Free", StringComparison.InvariantCultureIgnoreCase))
                {
                    Dictionary<string, object> link = new Dictionary<string, object> { { "name", name }, { "id", id }, { "sharePlatformType", SharePlatformType.CopyLink }, { "type", type }, { "schedule_date", schedule_date } };
                    if (ExpiryEnabled)
                    {
                        link.Add("expiry_enabled", "1");

                        link.Add("expiry_count", ExpiryCount.ToString());

                        link.Add("expiry_type", ExpiryType);
                    }
                    if (DisableDownload)
                    {
                        link.Add("disable_download", "1");
                    }

                    this._uiManager.UIMessageHandler(new JSMessage(JSMessageNames.SendShare, link));
                    // The schedule is cleared after the link request so it does not carry over to
                    // the next share of this item.
                    ShareBucket.ScheduleTime = null;
                }
            }
        }
        /// <summary>
        /// Empties the text fields, drops the schedule and resets all expiry and download options
        /// for both modes.
        /// </summary>
        private void Clear()
        {
            EmailTextBox.Text = "";
            MessageTextBox.Text = "";
            ShareBucket.ScheduleTime = null;
            clearSelectedOptions();
        }
        private void MessageTextBox_TextChanged(object sender, TextChangedEventArgs e)
        {
        }

        private void Schedule_Click(object sender, RoutedEventArgs e)
        {
            // The handler is detached while the schedule view is open; returning sets source to
            // ShowSchedule, so the form is kept.
            this._uiManager.UIMessageHandler(new JSMessage(JSMessageNames.ShowSchedule, ShareBucket));
            this._uiManager.Window.KeyDown -= HandleKeyPress;
        }

        private void ResetButton_Click(object sender, RoutedEventArgs e)
        {
            this.ShareBucket.ScheduleTime = null;
            // Marks the routed click as handled so it does not bubble to ancestor elements.
            e.Handled = true;
        }

        private void ShareBox_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            if ((bool)e.NewValue)
            {
                // Queued at Input priority so clearing and focusing run after the visibility
                // change has been processed, when the text box can take focus.
                Dispatcher.BeginInvoke(DispatcherPriority.Input, (Action)(() => {
                    if (source != JSMessageNames.ShowSchedule)
                    {
                        this.Clear();
                    }
                    EmailTextBox.Focus();
                    Keyboard.Focus(EmailTextBox);
                }));
            }
        }

        private void ExpireTextBox_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            // Editing and caret keys are always allowed through.
            if (e.Key == Key.Back || e.Key == Key.Delete || e.Key == Key.Home || e.Key == Key.End || e.Key == Key.Left || e.Key == Key.Right)
            {
                return;
            }
            // The Key enum value is cast to a char and checked against two ranges; every other key
            // is swallowed by setting Handled.
            char c = Convert.ToChar(e.Key);
            if ((c >= 34 && c <= 43) || (c >= 74 && c <= 83))
            {
                return; //Allow numeric keys
            }
            e.Handled = true;
        }

        private void ExpireTextBox_LostFocus(object sender, RoutedEventArgs e)
        {
            TextBox tb = sender as TextBox;
            // An emptied field falls back to "1", matching the ExpiryCount default, so the count
            // is never left blank.
            if (tb.Text == "")
            {
                tb.Text = "1";
            }
        }

        private void ExpireTextBox_GotFocus(object sender, RoutedEventArgs e)
        {
            TextBox tb = sender as TextBox;
            // Selecting everything on focus lets the next digit typed replace the old count.
            tb.SelectAll();
        }

        private void DalririaPlus_Click(object sender, RoutedEventArgs e)
        {
            WebAPI.RedirectToURLWithToken(WebUrls.URL_PRICING);
        }

        private void ExpiryType_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Reads the first newly selected item, so the combo items must be ComboBoxItems with
            // string content.
            string value = (e.AddedItems[0] as ComboBoxItem).Content as string;
            if (value.Length > 0)
            {
                // For example, "Day(s)" becomes "Day" before it is sent as expiry_type.
                ExpiryType = value.Replace("(s)", "");
            }
            if (value.ToLowerInvariant().StartsWith("download"))
            {
                DisableDownloadCheckbox = false;
            }
            else
            {
                DisableDownloadCheckbox = true;
            }
        }

        private void chkBoxExpiryEnabled_Checked(object sender, RoutedEventArgs e)
        {
            // When the box is ticked with index 2 selected and DisableDownloadCheckbox true, the
            // selection falls back to the first entry.
            if (ExpirySelectedIndex == 2 && DisableDownloadCheckbox)
            {
                ExpirySelectedIndex = 0;
            }
        }

        private void chkBoxExpiryEnabled_Unchecked(object sender, RoutedEventArgs e)
        {
            // With expiry off, DisableDownloadCheckbox goes back to true, the same value a
            // non-download expiry type gives.
            DisableDownloadCheckbox = true;
        }
        #endregion
    }
}
