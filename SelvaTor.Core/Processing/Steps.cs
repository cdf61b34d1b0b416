using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Reflection;
using SelvaTor.Core.Domain;

namespace SelvaTor.Core.Processing
{
    /// <summary>
    /// A configurable step of a processing routine. Steps are exported to MEF as IProcessingStep and
    /// as their own type.
    /// </summary>
    public interface IProcessingStep
    {
        string Name { get; set; }
        string TooltipMarkdown { get; }
        PersistedProcessingStep BuildSerializableParameterList();
    }

    /// <summary>
    /// Objects shared by the steps of a run (indexes one step builds and another reads).
    /// </summary>
    public class ProcessingContext
    {
        public static ProcessingContext Shared { get; } = new ProcessingContext();

        public ProcessingCache Cache { get; } = new ProcessingCache();
    }

    /// <summary>
    /// A thread-safe store by key; reading a missing key gives null.
    /// </summary>
    public class ProcessingCache
    {
        private readonly ConcurrentDictionary<string, object> _items = new ConcurrentDictionary<string, object>();

        public object this[string key]
        {
            get { return _items.TryGetValue(key, out var value) ? value : null; }
            set { _items[key] = value; }
        }

        public bool Remove(string key)
        {
            return _items.TryRemove(key, out _);
        }

        public void Clear()
        {
            _items.Clear();
        }
    }

    public abstract class ProcessingStepBase : ViewModelBase, IProcessingStep
    {
        private string _name;

        [Browsable(false)]
        public virtual string Name
        {
            get { return _name ?? GetType().Name; }
            set
            {
                _name = value;
                NotifyPropertyChanged(() => Name);
            }
        }

        /// <summary>
        /// Help text (markdown) shown for the step.
        /// </summary>
        [Browsable(false)]
        public virtual string TooltipMarkdown => null;

        [Browsable(false)]
        public ProcessingContext Context { get; set; } = ProcessingContext.Shared;

        /// <summary>
        /// The step with its [PersistentParameter] properties and every other public, browsable,
        /// writable property.
        /// </summary>
        public virtual PersistedProcessingStep BuildSerializableParameterList()
        {
            var parameters = new PersistedProcessingStep(this);
            foreach (var property in GetType().GetProperties(BindingFlags.Public | BindingFlags.Instance))
            {
                if (!property.CanRead || !property.CanWrite || property.GetIndexParameters().Length > 0) continue;
                if (property.GetSetMethod() == null) continue;
                var browsable = property.GetCustomAttribute<BrowsableAttribute>();
                if (browsable != null && !browsable.Browsable) continue;
                if (!PersistedProcessingStep.IsStorable(property.PropertyType)) continue;
                if (parameters.HasParameter(property.Name)) continue;
                parameters.AddParameter(property.Name, property.GetValue(this));
            }

            return parameters;
        }

        public override string ToString()
        {
            return Name;
        }
    }

    /// <summary>
    /// A choice among steps of one kind, shown under <see cref="Key"/>; a choice that allows
    /// null may be left empty.
    /// </summary>
    public interface IProcessingStepSelector
    {
        string Key { get; }
        IList<IProcessingStep> ProcessingSteps { get; }
        IProcessingStep SelectedProcessingStep { get; set; }
        bool IsOptional { get; }
    }

    public class ProcessingStepSelector : ViewModelBase, IProcessingStepSelector
    {
        private IProcessingStep _selectedProcessingStep;

        /// <summary>
        /// A selector with a single, selected step.
        /// </summary>
        public ProcessingStepSelector(string key, IProcessingStep step) : this(key, new[] { step })
        {
        }

        /// <summary>
        /// A selector over the steps; the first is selected unless the choice allows null.
        /// </summary>
        public ProcessingStepSelector(string key, IEnumerable<IProcessingStep> steps, bool allowNull = false)
        {
            Key = key;
            IsOptional = allowNull;
            ProcessingSteps = (steps ?? Enumerable.Empty<IProcessingStep>()).Where(s => s != null).ToList();
            if (!allowNull)
                _selectedProcessingStep = ProcessingSteps.FirstOrDefault();
        }

        /// <summary>
        /// A selector over the steps with <paramref name="selectedStep"/> selected.
        /// </summary>
        public ProcessingStepSelector(string key, IEnumerable<IProcessingStep> steps, IProcessingStep selectedStep) : this(key, steps)
        {
            _selectedProcessingStep = selectedStep;
        }

        public string Key { get; }
        /// <summary>
        /// Whether the choice may be left empty.
        /// </summary>
        public bool IsOptional { get; }
        public IList<IProcessingStep> ProcessingSteps { get; }

        public IProcessingStep SelectedProcessingStep
        {
            get { return _selectedProcessingStep; }
            set
            {
                _selectedProcessingStep = value;
                NotifyPropertyChanged(() => SelectedProcessingStep);
            }
        }

        public override string ToString()
        {
            return Key;
        }
    }

    public interface ISmoothing : IProcessingStep
    {
        bool Enabled { get; set; }
        IXYData Execute(IXYData xyData);
    }

    public interface ISpectralPeakDetection : IProcessingStep
    {
        double PeakToBackgroundRatio { get; set; }
        IList<MSPeak> Execute(IXYData xyData);
    }

    public interface IChromatographicPeakDetection : IProcessingStep
    {
        IList<ChromatographicPeak> Execute(IXYData xyData);
    }

    public interface ISpectrumSelection : IProcessingStep
    {
        IMassSpectrum Execute(ISample sample, double startTime, double stopTime, double monoIsotopicMass, double ionMobility = 0d, double ionMobilityTolerance = 0d);
    }

    public interface IXicExtractor : IProcessingStep
    {
        MassToleranceOption MassToleranceOption { get; set; }
        double MassTolerance { get; set; }
        IIonChromatogram GetExtractedIonChromatogram(Sample sample, double mz);
        IIonChromatogram GetExtractedIonChromatogram(Sample sample, double mz, double ionMobility, double ionMobilityTolerance);
        IIonChromatogram GetExtractedIonChromatogram(Sample sample, double mz, double ionMobility, double ionMobilityTolerance, double startRT, double stopRT);
    }

    public interface IDataReduction : IProcessingStep
    {
        IXYData Execute(IXYData data);
    }

    public interface IIsotopicDistributionPredictor : IProcessingStep
    {
        IsotopicProfile Execute(double mz, int charge, double intensityCutoff);
    }

    public interface IIsotopicProfileFinder : IProcessingStep
    {
        IsotopicProfile Execute(IList<MSPeak> peakList, double monoisotopicMass, int charge);
    }
}
