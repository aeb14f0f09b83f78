/*
 * Walks the user through tour slides held in JSTourCache, each with a title, a message and a
 * looping video. Slide changes come from the Next and Back buttons or from the bullet ellipses and
 * all go through LoadNextImage. That method leaves _currentStep one past the slide it shows, which
 * is why Back subtracts two. Closing clears the first-run setting, shows the main window again
 * unless the tour was started manually, and closes the video.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using System.Windows.Shapes;
using Dalriria.Core;
using Dalriria.Core.Helpers;
using Dalriria.Core.Messenger;

namespace Dalriria.UI
{
    /// <summary>
    /// Interaction logic for TourWindow.xaml
    /// </summary>
    public partial class TourWindow : Window
    {
        /// <summary>
        /// When true, finishing the tour sends no event and closing does not toggle the main
        /// window's visibility.
        /// </summary>
        public bool TouringManually { get; set; }

        SYVAVOManager _uiManage = SYVAVOManager.Shared;

        /// <summary>
        /// One-based, and after a slide loads it holds the number of the next slide, not the shown
        /// one.
        /// </summary>
        int _currentStep = 1;
        public TourWindow()
        {
            InitializeComponent();

            string captureArea = (string)UserData.GetSettingsForKey("CaptureArea");
            string recordScreen = (string)UserData.GetSettingsForKey("RecordScreen");

            // With Manual, the element does not close the media when unloaded, so Window_Closing
            // closes it itself.
            MainVideo.UnloadedBehavior = System.Windows.Controls.MediaState.Manual;
            MainVideo.MediaEnded += MainVideo_MediaEnded;
            MainVideo.MediaFailed += MainVideo_MediaFailed;
        }

        private void MainVideo_MediaEnded(object sender, RoutedEventArgs e)
        {
            // Rewinding and replaying makes each slide's video loop.
            MainVideo.Position = TimeSpan.Zero;
            MainVideo.Play();
        }

        private void MainVideo_MediaFailed(object sender, ExceptionRoutedEventArgs e)
        {
            JSTourCache.InitiateSync();
        }

        private void NextButton_Click(object sender, RoutedEventArgs e)
        {
            // With 3 slides, showing slide 3 leaves _currentStep at 4, and 4 > 3 closes the tour.
            if (_currentStep > JSTourCache.Content.Count())
            {
                if (!TouringManually)
                {
                    var details = new Dictionary<string, string>
                        {
                            { "Action", "Finished" }
                        };

                    SentryHelper.TrackEvent(SentryHelper.TrackEventTypes.Tour, SentryHelper.EventState.Finished, details);
                }
                Close();
            }
            else
            {
                LoadNextImage(sender, e);
            }
        }

        private void BackButton_Click(object sender, RoutedEventArgs e)
        {
            // A value of 2 means slide 1 is showing, so there is nowhere to go back to. At 3
            // (slide 2 shown), subtracting 2 gives 1 and reloads slide 1.
            if (_currentStep <= 2)
            {
                return;
            }

            _currentStep -= 2;
            LoadNextImage(sender, e);
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            // This runs before ContentRendered, which loads the first slide from step 1.
            _currentStep = 1;
        }

        private void Window_ContentRendered(object sender, EventArgs e)
        {
            LoadNextImage(sender, null);
        }

        private void LoadNextImage(object sender, RoutedEventArgs e)
        {
            // A clicked bullet jumps straight to the step number stored in its Tag.
            if (sender is System.Windows.Shapes.Ellipse)
            {
                _currentStep = int.Parse(((System.Windows.Shapes.Ellipse)sender).Tag.ToString());
            }

            // Clear fill and stroke on any ellipse
            BulletsContainer.Children.OfType<System.Windows.Shapes.Ellipse>().ToList().ForEach((s) =>
            {
                s.ClearValue(System.Windows.Shapes.Ellipse.FillProperty);
                s.ClearValue(System.Windows.Shapes.Ellipse.StrokeProperty);
                // Only the bullet whose Tag equals the step being shown is painted blue, and the
                // rest go back to their style defaults.
                if (int.Parse(s.Tag.ToString()) == _currentStep)
                {
                    Brush myColor = (SolidColorBrush)new BrushConverter().ConvertFromString("#2f76ff");
                    s.Fill = myColor;
                    s.Stroke = myColor;
                }
            });

            // The label is "Finish" on the last slide, so the next click closes the window.
            if (_currentStep == JSTourCache.Content.Count())
            {
                NextButton.Content = "Finish";
            }
            else
            {
                NextButton.Content = "Next";
            }
            SlideNumber.Text = _currentStep.ToString();

            HeadingText.Text = JSTourCache.Content[_currentStep - 1].title;
            MessageText.Text = JSTourCache.Content[_currentStep - 1].message;

            MainVideo.Source = new Uri(JSTourCache.GetTourLocalPath(_currentStep));
            // The increment comes after the slide loads, so Back shows only from slide 2 on, when
            // the value is 3 or more.
            _currentStep += 1;
            BackButton.Visibility = _currentStep >= 3 ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
        }

        private void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            // The first-run flag is cleared on any close, whether or not the tour was finished.
            bool firstRun = (bool)UserData.GetSettingsForKey("FirstRun");
            if (firstRun)
            {
                UserData.SetSettingsForKey("FirstRun", false);
            }

            if (!TouringManually)
            {
                _uiManage.UIMessageHandler(new JSMessage(JSMessageNames.ToggleWindowVisibility, true));
            }

            // Handlers are detached and the video closed, and any exception here is ignored so the
            // close still goes ahead.
            try
            {
                MainVideo.MediaEnded -= MainVideo_MediaEnded;
                MainVideo.MediaFailed -= MainVideo_MediaFailed;
                MainVideo.Close();
            }
            catch
            {
            }
        }
    }
}
