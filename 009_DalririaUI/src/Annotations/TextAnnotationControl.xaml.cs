/*
 * Runs a text annotation drawn on an image: the control's Content is two-way bound to the
 * annotation model's Text, and the constructor and SetTextType turn a TextShapeType into a set of
 * flag properties (mono, boxed, round, outlined, emoji, number badge, logo watermark) plus a box
 * corner radius. IsInEditMode controls editing: a double-click turns it on for plain text, while
 * Escape, Shift+Enter and focus loss turn it off, and turning it off deletes the annotation if its
 * text is empty. When the edit box loads it stores the current text, so that on focus loss a real
 * change can be passed to AnnotationTextChanged. SetColor, SetFontSize and SetTextType let outside
 * code restyle the annotation, but they return at once for both watermark kinds. Watermarks
 * instead get a drop shadow, applied after the visual tree exists to whichever element wraps the
 * logo image or the outlined text.
 */
using Dalriria.Core.Helpers;
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;


namespace Dalriria.UI.Annotations
{
    public partial class TextAnnotationControl : AbstractAnnotationControl
    {
        /// <summary>
        /// The new modifier hides an inherited TextBoxWidth member, so this value is reached only
        /// through a TextAnnotationControl reference and is stored in TextBoxWidthPropety.
        /// </summary>
        new public double TextBoxWidth
        {
            get { return (double)GetValue(TextBoxWidthPropety); }
            set { SetValue(TextBoxWidthPropety, value); }
        }

        public bool IsInEditMode
        {
            get { return (bool)GetValue(IsInEditModeProperty); }
            set { SetValue(IsInEditModeProperty, value); }
        }

        public TextShapeType TextType
        {
            get { return (TextShapeType)GetValue(TextTypeProperty); }
            set { SetValue(TextTypeProperty, value); }
        }
        public bool IsMono
        {
            get { return (bool)GetValue(IsMonoProperty); }
            set { SetValue(IsMonoProperty, value); }
        }
        public bool IsRound
        {
            get { return (bool)GetValue(IsRoundProperty); }
            set { SetValue(IsRoundProperty, value); }
        }
        public bool IsBoxed
        {
            get { return (bool)GetValue(IsBoxedProperty); }
            set { SetValue(IsBoxedProperty, value); }
        }
        public double BoxRadius
        {
            get { return (double)GetValue(BoxRadiusProperty); }
            set { SetValue(BoxRadiusProperty, value); }
        }

        public bool IsOutlinedText
        {
            get { return (bool)GetValue(IsOutlinedTextProperty); }
            set { SetValue(IsOutlinedTextProperty, value); }
        }

        public bool IsEmoji
        {
            get { return (bool)GetValue(IsEmojiProperty); }
            set { SetValue(IsEmojiProperty, value); }
        }

        public bool IsNumberBadge
        {
            get { return (bool)GetValue(IsNumberBadgeProperty); }
            set { SetValue(IsNumberBadgeProperty, value); }
        }

        public bool IsLogoWatermark
        {
            get { return (bool)GetValue(IsLogoWatermarkProperty); }
            set { SetValue(IsLogoWatermarkProperty, value); }
        }

        public bool IsWatermarkText
        {
            get { return (bool)GetValue(IsWatermarkTextProperty); }
            set { SetValue(IsWatermarkTextProperty, value); }
        }

        public bool HasResized
        {
            get { return (bool)GetValue(HasResizedProperty); }
            set { SetValue(HasResizedProperty, value); }
        }

        /// <summary>
        /// Runs only when the effective value really changes, so setting false on a control that is
        /// already false does nothing. When editing ends and keyboard focus is still inside the
        /// control, such as in the edit box, focus moves to the control itself before the
        /// empty-text check.
        /// </summary>
        private static void OnIsInEditModeChanged(DependencyObject depObj, DependencyPropertyChangedEventArgs e)
        {
            TextAnnotationControl control = depObj as TextAnnotationControl;
            if (control != null && !control.IsInEditMode)
            {
                if (control.IsKeyboardFocusWithin)
                {
                    control.Focus();
                }
                control.AttemptToDelete();
            }
        }

        /// <summary>
        /// Every flag below defaults to false and TextType defaults to SmallRegular, so a control
        /// reads as plain small text until the constructor sets the flags.
        /// </summary>
        public static readonly DependencyProperty TextTypeProperty = DependencyProperty.Register("TextType", typeof(TextShapeType),
            typeof(TextAnnotationControl), new PropertyMetadata(TextShapeType.SmallRegular));

