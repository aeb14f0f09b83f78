/*
 * Turns a bound string of delimited e-mail addresses into inline token chips inside a templated
 * RichTextBox, and keeps that string in step as the user types, pastes, copies, cuts or deletes.
 * Typed text is resolved into a Token through ResolveToken, then placed by ReplaceTextWithToken as
 * an InlineUIContainer holding a TokenItem, and its key is appended to Text through
 * SetTextInternal. Two flags keep the two directions apart: _surpressTextChanged stops internal
 * writes to Text from rebuilding the document, and _surpressTextChangedEvent stops ExtractToken
 * from reacting to the document edits this class makes itself. OnApplyTemplate must run before
 * most members, since they use the RichTextBox part, the popup and the WatermarkText block without
 * null checks. A ListBox inside a popup shows suggestions that the keyboard or mouse can turn into
 * tokens.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using Dalriria.UI.UIHelper;

namespace Xceed.Wpf.Toolkit
{
    /// <summary>
    /// Items control whose ItemsSource is searched through SearchMemberPath and ValueMemberPath to
    /// map typed addresses onto data items; unmatched addresses become tokens whose item is the
    /// address string itself.
    /// </summary>
    public class TokenizedTextBox : ItemsControl
    {
        /// <summary>
        /// Template part PART_ContentHost; every token and every piece of pending text lives in its
        /// document.
        /// </summary>
        private RichTextBox _rtb;
        /// <summary>
        /// Created once in the constructor and reparented into each newly applied popup, so it
        /// survives template changes.
        /// </summary>
        private ListBox _suggestionBox;
        private List<String> _suggestions;
        private Popup _popup;
        /// <summary>
        /// Raised by ExtractToken with the text of the run around the caret whenever that text does
        /// not resolve to a token.
        /// </summary>
        public event EmailTextChangedHandler EmailTextChanged;
        /// <summary>
        /// Set only inside SetTextInternal, so OnTextChanged skips rebuilding the document when
        /// Text is written by this class.
        /// </summary>
        private bool _surpressTextChanged;
        /// <summary>
        /// Set around internal document edits so the TextChanged events they raise do not call
        /// ExtractToken again on half-finished state.
        /// </summary>
        private bool _surpressTextChangedEvent;

        /// <summary>
        /// Text of the whole run around the caret, joined from its part before and its part after
        /// the caret; empty before the template is applied.
        /// </summary>
        public String TokenText
        {
            get
            {
                if (_rtb == null)
                {
                    return "";
                }
                return _rtb.CaretPosition.GetTextInRun(LogicalDirection.Backward) + _rtb.CaretPosition.GetTextInRun(LogicalDirection.Forward);
            }
        }

        public String SearchMemberPath
        {
            get { return (String)GetValue(SearchMemberPathProperty); }
            set { SetValue(SearchMemberPathProperty, value); }
        }

        /// <summary>
        /// Setting a list opens the popup and preselects the first entry, so it needs the template
        /// applied first; the popup reference is only assigned in OnApplyTemplate.
        /// </summary>
        public List<String> Suggestions
        {
            get
            {
                return _suggestions;
            }
            set
            {
                _suggestions = value;
                _suggestionBox.ItemsSource = value;
                _popup.IsOpen = true;
                _suggestionBox.SelectedIndex = 0;
            }
        }

        public static readonly DependencyProperty SearchMemberPathProperty =
            DependencyProperty.Register(
                "SearchMemberPath",
                typeof(String),
                typeof(TokenizedTextBox),
                new UIPropertyMetadata(String.Empty));

        /// <summary>
        /// ResolveToken drops only the final character of text that ends with this value, so the
        /// resolving path works on a delimiter one character long, such as the default comma.
        /// </summary>
        public String TokenDelimiter
        {
            get { return (String)GetValue(TokenDelimiterProperty); }
            set { SetValue(TokenDelimiterProperty, value); }
        }

        public static readonly DependencyProperty TokenDelimiterProperty =
            DependencyProperty.Register(
                "TokenDelimiter",
                typeof(String),
                typeof(TokenizedTextBox),
                new UIPropertyMetadata(","));

        public DataTemplate TokenTemplate
        {
            get { return (DataTemplate)GetValue(TokenTemplateProperty); }
            set { SetValue(TokenTemplateProperty, value); }
        }

        public static readonly DependencyProperty TokenTemplateProperty =
            DependencyProperty.Register(
                "TokenTemplate",
                typeof(DataTemplate),
                typeof(TokenizedTextBox),
            new UIPropertyMetadata((DataTemplate)null));

        /// <summary>
        /// Points the default style key at this type so the theme supplies the template with
        /// PART_ContentHost, SuggestionPopup and WatermarkText.
        /// </summary>
        static TokenizedTextBox()
        {
            FrameworkElement.DefaultStyleKeyProperty.OverrideMetadata(typeof(TokenizedTextBox), new FrameworkPropertyMetadata(typeof(TokenizedTextBox)));
        }

        /// <summary>
        /// Binds the Delete command to DeleteToken, which expects the command parameter to be the
        /// key of the token to remove.
        /// </summary>
        public TokenizedTextBox()
        {
            CommandBindings.Add(new CommandBinding(TokenizedTextBoxCommands.Delete, DeleteToken));
            _suggestionBox = new ListBox();
            _suggestionBox.ItemsSource = Suggestions;
        }

        /// <summary>
        /// Guards the set-and-clear of _surpressTextChanged in SetTextInternal.
        /// </summary>
        private object _textLock = new object();

        public String Text
        {
            get { return (String)GetValue(TextProperty); }
            set { SetValue(TextProperty, value); }
        }

        public static readonly DependencyProperty TextProperty =
            DependencyProperty.Register(
                "Text",
                typeof(String),
                typeof(TokenizedTextBox),
                new UIPropertyMetadata(null, OnTextChanged));

        /// <summary>
        /// Callback for changes to TextProperty; hands old and new values to the instance method so
        /// subclasses can override it.
        /// </summary>
        private static void OnTextChanged(DependencyObject o, DependencyPropertyChangedEventArgs e)
        {
            TokenizedTextBox obj = o as TokenizedTextBox;
            if (obj != null)
            {
                obj.OnTextChanged((String)e.OldValue, (String)e.NewValue);
            }
        }

        /// <summary>
        /// Rebuilds every token from the new value when Text is set from outside; internal writes
        /// through SetTextInternal return at once because of the flag.
        /// </summary>
        protected virtual void OnTextChanged(String oldValue, String newValue)
        {
            if (_rtb == null || _surpressTextChanged)
            {
                return;
            }

            // Walks blocks and inlines from the end so removal by index does not shift the items
            // still to visit; this clears chips and pending text alike.
            for (int i = _rtb.Document.Blocks.Count; i > 0;)
            {
                Paragraph p = _rtb.Document.Blocks.ElementAt(--i) as Paragraph;
                if (p == null)
                {
                    continue;
                }
                for (int j = p.Inlines.Count; j > 0;)
                {
                    Inline inline = p.Inlines.ElementAt(--j);
                    p.Inlines.Remove(inline);
                }
            }

            // tokenize the new text value
            if (!String.IsNullOrEmpty(newValue))
            {
                foreach (String tokenKey in Text.Split(new string[] { TokenDelimiter }, StringSplitOptions.RemoveEmptyEntries))
                {
                    Paragraph p = _rtb.CaretPosition.Paragraph;
                    Token token = new Token(TokenDelimiter)
                    {
                        TokenKey = tokenKey,
                        Item = ResolveItemByTokenKey(tokenKey)
                    };

                    // Keys that fail the e-mail check get no chip, yet stay in Text, unlike
                    // InitializeTokensFromText, which strips them.
                    if (ValidateToken(tokenKey))
                    {
                        p.Inlines.Add(CreateTokenContainer(token));
                    }
                }
            }
        }


        /// <summary>
        /// Names the property whose value becomes a token's key once a typed address matches an
        /// item through SearchMemberPath.
        /// </summary>
        public static readonly DependencyProperty ValueMemberPathProperty =
            DependencyProperty.Register(
                "ValueMemberPath",
                typeof(String),
                typeof(TokenizedTextBox),
                new UIPropertyMetadata(String.Empty));

        public String ValueMemberPath
        {
            get { return (String)GetValue(ValueMemberPathProperty); }
            set { SetValue(ValueMemberPathProperty, value); }
        }

        /// <summary>
        /// The scroll bars of the text area (PART_ContentHost) in the template.
        /// </summary>
        public static readonly DependencyProperty VerticalScrollBarVisibilityProperty =
            ScrollViewer.VerticalScrollBarVisibilityProperty.AddOwner(typeof(TokenizedTextBox));

        public static readonly DependencyProperty HorizontalScrollBarVisibilityProperty =
            ScrollViewer.HorizontalScrollBarVisibilityProperty.AddOwner(typeof(TokenizedTextBox));

        public ScrollBarVisibility VerticalScrollBarVisibility
        {
            get { return (ScrollBarVisibility)GetValue(VerticalScrollBarVisibilityProperty); }
            set { SetValue(VerticalScrollBarVisibilityProperty, value); }
        }

        public ScrollBarVisibility HorizontalScrollBarVisibility
        {
            get { return (ScrollBarVisibility)GetValue(HorizontalScrollBarVisibilityProperty); }
            set { SetValue(HorizontalScrollBarVisibilityProperty, value); }
        }


        /// <summary>
        /// Moves event hooks from any earlier template's parts to the new ones, then builds chips
        /// from the current Text.
        /// </summary>
        public override void OnApplyTemplate()
        {
            base.OnApplyTemplate();

            // Unhooks the old RichTextBox first, so a reapplied template does not leave two sets
            // of handlers running.
            if (_rtb != null)
            {
                _rtb.TextChanged -= RichTextBox_TextChanged;
                _rtb.PreviewKeyDown -= RichTextBox_PreviewKeyDown;
                DataObject.RemovePastingHandler(_rtb, OnPasteCommand);
                DataObject.RemoveCopyingHandler(_rtb, OnCopyCommand);
            }

            // May be null if the template lacks this part; the handlers below are then not
            // attached.
            _rtb = this.GetTemplateChild("PART_ContentHost") as RichTextBox;

            if (_rtb != null)
            {
                _rtb.TextChanged += RichTextBox_TextChanged;
                _rtb.PreviewKeyDown += RichTextBox_PreviewKeyDown;
                DataObject.AddPastingHandler(_rtb, OnPasteCommand);
                DataObject.AddCopyingHandler(_rtb, OnCopyCommand);
            }

            // Detaches the shared suggestion list from the old popup before it is placed in the
            // new one, since an element can have only one logical parent.
            if (_popup != null)
            {
                _popup.Child = null;
                _suggestionBox.PreviewMouseDown -= _suggestionBox_PreviewMouseDown;
            }

            _popup = this.GetTemplateChild("SuggestionPopup") as Popup;

            if (_popup != null)
            {
                _popup.Child = _suggestionBox;
                _suggestionBox.PreviewMouseDown += _suggestionBox_PreviewMouseDown;
                _popup.AllowsTransparency = true;
            }

            // Runs last because it reads _rtb; with a non-empty Text it needs PART_ContentHost to
            // exist.
            InitializeTokensFromText();
        }

        /// <summary>
        /// Replaces the platform copy so only token keys reach the clipboard; a null argument, as
        /// passed from the Ctrl+X path, skips the cancel step.
        /// </summary>
        private void OnCopyCommand(object sender, DataObjectCopyingEventArgs e)
        {
            if (e != null)
            {
                e.Handled = true;
                e.CancelCommand();
            }

            // Gathers keys of chips that lie wholly inside the selection. The loops run from last
            // inline to first, so the keys come out in reverse document order, and plain text runs
            // are never copied.
            string selectedText = "";
            for (int i = _rtb.Document.Blocks.Count; i > 0;)
            {
                Paragraph p = _rtb.Document.Blocks.ElementAt(--i) as Paragraph;
                if (p == null)
                {
                    continue;
                }
                for (int j = p.Inlines.Count; j > 0;)
                {
                    InlineUIContainer iuic = p.Inlines.ElementAt(--j) as InlineUIContainer;
                    if (iuic != null && _rtb.Selection.Contains(iuic.ContentStart) && _rtb.Selection.Contains(iuic.ContentEnd))
                    {
                        TokenItem ti = iuic.Child as TokenItem;
                        if (ti != null)
                        {
                            selectedText += ti.TokenKey;
                        }
                    }
                }
            }
            // An empty result leaves the clipboard untouched.
            if (selectedText != null && selectedText.Length > 0)
            {
                Clipboard.SetText(selectedText, TextDataFormat.Text);
            }
        }


        /// <summary>
        /// Replaces the platform paste: each clipboard entry becomes a chip if it is a valid
        /// address and red plain text if not.
        /// </summary>
        private void OnPasteCommand(object sender, DataObjectPastingEventArgs e)
        {
            if (e != null)
            {
                e.Handled = true;
                e.CancelCommand();
            }

            // Image content blocks the paste entirely, even if text is also present.
            if (!Clipboard.ContainsImage() && Clipboard.ContainsText())
            {
                // Clears the selection first so pasted entries take the place of any selected
                // content.
                _rtb.Selection.Text = "";
                // Newlines, carriage returns, commas and semicolons all separate entries here,
                // whatever TokenDelimiter is set to.
                String[] itemNames = Clipboard.GetText().Split(new char[] { '\n', ',', ';', '\r' }, StringSplitOptions.RemoveEmptyEntries);

                for (int i = 0; i < itemNames.Count(); i++)
                {
                    String item = itemNames[i];
                    if (item.Contains('<') && item.Contains('>'))
                    {
                        item = item.Split(new char[] { '<', '>' })[1];
                    }   
                    // Tries one symbol past the caret, then the caret itself, then the document
                    // start, so there is always a position at which to insert.
                    TextPointer caretPosition = _rtb.CaretPosition.GetPositionAtOffset(1);
                    if (caretPosition == null)
                    {
                        caretPosition = _rtb.CaretPosition.GetPositionAtOffset(0);
                    }
                    if (caretPosition == null)
                    {
                        caretPosition = _rtb.Document.ContentStart;
                    }

                    // Token cannot be null here, because ResolveToken runs the same e-mail check
                    // that this branch has already passed.
                    if (SYVAVOUtility.IsValidEmail(item))
                    {
                        _surpressTextChangedEvent = true;
                        Token token = ResolveToken(item + TokenDelimiter);

                        if (ValidateToken(item))
                        {
                            // The InlineUIContainer constructor that takes a position inserts the
                            // chip into the document there, so no separate Add is needed.
                            InlineUIContainer tokenContainer = new InlineUIContainer(CreateTokenItem(token), caretPosition);
                            tokenContainer.BaselineAlignment = BaselineAlignment.Center;
                            if (caretPosition != null)
                            {
                                _rtb.CaretPosition = caretPosition;
                            }
                        }
                        // Appends through SetTextInternal so OnTextChanged does not wipe and
                        // rebuild the chips just inserted.
                        SetTextInternal(Text + token.TokenKey);
                        _surpressTextChangedEvent = false;
                    }
                    else
                    {
                        // Invalid entries are appended in red at the end of the caret's paragraph,
                        // matching the red that ResolveTokenBySearchMemberPath gives to rejected
                        // text.
                        if (_rtb.CaretPosition.Paragraph != null)
                        {
                            Paragraph p = _rtb.CaretPosition.Paragraph;
                            Run n = new Run(item);
                            n.Foreground = Brushes.Red;
                            p.Inlines.Add(n);
                            TextPointer tp = _rtb.CaretPosition.GetPositionAtOffset(item.Length);
                            if (tp != null)
                            {
                                _rtb.CaretPosition = tp;
                            }
                        }
                    }
                }
                // Steps past the last inserted content so further typing starts after it.
                TextPointer nextPosition = _rtb.CaretPosition.GetPositionAtOffset(1);
                if (nextPosition != null)
                {
                    _rtb.CaretPosition = nextPosition;
                }
            }
        }

        /// <summary>
        /// Any click on the control, not only on the text area, sends keyboard focus to the
        /// RichTextBox.
        /// </summary>
        protected override void OnPreviewMouseUp(MouseButtonEventArgs e)
        {
            base.OnPreviewMouseUp(e);

            FocusRichTextBox();
        }

        /// <summary>
        /// Forwards focus from the control itself to the inner RichTextBox, which is the element
        /// that takes input.
        /// </summary>
        protected override void OnGotFocus(RoutedEventArgs e)
        {
            base.OnGotFocus(e);

            FocusRichTextBox();
        }

        /// <summary>
        /// Every document change tries to resolve the run at the caret into a token, unless an
        /// internal edit has set the suppression flag.
        /// </summary>
        private void RichTextBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            ExtractToken();

            // Undo and redo can bring back or remove chips without passing through the key
            // handlers, so Text is rebuilt from the chips now present, in reverse document order,
            // and the watermark is updated.
            if (e.UndoAction == UndoAction.Redo || e.UndoAction == UndoAction.Undo)
            {
                String tokenText = "";
                for (int i = _rtb.Document.Blocks.Count; i > 0;)
                {
                    Paragraph p = _rtb.Document.Blocks.ElementAt(--i) as Paragraph;
                    if (p == null)
                    {
                        continue;
                    }
                    for (int j = p.Inlines.Count; j > 0;)
                    {
                        InlineUIContainer iuic = p.Inlines.ElementAt(--j) as InlineUIContainer;
                        if (iuic != null)
                        {
                            TokenItem ti = iuic.Child as TokenItem;
                            if (ti != null)
                            {
                                tokenText += ti.TokenKey;
                            }
                        }
                    }
                }

                SetTextInternal(tokenText);
                if (Text == null || Text.Length == 0)
                {
                    (this.GetTemplateChild("WatermarkText") as TextBlock).Visibility = Visibility.Visible;
                }
                else
                {
                    (this.GetTemplateChild("WatermarkText") as TextBlock).Visibility = Visibility.Hidden;
                }
            }
        }

        /// <summary>
        /// Resolves pending text from code by passing a synthetic Tab press through the key
        /// handler; Tab converts the run before the caret without marking the key handled.
        /// </summary>
        public void TryResolveToken()
        {
            KeyEventArgs fauxKeyEvent = new KeyEventArgs(Keyboard.PrimaryDevice, Keyboard.PrimaryDevice.ActiveSource, 0, Key.Tab)
            {
                RoutedEvent = UIElement.KeyDownEvent
            };

            RichTextBox_PreviewKeyDown(null, fauxKeyEvent);
        }

        /// <summary>
        /// Central keyboard handler: clipboard shortcuts, suggestion navigation, removing chips
        /// with Backspace or Delete, and committing text on separator keys.
        /// </summary>
        private void RichTextBox_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            // Ctrl+C and a bare Ctrl press pass through unhandled, so the copy reaches
            // OnCopyCommand through the platform copy command.
            if (((e.Key == Key.C || e.Key == Key.X) && Keyboard.Modifiers == ModifierKeys.Control) ||
                (e.Key == Key.LeftCtrl || e.Key == Key.RightCtrl))
            {
                e.Handled = false;
                // Cut is done by hand: copy token keys, clear the selection, then rebuild Text
                // from the chips that remain.
                if (e.Key == Key.X)
                {
                    OnCopyCommand(this, null);
                    _rtb.Selection.Text = "";
                    String remainingText = "";
                    foreach (Paragraph cutParagraph in _rtb.Document.Blocks.OfType<Paragraph>())
                    {
                        foreach (InlineUIContainer cutContainer in cutParagraph.Inlines.OfType<InlineUIContainer>())
                        {
                            TokenItem cutItem = cutContainer.Child as TokenItem;
                            if (cutItem != null)
                            {
                                remainingText += cutItem.TokenKey;
                            }
                        }
                    }
                    SetTextInternal(remainingText);
                    e.Handled = true;
                }
                return;
            }

            // Set by Backspace or Delete to the chip next to the caret; its key is removed from
            // Text at the end of the method.
            InlineUIContainer iuicToDelete = null;
            TextPointer caretPosition = _rtb.CaretPosition;
            // Without context positions on both sides, such as in an empty document, the key gets
            // the default behaviour.
            TextPointer previousPosition = caretPosition.GetNextContextPosition(LogicalDirection.Backward);
            TextPointer nextPosition = caretPosition.GetNextContextPosition(LogicalDirection.Forward);
            if (previousPosition == null || nextPosition == null)
            {
                return;
            }

            // Repaints the content on both sides of the caret black, undoing red marks from an
            // earlier failed resolve, then restores the user's selection.
            TextPointer selectionStart = _rtb.Selection.Start;
            TextPointer selectionEnd = _rtb.Selection.End;
            _rtb.Selection.Select(caretPosition, previousPosition);
            _rtb.Selection.ApplyPropertyValue(Inline.ForegroundProperty, Brushes.Black);
            _rtb.Selection.Select(caretPosition, nextPosition);
            _rtb.Selection.ApplyPropertyValue(Inline.ForegroundProperty, Brushes.Black);
            _rtb.Selection.Select(selectionStart, selectionEnd);

            // allow the Escape key to escape out of the pop-up
            if (_popup != null && _popup.IsOpen && _suggestionBox.Items.Count > 0)
            {
                  // Get the input on the TextBox, moving the arrows to navigate trough all the possible emails left
                 if (e.Key == Key.Down || e.Key == Key.Up)
                {
                    // Moves the highlight and clamps it to the list: with 3 items and index 2
                    // selected, Down gives 3, which is clamped back to 2.
                    int index = _suggestionBox.SelectedIndex;
                    index = index + (Key.Down == e.Key ? 1 : -1);
                    if (index < 0)
                    {
                        index = 0;
                    }
                    else if (index >= _suggestionBox.Items.Count)
                    {
                        index = _suggestionBox.Items.Count - 1;
                    }

                    _suggestionBox.SelectedIndex = index;
                    _suggestionBox.ScrollIntoView(_suggestionBox.Items[index]);

                    e.Handled = true;
 
                    return;
                } 
                //select the email from the list (by using Enter)
                else if (e.Key == Key.Return)
                {
                    // Return with no selected entry falls through: the popup closes and the Return
                    // branch below tries to resolve the typed text.
                    if (_suggestionBox.SelectedIndex >= 0)
                    {
                        String suggestion = _suggestionBox.Items[_suggestionBox.SelectedIndex].ToString();
                        _popup.IsOpen = false;
                        ReplaceRunWithText(suggestion);
                        e.Handled = true;
                        return;
                    }
                } 
                else if (e.Key == Key.Escape)
                {
                    _popup.IsOpen = false;
                    e.Handled = true;
                    return;
                }
            }

            // Any other key closes the suggestion list.
            if (_popup != null) 
            { 
                _popup.IsOpen = false; 
            }

            String text = "";

            // handling Backspace
            if (e.Key == Key.Back)
            {
                // Only acts when a chip sits directly before the caret; otherwise the RichTextBox
                // performs a normal backspace over text.
                iuicToDelete = _rtb.CaretPosition.GetAdjacentElement(LogicalDirection.Backward) as InlineUIContainer;
                if (iuicToDelete == null)
                {
                    return;
                }
                // Clears any selection, then rebuilds Text from every chip the selection does not
                // contain, collecting keys from the last inline to the first.
                _rtb.Selection.Text = "";
                for (int i = _rtb.Document.Blocks.Count; i > 0;)
                {
                    Paragraph p = _rtb.Document.Blocks.ElementAt(--i) as Paragraph;
                    if (p == null)
                    {
                        continue;
                    }
                    for (int j = p.Inlines.Count; j > 0;)
                    {
                        Inline inline = p.Inlines.ElementAt(--j);
                        InlineUIContainer iuic = inline as InlineUIContainer;
                        if (iuic != null)
                        {
                            if (_rtb.Selection.Contains(iuic.ContentStart) && _rtb.Selection.Contains(iuic.ContentEnd))
                            {
                                p.Inlines.Remove(inline);
                                e.Handled = true;
                            }
                            else
                            {
                                TokenItem ti = iuic.Child as TokenItem;
                                if (ti != null)
                                {
                                    text += ti.TokenKey;
                                }
                            }
                        }
                    }
                }

                // Requires the template to have a TextBlock named WatermarkText, since its lookup
                // below is not checked for null.
                SetTextInternal(text);

                if (Text == null || Text.Length == 0)
                {
                    (this.GetTemplateChild("WatermarkText") as TextBlock).Visibility = Visibility.Visible;
                    if (_popup != null)
                    {
                        _popup.IsOpen = false;
                    }
                }
                if (e.Handled)
                {
                    return;
                }
            }
            // handling Delete 
            else if (e.Key == Key.Delete)
            {
                // Unlike Backspace, this continues when no chip follows the caret, so Text is
                // still rebuilt from the chips present.
                iuicToDelete = _rtb.CaretPosition.GetAdjacentElement(LogicalDirection.Forward) as InlineUIContainer;
                _rtb.Selection.Text = "";
                for (int i = _rtb.Document.Blocks.Count; i > 0;)
                {
                    Paragraph p = _rtb.Document.Blocks.ElementAt(--i) as Paragraph;
                    if (p == null)
                    {
                        continue;
                    }
                    for (int j = p.Inlines.Count; j > 0;)
                    {
                        Inline inline = p.Inlines.ElementAt(--j);
                        InlineUIContainer iuic = inline as InlineUIContainer;
                        if (iuic != null)
                        {
                            if (_rtb.Selection.Contains(iuic.ContentStart) && _rtb.Selection.Contains(iuic.ContentEnd))
                            {
                                p.Inlines.Remove(inline);
                                e.Handled = true;
                            }
                            else
                            {
                                TokenItem ti = iuic.Child as TokenItem;
                                if (ti != null)
                                {
                                    text += ti.TokenKey;
                                }
                            }
                        }
                    }
                }

                SetTextInternal(text);
                if (Text == null || Text.Length == 0)
                {
                    (this.GetTemplateChild("WatermarkText") as TextBlock).Visibility = Visibility.Visible;
                }
                if (e.Handled)
                {
                    return;
                }
            }
            // handling Enter
            else if (e.Key == Key.Space || e.Key == Key.Oem1 || e.Key == Key.OemComma || e.Key == Key.Return || e.Key == Key.Tab)
            {
                // Tab stays unhandled so focus can still move on; space, Oem1, comma and Return
                // are swallowed so no separator character enters the document.
                if(e.Key == Key.Tab)
                {
                    e.Handled = false;
                }
                else
                {
                    e.Handled = true;
                }

                // Blocks ExtractToken while ReplaceTextWithToken edits the document.
                _surpressTextChangedEvent = true;
                // Only the part of the run before the caret is committed; the delimiter is
                // appended so ResolveToken accepts it.
                String inputText = _rtb.CaretPosition.GetTextInRun(LogicalDirection.Backward);
                Token token = ResolveToken(inputText + TokenDelimiter);
                if (token != null)
                {
                    ReplaceTextWithToken(inputText, token);
                }
                _surpressTextChangedEvent = false;
            }

            // Removes every occurrence of the lowercased key from Text as a substring, matching
            // the lowercasing done by SetTextInternal.
            if (iuicToDelete != null)
            {
                TokenItem ti = iuicToDelete.Child as TokenItem;
                if (ti != null)
                {
                    SetTextInternal(Text.Replace(ti.TokenKey.ToLowerInvariant(), ""));
                }
            }
        }

        /// <summary>
        /// Maps the clicked element to its ListBoxItem; clicks on the list but outside any item do
        /// nothing.
        /// </summary>
        private void _suggestionBox_PreviewMouseDown(object sender, MouseButtonEventArgs e)
        {
            // The item's content is read as a string, so the suggestion list is meant to hold
            // strings.
            ListBoxItem item = ItemsControl.ContainerFromElement(_suggestionBox, e.OriginalSource as DependencyObject) as ListBoxItem;
            if (item != null)
            {
                ReplaceRunWithText(item.Content as String);
                FocusRichTextBox();
            }
        }

        /// <summary>
        /// Builds chips for the Text present when the template is applied, in the same way as
        /// OnTextChanged but without clearing the document first.
        /// </summary>
        private void InitializeTokensFromText()
        {
            // tokenize the current text value
            if (!String.IsNullOrEmpty(Text))
            {
                foreach (String tokenKey in Text.Split(new string[] { TokenDelimiter }, StringSplitOptions.RemoveEmptyEntries))
                {
                    Paragraph p = _rtb.CaretPosition.Paragraph;
                    Token token = new Token(TokenDelimiter)
                    {
                        TokenKey = tokenKey,
                        Item = ResolveItemByTokenKey(tokenKey)
                    };

                    if (ValidateToken(tokenKey))
                    {
                        p.Inlines.Add(CreateTokenContainer(token));
                    }
                    else
                    {
                        // An invalid key is erased from Text, so after the template loads Text
                        // holds no addresses that failed the check.
                        SetTextInternal(Text.Replace(token.TokenKey.ToLowerInvariant(), ""));
                    }
                }
            }
        }

        private Token ResolveToken(String text)
        {
            // parse the input text string and try to resolve a Token
            if ((text.Length) > 0 && text.EndsWith(TokenDelimiter))
            {
                return ResolveTokenBySearchMemberPath(text.Substring(0, text.Length - 1));
            }

            // no Token was resolved from the input string
            return null;
        }

        /// <summary>
        /// Builds a token from searchText, preferring a matching ItemsSource entry. Invalid text
        /// gets null, and the content around the caret turns red.
        /// </summary>
        private Token ResolveTokenBySearchMemberPath(String searchText)
        {
            // validate the input test
            if (!ValidateToken(searchText))
            {
                // mark the text as invalid
                TextPointer caretPosition = _rtb.CaretPosition;
                // Colours the content on each side of the caret red, then collapses the selection
                // back to the caret so the user keeps typing there.
                TextPointer previousPosition = caretPosition.GetNextContextPosition(LogicalDirection.Backward);
                TextPointer nextPosition = caretPosition.GetNextContextPosition(LogicalDirection.Forward);

                _rtb.Selection.Select(caretPosition, previousPosition);
                _rtb.Selection.ApplyPropertyValue(Inline.ForegroundProperty, Brushes.Red);
                _rtb.Selection.Select(caretPosition, nextPosition);
                _rtb.Selection.ApplyPropertyValue(Inline.ForegroundProperty, Brushes.Red);
                _rtb.Selection.Select(caretPosition, caretPosition);
                return null;
            }

            // create a new token
            Token token = new Token(TokenDelimiter)
            {
                TokenKey = searchText,
                Item = searchText
            };

            // Uses the first item whose SearchMemberPath property matches case-insensitively, so
            // with duplicates the earliest one wins.
            if (ItemsSource != null)
            {
                foreach (object item in ItemsSource)
                {
                    // Items that lack the SearchMemberPath property are skipped.
                    PropertyInfo pi = item.GetType().GetProperty(SearchMemberPath);
                    if (pi != null)
                    {
                        object value = pi.GetValue(item, null);
                        // A null property value would throw on ToString here.
                        if (searchText.Equals(value.ToString(), StringComparison.InvariantCultureIgnoreCase))
                        {
                            PropertyInfo piValue = item.GetType().GetProperty(ValueMemberPath);
                            if (piValue != null)
                            {
                                // The key switches to the ValueMemberPath value when the item has
                                // that property; otherwise the typed text stays the key.
                                token.TokenKey = piValue.GetValue(item, null).ToString();
                            }
                            token.Item = item;
                            break;
                        }
                    }
                }
            }

            return token;
        }

        /// <summary>
        /// A token is valid only if SYVAVOUtility accepts it as an e-mail address and it is not
        /// empty.
        /// </summary>
        private static bool ValidateToken(String searchText)
        {
            // check if string is valid email
            if (!SYVAVOUtility.IsValidEmail(searchText))
            {
                return false;
            }
            // make sure the input text is not empty
            return !(searchText == "");
        }

        /// <summary>
        /// Finds the item for a stored key by comparing against ValueMemberPath, the inverse of the
        /// lookup in ResolveTokenBySearchMemberPath.
        /// </summary>
        private object ResolveItemByTokenKey(String tokenKey)
        {
            if (ItemsSource != null)
            {
                foreach (object item in ItemsSource)
                {
                    PropertyInfo piValue = item.GetType().GetProperty(ValueMemberPath);
                    if (piValue != null)
                    {
                        object value = piValue.GetValue(item, null);
                        if (tokenKey.Equals(value.ToString(), StringComparison.InvariantCultureIgnoreCase))
                        {
                            return item;
                        }
                    }
                }
            }

            // With no matching item the key string itself becomes the token's item, so the chip
            // shows the address.
            return tokenKey;
        }

        /// <summary>
        /// Swaps the matching text run in the caret's paragraph for a chip and appends the token
        /// key to Text.
        /// </summary>
        private void ReplaceTextWithToken(String inputText, Token token)
        {
            _surpressTextChangedEvent = true;
            Paragraph p = _rtb.CaretPosition.Paragraph;
            // Picks the first run that starts or ends with the input, so in a paragraph with
            // several runs an earlier run can be chosen.
            Run r = p.Inlines.FirstOrDefault(inline => { var run = inline as Run; return run != null && (run.Text.StartsWith(inputText) ||run.Text.EndsWith(inputText)); }) as Run;
            if (r != null)
            {
                InlineUIContainer tokenContainer = CreateTokenContainer(token);
                p.Inlines.InsertBefore(r, tokenContainer);
                // An exact match is removed outright; otherwise the run is split around the input.
                if (r.Text == (inputText))
                {
                    p.Inlines.Remove(r);
                }
                else
                {
                    int deletePos = r.Text.IndexOf(inputText) + inputText.Length;
                    
                    // The remainder is resolved in its own right; if it is itself an address it
                    // becomes another chip through recursion.
                    Token tok = ResolveToken(r.Text.Substring(deletePos) + TokenDelimiter);
                    if (tok != null)
                    {
                        ReplaceTextWithToken(r.Text.Substring(deletePos), tok);
                    }
                    else
                    {
                        // Unresolved remainder text is kept in red after the original run, which
                        // is then removed.
                        Run newRun = new Run(r.Text.Substring(deletePos));
                        newRun.Foreground = Brushes.Red;
                        p.Inlines.InsertAfter(r, newRun);
                    }
                    p.Inlines.Remove(r);
                }
                // Text only changes when a run was found; with no matching run nothing is
                // inserted.
                SetTextInternal(Text + token.TokenKey);
            }
            _surpressTextChangedEvent = false;
        }

        /// <summary>
        /// Wraps a token in the inline container used for every chip, centred on the text baseline.
        /// </summary>
        private InlineUIContainer CreateTokenContainer(Token token)
        {
            return new InlineUIContainer(CreateTokenItem(token))
            {
                BaselineAlignment = BaselineAlignment.Center
            };
        }

        /// <summary>
        /// Shows the token's item through TokenTemplate; without one, falls back to the item's
        /// DisplayMemberPath property when it exists and is non-null.
        /// </summary>
        private TokenItem CreateTokenItem(Token token)
        {
            object content = token.Item;
            TokenItem tokenItem = new TokenItem
            {
                TokenKey = token.TokenKey,
                Content = content,
                ContentTemplate = TokenTemplate
            };

            //if no template defined, then try to set via DisplayMemberPath
            if (TokenTemplate == null
                && !String.IsNullOrEmpty(DisplayMemberPath))
            {
                // For a string item this finds no such property, so the address string stays as
                // the content.
                PropertyInfo pi = content.GetType().GetProperty(DisplayMemberPath);
                if (pi != null)
                {
                    object value = pi.GetValue(content, null);
                    if (value != null)
                    {
                        tokenItem.Content = value;
                    }
                }
            }

            return tokenItem;
        }

        /// <summary>
        /// Removes the first chip in the caret's paragraph whose key equals the command parameter,
        /// then removes that key from Text.
        /// </summary>
        private void DeleteToken(object sender, ExecutedRoutedEventArgs e)
        {
            Paragraph p = _rtb.CaretPosition.Paragraph;
            // Assumes every InlineUIContainer in the paragraph holds a TokenItem, since the cast
            // result is used without a null check.
            Inline tokenInline = p.Inlines
                .Where(inline => inline is InlineUIContainer
                    && ((inline as InlineUIContainer).Child as TokenItem).TokenKey.Equals(e.Parameter))
                .FirstOrDefault();
            if (tokenInline != null)
            {
                p.Inlines.Remove(tokenInline);
            }
            // Runs even when no chip matched, so the key is removed from Text either way.
            SetTextInternal(Text.Replace(e.Parameter.ToString().ToLowerInvariant(), ""));
            // The watermark returns only when both Text and the run at the caret are empty.
            if (Text == null || Text.Length == 0)
            {
                if (TokenText.Length == 0)
                {
                    (this.GetTemplateChild("WatermarkText") as TextBlock).Visibility = Visibility.Visible;
                }
            }
            if (_popup != null)
                _popup.IsOpen = false;
        }

        /// <summary>
        /// Writes Text without letting OnTextChanged rebuild the document.
        /// </summary>
        private void SetTextInternal(String text)
        {
            lock (_textLock)
            {
                _surpressTextChanged = true;
                Text = text.ToLower(); 
                _surpressTextChanged = false;
            }
        }

        /// <summary>
        /// Tries to turn the run around the caret into a token; by default the run must already end
        /// with the delimiter, while appendDelim forces a resolve.
        /// </summary>
        public void ExtractToken(bool appendDelim = false)
        {
            if (_surpressTextChangedEvent )
            {
                return;
            }

            // Reads the whole run, so text after the caret is included too.
            String inputText = _rtb.CaretPosition.GetTextInRun(LogicalDirection.Backward) + _rtb.CaretPosition.GetTextInRun(LogicalDirection.Forward);

            // Shows the watermark only when Text and the run are both empty.
            if ((Text == null || Text.Length == 0) && inputText.Length == 0)
            {
                (this.GetTemplateChild("WatermarkText") as TextBlock).Visibility = Visibility.Visible;
            }
            else
            {
                (this.GetTemplateChild("WatermarkText") as TextBlock).Visibility = Visibility.Hidden;
            }

            Token token = ResolveToken(inputText + (appendDelim ? TokenDelimiter : ""));
            if (token != null)
            {
                ReplaceTextWithToken(inputText, token);
            }
            else
            {
                // Raised only when nothing resolved, carrying the current run text.
                if (EmailTextChanged != null)
                {
                    String emailText = _rtb.CaretPosition.GetTextInRun(LogicalDirection.Backward) + _rtb.CaretPosition.GetTextInRun(LogicalDirection.Forward);
                    EmailTextChanged(this, new EmailTextChangedEventArgs(emailText));
                }
            }
        }

        private void ReplaceRunWithText(String email)
        {
            if (email == null || email.Length == 0)
                return;

            // The lookup uses the typed text, while the token comes from the suggestion, so the
            // run found is the one the user was typing in.
            String inputText = _rtb.CaretPosition.GetTextInRun(LogicalDirection.Backward) + _rtb.CaretPosition.GetTextInRun(LogicalDirection.Forward);
            _surpressTextChangedEvent = true;
            // A suggestion that fails the e-mail check produces no token and leaves the typed text
            // as it is.
            Token token = ResolveToken(email + TokenDelimiter);
            if (token != null)
            {
                ReplaceTextWithToken(inputText, token);
            }
            _surpressTextChangedEvent = false;
            _popup.IsOpen = false;
        }

        /// <summary>
        /// Fetches the content part if the template has not done so yet, then moves focus to it.
        /// </summary>
        private void FocusRichTextBox()
        {
            if (_rtb == null)
            {
                _rtb = this.GetTemplateChild("PART_ContentHost") as RichTextBox;
            }
            // Deferred at Input priority so focus moves after the current mouse or focus event has
            // finished routing.
            this.Dispatcher.BeginInvoke(DispatcherPriority.Input, new Action(() =>
            {
                _rtb.Focus();
                Keyboard.Focus(_rtb);
            }));
        }
    }
}
