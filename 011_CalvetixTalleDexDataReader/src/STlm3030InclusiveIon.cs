using System.IO;

namespace Calvetix.TalleDex.DataReader
{
    /// <summary>
    /// 包含イオン情報
    /// No field of this block is named anywhere in this tree, so it holds none and reads and
    /// writes no bytes of its own.
    /// </summary>
    public class STlm3030InclusiveIon
    {
        /// <summary>
        /// Constructor
        /// </summary>
        public STlm3030InclusiveIon()
        {
        }

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="srcObj">Copy source object</param>
        public STlm3030InclusiveIon(STlm3030InclusiveIon srcObj)
        {
        }

        /// <summary>
        /// Read from file
        /// </summary>
        /// <param name="reader">Data stream</param>
        public void SetByteStream(BinaryReader reader)
        {
        }

        /// <summary>
        /// Write to file
        /// </summary>
        /// <param name="writer">Data stream</param>
        public void Serialize(BinaryWriter writer)
        {
        }

        /// <summary>
        /// Get data length
        /// </summary>
        /// <returns>int</returns>
        public int SerializeLocalLength()
        {
            return 0;
        }
    }
}
