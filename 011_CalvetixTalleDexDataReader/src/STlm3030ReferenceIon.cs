using System.IO;

namespace Calvetix.TalleDex.DataReader
{
    /// <summary>
    /// 参照ファイルイオン
    /// No field of this block is named anywhere in this tree, so it holds none and reads and
    /// writes no bytes of its own.
    /// </summary>
    public class STlm3030ReferenceIon
    {
        /// <summary>
        /// Constructor
        /// </summary>
        public STlm3030ReferenceIon()
        {
        }

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="srcObj">Copy source object</param>
        public STlm3030ReferenceIon(STlm3030ReferenceIon srcObj)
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
