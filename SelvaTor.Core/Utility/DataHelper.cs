using System;
using System.Collections.Generic;
using System.Linq;
using SelvaTor.Core.Domain;

namespace SelvaTor.Core.Utility
{
    public static class DataHelper
    {
        /// <summary>
        /// The number of grid points from <paramref name="start"/> to <paramref name="end"/> at
        /// <paramref name="spacing"/>, both ends included.
        /// </summary>
        private static int GridCount(double start, double end, double spacing)
        {
            if (spacing <= 0 || end < start) return 0;
            return (int)Math.Floor((end - start) / spacing + 1e-9) + 1;
        }

        /// <summary>
        /// Resamples the data by linear interpolation onto a grid that starts at the first x value
        /// and steps by <paramref name="dataSpacing"/> up to the last x value.
        /// </summary>
        public static IXYData ConvertIrregularSpacedDataToRegular(IXYData data, double dataSpacing)
        {
            var result = new XYData { Title = data?.Title };
            if (data == null || data.Count == 0) return result;
            var start = data.XValues[0];
            var count = GridCount(start, data.XValues[data.Count - 1], dataSpacing);
            var j = 0;
            for (var i = 0; i < count; i++)
            {
                var x = start + i * dataSpacing;
                while (j < data.Count - 2 && data.XValues[j + 1] < x)
                    j++;
                double y;
                if (data.Count == 1)
                {
                    y = data.YValues[0];
                }
                else
                {
                    double x0 = data.XValues[j], x1 = data.XValues[j + 1];
                    double y0 = data.YValues[j], y1 = data.YValues[j + 1];
                    y = x1 == x0 ? y0 : y0 + (y1 - y0) * (x - x0) / (x1 - x0);
                    if (x >= x1) y = y1;
                }

                result.XValues.Add(x);
                result.YValues.Add(y);
            }

            return result;
        }

        /// <summary>
        /// A profile made of one Gaussian per peak (height = peak intensity, full width at half
        /// maximum = <paramref name="peakWidth"/>), sampled from <paramref name="startMZ"/> to
        /// <paramref name="endMZ"/> every <paramref name="spacing"/>. With
        /// <paramref name="normalize"/> the profile is scaled so its maximum equals the highest
        /// peak intensity.
        /// </summary>
        public static IXYData PredictProfileData(IEnumerable<MSPeak> peaks, double startMZ, double endMZ, double spacing, double peakWidth, bool normalize)
        {
            var peakList = peaks?.Where(p => p != null).ToList() ?? new List<MSPeak>();
            var sigma = peakWidth / (2 * Math.Sqrt(2 * Math.Log(2)));
            var result = new XYData();
            var count = GridCount(startMZ, endMZ, spacing);
            for (var i = 0; i < count; i++)
            {
                var x = startMZ + i * spacing;
                double y = 0;
                if (sigma > 0)
                {
                    foreach (var peak in peakList)
                    {
                        var d = (x - peak.MZ) / sigma;
                        if (Math.Abs(d) < 8)
                            y += peak.Intensity * Math.Exp(-0.5 * d * d);
                    }
                }

                result.XValues.Add(x);
                result.YValues.Add(y);
            }

            if (normalize && result.Count > 0 && peakList.Count > 0)
            {
                var max = result.YValues.Max();
                var target = peakList.Max(p => p.Intensity);
                if (max > 0)
                    for (var i = 0; i < result.Count; i++)
                        result.YValues[i] = result.YValues[i] * target / max;
            }

            return result;
        }
    }

    public static class SpectrumHelper
    {
        /// <summary>
        /// Adds zero-intensity points at <paramref name="startMZ"/> and <paramref name="endMZ"/>
        /// where the spectrum does not already reach them.
        /// </summary>
        public static IMassSpectrum WrapSpectrumWithZeroes(IMassSpectrum spectrum, double startMZ, double endMZ)
        {
            var x = spectrum.XValues.ToList();
            var y = spectrum.YValues.ToList();
            if (x.Count == 0 || x[0] > startMZ)
            {
                x.Insert(0, startMZ);
                y.Insert(0, 0);
            }

            if (x[x.Count - 1] < endMZ)
            {
                x.Add(endMZ);
                y.Add(0);
            }

            return new MassSpectrum(x, y, spectrum);
        }

        /// <summary>
        /// Combines spectra point by point: intensities at equal m/z are summed (Sum, Default) or
        /// averaged over the number of spectra (Average). The result is sorted by m/z and takes the
        /// description of the first spectrum.
        /// </summary>
        public static IMassSpectrum CreateAggregatedSpectrum(IList<IMassSpectrum> spectra, DataAggregationType aggregationType)
        {
            var sums = new SortedDictionary<double, double>();
            foreach (var spectrum in spectra)
                for (var i = 0; i < spectrum.Count; i++)
                    sums[spectrum.XValues[i]] = (sums.TryGetValue(spectrum.XValues[i], out var s) ? s : 0) + spectrum.YValues[i];
            return Finish(spectra, sums.Keys.ToList(), sums.Values.ToList(), aggregationType);
        }

        /// <summary>
        /// Same result as <see cref="CreateAggregatedSpectrum"/>, by sorting all points once
        /// instead of keeping a sorted map.
        /// </summary>
        public static IMassSpectrum CreateAggregatedSpectrumAccelerated(IList<IMassSpectrum> spectra, DataAggregationType aggregationType)
        {
            var total = spectra.Sum(s => s.Count);
            var xs = new double[total];
            var ys = new double[total];
            var k = 0;
            foreach (var spectrum in spectra)
                for (var i = 0; i < spectrum.Count; i++, k++)
                {
                    xs[k] = spectrum.XValues[i];
                    ys[k] = spectrum.YValues[i];
                }

            Array.Sort(xs, ys);
            var x = new List<double>(total);
            var y = new List<double>(total);
            for (var i = 0; i < total; i++)
            {
                if (x.Count > 0 && x[x.Count - 1].Equals(xs[i]))
                    y[y.Count - 1] += ys[i];
                else
                {
                    x.Add(xs[i]);
                    y.Add(ys[i]);
                }
            }

            return Finish(spectra, x, y, aggregationType);
        }

        private static IMassSpectrum Finish(IList<IMassSpectrum> spectra, IList<double> x, IList<double> y, DataAggregationType aggregationType)
        {
            if (aggregationType == DataAggregationType.Average && spectra.Count > 0)
                for (var i = 0; i < y.Count; i++)
                    y[i] /= spectra.Count;
            return new MassSpectrum(x, y, spectra.FirstOrDefault());
        }
    }
}
