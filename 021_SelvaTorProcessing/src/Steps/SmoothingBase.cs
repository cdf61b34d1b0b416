/*
 * Shared base for smoothing steps. Subclasses implement Execute on XY data, while this class
 * supplies an on/off switch, a resampling spacing and helpers for regular spacing and output
 * messages. The region manager and event aggregator arrive by property import, so they are set
 * only after the container composes the step.
 */
using System.ComponentModel;
using System.ComponentModel.Composition;
using SelvaTor.Core;
using SelvaTor.Core.Domain;
using SelvaTor.Core.Events;
using SelvaTor.Core.Processing;
using SelvaTor.Core.Utility;
using Microsoft.Practices.Prism.PubSubEvents;
using Microsoft.Practices.Prism.Regions;

namespace SelvaTor.Processing.Steps
{
    public abstract class SmoothingBase : ProcessingStepBase, ISmoothing
    {
        private bool _enabled = true;
        [Category("Generic")]
        [DisplayName("Enabled")]
        public virtual bool Enabled
        {
            get { return _enabled; }
            set
            {
                _enabled = value;
                NotifyPropertyChanged(() => Enabled);
            }
        }

        #region Properties

        /// <summary>
        /// The default resampling step is 0.01 between consecutive x values.
        /// </summary>
        private double _dataSpacing = .01;
        [Category("Generic")]
        [DisplayName("Re-Sampling Distance")]
        public virtual double DataSpacing
        {
            get { return _dataSpacing; }
            set
            {
                _dataSpacing = value;
                NotifyPropertyChanged(() => DataSpacing);
            }
        }


        [Import]
        protected IRegionManager RegionManager { get; private set; }

        [Import]
        protected IEventAggregator EventAggregator { get; private set; }


        #endregion


        #region Public Methods
        public abstract IXYData Execute(IXYData xyData);


        #endregion


        #region Protected Methods
        /// <summary>
        /// Resamples the data onto an even grid with the given spacing by delegating to DataHelper.
        /// </summary>
        protected static IXYData ConvertIrregularSpacedDataToRegular(IXYData data, double dataSpacing)
        {
            return DataHelper.ConvertIrregularSpacedDataToRegular(data, dataSpacing);
        }

        protected void OutputText(string text)
        {
            // Because of the null check, a step built outside the container publishes nothing
            // instead of failing.
            EventAggregator?.GetEvent<OutputEvent>().Publish(text);
        }

        protected void OutputDetailedText(string detailedText)
        {
            EventAggregator?.GetEvent<OutputDetailedEvent>().Publish(detailedText);
        }

        #endregion

    }
}
