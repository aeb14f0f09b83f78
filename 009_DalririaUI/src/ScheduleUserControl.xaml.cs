/*
 * Lets the user pick a date and a 12-hour time for the current item, shown in the user's
 * configured GMT offset. Each time the control becomes visible, SetupDateTime records the
 * user-time "now" in _userSettingTime and preloads the calendar and combo boxes. CurrentBucket
 * must be set before then, because SetupDateTime reads it. SetSchedule_Click rebuilds a DateTime
 * from the controls and rejects anything earlier than _userSettingTime with a notification.
 * Otherwise it stores the time on CurrentBucket and sends the same UIShowControl message that
 * Escape sends.
 */
using Dalriria.Core;
using Dalriria.Core.Helpers;
using Dalriria.Core.Messenger;
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace Dalriria.UI
{
    public partial class ScheduleUserControl : UserControl
    {
        private DateTime _userSettingTime;
        private JSItem _currentBucket;
        public JSItem CurrentBucket { get => _currentBucket; set => _currentBucket = value; }
        private SYVAVOManager _uiManager = SYVAVOManager.Shared;
        public ScheduleUserControl()
        {
            InitializeComponent();
            
            // The hour items are "01" to "12" at indices 0 to 11. The minute items are "00" to
            // "59", so the minute index equals the minute.
            for (int i = 0; i < 12; i++)
            {
                HourComboBox.Items.Add((i + 1).ToString("00"));
            }

            for (int i = 0; i < 60; i++)
            {
                MinuteComboBox.Items.Add(i.ToString("00"));
            }

            // Setup runs on every show, not once, so the defaults and the past-time cutoff follow
            // the current clock.
            IsVisibleChanged += ScheduleUserControl_IsVisibleChanged;
        }

        private void ScheduleUserControl_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            if ((bool)e.NewValue)
            {
                SetupDateTime();
            }
        }

        private void MonthClicked_Click(object sender, RoutedEventArgs e)
        {
            // This moves the visible month to the machine's local now and leaves SelectedDate
            // unchanged.
            SchedCalendar.DisplayDate = DateTime.Now;
            e.Handled = true;

        }

        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            Window parentWindow = Window.GetWindow(this);
            // The handler removes itself only when Escape is pressed, and it casts the sender to
            // MainWindow to do so.
            parentWindow.KeyDown += HandleKeyPress;
        }

        private void HandleKeyPress(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Escape)
            {
                e.Handled = true;
                _uiManager.UIMessageHandler(new JSMessage(JSMessageNames.UIShowControl, SYVAVOControlNames.UIControlShare, JSMessageNames.ShowSchedule));
                ((MainWindow)sender).KeyDown -= HandleKeyPress;
            }
            base.OnKeyDown(e);
        }
        public void SetupDateTime()
        {
            DateTime localTime = DateTime.Now;
            TimeSpan currentOffset = TimeZone.CurrentTimeZone.GetUtcOffset(localTime);
            TimeSpan userOffset = TimeSpan.FromHours(UserSettings.Default.GmtOffset);
            TimeSpan offset = userOffset.Subtract(currentOffset);
            // This is the same offset arithmetic as DateTimeHelper. The result is the reference
            // time that SetSchedule_Click compares against.
            _userSettingTime = localTime.Add(offset);

            DateTime scheduleTime;
            // A missing time or one already in the past defaults to user-time now plus 4 hours.
            if (!CurrentBucket.ScheduleTime.HasValue || (DateTime.Compare(CurrentBucket.ScheduleTime.Value, _userSettingTime) < 0))
            {
                scheduleTime = _userSettingTime.AddHours(4);
            }
            else
            {
                scheduleTime = CurrentBucket.ScheduleTime.Value;
            }

            SchedCalendar.SelectedDate = scheduleTime.Date;
            SchedCalendar.DisplayDate = scheduleTime.Date;
            // Converts a 24-hour value to an index: hour 0 gives 11 ("12"), hour 13 gives 0
            // ("01"), and hour 12 gives 11.
            HourComboBox.SelectedIndex = (scheduleTime.Hour + 11) % 12;
            MinuteComboBox.SelectedIndex = scheduleTime.Minute;
            // The box is checked for hours 13 to 23 and for 0, but not for 12. Together with the
            // mapping in SetSchedule_Click this round-trips: hour 12 comes back as 12 and hour 0
            // comes back as 0.
            TimeStyle.IsChecked = scheduleTime.Hour > 12 || scheduleTime.Hour == 0;
        }

        private void SetSchedule_Click(object sender, RoutedEventArgs e)
        {
            // This relies on SelectedDate having been set by SetupDateTime.
            int year = SchedCalendar.SelectedDate.Value.Year;
            int month = SchedCalendar.SelectedDate.Value.Month;
            int day = SchedCalendar.SelectedDate.Value.Day;
            // Unchecked means hour = index + 1. Checked maps index i to (i + 13) % 24, so "01"
            // gives 13 and "12" gives 0.
            int hour = (TimeStyle.IsChecked == false) ? HourComboBox.SelectedIndex + 1 : (HourComboBox.SelectedIndex + 13) % 24;
            int minute = MinuteComboBox.SelectedIndex;

            DateTime scheduleTime = new DateTime(year, month, day, hour, minute, 0);

            // The cutoff is the time captured when the control was shown, not the time of the
            // click.
            if (DateTime.Compare(scheduleTime, _userSettingTime) < 0)
            {
                // The warning text ends with the user-time "now" that the choice failed to reach.
                JSNotifyMessage notifyMessage = new JSNotifyMessage(JSNotifyMessageNames.PastSchedule.Title, JSNotifyMessageNames.PastSchedule.Message + _userSettingTime.ToString("MMM d, yyyy h:mm tt"), System.Windows.Forms.ToolTipIcon.Warning);
                _uiManager.UIMessageHandler(new JSMessage(JSMessageNames.ShowNotification, notifyMessage));
                return;
            }

            CurrentBucket.ScheduleTime = scheduleTime;
            _uiManager.UIMessageHandler(new JSMessage(JSMessageNames.UIShowControl, SYVAVOControlNames.UIControlShare, JSMessageNames.ShowSchedule));
        }

        protected override void OnPreviewMouseUp(MouseButtonEventArgs e)
        {
            base.OnPreviewMouseUp(e);

            // Releasing the capture held by the calendar lets the next click go to whatever
            // control is under the pointer.
            if (Mouse.Captured is System.Windows.Controls.Calendar || Mouse.Captured is System.Windows.Controls.Primitives.CalendarItem)
            {
                Mouse.Capture(null);
            }
        }
    }
}
