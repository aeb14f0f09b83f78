/*
 * Runs the narrow toolbar window that floats beside a screen, GIF or audio capture area and passes
 * user actions on to the owning ScreencastWindow. Most properties are thin proxies. Getters read
 * the parent, and setters write both a dependency property (which XAML can bind to) and the
 * parent's field, so the two stay in step. Loading enumerates microphones and cameras, copies the
 * parent's settings, places the window next to the capture mask and sizes it with
 * FinalToolbarHeight, which depends on blur or draw mode, recording state, capture type and plan.
 * Windows device-change messages start a one-second timer that re-enumerates devices and repairs
 * stale selections. The webcam, audio and click-tracking popups are rebuilt each time they open,
 * and per-popup flags block reopening until their Closed handlers run.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using AForge.Video.DirectShow;
using Dalriria.Core;
using Dalriria.Core.Helpers;
using Dalriria.Core.Helpers.ScreenCapture;
using Dalriria.Core.Messenger;
using Dalriria.Core.Utils;
using Dalriria.UI.Helpers;
using Microsoft.Win32;

namespace Dalriria.UI
{
    public partial class ScreencastToolbox : Window
    {
        /// <summary>
        /// Side of the capture area the toolbar sits on. MoveButtons only ever picks LEFT or RIGHT.
        /// MoveButtonsByPosition collapses the whole window for HIDDEN, and IsToolbarOnRight
        /// compares against RIGHT.
        /// </summary>
        private enum ButtonsPosition
        {
            LEFT, TOP, RIGHT, BOTTOM, HIDDEN
        }

        /// <summary>
        /// Win32 WM_DEVICECHANGE message id that DeviceNotificationHandler watches for. The two DBT
        /// codes below arrive in wParam and mark a device that was added or fully removed; either
        /// one schedules a device re-check.
        /// </summary>
        private const int WM_DEVICECHANGE = 0x0219;
        private const int DBT_DEVICEARRIVAL = 0x8000;
        private const int DBT_DEVICEREMOVECOMPLETE = 0x8004;

        /// <summary>
        /// Backing field for RecordingStarted. Restarted clears it so the next start can run the
        /// collapse animation again.
        /// </summary>
        private bool _recordingStarted;
        /// <summary>
        /// Set in OnSourceInitialized once the window has a native handle. Window_Closing removes
        /// the device hook through it.
        /// </summary>
        private HwndSource windowHwndSource;
        /// <summary>
        /// Created by InitDeviceCheckTimer during Window_Loaded. It is started and stopped only
        /// through the HasDevicesChanged setter, so that setter must not run before the timer
        /// exists.
        /// </summary>
        private DispatcherTimer DeviceCheckTimer;
        /// <summary>
        /// Created in the constructor before BringToFront, which attaches its Tick handler and
        /// starts it only in full-screen screen capture. Window_Closing stops it.
        /// </summary>
        private DispatcherTimer BringToFrontTimer;
        private bool _HasDevicesChanged;
        /// <summary>
        /// Fixed window width in device-independent units. Together with GAP it forms the 62-unit
        /// clearance that placement needs beside the mask (52 + 10).
        /// </summary>
        private double ToolbarWidth { get; } = 52;
        /// <summary>
        /// Window heights for each mode, all selected by FinalToolbarHeight. The FreePlan variants
        /// apply when UserData.IsFreeUser() returns true, which leaves room for the upgrade row.
        /// </summary>
        private double HeightDrawMode { get; } = 414;
        private double HeightBlurMode { get; } = 178;
        private double HeightBlurModeFreePlan { get; } = 198;
        private double HeightBlurWhileRecording { get; } = 222;
        private double HeightScreenRecorderMode { get; } = 450;
        private double HeightScreenRecorderModeWhileRecording { get; } = 450;
        private double HeightScreenRecorderModeWhileRecordingFreePlan { get; } = 492;
        private double HeightGifMode { get; } = 230;
        private double HeightGifModeFreePlan { get; } = 272;
        private double HeightGifModeWhileRecording { get; } = 272;
        private double HeightGifModeWhileRecordingFreePlan { get; } = 272;
        private double HeightAudioRecorderMode { get; } = 230;
        private double HeightAudioRecorderModeFreePlan { get; } = 272;
        private double HeightAudioRecorderModeWhileRecording { get; } = 272;
        private double HeightAudioRecorderModeWhileRecordingFreePlan { get; } = 272;
        /// <summary>
        /// Collapsed height that HideAnimation shrinks to while recording. Hovering the toolbar
        /// grows it back to FinalToolbarHeight.
        /// </summary>
        private double HeightWhileRecordingMinimized { get; } = 124;
        /// <summary>
        /// Spacing between the capture mask edge and the toolbar. It is also added to ToolbarWidth
        /// to decide whether a side has room.
        /// </summary>
        private readonly int GAP = 10;

        /// <summary>
        /// Taskbar position read once in the constructor. TaskBarHeight uses it, so moving the
        /// taskbar later is not picked up by CenterToolbar.
        /// </summary>
        private Helpers.WindowPositioning.TaskBarInfo tbi;
        /// <summary>
        /// Created in Window_Loaded except in GIF mode (CaptureTypeIndex 1), where it stays null.
        /// That is why StartWatchingMic and StopWatchingMic also return early for GIF and use the
        /// ?. operator.
        /// </summary>
        public AudioController AudioControllerObj;

        /// <summary>
        /// Replaced wholesale on load and on every device check. It still contains loopback-style
        /// inputs, which each consumer filters out by product-name prefix. In GIF mode only device
        /// checks fill it.
        /// </summary>
        public Collection<Mic> Mics { get; set; } = new Collection<Mic>();
        /// <summary>
        /// True from construction until the last step of Window_Loaded. While it is true, the
        /// DrawMode and BlurMode setters do not push to the parent, and the thickness slider does
        /// not save settings.
        /// </summary>
        public bool Initializing { get; set; } = true;

        /// <summary>
        /// Owner window that receives nearly every forwarded action and stores the shared recording
        /// state. It is set in the constructor and replaced by SwitchOwner.
        /// </summary>
        public ScreencastWindow _ParentWindow { get; set; }

        public Mic SelectedMic { get; set; }
        /// <summary>
        /// Stored on the parent. SetupAudioDevicesContextMenu resets it to "" and then fills it
        /// with the last loopback-named device it finds, so it stays "" when no such device exists.
        /// </summary>
        public string StereoMixDeviceName
        {
            get { return _ParentWindow.StereoMixDeviceName; }
            set { _ParentWindow.StereoMixDeviceName = value; }
        }

        /// <summary>
        /// Drag state. inDrag is true between a left press on a plain layout element and its
        /// release, and anchorPoint holds the press position relative to the window.
        /// </summary>
        private bool inDrag;
        private Point anchorPoint;
        /// <summary>
        /// Set once the user drags the window. MoveButtons then leaves the position alone unless it
        /// is forced, and ChangeNotificaiton never forces it while this is set.
        /// </summary>
        private bool _isManuallyPositioned;
        /// <summary>
        /// Becomes true after Record excludes the window from capture, so the native protection
        /// call is made at most once per toolbar.
        /// </summary>
        bool windowProtected = false;


        /// <summary>
        /// Owner and _ParentWindow must be set before InitializeComponent, because setters and
        /// handlers that XAML may trigger read _ParentWindow. The window starts fully transparent.
        /// BringToFrontTimer has to exist before BringToFront runs, since that method attaches to
        /// it.
        /// </summary>
        public ScreencastToolbox(ScreencastWindow ParentWindow, RecordingTypes CaptureType = RecordingTypes.SCREEN)
        {
            Initializing = true;
            Owner = _ParentWindow = ParentWindow;
            ToolbarVisibility = Visibility.Visible;
            InitializeComponent();

            // Maps the capture type to the index that the rest of the class branches on: GIF
            // becomes 1, SCREEN becomes 0 and every other type becomes 2, which the tooltips and
            // heights treat as audio recording.
            CaptureTypeIndex = CaptureType == RecordingTypes.GIF ? 1 : CaptureType == RecordingTypes.SCREEN ? 0 : 2;

            //Initialize Monitor Info
            tbi = WindowPositioning.GetTaskBarInfo();

            // Handlers are attached with new delegate instances here and detached the same way in
            // Window_Closing. This works because C# delegate equality compares the target and the
            // method.
            KeyDown += Window_KeyDown;
            Loaded += Window_Loaded;
            this.Closing += Window_Closing;
            this.PreviewMouseLeftButtonUp += new MouseButtonEventHandler(Window_PreviewMouseLeftButtonUp);
            this.PreviewMouseLeftButtonDown += new MouseButtonEventHandler(Window_PreviewMouseLeftButtonDown);
            this.PreviewMouseMove += new MouseEventHandler(Window_PreviewMouseMove);

            this.Opacity = 0;
            this.BringToFrontTimer = new DispatcherTimer();
            this.BringToFront();
            this.SetToolTips();
        }
        public bool IsManuallyPositioned
        {
            get { return _isManuallyPositioned; }
            set { _isManuallyPositioned = value; }
        }
        /// <summary>
        /// Starts a drag only when the press lands on a Label, Border, Rectangle or StackPanel. The
        /// exact GetType comparison excludes derived types, so buttons and other controls keep
        /// their clicks. Capturing the mouse keeps move events arriving when the cursor leaves the
        /// window, and marking the event handled stops it from reaching children.
        /// </summary>
        private void Window_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            Console.WriteLine(e.Source.GetType());
            if (e.Source.GetType() == typeof(System.Windows.Controls.Label) || e.Source.GetType() == typeof(System.Windows.Controls.Border) || e.Source.GetType() == typeof(System.Windows.Shapes.Rectangle) || e.Source.GetType() == typeof(System.Windows.Controls.StackPanel))
            {
                anchorPoint = e.GetPosition(this);
                inDrag = true;
                this.CaptureMouse();
                e.Handled = true;
            }
        }
        /// <summary>
        /// Ends a drag and marks the toolbar as manually positioned, which stops automatic
        /// repositioning from then on.
        /// </summary>
        private void Window_PreviewMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            if (inDrag)
            {
                this.ReleaseMouseCapture();
                inDrag = false;
                IsManuallyPositioned = true;
                e.Handled = true;
            }
        }
        /// <summary>
        /// Moves the window by the cursor's offset from the anchor. The position is measured
        /// relative to the moving window, so the anchor stays under the cursor. For example, anchor
        /// (20,30) and current (25,28) shift Left by +5 and Top by −2.
        /// </summary>
        private void Window_PreviewMouseMove(object sender, MouseEventArgs e)
        {
            if (inDrag)
            {
                Point currentPoint = e.GetPosition(this);
                var left = this.Left + currentPoint.X - anchorPoint.X;
                var top = this.Top + currentPoint.Y - anchorPoint.Y;
                this.Left = left;
                this.Top = top;
            }
        }
        /// <summary>
        /// Rebuilds every toolbar tooltip from the hotkey settings and removes the spaces around
        /// "+", so "Ctrl + Shift + R" shows as "Ctrl+Shift+R". The capture and pause texts are
        /// fixed when this runs, so the method must be called again after the recording state
        /// changes to refresh them.
        /// </summary>
        public void SetToolTips()
        {
            var startStopHotkey = (string)UserData.GetSettingsForKey("RecordingStartStop");
            var pauseResumeHotkey = (string)UserData.GetSettingsForKey("RecordingPauseResume");
            var restartHotkey = (string)UserData.GetSettingsForKey("RecordingRestart");
            var cancelHotkey = (string)UserData.GetSettingsForKey("RecordingCancel");
            var drawHotkey = (string)UserData.GetSettingsForKey("RecordingDraw");
            var speakerNotesHotkey = (string)UserData.GetSettingsForKey("RecordingToggleSpeakerNotes");
            var blurHotkey = (string)UserData.GetSettingsForKey("RecordingBlurMode");
            var confettiHotkey = (string)UserData.GetSettingsForKey("RecordingConfetti");

            // Upgrade tooltip chosen by capture index: 1 (GIF), 2 (audio), or otherwise screen
            // recording.
            var unlockTooltipForCurrentMode = CaptureTypeIndex == 1 ? "Upgrade for longer GIFs" : CaptureTypeIndex == 2 ? "Get unlimited audio recording" : "Get 4K quality & more time";

            vMoreTimeButton.ToolTip = CreateCustomToolTip(unlockTooltipForCurrentMode);
            vbtnCaptureMouseClicks.ToolTip = CreateCustomToolTip("Click Tracking Settings");
            vbtnAudioListing.ToolTip = CreateCustomToolTip("Audio Settings");
            vbtnWebcamListing.ToolTip = CreateCustomToolTip("Camera Settings");

            // The label reflects IsRecording at this moment: "Stop Recording" while recording,
            // running or paused, and "Start Recording" otherwise.
            vCaptureButton.ToolTip = CreateCustomToolTip($"{(IsRecording ? "Stop Recording" : "Start Recording")}", startStopHotkey.Replace(" + ", "+"));
            vPauseButton.ToolTip = CreateCustomToolTip($"{(IsRecordingPaused ? "Resume Recording" : "Pause Recording")}", pauseResumeHotkey.Replace(" + ", "+"));
            vDrawButton.ToolTip = CreateCustomToolTip("Draw", drawHotkey.Replace(" + ", "+"));
            vRestartRecording.ToolTip = CreateCustomToolTip("Restart", restartHotkey.Replace(" + ", "+"));
            vCloseButton.ToolTip = CreateCustomToolTip("Cancel", cancelHotkey.Replace(" + ", "+"));
            vBtnSpeakerNotes.ToolTip = CreateCustomToolTip("Notes", speakerNotesHotkey.Replace(" + ", "+"));
            // Both blur buttons share one ToolTip instance.
            vBtnBlurTool2.ToolTip = vBtnBlurTool.ToolTip = CreateCustomToolTip("Blur", blurHotkey.Replace(" + ", "+"));
            vBtnConfetti.ToolTip = CreateCustomToolTip("Confetti", confettiHotkey.Replace(" + ", "+"));
            vDeleteBlurButton.ToolTip = CreateCustomToolTip("Clear all blurred areas");
        }
        /// <summary>
        /// Wraps the label and optional hotkey in a ToolTipData object that the CustomToolTipStyle
        /// resource renders. A null hotkey leaves that part empty. FindResource throws if the style
        /// key cannot be resolved.
        /// </summary>
        private ToolTip CreateCustomToolTip(string label, string hotkey = null)
        {
            return new ToolTip
            {
                Content = new ToolTipData
                {
                    Label = label,
                    Hotkey = hotkey
                },
                Style = (Style)FindResource("CustomToolTipStyle")
            };
        }
        /// <summary>
        /// Re-parents the toolbar. Proxied properties read from the new parent from then on, but
        /// the dependency-property values already set here are not refreshed.
        /// </summary>
        public void SwitchOwner(ScreencastWindow ParentWindow)
        {
            Owner = _ParentWindow = ParentWindow;
        }
        /// <summary>
        /// Builds both device context menus from the current Mics and VideoDevices, so it must run
        /// after those collections are filled.
        /// </summary>
        private void SetupContextMenu()
        {
            SetupAudioDevicesContextMenu();
            SetupWebcamContextMenu();
        }
        /// <summary>
        /// Stores the clicked item's Tag as the recording ratio setting, then asks the parent to
        /// recompute its empty startup size and location with it.
        /// </summary>
        private void RecordingRatioCMenuItem_Click(object sender, RoutedEventArgs e)
        {
            var cmi = sender as MenuItem;
            if (cmi != null)
            {
                UserSettings.Default.RecordingRatio = cmi.Tag.ToString();
                _ParentWindow.SetEmptyStartupSizeAndLocation(true, true);
            }
        }
        /// <summary>
        /// Ends the screencast first, then asks SYVAVOManager to show the preferences control.
        /// </summary>
        private void MoreSettings_Click(object sender, RoutedEventArgs e)
        {
            _ParentWindow.ExitClick();
            SYVAVOManager.Shared.UIMessageHandler(new JSMessage(JSMessageNames.UIShowControl, SYVAVOControlNames.UIControlPreference));
        }
        /// <summary>
        /// Builds the microphone context menu. Loopback-style inputs (names starting with "Stereo
        /// Mix", "Stereomix", "What U Hear", "Wave Out" or "Loopback") are left out and only
        /// remembered in StereoMixDeviceName. In audio mode (index 2) the None and system-audio
        /// entries are omitted and a collapsed, disabled notice is added instead.
        /// </summary>
        private void SetupAudioDevicesContextMenu(bool isRefreshing = false)
        {
            var menu = new ContextMenu();

            StereoMixDeviceName = "";

            foreach (var mic in Mics)
            {
                // Prefix match on the product name. When several loopback devices exist, the last
                // one in Mics wins.
                if (mic.ProductName.StartsWith("Stereo Mix") || mic.ProductName.StartsWith("Stereomix") || mic.ProductName.StartsWith("What U Hear") || mic.ProductName.StartsWith("Wave Out") || mic.ProductName.StartsWith("Loopback"))
                {
                    StereoMixDeviceName = mic.ProductName;
                    continue;
                }
                var item = new MenuItem
                {
                    Header = mic.ProductName,
                    Tag = mic.ProductId,
                };
                item.Click += AudioCMenuItem_Click;
                menu.Items.Add(item);
            }

            if (menu.Items.Count > 0)
            {
                // Audio mode always needs a microphone, so "None" is offered only in screen and
                // GIF modes.
                if (CaptureTypeIndex != 2)
                {
                    var noSound = new MenuItem
                    {
                        Header = "None",
                        Tag = "none"
                    };
                    noSound.Click += AudioCMenuItem_Click;
                    menu.Items.Add(noSound);
                }

                if (CaptureTypeIndex != 2)
                {
                    menu.Items.Add(new Separator());
                    var systemAudio = new MenuItem
                    {
                        Header = "Use System Audio",
                        Tag = "enable-system-audio",
                    };
                    systemAudio.Click += AudioCMenuItem_Click;
                    menu.Items.Add(systemAudio);
                }

                // Added collapsed and disabled. It is part of the menu but not shown until
                // something makes it visible.
                if (CaptureTypeIndex == 2)
                {
                    var recordingMessage = new MenuItem
                    {
                        Header = "Audio source cannot be changed during recording.",
                        Tag = "recording-message",
                        IsEnabled = false,
                        Visibility = Visibility.Collapsed
                    };
                    menu.Items.Add(recordingMessage);
                }
            }
            else
            {
                var noMic = new MenuItem
                {
                    Header = "No microphone detected",
                    Tag = "",
                    IsEnabled = false
                };
                menu.Items.Add(noMic);

                if (CaptureTypeIndex != 2)
                {
                    menu.Items.Add(new Separator());
                    var systemAudio = new MenuItem
                    {
                        Header = "Use System Audio",
                        Tag = "enable-system-audio",
                    };
                    systemAudio.Click += AudioCMenuItem_Click;
                    menu.Items.Add(systemAudio);
                }
            }

            vbtnAudioListing.ContextMenu = menu.Items.Count == 0 ? null : menu;

            AudioCMenuResetSelections();
        }
        /// <summary>
        /// Builds the camera context menu with each device name as both header and Tag. When
        /// cameras exist it also adds None, a Webcam Style submenu, Flip and Snap entries;
        /// otherwise it adds a disabled placeholder.
        /// </summary>
        private void SetupWebcamContextMenu(bool isRefreshing = false)
        {
            var menu = new ContextMenu();

            foreach (FilterInfo VideoDevice in VideoDevices)
            {
                var item = new MenuItem();
                item.Header = VideoDevice.Name;
                item.Click += WebcamCMenuItem_Click;
                menu.Items.Add(item);
                item.Tag = VideoDevice.Name;
            }

            if (menu.Items.Count > 0)
            {
                var noCam = new MenuItem
                {
                    Header = "None",
                    Tag = "none"
                };
                noCam.Click += WebcamCMenuItem_Click;
                menu.Items.Add(noCam);

                menu.Items.Add(new Separator());

                var webcamStyle = new MenuItem
                {
                    Header = "Webcam Style",
                    Tag = "webcam-style",
                    Margin = new Thickness(8)
                };

                var styleCircle = new MenuItem { Header = "Circle", Tag = "Circle" };
                styleCircle.Click += WebcamStyleCMenuItem_Click;
                webcamStyle.Items.Add(styleCircle);

                var styleSquare = new MenuItem { Header = "Square", Tag = "Square" };
                styleSquare.Click += WebcamStyleCMenuItem_Click;
                webcamStyle.Items.Add(styleSquare);

                var stylePortrait = new MenuItem { Header = "Portrait", Tag = "Portrait" };
                stylePortrait.Click += WebcamStyleCMenuItem_Click;
                webcamStyle.Items.Add(stylePortrait);

                var styleLandscape = new MenuItem { Header = "Landscape", Tag = "Landscape" };
                styleLandscape.Click += WebcamStyleCMenuItem_Click;
                webcamStyle.Items.Add(styleLandscape);

                menu.Items.Add(webcamStyle);

                var flipWebcam = new MenuItem
                {
                    Header = "Flip Webcam",
                    Tag = "flip-webcam"
                };
                flipWebcam.Click += WebcamCMenuItem_Click;
                menu.Items.Add(flipWebcam);

                var snapWebcam = new MenuItem
                {
                    Header = "Snap to corners",
                    Tag = "snap-webcam"
                };
                snapWebcam.Click += WebcamCMenuItem_Click;
                menu.Items.Add(snapWebcam);
            }
            else
            {
                var noWebcam = new MenuItem
                {
                    Header = "No webcam detected",
                    Tag = "",
                    IsEnabled = false
                };
                menu.Items.Add(noWebcam);
            }

            vbtnWebcamListing.ContextMenu = menu.Items.Count == 0 ? null : menu;

            // Runs after the menu is rebuilt so that a camera which disappeared falls back to the
            // first available device, or turns the webcam off when none remain.
            EnsureWebcamStateForAvailableDevices();
            WebCamCMenuResetSelections();
            WebCamStyleCMenuResetSelections(Settings.Default.CameraShape);
        }
        /// <summary>
        /// Rebuilds the webcam popup from scratch on every open, so the list matches the current
        /// VideoDevices. Items use the WebcamMenuItemBase style, whose template supplies the
        /// TickIcon and ArrowIcon parts looked up later.
        /// </summary>
        private void PopulateWebcamPopup()
        {
            WebcamPopupContent.Children.Clear();

            var headerText = new TextBlock
            {
                Text = "Webcam",
                Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#B6BBBD")),
                FontSize = 12,
                FontWeight = FontWeights.Medium,
                Margin = new Thickness(8),
                HorizontalAlignment = HorizontalAlignment.Left
            };
            WebcamPopupContent.Children.Add(headerText);

            if (VideoDevices != null && VideoDevices.Count > 0)
            {
                foreach (FilterInfo VideoDevice in VideoDevices)
                {
                    var item = new Button
                    {
                        Content = VideoDevice.Name,
                        Tag = VideoDevice.Name,
                        Style = (Style)FindResource("WebcamMenuItemBase")
                    };
                    item.Click += WebcamPopupMenuItem_Click;
                    // Hovering any ordinary item closes the style submenu and clears the highlight
                    // left on the Webcam Style button, so only one submenu is ever open.
                    item.MouseEnter += (s, e) =>
                    {
                        if (WebcamStyleSubPopup.PlacementTarget is Button btn)
                        {
                            btn.Background = Brushes.Transparent;
                        }
                        WebcamStyleSubPopup.IsOpen = false;
                    };
                    // Template parts such as TickIcon exist only once the button's template is
                    // applied. The final call in this method can run before that, so each item
                    // repeats the tick refresh when it loads.
                    item.Loaded += (s, e) =>
                    {
                        WebcamPopupResetSelections();
                    };
                    WebcamPopupContent.Children.Add(item);
                }

                var noCam = new Button
                {
                    Content = "None",
                    Tag = "none",
                    Style = (Style)FindResource("WebcamMenuItemBase")
                };
                noCam.Click += WebcamPopupMenuItem_Click;
                noCam.MouseEnter += (s, e) =>
                {
                    if (WebcamStyleSubPopup.PlacementTarget is Button btn)
                    {
                        btn.Background = Brushes.Transparent;
                    }
                    WebcamStyleSubPopup.IsOpen = false;
                };
                noCam.Loaded += (s, e) =>
                {
                    WebcamPopupResetSelections();
                };
                WebcamPopupContent.Children.Add(noCam);

                var separator = new Separator
                {
                    Margin = new Thickness(0, 8, 0, 8),
                    Background = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#404040"))
                };
                WebcamPopupContent.Children.Add(separator);

                // Opens the style submenu on click or hover instead of acting directly. Its arrow
                // icon is shown only once the template is loaded and the part can be found.
                var webcamStyleBtn = new Button
                {
                    Content = "Webcam Style",
                    Tag = "webcam-style",
                    Style = (Style)FindResource("WebcamMenuItemBase")
                };
                webcamStyleBtn.Click += WebcamStyleButton_Click;
                webcamStyleBtn.MouseEnter += WebcamStyleButton_MouseEnter;
                webcamStyleBtn.MouseLeave += WebcamStyleButton_MouseLeave;
                webcamStyleBtn.Loaded += (s, e) =>
                {
                    if (webcamStyleBtn.Template.FindName("ArrowIcon", webcamStyleBtn) is TextBlock arrowIcon)
                    {
                        arrowIcon.Visibility = Visibility.Visible;
                    }
                };
                WebcamPopupContent.Children.Add(webcamStyleBtn);

                var flipWebcam = new Button
                {
                    Content = "Flip Webcam",
                    Tag = "flip-webcam",
                    Style = (Style)FindResource("WebcamMenuItemBase")
                };
                flipWebcam.Click += WebcamPopupMenuItem_Click;
                flipWebcam.MouseEnter += (s, e) =>
                {
                    if (WebcamStyleSubPopup.PlacementTarget is Button btn)
                    {
                        btn.Background = Brushes.Transparent;
                    }
                    WebcamStyleSubPopup.IsOpen = false;
                };
                flipWebcam.Loaded += (s, e) =>
                {
                    WebcamPopupResetSelections();
                };
                WebcamPopupContent.Children.Add(flipWebcam);

                var snapWebcam = new Button
                {
                    Content = "Snap to corners",
                    Tag = "snap-webcam",
                    Style = (Style)FindResource("WebcamMenuItemBase")
                };

                snapWebcam.Click += WebcamPopupMenuItem_Click;
                snapWebcam.MouseEnter += (s, e) =>
                {
                    if (WebcamStyleSubPopup.PlacementTarget is Button btn)
                    {
                        btn.Background = Brushes.Transparent;
                    }
                    WebcamStyleSubPopup.IsOpen = false;
                };
                snapWebcam.Loaded += (s, e) =>
                {
                    WebcamPopupResetSelections();
                };
                WebcamPopupContent.Children.Add(snapWebcam);
            }
            else
            {
                var noWebcam = new Button
                {
                    Content = "No webcam detected",
                    Tag = "",
                    Style = (Style)FindResource("WebcamMenuItemBase"),
                    IsEnabled = false
                };
                WebcamPopupContent.Children.Add(noWebcam);
            }

            WebcamPopupResetSelections();
        }

        /// <summary>
        /// First repairs the selection: when no camera is chosen, or "none" is chosen while the
        /// webcam is on, the first device becomes the selection. Then it ticks the selected camera
        /// (only while recording the webcam), Flip and Snap by their flags, and None when the
        /// webcam is off. For example, source "Cam A" with RecordWebCam true ticks "Cam A" and
        /// hides the None tick.
        /// </summary>
        private void WebcamPopupResetSelections()
        {
            if (string.IsNullOrEmpty(SelectedWebCamSource) || (SelectedWebCamSource == "none" && RecordWebCam))
            {
                if (VideoDevices != null && VideoDevices.Count > 0)
                {
                    SelectedWebCamSource = VideoDevices[0].Name;
                }
            }

            foreach (var child in WebcamPopupContent.Children)
            {
                if (child is Button btn && btn.Tag != null)
                {
                    var template = btn.Template;
                    if (template != null)
                    {
                        if (template.FindName("TickIcon", btn) is Image tickIcon)
                        {
                            string tag = btn.Tag.ToString();

                            if (tag == SelectedWebCamSource && RecordWebCam)
                            {
                                tickIcon.Visibility = Visibility.Visible;
                            }
                            else if (tag == "flip-webcam" && FlipWebCam)
                            {
                                tickIcon.Visibility = Visibility.Visible;
                            }
                            else if (tag == "snap-webcam" && SnapWebCam)
                            {
                                tickIcon.Visibility = Visibility.Visible;
                            }
                            else if (tag == "none" && !RecordWebCam)
                            {
                                tickIcon.Visibility = Visibility.Visible;
                            }
                            else
                            {
                                // Hidden, unlike Collapsed, keeps the icon's layout space, so item
                                // text stays aligned whether or not it is ticked.
                                tickIcon.Visibility = Visibility.Hidden;
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Ticks the XAML style button whose Tag equals the saved CameraShape setting. For example,
        /// "Square" ticks only styleSquare. Unmatched buttons are collapsed.
        /// </summary>
        private void WebcamStylePopupResetSelections()
        {
            string currentStyle = Settings.Default.CameraShape;

            var buttons = new Button[]
            {
                styleCircle, styleSquare, stylePortrait, styleLandscape
            };

            foreach (var btn in buttons)
            {
                var template = btn.Template;
                if (template != null)
                {
                    if (template.FindName("TickIcon", btn) is Image tickIcon)
                    {
                        tickIcon.Visibility = btn.Tag.ToString() == currentStyle ? Visibility.Visible : Visibility.Collapsed;
                    }
                }
            }
        }

        private void WebcamStyleButton_Loaded(object sender, RoutedEventArgs e)
        {
            WebcamStylePopupResetSelections();
        }
        /// <summary>
        /// Handles webcam popup items by Tag. "none" turns the webcam off. Flip and Snap toggle and
        /// keep the popup open, so both can be changed in one visit. Any other tag is a device name
        /// that selects that camera and turns the webcam on, and the parent is told through
        /// WebCamToggle.
        /// </summary>
        private void WebcamPopupMenuItem_Click(object sender, RoutedEventArgs e)
        {
            if (sender is Button btn)
            {
                var tag = btn.Tag.ToString();

                if (tag == "none")
                {
                    SelectedWebCamSource = "none";
                    RecordWebCam = false;
                    WebCamToggle();
                }
                else if (tag == "flip-webcam")
                {
                    FlipWebCam = !FlipWebCam;
                }
                else if (tag == "snap-webcam")
                {
                    SnapWebCam = !SnapWebCam;
                }
                else
                {
                    // Choosing the camera that is already active while recording it only closes
                    // the popup, which avoids restarting the webcam.
                    if (tag.Equals(SelectedWebCamSource) && RecordWebCam) { WebcamPopup.IsOpen = false; return; }
                    SelectedWebCamSource = tag;
                    RecordWebCam = true;
                    WebCamToggle();
                }

                WebcamPopupResetSelections();

                if (tag != "flip-webcam" && tag != "snap-webcam")
                {
                    WebcamPopup.IsOpen = false;
                }
            }
        }

        /// <summary>
        /// Anchors the style submenu to the clicked button, 12 units to the right, and refreshes
        /// its ticks before showing it.
        /// </summary>
        private void WebcamStyleButton_Click(object sender, RoutedEventArgs e)
        {
            if (sender is Button btn)
            {
                WebcamStyleSubPopup.PlacementTarget = btn;
                WebcamStyleSubPopup.HorizontalOffset = 12;
                WebcamStylePopupResetSelections();
                WebcamStyleSubPopup.IsOpen = true;
            }
        }
        /// <summary>
        /// Hover opens the submenu only while the main webcam popup is open, and highlights the
        /// button with the hover brush until another item or a close clears it.
        /// </summary>
        private void WebcamStyleButton_MouseEnter(object sender, MouseEventArgs e)
        {
            if (sender is Button btn && WebcamPopup.IsOpen)
            {
                WebcamStyleSubPopup.PlacementTarget = btn;
                WebcamStyleSubPopup.HorizontalOffset = 12;
                WebcamStylePopupResetSelections();
                btn.Background = (System.Windows.Media.Brush)this.FindResource("TransparentButtonsHoverColor");
                WebcamStyleSubPopup.IsOpen = true;
            }
        }
        /// <summary>
        /// Waits 200 ms before closing the submenu so the pointer can cross the gap into it. Each
        /// leave creates its own one-shot timer, which stops itself on the first tick and then
        /// checks whether the pointer has reached the submenu.
        /// </summary>
        private void WebcamStyleButton_MouseLeave(object sender, MouseEventArgs e)
        {
            var timer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(200) };
            timer.Tick += (s, args) =>
            {
                timer.Stop();
                if (!IsMouseOverElement(WebcamStyleSubPopup))
                {
                    WebcamStyleSubPopup.IsOpen = false;
                }
            };
            timer.Start();
        }

        /// <summary>
        /// Leaving the submenu closes it straight away and removes the highlight from the button
        /// that opened it.
        /// </summary>
        private void WebcamStyleSubPopup_MouseLeave(object sender, MouseEventArgs e)
        {
            WebcamStyleSubPopup.IsOpen = false;
            if (WebcamStyleSubPopup.PlacementTarget is Button btn)
            {
                btn.Background = Brushes.Transparent;
            }
        }

        /// <summary>
        /// Saves the chosen shape to local settings, refreshes the ticks, and applies the shape to
        /// the live webcam window when the container has one. Both popups then close.
        /// </summary>
        private void WebcamStyleMenuItem_Click(object sender, RoutedEventArgs e)
        {
            if (sender is Button btn)
            {
                string selectedStyle = btn.Tag.ToString();
                JSLog.Log($"CameraShape :: Menu click - selected style: {selectedStyle}", JSLog.LogType.GENERAL, JSLog.LogLevel.LOW);

                Settings.Default.CameraShape = selectedStyle;
                UserData.SaveSettings(JSSettingsType.SETTINGS_LOCAL);
                WebcamStylePopupResetSelections();

                bool webcamWindowExists = _ParentWindow._ParentContainerWindow.WebcamWindow != null;
                JSLog.Log($"CameraShape :: WebcamWindow exists: {webcamWindowExists}", JSLog.LogType.GENERAL, JSLog.LogLevel.LOW);

                if (webcamWindowExists)
                {
                    _ParentWindow._ParentContainerWindow.WebcamWindow.UpdateWebcamStyle(selectedStyle);
                }

                WebcamStyleSubPopup.IsOpen = false;
                WebcamPopup.IsOpen = false;
            }
        }

        /// <summary>
        /// Tests the pointer against the popup child's bounds, edges included, using coordinates
        /// relative to that child. For example, a 120×80 child with the pointer at (130,10) gives
        /// false. A null or closed popup gives false, and any exception from the lookup or the
        /// FrameworkElement cast also gives false.
        /// </summary>
        private bool IsMouseOverElement(Popup popup)
        {
            if (popup == null || !popup.IsOpen) return false;

            try
            {
                var mousePos = Mouse.GetPosition(popup.Child);
                return mousePos.X >= 0 && mousePos.Y >= 0 &&
                       mousePos.X <= ((FrameworkElement)popup.Child).ActualWidth &&
                       mousePos.Y <= ((FrameworkElement)popup.Child).ActualHeight;
            }
            catch
            {
                return false;
            }
        }
        /// <summary>
        /// Rebuilds the audio popup on each open using the same loopback filter as the context
        /// menu. In audio mode (index 2) only the microphones are listed, because that mode cannot
        /// run without one; other modes add None and Use System Audio.
        /// </summary>
        private void PopulateAudioPopup()
        {
            AudioPopupContent.Children.Clear();

            var headerText = new TextBlock
            {
                Text = "Audio",
                Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#B6BBBD")),
                FontSize = 12,
                FontWeight = FontWeights.Medium,
                Margin = new Thickness(8),
                HorizontalAlignment = HorizontalAlignment.Left
            };
            AudioPopupContent.Children.Add(headerText);

            if (Mics != null && Mics.Count > 0)
            {
                foreach (var mic in Mics)
                {
                    if (mic.ProductName.StartsWith("Stereo Mix") || mic.ProductName.StartsWith("Stereomix") ||
                        mic.ProductName.StartsWith("What U Hear") || mic.ProductName.StartsWith("Wave Out") ||
                        mic.ProductName.StartsWith("Loopback"))
                    {
                        continue;
                    }

                    var item = new Button
                    {
                        Content = mic.ProductName,
                        Tag = mic.ProductId,
                        Style = (Style)FindResource("WebcamMenuItemBase")
                    };
                    item.Click += AudioPopupMenuItem_Click;
                    item.Loaded += (s, e) =>
                    {
                        AudioPopupResetSelections();
                    };
                    AudioPopupContent.Children.Add(item);
                }

                if (CaptureTypeIndex != 2)
                {
                    var noSound = new Button
                    {
                        Content = "None",
                        Tag = "none",
                        Style = (Style)FindResource("WebcamMenuItemBase")
                    };
                    noSound.Click += AudioPopupMenuItem_Click;
                    noSound.Loaded += (s, e) =>
                    {
                        AudioPopupResetSelections();
                    };
                    AudioPopupContent.Children.Add(noSound);
                }

                if (CaptureTypeIndex != 2)
                {
                    var separator = new Separator
                    {
                        Margin = new Thickness(0, 8, 0, 8),
                        Background = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#404040"))
                    };
                    AudioPopupContent.Children.Add(separator);

                    var systemAudio = new Button
                    {
                        Content = "Use System Audio",
                        Tag = "enable-system-audio",
                        Style = (Style)FindResource("WebcamMenuItemBase")
                    };
                    systemAudio.Click += AudioPopupMenuItem_Click;
                    systemAudio.Loaded += (s, e) =>
                    {
                        AudioPopupResetSelections();
                    };
                    AudioPopupContent.Children.Add(systemAudio);
                }
            }
            else
            {
                var noMic = new Button
                {
                    Content = "No microphone detected",
                    Tag = "",
                    Style = (Style)FindResource("WebcamMenuItemBase"),
                    IsEnabled = false
                };
                AudioPopupContent.Children.Add(noMic);

                if (CaptureTypeIndex != 2)
                {
                    var separator = new Separator
                    {
                        Margin = new Thickness(0, 8, 0, 8),
                        Background = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#404040"))
                    };
                    AudioPopupContent.Children.Add(separator);

                    var systemAudio = new Button
                    {
                        Content = "Use System Audio",
                        Tag = "enable-system-audio",
                        Style = (Style)FindResource("WebcamMenuItemBase")
                    };
                    systemAudio.Click += AudioPopupMenuItem_Click;
                    AudioPopupContent.Children.Add(systemAudio);
                }
            }

            AudioPopupResetSelections();
        }

        /// <summary>
        /// Repairs the microphone choice before ticking. Repair happens only when mic recording is
        /// on and microphones exist, and only for an empty id or one that matches no non-loopback
        /// device; "none" is never replaced. The first non-loopback device then becomes the
        /// selection. For example, a stale id with Mics [Stereo Mix, USB Mic] selects USB Mic.
        /// </summary>
        private void AudioPopupResetSelections()
        {
            bool needsDefaultMic = false;

            if (RecordMicAudio && Mics != null && Mics.Count > 0)
            {
                if (string.IsNullOrEmpty(SelectedAudioSource))
                {
                    needsDefaultMic = true;
                }
                else if (SelectedAudioSource != "none")
                {
                    bool micFound = false;
                    foreach (var mic in Mics)
                    {
                        if (!mic.ProductName.StartsWith("Stereo Mix") && !mic.ProductName.StartsWith("Stereomix") &&
                            !mic.ProductName.StartsWith("What U Hear") && !mic.ProductName.StartsWith("Wave Out") &&
                            !mic.ProductName.StartsWith("Loopback") && mic.ProductId == SelectedAudioSource)
                        {
                            micFound = true;
                            break;
                        }
                    }
                    needsDefaultMic = !micFound;
                }
            }

            if (needsDefaultMic)
            {
                bool hasMic = false;
                foreach (var mic in Mics)
                {
                    if (!mic.ProductName.StartsWith("Stereo Mix") && !mic.ProductName.StartsWith("Stereomix") &&
                        !mic.ProductName.StartsWith("What U Hear") && !mic.ProductName.StartsWith("Wave Out") &&
                        !mic.ProductName.StartsWith("Loopback"))
                    {
                        SelectedAudioSource = mic.ProductId;
                        SelectedMic = mic;
                        RecordMicAudio = true;
                        hasMic = true;
                        break;
                    }
                }
                // When only loopback devices exist, mic recording is switched off in screen and
                // GIF modes. Audio mode keeps its settings unchanged.
                if (!hasMic && CaptureTypeIndex != 2)
                {
                    RecordMicAudio = false;
                    SelectedAudioSource = "none";
                }
            }

            // Ticks the selected microphone while mic recording is on, None while it is off, and
            // system audio by its own flag. System audio and a microphone can both be ticked at
            // once.
            foreach (var child in AudioPopupContent.Children)
            {
                if (child is Button btn && btn.Tag != null)
                {
                    var template = btn.Template;
                    if (template != null)
                    {
                        if (template.FindName("TickIcon", btn) is Image tickIcon)
                        {
                            string tag = btn.Tag.ToString();

                            if (tag == SelectedAudioSource && RecordMicAudio)
                            {
                                tickIcon.Visibility = Visibility.Visible;
                            }
                            else if (tag == "none" && !RecordMicAudio)
                            {
                                tickIcon.Visibility = Visibility.Visible;
                            }
                            else if (tag == "enable-system-audio" && RecordSystemAudio)
                            {
                                tickIcon.Visibility = Visibility.Visible;
                            }
                            else
                            {
                                tickIcon.Visibility = Visibility.Hidden;
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// "none" clears the microphone. Choosing a device id turns on mic recording and overall
        /// audio, and links the matching Mic object, which stays null if none matches. Every branch
        /// except system audio then closes the popup.
        /// </summary>
        private void AudioPopupMenuItem_Click(object sender, RoutedEventArgs e)
        {
            if (sender is Button btn)
            {
                var tag = btn.Tag.ToString();

                if (tag == "none")
                {
                    SelectedAudioSource = "none";
                    SelectedMic = null;
                    RecordMicAudio = false;
                }
                else if (tag == "enable-system-audio")
                {
                    // System audio toggles in place only when the parent records natively or the
                    // option is already on, so it can always be switched off. Otherwise enabling
                    // it ends the screencast and opens the preferences control.
                    if (_ParentWindow.IsNativeRecording || RecordSystemAudio)
                    {
                        RecordSystemAudio = !RecordSystemAudio;
                        AudioPopupResetSelections();
                        return;
                    }
                    AudioPopup.IsOpen = false;
                    _ParentWindow.ExitClick();
                    SYVAVOManager.Shared.UIMessageHandler(new JSMessage(JSMessageNames.UIShowControl, SYVAVOControlNames.UIControlPreference));
                    return;
                }
                else
                {
                    SelectedAudioSource = tag;
                    RecordMicAudio = true;
                    RecordAudio = true;
                    SelectedMic = null;
                    foreach (var mic in Mics)
                    {
                        if (mic.ProductId.Equals(tag))
                        {
                            SelectedMic = mic;
                            break;
                        }
                    }
                }

                AudioPopupResetSelections();

                if (tag != "enable-system-audio")
                {
                    AudioPopup.IsOpen = false;
                }
            }
        }
        /// <summary>
        /// Rebuilds the cursor popup with two entries. Record Cursor toggles in place. Click
        /// Tracking opens a colour submenu, using the same hover and click pattern as Webcam Style.
        /// </summary>
        private void PopulateClickTrackingPopup()
        {
            ClickTrackingPopupContent.Children.Clear();

            var headerText = new TextBlock
            {
                Text = "Cursor & Clicks",
                Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#B6BBBD")),
                FontSize = 12,
                FontWeight = FontWeights.Medium,
                Margin = new Thickness(8),
                HorizontalAlignment = HorizontalAlignment.Left
            };
            ClickTrackingPopupContent.Children.Add(headerText);

            var recordCursor = new Button
            {
                Content = "Record Cursor",
                Tag = "record-cursor",
                Style = (Style)FindResource("WebcamMenuItemBase")
            };
            recordCursor.Click += ClickTrackingPopupMenuItem_Click;
            recordCursor.MouseEnter += (s, e) =>
            {
                if (ClickTrackingColorSubPopup.PlacementTarget is Button btn)
                {
                    btn.Background = Brushes.Transparent;
                }
                ClickTrackingColorSubPopup.IsOpen = false;
            };
            recordCursor.Loaded += (s, e) =>
            {
                ClickTrackingPopupResetSelections();
            };
            ClickTrackingPopupContent.Children.Add(recordCursor);

            var clickTracking = new Button
            {
                Content = "Click Tracking",
                Tag = "tracking-color",
                Style = (Style)FindResource("WebcamMenuItemBase")
            };
            clickTracking.Click += ClickTrackingColorButton_Click;
            clickTracking.MouseEnter += ClickTrackingColorButton_MouseEnter;
            clickTracking.MouseLeave += ClickTrackingColorButton_MouseLeave;
            clickTracking.Loaded += (s, e) =>
            {
                if (clickTracking.Template.FindName("ArrowIcon", clickTracking) is TextBlock arrowIcon)
                {
                    arrowIcon.Visibility = Visibility.Visible;
                }
                ClickTrackingPopupResetSelections();
            };
            ClickTrackingPopupContent.Children.Add(clickTracking);

            ClickTrackingPopupResetSelections();
        }

        /// <summary>
        /// Only Record Cursor ever shows a tick, following CaptureMouseVisibility. The Click
        /// Tracking entry always hides its tick because its state is shown in the colour submenu.
        /// </summary>
        private void ClickTrackingPopupResetSelections()
        {
            foreach (var child in ClickTrackingPopupContent.Children)
            {
                if (child is Button btn && btn.Tag != null)
                {
                    var template = btn.Template;
                    if (template != null)
                    {
                        if (template.FindName("TickIcon", btn) is Image tickIcon)
                        {
                            string tag = btn.Tag.ToString();

                            if (tag == "record-cursor" && CaptureMouseVisibility)
                            {
                                tickIcon.Visibility = Visibility.Visible;
                            }
                            else
                            {
                                tickIcon.Visibility = Visibility.Hidden;
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// The colour buttons are defined in XAML, and their Tags are colour names or "none". When
        /// click capture is off the current value becomes "none", so the None button is ticked
        /// whatever colour is stored.
        /// </summary>
        private void ClickTrackingColorPopupResetSelections()
        {
            var currentColor = CaptureMouseClicks ? CaptureMouseClicksColor : "none";

            var colorButtons = new Button[]
            {
                clickColorYellow, clickColorPink, clickColorRed, clickColorBlue,
                clickColorOrange, clickColorGreen, clickColorNone
            };

            foreach (var btn in colorButtons)
            {
                var template = btn.Template;
                if (template != null)
                {
                    if (template.FindName("TickIcon", btn) is Image tickIcon)
                    {
                        tickIcon.Visibility = btn.Tag.ToString() == currentColor ? Visibility.Visible : Visibility.Collapsed;
                    }
                }
            }
        }

        private void ClickTrackingColorButton_Loaded(object sender, RoutedEventArgs e)
        {
            ClickTrackingColorPopupResetSelections();
        }

        /// <summary>
        /// Record Cursor flips CaptureMouseVisibility, and the popup stays open so the tick visibly
        /// changes.
        /// </summary>
        private void ClickTrackingPopupMenuItem_Click(object sender, RoutedEventArgs e)
        {
            if (sender is Button btn)
            {
                var tag = btn.Tag.ToString();

                if (tag == "record-cursor")
                {
                    CaptureMouseVisibility = !CaptureMouseVisibility;
                }

                ClickTrackingPopupResetSelections();
            }
        }

        /// <summary>
        /// Same anchoring as the webcam style submenu: placed on the clicked button, offset 12,
        /// with ticks refreshed first.
        /// </summary>
        private void ClickTrackingColorButton_Click(object sender, RoutedEventArgs e)
        {
            if (sender is Button btn)
            {
                ClickTrackingColorSubPopup.PlacementTarget = btn;
                ClickTrackingColorSubPopup.HorizontalOffset = 12;
                ClickTrackingColorPopupResetSelections();
                ClickTrackingColorSubPopup.IsOpen = true;
            }
        }

        private void ClickTrackingColorButton_MouseEnter(object sender, MouseEventArgs e)
        {
            if (sender is Button btn && ClickTrackingPopup.IsOpen)
            {
                ClickTrackingColorSubPopup.PlacementTarget = btn;
                ClickTrackingColorSubPopup.HorizontalOffset = 12;
                ClickTrackingColorPopupResetSelections();
                btn.Background = (System.Windows.Media.Brush)this.FindResource("TransparentButtonsHoverColor");
                ClickTrackingColorSubPopup.IsOpen = true;
            }
        }

        /// <summary>
        /// Uses the same delayed close as the webcam style button, giving the pointer 200 ms to
        /// reach the colour submenu.
        /// </summary>
        private void ClickTrackingColorButton_MouseLeave(object sender, MouseEventArgs e)
        {
            var timer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(200) };
            timer.Tick += (s, args) =>
            {
                timer.Stop();
                if (!IsMouseOverElement(ClickTrackingColorSubPopup))
                {
                    ClickTrackingColorSubPopup.IsOpen = false;
                }
            };
            timer.Start();
        }

        private void ClickTrackingColorSubPopup_MouseLeave(object sender, MouseEventArgs e)
        {
            ClickTrackingColorSubPopup.IsOpen = false;
            if (ClickTrackingColorSubPopup.PlacementTarget is Button btn)
            {
                btn.Background = Brushes.Transparent;
            }
        }

        /// <summary>
        /// "none" turns click capture off. Any colour first records an analytics event, so attempts
        /// by free users are counted too. Free users may pick only "yellow". Any other colour shows
        /// a confirmation message and returns, leaving the setting unchanged and both popups open.
        /// </summary>
        private void ClickTrackingColorMenuItem_Click(object sender, RoutedEventArgs e)
        {
            if (sender is Button btn)
            {
                var tag = btn.Tag.ToString();

                if (tag == "none")
                {
                    CaptureMouseClicks = false;
                }
                else
                {
                    SentryHelper.TrackEvent(SentryHelper.TrackEventTypes.CONTROLS, SentryHelper.EventState.SCREENCAST, new Dictionary<string, string>
                    {
                        { "Action", $"Click Tracking Color Change" }
                    });

                    if (!tag.Equals("yellow") && UserData.IsFreeUser())
                    {
                        MessageManager.Shared.SendMessage(new JSMessage(JSMessageNames.UIShowConfirmationWindow, JSNotifyMessageNames.UnsupportedClickTrackingColor));
                        return;
                    }

                    CaptureMouseClicks = true;
                    CaptureMouseClicksColor = tag;
                }

                ClickTrackingColorPopupResetSelections();
                ClickTrackingPopupResetSelections();
                ClickTrackingColorSubPopup.IsOpen = false;
                ClickTrackingPopup.IsOpen = false;
            }
        }

        /// <summary>
        /// Order matters here. Devices are enumerated first because the menus and LoadSettings read
        /// them. The webcam check follows the settings copy. DrawMode is set while Initializing is
        /// still true, so only the height updates. The device timer must exist before
        /// HasDevicesChanged stops it. Initializing is cleared last.
        /// </summary>
        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            // GIF mode never creates the audio controller, so Mics keeps its empty initial
            // collection until a device check fills it.
            if (CaptureTypeIndex != 1)
            {
                AudioControllerObj = new AudioController();
                Mics = AudioControllerObj.Mics;
            }

            if (CaptureTypeIndex != 2)
            {
                var webCamController = new WebCamController();
                VideoDevices = webCamController.VideoDevices;
            }
            else
            {
                // Audio mode works with an empty camera list, so webcam menus and checks see no
                // devices.
                VideoDevices = new ObservableCollection<FilterInfo>();
            }

            SetupContextMenu();
            LoadSettings();

            EnsureWebcamStateForAvailableDevices();

            MoveButtons();
            DrawMode = false;
            SetDefaultAnnotationColor();
            InitDeviceCheckTimer();
            HasDevicesChanged = false;
            CenterToolbar();
            Initializing = false;
        }

        /// <summary>
        /// Sets the toolbar's draw colour to the same value as the dependency property's default.
        /// The parent's DrawColor is not changed here.
        /// </summary>
        private void SetDefaultAnnotationColor()
        {
            Settings.Default.VideoAnnotationColor.ToLower();
            SelectedDrawColor = "#fef333";
        }

        /// <summary>
        /// The native handle exists only after the source is initialized. Hooking here and
        /// registering for device notifications with that handle makes WM_DEVICECHANGE messages
        /// reach DeviceNotificationHandler.
        /// </summary>
        protected override void OnSourceInitialized(EventArgs e)
        {
            base.OnSourceInitialized(e);

            windowHwndSource = HwndSource.FromHwnd(new WindowInteropHelper(this).Handle);
            if (windowHwndSource != null)
            {
                var hWnd = windowHwndSource.Handle;
                windowHwndSource.AddHook(DeviceNotificationHandler);
                DeviceNotification.RegisterDeviceNotification(hWnd);
            }
        }
        /// <summary>
        /// Stops the microphone level watcher before closing, so the audio controller does not keep
        /// calling back into a closed window.
        /// </summary>
        public void CloseWindow()
        {
            StopWatchingMic();
            Close();
        }
        /// <summary>
        /// Detaches every handler the constructor attached and stops the bring-to-front timer. It
        /// also removes the message hook and unregisters device notifications when a native source
        /// was obtained.
        /// </summary>
        void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            KeyDown -= Window_KeyDown;
            Loaded -= Window_Loaded;
            this.Closing -= Window_Closing;
            this.PreviewMouseLeftButtonUp -= new MouseButtonEventHandler(Window_PreviewMouseLeftButtonUp);
            this.PreviewMouseLeftButtonDown -= new MouseButtonEventHandler(Window_PreviewMouseLeftButtonDown);
            this.PreviewMouseMove -= new MouseEventHandler(Window_PreviewMouseMove);

            BringToFrontTimer?.Stop();

            if (windowHwndSource != null)
            {
                windowHwndSource.RemoveHook(DeviceNotificationHandler);
                DeviceNotification.UnregisterDeviceNotification();
            }
        }
        /// <summary>
        /// Every key press is handled by the parent, so hotkeys behave the same whichever window
        /// has focus.
        /// </summary>
        private void Window_KeyDown(object sender, KeyEventArgs e)
        {
            _ParentWindow.Child_Window_KeyDown(sender, e);
        }
        /// <summary>
        /// Copies the parent's recording options into the toolbar. Most of these properties proxy
        /// the parent, so the copy mainly refreshes the bound dependency properties. It then
        /// resolves SelectedMic and the drawing settings.
        /// </summary>
        void LoadSettings()
        {
            RecordWebCam = _ParentWindow.RecordWebCam;
            RecordAudio = _ParentWindow.RecordAudio;
            RecordMicAudio = _ParentWindow.RecordMicAudio;
            RecordSystemAudio = _ParentWindow.RecordSystemAudio;
            SelectedAudioSource = _ParentWindow.SelectedAudioSource;
            CaptureMouseVisibility = _ParentWindow.CaptureMouseVisibility;
            CaptureMouseClicks = _ParentWindow.CaptureMouseClicks;
            SelectedWebCamSource = _ParentWindow.SelectedWebCamSource;
            FlipWebCam = _ParentWindow.FlipWebCam;
            SnapWebCam = _ParentWindow.SnapWebCam;
            TimeCountDown = _ParentWindow.TimeCountDown;

            // Finds the saved microphone among non-loopback devices and falls back to the first
            // one. With none available mic recording is turned off, which through its setter also
            // recomputes RecordAudio from system audio.
            SelectedMic = null;
            if (RecordMicAudio)
            {
                Mic firstValidMic = null;
                foreach (var mic in Mics)
                {
                    if (!mic.ProductName.StartsWith("Stereo Mix") && !mic.ProductName.StartsWith("Stereomix") &&
                        !mic.ProductName.StartsWith("What U Hear") && !mic.ProductName.StartsWith("Wave Out") &&
                        !mic.ProductName.StartsWith("Loopback"))
                    {
                        if (firstValidMic == null)
                        {
                            firstValidMic = mic;
                        }

                        if (mic.ProductId == SelectedAudioSource)
                        {
                            SelectedMic = mic;
                            break;
                        }
                    }
                }

                if (firstValidMic == null)
                {
                    RecordMicAudio = false;
                }
                else if (SelectedMic == null)
                {
                    SelectedMic = firstValidMic;
                    SelectedAudioSource = firstValidMic.ProductId;
                }
            }

            // A non-numeric or empty DrawingDuration setting falls back to 3. For example, "5"
            // gives 5 and "abc" gives 3.
            int dt;
            if (int.TryParse(Settings.Default.DrawingDuration, out dt))
            {
                SelectedDrawingTimer = dt;
            }
            else
            {
                SelectedDrawingTimer = 3;
            }
            SelectedStrokeThickness = Settings.Default.DrawingThickness;
        }
        /// <summary>
        /// Turns blur mode off, which also notifies the parent after loading, and then has the
        /// parent close every blur window.
        /// </summary>
        private void DeleteBlur_Click(object sender, RoutedEventArgs e)
        {
            BlurMode = false;
            _ParentWindow.CloseAllBlurWindows();
        }
        private void ExitClick(object sender, RoutedEventArgs e)
        {
            ExitConfirmation();
        }
        /// <summary>
        /// Grows the toolbar back to full height before the parent runs its exit flow.
        /// </summary>
        public void ExitConfirmation()
        {
            ShowAnimation();
            _ParentWindow.ExitClick();
        }
        private void RestartClick(object sender, RoutedEventArgs e)
        {
            RestartConfirmation();
        }
        /// <summary>
        /// Passing true asks the parent's exit flow for a restart instead of a plain exit.
        /// </summary>
        public void RestartConfirmation()
        {
            _ParentWindow.ExitClick(true);
        }
        /// <summary>
        /// Re-runs automatic placement and clears the started flag. After the delay it restores
        /// full height, resumes the microphone level meter and resets the upgrade container.
        /// </summary>
        public void Restarted()
        {
            MoveButtons();
            _recordingStarted = false;

            // stopping/starting takes around 200ms - breaking up visual update animation in two separtate steps
            Task.Delay(200).ContinueWith(_ => Application.Current.Dispatcher.BeginInvoke(new Action(() =>
            {
                ToolbarHeight = FinalToolbarHeight;

                StartWatchingMic();
                // A running or held animation overrides local values. Removing the animations
                // first lets the following ClearValue calls take effect, so the container returns
                // to its XAML-defined height, opacity and visibility.
                this.vUpgradeContainer.BeginAnimation(FrameworkElement.HeightProperty, null); // Ensure last element animation is cancelled
                this.vUpgradeContainer.BeginAnimation(UIElement.OpacityProperty, null); // Ensure last element animation is cancelled
                this.vUpgradeContainer.ClearValue(FrameworkElement.HeightProperty); // Clear local value again once animation is cancelled.
                this.vUpgradeContainer.ClearValue(UIElement.OpacityProperty); // Clear local value again once animation is cancelled.
                this.vUpgradeContainer.ClearValue(UIElement.VisibilityProperty);
            }), null));
        }
        /// <summary>
        /// Fades the upgrade container out and shrinks it from its current height to 0 over 300 ms.
        /// It runs only when the container is visible. When the fade completes, the container is
        /// collapsed and both animations are removed, so the held end values do not linger.
        /// </summary>
        private void AnimateUpgradeButtonOut()
        {
            if (vUpgradeContainer == null || vUpgradeContainer.Visibility != Visibility.Visible) return;

            var ease = new QuadraticEase { EasingMode = EasingMode.EaseInOut };
            var duration = TimeSpan.FromMilliseconds(300);

            var opacityAnimation = new DoubleAnimation
            {
                From = 1,
                To = 0,
                Duration = duration,
                EasingFunction = ease
            };

            var heightAnimation = new DoubleAnimation
            {
                From = vUpgradeContainer.ActualHeight,
                To = 0,
                Duration = duration,
                EasingFunction = ease
            };

            opacityAnimation.Completed += (s, e) =>
            {
                vUpgradeContainer.Visibility = Visibility.Collapsed;
                vUpgradeContainer.BeginAnimation(UIElement.OpacityProperty, null);
                vUpgradeContainer.BeginAnimation(FrameworkElement.HeightProperty, null);
            };

            vUpgradeContainer.BeginAnimation(UIElement.OpacityProperty, opacityAnimation);
            vUpgradeContainer.BeginAnimation(FrameworkElement.HeightProperty, heightAnimation);
        }

        private void HideAnimation()
        {
            DoAnimation(HeightWhileRecordingMinimized);
        }
        private void ShowAnimation()
        {
            DoAnimation(FinalToolbarHeight);
        }
        /// <summary>
        /// Animates ToolbarHeight from its current value to the target over 300 ms and fades the
        /// feature buttons. isHiding is true when the target is taller than the current height. In
        /// that case the window Height is raised first, so the growing content is not clipped.
        /// </summary>
        private void DoAnimation(double targetHeight)
        {
            if (verticalToolbar == null || vFeatureButtons == null) return;

            // Cancels any running height or opacity animation so a new one starts from the current
            // value instead of competing with the old one.
            this.BeginAnimation(ToolbarHeightProperty, null);
            vFeatureButtons.BeginAnimation(UIElement.OpacityProperty, null);

            var currentHeight = ToolbarHeight;
            var isHiding = currentHeight < targetHeight;

            if (isHiding) this.Height = targetHeight;

            Console.WriteLine($"Animation :: from {currentHeight} to {targetHeight}");

            var heightAnimation = new DoubleAnimation
            {
                From = currentHeight,
                To = targetHeight,
                Duration = TimeSpan.FromMilliseconds(300),
                EasingFunction = new QuadraticEase { EasingMode = EasingMode.EaseInOut }
            };

            var opacityAnimation = new DoubleAnimation
            {
                From = isHiding ? 0.1 : 1,
                To = isHiding ? 1 : 0.1,
                Duration = TimeSpan.FromMilliseconds(300),
                EasingFunction = new QuadraticEase { EasingMode = EasingMode.EaseInOut }
            };

            // An animation does not call the ToolbarHeight CLR setter, so while shrinking the
            // window keeps its old Height until this handler sets the final value through the
            // setter. For example, going from 450 to 124 resizes the window only at the end.
            heightAnimation.Completed += (s, e) =>
            {
                this.BeginAnimation(ToolbarHeightProperty, null);
                ToolbarHeight = targetHeight;
                Console.WriteLine($"Animation Completed :: {targetHeight}");
            };

            // In both directions the feature buttons end fully opaque once the fade finishes.
            opacityAnimation.Completed += (s, e) =>
            {
                vFeatureButtons.BeginAnimation(UIElement.OpacityProperty, null);
                vFeatureButtons.Opacity = 1;
            };

            this.BeginAnimation(ToolbarHeightProperty, heightAnimation);
            vFeatureButtons.BeginAnimation(UIElement.OpacityProperty, opacityAnimation);
        }

        private void PauseClick(object sender, RoutedEventArgs e)
        {
            PauseResume(sender, e);
        }
        /// <summary>
        /// Public entry point for hotkeys. It does nothing while the capture button is disabled,
        /// which mirrors what a mouse click could do.
        /// </summary>
        public void RecordClick()
        {
            if (vCaptureButton.IsEnabled)
                RecordClick(null, null);
        }
        /// <summary>
        /// Validates a start before calling Record. Blur mode is switched off first. Audio mode
        /// needs audio enabled and an FFmpeg install that exists and is not syncing. Screen mode
        /// with all audio muted shows a confirmation message instead. GIF mode skips the audio
        /// checks. Stops pass straight through, because every check requires !IsRecording.
        /// </summary>
        private void RecordClick(object sender, RoutedEventArgs e)
        {
            if (!IsRecording && BlurMode)
            {
                ToggleBlurMode();
            }

            if (CaptureTypeIndex == 2 && !RecordAudio && !IsRecording)
            {
                MessageManager.Shared.SendMessage(new JSMessage(JSMessageNames.UIShowConfirmationWindow, JSNotifyMessageNames.MuteAudioRecording));
                return;
            }
            if (CaptureTypeIndex == 2 && !IsRecording)
            {
                if (FilesHelper.IfFFmpegExists() == false || JSFFmpegCache.IsSynching())
                {
                    MessageManager.Shared.SendMessage(new JSMessage(JSMessageNames.UIShowConfirmationWindow, JSNotifyMessageNames.CaptureNotStartedMissingFFMpeg));
                    return;
                }
            }

            if (CaptureTypeIndex == 0 && !RecordAudio && !IsRecording)
            {
                MessageManager.Shared.SendMessage(new JSMessage(JSMessageNames.UIShowConfirmationWindow, JSNotifyMessageNames.MuteRecording));
                return;
            }
            Record(sender, e);
        }
        /// <summary>
        /// When starting with controls set to "Exclude" or "Hidden", the window and its sub-windows
        /// are excluded from capture where NativeMethods reports support. That is done once and
        /// never in audio mode. The chosen configuration is then sent to analytics. Both starting
        /// and stopping go through the parent's RecordClick.
        /// </summary>
        public void Record(object sender, RoutedEventArgs e)
        {
            if (!IsRecording)
            {
                if (Settings.Default.ControlsVisibility.Equals("Exclude") || Settings.Default.ControlsVisibility.Equals("Hidden"))
                {
                    if (NativeMethods.IsWDAExcludeFromCaptureSupported())
                    {
                        if (CaptureTypeIndex != 2 && !windowProtected)
                        {
                            var handle = new WindowInteropHelper(this).Handle;
                            NativeMethods.ProtectWindowWithSubWindows(handle, true);
                            this.windowProtected = true;
                        }
                    }
                }

                SentryHelper.TrackEvent(SentryHelper.TrackEventTypes.CONTROLS, SentryHelper.EventState.SCREENCAST, new Dictionary<string, string>
                    {
                        { "Screen Size", FullScreen ? "Fullscreen Recording" : "Area Recording" },
                        { "Microphone", RecordMicAudio ? "Record Mic - " + SelectedAudioSource : "Mute Mic" },
                        { "System Audio", RecordSystemAudio ? "Yes" : "No" },
                        { "Mouse Capture", CaptureMouseVisibility ? "Capture Mouse" : "No Mouse Capturing" },
                        { "Mouse Clicks", CaptureMouseClicks ? "Capture Mouse Clicks" : "No Mouse Clicks" },
                        { "Camera", RecordWebCam ? "Capture Webcam - " + SelectedWebCamSource : "No Webcam" }
                    });
            }

            _ParentWindow.RecordClick(sender, e);
        }
        /// <summary>
        /// Blur mode is left before pausing or resuming, and every pause or resume is counted in
        /// analytics.
        /// </summary>
        public void PauseResume(object sender, RoutedEventArgs e)
        {
            if (BlurMode)
            {
                ToggleBlurMode();
            }
            SentryHelper.TrackEvent(SentryHelper.TrackEventTypes.CONTROLS, SentryHelper.EventState.SCREENCAST, new Dictionary<string, string>
            {
                { "Action", $"Pause/Resume" }
            });
            _ParentWindow.PauseClick(sender, e);
        }

        /// <summary>
        /// True while running, resumed or paused. A pause therefore still counts as recording for
        /// heights, tooltips and hover animations.
        /// </summary>
        private bool IsRecording
        {
            get
            {
                return AppState.HasOneOfFlags(
                    JSApplicationState.RECORDING,
                    JSApplicationState.RECORDING_RESUMED,
                    JSApplicationState.PAUSED);
            }
        }
        private bool IsRecordingPaused
        {
            get { return AppState.HasOneOfFlags(JSApplicationState.PAUSED); }
        }
        private bool IsRecordingStarting
        {
            get { return AppState.HasOneOfFlags(JSApplicationState.RECORDING_STARTING); }
        }
        /// <summary>
        /// Set through AppState by ChangeNotificaiton. Its default NOT_RECORDING makes IsRecording
        /// false until the parent reports otherwise.
        /// </summary>
        public static readonly DependencyProperty AppStateProperty = DependencyProperty.Register("AppState", typeof(JSApplicationState), typeof(ScreencastToolbox), new UIPropertyMetadata(JSApplicationState.NOT_RECORDING));
        /// <summary>
        /// Backs the animated height. Its 0 default is replaced as soon as MoveButtonsByPosition or
        /// a mode setter assigns FinalToolbarHeight.
        /// </summary>
        private static readonly DependencyProperty ToolbarHeightProperty = DependencyProperty.Register("ToolbarHeight", typeof(double), typeof(ScreencastToolbox), new FrameworkPropertyMetadata((double)0));
        private static readonly DependencyProperty ToolbarVisibilityProperty = DependencyProperty.Register("ToolbarVisibility", typeof(Visibility), typeof(ScreencastToolbox), new FrameworkPropertyMetadata(Visibility.Visible));

        /// <summary>
        /// Reads the local dependency property (default true), but every write also goes to the
        /// parent so capture settings follow the toolbar.
        /// </summary>
        public bool CaptureMouseVisibility
        {
            get { return (bool)GetValue(CaptureMouseVisibilityProperty); }
            set
            {
                SetValue(CaptureMouseVisibilityProperty, value);
                _ParentWindow.CaptureMouseVisibility = value;
            }
        }
        public bool CaptureMouseClicks
        {
            get { return (bool)GetValue(CaptureMouseClicksProperty); }
            set
            {
                SetValue(CaptureMouseClicksProperty, value);
                _ParentWindow.CaptureMouseClicks = value;
            }
        }
        /// <summary>
        /// Stored only on the parent, with no local copy. ClickTrackingColorPopupResetSelections
        /// reads it when click capture is on.
        /// </summary>
        public string CaptureMouseClicksColor
        {
            get { return _ParentWindow.CaptureMouseClicksColor; }
            set { _ParentWindow.CaptureMouseClicksColor = value; }
        }
        /// <summary>
        /// Capture mode used throughout: 0 screen, 1 GIF, 2 audio.
        /// </summary>
        public int CaptureTypeIndex
        {
            get { return (int)GetValue(CaptureTypeIndexProperty); }
            set { SetValue(CaptureTypeIndexProperty, value); }
        }
        /// <summary>
        /// Read-only view of the parent's countdown. The empty setter discards writes.
        /// ChangeNotificaiton copies this into TimeCountDown so the change callback fires.
        /// </summary>
        public TimeSpan ScreencastTimeCountDown
        {
            get { return _ParentWindow.TimeCountDown; }
            set { }
        }
        public TimeSpan TimeCountDown
        {
            get { return (TimeSpan)GetValue(TimeCountDownProperty); }
            set { SetValue(TimeCountDownProperty, value); }
        }
        /// <summary>
        /// From one hour up the format is H:MM:SS, so 1 h 2 min 5 s shows as "1:02:05". Below an
        /// hour it is M:SS with a leading "-" for free users, so 4 min 30 s shows as "-4:30".
        /// </summary>
        public string TimeCountDownFormatted
        {
            get
            {
                TimeSpan ts = TimeCountDown;
                if (ts.TotalHours >= 1)
                {
                    return String.Format("{0}:{1:00}:{2:00}", (int)ts.TotalHours, ts.Minutes, ts.Seconds);
                }
                else
                {
                    return (UserData.IsFreeUser() ? "-" : "") + String.Format("{0}:{1:00}", ts.Minutes, ts.Seconds);
                }
            }
        }
        /// <summary>
        /// Besides storing the value, the setter resizes the window to match. Animations bypass it,
        /// which is why DoAnimation sets the final value explicitly.
        /// </summary>
        public double ToolbarHeight
        {
            get { return (double)GetValue(ToolbarHeightProperty); }
            set
            {
                SetValue(ToolbarHeightProperty, value);
                this.Height = value;
            }
        }
        /// <summary>
        /// Mirrors the value onto the window's own Visibility, so HIDDEN placement hides the whole
        /// window.
        /// </summary>
        public Visibility ToolbarVisibility
        {
            get { return (Visibility)GetValue(ToolbarVisibilityProperty); }
            set
            {
                SetValue(ToolbarVisibilityProperty, value);
                this.Visibility = value;
            }
        }

        public JSApplicationState ScreencastAppState
        {
            get { return _ParentWindow.AppState; }
            set
            {
            }
        }
        public JSApplicationState AppState
        {
            get { return (JSApplicationState)GetValue(AppStateProperty); }
            set { SetValue(AppStateProperty, value); }
        }

        /// <summary>
        /// Setting true marks the change from countdown to recording. The upgrade row animates out
        /// if it is visible, or else the height snaps to full. The toolbar then collapses to its
        /// minimized height, and the microphone level meter stops except in audio mode. Setting
        /// false only stores the flag.
        /// </summary>
        public bool RecordingStarted
        {
            get
            {
                return _recordingStarted;
            }
            set
            {
                _recordingStarted = value;
                if (value)
                {
                    var isAnimatedComponents = vUpgradeContainer?.Visibility == Visibility.Visible;
                    if (isAnimatedComponents)
                    {
                        AnimateUpgradeButtonOut();
                    }
                    else
                    {
                        ToolbarHeight = FinalToolbarHeight;
                    }
                    HideAnimation(); // window switched from safety countdown to recording -> animate

                    if (CaptureTypeIndex != 2)
                    {
                        StopWatchingMic();
                    }
                }
            }
        }

        /// <summary>
        /// The parent is notified only after loading. The height is always recomputed, because draw
        /// mode takes precedence over the recording heights.
        /// </summary>
        public bool DrawMode
        {
            get { return (bool)GetValue(DrawModeProperty); }
            set
            {
                SetValue(DrawModeProperty, value);
                if (!Initializing) _ParentWindow.DrawMode = value;
                ToolbarHeight = FinalToolbarHeight;
            }
        }
        /// <summary>
        /// Like DrawMode, but it calls the parent's SetBlurMode. Blur takes precedence over every
        /// other height.
        /// </summary>
        public bool BlurMode
        {
            get { return (bool)GetValue(BlurModeProperty); }
            set
            {
                SetValue(BlurModeProperty, value);
                if (!Initializing) _ParentWindow.SetBlurMode(value);
                ToolbarHeight = FinalToolbarHeight;
            }
        }

        /// <summary>
        /// Precedence is blur, then draw, then recording by capture type, then idle by capture
        /// type. For example, idle screen mode gives 450 for paid users and 492 for free users, GIF
        /// recording gives 272, and blur while recording gives 222.
        /// </summary>
        private double FinalToolbarHeight
        {
            get
            {
                if (BlurMode)
                {
                    if (IsRecording)
                    {
                        return HeightBlurWhileRecording;
                    }
                    else
                    {
                        return UserData.IsFreeUser() ? HeightBlurModeFreePlan : HeightBlurMode;
                    }
                }

                if (DrawMode)
                {
                    return HeightDrawMode;
                }

                if (IsRecording)
                {
                    switch (CaptureTypeIndex)
                    {
                        case 1: return UserData.IsFreeUser() ? HeightGifModeWhileRecordingFreePlan : HeightGifModeWhileRecording;
                        case 2: return UserData.IsFreeUser() ? HeightAudioRecorderModeWhileRecordingFreePlan : HeightAudioRecorderModeWhileRecording;
                    }
                    return HeightScreenRecorderModeWhileRecording;
                }

                switch (CaptureTypeIndex)
                {
                    case 1: return UserData.IsFreeUser() ? HeightGifModeFreePlan : HeightGifMode;
                    case 2: return UserData.IsFreeUser() ? HeightAudioRecorderModeFreePlan : HeightAudioRecorderMode;

                }
                return UserData.IsFreeUser() ? HeightScreenRecorderModeWhileRecordingFreePlan : HeightScreenRecorderMode;
            }
        }


        /// <summary>
        /// Setting true starts the one-second device check timer, and setting false stops it. The
        /// tick handler clears the flag first, so each start yields one check.
        /// </summary>
        private bool HasDevicesChanged
        {
            get { return _HasDevicesChanged; }
            set
            {
                _HasDevicesChanged = value;
                if (value)
                {
                    DeviceCheckTimer.Start();
                }
                else
                {
                    DeviceCheckTimer.Stop();
                }
            }
        }

        private void ResetThicknessPanel(bool ResetToDefault = true)
        {
        }

        public bool IsToolbarOnRight
        {
            get
            {
                return _currentPosition == ButtonsPosition.RIGHT;
            }
        }
        /// <summary>
        /// HIDDEN collapses the window. Otherwise, when forced, Left is placed beside the mask and
        /// Top is centred on it. Unforced calls only reapply the width and height, leaving the
        /// window where it is.
        /// </summary>
        private void MoveButtonsByPosition(ButtonsPosition position, bool ForceMove = false)
        {
            this._currentPosition = position;
            if (position == ButtonsPosition.HIDDEN)
            {
                ToolbarVisibility = Visibility.Collapsed;
            }
            else
            {
                verticalToolbar.Visibility = Visibility.Visible;

                if (ForceMove)
                {
                    this.Left = _ParentWindow.Screen.BoundsScaled.Left;
                    // Right side: outside the mask when the screen's right edge leaves at least 62
                    // units, otherwise just inside the mask's right edge.
                    if (position == ButtonsPosition.RIGHT)
                    {
                        double availableSpace = _ParentWindow.Screen.BoundsScaled.Right - (MaskX + MaskWidth);
                        double threshold = ToolbarWidth + GAP;

                        if (availableSpace >= threshold)
                        {
                            Left = (MaskX + MaskWidth) + GAP;
                        }
                        else
                        {
                            Left = (MaskX + MaskWidth) - ToolbarWidth - GAP;
                        }
                    }
                    else if (FullScreen)
                    {
                        Left = _ParentWindow.Screen.BoundsScaled.Left + GAP;
                    }
                    else
                    {
                        // Left side: for example, with the screen's left edge at 0 and MaskX 300
                        // there are 300 ≥ 62 units, so Left = 300 − 52 − 10 = 238. With MaskX 40
                        // there are only 40 units, so Left = 50, inside the mask.
                        double screenLeft = _ParentWindow.Screen.BoundsScaled.Left;
                        double availableSpace = MaskX - screenLeft;
                        double threshold = ToolbarWidth + GAP;

                        if (availableSpace >= threshold)
                        {
                            Left = MaskX - ToolbarWidth - GAP;
                        }
                        else
                        {
                            Left = MaskX + GAP;
                        }
                    }
                    // Centres the toolbar on the mask. For example, MaskY 100, MaskHeight 600 and
                    // a height of 450 give Top = 100 + 300 − 225 = 175.
                    Top = MaskY + (MaskHeight / 2.0) - (FinalToolbarHeight / 2.0);
                }

                Width = ToolbarWidth;
                ToolbarHeight = FinalToolbarHeight;
                ToolbarVisibility = Visibility.Visible;
            }
        }
        /// <summary>
        /// Only a taskbar at the top shifts the usable area's vertical start, so only that case
        /// returns its height.
        /// </summary>
        private double TaskBarHeight()
        {
            double height = 0;
            if (tbi.Alignment == WindowPositioning.TaskBarAlignment.Top)
            {
                height = tbi.Position.Height;
            }
            return height;
        }
        /// <summary>
        /// Centers vertically on the parent, leaving out a top taskbar. For example, parent
        /// Top 0, height 1080, taskbar 40, toolbar 450 gives Top (1080 − 40) / 2 − 225 = 295.
        /// </summary>
        public void CenterToolbar()
        {
            this.Top = this._ParentWindow.Top + (this._ParentWindow.ActualHeight - TaskBarHeight()) / 2 - FinalToolbarHeight / 2;
        }
        /// <summary>
        /// Auto-placement: it is skipped after a manual drag unless forced. The left side is the
        /// default, and when the mask is not full screen it moves to the right only if the left
        /// lacks the 62-unit clearance and the right has it. For example, on a 1920-wide screen a
        /// mask at X 10 with width 1800 leaves 10 on the left and 110 on the right, so the toolbar
        /// goes right.
        /// </summary>
        private void MoveButtons(bool ForceMove = false)
        {
            if (IsManuallyPositioned && !ForceMove)
            {
                return;
            }

            ButtonsPosition initialPosition = ButtonsPosition.LEFT;

            if (!FullScreen)
            {
                double screenLeft = _ParentWindow.Screen.BoundsScaled.Left;
                double screenRight = _ParentWindow.Screen.BoundsScaled.Right;

                double availableLeftSpace = MaskX - screenLeft;
                double availableRightSpace = screenRight - (MaskX + MaskWidth);
                double threshold = ToolbarWidth + GAP;

                if (initialPosition == ButtonsPosition.LEFT)
                {
                    if (availableLeftSpace < threshold && availableRightSpace >= threshold)
                    {
                        initialPosition = ButtonsPosition.RIGHT;
                    }
                }
                else if (initialPosition == ButtonsPosition.RIGHT)
                {
                    if (availableRightSpace < threshold && availableLeftSpace >= threshold)
                    {
                        initialPosition = ButtonsPosition.LEFT;
                    }
                }
            }

            MoveButtonsByPosition(initialPosition, ForceMove);
            this.InvalidateVisual();
        }
        /// <summary>
        /// Flips the local flag first and then passes the new value to the parent.
        /// </summary>
        private void SetFullscreenCapture(object sender, RoutedEventArgs e)
        {
            FullScreen = !FullScreen;
            _ParentWindow.SetFullscreenCapture(sender, e, FullScreen);
        }
        /// <summary>
        /// Entry point the parent uses to push updates. A resize re-places the toolbar, forced
        /// unless it was dragged by hand. A timer update copies the countdown. A state update
        /// copies AppState. A webcam toggle hides the camera.
        /// </summary>
        public void ChangeNotificaiton(bool IsResized = false, bool TimerUpdate = false, bool AppStateUpdate = false, bool WebCamToggle = false)
        {
            if (IsResized)
            {
                MoveButtons(!IsManuallyPositioned);
            }
            if (TimerUpdate)
            {
                TimeCountDown = ScreencastTimeCountDown;
            }
            if (AppStateUpdate)
            {
                AppState = ScreencastAppState;
            }

            if (WebCamToggle)
            {
                ForceHideCam();
            }
        }
        /// <summary>
        /// Its change callback writes the formatted text straight into TimerLabel, so the label
        /// updates on every countdown change.
        /// </summary>
        private static readonly DependencyProperty TimeCountDownProperty = DependencyProperty.Register("TimeCountDown", typeof(TimeSpan), typeof(ScreencastToolbox), new UIPropertyMetadata(new TimeSpan(0, 0, 0), OnTimeCountDownChanged));
        private static readonly DependencyProperty CaptureTypeIndexProperty = DependencyProperty.Register("CaptureTypeIndex", typeof(int), typeof(ScreencastToolbox), new FrameworkPropertyMetadata(0));
        private static readonly DependencyProperty CaptureMouseClicksProperty = DependencyProperty.Register("CaptureMouseClicks", typeof(bool), typeof(ScreencastToolbox), new UIPropertyMetadata(false));
        private static readonly DependencyProperty CaptureMouseVisibilityProperty = DependencyProperty.Register("CaptureMouseVisibility", typeof(bool), typeof(ScreencastToolbox), new UIPropertyMetadata(true));
        private static readonly DependencyProperty DrawModeProperty = DependencyProperty.Register("DrawMode", typeof(bool), typeof(ScreencastToolbox), new UIPropertyMetadata(false));
        private static readonly DependencyProperty BlurModeProperty = DependencyProperty.Register("BlurMode", typeof(bool), typeof(ScreencastToolbox), new UIPropertyMetadata(false));

        /// <summary>
        /// Each Closed handler clears its open flag so PopupButton_Click can open that popup again.
        /// It then re-runs the mouse-leave logic, because Toolbar_MouseLeave does not collapse the
        /// toolbar while a popup is open.
        /// </summary>
        private void WebcamPopup_Closed(object sender, EventArgs e)
        {
            _isWebcamPopupOpen = false;
            if (WebcamStyleSubPopup.PlacementTarget is Button btn)
            {
                btn.Background = Brushes.Transparent;
            }
            Toolbar_MouseLeave(null, null);
        }

        /// <summary>
        /// Closing the audio popup restarts the level meter with whatever microphone is now
        /// selected.
        /// </summary>
        private void AudioPopup_Closed(object sender, EventArgs e)
        {
            _isAudioPopupOpen = false;
            StartWatchingMic();
            Toolbar_MouseLeave(null, null);
        }

        private void ClickTrackingPopup_Closed(object sender, EventArgs e)
        {
            _isClickTrackingPopupOpen = false;
            if (ClickTrackingColorSubPopup.PlacementTarget is Button btn)
            {
                btn.Background = Brushes.Transparent;
            }
            ClickTrackingColorSubPopup.IsOpen = false;
            Toolbar_MouseLeave(null, null);
        }


        /// <summary>
        /// Guards against reopening a popup that is still open. Each flag is set where its popup
        /// opens and cleared only in that popup's Closed handler.
        /// </summary>
        private bool _isWebcamPopupOpen = false;
        private bool _isAudioPopupOpen = false;
        private bool _isClickTrackingPopupOpen = false;
        private bool _isRecordingResolutionPopupOpen = false;
        private bool _isColorPickerPopupOpen = false;
        private bool _isDrawingTimerPopupOpen = false;

        private void RecordingResolutionPopup_Closed(object sender, EventArgs e)
        {
            _isRecordingResolutionPopupOpen = false;
            Toolbar_MouseLeave(null, null);
        }
        private void ColorPickerPopup_Closed(object sender, EventArgs e)
        {
            _isColorPickerPopupOpen = false;
            Toolbar_MouseLeave(null, null);
        }
        private void DrawingTimerPopup_Closed(object sender, EventArgs e)
        {
            _isDrawingTimerPopupOpen = false;
            Toolbar_MouseLeave(null, null);
        }

        /// <summary>
        /// Non-null only while the speaker notes window is open. SpeakerNotesWindow_Closed and the
        /// toggle both reset it.
        /// </summary>
        private SpeakerNotes _speakerNotesWindow;
        private void BlurTool_Click(object sender, RoutedEventArgs e)
        {
            ToggleBlurMode();
        }
        /// <summary>
        /// Free users get a pause and an upsell message, and blur mode stays off. Otherwise the
        /// parent's blur windows are set to masked mode, the mode flips, and turning it off is
        /// counted in analytics.
        /// </summary>
        public void ToggleBlurMode()
        {
            if (UserData.IsFreeUser())
            {
                _ParentWindow.PauseClick(null, null);
                MessageManager.Shared.SendMessage(new JSMessage(JSMessageNames.UIShowConfirmationWindow, JSNotifyMessageNames.UnsupportedBlurMode));
                return;
            }

            _ParentWindow.SetBlurWindowsMode(BlurWindowMode.MASKED);
            BlurMode = !BlurMode;

            if (!BlurMode)
            {
                SentryHelper.TrackEvent(SentryHelper.TrackEventTypes.CONTROLS, SentryHelper.EventState.SCREENCAST, new Dictionary<string, string>
                {
                    { "Action", $"Blur" }
                });
            }

            // After blur is switched off during recording, the collapse waits 200 ms and is posted
            // back to the UI thread.
            if (!BlurMode && IsRecording)
            {
                Task.Delay(200).ContinueWith(_ => Application.Current.Dispatcher.BeginInvoke(new Action(() =>
                {
                    HideAnimation();
                }), null));
            }
        }

        private void ConfettiTool_Click(object sender, RoutedEventArgs e)
        {
            ShowConfetti();
        }
        public void ShowConfetti()
        {
            SentryHelper.TrackEvent(SentryHelper.TrackEventTypes.CONTROLS, SentryHelper.EventState.SCREENCAST, new Dictionary<string, string>
                {
                    { "Action", $"Confetti" }
                });
            _ParentWindow.ShowConfettiCelebration();
        }

        /// <summary>
        /// Single handler for the three device buttons. A click while the matching popup is open is
        /// swallowed. Otherwise the popup is rebuilt so it reflects current devices and settings,
        /// and then opened. Every branch marks the event handled.
        /// </summary>
        private void PopupButton_Click(object sender, RoutedEventArgs e)
        {
            var button = sender as Button;
            if (button == vbtnWebcamListing)
            {
                if (_isWebcamPopupOpen)
                {
                    e.Handled = true;
                    return;
                }
                _isWebcamPopupOpen = true;
                PopulateWebcamPopup();
                WebcamPopup.IsOpen = true;
                e.Handled = true;
            }
            else if (button == vbtnAudioListing)
            {
                if (_isAudioPopupOpen)
                {
                    e.Handled = true;
                    return;
                }
                _isAudioPopupOpen = true;
                if (CaptureTypeIndex == 2)
                {
                    AudioCMenuResetOptions();
                }
                PopulateAudioPopup();
                AudioPopup.IsOpen = true;
                e.Handled = true;
            }
            else if (button == vbtnCaptureMouseClicks)
            {
                if (_isClickTrackingPopupOpen)
                {
                    e.Handled = true;
                    return;
                }
                _isClickTrackingPopupOpen = true;
                PopulateClickTrackingPopup();
                ClickTrackingPopup.IsOpen = true;
                e.Handled = true;
            }
        }
        /// <summary>
        /// Last font size and scroll speed captured when the notes window closed. 0 means nothing
        /// has been captured yet, so the window keeps its own defaults.
        /// </summary>
        private double lastSpeakerNotesFontSize = 0;
        private double lastSpeakerNotesScrollSpeed = 0;
        /// <summary>
        /// Toggles the notes window. On open it restores the saved text, font size and scroll speed
        /// after Show. On close it calls the window's CloseWindow and drops the reference. The
        /// Closing and Closed handlers save the state and clear the reference whenever the window
        /// closes.
        /// </summary>
        private void SpeakerNotes_Click(object sender, RoutedEventArgs e)
        {
            if (_speakerNotesWindow == null)
            {
                _speakerNotesWindow = new SpeakerNotes(_ParentWindow);
                _speakerNotesWindow.Closed += SpeakerNotesWindow_Closed;
                _speakerNotesWindow.Closing += SpeakerNotesWindow_Closing;
                _speakerNotesWindow.Show();
                if (lastSpeakerNotesText != string.Empty)
                {
                    SetRichTextBoxContent(_speakerNotesWindow.MainTextBox, lastSpeakerNotesText);
                }
                if (lastSpeakerNotesFontSize != 0)
                {
                    _speakerNotesWindow.TextFontSize = lastSpeakerNotesFontSize;
                }
                if (lastSpeakerNotesScrollSpeed != 0)
                {
                    _speakerNotesWindow.ScrollSpeed = lastSpeakerNotesScrollSpeed;
                }
                ShowSpeakerNotes = true;
            }
            else
            {
                _speakerNotesWindow.CloseWindow();
                _speakerNotesWindow = null;
                ShowSpeakerNotes = false;
            }
        }

        public void ToggleSpeakerNotes()
        {
            SpeakerNotes_Click(null, null);
        }
        public void PlayPauseSpeakerNotes()
        {
            _speakerNotesWindow?.TogglePlay();
        }
        /// <summary>
        /// Saves the whole document, formatting included, as a XamlPackage into memory and returns
        /// it as Base64, so it fits in a string field.
        /// </summary>
        private string GetRichTextBoxContent(RichTextBox richTextBox)
        {
            TextRange textRange = new TextRange(richTextBox.Document.ContentStart, richTextBox.Document.ContentEnd);
            using (MemoryStream stream = new MemoryStream())
            {
                textRange.Save(stream, DataFormats.XamlPackage);
                return Convert.ToBase64String(stream.ToArray());
            }
        }
        /// <summary>
        /// Reverse of GetRichTextBoxContent: decodes the Base64 text and loads it over the whole
        /// document. Null or empty content leaves the document unchanged.
        /// </summary>
        private void SetRichTextBoxContent(RichTextBox richTextBox, string content)
        {
            if (!string.IsNullOrEmpty(content))
            {
                TextRange textRange = new TextRange(richTextBox.Document.ContentStart, richTextBox.Document.ContentEnd);
                using (MemoryStream stream = new MemoryStream(Convert.FromBase64String(content)))
                {
                    textRange.Load(stream, DataFormats.XamlPackage);
                }
            }
        }

        string lastSpeakerNotesText = "";
        /// <summary>
        /// Captures the text and view settings while the notes window still exists, so the next
        /// open can restore them.
        /// </summary>
        private void SpeakerNotesWindow_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            lastSpeakerNotesText = GetRichTextBoxContent(_speakerNotesWindow.MainTextBox);
            lastSpeakerNotesFontSize = _speakerNotesWindow.TextFontSize;
            lastSpeakerNotesScrollSpeed = _speakerNotesWindow.ScrollSpeed;
        }

        /// <summary>
        /// Detaches both handlers and clears the reference, so the next toggle creates a fresh
        /// window, and marks the notes as hidden.
        /// </summary>
        private void SpeakerNotesWindow_Closed(object sender, EventArgs e)
        {
            _speakerNotesWindow.Closed -= SpeakerNotesWindow_Closed;
            _speakerNotesWindow.Closing -= SpeakerNotesWindow_Closing;
            _speakerNotesWindow = null;
            ShowSpeakerNotes = false;
        }
        private static readonly DependencyProperty RecordWebCamProperty = DependencyProperty.Register("RecordWebCam", typeof(bool), typeof(ScreencastToolbox), new UIPropertyMetadata(false));
        private static readonly DependencyProperty ShowSpeakerNotesProperty = DependencyProperty.Register("ShowSpeakerNotes", typeof(bool), typeof(ScreencastToolbox), new UIPropertyMetadata(false));
        private static readonly DependencyProperty RecordAudioProperty = DependencyProperty.Register("RecordAudio", typeof(bool), typeof(ScreencastToolbox), new UIPropertyMetadata(false));
        private static readonly DependencyProperty RecordSystemAudioProperty = DependencyProperty.Register("RecordSystemAudio", typeof(bool), typeof(ScreencastToolbox), new UIPropertyMetadata(false));
        private static readonly DependencyProperty RecordMicAudioProperty = DependencyProperty.Register("RecordMicAudio", typeof(bool), typeof(ScreencastToolbox), new UIPropertyMetadata(false));
        /// <summary>
        /// Microphone level from 0 to 10, written by MicLevelCallBack.
        /// </summary>
        private static readonly DependencyProperty AudioLevelProperty = DependencyProperty.Register("AudioLevel", typeof(int), typeof(ScreencastToolbox), new UIPropertyMetadata(0));
        /// <summary>
        /// Converts the parent's window-relative mask position to screen coordinates by adding the
        /// parent's Left. For example, Left 0 and mask X 300 give 300. The empty setter discards
        /// writes, and MaskY below does the same with Top.
        /// </summary>
        public double MaskX
        {
            get { return _ParentWindow.MaskX + _ParentWindow.Left; }
            set { }
        }
        public double MaskY
        {
            get { return _ParentWindow.MaskY + _ParentWindow.Top; }
            set { }
        }
        public double MaskWidth
        {
            get { return _ParentWindow.MaskWidth; }
            set { }
        }
        public double MaskHeight
        {
            get { return _ParentWindow.MaskHeight; }
            set { }
        }
        /// <summary>
        /// Reads from the parent, but writes both the dependency property, for bindings, and the
        /// parent.
        /// </summary>
        public bool RecordWebCam
        {
            get { return _ParentWindow.RecordWebCam; }
            set
            {
                SetValue(RecordWebCamProperty, value);
                _ParentWindow.RecordWebCam = value;
            }
        }
        public bool ShowSpeakerNotes
        {
            get { return _ParentWindow.ShowSpeakerNotes; }
            set
            {
                SetValue(ShowSpeakerNotesProperty, value);
                _ParentWindow.ShowSpeakerNotes = value;
            }
        }
        public bool RecordAudio
        {
            get { return _ParentWindow.RecordAudio; }
            set
            {
                SetValue(RecordAudioProperty, value);
                _ParentWindow.RecordAudio = value;
            }
        }
        /// <summary>
        /// Writes the parent first, then recomputes RecordAudio as mic or system audio. For
        /// example, turning the mic off with system audio on leaves RecordAudio true.
        /// </summary>
        public bool RecordMicAudio
        {
            get { return _ParentWindow.RecordMicAudio; }
            set
            {
                SetValue(RecordMicAudioProperty, value);
                _ParentWindow.RecordMicAudio = value;
                this.RecordAudio = value || RecordSystemAudio;
            }
        }
        /// <summary>
        /// Mirror of RecordMicAudio. Overall audio stays on while either source is on.
        /// </summary>
        public bool RecordSystemAudio
        {
            get { return _ParentWindow.RecordSystemAudio; }
            set
            {
                SetValue(RecordSystemAudioProperty, value);
                _ParentWindow.RecordSystemAudio = value;
                RecordAudio = value || RecordMicAudio;
            }
        }
        public int AudioLevel
        {
            get { return (int)GetValue(AudioLevelProperty); }
            set { SetValue(AudioLevelProperty, value); }
        }
        /// <summary>
        /// Stored only locally. SetFullscreenCapture is what informs the parent.
        /// </summary>
        public bool FullScreen
        {
            get { return (bool)GetValue(FullScreenProperty); }
            set { SetValue(FullScreenProperty, value); }
        }
        /// <summary>
        /// Flip and Snap live only on the parent, so popup ticks read them fresh on every refresh.
        /// </summary>
        public bool FlipWebCam
        {
            get
            {
                return _ParentWindow.FlipWebCam;
            }
            set
            {
                _ParentWindow.FlipWebCam = value;
            }
        }
        public bool SnapWebCam
        {
            get
            {
                return _ParentWindow.SnapWebCam;
            }
            set
            {
                _ParentWindow.SnapWebCam = value;
            }
        }
        /// <summary>
        /// Holds a microphone's ProductId, "none", or "". StartWatchingMic treats both "" and
        /// "none" as no microphone.
        /// </summary>
        public string SelectedAudioSource
        {
            get { return _ParentWindow.SelectedAudioSource; }
            set { _ParentWindow.SelectedAudioSource = value; }
        }
        public string SelectedWebCamSource
        {
            get { return _ParentWindow.SelectedWebCamSource; }
            set { _ParentWindow.SelectedWebCamSource = value; }
        }
        /// <summary>
        /// Replaced on load and on every device check, and empty in audio mode. Webcam selections
        /// hold its Name values.
        /// </summary>
        public ObservableCollection<FilterInfo> VideoDevices { get; set; }
        private static readonly DependencyProperty FullScreenProperty = DependencyProperty.Register("FullScreen", typeof(bool), typeof(ScreencastToolbox), new UIPropertyMetadata(false));
        public string SelectedDrawColor
        {
            get { return (string)GetValue(SelectedDrawColorProperty); }
            set { SetValue(SelectedDrawColorProperty, value); }
        }
        public int SelectedDrawingTimer
        {
            get { return (int)GetValue(SelectedDrawingTimerProperty); }
            set { SetValue(SelectedDrawingTimerProperty, value); }
        }
        public double SelectedStrokeThickness
        {
            get { return (double)GetValue(SelectedStrokeThicknessProperty); }
            set { SetValue(SelectedStrokeThicknessProperty, value); }
        }
        /// <summary>
        /// Defaults of 3 for the drawing timer and 8.0 for stroke thickness apply until
        /// LoadSettings reads the saved values.
        /// </summary>
        private static readonly DependencyProperty SelectedDrawingTimerProperty = DependencyProperty.Register("SelectedDrawingTimer", typeof(int), typeof(ScreencastToolbox), new PropertyMetadata(3));
        private static readonly DependencyProperty SelectedDrawColorProperty = DependencyProperty.Register("SelectedDrawColor", typeof(string), typeof(ScreencastToolbox), new PropertyMetadata("#fef333"));
        private static readonly DependencyProperty SelectedStrokeThicknessProperty = DependencyProperty.Register("SelectedStrokeThickness", typeof(double), typeof(ScreencastToolbox), new PropertyMetadata(8.0));
        /// <summary>
        /// Maps the checked radio button's content to a shape: "arrow", "rect" and "numberBadge"
        /// map to their shapes, and anything else maps to Pencil. "timer" is ignored. Any
        /// exception, such as a sender that is not a RadioButton, also selects Pencil. The matching
        /// radio is then re-checked so the UI always agrees with the parent's shape, for example
        /// "rect" leaves vRBRect checked.
        /// </summary>
        private void Tool_Checked(object sender, RoutedEventArgs e)
        {
            try
            {
                var colorSelected = ((RadioButton)sender).Content.ToString();
                if (colorSelected.Equals("timer"))
                {
                    return;
                }
                ShapeType s;
                s = colorSelected.Equals("arrow") ? ShapeType.Arrow : colorSelected.Equals("rect") ? ShapeType.Rectangle : colorSelected.Equals("numberBadge") ? ShapeType.NumberBadge : ShapeType.Pencil;
                _ParentWindow.SelectedShape = s;
            }
            catch
            {
                _ParentWindow.SelectedShape = ShapeType.Pencil;
            }
            switch (_ParentWindow.SelectedShape)
            {
                case ShapeType.Arrow:
                    vRBArrow.IsChecked = true;
                    break;

                case ShapeType.Rectangle:
                    vRBRect.IsChecked = true;
                    break;

                case ShapeType.NumberBadge:
                    vRBNumbers.IsChecked = true;
                    break;

                default:
                    vRBPencil.IsChecked = true;
                    break;
            }
        }
        private void DrawClick(object sender, RoutedEventArgs e)
        {
            ToggleDrawMode();
        }
        /// <summary>
        /// Free users get a pause and an upsell message, and draw mode stays off. Turning it on
        /// re-checks the radio for the parent's current shape. Turning it off is counted in
        /// analytics and, during recording, collapses the toolbar after 200 ms.
        /// </summary>
        public void ToggleDrawMode()
        {
            if (UserData.IsFreeUser())
            {
                _ParentWindow.PauseClick(null, null);
                MessageManager.Shared.SendMessage(new JSMessage(JSMessageNames.UIShowConfirmationWindow, JSNotifyMessageNames.UnsupportedDrawMode));
                return;
            }
            DrawMode = !DrawMode;
            if (!DrawMode)
            {
                SentryHelper.TrackEvent(SentryHelper.TrackEventTypes.CONTROLS, SentryHelper.EventState.SCREENCAST, new Dictionary<string, string>
                {
                    { "Action", $"Draw" }
                });
            }
            if (DrawMode)
            {
                ResetThicknessPanel();
                switch (_ParentWindow.SelectedShape)
                {
                    case ShapeType.Arrow:
                        vRBArrow.IsChecked = true;
                        break;

                    case ShapeType.Rectangle:
                        vRBRect.IsChecked = true;
                        break;

                    case ShapeType.NumberBadge:
                        vRBNumbers.IsChecked = true;
                        break;

                    default:
                        vRBPencil.IsChecked = true;
                        break;
                }
            }
            if (!DrawMode && IsRecording)
            {
                Task.Delay(200).ContinueWith((t) =>
                {
                    return Dispatcher.BeginInvoke(new Action(() =>
                    {
                        HideAnimation();
                    }));
                });
            }
        }
        /// <summary>
        /// Opens the pricing page through a token-carrying URL and then closes the parent window.
        /// </summary>
        private void MoreTime_Click(object sender, RoutedEventArgs e)
        {
            WebAPI.RedirectToURLWithToken(WebUrls.URL_PRICING);
            _ParentWindow.Close();
        }
        private void WebCamToggle(bool forceStop = false)
        {
            _ParentWindow.WebCamToggle(forceStop);
        }
        /// <summary>
        /// The button's content is the colour string, which BrushConverter parses into the parent's
        /// draw brush. If parsing or the cast fails, the parent gets Colors.Yellow and the toolbar
        /// gets the default colour string.
        /// </summary>
        private void ColorBackgroundButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                var colorSelected = ((Button)sender).Content.ToString();
                var brush = (SolidColorBrush)new BrushConverter().ConvertFrom(colorSelected);
                _ParentWindow.DrawColor = brush;
                SelectedDrawColor = colorSelected;
                if (ColorPickerPopup != null)
                {
                    ColorPickerPopup.IsOpen = false;
                }
            }
            catch
            {
                _ParentWindow.DrawColor = (SolidColorBrush)new BrushConverter().ConvertFrom(Colors.Yellow.ToString());
                SelectedDrawColor = "#fef333";
            }
        }
        /// <summary>
        /// The flag blocks reopening until ColorPickerPopup_Closed clears it. The drawing timer
        /// picker below works the same way.
        /// </summary>
        private void ColorPickerButton_Click(object sender, RoutedEventArgs e)
        {
            if (_isColorPickerPopupOpen)
            {
                return;
            }
            _isColorPickerPopupOpen = true;
            if (ColorPickerPopup != null)
            {
                ColorPickerPopup.IsOpen = true;
            }
        }
        private void DrawingTimePickerButton_Click(object sender, RoutedEventArgs e)
        {
            if (_isDrawingTimerPopupOpen)
            {
                return;
            }
            _isDrawingTimerPopupOpen = true;
            if (DrawingTimerPopup != null)
            {
                DrawingTimerPopup.IsOpen = true;
            }
        }
        /// <summary>
        /// Parses the clicked option's Tag as the timer value. If parsing fails, the value falls
        /// back to 3 and the popup stays open. Either way the finally block saves the resulting
        /// value, so a failure saves "3".
        /// </summary>
        private void DrawingTimerOption_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                var timer = int.Parse(((Button)sender).Tag.ToString());
                SelectedDrawingTimer = timer;
                if (DrawingTimerPopup != null)
                {
                    DrawingTimerPopup.IsOpen = false;
                }
            }
            catch (Exception)
            {
                SelectedDrawingTimer = 3;
            }
            finally
            {
                Settings.Default.DrawingDuration = SelectedDrawingTimer.ToString();
                UserData.SaveSettings(JSSettingsType.SETTINGS_LOCAL);
            }
        }
        /// <summary>
        /// Saves the thickness only after loading, so the initial slider value does not write
        /// settings. The value is grouped into bands: 0–5 Thin, above 5 up to 11 Medium, everything
        /// else Thick. For example, 8 gives Medium and 12 gives Thick. Any exception sets Medium.
        /// </summary>
        private void ThicknessSlider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            try
            {
                var thickness = e.NewValue;
                if (!Initializing)
                {
                    Settings.Default.DrawingThickness = thickness;
                    UserData.SaveSettings(JSSettingsType.SETTINGS_LOCAL);
                }
                if (_ParentWindow != null)
                {
                    if (thickness >= 0 && thickness <= 5)
                    {
                        _ParentWindow.SelectedThickness = Stroke.Thin;
                    }
                    else if (thickness > 5 && thickness <= 11)
                    {
                        _ParentWindow.SelectedThickness = Stroke.Medium;
                    }
                    else
                    {
                        _ParentWindow.SelectedThickness = Stroke.Thick;
                    }
                }
            }
            catch (Exception)
            {
                if (_ParentWindow != null)
                {
                    _ParentWindow.SelectedThickness = Stroke.Medium;
                }
            }
        }
        private void Toolbar_MouseMove(object sender, MouseEventArgs e)
        {
        }
        private bool mouseEntered;
        /// <summary>
        /// Expands the toolbar only while a recording is running or paused and not starting, and
        /// never in draw or blur mode, because those modes keep their own heights.
        /// </summary>
        private void Toolbar_MouseEnter(object sender, MouseEventArgs e)
        {
            mouseEntered = true;
            if (IsRecording && !IsRecordingStarting && !DrawMode && !BlurMode)
            {
                ShowAnimation();
            }
        }
        /// <summary>
        /// Collapses under the same conditions as MouseEnter expands, but not while any of the five
        /// device popups is open. The popup Closed handlers call this with null arguments to catch
        /// up.
        /// </summary>
        private void Toolbar_MouseLeave(object sender, MouseEventArgs e)
        {
            mouseEntered = false;

            var isPopupOpen = WebcamPopup.IsOpen || WebcamStyleSubPopup.IsOpen || AudioPopup.IsOpen || ClickTrackingPopup.IsOpen || ClickTrackingColorSubPopup.IsOpen;

            if (IsRecording && !IsRecordingStarting && !DrawMode && !BlurMode && !isPopupOpen)
            {
                HideAnimation();
            }
        }

        /// <summary>
        /// One-second interval, created stopped. HasDevicesChanged starts it when a device message
        /// arrives.
        /// </summary>
        public void InitDeviceCheckTimer()
        {
            DeviceCheckTimer = new DispatcherTimer();
            DeviceCheckTimer.Tick += DeviceCheckTimer_Tick;
            DeviceCheckTimer.Interval = new TimeSpan(0, 0, 0, 1);
            DeviceCheckTimer.Stop();
        }
        /// <summary>
        /// Clears the flag first, which stops the timer. It then re-enumerates microphones with a
        /// fresh AudioController, and cameras except in audio mode. A missing selected microphone
        /// is replaced by the first non-loopback one, or turned off with the source set to "none".
        /// Finally the menus are rebuilt; in audio mode the webcam menu and its camera check are
        /// skipped.
        /// </summary>
        private void DeviceCheckTimer_Tick(object sender, EventArgs e)
        {
            HasDevicesChanged = false;
            Console.WriteLine("Check for new devices");

            Mics = new AudioController().Mics;

            if (CaptureTypeIndex != 2)
            {
                var webCamController = new WebCamController();
                VideoDevices = webCamController.VideoDevices;
            }
            else
            {
                VideoDevices = new ObservableCollection<FilterInfo>();
            }

            if (RecordMicAudio && SelectedAudioSource != "none")
            {
                Mic firstValidMic = null;
                bool selectedMicExists = false;

                foreach (var mic in Mics)
                {
                    if (!mic.ProductName.StartsWith("Stereo Mix") && !mic.ProductName.StartsWith("Stereomix") &&
                        !mic.ProductName.StartsWith("What U Hear") && !mic.ProductName.StartsWith("Wave Out") &&
                        !mic.ProductName.StartsWith("Loopback"))
                    {
                        if (firstValidMic == null)
                        {
                            firstValidMic = mic;
                        }

                        if (mic.ProductId == SelectedAudioSource)
                        {
                            selectedMicExists = true;
                            break;
                        }
                    }
                }

                if (!selectedMicExists)
                {
                    if (firstValidMic != null)
                    {
                        SelectedAudioSource = firstValidMic.ProductId;
                        SelectedMic = firstValidMic;
                    }
                    else
                    {
                        RecordMicAudio = false;
                        SelectedAudioSource = "none";
                        SelectedMic = null;
                    }
                }
            }

            SetupAudioDevicesContextMenu(true);
            if (CaptureTypeIndex != 2)
            {
                SetupWebcamContextMenu(true);
            }
        }
        /// <summary>
        /// Both arrival and removal only set the flag, so the actual re-scan happens on the timer
        /// tick. handled stays false so the message continues to default processing.
        /// </summary>
        private IntPtr DeviceNotificationHandler(IntPtr hwnd, int msg, IntPtr wparam, IntPtr lparam, ref bool handled)
        {
            if (msg == WM_DEVICECHANGE)
            {
                int eventType = (int)wparam;
                if (eventType == DBT_DEVICEARRIVAL)
                {
                    HasDevicesChanged = true;
                }
                else if (eventType == DBT_DEVICEREMOVECOMPLETE)
                {
                    HasDevicesChanged = true;
                }
            }

            handled = false;
            return IntPtr.Zero;
        }

        public void ForceHideCam()
        {
            WebcamCMenuItemClick(null, null, true);
        }
        private void WebcamCMenuItem_Click(object sender, RoutedEventArgs e)
        {
            WebcamCMenuItemClick(sender, e);
        }
        /// <summary>
        /// The forced path ignores the sender and turns the webcam off. Otherwise the item's Tag
        /// decides, as in the popup handler. Picking the camera that is already selected returns
        /// without restarting it.
        /// </summary>
        private void WebcamCMenuItemClick(object sender, RoutedEventArgs e, bool forceHideCam = false)
        {
            MenuItem item = null;
            if (!forceHideCam)
            {
                item = sender as MenuItem;
            }
            if (forceHideCam || item != null)
            {
                if (forceHideCam || item.Tag.ToString() == "none")
                {
                    SelectedWebCamSource = "none";
                    RecordWebCam = false;
                    WebCamToggle();
                }
                else if (item.Tag.ToString() == "flip-webcam")
                {
                    FlipWebCam = !FlipWebCam;
                }
                else if (item.Tag.ToString() == "snap-webcam")
                {
                    SnapWebCam = !SnapWebCam;
                }
                else
                {
                    if (item.Tag.ToString().Equals(SelectedWebCamSource)) { return; }
                    SelectedWebCamSource = item.Tag.ToString();
                    RecordWebCam = true;
                    WebCamToggle();
                }
                WebCamCMenuResetSelections();
            }
        }
        /// <summary>
        /// Context-menu version of the style choice: it saves the shape locally and applies it to
        /// the live webcam window if one exists.
        /// </summary>
        private void WebcamStyleCMenuItem_Click(object sender, RoutedEventArgs e)
        {
            var item = sender as MenuItem;
            if (item != null)
            {
                string selectedStyle = item.Tag.ToString();
                Console.WriteLine("Webcam style selected: " + selectedStyle);
                Settings.Default.CameraShape = selectedStyle;
                UserData.SaveSettings(JSSettingsType.SETTINGS_LOCAL);
                WebCamStyleCMenuResetSelections(selectedStyle);

                if (_ParentWindow._ParentContainerWindow.WebcamWindow != null)
                {
                    _ParentWindow._ParentContainerWindow.WebcamWindow.UpdateWebcamStyle(selectedStyle);
                }
            }
        }
        /// <summary>
        /// Finds the system-audio entry, skipping separators, and shows or clears its tick icon and
        /// bold weight. It also writes RecordSystemAudio, which recomputes RecordAudio.
        /// </summary>
        private void ToggleSystemAudioContextMenu(bool IsEnabled)
        {
            foreach (object o in vbtnAudioListing.ContextMenu.Items)
            {
                if (o is Separator) { continue; }
                var item = o as MenuItem;
                if (item.Tag.Equals("enable-system-audio"))
                {
                    if (!IsEnabled)
                    {
                        item.FontWeight = FontWeights.Normal;
                        item.Icon = null;
                        this.RecordSystemAudio = false;
                        continue;
                    }
                    item.Icon = new System.Windows.Controls.Image { Source = new BitmapImage(new Uri("pack://application:,,,/Dalriria.UI;component/Resources/Icons/Screencast/tick@2x.png")) };
                    item.FontWeight = FontWeights.SemiBold;
                    this.RecordSystemAudio = true;
                    continue;
                }
            }
        }
        /// <summary>
        /// Context-menu version of the audio choice. "none" turns mic recording off, and the final
        /// assignment then stores "none" as the source. A device Tag selects that id and turns mic
        /// recording on. System audio follows the same toggle-or-open-preferences rule as the
        /// popup.
        /// </summary>
        private void AudioCMenuItem_Click(object sender, RoutedEventArgs e)
        {
            var item = sender as MenuItem;
            if (item != null)
            {
                if (item.Tag.ToString() == "none")
                {
                    RecordMicAudio = false;
                }
                else if (item.Tag.ToString() == "enable-system-audio")
                {
                    if (_ParentWindow.IsNativeRecording || RecordSystemAudio)
                    {
                        RecordSystemAudio = !RecordSystemAudio;
                        ToggleSystemAudioContextMenu(RecordSystemAudio);
                        return;
                    }
                    _ParentWindow.ExitClick();
                    SYVAVOManager.Shared.UIMessageHandler(new JSMessage(JSMessageNames.UIShowControl, SYVAVOControlNames.UIControlPreference));
                    return;
                }
                else
                {
                    SelectedAudioSource = item.Tag.ToString();
                    RecordMicAudio = true;
                }
                SelectedAudioSource = item.Tag.ToString();
                AudioCMenuResetSelections();
            }
        }
        /// <summary>
        /// Only applies outside audio mode. With no cameras the webcam is turned off and the source
        /// set to "none". A "none" source is left as is. A selected camera that has vanished is
        /// replaced by the first device, and the webcam is turned on if it was off. For example,
        /// "Cam B" with devices [Cam A] becomes "Cam A".
        /// </summary>
        private void EnsureWebcamStateForAvailableDevices()
        {
            if (CaptureTypeIndex == 2)
                return;

            if (VideoDevices == null || VideoDevices.Count == 0)
            {
                if (RecordWebCam)
                {
                    RecordWebCam = false;
                    WebCamToggle();
                }
                if (SelectedWebCamSource != "none")
                {
                    SelectedWebCamSource = "none";
                }
                return;
            }

            if (SelectedWebCamSource == "none")
            {
                return;
            }

            bool selectedExists = false;
            foreach (var device in VideoDevices)
            {
                if (SelectedWebCamSource == device.Name)
                {
                    selectedExists = true;
                    break;
                }
            }

            if (!selectedExists)
            {
                SelectedWebCamSource = VideoDevices[0].Name;

                if (!RecordWebCam)
                {
                    RecordWebCam = true;
                    WebCamToggle();
                }
            }
        }
        private void WebCamCMenuResetSelections()
        {
        }

        private void AudioCMenuResetSelections()
        {
        }
        private void AudioCMenuResetOptions()
        {
        }
        /// <summary>
        /// Not used in GIF mode. Any running watcher is stopped before a new one starts, so at most
        /// one callback stream feeds AudioLevel. No watcher starts for "" or "none".
        /// </summary>
        private void StartWatchingMic()
        {
            if (CaptureTypeIndex == 1)
            {
                return;
            }
            AudioControllerObj?.StopWatchingMic();
            if (!SelectedAudioSource.Equals("") && !SelectedAudioSource.Equals("none"))
            {
                AudioControllerObj?.StartWatchingMic(SelectedAudioSource, MicLevelCallBack);
            }
        }
        private void StopWatchingMic()
        {
            if (CaptureTypeIndex == 1)
            {
                return;
            }
            AudioControllerObj?.StopWatchingMic();
        }
        /// <summary>
        /// Posts the update through the window's Dispatcher, so the dependency property is set on
        /// its own thread whichever thread calls back. The percentage is scaled to 0–10 by rounding
        /// up: 0 gives 0, 1 gives 1, 45 gives 5 and 100 gives 10.
        /// </summary>
        private int MicLevelCallBack(int levelPercentage)
        {
            this.Dispatcher.BeginInvoke(new Action(() => AudioLevel = (int)Math.Ceiling((decimal)levelPercentage / 10)));
            return levelPercentage;
        }
        private void CaptureMouseClicksCMenuResetSelections()
        {

        }

        /// <summary>
        /// Static callback for TimeCountDownProperty that writes the formatted countdown into
        /// TimerLabel.
        /// </summary>
        private static void OnTimeCountDownChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var window = d as ScreencastToolbox;
            if (window != null)
            {
                window.TimerLabel.Content = window.TimeCountDownFormatted;
            }
        }

        /// <summary>
        /// Runs only for full-screen screen capture (index 0) as it stands at call time. Each
        /// second it switches Topmost off and on, which re-inserts the window at the top of the
        /// topmost windows.
        /// </summary>
        private void BringToFront()
        {
            if (CaptureTypeIndex != 0 || !FullScreen)
                return;
            //Setting Toolbar Timer
            BringToFrontTimer.Tick += delegate
            {
                this.Topmost = false;
                this.Topmost = true;
            };

            BringToFrontTimer.Interval = new TimeSpan(0, 0, 0, 0, 1000);
            BringToFrontTimer.Start();
        }

        /// <summary>
        /// Last position applied by MoveButtonsByPosition. Before that it holds LEFT, the enum's
        /// first value.
        /// </summary>
        private ButtonsPosition _currentPosition;
        private void WebCamStyleCMenuResetSelections(string selectedStyle = "")
        {
        }
    }
}
