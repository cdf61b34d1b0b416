/*
 * Thins 2D data with the Ramer-Douglas-Peucker algorithm, dropping points that lie close to the
 * straight line between kept neighbours. Execute copies the X/Y values into XYPoint objects. The
 * list overload picks the outer endpoints, and the recursive overload collects the indices of
 * points whose perpendicular distance exceeds the tolerance. The kept indices are sorted back into
 * their original order before the new XYData is built. When Enabled is false, the input is
 * returned unchanged.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.ComponentModel.Composition;
using SelvaTor.Core;
using SelvaTor.Core.Domain;
using SelvaTor.Core.Events;
using SelvaTor.Core.Processing;
using Microsoft.Practices.Prism.PubSubEvents;

namespace SelvaTor.Processing.Steps
{
    // For MEF to work, all processing steps must be exported as both IDataReduction and their real type (which allows us to get whatever functionality they provide, if any)
    [PartCreationPolicy(CreationPolicy.NonShared)]
    [Export(typeof(IDataReduction))]
    [Export(typeof(RamerDouglasPeuckerDataReduction))]
    public class RamerDouglasPeuckerDataReduction : ProcessingStepBase, IDataReduction
    {
        private readonly IEventAggregator _eventAggregator;
        private readonly OutputDetailedEvent _output;
        private readonly ClickableOutputEvent _clickableOutput;
        private bool enabled;
        private double tolerance;

        [ImportingConstructor]
        public RamerDouglasPeuckerDataReduction(IEventAggregator eventAggregator)
        {
            // GetEvent is called on the aggregator directly, so the injected aggregator must not
            // be null.
            _eventAggregator = eventAggregator;
            _output = eventAggregator.GetEvent<OutputDetailedEvent>();
            _clickableOutput = eventAggregator.GetEvent<ClickableOutputEvent>();
            enabled = true;
            // Default threshold for perpendicular distance, in the data's own units. A point lying
            // exactly on the line has distance 0 and is always dropped, for example the middle of
            // (0,0), (1,0), (2,0).
            tolerance = 0.00001;
            Name = "Data Reducer";
        }

        public override string TooltipMarkdown
        {
            get
            {
                return @"
*A method to reduce sampling redundancy in 2D data. Areas where the slope doesn't change across multiple points will be reduced to pairs of points.*

---

### **Enabled:** ###
Whether to perform the data reduction.

### **Tolerance:** ###
The tolerance used to determine whether a point is redundant (relative to local slope).
";
            }
        }


        [Browsable(false)]
        [DisplayName("Enabled")]
        [Category("Data Reducer")]
        public bool Enabled
        {
            get => enabled;
            set
            {
                enabled = value;
                NotifyPropertyChanged(() => Enabled);
            }
        }

        [Browsable(false)]
        [DisplayName("Tolerance")]
        [Category("Data Reducer")]
        public double Tolerance
        {
            get => tolerance;
            set
            {
                tolerance = value;
                NotifyPropertyChanged(() => Tolerance);
            }
        }

        public override PersistedProcessingStep BuildSerializableParameterList()
        {
            return base.BuildSerializableParameterList();
        }


        public IXYData Execute(IXYData data)
        {
            if (Enabled)
            {
                var points = new List<XYPoint>();
                var xVals = data.XValues;
                var yVals = data.YValues;

                // Pairs X and Y by index, so YValues needs at least as many entries as XValues.
                for (var i = 0; i < xVals.Count; i++)
                {
                        points.Add(new XYPoint(xVals[i], yVals[i]));
                }

                var newPoints = DouglasPeuckerReduction(points, tolerance);
                return new XYData(newPoints);
            }

            return data;
        }

        private static List<XYPoint> DouglasPeuckerReduction(List<XYPoint> points, double tolerance)
        {
            // With fewer than three points there is nothing between the ends to remove, so the
            // list is returned as given, including null.
            if (points == null || points.Count < 3)
            {
                return points;
            }

            var firstPoint = 0;
            var lastPoint = points.Count - 1;
            // Both endpoints are always kept; the recursion only adds interior indices.
            var pointIndexsToKeep = new List<int> { firstPoint, lastPoint };

            //'move last point next to first point if they are the same
            while (points[firstPoint].Equals(points[lastPoint]))
            {
                // PerpendicularDistance divides by the distance between the two endpoints, so
                // identical endpoints would give a zero base. The end index steps back until the
                // points differ, and each identical point passed on the way is kept.
                lastPoint--;
                pointIndexsToKeep.Add(lastPoint);
            }

            // The index list is filled in place. Indices arrive in recursion order, not sorted
            // order.
            DouglasPeuckerReduction(points, firstPoint, lastPoint, tolerance, ref pointIndexsToKeep);


            var returnPoints = new List<XYPoint>();
            // Indices were appended depth-first, so sorting restores the original X order.
            pointIndexsToKeep.Sort();

            foreach (var index in pointIndexsToKeep)
            {
                returnPoints.Add(points[index]);
            }

            return returnPoints;
        }

        private static void DouglasPeuckerReduction(List<XYPoint> points, int firstPoint, int lastPoint, double tolerance, ref List<int> pointIndexsToKeep)
        {
            double maxDistance = 0;
            int indexFarthest = 0;

            // Endpoints that are adjacent have no points between them, so the segment needs no
            // further work.
            if (lastPoint - firstPoint > 1)
            {
                // The loop starts at firstPoint, whose distance is 0, so that point never wins.
                // The strict comparison keeps the first of several equal maxima.
                for (var index = firstPoint; index < lastPoint; index++)
                {
                    var distance = PerpendicularDistance(points[firstPoint], points[lastPoint], points[index]);
                    if (distance > maxDistance)
                    {
                        maxDistance = distance;
                        indexFarthest = index;
                    }
                }

                // Only a point farther than the tolerance splits the segment. Otherwise every
                // interior point of this segment is dropped.
                if (maxDistance > tolerance && indexFarthest != firstPoint)
                {
                    //'Add the largest point that exceeds the tolerance
                    pointIndexsToKeep.Add(indexFarthest);
                    // Both halves use indexFarthest as an endpoint, and since it is already in the
                    // list it is not added again.
                    DouglasPeuckerReduction(points, firstPoint, indexFarthest, tolerance, ref pointIndexsToKeep);
                    DouglasPeuckerReduction(points, indexFarthest, lastPoint, tolerance, ref pointIndexsToKeep);
                }
            }
        }

        private static double PerpendicularDistance(XYPoint point1, XYPoint point2, XYPoint point)
        {
            // Twice the triangle area from the shoelace formula, divided by the base length, gives
            // the height. For ends (0,0) and (4,0) and point (2,3): area 6, base 4, height 6 / 4 *
            // 2 = 3.
            var area = Math.Abs(0.5 * (point1.X * point2.Y + point2.X * point.Y + point.X * point1.Y - point2.X * point1.Y - point.X * point2.Y - point1.X * point.Y));
            var bottom = Math.Sqrt(Math.Pow(point1.X - point2.X, 2) + Math.Pow(point1.Y - point2.Y, 2));
            var height = area / bottom * 2;
            return height;
        }
    }
}
