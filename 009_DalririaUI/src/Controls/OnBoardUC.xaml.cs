/*
 * A WPF user control for an onboarding checklist that turns a StepsCompletedStatus value into two
 * integer dependency properties. Assigning StepsCompletedStatus through its CLR setter computes
 * ProgressForText, the position of the first unfinished step, and Progress, one plus the number of
 * finished steps. The button sends a message ending the onboarding tasks and then asks for the
 * preference control to be shown.
 */
using Dalriria.Core.Helpers;
using Dalriria.Core.Messenger;
using System;
using System.Windows;
using System.Windows.Controls;

namespace Dalriria.UI.Controls
{
    public partial class OnBoardUC : System.Windows.Controls.UserControl
    {
        public static readonly DependencyProperty StepsCompletedStatusProperty = DependencyProperty.Register("StepsCompletedStatus", typeof(StepsCompletedStatus), typeof(OnBoardUC));
        /// <summary>
        /// Both integer properties default to 1, which matches a status with no step finished.
        /// </summary>
        public static readonly DependencyProperty ProgressProperty = DependencyProperty.Register("Progress", typeof(int), typeof(OnBoardUC), new UIPropertyMetadata(1));
        public static readonly DependencyProperty ProgressForTextProperty = DependencyProperty.Register("ProgressForText", typeof(int), typeof(OnBoardUC), new UIPropertyMetadata(1));

        public StepsCompletedStatus StepsCompletedStatus
        {
            get
            {
                return (StepsCompletedStatus)this.GetValue(StepsCompletedStatusProperty);
            }
            set
            {
                // The derived values are computed only here, so a binding or style that sets
                // StepsCompletedStatusProperty directly skips this code and leaves Progress and
                // ProgressForText unchanged.
                this.SetValue(StepsCompletedStatusProperty, value);
                // The first false flag in this fixed order picks the value; with all six flags
                // true it stays 0. Example: Screenshot and Screencast true, DragAndDrop false
                // gives 3.
                this.ProgressForText = 0;
                if (!value.Screenshot)
                {
                    this.ProgressForText = 1;
                }
                else if (!value.Screencast)
                {
                    this.ProgressForText = 2;
                }
                else if (!value.DragAndDrop)
                {
                    this.ProgressForText = 3;  
                }
                else if (!value.ViewFilePreview)
                {
                    this.ProgressForText = 4;
                }
                else if (!value.VisitWebDashboard)
                {
                    this.ProgressForText = 5;
                }
                else if (!value.SetupDalriria)
                {
                    this.ProgressForText = 6;
                }


                // Every true flag counts regardless of order, so the range is 1 to 7. Example:
                // only Screenshot and DragAndDrop true gives 3. Each increment writes the
                // dependency property again.
                this.Progress = 1;
                if (value.Screenshot) { this.Progress++; }
                if (value.Screencast) { this.Progress++; }
                if (value.DragAndDrop) { this.Progress++; }
                if (value.ViewFilePreview) { this.Progress++; }
                if (value.VisitWebDashboard) { this.Progress++; }
                if (value.SetupDalriria) { this.Progress++; }

            }
        }

        public int Progress
        {
            get
            {
                return (int)this.GetValue(ProgressProperty);
            }
            set
            {
                this.SetValue(ProgressProperty, value);
            }
        }

        public int ProgressForText
        {
            get
            {
                return (int)this.GetValue(ProgressForTextProperty);
            }
            set
            {
                this.SetValue(ProgressForTextProperty, value);
            }
        }

        public OnBoardUC()
        {
            InitializeComponent();
        }

        private void Button_Click(object sender, RoutedEventArgs e)
        {
            // The end message is sent before the preference control is requested.
            MessageManager.Shared.SendMessage(new JSMessage(JSMessageNames.OnBoardFunction, StepsCompletedFunctions.EndDalriRiaTasks));
            SYVAVOManager.Shared.UIMessageHandler(new JSMessage(JSMessageNames.UIShowControl, SYVAVOControlNames.UIControlPreference));
        }
    }
}
