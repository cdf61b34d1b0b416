using System.IO;

namespace Calvetix.TalleDex.DataReader
{
    /// <summary>
    /// Acquisition 内でのイベントの一意性を表現するデータ
    /// </summary>
    public class STlm3030UniqEventParameter
    {
        /// <summary>測定モード (16 bit)</summary>
        public AcqMode _wAcqMode;

        /// <summary>極性</summary>
        public ushort _wPolarity;

        /// <summary>開始時間</summary>
        public int _lStartTime;

        /// <summary>終了時間</summary>
        public int _lEndTime;

        /// <summary>
        /// Constructor(from file)
        /// </summary>
        /// <param name="reader">Data stream</param>
        public STlm3030UniqEventParameter(BinaryReader reader)
        {
            _wAcqMode = (AcqMode)reader.ReadUInt16();
            _wPolarity = reader.ReadUInt16();
            _lStartTime = reader.ReadInt32();
            _lEndTime = reader.ReadInt32();
        }

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="srcObj">Copy source object</param>
        public STlm3030UniqEventParameter(STlm3030UniqEventParameter srcObj)
        {
            _wAcqMode = srcObj._wAcqMode;
            _wPolarity = srcObj._wPolarity;
            _lStartTime = srcObj._lStartTime;
            _lEndTime = srcObj._lEndTime;
        }

        /// <summary>
        /// Write to file
        /// </summary>
        /// <param name="writer">Data stream</param>
        public void Serialize(BinaryWriter writer)
        {
            writer.Write((ushort)_wAcqMode);
            writer.Write(_wPolarity);
            writer.Write(_lStartTime);
            writer.Write(_lEndTime);
        }

        /// <summary>
        /// Get data length
        /// </summary>
        /// <returns>int</returns>
        public int SerializeLocalLength()
        {
            int nTotalSize = 0;
            nTotalSize += sizeof(ushort);   // 測定モード
            nTotalSize += sizeof(ushort);   // 極性
            nTotalSize += sizeof(int);      // 開始時間
            nTotalSize += sizeof(int);      // 終了時間
            return nTotalSize;
        }
    }
}
