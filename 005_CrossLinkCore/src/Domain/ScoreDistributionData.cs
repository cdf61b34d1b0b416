namespace CrossLink.Core.Domain
{
    using Newtonsoft.Json;
    using System.Collections.Generic;
    using System.IO;
    using System.Windows.Media;

    /// <summary>
    /// Defines the <see cref="ScoreDistributionData" />
    /// </summary>
    public class ScoreDistributionData
    {
        /// <summary>
        /// Gets or sets the Run
        /// </summary>
        public Run Run { get; set; }

        /// <summary>
        /// Gets or sets the Title
        /// </summary>
        public string Title { get; set; }

        /// <summary>
        /// Gets the XTitle
        /// </summary>
        public string XTitle { get; }

        /// <summary>
        /// Gets the YTitle
        /// </summary>
        public string YTitle { get; }

        /// <summary>
        /// Gets or sets the ScoreCutoff
        /// </summary>
        public double ScoreCutoff { get; set; }

        /// <summary>
        /// Gets or sets the HitsAboveCutoff
        /// </summary>
        public double HitsAboveCutoff { get; set; }

        /// <summary>
        /// Gets or sets the AddLineSeries
        /// </summary>
        public bool AddLineSeries { get; set; } = true;

        /// <summary>
        /// Gets or sets the SeriesCollection
        /// </summary>
        public IList<(string, IList<(double, double)>, Color)> SeriesCollection { get; set; }

        /// <summary>
        /// Initializes a new instance of the <see cref="ScoreDistributionData"/> class.
        /// </summary>
        /// <param name="title">The title<see cref="string"/></param>
        /// <param name="xTitle">The xTitle<see cref="string"/></param>
        /// <param name="yTitle">The yTitle<see cref="string"/></param>
        /// <param name="seriesCollection">The seriesCollection</param>
        public ScoreDistributionData(string title, string xTitle, string yTitle, IList<(string, IList<(double, double)>, Color)> seriesCollection)
        {
            // XTitle and YTitle are get-only, so they are fixed at construction.
            Title = title;
            XTitle = xTitle;
            YTitle = yTitle;
            SeriesCollection = seriesCollection;
        }

        /// <summary>
        /// The SaveToFile
        /// </summary>
        /// <param name="savePath">The savePath<see cref="string"/></param>
        public void SaveToFile(string savePath)
        {
            // Newtonsoft.Json writes the public readable properties, including Run and the tuple
            // series. Named tuple elements are not kept, so each series is written as Item1, Item2
            // and Item3.
            string jsonString = JsonConvert.SerializeObject(this);

            // Write to file
            File.WriteAllText(savePath, jsonString);
        }
    }
}
