using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Documents;
using Dalriria.Core.Helpers;

namespace Dalriria.UI.Annotations
{
    /// <summary>
    /// Model of one annotation on the screenshot: where it is, whether it is shown, and the
    /// adorner that draws its control over the draw canvas.
    /// </summary>
    public abstract class AbstractAnnotation : INotifyPropertyChanged
    {
        protected AbstractAnnotationAdorner _adorner;

        private readonly FrameworkElement _elementThatAdorned;
        private readonly EventHandler _deleteEvent;
        private AdornerLayer _adornerLayer;
        private Point _location;
        private bool _hidden;

        public event PropertyChangedEventHandler PropertyChanged;

        public ShapeType ShapeType { get; set; }

        public bool IsBlur { get; set; }

        public bool IsGBlur { get; set; }

        public bool IsCurved { get; set; }

        /// <summary>
        /// The z-index last given to the adorner.
        /// </summary>
        public int ZIndex { get; set; }

        public bool IsDeleted { get; private set; }

        public AbstractAnnotationAdorner GetVisualAdorner => _adorner;

        protected AbstractAnnotation(FrameworkElement elementThatAdorned, FrameworkElement imageElement, Point location, EventHandler deleteEvent)
        {
            _elementThatAdorned = elementThatAdorned;
            _location = location;
            _deleteEvent = deleteEvent;
        }

        /// <summary>
        /// Puts the adorner on the adorner layer of the adorned element.
        /// </summary>
        protected void InstallAdorner()
        {
            _adornerLayer = AdornerLayer.GetAdornerLayer(_elementThatAdorned);
            _adornerLayer?.Add(_adorner);
        }

        protected void RaisePropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        public Point GetLocation()
        {
            return _location;
        }

        public void UpdateLocation(Point location)
        {
            _location = location;
            RefreshLocation();
        }

        /// <summary>
        /// Moves the annotation by the given offset.
        /// </summary>
        public void UpdateLocationBy(Point offset)
        {
            UpdateLocation(new Point(_location.X + offset.X, _location.Y + offset.Y));
        }

        public void RefreshLocation()
        {
            _adorner?.UpdateLocation(_location);
        }

        public bool IsHidden()
        {
            return _hidden;
        }

        /// <summary>
        /// Hides the annotation. A temporary hide (crop mode) only takes it off the screen and
        /// leaves IsHidden as it was.
        /// </summary>
        public void Hide(bool temporary = false)
        {
            if (!temporary)
                _hidden = true;
            if (_adorner != null)
                _adorner.Visibility = Visibility.Collapsed;
        }

        /// <summary>
        /// Shows the annotation again. A temporary unhide shows it only if it is not hidden.
        /// </summary>
        public void UnHide(bool temporary = false)
        {
            if (!temporary)
                _hidden = false;
            if (_adorner != null)
                _adorner.Visibility = _hidden ? Visibility.Collapsed : Visibility.Visible;
        }

        /// <summary>
        /// Takes the adorner off the layer for good and tells the owner through the delete event.
        /// </summary>
        public void Delete()
        {
            if (IsDeleted)
                return;
            IsDeleted = true;
            _hidden = true;
            _adornerLayer?.Remove(_adorner);
            _deleteEvent?.Invoke(this, EventArgs.Empty);
        }
    }
}
