/*
 * Implements a floating toolbox window for a screencast overlay: it positions itself beside the
 * capture mask of its parent ScreencastWindow, mirrors and forwards recording options, and turns
 * button clicks into calls on that parent. Most option properties read from the parent, and their
 * setters write back to it, so the parent stays the single source of those settings. Microphone
 * and webcam context menus are built from device lists and rebuilt when Windows reports a device
 * arrival or removal. Device messages start a one-second timer, and its tick reloads the lists and
 * rebuilds both menus. Placement is recomputed through ChangeNotificaiton whenever the parent
 * reports a resize.
 */
using AForge.Video.DirectShow;
using Dalriria.Core.Helpers;
using Dalriria.Core.Helpers.ScreenCapture;
using Dalriria.Core.Utils;
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;

namespace Dalriria.UI
{
  /// <summary>
  /// Interaction logic for ScreencastToolboxPartialWindow.xaml
  /// </summary>
  public partial class ScreencastToolboxPartialWindow : Window
  {
    /// <summary>
    /// Public, unlike the other registered properties; it defaults to APPREADY until
    /// ChangeNotificaiton copies the parent's state into it.
    /// </summary>
    public static readonly DependencyProperty AppStateProperty = DependencyProperty.Register(nameof(AppState), typeof(JSApplicationState), typeof(ScreencastToolboxPartialWindow), new UIPropertyMetadata(JSApplicationState.APPREADY));

    private static readonly DependencyProperty CaptureButtonDockingPositionProperty =
  DependencyProperty.Register(nameof(CaptureButtonDockingPosition),
    typeof(Dock),
    typeof(ScreencastToolboxPartialWindow),
    new FrameworkPropertyMetadata(Dock.Left));

    private static readonly DependencyProperty OtherButtonsDockingPositionProperty =
    DependencyProperty.Register(nameof(OtherButtonsDockingPosition),
      typeof(Dock),
      typeof(ScreencastToolboxPartialWindow),
      new FrameworkPropertyMetadata(Dock.Right));

    private static readonly DependencyProperty HorizontalAlignmentOfButtonsProperty =
DependencyProperty.Register(nameof(HorizontalAlignmentOfButtons),
typeof(HorizontalAlignment),
typeof(ScreencastToolboxPartialWindow),
new FrameworkPropertyMetadata(HorizontalAlignment.Center));

    private static readonly DependencyProperty OrientationOfDrawToolsProperty =
      DependencyProperty.Register(nameof(OrientationOfDrawTools),
        typeof(Orientation),
        typeof(ScreencastToolboxPartialWindow),
        new FrameworkPropertyMetadata(Orientation.Horizontal));

    private static readonly DependencyProperty DockPanelWidthProperty = DependencyProperty.Register(nameof(DockPanelWidth),
      typeof(double),
      typeof(ScreencastToolboxPartialWindow),
      new FrameworkPropertyMetadata(0.0));

    private static readonly DependencyProperty DockPanelHeightProperty = DependencyProperty.Register(nameof(DockPanelHeight),
      typeof(double),
      typeof(ScreencastToolboxPartialWindow),
      new FrameworkPropertyMetadata(0.0));

    private static readonly DependencyProperty DockPanelVisibilityProperty = DependencyProperty.Register(nameof(DockPanelVisibility),
      typeof(Visibility),
      typeof(ScreencastToolboxPartialWindow),
      new FrameworkPropertyMetadata(Visibility.Visible));

    /// <summary>
    /// Defaults to 30 seconds; LoadSettings and ChangeNotificaiton replace it with the parent's
    /// countdown.
    /// </summary>
    private static readonly DependencyProperty TimeCountDownProperty = DependencyProperty.Register(nameof(TimeCountDown),
       typeof(TimeSpan),
       typeof(ScreencastToolboxPartialWindow),
       new UIPropertyMetadata(new TimeSpan(0, 0, 30)));

    private static readonly DependencyProperty CaptureTypeIndexProperty = DependencyProperty.Register(nameof(CaptureTypeIndex),
      typeof(int),
      typeof(ScreencastToolboxPartialWindow),
      new FrameworkPropertyMetadata(0));

    private static readonly DependencyProperty CaptureMouseClicksProperty = DependencyProperty.Register(nameof(CaptureMouseClicks),
      typeof(bool),
      typeof(ScreencastToolboxPartialWindow),
      new UIPropertyMetadata(false));

    private static readonly DependencyProperty DrawModeProperty = DependencyProperty.Register(nameof(DrawMode),
      typeof(bool),
      typeof(ScreencastToolboxPartialWindow),
      new UIPropertyMetadata(false));

    private static readonly DependencyProperty RecordWebCamProperty = DependencyProperty.Register(nameof(RecordWebCam),
  typeof(bool),
  typeof(ScreencastToolboxPartialWindow),
  new UIPropertyMetadata(false));

    private static readonly DependencyProperty RecordAudioProperty = DependencyProperty.Register(nameof(RecordAudio),
      typeof(bool),
      typeof(ScreencastToolboxPartialWindow),
      new UIPropertyMetadata(false));

