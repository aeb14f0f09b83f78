/*
 * Builds a shape annotation through the static Create factory, which runs the private constructor.
 * The base annotation is set up at the shape data's location, and then a ShapeAnnotationAdorner is
 * created and installed. That adorner creates a ShapeAnnotationControl from the same parent, shape
 * data and shapes, and attaches it as both its logical and visual child.
 */
using Dalriria.Core.Helpers;
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Shapes;

namespace Dalriria.UI.Annotations
{
    public class ShapeAnnotation : AbstractAnnotation
    {
        private ShapeAnnotation(
            ImageAnnotation parent,
            FrameworkElement elementThatAdorned,
            FrameworkElement imageElement,
            ShapeData shapeData,
            IEnumerable<Shape> childrenList,
            EventHandler deleteEvent
            ) : base(elementThatAdorned, imageElement, shapeData.location, deleteEvent)
        {
            // The adorner is built and assigned before InstallAdorner is called, so it exists when
            // installation runs.
            _adorner = new ShapeAnnotationAdorner(parent, this, elementThatAdorned, shapeData, childrenList);
            InstallAdorner();
        }

        public static ShapeAnnotation Create(
            ImageAnnotation parent,
            FrameworkElement elementThatAdorned,
            FrameworkElement imageElement,
            ShapeData shapeData,
            IEnumerable<Shape> childrenList,
            EventHandler deleteEvent)
        {
            return new ShapeAnnotation(parent, elementThatAdorned, imageElement, shapeData, childrenList, deleteEvent);
        }
    }

    public class ShapeAnnotationAdorner : AbstractAnnotationAdorner
    {
        public ShapeAnnotationAdorner(
            ImageAnnotation parent,
            ShapeAnnotation shapeAnnotation,
            FrameworkElement elementThatAdorned,
            ShapeData shapeData,
            IEnumerable<Shape> childrenList
            ) : base(elementThatAdorned, shapeData.location)
        {
            _control = new ShapeAnnotationControl(parent, shapeAnnotation, shapeData, childrenList);

            // Registering the control as both a logical and a visual child lets it take part in
            // the element tree and be rendered by the adorner.
            AddLogicalChild(_control);
            AddVisualChild(_control);
        }
    }
}
