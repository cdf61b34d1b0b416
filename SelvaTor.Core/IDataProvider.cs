using SelvaTor.Core.DataProvider;

namespace SelvaTor.Core
{
    /// <summary>
    /// Reads one kind of data file. Providers are exported to MEF; a sample remembers its
    /// provider's <see cref="TypeId"/> and gets a provider instance again after loading.
    /// </summary>
    public interface IDataProvider
    {
        string TypeId { get; }
        string Name { get; }
        bool IsOpen { get; }
        void Open(string path);
        void Close();
        ISpectrumExtractor SpectrumExtractor { get; }
        ITicGenerator TicGenerator { get; }
        IXicGenerator XicGenerator { get; }
    }
}