        public static readonly DependencyProperty IsMonoProperty =
            DependencyProperty.Register("IsMono", typeof(bool), typeof(TextAnnotationControl), new UIPropertyMetadata(false));

        public static readonly DependencyProperty IsRoundProperty =
            DependencyProperty.Register("IsRound", typeof(bool), typeof(TextAnnotationControl), new UIPropertyMetadata(false));

        public static readonly DependencyProperty IsBoxedProperty =
            DependencyProperty.Register("IsBoxed", typeof(bool), typeof(TextAnnotationControl), new UIPropertyMetadata(false));

        public static readonly DependencyProperty BoxRadiusProperty =
            DependencyProperty.Register("BoxRadius", typeof(double), typeof(TextAnnotationControl), new PropertyMetadata(0.0));


        public static readonly DependencyProperty IsOutlinedTextProperty =
            DependencyProperty.Register("IsOutlinedText", typeof(bool), typeof(TextAnnotationControl), new UIPropertyMetadata(false));

        /// <summary>
        /// IsInEditMode is the only property here with a change callback, so leaving edit mode is
        /// the one state change that can delete the annotation.
        /// </summary>
        public static readonly DependencyProperty IsInEditModeProperty =
            DependencyProperty.Register("IsInEditMode", typeof(bool), typeof(TextAnnotationControl), new UIPropertyMetadata(false, new PropertyChangedCallback(OnIsInEditModeChanged)));

        public static readonly DependencyProperty IsEmojiProperty =
            DependencyProperty.Register("IsEmoji", typeof(bool), typeof(TextAnnotationControl), new UIPropertyMetadata(false));

        public static readonly DependencyProperty IsNumberBadgeProperty =
            DependencyProperty.Register("IsNumberBadge", typeof(bool), typeof(TextAnnotationControl), new UIPropertyMetadata(false));

        public static readonly DependencyProperty IsLogoWatermarkProperty =
            DependencyProperty.Register("IsLogoWatermark", typeof(bool), typeof(TextAnnotationControl), new UIPropertyMetadata(false));

        public static readonly DependencyProperty IsWatermarkTextProperty =
            DependencyProperty.Register("IsWatermarkText", typeof(bool), typeof(TextAnnotationControl), new UIPropertyMetadata(false));

        public static readonly DependencyProperty HasResizedProperty =
            DependencyProperty.Register("HasResized", typeof(bool), typeof(TextAnnotationControl), new UIPropertyMetadata(false));


        public static readonly DependencyProperty TextBoxWidthPropety =
            DependencyProperty.Register("TextBoxWidth", typeof(double), typeof(AbstractAnnotationControl), new PropertyMetadata(0.0));

        /// <summary>
        /// Holds the text as it was when the edit box last loaded, and OnTextBoxLostFocus compares
        /// against it to decide whether the edit counts as a change.
        /// </summary>
        private string oldValue = "";

        public TextAnnotationControl(ImageAnnotation parent, TextAnnotation textAnnotation, TextShapeType textType)
            : base(parent, textAnnotation, new ShapeData(ShapeType.Text, default(Point), default(Point), null, textType, ArrowShapeType.NoArrow))
        {
            InitializeComponent();

            // The two-way binding makes the annotation model's Text the single store for the text,
            // so typing in the control updates the model that IfEmptyDelete and AttemptToDelete
            // read.
            System.Windows.Data.Binding binding = new System.Windows.Data.Binding("Text");
            binding.Source = textAnnotation;
            binding.Mode = System.Windows.Data.BindingMode.TwoWay;
            this.SetBinding(TextAnnotationControl.ContentProperty, (System.Windows.Data.BindingBase)binding);

            this.Focusable = true;

            HasResized = false;
            IsEmoji = textType == TextShapeType.Emoji;
            IsLogoWatermark = textType == TextShapeType.LogoWatermark;
            IsRound = textType == TextShapeType.Round;
            IsNumberBadge = textType == TextShapeType.NumberBadge;
            // Emoji, number badge and logo watermark start outside edit mode, and every other type
            // starts editing right away. Because false is the default, the change callback does
            // not fire for those three types here, so a new empty badge is not deleted at
            // construction.
            IsInEditMode = IsEmoji || IsNumberBadge || IsLogoWatermark ? false : true;




            IsOutlinedText = (!IsEmoji && !IsLogoWatermark && this.CurrentOutlineTextSetting);

            if (IsEmoji)
            {
                CurrentFontSize = 80.0;
            }

            if (IsLogoWatermark)
            {
                CurrentFontSize = 104.0;
            }

            if (IsNumberBadge)
            { 
                CurrentFontSize = 24;
                // A number badge also sets IsEmoji, which gives it the emoji treatment wherever
                // IsEmoji is checked.
                IsEmoji = true;

                // For a badge the text colour contrasts with the fill: a white fill gives black
                // text and any other solid colour, such as red, gives white text. Other sub-types
                // use the fill colour as the text colour.
                if (this.ShapeData.textSubType == TextShapeType.NumberBadge)
                    CurrentTextColor = (CurrentColor as SolidColorBrush).Color == Brushes.White.Color ? Brushes.Black : Brushes.White;
                else
                    CurrentTextColor = CurrentColor;
            }

            TextType = textType;
            SetMonoBoxProperties(textType);

            // The shadow is applied on Loaded because the descendant image or text block it
            // targets is not in the visual tree before then.
            this.Loaded += (_, __) => UpdateWatermarkShadowEffect();
        }

