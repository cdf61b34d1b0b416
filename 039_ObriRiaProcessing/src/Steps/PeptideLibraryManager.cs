namespace ObriRia.Processing.Steps {
    using System.Collections.Generic;
    using System.ComponentModel;
    using System.ComponentModel.Composition;
    using SelvaTor.Core.Processing;
    using Microsoft.Practices.Prism.PubSubEvents;
    using Microsoft.Practices.ServiceLocation;

    /// <summary>
    /// The peptide library manager.
    /// </summary>
    [Export]
    [PartCreationPolicy(CreationPolicy.NonShared)]
    public class PeptideLibraryManager : ProcessingStepBase {
        /// <summary>
        /// The FDR value.
        /// </summary>
        private double _falseDiscoveryRate;

        /// <summary>
        /// Signifies if the source peptides should be reversed to assemble a decoy library or not.
        /// </summary>
        private bool _performReverseDatabaseSearch;

        /// <summary>
        /// Initializes a new instance of the <see cref="PeptideLibraryManager"/> class.
        /// </summary>
        [ImportingConstructor]
        public PeptideLibraryManager() {
            // Decoy search is on by default with an FDR of 0.05, meaning 5 percent.
            this._performReverseDatabaseSearch = true;
            this._falseDiscoveryRate = 0.05;
            this.Name = "Peptide Library Manager";
        }

        /// <summary>
        /// Gets or sets the false discovery rate.
        /// </summary>
        [Category("False Discovery Rate")]
        [DisplayName("FDR Value")]
        public double FalseDiscoveryRate {
            get {
                return this._falseDiscoveryRate;
            }

            set {
                // Stored as given with no range check, so values outside 0 to 1 are accepted.
                this._falseDiscoveryRate = value;
                this.NotifyPropertyChanged(() => this.FalseDiscoveryRate);
            }
        }

        /// <summary>
        /// Gets or sets a value indicating whether reverse database search.
        /// </summary>
        [Category("Decoy Library")]
        [DisplayName("Perform Decoy Peptide Search")]
        public virtual bool ReverseDatabaseSearch {
            get {
                return this._performReverseDatabaseSearch;
            }

            set {
                this._performReverseDatabaseSearch = value;
                this.NotifyPropertyChanged(() => this.ReverseDatabaseSearch);
            }
        }

        /// <summary>
        /// The build serializable parameter list.
        /// </summary>
        /// <returns>
        /// The serialized List of Parameters.
        /// </returns>
        public override PersistedProcessingStep BuildSerializableParameterList() {
            var ps = base.BuildSerializableParameterList();
            // Parameter keys must match the property names used when the step is restored.
            ps.AddParameter("ReverseDatabaseSearch", this.ReverseDatabaseSearch);
            ps.AddParameter("FalseDiscoveryRate", this.FalseDiscoveryRate);
            return ps;
        }
    }
}
