/*
 * Wraps a text annotation that is only created through the Create factory, which builds a
 * TextAnnotationAdorner for it and installs that adorner at once. It also holds the annotation's
 * text as a property that raises change notification.
 */
using System.Windows;
using Dalriria.Core.Helpers;

namespace Dalriria.UI.Annotations {
    public class TextAnnotation : AbstractAnnotation {
        private string _text;

        /// <summary>
        /// Private, so instances come only from Create; the adorner receives the parent, this
        /// annotation, the location and the text type.
        /// </summary>
        private TextAnnotation(ImageAnnotation parent, Point location, FrameworkElement elementThatAdorned, FrameworkElement imageElement, TextShapeType textType, System.EventHandler deleteEvent)
            : base(elementThatAdorned, imageElement, location, deleteEvent) {
            _adorner = new TextAnnotationAdorner(parent, this, elementThatAdorned, location, textType);
            InstallAdorner();
        }

        public static TextAnnotation Create(ImageAnnotation parent, FrameworkElement elementThatAdorned, FrameworkElement imageElement, Point location, TextShapeType textType, System.EventHandler deleteEvent) {
            return new TextAnnotation(parent, location, elementThatAdorned, imageElement, textType, deleteEvent);
        }

        public string Text {
            get {
                return _text;
            }
            set {
                // Setting the same string again raises no change notification.
                if (_text == value)
                    return;
                _text = value;
                RaisePropertyChanged("Text");
            }
        }
    }
}
