using System;
using System.Windows;

namespace Dalriria.UI.Annotations
{
    /// <summary>
    /// Geometry used by the annotation thumbs.
    /// </summary>
    public static class AnnotationHelper
    {
        /// <summary>
        /// The point of the quadratic Bezier curve from start through the control point to end
        /// that lies closest to the control point: where the middle thumb of a curved arrow sits.
        /// </summary>
        public static Point GetClosestPointOnBezier(Point start, Point control, Point end)
        {
            const int steps = 100;
            double bestT = 0;
            double bestDistance = double.MaxValue;
            for (int i = 0; i <= steps; i++)
            {
                double t = (double)i / steps;
                double distance = (PointOnBezier(start, control, end, t) - control).LengthSquared;
                if (distance < bestDistance)
                {
                    bestDistance = distance;
                    bestT = t;
                }
            }

            // Narrows the step around the best sample until it is finer than a pixel needs.
            double step = 1.0 / steps;
            while (step > 1e-6)
            {
                step /= 2;
                foreach (double t in new[] { bestT - step, bestT + step })
                {
                    if (t < 0 || t > 1)
                        continue;
                    double distance = (PointOnBezier(start, control, end, t) - control).LengthSquared;
                    if (distance < bestDistance)
                    {
                        bestDistance = distance;
                        bestT = t;
                    }
                }
            }
            return PointOnBezier(start, control, end, bestT);
        }

        private static Point PointOnBezier(Point start, Point control, Point end, double t)
        {
            double u = 1 - t;
            return new Point(
                u * u * start.X + 2 * u * t * control.X + t * t * end.X,
                u * u * start.Y + 2 * u * t * control.Y + t * t * end.Y);
        }
    }
}
