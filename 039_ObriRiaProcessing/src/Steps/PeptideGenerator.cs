/*
 * Turns proteins into peptides with a configurable digestion and publishes progress messages to
 * the detailed output event. The six range settings live in fields, and their setters clamp values
 * into a valid range. Nothing reaches the digestion object until Execute runs. At that point the
 * step copies all six bounds onto the selected Digestion and passes it, with the proteins and
 * modification rules, to ProteinUtility. The digestion choice and the bounds are also written into
 * the persisted parameter list, the digestion as a string produced by
 * DigestionToStringTypeConverter.
 */
namespace ObriRia.Processing.Steps {
    using System.Collections.Generic;
    using System.ComponentModel;
    using System.ComponentModel.Composition;
    using System.Linq;
    using SelvaTor.Core.Domain;
    using SelvaTor.Core.Events;
    using SelvaTor.Core.Processing;
    using Microsoft.Practices.Prism.PubSubEvents;
    using Microsoft.Practices.ServiceLocation;
    using ObriRia.Core.Domain;
    using ObriRia.Core.Utility;
    using ObriRia.Processing.Converters;
    using Xceed.Wpf.Toolkit.PropertyGrid.Attributes;

    /// <summary>
    /// Class to handle PeptideGeneration.
    /// </summary>
    [Export]
    [PartCreationPolicy(CreationPolicy.NonShared)]
    public class PeptideGenerator : ProcessingStepBase
    {
        /// <summary>
        /// <see cref="IEventAggregator.GetEvent"/> for the detailed message.
        /// </summary>
        private readonly OutputDetailedEvent _output;

        /// <summary>
        /// Upper charge bound, copied to Digestion.MaxPeptideCharge in Execute; its setter keeps it
        /// at 1 or more.
        /// </summary>
        private int _maxCharge = 5;

        /// <summary>
        /// Upper mass bound, copied to Digestion.MaxMassCharge in Execute; its setter keeps it at 0
        /// or more.
        /// </summary>
        private double _maxMassRange = 1500;

        /// <summary>
        /// Upper length bound, copied to Digestion.MaxPeptideSize in Execute; its setter keeps it
        /// at 1 or more.
        /// </summary>
        private int _maxPeptideLength = 20;

        /// <summary>
        /// Lower charge bound, copied to Digestion.MinPeptideCharge in Execute.
        /// </summary>
        private int _minCharge = 1;

        /// <summary>
        /// Lower mass bound, copied to Digestion.MinMassCharge in Execute.
        /// </summary>
        private double _minMassRange = 300;

        /// <summary>
        /// Lower length bound, copied to Digestion.MinPeptideSize in Execute.
        /// </summary>
        private int _minPeptideLength = 5;

        /// <summary>
        /// The digestion.
        /// </summary>
        private Digestion _digestion;

        /// <summary>
        /// Initializes a new instance of the <see cref="PeptideGenerator"/> class.
        /// </summary>
        /// <param name="serviceLocator">
        /// The service Locator.
        /// </param>
        /// <param name="eventAggregator">
        /// The event Aggregator.
        /// </param>
        [ImportingConstructor]
        public PeptideGenerator(IServiceLocator serviceLocator, IEventAggregator eventAggregator)
        {
            this.Name = "Peptide Generator";
            // Goes through the Digestion setter, so the stored instance is the one from
            // ServiceLocator.Current whose type matches TrypsinDigestion, not necessarily the
            // object this locator returned.
            this.Digestion = serviceLocator.GetInstance<TrypsinDigestion>();

            // The event is fetched once here and reused for every message Execute publishes.
            this._output = eventAggregator.GetEvent<OutputDetailedEvent>();
        }

        /// <summary>
        /// Gets or sets the digestion.
        /// </summary>
        [DisplayName("Digestion Method")]
        [ItemsSource(typeof(DigestionItemsSource))]
        [PropertyOrder(1)]
        [TypeConverter(typeof(DigestionToStringTypeConverter))]
        public Digestion Digestion
        {
            get
            {
                return this._digestion;
            }

            set
            {
                // Matching is by exact runtime type, so a value that was built elsewhere is
                // swapped for the registered instance of that type. If no registered digestion has
                // that type, FirstOrDefault stores null, and Execute then reports an error. The
                // value must not be null, because its type is read.
                this._digestion =
                    ServiceLocator.Current.GetAllInstances<Digestion>().FirstOrDefault(item => item.GetType() == value.GetType());
                this.NotifyPropertyChanged(() => this.Digestion);
            }
        }

        /// <summary>
        /// Gets or sets the max charge.
        /// </summary>
        [DisplayName("Charge Maximum")]
        [PropertyOrder(7)]
        public int MaxCharge
        {
            get
            {
                return this._maxCharge;
            }

            set
            {
                this._maxCharge = value;
                // Out-of-range input is stored first and then raised to the floor, so a value of 0
                // or -3 becomes 1 before the change is announced.
                if (this._maxCharge < 1)
                {
                    this._maxCharge = 1;
                }

                this.NotifyPropertyChanged(() => this.MaxCharge);
            }
        }