        protected override void OnWatermarkShadowVisualChanged()
        {
            UpdateWatermarkShadowEffect();
        }

        /// <summary>
        /// Returns at once for non-watermark types. Otherwise the work is queued at Loaded priority
        /// so it runs after pending layout, when the template's elements can be found.
        /// </summary>
        internal void UpdateWatermarkShadowEffect()
        {
            if (!this.IsLogoWatermark && !this.IsWatermarkText)
                return;

            this.Dispatcher.BeginInvoke(new System.Action(ApplyWatermarkShadowToVisuals),
                System.Windows.Threading.DispatcherPriority.Loaded);
        }

        /// <summary>
        /// Only one element at a time carries the shadow: each branch sets the effect on one
        /// element and clears it on the other. When LogoHasBackground is set and the wrapping Grid
        /// is found, the Grid casts the shadow so the whole backed box has one. Otherwise the image
        /// or text itself casts it, and an opacity of zero or less removes both.
        /// </summary>
        private void ApplyWatermarkShadowToVisuals()
        {
            double shadowOpacity = this.WatermarkShadowOpacity;
            System.Windows.Controls.Image logoImage = FindDescendant<System.Windows.Controls.Image>(this);
            OutlinedTextBlock outlinedText = FindDescendant<OutlinedTextBlock>(this);

            // If this is a logo watermark but no Image is found yet, control falls through to the
            // text-watermark check below.
            if (this.IsLogoWatermark && logoImage != null)
            {
                Grid logoGrid = VisualTreeHelper.GetParent(logoImage) as Grid;

                if (shadowOpacity <= 0)
                {
                    logoImage.Effect = null;
                    if (logoGrid != null) logoGrid.Effect = null;
                    return;
                }

                if (this.LogoHasBackground && logoGrid != null)
                {
                    logoGrid.Effect = CreateDropShadow(3, 6, shadowOpacity);
                    logoImage.Effect = null;
                    return;
                }

                logoImage.Effect = CreateDropShadow(2, 3, shadowOpacity);
                if (logoGrid != null) logoGrid.Effect = null;
                return;
            }

            if (this.IsWatermarkText)
            {
                Grid textGrid = null;
                if (outlinedText != null)
                {
                    Border textBorder = VisualTreeHelper.GetParent(outlinedText) as Border;
                    // The text Grid is looked for two levels up, text block to Border to Grid; if
                    // either step has a different type, textGrid stays null and only the text
                    // block can get the shadow.
                    textGrid = textBorder != null ? VisualTreeHelper.GetParent(textBorder) as Grid : null;
                }

                if (shadowOpacity <= 0)
                {
                    if (textGrid != null) textGrid.Effect = null;
                    if (outlinedText != null) outlinedText.Effect = null;
                    return;
                }

                if (this.LogoHasBackground && textGrid != null)
                {
                    textGrid.Effect = CreateDropShadow(3, 6, shadowOpacity);
                    if (outlinedText != null) outlinedText.Effect = null;
                }
                else if (outlinedText != null)
                {
                    outlinedText.Effect = CreateDropShadow(4, 4, shadowOpacity);
                    if (textGrid != null) textGrid.Effect = null;
                }
            }
        }

        private static System.Windows.Media.Effects.DropShadowEffect CreateDropShadow(double depth, double blur, double opacity)
        {
            // A Direction of 315 degrees puts the shadow below and to the right, offset by depth
            // and softened by blur; for example (3, 6) is used for the backed box and (2, 3) for a
            // bare logo.
            return new System.Windows.Media.Effects.DropShadowEffect
            {
                ShadowDepth = depth,
                Direction = 315,
                Color = Colors.Black,
                Opacity = opacity,
                BlurRadius = blur
            };
        }

