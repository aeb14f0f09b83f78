/*
 * A text input control that records a keyboard shortcut as a string such as "Ctrl + Shift + A".
 * Modifiers are added in the order pressed, up to three, and the attempt ends at the first
 * non-modifier key. The result is checked by JSHelperFuncs.ValidateKeys and by the UI manager's
 * CanRegisterShortcut. A valid result is kept in lastString, raises ShortcutChanged, shows the key
 * button and moves focus away. A rejected one falls back to lastString. Focus handlers blank the
 * text while recording and put lastString back when focus leaves.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using Dalriria.Core.Helpers;
using Dalriria.Core.Messenger;
using Dalriria.UI.UIHelper;

namespace Dalriria.UI
{
    public partial class ShortcutRecorder
    {
        /// <summary>
        /// Modifiers already in the current attempt; each one can be added only once.
        /// </summary>
        private bool _ctrlKey;
        private bool _altKey;
        private bool _shiftKey;
        private bool _winKey;
        /// <summary>
        /// Set when the key button gets focus right after a recording. It makes ClearReset_Click
        /// restore the text instead of clearing it.
        /// </summary>
        private bool _isEditing;
        private bool _lastTextFocus;
        /// <summary>
        /// Template part "keyBtn". It is null until OnApplyTemplate runs, and SetupShortcut and
        /// ClearReset_Click use it without a null check.
        /// </summary>
        private Button keyButton;

        public static readonly DependencyProperty RecorderStateProperty = DependencyProperty.Register(
            "RecorderState", typeof(string), typeof(ShortcutRecorder), new UIPropertyMetadata("Normal"));

        public static DependencyProperty ShortcutStringProperty = DependencyProperty.Register("ShortcutString", typeof(string), typeof(ShortcutRecorder), new UIPropertyMetadata(""));

        public delegate void ShortChangeEventHandler(object sender, ShortcutChangedEventArgs e);

        public string RecorderState
        {
            get => 
                (string)GetValue(RecorderStateProperty); 
            set => 
                SetValue(RecorderStateProperty, value);
        }

        public string ShortcutString 
        { 
            get => 
                (string)GetValue(ShortcutStringProperty); 
            set =>
                SetValue(ShortcutStringProperty, value); 
        }

        public override void OnApplyTemplate()
        {
            base.OnApplyTemplate();

            this.keyButton = this.GetTemplateChild("keyBtn") as Button;
        }
        /// <summary>
        /// Starts as true so the very first key press resets the recording state.
        /// </summary>
        private bool _keySelected = true;
        /// <summary>
        /// Non-modifier keys of the current attempt. Once it has an entry, further modifiers are
        /// ignored.
        /// </summary>
        private List<Key> _keyList = new List<Key>();

        /// <summary>
        /// If this is null, ValidateShortcut skips the CanRegisterShortcut check.
        /// </summary>
        SYVAVOManager _uiManager = SYVAVOManager.Shared;

        public event ShortChangeEventHandler ShortcutChanged;

        /// <summary>
        /// Last accepted shortcut text. It is restored after a rejected attempt and when focus
        /// leaves.
        /// </summary>
        string lastString = "";
        /// <summary>
        /// Digit keys are named D0 to D9, and the "D" is removed for display, so Key.D1 shows as
        /// "1".
        /// </summary>
        List<Key> dNumbers = new List<Key>
        {
            Key.D1, Key.D2, Key.D3, Key.D4, Key.D5, Key.D6, Key.D7, Key.D8, Key.D9, Key.D0
        };
        public ShortcutRecorder()
        {
            InitializeComponent();
            RecorderState = "Focused";
            // Fully transparent brush, so no caret is shown.
            CaretBrush = new SolidColorBrush(Color.FromArgb(0, 0, 0, 0));
        }

        private void UserControl_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            // Tab is left unhandled so normal focus navigation still works.
            if (e.Key == Key.Tab)
            {
                e.Handled = false;
                return;
            }
            // After a finished attempt, the next key press starts a new one from empty.
            if (_keySelected)
            {
                ShortcutString = "";
                _keyList.Clear();
                _ctrlKey = false;
                _altKey = false;
                _shiftKey = false;
                _winKey = false;
                _keySelected = false;
            }

            var controlsCount = 0;
            if (_ctrlKey) controlsCount++;
            if (_altKey) controlsCount++;
            if (_shiftKey) controlsCount++;
            if (_winKey) controlsCount++;

            // Keys pressed with Alt arrive as Key.System, with the real key in SystemKey.
            var key = e.Key == Key.System ? e.SystemKey : e.Key;

            if (key == Key.LeftCtrl || key == Key.RightCtrl || key == Key.LeftAlt ||
                key == Key.RightAlt || key == Key.LeftShift || key == Key.RightShift ||
                key == Key.LWin || key == Key.RWin)
            {
                // Modifiers are ignored once a regular key has been recorded or three are already
                // held. For example, after Ctrl, Alt and Shift, Win is dropped.
                if (_keyList.Count > 0 || controlsCount == 3) return;

                if ((key == Key.LeftCtrl || key == Key.RightCtrl) && !_ctrlKey)
                {
                    if (ShortcutString.Length != 0) ShortcutString += " + ";
                    ShortcutString += "Ctrl";
                    _ctrlKey = true;
                }
                else if ((key == Key.LeftAlt || key == Key.RightAlt) && !_altKey)
                {
                    if (ShortcutString.Length != 0) ShortcutString += " + ";
                    ShortcutString += "Alt";
                    _altKey = true;
                }
                else if ((key == Key.LeftShift || key == Key.RightShift) && !_shiftKey)
                {
                    if (ShortcutString.Length != 0) ShortcutString += " + ";
                    ShortcutString += "Shift";
                    _shiftKey = true;
                }
                else if ((key == Key.LWin || key == Key.RWin) && !_winKey)
                {
                    if (ShortcutString.Length != 0) ShortcutString += " + ";
                    ShortcutString += "Win";
                    _winKey = true;
                }
            }
            else
            {
                // A non-modifier key is accepted only when at least one modifier is held. A bare
                // letter adds nothing but is still marked handled below.
                if (!_keyList.Contains(key))
                {
                    if (_ctrlKey || _altKey || _winKey || _shiftKey)
                    {
                        var keySTR = key.ToString();
                        if (dNumbers.Contains(key)) keySTR = keySTR.Replace("D", "");
                        if (ShortcutString.Length != 0) ShortcutString += " + ";
                        ShortcutString += keySTR;
                        _keyList.Add(key);
                        // Validation ends the attempt and sets _keySelected, so _keyList never
                        // holds more than one key before the next reset.
                        SetupShortcut();
                    }
                }
            }

            // Marking every other key handled stops it from being typed into the text.
            e.Handled = true;
        }

        private void UserControl_PreviewKeyUp(object sender, KeyEventArgs e)
        {
            // PrintScreen is added to the string on key up rather than on key down.
            if (e.Key == Key.Snapshot || e.Key == Key.Snapshot)
                ShortcutString += (ShortcutString == "" ? "PrintScreen" : " + PrintScreen");

            // Each key release validates the current string, including one made only of modifiers.
            // If it is rejected, the string falls back to lastString.
            SetupShortcut();

            _lastTextFocus = true;
        }

        private void SetupShortcut()
        {
            if (ValidateShortcut(ShortcutString))
            {
                lastString = ShortcutString;
                ShortcutChanged?.Invoke(this, new ShortcutChangedEventArgs(ShortcutString));
                keyButton.Visibility = Visibility.Visible;
                
                SetFocusToParent();

            }
            else
            {
                ShortcutString = lastString;
            }
            _keySelected = true;
        }

        /// <summary>
        /// Starts at the logical parent, then walks up the visual tree and focuses the first
        /// focusable element, which moves focus out of this control.
        /// </summary>
        private void SetFocusToParent()
        {
            DependencyObject parent = this.Parent;
            while (parent != null)
            {
                UIElement element = parent as UIElement;
                if (element != null && element.Focusable)
                {
                    element.Focus();
                    return;
                }
                parent = System.Windows.Media.VisualTreeHelper.GetParent(parent);
            }
        }

        /// <summary>
        /// While editing, this restores the previous text. Otherwise it clears the text and
        /// lastString, hides the button and raises ShortcutChanged with the current ShortcutString.
        /// </summary>
        private void ClearReset_Click(object sender, RoutedEventArgs e)
        {
            if (_isEditing)
            {
                Text = lastString;
                _isEditing = false;
            }
            else
            {
                Text = "";
                lastString = "";
                keyButton.Visibility = Visibility.Hidden;
                ShortcutChanged?.Invoke(this, new ShortcutChangedEventArgs(ShortcutString));
            }
        }

        /// <summary>
        /// Saves the current text as lastString and blanks both strings, so recording starts empty.
        /// LostFocus puts lastString back.
        /// </summary>
        private void TextBox_GotFocus(object sender, RoutedEventArgs e)
        {
            _lastTextFocus = true;
            lastString = Text;
            ShortcutString = "";
            Text = "";
        }

        private void TextBox_LostFocus(object sender, RoutedEventArgs e)
        {
            ShortcutString = lastString;
        }

        /// <summary>
        /// "Ctrl + Shift + A" is split into ["Ctrl", "Shift", "A"]. ValidateKeys must accept the
        /// parts, and the manager, when present, must return true for CanRegisterShortcut.
        /// </summary>
        private bool ValidateShortcut(string shortcutStr)
        {
            var components = shortcutStr.Split(new[] { " + " }, StringSplitOptions.RemoveEmptyEntries);

            var isValid = JSHelperFuncs.ValidateKeys(components) && (_uiManager == null || (bool)_uiManager.UIMessageHandler(new JSMessage(
                                                                 JSSynchronousMessageNames.CanRegisterShortcut, components)));
            return isValid;
        }

        /// <summary>
        /// Only focus that arrives right after a key release in the text, when _lastTextFocus is
        /// set, switches the control into editing mode.
        /// </summary>
        private void keyBtn_GotFocus(object sender, RoutedEventArgs e)
        {
            if (_lastTextFocus)
            {
                _isEditing = true;
                _lastTextFocus = false;
            }
        }

    }
}