        /// <summary>
        /// Gets or sets the max mass range.
        /// </summary>
        [DisplayName("Mass Maximum")]
        [PropertyOrder(5)]
        public double MaxMassRange
        {
            get
            {
                return this._maxMassRange;
            }

            set
            {
                this._maxMassRange = value;
                // Negative masses are clamped to 0. For example, -50 is stored as 0.
                if (this._maxMassRange < 0)
                {
                    this._maxMassRange = 0;
                }

                this.NotifyPropertyChanged(() => this.MaxMassRange);
            }
        }

        /// <summary>
        /// Gets or sets the max peptide length.
        /// </summary>
        [DisplayName("Length Maximum")]
        [PropertyOrder(3)]
        public int MaxPeptideLength
        {
            get
            {
                return this._maxPeptideLength;
            }

            set
            {
                this._maxPeptideLength = value;
                // The length floor is 1, so a value of 0 becomes 1.
                if (this._maxPeptideLength < 1)
                {
                    this._maxPeptideLength = 1;
                }

                this.NotifyPropertyChanged(() => this.MaxPeptideLength);
            }
        }

        /// <summary>
        /// Gets or sets the min charge.
        /// </summary>
        [DisplayName("Charge Minimum")]
        [PropertyOrder(6)]
        public int MinCharge
        {
            get
            {
                return this._minCharge;
            }

            set
            {
                this._minCharge = value;
                // The charge floor is 1, matching MaxCharge, so a value of 0 becomes 1.
                if (this._minCharge < 1)
                {
                    this._minCharge = 1;
                }

                this.NotifyPropertyChanged(() => this.MinCharge);
            }
        }

        /// <summary>
        /// Gets or sets the min mass range.
        /// </summary>
        [DisplayName("Mass Mininum")]
        [PropertyOrder(4)]
        public double MinMassRange
        {
            get
            {
                return this._minMassRange;
            }

            set
            {
                this._minMassRange = value;
                // Clamped the same way as MaxMassRange, so a negative value becomes 0.
                if (this._minMassRange < 0)
                {
                    this._minMassRange = 0;
                }

                this.NotifyPropertyChanged(() => this.MinMassRange);
            }
        }

        /// <summary>
        /// Gets or sets the min peptide length.
        /// </summary>
        [DisplayName("Length Minimum")]
        [PropertyOrder(2)]
        public int MinPeptideLength
        {
            get
            {
                return this._minPeptideLength;
            }

            set
            {
                this._minPeptideLength = value;
                // The length floor is 1, matching MaxPeptideLength.
                if (this._minPeptideLength < 1)
                {
                    this._minPeptideLength = 1;
                }

                this.NotifyPropertyChanged(() => this.MinPeptideLength);
            }
        }

        /// <summary>
        /// The build serializable parameter list.
        /// </summary>
        /// <returns>
        /// The serialized List of Parameters.
        /// </returns>
        public override PersistedProcessingStep BuildSerializableParameterList()
        {
            var ps = base.BuildSerializableParameterList();
            // The digestion is stored as the converter's string form rather than as the object, so
            // that it can be rebuilt from its registered derived type. The other parameters are
            // plain values.
            ps.AddParameter("Digestion", Digestion, new DigestionToStringTypeConverter());
            ps.AddParameter("MinMassRange", this.MinMassRange);
            ps.AddParameter("MaxMassRange", this.MaxMassRange);
            ps.AddParameter("MinCharge", this.MinCharge);
            ps.AddParameter("MaxCharge", this.MaxCharge);
            ps.AddParameter("MinPeptideLength", this.MinPeptideLength);
            ps.AddParameter("MaxPeptideLength", this.MaxPeptideLength);
            return ps;
        }

        /// <summary>
        /// The execute.
        /// </summary>
        /// <param name="proteins">
        /// The proteins to digest.
        /// </param>
        /// <param name="modifications">
        /// The modifications.
        /// </param>
        /// <returns>
        /// A list of peptides.
        /// </returns>
        public IList<Peptide> Execute(IEnumerable<Protein> proteins, IEnumerable<AminoAcidModificationRule> modifications)
        {
            this._output.Publish("- Starting Peptide Digestion.");

            IList<Peptide> peptides = new List<Peptide>();

            // A null digestion is possible when the setter found no registered type. In that case
            // the step returns an empty list instead of throwing.
            if (this.Digestion != null)
            {
                // The bounds are written onto the Digestion instance itself, so they stay on that
                // object after the call. They must be set before the digest call below reads them.
                this.Digestion.MaxMassCharge = this.MaxMassRange;
                this.Digestion.MinMassCharge = this.MinMassRange;
                this.Digestion.MaxPeptideSize = this.MaxPeptideLength;
                this.Digestion.MinPeptideSize = this.MinPeptideLength;
                this.Digestion.MaxPeptideCharge = this.MaxCharge;
                this.Digestion.MinPeptideCharge = this.MinCharge;
                // ToList materialises the digestion here, before the completion message is
                // published.
                peptides = ProteinUtility.DigestProteinsAndAssignModifications(proteins, modifications, this.Digestion, int.MaxValue, int.MaxValue).ToList();
                this._output.Publish("- Peptide Digestion Complete");
            }
            else
            {
                this._output.Publish("- ERROR: No Digestion criteria selected.");
            }

            // Returns an empty list when no digestion was selected. Otherwise it returns every
            // peptide produced.
            return peptides;
        }
    }
}
