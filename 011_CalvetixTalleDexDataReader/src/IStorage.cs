using System.Runtime.InteropServices.ComTypes;

namespace Calvetix.TalleDex.DataReader
{
    /// <summary>
    /// A storage (folder) of a compound file, as handed out by <see cref="CompoundFile"/>.
    /// </summary>
    public interface IStorage
    {
        /// <summary>
        /// Opens a stream of this storage.
        /// </summary>
        /// <param name="name">Stream name</param>
        /// <returns>The stream, or null when the storage has none of that name</returns>
        IStream OpenStream(string name);
    }
}
