/*
 * The TopBar control turns clicks on its buttons and menus into application messages, SentryHelper
 * telemetry and public events that a host window can handle. Tool buttons follow one pattern:
 * check upload permission or availability, track an event, write a log line, then pass a JSMessage
 * to the shared SYVAVOManager. The main menu is built in code rather than XAML. Assigning
 * fileUserControler subscribes to its PropertyChanged and builds the menu, and each later change
 * of its Workspaces property rebuilds it. Building the menu and switching workspace both copy the
 * chosen workspace's plan data into UserSettings.Default, save it and request a realtime
 * reconnect.
 */
using Dalriria.Core;
using Dalriria.Core.Helpers;
using Dalriria.Core.Messenger;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;

namespace Dalriria.UI.Controls
{
    /// <summary>
    /// Interaction logic for TopBar.xaml
    /// </summary>
    public partial class TopBar : UserControl
    {

        /// <summary>
        /// Bindable application state, defaulting to None. Workspace switching in this control
        /// checks fileUserControler.AppState, not this property.
        /// </summary>
        public static readonly DependencyProperty AppStateProperty = DependencyProperty.Register("AppState", typeof(JSApplicationState), typeof(TopBar),
            new UIPropertyMetadata(JSApplicationState.None));
        public JSApplicationState AppState
        {
            get { return (JSApplicationState)GetValue(AppStateProperty); }
            set { SetValue(AppStateProperty, value); }
        }

        /// <summary>
        /// Every delegate type here has the same (object, RoutedEventArgs) shape, so a host can
        /// attach one handler method to any of these events.
        /// </summary>
        public delegate void Refresh_ClickEventHandler(
            object sender,
            RoutedEventArgs e);
        /// <summary>
        /// Raised by Refresh_Click, both from the "Refresh List" menu item and from code after a
        /// workspace change, where sender and args may be null.
        /// </summary>
        public event Refresh_ClickEventHandler Refresh_Clicked;

        public delegate void Dalriria_ClickEventHandler(
            object sender,
            RoutedEventArgs e);
        public event Dalriria_ClickEventHandler Dalriria_Clicked;

        public delegate void Upgrade_ClickEventHandler(
            object sender,
            RoutedEventArgs e);
        public event Upgrade_ClickEventHandler Upgrade_Clicked;

        public delegate void Invite_ClickEventHandler(
            object sender,
            RoutedEventArgs e);
        public event Dalriria_ClickEventHandler Invite_Clicked;

        public delegate void Activity_ClickEventHandler(
            object sender,
            RoutedEventArgs e);
        public event Dalriria_ClickEventHandler Activity_Clicked;

        /// <summary>
        /// Workspace that was checked in the last full menu build. It stays null until a build
        /// finds workspaces, which lets SetupMainContextMenu tell the first build from a later
        /// rebuild.
        /// </summary>
        private Workspace _SelectedWorkspace;

        public TopBar()
        {
            InitializeComponent();
        }

        #region Full List ContextMenu
        /// <summary>
        /// Workspace list used for the last full menu build. SetupMainContextMenu compares it with
        /// Equals against the current list and skips rebuilding when they match. It starts as an
        /// empty list, so the first non-empty list is taken as new.
        /// </summary>
        WorkspaceList _Workspaces { get; set; } = new WorkspaceList();

        /// <summary>
        /// Shared manager that receives most UI messages sent from this control.
        /// </summary>
        private SYVAVOManager _uiManager = SYVAVOManager.Shared;

        private FilesUserControl _fileUserControler;
        /// <summary>
        /// Must be set before any menu or list handler runs, because those handlers dereference it.
        /// The setter stores the value, subscribes to its PropertyChanged so later workspace
        /// changes rebuild the menu, then builds the menu at once. Assigning null throws at the
        /// subscription line.
        /// </summary>
        public FilesUserControl fileUserControler
        {
            get { return _fileUserControler; }
            set
            {
                _fileUserControler = value;
                fileUserControler.PropertyChanged += FileUserControler_PropertyChanged;
                SetupMainContextMenu();
            }
        }

