/*
 * Adorner that hosts one TextAnnotationControl built for the given text annotation, registered as
 * both its logical and its visual child.
 */
using System.Windows;
using Dalriria.Core.Helpers;

namespace Dalriria.UI.Annotations {
    public class TextAnnotationAdorner : AbstractAnnotationAdorner {
        public TextAnnotationAdorner(ImageAnnotation parent, TextAnnotation textAnnotation, FrameworkElement elementThatAdorned, Point location, TextShapeType textType) 
            : base(elementThatAdorned, location) {
            _control = new TextAnnotationControl(parent, textAnnotation, textType);

            AddLogicalChild(_control);
            AddVisualChild(_control);
        }
    }
}
