using System.IO;

namespace Calvetix.TalleDex.DataReader
{
    /// <summary>
    /// 基本パラメータ (mass method)
    /// No field of this block is named anywhere in this tree, so it holds none and reads no
    /// bytes of its own.
    /// </summary>
    public class STlm3030Param
    {
        /// <summary>
        /// Constructor
        /// </summary>
        public STlm3030Param()
        {
        }

        /// <summary>
        /// Constructor(from file)
        /// </summary>
        /// <param name="reader">Data stream</param>
        public STlm3030Param(BinaryReader reader)
        {
        }

        /// <summary>
        /// Read from file(ver0用)
        /// </summary>
        /// <param name="reader">Data stream</param>
        public void ReadVer0(BinaryReader reader)
        {
        }
    }
}
