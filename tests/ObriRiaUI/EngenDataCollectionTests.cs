/*
 * Checks EngenDataCollection: each added data set gives a row per peptide range label with one
 * value per time point, and removing a set drops its rows and the labels only it had.
 */
using System.Collections.Generic;
using ObriRia.UI.Controls;
using Xunit;

namespace SelvaTor.Tests.ObriRiaUI
{
    public class EngenDataCollectionTests
    {
        /// <summary>
        /// Minimal IEngenPeptide holding a residue range, a time point and a value.
        /// </summary>
        private class Peptide : IEngenPeptide
        {
            public Peptide(int start, int stop, double time, double value)
            {
                AminoAcidStart = start;
                AminoAcidStop = stop;
                Time = time;
                Value = value;
            }

            public int AminoAcidStart { get; }
            public int AminoAcidStop { get; }
            public double Time { get; }
            public double Value { get; }
        }

        [Fact]
        public void AddingStatesBuildsAveragedRowsPerPeptideLabelForEveryState()
        {
            var data = new EngenDataCollection
            {
                new EngenDataSet("A", new[] { 10.0, 0.5 }, new[]
                {
                    new Peptide(10, 12, 0.5, 5),
                    new Peptide(1, 5, 0.5, 10),
                    new Peptide(1, 5, 10, 30),
                    new Peptide(1, 5, 0.5, 20),
                    new Peptide(1, 5, 3, 99) // 3 is no time point of the state
                }),
                new EngenDataSet("B", new[] { 0.5 }, new[] { new Peptide(9, 20, 0.5, 7) })
            };

            // Labels follow the residue numbers, not the text.
            Assert.Equal(new[] { "1 - 5", "9 - 20", "10 - 12" }, data.Labels);

            IReadOnlyDictionary<string, double[]> a = data.StructuredData["A"];
            // Columns run in ascending time, 0.5 then 10, though the set lists 10.0 first: "1 - 5"
            // averages 10 and 20 to 15 at 0.5 and has 30 at 10, and the value at time 3 is not
            // used.
            Assert.Equal(new[] { 15.0, 30.0 }, a["1 - 5"]);
            Assert.Equal(new[] { 5.0, double.NaN }, a["10 - 12"]);
            // A label seen only in another set still gets a row here, filled with NaN.
            Assert.Equal(new[] { double.NaN, double.NaN }, a["9 - 20"]);

            IReadOnlyDictionary<string, double[]> b = data.StructuredData["B"];
            Assert.Equal(new[] { 7.0 }, b["9 - 20"]);
            Assert.Equal(new[] { double.NaN }, b["1 - 5"]);

            data.RemoveAt(0);
            Assert.Equal(new[] { "9 - 20" }, data.Labels);
            Assert.False(data.StructuredData.ContainsKey("A"));
        }
    }
}
