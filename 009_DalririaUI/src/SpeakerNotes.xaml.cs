/*
 * Shows a floating notes window, owned by a ScreencastWindow, that is used like a teleprompter: a
 * rich text box capped at MaxCharacters, timer-driven auto-scroll, and steps for font size and
 * scroll speed. UI state is kept in dependency properties that Window_Loaded resets each time the
 * window loads. The preview mouse handlers let the user drag the window from any area that is not
 * an input control. ScriptGenerationMode is a small string state machine driven by the AI toolbar
 * buttons, and its setter also resizes a toolbar column. CloseWindow stops the scroll timer and
 * clears the owner's toolbox flag before closing.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using Dalriria.Core.Helpers;
using System.Windows.Interop;
using System.Windows.Threading;

namespace Dalriria.UI
{
    public partial class SpeakerNotes : Window
    {
        /// <summary>
        /// Serves both as Owner and as the reference used for the starting position and for
        /// reaching the toolbox on close; SwitchOwner replaces both together.
        /// </summary>
        private ScreencastWindow _ParentWindow { get; set; }
        private const int MaxCharacters = 20000;
        /// <summary>
        /// inDrag and anchorPoint carry a window drag from mouse-down through moves to mouse-up;
        /// anchorPoint is the cursor position relative to this window at the moment of the press.
        /// </summary>
        private bool inDrag = false;
        private Point anchorPoint;
        /// <summary>
        /// Created on the first play request and reused after that; it stays null until then, which
        /// CloseWindow checks for.
        /// </summary>
        private DispatcherTimer scrollTimer;

        public static readonly DependencyProperty TextFontSizeProperty =
            DependencyProperty.Register("TextFontSize", typeof(double), typeof(SpeakerNotes), new PropertyMetadata(0.0));
        public double TextFontSize
        {
            get => (double)GetValue(TextFontSizeProperty);
            set => SetValue(TextFontSizeProperty, value);
        }

        public static readonly DependencyProperty AutoScrollingProperty =
            DependencyProperty.Register("AutoScrolling", typeof(bool), typeof(SpeakerNotes), new PropertyMetadata(false));
        public bool AutoScrolling
        {
            get => (bool)GetValue(AutoScrollingProperty);
            set => SetValue(AutoScrollingProperty, value);
        }

        public static readonly DependencyProperty ScrollSpeedProperty =
            DependencyProperty.Register("ScrollSpeed", typeof(double), typeof(SpeakerNotes), new PropertyMetadata(0.0));
        public double ScrollSpeed
        {
            get => (double)GetValue(ScrollSpeedProperty);
            set => SetValue(ScrollSpeedProperty, value);
        }

        public static readonly DependencyProperty ShowSpeedPanelProperty =
            DependencyProperty.Register("ShowSpeedPanel", typeof(bool), typeof(SpeakerNotes), new PropertyMetadata(false));
        public bool ShowSpeedPanel
        {
            get => (bool)GetValue(ShowSpeedPanelProperty);
            set => SetValue(ShowSpeedPanelProperty, value);
        }

        public static readonly DependencyProperty ShowSizePanelProperty =
            DependencyProperty.Register("ShowSizePanel", typeof(bool), typeof(SpeakerNotes), new PropertyMetadata(false));
        public bool ShowSizePanel
        {
            get => (bool)GetValue(ShowSizePanelProperty);
            set => SetValue(ShowSizePanelProperty, value);
        }

        public static readonly DependencyProperty IsRichTextBoxEmptyProperty =
            DependencyProperty.Register("IsRichTextBoxEmpty", typeof(bool), typeof(SpeakerNotes), new PropertyMetadata(true));
        public bool IsRichTextBoxEmpty
        {
            get => (bool)GetValue(IsRichTextBoxEmptyProperty);
            set => SetValue(IsRichTextBoxEmptyProperty, value);
        }

        /// <summary>
        /// The code assigns the values "none", "show-controls", "generating" and "generated".
        /// </summary>
        public static readonly DependencyProperty ScriptGenerationModeProperty =
            DependencyProperty.Register("ScriptGenerationMode", typeof(string), typeof(SpeakerNotes), new PropertyMetadata("none"));
        public string ScriptGenerationMode
        {
            get => (string)GetValue(ScriptGenerationModeProperty);
            // The column width is changed only in this CLR setter and no property-changed callback
            // is registered, so a direct SetValue or a binding on ScriptGenerationModeProperty
            // changes the mode but leaves the column width as it was.
            set
            {
                SetValue(ScriptGenerationModeProperty, value);
                if (value == "show-controls")
                {
                    AIActionToolbarSecondColumn.Width = new GridLength(0);
                }
                else
                {
                    AIActionToolbarSecondColumn.Width = new GridLength(128);
                }
            }
        }

        public SpeakerNotes(ScreencastWindow ParentWindow)
        {
            // Owner is set before InitializeComponent.
            this.Owner = _ParentWindow = ParentWindow;
            this.InitializeComponent();
            this.PreviewMouseLeftButtonUp += Window_PreviewMouseLeftButtonUp;
            this.PreviewMouseLeftButtonDown += Window_PreviewMouseLeftButtonDown;
            this.PreviewMouseMove += Window_PreviewMouseMove;
            this.KeyDown += Window_KeyDown;
            this.Loaded += Window_Loaded;
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            // Passes the native handle, which exists once the window has loaded, to the helper
            // with the flag true.
            NativeMethods.ProtectWindow(new WindowInteropHelper(this).Handle, true);
            AutoScrolling = false;
            ScrollSpeed = 0;
            ShowSpeedPanel = ShowSizePanel = false;
            TextFontSize = 16.0;
            ScriptGenerationMode = "none";
            // Places the window 50 device-independent pixels right of and below the parent's
            // top-left corner; a parent at (200, 100) puts these notes at (250, 150).
            this.Left = _ParentWindow.Left + 50;
            this.Top = _ParentWindow.Top + 50;
            SetToolTips();
            MainTextBox.Focus();
        }

        public void SetToolTips()
        {
        }

        void Window_KeyDown(object sender, KeyEventArgs e)
        {
        }

        public void CloseWindow()
        {
            try
            {
                // Everything here sits in one try block whose errors are swallowed; the timer is
                // stopped and its Tick handler removed so no scroll step runs after the window
                // closes.
                _ParentWindow._ParentContainerWindow.toolbox.ShowSpeakerNotes = false;
                if (scrollTimer != null)
                {
                    scrollTimer.Stop();
                    scrollTimer.Tick -= ScrollTimer_Tick;
                }
                Close();
            }
            catch
            {

            }
        }

        public void SwitchOwner(ScreencastWindow ParentWindow)
        {
            // Later positioning and the toolbox access in CloseWindow use the new parent.
            this.Owner = _ParentWindow = ParentWindow;
        }

        private void Window_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // A drag starts only when the click's source is none of the listed editing, list,
            // button, thumb or slider types, so those controls keep their normal mouse behaviour.
            // The check compares exact types, so a subclass of one of them counts as a drag area.
            if (e.Source.GetType() != typeof(TextBox) && e.Source.GetType() != typeof(RichTextBox) && e.Source.GetType() != typeof(Run) && e.Source.GetType() != typeof(Paragraph) && e.Source.GetType() != typeof(FlowDocument) && e.Source.GetType() != typeof(List) && e.Source.GetType() != typeof(Button) && e.Source.GetType() != typeof(System.Windows.Controls.Primitives.Thumb) && e.Source.GetType() != typeof(Slider))
            {
                anchorPoint = e.GetPosition(this);
                inDrag = true;
                // Capturing the mouse keeps move and release events arriving even when the cursor
                // leaves the window during a fast drag.
                this.CaptureMouse();
                e.Handled = true;
            }
            // Writes the clicked element's type to the console on every left press.
            Console.WriteLine(e.Source.GetType());
        }

        private void Window_PreviewMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            if (inDrag)
            {
                ReleaseMouseCapture();
                inDrag = false;
                // Marks only releases that end a drag as handled; other releases pass through.
                e.Handled = true;
            }
        }

        private void Window_PreviewMouseMove(object sender, MouseEventArgs e)
        {
            if (inDrag)
            {
                Point p2 = e.GetPosition(this);
                // Both positions are measured relative to the window, which moves with the cursor,
                // so the anchor stays the grab offset. With an anchor of (30, 10) and the cursor
                // at (35, 12), the window moves 5 right and 2 down, and the cursor is back at (30,
                // 10) in window coordinates.
                this.Left += p2.X - anchorPoint.X;
                this.Top += p2.Y - anchorPoint.Y;
            }
        }

        private void CloseButton_OnClick(object sender, RoutedEventArgs e)
        {
            CloseWindow();
        }

        private void MainTextBox_GotFocus(object sender, RoutedEventArgs e)
        {
            // Focusing the text closes whichever of the speed and size panels was open.
            ShowSpeedPanel = false;
            ShowSizePanel = false;
        }

        private void MainTextBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            try
            {
                if (sender is RichTextBox richTextBox)
                {
                    // The limit counts the document as plain text across all blocks, line breaks
                    // included.
                    var textRange = new TextRange(richTextBox.Document.ContentStart, richTextBox.Document.ContentEnd);
                    string text = textRange.Text;
                    
                    if (text.Length > MaxCharacters)
                    {
                        // The handler is detached while the document is rewritten so that the
                        // rewrite does not trigger it again. The text is cut to the first 20000
                        // characters and put back as a single plain paragraph, which drops any
                        // formatting; 20005 characters become 20000.
                        MainTextBox.TextChanged -= MainTextBox_TextChanged;
                        text = text.Substring(0, MaxCharacters);
                        richTextBox.Document.Blocks.Clear();
                        richTextBox.Document.Blocks.Add(new Paragraph(new Run(text)));
                        MainTextBox.TextChanged += MainTextBox_TextChanged;
                    }

                    // Whitespace-only content, including the empty paragraph of a blank document,
                    // counts as empty.
                    IsRichTextBoxEmpty = string.IsNullOrWhiteSpace(text);
                }
            }
            catch(Exception ex)
            {
                JSLog.Log("MainTextBox_TextChanged :: " + ex.ToString(), JSLog.LogType.NotImplemented);
                SentryHelper.TrackEvent(SentryHelper.TrackEventTypes.UNHANDLED_EXCEPTION, SentryHelper.EventState.Error, new Dictionary<string, string> { { "MainTextBox_TextChanged", ex.ToString() } });
            }

        }

        private void MainTextBox_PreviewTextInput(object sender, TextCompositionEventArgs e)
        {
        }

        private void MainTextBox_Pasting(object sender, DataObjectPastingEventArgs e)
        {
            var richTextBox = sender as RichTextBox;
            if (richTextBox == null) return;

            try
            {
                // Only plain or Unicode text is put in by hand over the selection; any other clipboard
                // data is refused outright.
                if (e.DataObject.GetDataPresent(DataFormats.Text) || e.DataObject.GetDataPresent(DataFormats.UnicodeText))
                {
                    // Process text data
                    string pastedText = e.DataObject.GetData(DataFormats.Text) as string ?? e.DataObject.GetData(DataFormats.UnicodeText) as string;

                    if (pastedText != null)
                    {
                        // An empty selection gives an empty range, so the text is inserted at the
                        // caret.
                        var textRange = new TextRange(richTextBox.Selection.Start, richTextBox.Selection.End);

                        // Replace \r\n with \r to ensure only one line break is registered
                        textRange.Text = pastedText.Replace("\r\n", "\r");

                        // Reset the caret position
                        richTextBox.CaretPosition = textRange.End;

                        // The default paste is cancelled only after the text has already been
                        // put in over the selection, which also keeps the source formatting out.
                        e.CancelCommand(); // Cancel the paste operation
                    }
                }
                else
                {
                    e.CancelCommand(); // Cancel paste if not text
                }
            }
            catch (Exception ex)
            {
                // Newlines are flattened before the exception text is reported.
                SentryHelper.TrackEvent(SentryHelper.TrackEventTypes.UNHANDLED_EXCEPTION, SentryHelper.EventState.Error, new Dictionary<string, string> { { "MainTextBox_Pasting", SanitizeMessage(ex.ToString()) } });
            }
        }

        private void MainTextBox_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            try
            {
                // Check if the Enter key is pressed
                if (e.Key == Key.Return && !Keyboard.Modifiers.HasFlag(ModifierKeys.Shift))
                {
                    // Mark the event as handled to prevent default behavior
                    e.Handled = true;

                    // Get the RichTextBox instance
                    if (sender is RichTextBox richTextBox)
                    {
                        // Plain Enter inserts a line break inside the current paragraph rather
                        // than starting a new one; Shift+Enter is left to the default handling.
                        TextPointer caretPosition = richTextBox.CaretPosition;

                        // Insert a line break at the caret
                        caretPosition.InsertLineBreak();

                        // Move the caret to the next position after inserting the break
                        richTextBox.CaretPosition = caretPosition.GetNextInsertionPosition(LogicalDirection.Forward);
                    }
                }
                else if (Keyboard.Modifiers == ModifierKeys.Control)
                {
                    if (e.Key == Key.B)
                    {
                        // toggle bold
                        EditingCommands.ToggleBold.Execute(null, MainTextBox);
                        e.Handled = true;
                    }
                    else if (e.Key == Key.I)
                    {
                        // toggle italic
                        EditingCommands.ToggleItalic.Execute(null, MainTextBox);
                        e.Handled = true;
                    }
                    else if (e.Key == Key.U)
                    {
                        // toggle underline
                        EditingCommands.ToggleUnderline.Execute(null, MainTextBox);
                        e.Handled = true;
                    }
                }

            }
            catch (Exception ex)
            {
                SentryHelper.TrackEvent(SentryHelper.TrackEventTypes.UNHANDLED_EXCEPTION, SentryHelper.EventState.Error, new Dictionary<string, string> { { "MainTextBox_PreviewKeyDown", SanitizeMessage(ex.ToString()) } });
            }
        }

        private string SanitizeMessage(string text)
        {
            // Each CR and each LF becomes a space separately, so "\r\n" turns into two spaces.
            return text.Replace("\n", " ").Replace("\r", " ");
        }

        private void ShowGenerateScriptPanel_Click(object sender, RoutedEventArgs e)
        {
            // The setter collapses the second toolbar column to width 0 for this mode.
            ScriptGenerationMode = "show-controls";
        }

        private void GenerateScript_Click(object sender, RoutedEventArgs e)
        {
            // A click while the result is shown resets the mode to "none"; any other state starts
            // a new round.
            if (ScriptGenerationMode == "generated")
            {
                ScriptGenerationMode = "none";
                return;
            }

            ScriptGenerationMode = "generating";
            // Waits three seconds on a background thread, then marshals back through the
            // Dispatcher, because the dependency property may only be set on the UI thread. Each
            // click outside the "generated" state starts its own thread.
            new Thread(() =>
            {
                Thread.Sleep(3000); // Simulate some work
                this.Dispatcher.Invoke(new Action(() =>
                {
                    ScriptGenerationMode = "generated";
                }));

            }).Start();
        }

        private void CancelAIPrompt_Click(object sender, RoutedEventArgs e)
        {
            ScriptGenerationMode = "none";
        }

        private void RegenerateAIPrompt_Click(object sender, RoutedEventArgs e)
        {
            // Sets only the mode: unlike GenerateScript_Click it starts no thread, so nothing here
            // moves it on to "generated".
            ScriptGenerationMode = "generating";
        }

        private void EditAIPrompt_Click(object sender, RoutedEventArgs e)
        {
            ScriptGenerationMode = "show-controls";
        }



        private void PlayButton_Click(object sender, RoutedEventArgs e)
        {
            InitializeScrolling();
        }

        public void TogglePlay()
        {
            // PlayButton_Click ignores its arguments, so passing nulls is enough to toggle
            // scrolling.
            PlayButton_Click(null, null);
        }

        private void PlaySeekButton_Click(object sender, RoutedEventArgs e)
        {
            if (sender is FrameworkElement button)
            {
                // A Tag of "backward" scrolls up by 100 pixels; any other Tag scrolls down by 100.
                string direction = button.Tag.ToString();
                double currentOffset = MainTextBox.VerticalOffset;
                MainTextBox.ScrollToVerticalOffset(currentOffset + (direction.Equals("backward") ? -100 : 100));
            }
        }

        private void FontSizeButton_Click(object sender, RoutedEventArgs e)
        {
            if (sender is FrameworkElement button)
            {
                string tag = button.Tag.ToString();
                // A Tag of "smaller" steps down by 2 and any other Tag steps up by 2. A result
                // outside 12 to 28 keeps the current size, so from 16 two "smaller" clicks reach
                // 12 and a third leaves it at 12.
                double newSize = this.TextFontSize + (tag.Equals("smaller") ? -2 : 2); // Font size increment/decrement
                if (newSize < 12 || newSize > 28)
                    newSize = TextFontSize;
                TextFontSize = newSize;
            }
        }

        private void ToggleSpeedControls_Click(object sender, RoutedEventArgs e)
        {
            // The speed and size panels are shown one at a time; opening one closes the other.
            ShowSpeedPanel = true;
            ShowSizePanel = false;
        }

        private void ToggleSizeControls_Click(object sender, RoutedEventArgs e)
        {
            ShowSizePanel = true;
            ShowSpeedPanel = false;
        }

        private void InitializeScrolling()
        {
            // The first call creates a 10 ms timer and starts it; later calls start or stop the
            // same timer based on AutoScrolling. AutoScrolling is flipped at the end in every
            // case, and because Loaded sets it to false, the first call turns it on.
            if (scrollTimer == null)
            {
                scrollTimer = new DispatcherTimer
                {
                    Interval = TimeSpan.FromMilliseconds(10) // Adjust based on necessary smoothness
                };
                scrollTimer.Tick += ScrollTimer_Tick;
                scrollTimer.Start();
            }
            else
            {
                if (AutoScrolling)
                {
                    scrollTimer.Stop();
                }
                else
                {
                    scrollTimer.Start();
                }
            }
            AutoScrolling = !AutoScrolling;
        }

        private void ScrollTimer_Tick(object sender, EventArgs e)
        {
            // ScrollSpeed scales the step by 1 + 0.25 times its size, multiplying for positive
            // values and dividing for negative ones. ScrollSpeed 4 gives 0.2 × 2 = 0.4 px per tick
            // and ScrollSpeed -4 gives 0.2 / 2 = 0.1 px, against 0.2 px at zero.
            double baseStepSize = 0.2; // The base number of pixels to move each tick. Adjust this value as needed.

            // Adjust scrolling speed based on ScrollSpeed value
            if (ScrollSpeed != 0)
            {
                if (ScrollSpeed > 0)
                {
                    baseStepSize *= 1 + (ScrollSpeed * 0.25); // Increase the step size for positive ScrollSpeed
                }
                else
                {
                    // for negative ScrollSpeed
                    baseStepSize /= 1 + (Math.Abs(ScrollSpeed) * 0.25); // Decrease the step size for negative ScrollSpeed
                }
            }

            double newOffset = MainTextBox.VerticalOffset + baseStepSize;
            // ExtentHeight minus ViewportHeight is the largest possible offset. When the next step
            // would pass it, scrolling stops and AutoScrolling is cleared, so the next play
            // request restarts the same timer.
            if (newOffset <= MainTextBox.ExtentHeight - MainTextBox.ViewportHeight)
            {
                MainTextBox.ScrollToVerticalOffset(newOffset);
            }
            else
            {
                scrollTimer.Stop();
                AutoScrolling = false;
            }
        }

        private void SetScrollSpeed_Click(object sender, RoutedEventArgs e)
        {
            if (sender is FrameworkElement button)
            {
                // Only the Tags "slower" and "faster" act. Each click changes ScrollSpeed by 1,
                // but only while it is still inside the slider's Minimum and Maximum at the time
                // of the check.
                string direction = button.Tag.ToString();
                if (direction.Equals("slower"))
                {
                    if (ScrollSpeed > ScrollSpeedSlider.Minimum)
                        ScrollSpeed -= 1;
                }
                else if (direction.Equals("faster"))
                {
                    if (ScrollSpeed < ScrollSpeedSlider.Maximum)
                        ScrollSpeed += 1;
                }

            }
        }
    }
}