    /// <summary>
    /// Standard Win32 device-change message and the two wParam codes for a device arriving and a
    /// removal completing.
    /// </summary>
    private const int WM_DEVICECHANGE = 0x0219;
    private const int DBT_DEVICEARRIVAL = 0x8000;
    private const int DBT_DEVICEREMOVECOMPLETE = 0x8004;

    /// <summary>
    /// Minimum sizes of the toolbar: 540 by 40 when laid out horizontally above or below the mask,
    /// 150 by 350 when laid out vertically beside it.
    /// </summary>
    private double DockPanelHorizontalMinWidth = 540;
    private double DockPanelVerticalMinWidth = 150;
    private double DockPanelHorizontalMinHeight = 40;
    private double DockPanelVerticalMinHeight = 350;
    /// <summary>
    /// Spacing in pixels between the mask edge and the toolbar.
    /// </summary>
    private int GAP = 10;

    private HwndSource windowHwndSource = null;
    private DispatcherTimer DeviceCheckTimer = null;
    /// <summary>
    /// Backing field for HasDevicesChanged; set it only through the property so the timer starts
    /// and stops with it.
    /// </summary>
    private bool _HasDevicesChanged = false;

    /// <summary>
    /// Adds the origin of the parent's screen bounds to the mask offset, giving a desktop
    /// coordinate usable for this window's Left; the setter discards writes.
    /// </summary>
    public double MaskX
    {
      get { return _ParentWindow.MaskX + _ParentWindow.Screen.Bounds.Left; }
      set { }
    }

