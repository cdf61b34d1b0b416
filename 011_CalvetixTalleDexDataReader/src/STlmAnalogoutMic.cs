using System.IO;

namespace Calvetix.TalleDex.DataReader
{
    /// <summary>
    /// フラグメンテーション情報 (ANALOGOUT)
    /// No field of this block is named anywhere in this tree, so it holds none and reads and
    /// writes no bytes of its own.
    /// </summary>
    public class STlmAnalogoutMic
    {
        /// <summary>
        /// Constructor(from file)
        /// </summary>
        /// <param name="reader">Data stream</param>
        public STlmAnalogoutMic(BinaryReader reader)
        {
        }

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="srcObj">Copy source object</param>
        public STlmAnalogoutMic(STlmAnalogoutMic srcObj)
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
