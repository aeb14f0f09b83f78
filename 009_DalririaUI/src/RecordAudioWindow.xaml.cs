/*
 * Records microphone audio to a WAV file, draws a live waveform, runs a recording clock and then
 * compresses and hands the result off for upload. StartPlot must run first: it picks the file
 * name, attaches the capture handlers and starts capture. The record button then starts the clock
 * and the file writer. Each captured buffer flows through SourceStream_DataAvailable into both the
 * file writer and the waveform queue. Stopping, by button, time limit or window close, goes
 * through StopRecording or Window_Closing, which tear down the shared AudioController and clear
 * the plot state. A window message hook and a one-second timer reload the microphone list after
 * device changes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Windows.Threading;
using System.Threading.Tasks;
using System.Collections.ObjectModel;
using System.IO;
using NAudio.Wave;

using WinFormsToolTipIcon = System.Windows.Forms.ToolTipIcon;
using Point = System.Windows.Point;

using Dalriria.Core;
using Dalriria.Core.Helpers;
using Dalriria.Core.Helpers.ScreenCapture;
using Dalriria.Core.Messenger;
using Dalriria.Core.Utils;

namespace Dalriria.UI
{
    public partial class RecordAudioWindow : Window, System.ComponentModel.INotifyPropertyChanged
    {
        private HwndSource windowHwndSource;
        private DispatcherTimer DeviceCheckTimer;
        private bool _HasDevicesChanged;

        /// <summary>
        /// Starting countdown length in ticks for timed users. getTimeElapsed subtracts the
        /// remaining time from it.
        /// </summary>
        private long ticks;

        private ObservableCollection<Mic> _Mics;
        /// <summary>
        /// One-second clock. For Plus, Business and Enterprise users it counts up; for all other
        /// user types it counts down.
        /// </summary>
        private DispatcherTimer _myTimer; //time

        /// <summary>
        /// Defaults to one minute until LoadDefaultTimerValue replaces it.
        /// </summary>
        public static readonly DependencyProperty TimeCountDownProperty =
            DependencyProperty.Register("TimeCountDown", typeof(TimeSpan), typeof(RecordAudioWindow),
                new UIPropertyMetadata(new TimeSpan(0, 1, 0)));

        public static readonly DependencyProperty IsRecordingProperty =
            DependencyProperty.Register("IsRecording", typeof(bool), typeof(RecordAudioWindow), new UIPropertyMetadata(false));

        private MessageManager messageManager = MessageManager.Shared;
        private string filename;
        /// <summary>
        /// Kept as fields so the same delegate instances passed to InitSourceStream can be detached
        /// again in CloseStreams.
        /// </summary>
        private EventHandler<WaveInEventArgs> dataAvailable;
        private EventHandler<StoppedEventArgs> recordingStopped;

        public bool IsRecording
        {
            get { return (bool) GetValue(IsRecordingProperty); }
            set { SetValue(IsRecordingProperty, value); }
        }

        //plot
        private long count;

        private int numtodisplay;
        private Polyline pl = null;
        private double canH = 0;
        private double canW = 0;

        private double plH = 0;
        private double plW = 0;
        private double middle = 0;

        /// <summary>
        /// Receives every captured buffer in full. No code here ever reads it back.
        /// </summary>
        private List<byte> totalbytes = null;
        private Queue<Point> displaypts = null;
        /// <summary>
        /// Sliding window of the latest sampled Int32 values, at most numtodisplay long.
        /// </summary>
        private Queue<int> displaysht = null;

        private bool HasDevicesChanged
        {
            get { return _HasDevicesChanged; }
            // Setting true starts DeviceCheckTimer and setting false stops it. A device
            // notification therefore leads to one reload a second later, and the tick then resets
            // the flag.
            set
            {
                _HasDevicesChanged = value;
                if (value)
                {
                    this.DeviceCheckTimer.Start();
                }
                else
                {
                    this.DeviceCheckTimer.Stop();
                }
            }
        }

        public TimeSpan TimeCountDown
        {
            get { return (TimeSpan) GetValue(TimeCountDownProperty); }
            set { SetValue(TimeCountDownProperty, value); }
        }

        public NAudio.Wave.WaveInCapabilities SelectedMic { get; set; }
        public string SelectedProductName { get; set; }

        public ObservableCollection<Mic> Mics
        {
            get
            {
                return this._Mics;
            }
            set
            {
                this._Mics = value;
                NotifyPropertyChanged("Mics");
            }
        }

        /// <summary>
        /// A new one-item collection on every read, for display when no microphone is present.
        /// </summary>
        public ObservableCollection<string> EmptyMics
        {
            get
            {
                return new ObservableCollection<string>
                {
                    "No microphone detected"
                };
            }
        }

        public RecordAudioWindow()
        {
            // Filled before InitializeComponent so bindings find the list when the XAML loads.
            this.Mics = new ObservableCollection<Mic>(new AudioController().Mics);
            InitializeComponent();
            Closing += Window_Closing;
            _myTimer = new DispatcherTimer();
            _myTimer.Tick += new EventHandler(MyTimerTick);
            _myTimer.Interval = new TimeSpan(0, 0, 0, 1); //seconds
            // Must come before the HasDevicesChanged assignment, because that setter calls Stop on
            // DeviceCheckTimer.
            this.InitDeviceCheckTimer();
            HasDevicesChanged = false;
        }

        public void LoadDefaultTimerValue()
        {
            // Plus, Business and Enterprise users start at zero and count up. Everyone else starts
            // at the configured limit and counts down.
            if (UserSettings.Default.UserType.Equals("Plus") ||
                UserSettings.Default.UserType.Equals("Business") ||
                UserSettings.Default.UserType.Equals("Enterprise"))
            {
                TimeCountDown = new TimeSpan(0);
            }
            else
            {
                ticks = getTimeSpan().Ticks;
                TimeCountDown = new TimeSpan(ticks);
            }
        }

        private TimeSpan getTimeSpan()
        {
            // Builds the settings key from the user type: "Free" reads the Free limit, and any
            // other user type reads the Plus limit.
            string timeLimitString = "TimeLimit" + (UserSettings.Default.UserType == "Free" ? "Free" : "Plus") + "Video";
            return (TimeSpan) Settings.Default[timeLimitString];
        }

        private void MyTimerTick(object sender, EventArgs e)
        {
            if (UserSettings.Default.UserType.Equals("Plus") ||
                UserSettings.Default.UserType.Equals("Business") ||
                UserSettings.Default.UserType.Equals("Enterprise"))
            {
                TimeCountDown = TimeCountDown.Add(TimeSpan.FromSeconds(1));

                // Counting up, recording stops and uploads once the elapsed time reaches the Plus
                // limit.
                if (TimeCountDown >= getTimeSpan())
                {
                    StopRecording(true);
                    this.Close();
                }
            }
            else
            {
                TimeCountDown = TimeCountDown.Subtract(TimeSpan.FromSeconds(1));

                // Counting down, recording stops and uploads when the remaining time reaches zero
                // or less.
                if (TimeCountDown.Ticks <= 0)
                {
                    StopRecording(true);
                    this.Close();
                }
            }
        }

        public void StartPlot()
        {
            // The name ends in mp3. The raw capture is written to the same name with "mp3"
            // replaced by "wav", and that name is derived again at compression and deletion.
            filename = JSHelperFuncs.GetAudioFileName();
            dataAvailable = SourceStream_DataAvailable;
            recordingStopped = SourceStream_RecordingStopped;

            AudioController.Instance.InitSourceStream(SelectedMic, dataAvailable, recordingStopped);
            initPlot();

            // Capture starts about 10 ms later, on the UI thread. It is skipped when no microphone
            // was found.
            Task.Factory.StartNew(() =>
            {
                System.Threading.Thread.Sleep(10);
                this.Dispatcher.BeginInvoke((Action)(() =>
                {
                    if (this.Mics.Count > 0)
                    {
                        // If capture fails to start, a warning notification is sent and the window
                        // closes without uploading.
                        if (!AudioController.Instance.StartRecording(false))
                        {
                            MessageManager.Shared.SendMessage(new JSMessage(JSMessageNames.ShowNotification, 
                                new JSNotifyMessage(JSNotifyMessageNames.MicNotResponding, WinFormsToolTipIcon.Warning)));
                            this.StopRecording(false);
                            this.Close();
                        }
                    }
                }));
            });
        }

        private void Button_Click(object sender, RoutedEventArgs e)
        {
            // Starting only begins the clock and the file writer. Capture itself was started
            // earlier by StartPlot.
            if (!IsRecording)
            {
                StartRecording();
            }
            else
            {
                StopRecording(true);
                this.Close();
            }

            IsRecording = !IsRecording;
        }

        private void StartRecording()
        {
            _myTimer.Start();
            AudioController.Instance.InitFileWriter(filename.Replace("mp3", "wav"));
        }

        /// <summary>
        /// Each buffer goes to the file first and then to the waveform.
        /// </summary>
        private void SourceStream_DataAvailable(object sender, WaveInEventArgs e)
        {
            AudioController.Instance.FileWriterWrite(e.Buffer, 0, e.BytesRecorded);
            plot(e.Buffer, e.BytesRecorded);
        }

        private void SourceStream_RecordingStopped(object sender, StoppedEventArgs e)
        {
        }

        private TimeSpan getTimeElapsed()
        {
            // Counting-up users hold elapsed time directly in TimeCountDown. Counting-down users
            // get the start value minus the remainder. For example, 60 s minus 58 s left gives 2
            // s.
            if (UserSettings.Default.UserType.Equals("Plus") ||
                UserSettings.Default.UserType.Equals("Business") ||
                UserSettings.Default.UserType.Equals("Enterprise"))
            {
                return TimeCountDown;
            }

            return new TimeSpan(ticks - TimeCountDown.Ticks);
        }

        private void StopRecording(bool upload)
        {
            _myTimer.Stop();

            this.CloseStreams();

            // Cleanup runs before the upload decision, so even a too-short recording leaves
            // capture stopped and the window hidden.
            this.IsRecording = false;

            if (upload)
            {
                // Under three seconds, nothing is uploaded: the clock is reset to its default and
                // an AudioTooShort warning is shown. With the 2 s example, the user sees the
                // warning.
                if(this.getTimeElapsed().TotalSeconds < 3d)
                {
                    LoadDefaultTimerValue();
                    MessageManager.Shared.SendMessage(new JSMessage(JSMessageNames.ShowNotification,
                        new JSNotifyMessage(JSNotifyMessageNames.AudioTooShort, WinFormsToolTipIcon.Warning)));

                }
                else
                {
                    // After a 100 ms pause, the UI thread compresses the WAV into the mp3 name,
                    // deletes the WAV and requests upload of the mp3.
                    Task.Factory.StartNew(() =>
                    {
                        System.Threading.Thread.Sleep(100);
                        this.Dispatcher.BeginInvoke((Action)(() =>
                        {
                            AudioController.Instance.Compress(filename);
                            File.Delete(filename.Replace("mp3", "wav"));
                            this.UploadFile(filename);
                        }));
                    });
                }
            }

            clearPlot();
            this.Visibility = Visibility.Hidden;
        }

        /// <summary>
        /// Capture is stopped and both handlers are detached before the file writer is stopped and
        /// the shared controller is disposed.
        /// </summary>
        private void CloseStreams()
        {
            AudioController.Instance.StopRecording(false);
            AudioController.Instance.RemoveReferences(dataAvailable, recordingStopped);
            AudioController.Instance.StopFileWriter();
            AudioController.Instance.Dispose();
        }

        private void UploadFile(string file)
        {
            // Delete is sent as true along with the file path and the source tag.
            messageManager.SendMessage(new JSMessage(JSMessageNames.TryUploadFiles, new Dictionary<string, object>()
                {
                    {"File", file},
                    {"Delete", true},
                    {"UploadSource", UploadSource.RecordAudioWindow}
                }));
        }

        /// <summary>
        /// The window handle exists only from this point on, so the device-change hook and the
        /// notification registration are added here.
        /// </summary>
        protected override void OnSourceInitialized(EventArgs e)
        {
            base.OnSourceInitialized(e);
            this.windowHwndSource = HwndSource.FromHwnd(new WindowInteropHelper(this).Handle);
            if (this.windowHwndSource != null)
            {
                IntPtr num = this.windowHwndSource.Handle;
                windowHwndSource.AddHook(this.DeviceNotificationHandler);
                DeviceNotification.RegisterDeviceNotification(num, false);
            }
        }

        private void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            // A close while recording stops without uploading. Otherwise the streams are closed
            // and the plot is cleared directly.
            if (IsRecording)
            {
                StopRecording(false);
            }
            else
            {
                CloseStreams();
                clearPlot();
                this.Visibility = Visibility.Hidden;
            }

            if (this.windowHwndSource != null)
            {
                windowHwndSource.RemoveHook(this.DeviceNotificationHandler);
                DeviceNotification.UnregisterDeviceNotification();
            }
            // The handler unsubscribes itself, then tells the message handler that the recorder is
            // gone.
            this.Closing -= Window_Closing;
            SYVAVOManager.Shared.UIMessageHandler(new JSMessage(JSMessageNames.DestroyAudioRecorder));
        }

        private void initPlot()
        {
            // Plot size comes from the canvas's fixed Height and Width. middle is the vertical
            // centre line around which the wave is mirrored.
            canH = waveCanvas.Height;
            canW = waveCanvas.Width;
            pl = new Polyline();
            pl.Stroke = System.Windows.Media.Brushes.White;
            pl.StrokeThickness = 2;
            pl.MaxHeight = canH;
            pl.MaxWidth = canW;
            plH = pl.MaxHeight;
            plW = pl.MaxWidth;
            middle = plH / 2;
            displaypts = new Queue<Point>();
            totalbytes = new List<byte>();
            displaysht = new Queue<int>();
            count = 0;
            // Up to 2205 samples are shown, and each adds two points, so the polyline holds at
            // most 4410 points.
            numtodisplay = 2205;
        }


        private void clearPlot()
        {
            canH = 0;
            canW = 0;
            pl = null;
            plH = 0;
            plW = 0;

            if (this.displaypts != null)
            {
                displaypts.Clear();
                displaypts = null;
            }

            if (this.totalbytes != null)
            {
                totalbytes.Clear();
                totalbytes = null;
            }

            if (this.displaysht != null)
            {
                displaysht.Clear();
                displaysht = null;
            }
        }

        private void plot(byte[] buffer, int bytesRecorded)
        {
            totalbytes.AddRange(buffer);
            byte[] fourbytes = new byte[4];
            // One Int32 is read from four consecutive bytes at every 100th byte offset. Once the
            // queue holds numtodisplay values, each new value pushes out the oldest one.
            for (int i = 0; i < bytesRecorded - 1; i = i + 100)
            {
                fourbytes[0] = buffer[i];
                fourbytes[1] = buffer[i + 1];
                fourbytes[2] = buffer[i + 2];
                fourbytes[3] = buffer[i + 3];
                if (count < numtodisplay)
                {
                    displaysht.Enqueue(BitConverter.ToInt32(fourbytes, 0));
                    count++;
                }
                else
                {
                    displaysht.Dequeue();
                    displaysht.Enqueue(BitConverter.ToInt32(fourbytes, 0));
                }
            }

            // The canvas and polyline are rebuilt from the whole queue on every buffer. Points go
            // above then below the centre, so the line zigzags to form a mirrored envelope.
            waveCanvas.Children.Clear();
            pl.Points.Clear();
            pl.FillRule = System.Windows.Media.FillRule.Nonzero;
            int[] samples = displaysht.ToArray();
            for (int i = 0; i < samples.Length; i++)
            {
                pl.Points.Add(NormalizeUp(i, samples[i]));
                pl.Points.Add(NormalizeBottom(i, samples[i]));
            }
            waveCanvas.Children.Add(pl);
        }

        private Point NormalizeUp(int x, int y)
        {
            Point p = Normalize(x, y);
            p.Y = middle + p.Y;

            return p;
        }

        private Point NormalizeBottom(int x, int y)
        {
            Point p = Normalize(x, y);
            p.Y = middle - p.Y;

            return p;
        }

        /// <summary>
        /// X spreads the queue index across the plot width. For example, index 1102 of 2205 on a
        /// 400-wide plot gives about 199.9. Y becomes the sample's magnitude scaled to half the
        /// height. For example, with middle 50, a value of Int32.MaxValue / 2 gives 25, and
        /// NormalizeUp and NormalizeBottom place it at 75 and 25.
        /// </summary>
        private Point Normalize(int x, int y)
        {
            Point p = new Point();
            int floorLimit = 2;

            p.X = (((double) x / (double) numtodisplay) * plW);
            p.Y = middle - (((double) y / (double) Int32.MaxValue) * middle);

            // A magnitude under 2 pixels is flattened to zero, so near-silence draws as a straight
            // centre line.
            if (p.Y < middle + floorLimit && p.Y > middle - floorLimit)
            {
                p.Y = middle;
            }

            p.Y = Math.Abs(p.Y - middle);

            return p;
        }

        /// <summary>
        /// The window closes before the pricing page opens with the user's token.
        /// </summary>
        private void Label_MouseDown(object sender, MouseButtonEventArgs e)
        {
            this.Close();
            WebAPI.RedirectToURLWithToken(WebUrls.URL_PRICING);
        }

        #region NotifyPropertyChanged Members
        public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;
        /// <summary>
        /// Only the Mics setter raises this. The dependency properties notify bindings through WPF
        /// itself.
        /// </summary>
        public void NotifyPropertyChanged(string name)
        {
            if (this.PropertyChanged != null)
                this.PropertyChanged(this, new System.ComponentModel.PropertyChangedEventArgs(name));
        }
        #endregion

        public void InitDeviceCheckTimer()
        {
            this.DeviceCheckTimer = new DispatcherTimer();
            this.DeviceCheckTimer.Tick += this.DeviceCheckTimer_Tick;
            this.DeviceCheckTimer.Interval = new TimeSpan(0, 0, 0, 1);
            this.DeviceCheckTimer.Stop();
        }

        /// <summary>
        /// Runs once per burst of device notifications, since resetting the flag stops this timer.
        /// It rebuilds the list from a new AudioController.
        /// </summary>
        private void DeviceCheckTimer_Tick(object sender, EventArgs e)
        {
            HasDevicesChanged = false;
            System.Console.WriteLine("Check for new devices");

            var selectedValue = this.MicsComboBox.SelectedValue; // Store selection
            this.Mics = new ObservableCollection<Mic>(new AudioController().Mics);// Reload and recreate everything
            // The selection is matched by ProductName. With two mics of the same name the first
            // is taken. With no earlier selection nothing matches and the first mic
            // is picked.
            this.MicsComboBox.SelectedItem = Mics.FirstOrDefault(i => i.ProductName.Equals(selectedValue));// Restore the selection

            if (this.MicsComboBox.SelectedItem == null && Mics.Count > 0)// pick the first device in case the previous one can't be found
            {
                this.MicsComboBox.SelectedItem = Mics.FirstOrDefault();
            }
        }

        private IntPtr DeviceNotificationHandler(IntPtr hwnd, int msg, IntPtr wparam, IntPtr lparam, ref bool handled)
        {
            // Only this one message number is handled. Either of two wparam values schedules a
            // device reload, and any other value is ignored.
            if (msg == 537)
            {
                int num = (int) wparam;
                if (num != 32768)
                {
                    if (num == 32772)
                    {
                        HasDevicesChanged = true;
                    }
                }
                else
                {
                    HasDevicesChanged = true;
                }
            }
            // The message is left unhandled, so normal window processing continues.
            handled = false;
            return IntPtr.Zero;
        }
    }
}
