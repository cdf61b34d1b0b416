using System;
using System.Threading.Tasks;

namespace SelvaTor.Core.Performance
{
    /// <summary>
    /// Process-wide settings for parallel work and memory use, shared by every processing step.
    /// </summary>
    public class GlobalPerformanceSettings
    {
        public static GlobalPerformanceSettings Default { get; } = new GlobalPerformanceSettings();

        private int _numberOfLogicalCoresUsable = Environment.ProcessorCount;

        /// <summary>
        /// Starts from the values last saved on the settings page (<see cref="PerformanceSettings"/>).
        /// </summary>
        public GlobalPerformanceSettings()
        {
            var stored = new StoredPerformanceSettings();
            if (stored.NumberOfLogicalCoresUsable > 0)
                NumberOfLogicalCoresUsable = stored.NumberOfLogicalCoresUsable;
            BetaFeaturesEnabled = stored.BetaFeaturesEnabled;
            HoldsDataInMemory = stored.HoldsDataInMemory;
        }

        /// <summary>
        /// How many cores parallel loops may use (at least 1, at most the machine's count).
        /// </summary>
        public int NumberOfLogicalCoresUsable
        {
            get { return _numberOfLogicalCoresUsable; }
            set
            {
                _numberOfLogicalCoresUsable = Math.Max(1, Math.Min(Environment.ProcessorCount, value));
                PForOptions = new ParallelOptions { MaxDegreeOfParallelism = _numberOfLogicalCoresUsable };
            }
        }

        /// <summary>
        /// Options for Parallel loops, limited to <see cref="NumberOfLogicalCoresUsable"/>.
        /// </summary>
        public ParallelOptions PForOptions { get; private set; } = new ParallelOptions { MaxDegreeOfParallelism = Environment.ProcessorCount };

        /// <summary>
        /// Whether routines marked as beta are offered.
        /// </summary>
        public bool BetaFeaturesEnabled { get; set; }

        /// <summary>
        /// Whether data providers keep whole data files in memory instead of reading on demand.
        /// </summary>
        public bool HoldsDataInMemory { get; set; }
    }
}
