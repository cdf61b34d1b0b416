/*
 * Holds the feature that the sweeping-function view plots; the constructor sets it once.
 */
using SelvaTor.Core;
using Proteomics.Core.Domain;

namespace Proteomics.Modules.Results.Views
{
    public class SweepingFunctionViewModel : ViewModelBase
    {
        public SweepingFunctionViewModel(IFeature feature)
        {
            this.Feature = feature;
        }

        public IFeature Feature { get; }
    }
}
