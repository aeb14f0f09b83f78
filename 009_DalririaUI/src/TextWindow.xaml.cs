/*
 * Provides a small editor window where the user writes plain text, code or markdown with syntax
 * highlighting and then hands it off for upload. The style comes from saved settings when the
 * window opens and picks the highlighter. Ctrl+Enter or the button writes the text to a file whose
 * name depends on the style, queues an upload message and closes the window. On close, the window
 * asks before discarding unsent text, saves the style, unhooks its handlers and asks the manager
 * to destroy the composer.
 */
using AurelienRibon.Ui.SyntaxHighlightBox;
using Dalriria.Core;
using Dalriria.Core.Helpers;
using Dalriria.Core.Messenger;
using System;
using System.ComponentModel;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;

namespace Dalriria.UI
{
    /// <summary>
    /// Interaction logic for TextWindow.xaml
    /// </summary>
    public partial class TextWindow : Window
    {
        public static readonly DependencyProperty TextStyleProperty =
            DependencyProperty.Register("TextStyle", typeof(string), typeof(TextWindow), new UIPropertyMetadata("Text"));

        public string TextStyle
        {
            get { return (string)this.GetValue(TextStyleProperty); }
            set { this.SetValue(TextStyleProperty, value); }
        }

        public TextWindow()
        {
            InitializeComponent();
            LoadSettings();

            this.KeyDown += TextWindow_KeyDown;
            this.Closing += Window_Closing;

            // The highlighter is looked up by the style name, so LoadSettings must run before this
            // line to set TextStyle.
            this.shbox.CurrentHighlighter = HighlighterManager.Instance.Highlighters[TextStyle];
            this.shbox.Focus();
        }

        private void TextWindow_KeyDown(object sender, KeyEventArgs e)
        {
            // Only the left Ctrl key counts, and both keys must be held when any key-down arrives.
            if (e.IsDown && Keyboard.IsKeyDown(Key.LeftCtrl) && Keyboard.IsKeyDown(Key.Return))
            {
                Upload();
            }
        }

        private void LoadSettings()
        {
            TextStyle = Settings.Default.TextEditorSelectedStyle;
        }

        private void SaveSettings()
        {
            // The background task only queues the save back onto the UI thread, and any exception
            // from saving is swallowed. TextStyle is read when the queued action runs, not when it
            // was queued.
            Task.Factory.StartNew(() =>
            {
                this.Dispatcher.BeginInvoke(new Action(() =>
                {
                    try
                    {
                        Settings.Default.TextEditorSelectedStyle = TextStyle;
                        UserData.SaveSettings(JSSettingsType.AppOptions, false);
                    }
                    catch
                    {
                    }
                }));
            });
        }

        private void Button_Click(object sender, RoutedEventArgs e)
        {
            Upload();
        }

        private void Upload()
        {
            // Whitespace-only text is ignored: nothing is written and the window stays open.
            if (shbox.Text.Trim().Length == 0)
            {
                return;
            }

            // The note file name is the default. "Code" and "Markdown" each get their own name, so
            // for example a Markdown style uses GetMarkdownFileName.
            var fileName = JSHelperFuncs.GetNoteFileName();
            if (TextStyle == "Code")
            {
                fileName = JSHelperFuncs.GetCodeFileName();
            }
            else if (TextStyle == "Markdown")
            {
                fileName = JSHelperFuncs.GetMarkdownFileName();
            }

            System.IO.File.WriteAllText(fileName, shbox.Text);

            UploadFile(fileName);

            // Clearing the text first means Window_Closing finds it empty and closes without the
            // discard prompt.
            shbox.Text = "";
            this.Close();
        }

        private void UploadFile(string file)
        {
            // After a 100 ms wait on a worker thread, the message is built and sent on the UI
            // thread, with the file path, Delete set to true and the text composer as the source.
            Task.Factory.StartNew(() =>
            {
                Thread.Sleep(100);
                this.Dispatcher.BeginInvoke(new Action(() =>
                {
                    var data = new System.Collections.Generic.Dictionary<string, object>
                        {
                            { "File", file },
                            { "Delete", true },
                            { "UploadSource", UploadSource.TextComposer }
                        };
                    MessageManager.Shared.SendMessage(new JSMessage(JSMessageNames.TryUploadFiles, data));
                }));
            });
        }

        private void Window_Closing(object sender, CancelEventArgs e)
        {
            // The prompt appears only for non-blank text. Answering No cancels the close and
            // returns before the settings are saved or the handlers are unhooked, so the window
            // keeps working.
            if (this.shbox.Text.Trim().Length > 0)
            {
                var messageBoxResult = MessageBox.Show("Your changes will be lost if you close this window", "Discard Changes?", System.Windows.MessageBoxButton.YesNo, MessageBoxImage.Question);
                if (messageBoxResult == System.Windows.MessageBoxResult.No)
                {
                    e.Cancel = true;
                    return;
                }
            }
            SaveSettings();

            this.KeyDown -= TextWindow_KeyDown;
            this.Closing -= Window_Closing;

            this.Visibility = Visibility.Hidden;

            SYVAVOManager.Shared.UIMessageHandler(new JSMessage(JSMessageNames.DestroyTextComposer));
        }

        /// <summary>
        /// Code mode shows line numbers and turns off wrapping, and every other style hides them
        /// and wraps. The placeholder and highlighter follow the chosen style each time.
        /// </summary>
        private void TextStyleComboBox_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        {
            string textStyle = (sender as System.Windows.Controls.ComboBox).SelectedValue as string;

            this.shbox.CurrentHighlighter = HighlighterManager.Instance.Highlighters[textStyle];
            if (textStyle == "Code")
            {
                this.shbox.IsLineNumbersMarginVisible = true;
                this.shbox.TextWrapping = TextWrapping.NoWrap;
            }
            else
            {
                this.shbox.IsLineNumbersMarginVisible = false;
                this.shbox.TextWrapping = TextWrapping.Wrap;
            }
            this.shbox.PlaceholderText = getPlaceHolderText(textStyle);
            this.shbox.CurrentHighlighterChanged();
        }

        private string getPlaceHolderText(string style)
        {
            // For example, "Code" gives "Press CTRL+Enter to upload your code when you're done".
            return $"Press CTRL+Enter to upload your {style.ToLower()} when you're done";
        }
    }
}
