/*
 * Shows a three-step tour window, each step with a title, a message, an image and a highlighted
 * bullet ellipse. The Next button or a click on a bullet calls LoadNextImage, which shows the step
 * and then moves _currentStep one past it. Once the last step has been shown, Next sends the
 * UIUploadScrollingScreenshot message and closes. Closing any other way sends the same message
 * from Window_Closing, and a flag stops it being sent twice.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;

namespace Dalriria.UI
{
    /// <summary>
    /// Interaction logic for ScrollingScreenshotTourWindow.xaml
    /// </summary>
    public partial class ScrollingScreenshotTourWindow : Window
    {
        /// <summary>
        /// Set just before Close on the finishing path so Window_Closing does not send the message
        /// again.
        /// </summary>
        private bool launchingScrollingScreenshot = false;
        private List<TourContent> TourContents { get; set; } = new List<TourContent>();
        /// <summary>
        /// Counts from 1; after each LoadNextImage it points one past the step on screen.
        /// </summary>
        private int _currentStep = 1;
        public ScrollingScreenshotTourWindow()
        {
            InitializeComponent();

            TourContents.Clear();
            TourContents.Add(new TourContent { title = "Selecting a capture area", message = "Select an area you want to capture. Only select the scrollable part of a window.\r\n\r\nTry to keep static areas, sidebars, and scroll bars outside of the capture area." });
            TourContents.Add(new TourContent { title = "Scrolling manually", message = "We recommend using the auto-scroll option wherever possible.\r\n\r\nIf you choose to use manual scrolling, try to scroll slowly." });
            TourContents.Add(new TourContent { title = "Other best practices", message = "Avoid including videos, animations, or floating sidebars in the capture area.\r\nKeep your mouse cursor within the capture area during auto-scroll.\r\nDo not scroll upwards or sideways.\r\nEnsure the capture area is at least 1/10th of screen height." });
        }

        private void NextButton_Click(object sender, RoutedEventArgs e)
        {
            // After step 3 is shown, _currentStep is 4, which is more than the 3 entries, so this
            // click finishes the tour.
            if (_currentStep > TourContents.Count())
            {
                launchingScrollingScreenshot = true;
                SYVAVOManager.Shared.UIMessageHandler(new Core.Messenger.JSMessage(Core.Messenger.JSMessageNames.UIUploadScrollingScreenshot));
                Close();
                return;
            }

            // Called when the window has finished rendering, to show the first step.
            LoadNextImage(sender, e);
        }

        class TourContent
        {
            public string title;
            public string message;
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            _currentStep = 1;
        }

        private void Window_ContentRendered(object sender, EventArgs e)
        {
            LoadNextImage(sender, null);
        }

        void LoadNextImage(object sender, RoutedEventArgs e)
        {
            // A click on a bullet jumps to the step number stored in its Tag.
            if (sender is Ellipse)
                _currentStep = int.Parse(((Ellipse)sender).Tag.ToString());

            // Clears every bullet's colour, then fills only the bullet whose Tag matches the
            // current step.
            BulletsContainer.Children.OfType<Ellipse>().ToList().ForEach(s =>
            {
                s.ClearValue(Shape.FillProperty); // unset the fill property
                s.ClearValue(Shape.StrokeProperty); // unset the stroke property

                if (int.Parse(s.Tag.ToString()) == _currentStep)
                {
                    s.Fill = s.Stroke = (System.Windows.Media.SolidColorBrush)new System.Windows.Media.BrushConverter().ConvertFromString("#2f76ff");
                }
            });

            // The image file is named after the step, e.g. step 2 loads 2.png.
            SetImageSource(_currentStep);
            // The last step's button reads "Start Capturing", which matches the click that
            // finishes the tour.
            NextButton.Content = _currentStep == TourContents.Count() ? "Start Capturing" : "Next";


            // The list starts at 0, so step n uses entry n − 1.
            HeadingText.Text = TourContents[_currentStep - 1].title;
            MessageText.Text = TourContents[_currentStep - 1].message;

            _currentStep++;
            // A value of 4 here means step 3 was just shown, so its multi-line text is shown in
            // MessageText3 instead.
            if (_currentStep == 4)
            {
                MessageText.Visibility = Visibility.Hidden;
                MessageText3.Visibility = Visibility.Visible;
            }
            else
            {
                MessageText.Visibility = Visibility.Visible;
                MessageText3.Visibility = Visibility.Hidden;
            }
        }

        void SetImageSource(int imageNumber)
        {
            // Relative pack URI into the Dalriria.UI assembly's resources.
            var imageSource = new BitmapImage(new Uri(String.Format("/Dalriria.UI;component/Resources/Images/scrolling-screen-shot-tour/{0}.png", imageNumber), UriKind.Relative));
            MainImage.Source = imageSource;
        }

        private void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            // Closing without finishing the tour still sends the same message.
            if (!launchingScrollingScreenshot)
            {
                SYVAVOManager.Shared.UIMessageHandler(new Core.Messenger.JSMessage(Core.Messenger.JSMessageNames.UIUploadScrollingScreenshot));
            }
        }
    }
}
