using Dalriria.Core.Helpers;
using System;
using System.Windows;
using System.Windows.Media;




namespace Dalriria.UI.Annotations
{
    /// <summary>
    /// Kinds of change that can be undone. Each one uses only the Old/New pair that matches it.
    /// Adding an annotation shows it, so ShowHide is the same step as Add.
    /// </summary>
    public enum AnnotationActions
    {
        Add, ShowHide = Add, Delete,
        ColorChange, ThicknessChange, TextFontSizeChange, TextTypeChange, TextResized, TextChanged,
        Resize, Rotate, Move, Crop
    }

    /// <summary>
    /// One undoable change to a single annotation. Only the Old/New properties that belong to
    /// Action are filled in, and the rest keep their defaults.
    /// </summary>
    public class AnnotationAction
    {
        public AnnotationActions Action { get; set; }

        public AbstractAnnotation Annotation { get; set; }

        public double OldThickness { get; set; }
        public double NewThickness { get; set; }

        public double OldFontSize { get; set; }
        public double NewFontSize { get; set; }

        public Brush OldColor { get; set; }
        public Brush NewColor { get; set; }

        public Brush OldOutlineColor { get; set; }
        public Brush NewOutlineColor { get; set; }

        public TextShapeType OldTextType { get; set; }
        public TextShapeType NewTextType { get; set; }

        public bool OldOutlineSetting { get; set; }
        public bool NewOutlineSetting { get; set; }

        public string OldText { get; set; }
        public string NewText { get; set; }

        public Point OldLocation { get; set; }
        public Point NewLocation { get; set; }

        public Size OldSize { get; set; }
        public Size NewSize { get; set; }

        public ShapePosition OldLinePoints { get; set; }
        public ShapePosition NewLinePoints { get; set; }
    }


}
