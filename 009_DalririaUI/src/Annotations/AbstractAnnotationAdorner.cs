using System.Windows;
using System.Windows.Documents;
using System.Windows.Media;

namespace Dalriria.UI.Annotations
{
    /// <summary>
    /// Adorner over the draw canvas that hosts one control at a location in the canvas's
    /// coordinates.
    /// </summary>
    public abstract class AbstractAnnotationAdorner : Adorner
    {
        protected FrameworkElement _control;
        private Point _location;

        protected AbstractAnnotationAdorner(UIElement elementThatAdorned, Point location)
            : base(elementThatAdorned)
        {
            _location = location;
        }

        public FrameworkElement GetControl => _control;

        public void UpdateLocation(Point location)
        {
            _location = location;
            InvalidateArrange();
        }

        protected override int VisualChildrenCount => _control == null ? 0 : 1;

        protected override Visual GetVisualChild(int index)
        {
            return _control;
        }

        protected override Size MeasureOverride(Size constraint)
        {
            _control?.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
            return AdornedElement.RenderSize;
        }

        protected override Size ArrangeOverride(Size finalSize)
        {
            _control?.Arrange(new Rect(_location, _control.DesiredSize));
            return finalSize;
        }
    }
}
