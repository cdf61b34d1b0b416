/*
 * Builds the candidate peptide list from a set of proteins, using a digestion chosen by name and
 * user-set limits. The constructor uses the service locator to pick the name of the first
 * registered UnspecificDigestion as the default. Execute looks the digestion up again by
 * DigestionName and writes the charge, mass-charge and length limits onto that instance. It then
 * calls DigestProteinsAndAssignModifications with the modification rules. Each setter clamps its
 * value to a floor before raising the change notification.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.ComponentModel.Composition;
using System.Linq;
using System.Linq.Expressions;
using Microsoft.Practices.ServiceLocation;
using ObriRia.Core.Domain;
using ObriRia.Core.Utility;
using SelvaTor.Core;
using SelvaTor.Core.Performance;
using SelvaTor.Core.Processing;
using SelvaTor.Processing;
using ObriRia.Processing.Steps;
using Xceed.Wpf.Toolkit.PropertyGrid.Attributes;

namespace HXApp.Processing.Steps
{
    /// <summary>
    /// Given a set of proteins, determines all peptides and the associated properties.
    /// </summary>
    [Export]
    [PartCreationPolicy(CreationPolicy.NonShared)]
    public sealed class PeptideGenerator : ProcessingStepBase
    {
        private readonly IServiceLocator _serviceLocator;

        #region Private parameters

        private string _digestionName;
        private double _minMassRange = 300.0d;
        private double _maxMassRange = 1500.0d;
        private int _minCharge = 1;
        private int _maxCharge = 5;
        private int _minSize = 3;
        private int _maxSize = 20;

        #endregion

        #region Construction

        [ImportingConstructor]
        public PeptideGenerator(IServiceLocator serviceLocator)
        {
            _serviceLocator = serviceLocator;
            // If no UnspecificDigestion is registered, the name is left empty and a digestion must
            // be chosen before Execute can find one.
            _digestionName =
                serviceLocator.GetAllInstances<Digestion>().FirstOrDefault(item => item is UnspecificDigestion)?.Name ?? string.Empty;
            Name = "Peptide Generator";
        }

        #endregion

        #region Overrides of ProcessingStepBase

        public override PersistedProcessingStep BuildSerializableParameterList()
        {
            var step = base.BuildSerializableParameterList();
            step.AddParameter(nameof(DigestionName), DigestionName);
            step.AddParameter(nameof(MinMassRange), MinMassRange);
            step.AddParameter(nameof(MaxMassRange), MaxMassRange);
            // The charge and length limits are stored under literal names that match their
            // property names.
            step.AddParameter("MinCharge", MinCharge);
            step.AddParameter("MaxCharge", MaxCharge);
            step.AddParameter("MinSize", MinSize);
            step.AddParameter("MaxSize", MaxSize);
            return step;
        }

        #endregion

        #region Parameters

        [DisplayName("Digestion")]
        [ItemsSource(typeof(DigestionItemsSource))]
        [PropertyOrder(1)]
        public string DigestionName
        {
            get => _digestionName;
            set
            {
                _digestionName = value;
                NotifyPropertyChanged(() => DigestionName);
            }
        }

        [DisplayName("Mass Mininum (m/z)")]
        [PropertyOrder(4)]
        public double MinMassRange
        {
            get => _minMassRange;
            set
            {
                _minMassRange = value;
                // Negative masses are clamped to 0.
                if (_minMassRange < 0d) _minMassRange = 0d;
                NotifyPropertyChanged(() => MinMassRange);
            }
        }

        [DisplayName("Mass Maximum (m/z)")]
        [PropertyOrder(5)]
        public double MaxMassRange
        {
            get => _maxMassRange;
            set
            {
                _maxMassRange = value;
                if (_maxMassRange < 0d) _maxMassRange = 0d;
                NotifyPropertyChanged(() => MaxMassRange);
            }
        }

        [DisplayName("Charge Minimum")]
        [PropertyOrder(6)]
        public int MinCharge
        {
            get => _minCharge;
            set
            {
                _minCharge = value;
                // The charge floor is 1, so setting 0 stores 1.
                if (_minCharge < 1) _minCharge = 1;
                NotifyPropertyChanged(() => MinCharge);
            }
        }

        [DisplayName("Charge Maximum")]
        [PropertyOrder(7)]
        public int MaxCharge
        {
            get => _maxCharge;
            set
            {
                _maxCharge = value;
                if (_maxCharge < 1) _maxCharge = 1;
                NotifyPropertyChanged(() => MaxCharge);
            }
        }

        [DisplayName("Individual Peptide Length Minimum")]
        [PropertyOrder(8)]
        public int MinSize
        {
            get => _minSize;
            set
            {
                _minSize = value;
                // The minimum length floor is 3, so setting 2 stores 3.
                if (_minSize < 3) _minSize = 3;
                NotifyPropertyChanged(() => MinSize);
            }
        }

        [DisplayName("Individual Peptide Length Maximum")]
        [PropertyOrder(9)]
        public int MaxSize
        {
            get => _maxSize;
            set
            {
                _maxSize = value;
                // The maximum length floor is 1.
                if (_maxSize < 1) _maxSize = 1;
                NotifyPropertyChanged(() => MaxSize);
            }
        }

        #endregion

        #region Execution

        /// <summary>
        /// Throws ArgumentException when no registered digestion has exactly the name in
        /// DigestionName. Otherwise it returns the peptides produced by the digestion extension.
        /// </summary>
        public IEnumerable<Peptide> Execute(IEnumerable<Protein> proteins,
            IEnumerable<AminoAcidModificationRule> aminoAcidModifications)
        {
            // Calculate all peptides for the digestion.
            Digestion digestion = _serviceLocator.GetAllInstances<Digestion>().FirstOrDefault(item => item.Name == DigestionName);
            if (digestion == null)
                throw new ArgumentException("Service locator cannot find digestion instance with name '" + DigestionName + "'.");

            // Setup digestion
            digestion.MinPeptideCharge = MinCharge;
            // The limits are written onto the located digestion instance before digesting, so they
            // control what the digestion produces.
            digestion.MaxPeptideCharge = MaxCharge;
            digestion.MinMassCharge = 0d; // Some peptides with low mass have a charge higher than the precursor mass.
            // The upper bound is the maximum m/z times the maximum charge. With the defaults, 1500
            // times 5 gives 7500.
            digestion.MaxMassCharge = MaxMassRange * MaxCharge;
            digestion.MinPeptideSize = MinSize;
            digestion.MaxPeptideSize = MaxSize;

            var peptides = proteins.DigestProteinsAndAssignModifications(aminoAcidModifications, digestion, int.MaxValue, int.MaxValue);
            return peptides;
        }

        #endregion
    }
}
