/*
 * Presents a Run limited to a retention-time window. The sample is wrapped in a SampleSlice over
 * startRT to endRT, and every other IRun property is read from the wrapped Run on each access. The
 * view has no setters, so later changes to the underlying Run show through it.
 */
using SelvaTor.Core.Domain;
using ObriRia.Core.Domain;

namespace CrossLink.Core.Domain
{
    public class RunSlice:IRun
    {
        Run _run;
        ISample _slice;

        public RunSlice(Run source, double startRT, double endRT)
        {
            _run = source;
            // source must not be null, because source.Sample is read here.
            _slice = new SampleSlice(source.Sample, startRT, endRT);
        }

        public Run Run
        {
            get
            {
                return _run;
            }
        }

        public ISample Sample
        {
            get { return _slice; }
        }

        public ISample Source
        {
            // Returns the slice, whereas Run.Source returns the whole Sample.
            get { return _slice; }
        }

        public string OpenFormatPath
        {
            get
            {

                return Run.OpenFormatPath;
            }
        }
        
        public double NoiseFilter
        {
            get
            {

                return Run.NoiseFilter;
            }
        }
        
        public ProteinState ProteinState
        {
            get
            {

                return Run.ProteinState;
            }
        }
        
        public RunGroup RunGroup
        {
            get
            {

                return Run.RunGroup;
            }
        }
        
        public double StartRTFilter
        {
            get
            {

                // Both filter bounds come from the Run, not from the startRT and endRT given to
                // the constructor.
                return Run.StartRTFilter;
            }
        }
        
        public double EndRTFilter
        {
            get
            {

                return Run.EndRTFilter;
            }
        }
        
        public Experiment Experiment
        {
            get
            {

                return Run.Experiment;
            }
        }
        
        public bool MarkedForProcessing
        {
            get
            {
                return Run.MarkedForProcessing;
            }
        }
    }
}
