/*
 * Holds a PPM tolerance for matching isotopic peaks, with a default of 6.0. The tolerance is
 * editable with change notification and is saved in the persisted parameter list. Execute takes a
 * peak list, a monoisotopic mass and a charge, but returns null without reading them. The class
 * carries no MEF export attributes.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.ComponentModel.Composition;
using SelvaTor.Core.Domain;
using SelvaTor.Core.Processing;

namespace SelvaTor.Processing.Steps
{
    public class IsotopicProfileFinder : ProcessingStepBase, IIsotopicProfileFinder
    {
        private double _ppmTolerance = 6.0;

        #region Public Methods and Properties

        [DisplayName("PPM Tolerance")]
        [Category("Isotopic Profile Finder")]
        public double PPMTolerance
        {
            get => _ppmTolerance;
            set
            {
                _ppmTolerance = value;
                NotifyPropertyChanged(() => PPMTolerance);
            }
        }

        public override PersistedProcessingStep BuildSerializableParameterList()
        {
            var parameters = base.BuildSerializableParameterList();
            parameters.AddParameter(nameof(PPMTolerance), PPMTolerance);
            return parameters;
        }

        #endregion

        #region IIsotopicProfileFinder implementation

        /// <summary>
        /// Returns null for every input, so any caller has to handle a null profile.
        /// </summary>
        public IsotopicProfile Execute(IList<MSPeak> peakList, double monoisotopicMass, int charge)
        {
            return null;
        }

        #endregion
    }
}
