using System.IO;

namespace Calvetix.TalleDex.DataReader
{
    /// <summary>
    /// イベント共通パラメータ
    /// </summary>
    public class STlm3030EventParam
    {
        /// <summary>Event time (msec)</summary>
        public int _lEventTime;

        /// <summary>
        /// Constructor
        /// </summary>
        public STlm3030EventParam()
        {
        }

        /// <summary>
        /// Constructor(from file)
        /// </summary>
        /// <param name="reader">Data stream</param>
        public STlm3030EventParam(BinaryReader reader)
        {
            SetByteStream(reader);
        }

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="srcObj">Copy source object</param>
        public STlm3030EventParam(STlm3030EventParam srcObj)
        {
            _lEventTime = srcObj._lEventTime;
        }

        /// <summary>
        /// Read from file
        /// </summary>
        /// <param name="reader">Data stream</param>
        public void SetByteStream(BinaryReader reader)
        {
            _lEventTime = reader.ReadInt32();
        }

        /// <summary>
        /// Read from file(ver0用). Of the old layout the tree knows only the event time, which
        /// stands where it stands in the current one.
        /// </summary>
        /// <param name="reader">Data stream</param>
        public void ReadVer0(BinaryReader reader)
        {
            _lEventTime = reader.ReadInt32();
        }

        /// <summary>
        /// Write to file
        /// </summary>
        /// <param name="writer">Data stream</param>
        public void Serialize(BinaryWriter writer)
        {
            writer.Write(_lEventTime);
        }

        /// <summary>
        /// Get data length
        /// </summary>
        /// <returns>int</returns>
        public int SerializeLocalLength()
        {
            return sizeof(int);     // Event time
        }
    }
}
