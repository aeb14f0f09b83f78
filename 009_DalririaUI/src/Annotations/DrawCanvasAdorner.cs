/*
 * Wraps a DrawCanvas in an adorner over a framework element, sizing the canvas from the element's
 * ActualWidth and ActualHeight, and passes shape-change notifications on to it.
 */
using System.Windows;

namespace Dalriria.UI.Annotations
{
    internal class DrawCanvasAdorner : AbstractAnnotationAdorner
    {
        public DrawCanvasAdorner(
            ImageAnnotation parent,
            FrameworkElement elementThatAdorned,
            Point location,
            bool loadingState
            ) : base(elementThatAdorned, location)
        {
            // ActualWidth and ActualHeight are read once here, so the canvas size does not follow
            // later resizes of the element.
            _control = new DrawCanvas(parent, elementThatAdorned.ActualWidth, elementThatAdorned.ActualHeight, loadingState);

            AddLogicalChild(_control);
            AddVisualChild(_control);
        }

        internal void ShapeChanged()
        {
            if (_control is DrawCanvas)
            {
                (_control as DrawCanvas).ShapeChanged();
            }
        }
    }
}
