/*
 * Holds two retention-time settings in minutes, an extraction width and a grouping tolerance. Each
 * raises a change notification for the editing grid and is persisted under its property name.
 */
using SelvaTor.Core.Processing;
using System.ComponentModel;
using System.ComponentModel.Composition;

namespace Proteomics.Processing.Steps
{
    /// <summary>
    /// Exported under its own type and NonShared, so each import gets a separate instance starting
    /// from the defaults below.
    /// </summary>
    [Export(typeof(RetentionTimeSettings))]
    [PartCreationPolicy(CreationPolicy.NonShared)]
    public class RetentionTimeSettings : ProcessingStepBase
    {
        /// <summary>
        /// Per the display names, the width covers the whole window while the tolerance applies on
        /// either side, so the defaults of 0.5 and ±0.25 describe windows of the same 0.5-minute
        /// total size.
        /// </summary>
        private double _rtExtractionWidth = 0.5;
        private double _rtGroupingTolerance = 0.25;

        public RetentionTimeSettings()
        {
            Name = "Retention Time Settings";
        }

        [Category("Extraction")]
        [DisplayName("Width (min, spanning)")]
        public double RTExtractionWidth
        {
            get
            {
                return _rtExtractionWidth;
            }
            set
            {
                _rtExtractionWidth = value;
                NotifyPropertyChanged(() => RTExtractionWidth);
            }
        }

        [Category("Grouping")]
        [DisplayName("Tolerance (min, +/-)")]
        public double RTGroupingTolerance
        {
            get
            {
                return _rtGroupingTolerance;
            }
            set
            {
                _rtGroupingTolerance = value;
                NotifyPropertyChanged(() => RTGroupingTolerance);
            }
        }

        public override PersistedProcessingStep BuildSerializableParameterList()
        {
            var serialization = base.BuildSerializableParameterList();
            serialization.AddParameter("RTExtractionWidth", RTExtractionWidth);
            serialization.AddParameter("RTGroupingTolerance", RTGroupingTolerance);
            return serialization;
        }
    }
}
