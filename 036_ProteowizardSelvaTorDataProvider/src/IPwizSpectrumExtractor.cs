using SelvaTor.Core.DataProvider;
using SelvaTor.Core.Domain;
using System.Collections.Generic;

namespace Proteowizard.SelvaTor.DataProvider
{
    /// <summary>
    /// Extract Spectrum from a Pwiz File to provide data to DataGateway implementations
    /// </summary>
    public interface IPwizSpectrumExtractor : ISpectrumExtractor
    {
        IEnumerable<IMassSpectrum> SpectrumList { get; }
        IEnumerable<IMassSpectrum> SpectrumInfoList { get; }
        AcquisitionType AcquisitionType { get; }
    }
}