    /// <summary>
    /// Same conversion as MaskX for the vertical axis, giving a value usable for this window's Top.
    /// </summary>
    public double MaskY
    {
      get { return _ParentWindow.MaskY + _ParentWindow.Screen.Bounds.Top; }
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
    /// Reads from the parent; the setter also stores the value in the registered property so both
    /// stay in step.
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

    public bool RecordAudio
    {
      get { return _ParentWindow.RecordAudio; }
      set
      {
        SetValue(RecordAudioProperty, value);
        _ParentWindow.RecordAudio = value;
      }
    }

    public bool FlipWebCam
    {
      get { return _ParentWindow.FlipWebCam; }
      set { _ParentWindow.FlipWebCam = value; }
    }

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
    /// Set by LoadSettings to the first microphone when audio recording is on, otherwise null.
    /// </summary>
    public Mic SelectedMic { get; set; }

    /// <summary>
    /// Every option setter and forwarded click goes through this reference, so it must be assigned
    /// before any property is touched.
    /// </summary>
    public ScreencastWindow _ParentWindow;

    public ObservableCollection<FilterInfo> VideoDevices { get; set; }

    public bool DrawMode
    {
      get { return (bool)GetValue(DrawModeProperty); }
      set
      {
        SetValue(DrawModeProperty, value);
        _ParentWindow.DrawMode = value;
      }
    }

    public bool CaptureMouseClicks
    {
      get { return (bool)GetValue(CaptureMouseClicksProperty); }
      set { SetValue(CaptureMouseClicksProperty, value); }
    }

    public int CaptureTypeIndex
    {
      get { return (int)GetValue(CaptureTypeIndexProperty); }
      set { SetValue(CaptureTypeIndexProperty, value); }
    }

    public ObservableCollection<string> CaptureTypes { get; set; } = new ObservableCollection<string>();
    public Collection<Mic> Mics { get; set; } = new Collection<Mic>();

    /// <summary>
    /// Pass-through to the parent's countdown, read by ChangeNotificaiton when a timer update
    /// arrives.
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
    /// Also sets the window Width, so the window is always sized to the toolbar panel.
    /// </summary>
    public double DockPanelWidth
    {
      get { return (double)GetValue(DockPanelWidthProperty); }
      set
      {
        SetValue(DockPanelWidthProperty, value);
        Width = value;
      }
    }

    /// <summary>
    /// Also sets the window Height, for the same reason as DockPanelWidth.
    /// </summary>
    public double DockPanelHeight
    {
      get { return (double)GetValue(DockPanelHeightProperty); }
      set
      {
        SetValue(DockPanelHeightProperty, value);
        Height = value;
      }
    }

    /// <summary>
    /// Also sets the window's own Visibility, so collapsing the panel hides the whole toolbox
    /// window.
    /// </summary>
    public Visibility DockPanelVisibility
    {
      get { return (Visibility)GetValue(DockPanelVisibilityProperty); }
      set
      {
        SetValue(DockPanelVisibilityProperty, value);
        Visibility = value;
      }
    }

    public Dock CaptureButtonDockingPosition
    {
      get { return (Dock)GetValue(CaptureButtonDockingPositionProperty); }
      set { SetValue(CaptureButtonDockingPositionProperty, value); }
    }

    public Dock OtherButtonsDockingPosition
    {
      get { return (Dock)GetValue(OtherButtonsDockingPositionProperty); }
      set { SetValue(OtherButtonsDockingPositionProperty, value); }
    }

    public HorizontalAlignment HorizontalAlignmentOfButtons
    {
      get { return (HorizontalAlignment)GetValue(HorizontalAlignmentOfButtonsProperty); }
      set { SetValue(HorizontalAlignmentOfButtonsProperty, value); }
    }

    public Orientation OrientationOfDrawTools
    {
      get { return (Orientation)GetValue(OrientationOfDrawToolsProperty); }
      set { SetValue(OrientationOfDrawToolsProperty, value); }
    }

    public JSApplicationState ScreencastAppState
    {
      get { return _ParentWindow.AppState; }
      set { }
    }

    public JSApplicationState AppState
    {
      get { return (JSApplicationState)GetValue(AppStateProperty); }
      set { SetValue(AppStateProperty, value); }
    }

    /// <summary>
    /// Setting true starts DeviceCheckTimer and setting false stops it; DeviceCheckTimer must
    /// already exist, which InitDeviceCheckTimer ensures in Window_Loaded.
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

    /// <summary>
    /// Where the toolbar sits relative to the mask; HIDDEN is chosen when no side has room.
    /// </summary>
    private enum ButtonsPosition
    {
      LEFT = 0,
      TOP = 1,
      RIGHT = 2,
      BOTTOM = 3,
      HIDDEN = 4
    }

    /// <summary>
    /// The parent is stored first because the properties and handlers all read it, and the device
    /// lists are loaded before SetupContextMenu because the menus are built from them; settings and
    /// placement wait until Window_Loaded.
    /// </summary>
    public ScreencastToolboxPartialWindow(ScreencastWindow ParentWindow, int CaptureType = 0)
    {
      Owner = _ParentWindow = ParentWindow;
      DockPanelVisibility = Visibility.Visible;
      InitializeComponent();
      InitCaptureTypes();

      Mics = new AudioController().Mics;
      VideoDevices = new WebCamController().VideoDevices;

      SetupContextMenu();

      CaptureTypeIndex = CaptureType;
      KeyDown += Window_KeyDown;
      Loaded += Window_Loaded;
      Closing += Window_Closing;
    }

    /// <summary>
    /// Redirects ownership and every later forwarded call to another ScreencastWindow.
    /// </summary>
    public void SwitchOwner(ScreencastWindow ParentWindow)
    {
      Owner = _ParentWindow = ParentWindow;
    }

    /// <summary>
    /// Clears both open flags before building the menus so the first click on each dropdown button
    /// opens it.
    /// </summary>
    private void SetupContextMenu()
    {
      audioDeviceDDOpened = false;
      webcamDDOpened = false;

      SetupAudioDevicesContextMenu();
      SetupWebcamContextMenu();
    }

    /// <summary>
    /// Builds one item per microphone tagged with its ProductId plus a "None" item tagged "none",
    /// or a single disabled placeholder when there are no microphones. When refreshing, the old
    /// menu's handlers are detached and it is closed with the open flag cleared, so the next click
    /// opens the new menu instead of trying to close a stale one.
    /// </summary>
    private void SetupAudioDevicesContextMenu(bool isRefreshing = false)
    {
      ContextMenu cm = new ContextMenu();
      foreach (Mic mic in Mics)
      {
        MenuItem tmpMI = new MenuItem
        {
          Header = mic.ProductName,
          Tag = mic.ProductId
        };
        tmpMI.Click += AudioCMenuItem_Click;
        cm.Items.Add(tmpMI);
      }

      if (cm.Items.Count > 0)
      {
        MenuItem tmpMI = new MenuItem
        {
          Header = "None",
          Tag = "none"
        };
        tmpMI.Click += AudioCMenuItem_Click;
        cm.Items.Add(tmpMI);
      }
      else
      {
        MenuItem tmpMI = new MenuItem
        {
          Header = "No microphone detected",
          Tag = "",
          IsEnabled = false
        };
        cm.Items.Add(tmpMI);
      }

      if (isRefreshing)
      {
        btnAudioListing.ContextMenu.Opened -= AudioDeviceDD_OnOpened;
        btnAudioListing.ContextMenu.Closed -= AudioDeviceDD_OnClosed;
        btnAudioListing.ContextMenu.IsOpen = audioDeviceDDOpened = false;
      }

      cm.Opened += new RoutedEventHandler(AudioDeviceDD_OnOpened);
      cm.Closed += new RoutedEventHandler(AudioDeviceDD_OnClosed);
      btnAudioListing.ContextMenu = cm.Items.Count == 0 ? null : cm;

      // Runs after the menu is attached, since the tick marks are applied to
      // btnAudioListing.ContextMenu.
      AudioCMenuResetSelections();
    }

    /// <summary>
    /// Mirrors SetupAudioDevicesContextMenu for webcams: items are tagged with the device name, and
    /// when devices exist a "None" item, a separator and a "Flip Webcam" toggle follow them.
    /// </summary>
    private void SetupWebcamContextMenu(bool isRefreshing = false)
    {
      ContextMenu cm = new ContextMenu();
      foreach (FilterInfo d in VideoDevices)
      {
        MenuItem tmpMI = new MenuItem();
        tmpMI.Header = d.Name;
        tmpMI.Click += WebcamCMenuItem_Click;
        cm.Items.Add(tmpMI);
        tmpMI.Tag = d.Name;
      }

      if (cm.Items.Count > 0)
      {
        MenuItem tmpMI = new MenuItem
        {
          Header = "None",
          Tag = "none"
        };
        tmpMI.Click += WebcamCMenuItem_Click;
        cm.Items.Add(tmpMI);

        cm.Items.Add(new Separator());

        tmpMI = new MenuItem
        {
          Header = "Flip Webcam",
          Tag = "flip-webcam"
        };
        tmpMI.Click += WebcamCMenuItem_Click;
        cm.Items.Add(tmpMI);
      }
      else
      {
        MenuItem tmpMI = new MenuItem
        {
          Header = "No webcam detected",
          Tag = "",
          IsEnabled = false
        };
        cm.Items.Add(tmpMI);
      }

      if (isRefreshing)
      {
        btnWebcamListing.ContextMenu.Opened -= WebcamDD_OnOpened;
        btnWebcamListing.ContextMenu.Closed -= WebcamDD_OnClosed;
        btnWebcamListing.ContextMenu.IsOpen = webcamDDOpened = false;
      }

      cm.Opened += new RoutedEventHandler(WebcamDD_OnOpened);
      cm.Closed += new RoutedEventHandler(WebcamDD_OnClosed);
      btnWebcamListing.ContextMenu = cm.Items.Count == 0 ? null : cm;

      WebCamCMenuResetSelections();
    }

    /// <summary>
    /// Copies settings from the parent, places the toolbar, turns drawing off on the parent, checks
    /// the yellow color button and creates the device timer. HasDevicesChanged is cleared only
    /// after InitDeviceCheckTimer, because its setter stops the timer.
    /// </summary>
    private void Window_Loaded(object sender, RoutedEventArgs e)
    {
      LoadSettings();
      MoveButtons();
      DrawMode = false;
      YellowColor.IsChecked = true;
      InitDeviceCheckTimer();

      HasDevicesChanged = false;
    }

    /// <summary>
    /// The window handle exists only from this point, so the message hook for device notifications
    /// is added here rather than in the constructor.
    /// </summary>
    protected override void OnSourceInitialized(EventArgs e)
    {
      base.OnSourceInitialized(e);

      windowHwndSource = HwndSource.FromHwnd(new WindowInteropHelper(this).Handle);

      if (windowHwndSource != null)
      {
        var windowHandle = windowHwndSource.Handle;
        windowHwndSource.AddHook(DeviceNotificationHandler);
        DeviceNotification.RegisterDeviceNotification(windowHandle, false);
      }
    }

    /// <summary>
    /// Detaches the handlers attached in the constructor and removes the device hook and
    /// registration added in OnSourceInitialized.
    /// </summary>
    private void Window_Closing(object sender, CancelEventArgs e)
    {
      KeyDown -= Window_KeyDown;
      Loaded -= Window_Loaded;
      Closing -= Window_Closing;

      if (windowHwndSource != null)
      {
        windowHwndSource.RemoveHook(DeviceNotificationHandler);
        DeviceNotification.UnregisterDeviceNotification();
      }
    }

    /// <summary>
    /// Forwards keystrokes to the parent so its shortcuts still work while the toolbox has focus.
    /// </summary>
    private void Window_KeyDown(object sender, KeyEventArgs e)
    {
      _ParentWindow.Child_Window_KeyDown(sender, e);
    }

    /// <summary>
    /// The order matters: index 0 is Video and index 1 is GIF, which CaptureType_Changed relies on.
    /// </summary>
    private void InitCaptureTypes()
    {
      CaptureTypes.Add("Video");
      CaptureTypes.Add("GIF");
    }

    /// <summary>
    /// Assigning through the setters writes the same values back to the parent but also fills the
    /// registered properties. If audio recording is on, the first microphone is chosen, and with no
    /// microphones audio recording is switched off.
    /// </summary>
    private void LoadSettings()
    {
      RecordWebCam = _ParentWindow.RecordWebCam;
      RecordAudio = _ParentWindow.RecordAudio;

      SelectedAudioSource = _ParentWindow.SelectedAudioSource;
      CaptureMouseClicks = _ParentWindow.CaptureMouseClicks;

      SelectedWebCamSource = _ParentWindow.SelectedWebCamSource;
      RecordWebCam = _ParentWindow.RecordWebCam;
      FlipWebCam = _ParentWindow.FlipWebCam;

      TimeCountDown = _ParentWindow.TimeCountDown;

      SelectedMic = null;
      if (RecordAudio)
      {
        SelectedMic = Mics.Count > 0 ? Mics[0] : null;
        if (SelectedMic == null)
        {
          RecordAudio = false;
        }
      }
    }

    private void ExitClick(object sender, RoutedEventArgs e)
    {
      _ParentWindow.ExitClick(sender, e);
    }

    private void PauseClick(object sender, RoutedEventArgs e)
    {
      AppCenterHelper.TrackEvent(AppCenterHelper.TrackEventTypes.CAPTURE_PAUSE,
        AppCenterHelper.EventState.TOOLBOX);
      _ParentWindow.PauseClick(sender, e);
    }

    /// <summary>
    /// Sends the audio, click capture and webcam states as tracking events before forwarding the
    /// click to the parent.
    /// </summary>
    private void RecordClick(object sender, RoutedEventArgs e)
    {
      AppCenterHelper.TrackEvent(AppCenterHelper.TrackEventTypes.CAPTURE_AUDIO_STATUS,
        RecordAudio ? AppCenterHelper.EventState.ON : AppCenterHelper.EventState.OFF);
      AppCenterHelper.TrackEvent(AppCenterHelper.TrackEventTypes.CAPTURE_CLICK_STATUS,
        CaptureMouseClicks ? AppCenterHelper.EventState.ON : AppCenterHelper.EventState.OFF);
      AppCenterHelper.TrackEvent(AppCenterHelper.TrackEventTypes.CAPTURE_WEBCAM_STATUS,
        RecordWebCam ? AppCenterHelper.EventState.ON : AppCenterHelper.EventState.OFF);

      _ParentWindow.RecordClick(sender, e);
    }

    /// <summary>
    /// Reuses DrawClick with null arguments, so a programmatic toggle also sends the annotation
    /// tracking event.
    /// </summary>
    public void ToggleDrawMode()
    {
      DrawClick(null, null);
    }

    private void DrawClick(object sender, RoutedEventArgs e)
    {
      AppCenterHelper.TrackEvent(AppCenterHelper.TrackEventTypes.ANNOTATIONS,
        AppCenterHelper.EventState.TOOLBOX);
      DrawMode = !DrawMode;
    }

    /// <summary>
    /// Opens the pricing page through WebAPI and then closes the parent window.
    /// </summary>
    private void Label_MouseDown(object sender, MouseButtonEventArgs e)
    {
      WebAPI.RedirectToURLWithToken(WebUrls.URL_PRICING);
      _ParentWindow.Close();
    }

    private void WebCamToggle()
    {
      _ParentWindow.WebCamToggle(false);
    }

    private void CaptureMouseClicksToggle(object sender, RoutedEventArgs e)
    {
      _ParentWindow.CaptureMouseClicks = CaptureMouseClicks;
    }

    /// <summary>
    /// Parses the radio button's Content text as a color name; if the cast or conversion fails for
    /// any reason the parent falls back to yellow.
    /// </summary>
    private void Color_Checked(object sender, RoutedEventArgs e)
    {
      try
      {
        RadioButton rb = (RadioButton)sender;
        SolidColorBrush getColor = (SolidColorBrush)new BrushConverter().ConvertFrom(rb.Content.ToString());
        _ParentWindow.DrawColor = getColor;
      }
      catch
      {
        _ParentWindow.DrawColor = (SolidColorBrush)new BrushConverter().ConvertFrom(Colors.Yellow);
      }
    }

    /// <summary>
    /// Passes true to the parent's WebCamToggle only for index 1, which is GIF by the order set in
    /// InitCaptureTypes.
    /// </summary>
    private void CaptureType_Changed(object sender, SelectionChangedEventArgs e)
    {
      _ParentWindow.CaptureTypeIndex = CaptureTypeIndex;
      if (CaptureTypeIndex == 1)
      {
        _ParentWindow.WebCamToggle(true);
      }
      else
      {
        _ParentWindow.WebCamToggle(false);
      }
    }

    /// <summary>
    /// For BOTTOM and TOP the bar is at least 540 wide, centred on the mask and clamped to the
    /// parent's horizontal extent. Example: MaskX 200, MaskWidth 300 gives width 540 and Left 200 -
    /// (540 - 300) / 2 = 80. For LEFT and RIGHT the bar is 150 wide, top-aligned with the mask and
    /// at least 350 high.
    /// </summary>
    private void MoveButtonsByPosition(ButtonsPosition position)
    {
      if (position == ButtonsPosition.BOTTOM)
      {
        Top = MaskY + MaskHeight + GAP;
      }
      else if (position == ButtonsPosition.TOP)
      {
        // Places the 40-pixel bar 10 pixels above the mask.
        Top = MaskY - DockPanelHorizontalMinHeight - GAP;
      }
      else if (position == ButtonsPosition.LEFT)
      {
        // Places the 150-pixel-wide column 10 pixels to the left of the mask, with buttons aligned
        // toward the mask.
        Left = MaskX - GAP - DockPanelVerticalMinWidth;

        HorizontalAlignmentOfButtons = HorizontalAlignment.Right;
        OrientationOfDrawTools = Orientation.Vertical;
      }
      else if (position == ButtonsPosition.RIGHT)
      {
        Left = MaskX + MaskWidth + GAP;

        HorizontalAlignmentOfButtons = HorizontalAlignment.Left;
        OrientationOfDrawTools = Orientation.Vertical;
      }
      if (position == ButtonsPosition.BOTTOM || position == ButtonsPosition.TOP)
      {
        DockPanelWidth = MaskWidth > DockPanelHorizontalMinWidth ? MaskWidth : DockPanelHorizontalMinWidth;
        DockPanelHeight = DockPanelHorizontalMinHeight;
        CaptureButtonDockingPosition = Dock.Left;
        OtherButtonsDockingPosition = Dock.Right;

        HorizontalAlignmentOfButtons = HorizontalAlignment.Center;
        OrientationOfDrawTools = Orientation.Horizontal;
        Left = MaskX - ((DockPanelWidth - MaskWidth) / 2.0);

        // Keeps the bar from starting left of the parent's screen.
        if (Left < _ParentWindow.Screen.Bounds.Left)
        {
          Left = _ParentWindow.Screen.Bounds.Left;
        }

        // Keeps the bar's right edge inside the parent window; this runs after the left clamp, so
        // it wins when the bar is wider than the space.
        if (Left + DockPanelWidth > _ParentWindow.Left + _ParentWindow.ActualWidth)
        {
          Left = _ParentWindow.Left + _ParentWindow.ActualWidth - DockPanelWidth;
        }

        Left -= 1;
        Left += 1;
      }
      else
      {
        // HIDDEN also reaches this branch, so it receives the vertical sizes before being
        // collapsed below.
        Top = MaskY;
        DockPanelWidth = DockPanelVerticalMinWidth;
        DockPanelHeight = MaskHeight < DockPanelVerticalMinHeight ? DockPanelVerticalMinHeight : MaskHeight;
        CaptureButtonDockingPosition = Dock.Top;
        OtherButtonsDockingPosition = Dock.Bottom;
      }

      if (position == ButtonsPosition.HIDDEN)
      {
        DockPanelVisibility = Visibility.Collapsed;
      }
      else
      {
        DockPanelVisibility = Visibility.Visible;
      }
    }

    /// <summary>
    /// Chooses a side using mask coordinates relative to the parent. A mask wider than 540 or
    /// shorter than 350 prefers a horizontal bar, trying below, above, left and right in turn; a
    /// narrow tall mask only tries right then left. Example: ActualHeight 1080, MaskY 100,
    /// MaskHeight 400, MaskWidth 800 gives 40 + 10 + 100 + 400 = 550 &lt; 1080, so BOTTOM.
    /// </summary>
    private void MoveButtons()
    {
      ButtonsPosition Position;
      if (MaskWidth > DockPanelHorizontalMinWidth || MaskHeight < DockPanelVerticalMinHeight)
      {
        if (DockPanelHorizontalMinHeight + GAP + _ParentWindow.MaskY + MaskHeight < _ParentWindow.ActualHeight)
        {
          Position = ButtonsPosition.BOTTOM;
        }
        else if (DockPanelHorizontalMinHeight + GAP < _ParentWindow.MaskY)
        {
          Position = ButtonsPosition.TOP;
        }
        else if (DockPanelVerticalMinWidth + GAP < _ParentWindow.MaskX)
        {
          Position = ButtonsPosition.LEFT;
        }
        else if (DockPanelVerticalMinWidth + GAP + _ParentWindow.MaskX + MaskWidth < _ParentWindow.ActualWidth)
        {
          Position = ButtonsPosition.RIGHT;
        }
        else
        {
          Position = ButtonsPosition.HIDDEN;
        }
      }
      else
      {
        if (DockPanelVerticalMinWidth + GAP + _ParentWindow.MaskX + MaskWidth < _ParentWindow.ActualWidth)
        {
          Position = ButtonsPosition.RIGHT;
        }
        else if (DockPanelVerticalMinWidth + GAP < _ParentWindow.MaskX)
        {
          Position = ButtonsPosition.LEFT;
        }
        else
        {
          Position = ButtonsPosition.HIDDEN;
        }
      }

      MoveButtonsByPosition(Position);

      // Runs after placement, so in fullscreen mode the window ends collapsed regardless of the
      // chosen side.
      Visibility = _ParentWindow.FullscreenMode ? Visibility.Collapsed : Visibility.Visible;
      InvalidateVisual();
    }

    private void SetFullscreenCapture(object sender, RoutedEventArgs e)
    {
      AppCenterHelper.TrackEvent(AppCenterHelper.TrackEventTypes.CAPTURE_FULLSCREEN,
        AppCenterHelper.EventState.TOOLBOX);
      _ParentWindow.SetFullscreenCapture(sender, e);
    }

    /// <summary>
    /// Each flag selects one refresh: re-placing the toolbar, copying the parent's countdown, or
    /// copying the parent's application state; any combination can be requested in one call.
    /// </summary>
    public void ChangeNotificaiton(bool IsResized = false, bool TimerUpdate = false, bool AppStateUpdate = false)
    {
      if (IsResized)
      {
        MoveButtons();
      }
      if (TimerUpdate)
      {
        TimeCountDown = ScreencastTimeCountDown;
      }
      if (AppStateUpdate)
      {
        AppState = ScreencastAppState;
      }
    }

    /// <summary>
    /// Tracks whether the webcam menu is open, kept current by its Opened and Closed handlers, so a
    /// click on the open dropdown closes it.
    /// </summary>
    private bool webcamDDOpened;
    /// <summary>
    /// Toggles the sender's menu: closes it if open, otherwise anchors it below the button and
    /// opens it. Marking the event handled stops it from routing further.
    /// </summary>
    private void WebcamDeviceDD_Click(object sender, RoutedEventArgs e)
    {
      if (webcamDDOpened)
      {
        (sender as Button).ContextMenu.IsOpen = false;
        e.Handled = true;
        return;
      }

      (sender as Button).ContextMenu.IsEnabled = true;
      (sender as Button).ContextMenu.PlacementTarget = (sender as Button);
      (sender as Button).ContextMenu.Placement = PlacementMode.Bottom;
      (sender as Button).ContextMenu.IsOpen = true;
      e.Handled = true;
    }

    private void WebcamDD_OnOpened(object sender, RoutedEventArgs e)
    {
      webcamDDOpened = true;
    }

    private void WebcamDD_OnClosed(object sender, RoutedEventArgs e)
    {
      webcamDDOpened = false;
    }

    private void WebcamDD_Click(object sender, RoutedEventArgs e)
    {
      if (webcamDDOpened)
      {
        (sender as Button).ContextMenu.IsOpen = false;
        e.Handled = true;
        return;
      }

      (sender as Button).ContextMenu.IsEnabled = true;
      (sender as Button).ContextMenu.PlacementTarget = (sender as Button);
      (sender as Button).ContextMenu.Placement = PlacementMode.Bottom;
      (sender as Button).ContextMenu.IsOpen = true;
      e.Handled = true;
    }

    /// <summary>
    /// "none" clears the webcam source and turns webcam recording off, "flip-webcam" toggles
    /// mirroring, and any other tag selects that device and turns recording on. Choosing the
    /// already selected device returns early, skipping the parent toggle and the tick refresh.
    /// </summary>
    private void WebcamCMenuItem_Click(object sender, RoutedEventArgs e)
    {
      MenuItem mi = sender as MenuItem;
      if (mi != null)
      {
        if (mi.Tag.ToString() == "none")
        {
          SelectedWebCamSource = "none";
          RecordWebCam = false;
          WebCamToggle();
        }
        else if (mi.Tag.ToString() == "flip-webcam")
        {
          FlipWebCam = !FlipWebCam;
        }
        else
        {
          if (mi.Tag.ToString().Equals(SelectedWebCamSource))
          {
            return;
          }

          SelectedWebCamSource = mi.Tag.ToString();
          RecordWebCam = true;
          WebCamToggle();
        }
        WebCamCMenuResetSelections();
      }
    }

    /// <summary>
    /// Open state of the microphone menu, used like webcamDDOpened.
    /// </summary>
    private bool audioDeviceDDOpened;
    private void AudioDeviceDD_OnOpened(object sender, RoutedEventArgs e)
    {
      audioDeviceDDOpened = true;
    }

    private void AudioDeviceDD_OnClosed(object sender, RoutedEventArgs e)
    {
      audioDeviceDDOpened = false;
    }

    private void AudioDeviceDD_Click(object sender, RoutedEventArgs e)
    {
      if (audioDeviceDDOpened)
      {
        (sender as Button).ContextMenu.IsOpen = false;
        e.Handled = true;
        return;
      }

      (sender as Button).ContextMenu.IsEnabled = true;
      (sender as Button).ContextMenu.PlacementTarget = (sender as Button);
      (sender as Button).ContextMenu.Placement = PlacementMode.Bottom;
      (sender as Button).ContextMenu.IsOpen = true;
      e.Handled = true;
    }

    /// <summary>
    /// Both branches end with SelectedAudioSource set to the clicked tag, so choosing "None" stores
    /// "none" and choosing a microphone stores its ProductId.
    /// </summary>
    private void AudioCMenuItem_Click(object sender, RoutedEventArgs e)
    {
      MenuItem mi = sender as MenuItem;
      if (mi != null)
      {
        if (mi.Tag.ToString() == "none")
        {
          RecordAudio = false;
        }
        else
        {
          SelectedAudioSource = mi.Tag.ToString();
          RecordAudio = true;
        }

        SelectedAudioSource = mi.Tag.ToString();
        AudioCMenuResetSelections();
      }
    }

    /// <summary>
    /// Removes every tick and bold weight so the reset methods can mark only the current choices; a
    /// null menu is ignored.
    /// </summary>
    private void CMenuClearSelections(ContextMenu cm)
    {
      if (cm == null)
      {
        return;
      }

      foreach (object d in cm.Items)
      {
        if (!(d is Separator))
        {
          (d as MenuItem).Icon = null;
          (d as MenuItem).FontWeight = FontWeights.Normal;
        }
      }
    }

    /// <summary>
    /// If the stored webcam is no longer connected and is not "none", the first device is selected
    /// instead; with no devices the source becomes "none" and webcam recording is turned off.
    /// Example: stored "Cam A" unplugged, devices ["Cam B"], gives "Cam B" with RecordWebCam
    /// unchanged. Ticks then go on the matching device, on "None" when not recording, and on "Flip
    /// Webcam" when flipping is on.
    /// </summary>
    private void WebCamCMenuResetSelections()
    {
      CMenuClearSelections(btnWebcamListing.ContextMenu);

      bool hasSelectedWebcam = false;
      foreach (FilterInfo d in VideoDevices)
      {
        if (SelectedWebCamSource.Equals(d.Name))
        {
          hasSelectedWebcam = true;
        }
      }

      if (!hasSelectedWebcam && SelectedWebCamSource != "none" && VideoDevices.Count > 0)
      {
        SelectedWebCamSource = VideoDevices[0].Name;
      }
      else if (!hasSelectedWebcam)
      {
        SelectedWebCamSource = "none";
        RecordWebCam = false;
      }

      foreach (object d in btnWebcamListing.ContextMenu.Items)
      {
        if (!(d is Separator))
        {
          if ((d as MenuItem).Tag.ToString().Equals(SelectedWebCamSource)
            || ((d as MenuItem).Tag.ToString().Equals("none") && !RecordWebCam)
            || ((d as MenuItem).Tag.ToString().Equals("flip-webcam") && FlipWebCam)
            )
          {
            (d as MenuItem).Icon = new Image
            {
              Source = new BitmapImage(new Uri("pack://application:,,,/Dalriria.UI;component/Resources/Icons/Screencast/tick@2x.png"))
            };
            (d as MenuItem).FontWeight = FontWeights.SemiBold;
          }
        }
      }
    }

    /// <summary>
    /// Same fallback as WebCamCMenuResetSelections, matched on microphone ProductId: a missing
    /// source switches to the first microphone, and with no microphones the source becomes "none"
    /// and audio recording is turned off.
    /// </summary>
    private void AudioCMenuResetSelections()
    {
      CMenuClearSelections(btnAudioListing.ContextMenu);

      bool hasSelectedAudioSource = false;
      foreach (Mic d in Mics)
      {
        if (SelectedAudioSource.Equals(d.ProductId))
        {
          hasSelectedAudioSource = true;
        }
      }

      if (!hasSelectedAudioSource && SelectedAudioSource != "none" && Mics.Count > 0)
      {
        SelectedAudioSource = Mics[0].ProductId;
      }
      else if (!hasSelectedAudioSource)
      {
        SelectedAudioSource = "none";
        RecordAudio = false;
      }

      foreach (object d in btnAudioListing.ContextMenu.Items)
      {
        hasSelectedAudioSource = ((d as MenuItem).Tag.ToString().Equals(SelectedAudioSource));
        if (!(d is Separator))
        {
          if ((d as MenuItem).Tag.ToString().Equals(SelectedAudioSource)
            || ((d as MenuItem).Tag.ToString().Equals("none") && !RecordAudio))
          {
            (d as MenuItem).Icon = new Image
            {
              Source = new BitmapImage(new Uri("pack://application:,,,/Dalriria.UI;component/Resources/Icons/Screencast/tick@2x.png"))
            };
            (d as MenuItem).FontWeight = FontWeights.SemiBold;
          }
        }
      }
    }

    /// <summary>
    /// Created stopped with a one-second interval; device messages start it through
    /// HasDevicesChanged.
    /// </summary>
    public void InitDeviceCheckTimer()
    {
      DeviceCheckTimer = new DispatcherTimer();
      DeviceCheckTimer.Tick += DeviceCheckTimer_Tick;
      DeviceCheckTimer.Interval = new TimeSpan(0, 0, 0, 1);
      DeviceCheckTimer.Stop();
    }

    /// <summary>
    /// Clearing the flag first stops the timer, so the lists are reloaded once per tick and not
    /// again until another device message arrives. Both menus are then rebuilt with isRefreshing so
    /// the old menus are closed and detached.
    /// </summary>
    private void DeviceCheckTimer_Tick(object sender, EventArgs e)
    {
      HasDevicesChanged = false;
      Console.WriteLine("Check for new devices");

      Mics = new AudioController().Mics;
      VideoDevices = new WebCamController().VideoDevices;

      SetupAudioDevicesContextMenu(isRefreshing: true);
      SetupWebcamContextMenu(isRefreshing: true);
    }

    /// <summary>
    /// Window procedure hook: a device arrival or completed removal sets HasDevicesChanged, which
    /// starts the refresh timer. The message is always left unhandled and zero is returned, so
    /// normal processing continues.
    /// </summary>
    private IntPtr DeviceNotificationHandler(IntPtr hwnd, int msg, IntPtr wparam, IntPtr lparam, ref bool handled)
    {
      switch (msg)
      {
        case WM_DEVICECHANGE:
          int wpInt = (int)wparam;
          switch (wpInt)
          {
            case DBT_DEVICEREMOVECOMPLETE:
              HasDevicesChanged = true;
              break;

            case DBT_DEVICEARRIVAL:
              HasDevicesChanged = true;
              break;
          }
          break;
      }

      handled = false;

      return IntPtr.Zero;
    }
  }
}