        /// <summary>
        /// Depth-first search that tests each child before its own subtree and finishes a whole
        /// subtree before the next sibling, returning the first match in that order. A null parent
        /// or no match returns null.
        /// </summary>
        private static T FindDescendant<T>(System.Windows.DependencyObject parent) where T : System.Windows.DependencyObject
        {
            if (parent == null) return null;
            int count = System.Windows.Media.VisualTreeHelper.GetChildrenCount(parent);
            for (int i = 0; i < count; i++)
            {
                System.Windows.DependencyObject child = System.Windows.Media.VisualTreeHelper.GetChild(parent, i);
                if (child is T found) return found;
                T descendant = FindDescendant<T>(child);
                if (descendant != null) return descendant;
            }
            return null;
        }

        private void OnDeleteAnnotation(object sender, RoutedEventArgs e)
        {
            Delete();
        }

        private void OnTextBoxLoaded(object sender, RoutedEventArgs e)
        {
            var textbox = sender as TextBox;

            // The snapshot is taken every time the edit box appears, so each editing session is
            // compared with the text it started with.
            oldValue = textbox.Text;

            (textbox).Focus();

            // With snapToText true the caret goes to the character nearest the mouse, so the
            // double-click position becomes the insertion point. If no index is returned (-1), the
            // default caret position stays.
            var characterIndex = textbox.GetCharacterIndexFromPoint(Mouse.GetPosition(textbox), true);
            if (characterIndex > -1)
            {
                textbox.SelectionStart = characterIndex;
            }
        }

        private void OnTextBoxLostFocus(object sender, RoutedEventArgs e)
        {
            var textbox = sender as TextBox;

            // The new text is read now, while the edit box still exists, and is captured by the
            // deferred lambda.
            string newValue = textbox.Text;

            // The work runs at Background priority, after the current focus and input handling is
            // done. Leaving edit mode first runs the empty check in the change callback; a change
            // is then passed on only if the text is not blank, the starting text was not empty and
            // the text differs. For example, typing "Hi" into a new annotation (old "") records
            // nothing, while "Hi" to "Hello" is recorded.
            this.Dispatcher.BeginInvoke(DispatcherPriority.Background,
                                new NoArgDelegate(() => {

                                    IsInEditMode = false;

                                    if (!IfEmptyDelete() && oldValue != "" && newValue != oldValue)
                                    {
                                        AnnotationTextChanged(oldValue, newValue);
                                    }
                                }));
        }

        /// <summary>
        /// Unlike AttemptToDelete this trims first, so text that is only spaces or line breaks also
        /// deletes the annotation. It returns true when it deleted.
        /// </summary>
        private bool IfEmptyDelete()
        {
            var txt = (_abstractAnnotation as TextAnnotation).Text;

            if(txt == null || txt.Trim() == "")
            {
                this.Delete();
                return true;
            }

            return false;
        }

