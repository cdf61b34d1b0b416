/*
 * Holds a single setting, an MS2 intensity multiplier threshold for retention-time conflicts, with
 * change notification for the editing grid and persistence under its property name.
 */
using SelvaTor.Core.Processing;
using System.ComponentModel;
using System.ComponentModel.Composition;

namespace Proteomics.Processing.Steps
{
    [Export]
    [PartCreationPolicy(CreationPolicy.NonShared)]
    public class PeptideConflictResolutionSettings : ProcessingStepBase
    {
        /// <summary>
        /// Defaults to 10; NonShared gives every import a fresh instance starting at this value.
        /// </summary>
        private double _ms2RTConflictIntensityThreshold = 10;
        public PeptideConflictResolutionSettings()
        {
            Name = "Conflict Resolution Settings";
        }

        [Category("RT Conflict")]
        [DisplayName("RT MS2 Intensity Multiplier Threshold")]
        public double Ms2RTConflictIntensityThreshold
        {
            get
            {
                return _ms2RTConflictIntensityThreshold;
            }
            set
            {
                _ms2RTConflictIntensityThreshold = value;
                NotifyPropertyChanged(() => Ms2RTConflictIntensityThreshold);
            }
        }

        /// <summary>
        /// Adds only this one setting to whatever the base class records.
        /// </summary>
        public override PersistedProcessingStep BuildSerializableParameterList()
        {
            var serialization = base.BuildSerializableParameterList();
            serialization.AddParameter("Ms2RTConflictIntensityThreshold", Ms2RTConflictIntensityThreshold);
            return serialization;
        }
    }
}