        /// <summary>
        /// Tracks the action before the preferences control is shown.
        /// </summary>
        private void Preferences_Click(object sender, RoutedEventArgs e)
        {
            SentryHelper.TrackEvent(SentryHelper.TrackEventTypes.Menu, SentryHelper.EventState.Ended,
                new Dictionary<string, string>() { { "Action", "Preferences" } });
            _uiManager.UIMessageHandler(new JSMessage(JSMessageNames.UIShowControl, SYVAVOControlNames.UIControlPreference));
        }
        /// <summary>
        /// Opens the failed-uploads folder through the shell. Any exception from Process.Start is
        /// swallowed, so a failure leaves the click with no visible effect.
        /// </summary>
        private void FailedUploads_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                System.Diagnostics.Process.Start(JSPaths.GetFailedUploadsFolder());
            }
            catch { }
        }

        /// <summary>
        /// Same pattern as FailedUploads_Click, applied to the log folder.
        /// </summary>
        private void OpenLogsFolder_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                System.Diagnostics.Process.Start(JSLog.GetLogFolder());
            }
            catch { }
        }

        /// <summary>
        /// Sends a feedback request whose send_logs flag is the string "true", not a bool.
        /// </summary>
        private void SendLogToDalriria_Click(object sender, RoutedEventArgs e)
        {
            _uiManager.UIMessageHandler(
                new JSMessage(JSMessageNames.SendFeedback,
                new Dictionary<string, string>() { { "send_logs", "true" } })
            );
        }

        private void Takethetour_Click(object sender, RoutedEventArgs e)
        {
            _uiManager.UIMessageHandler(new JSMessage(JSMessageNames.ShowTourAgain));
        }

        private void Help_Click(object sender, RoutedEventArgs e)
        {
            WebAPI.OpenUrlInBrowser(WebUrls.URL_HELP);
        }

        private void Affiliate_Click(object sender, RoutedEventArgs e)
        {
            WebAPI.OpenUrlInBrowser(WebUrls.URL_AFFILIATE);
        }

        /// <summary>
        /// Uses MessageManager.Shared directly instead of _uiManager. The "manual" argument marks
        /// the update check as started by the user. Telemetry is tracked after the message is sent.
        /// </summary>
        private void CheckUpdate_Click(object sender, RoutedEventArgs e)
        {
            MessageManager.Shared.SendMessage(new JSMessage(JSMessageNames.StartUpdater, "manual"));

            SentryHelper.TrackEvent(SentryHelper.TrackEventTypes.Menu, SentryHelper.EventState.Ended,
                new Dictionary<string, string>() { { "Action", "Check for Updates" } });
        }

        /// <summary>
        /// Tracks the logout before the message is sent.
        /// </summary>
        private void Logout_Click(object sender, RoutedEventArgs e)
        {
            SentryHelper.TrackEvent(SentryHelper.TrackEventTypes.Auth, SentryHelper.EventState.Ended,
                new Dictionary<string, string>() { { "Action", "Logged out" } });
            _uiManager.UIMessageHandler(new JSMessage(JSMessageNames.LogOutUser));
        }

        private void Quit_Click(object sender, RoutedEventArgs e)
        {
            _uiManager.UIMessageHandler(new JSMessage(JSMessageNames.QuitDalriria));
        }

        /// <summary>
        /// The admin address is the workspace URI prefix from fileUserControler followed by the
        /// admin path. It is opened through the call that attaches the user's token.
        /// </summary>
        private void Admin_Click(object sender, RoutedEventArgs e)
        {
            WebAPI.RedirectToURLWithToken(fileUserControler.UriWorkspacePrefix() + WebUrls.URL_ADMIN);
        }

        private void Feedback_Click(object sender, RoutedEventArgs e)
        {
            _uiManager.UIMessageHandler(new JSMessage(JSMessageNames.UIShowControl, SYVAVOControlNames.UIControlFeedback));
            SentryHelper.TrackEvent(SentryHelper.TrackEventTypes.Menu, SentryHelper.EventState.Ended,
                new Dictionary<string, string>() { { "Action", "Send Feedback" } });
        }

        /// <summary>
        /// The following forwarders raise their public events only when a subscriber exists,
        /// passing the original sender and args. Code that calls them directly may pass null for
        /// both.
        /// </summary>
        private void Refresh_Click(object sender, RoutedEventArgs e)
        {
            Refresh_Clicked?.Invoke(sender, e);
        }

        private void Dalriria_Click(object sender, RoutedEventArgs e)
        {
            Dalriria_Clicked?.Invoke(sender, e);
        }

        private void Upgrade_Click(object sender, RoutedEventArgs e)
        {
            Upgrade_Clicked?.Invoke(sender, e);
        }

        private void Invite_Click(object sender, RoutedEventArgs e)
        {
            Invite_Clicked?.Invoke(sender, e);
        }

        private void Activity_Click(object sender, RoutedEventArgs e)
        {
            Activity_Clicked?.Invoke(sender, e);
        }

        /// <summary>
        /// Opens the button's own ContextMenu under the button on a normal click, since a
        /// ContextMenu otherwise opens on right-click. Setting PlacementTarget first anchors the
        /// popup to the button. The sender must be a Button that already has a ContextMenu.
        /// </summary>
        private void Settings_Clicked(object sender, RoutedEventArgs e)
        {
            (sender as Button).ContextMenu.IsEnabled = true;
            (sender as Button).ContextMenu.PlacementTarget = (sender as Button);
            (sender as Button).ContextMenu.Placement = PlacementMode.Bottom;
            (sender as Button).ContextMenu.IsOpen = true;
        }
        /// <summary>
        /// Gated by CheckUploadAllowed, while most capture tools below use
        /// CheckUploadsAvailability. After the upload message it sends ToggleWindowVisibility to
        /// change the window's visibility.
        /// </summary>
        private void UploadFile_Click(object sender, RoutedEventArgs e)
        {
            if (!JSHelperFuncs.CheckUploadAllowed())
                return;
            SentryHelper.TrackEvent(SentryHelper.TrackEventTypes.Tool, SentryHelper.EventState.Ended,
                new Dictionary<string, string>() { { "Tool", "Upload File" } });

            JSLog.Log("Clicked Top bar icon - Upload File");
            _uiManager.UIMessageHandler(new JSMessage(JSMessageNames.UIUploadFile));
            _uiManager.UIMessageHandler(new JSMessage(JSMessageNames.ToggleWindowVisibility));
        }
        /// <summary>
        /// Same sequence as UploadFile_Click, with the folder upload message.
        /// </summary>
        private void UploadFolder_Click(object sender, RoutedEventArgs e)
        {
            if (!JSHelperFuncs.CheckUploadAllowed())
                return;
            SentryHelper.TrackEvent(SentryHelper.TrackEventTypes.Tool, SentryHelper.EventState.Ended,
                new Dictionary<string, string>() { { "Tool", "Upload Folder" } });

            JSLog.Log("Clicked Top bar icon - Upload Folder");
            _uiManager.UIMessageHandler(new JSMessage(JSMessageNames.UIUploadFolder));
            _uiManager.UIMessageHandler(new JSMessage(JSMessageNames.ToggleWindowVisibility));
        }

        /// <summary>
        /// Sends its message with no permission check, telemetry or log line.
        /// </summary>
        private void UploadLink_Click(object sender, RoutedEventArgs e)
        {
            _uiManager.UIMessageHandler(new JSMessage(JSMessageNames.UIUploadLink));
        }
        /// <summary>
        /// Compose-note tool. Returns early when uploads are unavailable, so nothing is tracked or
        /// sent.
        /// </summary>
        private void UploadText_Click(object sender, RoutedEventArgs e)
        {
            if (!JSHelperFuncs.CheckUploadsAvailability())
                return;
            SentryHelper.TrackEvent(SentryHelper.TrackEventTypes.Tool, SentryHelper.EventState.Ended,
                new Dictionary<string, string>() { { "Tool", "Compose Note" } });

            JSLog.Log("Clicked Top bar icon - Create Note");
            _uiManager.UIMessageHandler(new JSMessage(JSMessageNames.UIUploadText));
        }

        private void UploadScreenshot_Click(object sender, RoutedEventArgs e)
        {
            if (!JSHelperFuncs.CheckUploadsAvailability())
                return;
            SentryHelper.TrackEvent(SentryHelper.TrackEventTypes.Tool, SentryHelper.EventState.Ended,
                new Dictionary<string, string>() { { "Tool", "Capture Screenshot" } });

            JSLog.Log("Clicked Top bar icon - Screenshot");
            _uiManager.UIMessageHandler(new JSMessage(JSMessageNames.UIUploadScreenshot));
        }

        /// <summary>
        /// Reuses the screencast message with an extra true argument. UploadScreencast_Click sends
        /// the same message without it.
        /// </summary>
        private void RecordWebcam_Click(object sender, RoutedEventArgs e)
        {
            if (!JSHelperFuncs.CheckUploadsAvailability())
                return;
            SentryHelper.TrackEvent(SentryHelper.TrackEventTypes.Tool, SentryHelper.EventState.Ended,
                new Dictionary<string, string>() { { "Tool", "Record Webcam" } });

            JSLog.Log("Clicked Top bar icon - Record Webcam");
            _uiManager.UIMessageHandler(new JSMessage(JSMessageNames.UIUploadScreencast, true));
        }

        /// <summary>
        /// Timed variant: the screenshot message carries an extra true argument, unlike
        /// UploadScreenshot_Click.
        /// </summary>
        private void UploadScreenshotTimed_Click(object sender, RoutedEventArgs e)
        {
            if (!JSHelperFuncs.CheckUploadsAvailability())
                return;
            SentryHelper.TrackEvent(SentryHelper.TrackEventTypes.Tool, SentryHelper.EventState.Ended,
                new Dictionary<string, string>() { { "Tool", "Capture Screenshot Timed" } });

            JSLog.Log("Clicked Top bar icon - Timed Screenshot");
            _uiManager.UIMessageHandler(new JSMessage(JSMessageNames.UIUploadScreenshot, true));
        }

        private void ScrollingScreenshot_Click(object sender, RoutedEventArgs e)
        {
            if (!JSHelperFuncs.CheckUploadsAvailability())
                return;
            SentryHelper.TrackEvent(SentryHelper.TrackEventTypes.Tool, SentryHelper.EventState.Ended,
                new Dictionary<string, string>() { { "Tool", "Capture Scrolling Screenshot" } });

            JSLog.Log("Clicked Top bar icon - Scrolling Screenshot");
            _uiManager.UIMessageHandler(new JSMessage(JSMessageNames.UIUploadScrollingScreenshot));
        }

        private void UploadScreencast_Click(object sender, RoutedEventArgs e)
        {
            if (!JSHelperFuncs.CheckUploadsAvailability())
                return;
            SentryHelper.TrackEvent(SentryHelper.TrackEventTypes.Tool, SentryHelper.EventState.Ended,
                new Dictionary<string, string>() { { "Tool", "Record Screen To Video" } });

            JSLog.Log("Clicked Top bar icon - Screen Recording");
            _uiManager.UIMessageHandler(new JSMessage(JSMessageNames.UIUploadScreencast));
        }

        private void UploadGif_Click(object sender, RoutedEventArgs e)
        {
            if (!JSHelperFuncs.CheckUploadsAvailability())
                return;
            SentryHelper.TrackEvent(SentryHelper.TrackEventTypes.Tool, SentryHelper.EventState.Ended,
                new Dictionary<string, string>() { { "Tool", "Record Screen To GIF" } });

            JSLog.Log("Clicked Top bar icon - Screen Recording in GIF");
            _uiManager.UIMessageHandler(new JSMessage(JSMessageNames.UIUploadGif));
        }

        /// <summary>
        /// Reads the Ctrl key state at the moment of the click. Either Ctrl key routes to
        /// UIUploadAudio, and no Ctrl routes to UIUploadAudioNew. Each branch tracks its own event
        /// name.
        /// </summary>
        private void UploadAudio_Click(object sender, RoutedEventArgs e)
        {
            if (!JSHelperFuncs.CheckUploadsAvailability())
                return;

            //Shortcut to old audio recorder
            if (Keyboard.IsKeyDown(Key.LeftCtrl) || Keyboard.IsKeyDown(Key.RightCtrl))
            {
                SentryHelper.TrackEvent(SentryHelper.TrackEventTypes.Tool, SentryHelper.EventState.Ended,
                    new Dictionary<string, string>() { { "Tool", "Record Audio (old version)" } });

                JSLog.Log("Clicked Top bar icon - Recorder Audio (old version)");
                _uiManager.UIMessageHandler(new JSMessage(JSMessageNames.UIUploadAudio));
            }
            else     //New audio recorder 
            {
                SentryHelper.TrackEvent(SentryHelper.TrackEventTypes.Tool, SentryHelper.EventState.Ended,
                    new Dictionary<string, string>() { { "Tool", "Record Audio" } });

                JSLog.Log("Clicked Top bar icon - Recorder Audio");
                _uiManager.UIMessageHandler(new JSMessage(JSMessageNames.UIUploadAudioNew));
            }
        }

        /// <summary>
        /// Like the file and folder uploads, this is gated by CheckUploadAllowed rather than
        /// CheckUploadsAvailability.
        /// </summary>
        private void UploadClipboard_Click(object sender, RoutedEventArgs e)
        {
            if (!JSHelperFuncs.CheckUploadAllowed())
                return;
            SentryHelper.TrackEvent(SentryHelper.TrackEventTypes.Tool, SentryHelper.EventState.Ended,
                new Dictionary<string, string>() { { "Tool", "Upload from Clipboard" } });

            JSLog.Log("Clicked Top bar icon - Clipboard Upload");
            _uiManager.UIMessageHandler(new JSMessage(JSMessageNames.UploadFromClipboard));
        }
        private void AnnotateClipboard_Click(object sender, RoutedEventArgs e)
        {
            if (!JSHelperFuncs.CheckUploadsAvailability())
                return;
            SentryHelper.TrackEvent(SentryHelper.TrackEventTypes.Tool, SentryHelper.EventState.Ended,
                new Dictionary<string, string>() { { "Tool", "Annotate from Clipboard" } });

            JSLog.Log("Clicked Top bar icon - Clipboard Annotate");
            _uiManager.UIMessageHandler(new JSMessage(JSMessageNames.AnnotateFromClipboard));
        }

        /// <summary>
        /// Opens the "more" menu the same way as Settings_Clicked, then adjusts one item's
        /// visibility.
        /// </summary>
        private void More_Clicked(object sender, RoutedEventArgs e)
        {
            SentryHelper.TrackEvent(SentryHelper.TrackEventTypes.Tool, SentryHelper.EventState.Ended,
                new Dictionary<string, string>() { { "Tool", "More Options" } });

            (sender as Button).ContextMenu.IsEnabled = true;
            (sender as Button).ContextMenu.PlacementTarget = (sender as Button);
            (sender as Button).ContextMenu.Placement = PlacementMode.Bottom;
            (sender as Button).ContextMenu.IsOpen = true;

            //Hide Annotate Clipboard if clipboard doesn't have image
            try
            {
                // Counts as an image only when the clipboard reports an image and its data object
                // also offers the Bitmap format.
                bool clipboardHasImage = Clipboard.ContainsImage() && Clipboard.GetDataObject().GetDataPresent(DataFormats.Bitmap);
                // Looked up by resource key. If the resource is missing or is not a ContextMenu,
                // the cast gives null and the next line throws into the empty catch. Clipboard
                // failures end there too, leaving item visibility unchanged.
                var items = (this.FindResource("ItemButtonContextMenu") as ContextMenu).Items;
                // Setting a Filter makes the view evaluate the predicate for each item. The
                // predicate is used here to set the annotate item's Visibility as a side effect.
                items.Filter += new Predicate<object>((item) =>
                {
                    if (item is MenuItem && ((MenuItem)item).Name == "AnnotateClipboardMenuItem")
                    {
                        ((MenuItem)item).Visibility = clipboardHasImage ? Visibility.Visible : Visibility.Collapsed;
                    }
                    // Returning true for every item means the filter removes nothing from the
                    // menu.
                    return true;
                });
            }
            catch { }
        }

        /// <summary>
        /// The list handlers set ListSelected first and then send LoadList with that same value.
        /// Sending first would load the previously selected list.
        /// </summary>
        private void PersonalList_Click(object sender, RoutedEventArgs e)
        {
            SentryHelper.TrackEvent(SentryHelper.TrackEventTypes.List, SentryHelper.EventState.Ended,
                new Dictionary<string, string>() { { "List", "Personal Listing" } });

            //Sets the current list
            fileUserControler.ListSelected = "Personal";
            MessageManager.Shared.SendMessage(new JSMessage(JSMessageNames.LoadList, fileUserControler.ListSelected));
        }
        private void SharedList_Click(object sender, RoutedEventArgs e)
        {
            SentryHelper.TrackEvent(SentryHelper.TrackEventTypes.List, SentryHelper.EventState.Ended,
                new Dictionary<string, string>() { { "List", "Shared Listing" } });

            //Sets the current list
            fileUserControler.ListSelected = "Shared";
            MessageManager.Shared.SendMessage(new JSMessage(JSMessageNames.LoadList, fileUserControler.ListSelected));
        }

        private void TeamList_Click(object sender, RoutedEventArgs e)
        {
            SentryHelper.TrackEvent(SentryHelper.TrackEventTypes.List, SentryHelper.EventState.Ended,
                new Dictionary<string, string>() { { "List", "Team Listing" } });

            //Sets the current list
            fileUserControler.ListSelected = "Team";
            MessageManager.Shared.SendMessage(new JSMessage(JSMessageNames.LoadList, fileUserControler.ListSelected));
        }

        private void Favorites_Click(object sender, RoutedEventArgs e)
        {
            SentryHelper.TrackEvent(SentryHelper.TrackEventTypes.List, SentryHelper.EventState.Ended,
                new Dictionary<string, string>() { { "List", "Favorite Listing" } });

            //Sets the current list
            fileUserControler.ListSelected = "Favorites";
            MessageManager.Shared.SendMessage(new JSMessage(JSMessageNames.LoadList, fileUserControler.ListSelected));
        }

        #endregion

        /// <summary>
        /// Refreshes the hover hints each time the bar becomes visible, so edited shortcut settings
        /// show up. The Tag strings set here are what ActionButton_MouseEnter displays.
        /// </summary>
        private void UserControl_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            if (e.NewValue != null && (bool)e.NewValue)
            {
                string CaptureArea = (string)UserData.GetSettingsForKey("CaptureArea");
                string RecordScreen = (string)UserData.GetSettingsForKey("RecordScreen");
                string RecordGifScreen = (string)UserData.GetSettingsForKey("RecordGifScreen");
                // Spaces are stripped from the shortcut text. For example, "Alt + A" gives
                // "Capture Screenshot (Alt+A)", and "" gives just "Capture Screenshot". A null
                // setting is not equal to "" and reaches Replace.
                this.btnUploadScreenshot.Tag = "Capture Screenshot" + (CaptureArea == "" ? "" : " (" + CaptureArea.Replace(" ", "") + ")");
                this.btnUploadScreencast.Tag = "Record Screen" + (RecordScreen == "" ? "" : " (" + RecordScreen.Replace(" ", "") + ")");
                this.btnUploadGif.Tag = "Record GIF" + (RecordGifScreen == "" ? "" : " (" + RecordGifScreen.Replace(" ", "") + ")");
                this.btnUploadFiles.Tag = "Upload Files (Drag files to system tray icon)";
                this.btnMore.Tag = "More Tools";
            }
        }

        /// <summary>
        /// Builds a fresh main menu with user info, workspace choices and fixed actions, then
        /// assigns it to MainMenuButon. It may instead return early and keep the existing menu when
        /// the workspace list is unchanged.
        /// </summary>
        private void SetupMainContextMenu()
        {
            // An open menu is closed before its replacement is built, so it does not stay on
            // screen showing the old items.
            if (MainMenuButon.ContextMenu != null && MainMenuButon.ContextMenu.IsOpen)
                MainMenuButon.ContextMenu.IsOpen = false;

            ContextMenu menu = new ContextMenu();
            int index = 0;

            //User Info
            var mainMenu = new MenuItem() { Header = UserSettings.Default.UserName + "\n" + UserSettings.Default.Email, IsEnabled = false };
            menu.Items.Add(mainMenu);

            //Workspaces
            if (!(fileUserControler.Workspaces is null) && fileUserControler.Workspaces.Count > 0)
            {
                // Same list as the last build and a workspace already saved: the saved workspace's
                // settings are re-applied, and the method returns before the new menu is assigned.
                // If the saved id is not found, nothing is applied.
                if (fileUserControler.Workspaces.Equals(_Workspaces) && UserSettings.Default.SelectedWorkspaceId != "")
                {
                    Workspace workspace = fileUserControler.Workspaces.GetWorkspace(UserSettings.Default.SelectedWorkspaceId);
                    if (!(workspace is null))
                    {
                        SetUserDataBasedOnWorkspacePlan(workspace);
                    }
                    return;
                }
                
                _Workspaces = fileUserControler.Workspaces;

                menu.Items.Add(new Separator());

                //Add title list
                mainMenu = new MenuItem() { Header = "Workspaces", IsEnabled = false };
                menu.Items.Add(mainMenu);

                // selectedIndex -1 means no match was found yet. firstIndex holds the menu index
                // of the first workspace item. Despite its name, firstWorkspace holds the matched
                // workspace.
                int selectedIndex = -1;
                int firstIndex = 0;
                Workspace firstWorkspace = null;

                //Add teams
                foreach (Workspace team in fileUserControler.Workspaces)
                {
                    mainMenu = new MenuItem() { Header = team.Name, Tag = team.Id, IsCheckable = true };
                    mainMenu.Click += WorkspaceCMenuItem_Click;
                    // Items 0 to 2 are the header, a separator and the title, so workspace items
                    // start at index 3. For example, workspaces A, B and C land at 3, 4 and 5. The
                    // firstIndex == 0 test works because a workspace item never has index 0.
                    index = menu.Items.Add(mainMenu);

                    // With no saved id, the workspace flagged Default is chosen, and the last one
                    // wins if several are flagged. With a saved id, only an exact id match is
                    // chosen.
                    if (UserSettings.Default.SelectedWorkspaceId.Equals(""))
                    {
                        if (team.Default)
                        {
                            selectedIndex = index;
                            firstWorkspace = team;
                        }
                    }
                    else if (team.Id.Equals(UserSettings.Default.SelectedWorkspaceId))
                    {
                        selectedIndex = index;
                        firstWorkspace = team;
                    }

                    if (firstIndex == 0)
                        firstIndex = index;
                };

                // When nothing matched, the first workspace item is checked. The Count test always
                // passes here because of the outer check.
                if (selectedIndex == -1)
                {
                    selectedIndex = firstIndex;
                    if (fileUserControler.Workspaces.Count > 0)
                        firstWorkspace = fileUserControler.Workspaces[0];
                }

                if (!UserSettings.Default.SelectedWorkspaceId.Equals("") && !(_SelectedWorkspace is null) && !UserSettings.Default.SelectedWorkspaceId.Equals(firstWorkspace.Id))
                {
                    System.Threading.Tasks.Task.Delay(1000).ContinueWith((_) =>
                    {
                        MessageManager.Shared.SendMessage(new JSMessage(JSMessageNames.ClearLists));
                        Refresh_Click(null, null);
                    });
                }

                (menu.Items[selectedIndex] as MenuItem).IsChecked = true;
                // The checked workspace is looked up again by the id held in its item's Tag.
                // Applying it saves its id, so later builds match it by id.
                _SelectedWorkspace = fileUserControler.Workspaces.GetWorkspace((menu.Items[selectedIndex] as MenuItem).Tag.ToString());

                SetUserDataBasedOnWorkspacePlan(_SelectedWorkspace);
            }

            //Add Team Admin Panel
            menu.Items.Add(new Separator());


            // Workspace Settings, Invite Teammates and Preferences are added whether or not any
            // workspaces exist.
            mainMenu = new MenuItem() { Header = "Workspace Settings" };
            menu.Items.Add(mainMenu);
            mainMenu.Click += Admin_Click;

            //Add Invites
            mainMenu = new MenuItem() { Header = "Invite Teammates" };
            menu.Items.Add(mainMenu);
            mainMenu.Click += Invite_Click;

            //Add Preferences
            menu.Items.Add(new Separator());

            mainMenu = new MenuItem() { Header = "Preferences" };
            menu.Items.Add(mainMenu);
            mainMenu.Click += Preferences_Click;

            menu.Items.Add(new Separator());

            //free actions upgrade message
            if (UserSettings.Default.UserType.Equals("Free") || UserSettings.Default.UserType.Equals("Plus"))
            {
                mainMenu = new MenuItem() { Header = UserSettings.Default.UserType.Equals("Free") ? "Upgrade" : "Upgrade to Business" };
                menu.Items.Add(mainMenu);
                mainMenu.Click += Upgrade_Click;
            }

            //Add RefreshList
            mainMenu = new MenuItem() { Header = "Refresh List" };
            menu.Items.Add(mainMenu);
            mainMenu.Click += Refresh_Click;

            //Add FailedUploads
            mainMenu = new MenuItem() { Header = "Show Failed Uploads" };
            menu.Items.Add(mainMenu);
            mainMenu.Click += FailedUploads_Click;

            //Add Send Logs
            MenuItem subMenu = new MenuItem() { Header = "Send Logs" };
            menu.Items.Add(subMenu);

            //Add Send Logs entries
            MenuItem openMenu = new MenuItem() { Header = "Send to Dalriria" };
            subMenu.Items.Add(openMenu);
            openMenu.Click += SendLogToDalriria_Click;

            openMenu = new MenuItem() { Header = "Open Logs Folder" };
            subMenu.Items.Add(openMenu);
            openMenu.Click += OpenLogsFolder_Click;

            //Add Getting Started
            mainMenu = new MenuItem() { Header = "Take the Tour" };
            menu.Items.Add(mainMenu);
            mainMenu.Click += Takethetour_Click;

            //Add Feedback
            mainMenu = new MenuItem() { Header = "Send Feedback" };
            menu.Items.Add(mainMenu);
            mainMenu.Click += Feedback_Click;

            //Add Help Center
            mainMenu = new MenuItem() { Header = "Visit Help Center" };
            menu.Items.Add(mainMenu);
            mainMenu.Click += Help_Click;

            //Add Help CheckUpdates
            mainMenu = new MenuItem() { Header = "Check for Updates" };
            menu.Items.Add(mainMenu);
            mainMenu.Click += CheckUpdate_Click;

            menu.Items.Add(new Separator());

            //Add Logout
            mainMenu = new MenuItem() { Header = "Log Out" };
            menu.Items.Add(mainMenu);
            mainMenu.Click += Logout_Click;

            //Add Exit
            mainMenu = new MenuItem() { Header = "Quit Dalriria" };
            menu.Items.Add(mainMenu);
            mainMenu.Click += Quit_Click;

            // Assigning at the end replaces the previous menu object. Handlers added to the old
            // menu's items are no longer reachable from the button.
            MainMenuButon.ContextMenu = menu;
        }

        /// <summary>
        /// Rebuilds only for changes to the Workspaces property. Other property changes on
        /// fileUserControler are ignored.
        /// </summary>
        private void FileUserControler_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            if (e.PropertyName == "Workspaces")
            {
                SetupMainContextMenu();
            }
        }

        /// <summary>
        /// A checkable MenuItem toggles IsChecked before Click is raised. A blocked switch
        /// therefore unchecks the item again, and the loop below resets the check marks.
        /// </summary>
        private void WorkspaceCMenuItem_Click(object sender, RoutedEventArgs e)
        {
            MenuItem selectedMenuItem = sender as MenuItem;

            // The upload and recording checks apply only when switching to a different workspace.
            // Clicking the current one skips them and just re-checks it.
            if (!UserSettings.Default.SelectedWorkspaceId.Equals(selectedMenuItem.Tag.ToString()))
            {
                if(EnumExt.HasFlag(fileUserControler.AppState, JSApplicationState.Uploading))
                {
                    selectedMenuItem.IsChecked = false;
                    MessageManager.Shared.SendMessage(
                        new JSMessage(JSMessageNames.UIShowConfirmationWindow, 
                        JSNotifyMessageNames.UnsupportedActionWhileUploading)
                    );
                    return;
                }
                if (EnumExt.HasFlag(fileUserControler.AppState, JSApplicationState.Recording))
                {
                    selectedMenuItem.IsChecked = false;
                    MessageManager.Shared.SendMessage(
                        new JSMessage(JSMessageNames.UIShowConfirmationWindow,
                        JSNotifyMessageNames.UnsupportedActionWhileRecording)
                    );
                    return;
                }
            }

            // Only the menu's top-level items are scanned. The workspace entries are the only
            // checkable items built here, so this acts like a radio group.
            foreach (object mainMenu in MainMenuButon.ContextMenu.Items)
            {
                if (mainMenu is MenuItem && (mainMenu as MenuItem).IsCheckable)
                    (mainMenu as MenuItem).IsChecked = false;
            }

            selectedMenuItem.IsChecked = true;
            // A real switch applies the workspace's settings, clears the lists and then raises a
            // refresh. An id that GetWorkspace does not find changes the check mark only.
            if (!UserSettings.Default.SelectedWorkspaceId.Equals(selectedMenuItem.Tag.ToString()))
            { 
                Workspace workspace = fileUserControler.Workspaces.GetWorkspace(selectedMenuItem.Tag.ToString());
                if (!(workspace is null))
                {
                    SentryHelper.TrackEvent(SentryHelper.TrackEventTypes.Menu, SentryHelper.EventState.Ended,
                        new Dictionary<string, string>() { { "Action", "Switched Workspace" } });


                    SetUserDataBasedOnWorkspacePlan(workspace);
                    MessageManager.Shared.SendMessage(new JSMessage(JSMessageNames.ClearLists));
                    Refresh_Click(this, null);
                }
            }
        }

        /// <summary>
        /// Copies the workspace's plan, limits, storage and activity counts into
        /// UserSettings.Default and saves the account settings.
        /// </summary>
        private void SetUserDataBasedOnWorkspacePlan(Workspace workspace)
        {
            try
            {
                UserSettings.Default.SelectedWorkspaceId = workspace.Id;
                UserSettings.Default.SelectedWorkspaceURI = workspace.Uri;
                // The plan is lowercased and then title-cased, so "BUSINESS" becomes "Business",
                // matching the "Free" and "Plus" comparisons in SetupMainContextMenu.
                UserSettings.Default.UserType = System.Globalization.CultureInfo.CurrentCulture.TextInfo.ToTitleCase(workspace.Plan.ToLower());
                UserSettings.Default.TeamName = workspace.Name;
                UserSettings.Default.FileSizeLimit = workspace.Max_File_Size;
                UserSettings.Default.UploadsAvailable = workspace.Uploads_Available;
                UserSettings.Default.UploadAllowed = workspace.Upload_Allowed;
                UserSettings.Default.DownloadAllowed = workspace.Download_Allowed;
                // A null trial type is stored as "".
                UserSettings.Default.TrialType = (workspace.Trial_Type is null) ? "" : workspace.Trial_Type;
                UserSettings.Default.FreeActionsAvailable = workspace.Free_Actions_Available;
                UserSettings.Default.StorageSize = workspace.Total_Storage;
                UserSettings.Default.StorageUsed = workspace.Storage_Used;
                UserSettings.Default.PercentageUsed = workspace.Percentage_Used;
                UserSettings.Default.UnreadActivitiesCount = workspace.Unread_Activities_Count;
                UserData.SaveSettings(JSSettingsType.Account);
            }
            catch(Exception ex)
            {
                // Any exception, for example from a null workspace or plan, stops the remaining
                // assignments and the save. Values already assigned stay in memory, and the
                // message is written to the console.
                Console.WriteLine("SetUserDataBasedOnWorkspacePlan: " + ex.Message);
            }
            // Sent after the try block, so the realtime reconnect is requested even when copying
            // the settings failed.
            MessageManager.Shared.SendMessage(new JSMessage(JSMessageNames.ReConnectRealTime));
        }

        private void ActionButton_MouseEnter(object sender, MouseEventArgs e)
        {
            // Shows the hovered button's Tag as the footer hint. A button without a Tag sets the
            // hint to null.
            fileUserControler.FooterHint = (sender as System.Windows.Controls.Button).Tag?.ToString();
        }

        private void ActionButton_MouseLeave(object sender, MouseEventArgs e)
        {
            // Leaving the button clears the hint to an empty string.
            fileUserControler.FooterHint = "";
        }


    }

}
