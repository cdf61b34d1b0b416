using System.IO;

namespace Calvetix.TalleDex.DataReader
{
    /// <summary>
    /// 同位体認識情報
    /// No field of this block is named anywhere in this tree, so it holds none and reads and
    /// writes no bytes of its own.
    /// </summary>
    public class STlm3030IsotopePattern
    {
        /// <summary>
        /// Constructor
        /// </summary>
        public STlm3030IsotopePattern()
        {
        }

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="srcObj">Copy source object</param>
        public STlm3030IsotopePattern(STlm3030IsotopePattern srcObj)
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