        private void OnTextBoxKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Return)
            {
                // Shift+Enter ends editing. A plain Enter inserts a line break at the caret
                // instead, which allows multi-line text.
                if (Keyboard.Modifiers == ModifierKeys.Shift)
                {
                    IsInEditMode = false;                    
                }
                else
                {
                    TextBox textbox = sender as TextBox;
                                    
                    string text1 = "";
                    string rtext2 = "";
                    // Splits the text at the caret and puts the caret right after the inserted
                    // break. For "abcd" with the caret at 2 the text becomes "ab" + NewLine +
                    // "cd", and with the two-character NewLine on Windows the caret moves to 4.
                    // Any selected text is kept, not replaced.
                    if (textbox.SelectionStart > 0)
                    {
                        text1 = textbox.Text.Substring(0, textbox.SelectionStart);
                    }

                    rtext2 = textbox.Text.Substring(textbox.SelectionStart);
                    
                    textbox.Text = text1 + Environment.NewLine + rtext2;

                    textbox.SelectionStart = text1.Length + Environment.NewLine.Length;

                }

            }
            else if (e.Key == Key.Escape)
            {
                IsInEditMode = false;

                IfEmptyDelete();

                // Marking Escape as handled stops it from reaching parent elements after editing
                // has ended here.
                e.Handled = true;
            }
        }

        internal void SetColor(Brush currentColor)
        {
            // Both watermark kinds keep their own colour and ignore outside colour changes.
            if (this.IsWatermarkText || this.IsLogoWatermark) return;
            this.CurrentColor = currentColor;

            CurrentTextColor = ShapeData.textSubType == TextShapeType.NumberBadge
                ? ((currentColor as SolidColorBrush).Color == Brushes.White.Color ? Brushes.Black : Brushes.White) : currentColor;


            // Outlined and transparent text types get their outline colour recalculated from the
            // new text colour, so the outline keeps matching it.
            if (TextType == TextShapeType.OutlinedTextSelected
                || TextType == TextShapeType.TransparentTextSelected)
            {
                this.CurrentOutlineTextColorSetting = GetOutlineTextColor(TextType, this.CurrentTextColor);
            }
        }

        internal void SetFontSize(double currentFontSize)
        {
            if (this.IsWatermarkText || this.IsLogoWatermark) return;

            // A number badge keeps the fixed size of 24 that the constructor gave it.
            if (TextType == TextShapeType.NumberBadge)
                return;

            this.CurrentFontSize = currentFontSize;
        }

        public void SetTextBoxWidth(double width)
        {
            // HasResized is set before the width, so it is already true when the width change is
            // applied.
            HasResized = true;
            TextBoxWidth = width;
        }

        private bool AttemptToDelete()
        {
            // Only null or empty text counts here, so text of spaces survives leaving edit mode
            // through this path.
            bool toDel = string.IsNullOrEmpty((_abstractAnnotation as TextAnnotation).Text);
            if (toDel)
            {
                Delete();
            }

            return toDel;
        }

        /// <summary>
        /// Deletion goes through the annotation model, not the control, so the model decides how
        /// the control is removed.
        /// </summary>
        private void Delete()
        {
            this._abstractAnnotation.Delete();
        }

        private void TextBox_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            // Only plain text can be edited again; emoji, badge and both watermark kinds ignore
            // the double-click.
            if (!this.IsEmoji && !this.IsNumberBadge && !this.IsLogoWatermark && !this.IsWatermarkText)
            {
                IsInEditMode = true;
            }
        }

        public void SetTextType(TextShapeType textType)
        {
            if (this.IsWatermarkText || this.IsLogoWatermark) return;

            if (textType == TextShapeType.OutlinedTextSelected
                || textType == TextShapeType.TransparentTextSelected)
            {
                IsOutlinedText = false;
                // Setting false first makes the following true a real change even when
                // IsOutlinedText was already true, so anything bound to it is notified again. The
                // outline preference is also saved to CurrentOutlineTextSetting.
                IsOutlinedText = this.CurrentOutlineTextSetting = true;
                this.CurrentOutlineTextColorSetting = GetOutlineTextColor(textType, this.CurrentColor);
            }
            else
            {
                IsOutlinedText = this.CurrentOutlineTextSetting = false;
            }

            // Unlike the constructor, this method changes no font size or text colour; it only
            // updates the flags, box settings and TextType.
            if (textType == TextShapeType.Emoji)
            {
                IsEmoji = true;
            }
            else
            {
                IsEmoji = false;
            }


            if (textType == TextShapeType.NumberBadge)
            {
                IsNumberBadge = true;

            }
            else
            {
                IsNumberBadge = false;
            }

            if (textType == TextShapeType.LogoWatermark)
            {
                IsLogoWatermark = true;
            }
            else
            {
                IsLogoWatermark = false;
            }

            if (textType == TextShapeType.Round)
            {
                IsRound = true;
            }
            else
            {
                IsRound = false;
            }

            SetMonoBoxProperties(textType);

            TextType = textType;

        }

        /// <summary>
        /// Mono covers SmallMono and SmallBoxedMono; boxed covers SmallBoxed, SmallBoxedMono and
        /// MediumBoxed, with corner radius 8, 0 and 16. When the type is not boxed, BoxRadius keeps
        /// its previous value.
        /// </summary>
        private void SetMonoBoxProperties(TextShapeType textType)
        {
            if (textType == TextShapeType.SmallMono || textType == TextShapeType.SmallBoxedMono) IsMono = true;
            else IsMono = false;
            if (textType == TextShapeType.SmallBoxed || textType == TextShapeType.SmallBoxedMono || textType == TextShapeType.MediumBoxed) IsBoxed = true;
            else IsBoxed = false;

            if (IsBoxed)
            {
                switch (textType)
                {
                    case TextShapeType.SmallBoxed:
                        BoxRadius = 8;
                        break;
                    case TextShapeType.SmallBoxedMono:
                        BoxRadius = 0;
                        break;
                    case TextShapeType.MediumBoxed:
                        BoxRadius = 16;
                        break;
                    default:
                        BoxRadius = 0;
                        break;
                }
            }
        }


    }


    /// <summary>
    /// Gives the parameterless lambda in OnTextBoxLostFocus a concrete delegate type, which
    /// Dispatcher.BeginInvoke needs.
    /// </summary>
    internal delegate void NoArgDelegate();
}
