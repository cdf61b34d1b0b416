using System.IO;

namespace Calvetix.TalleDex.DataReader
{
    /// <summary>
    /// SIMパラメータ
    /// </summary>
    public class STlm3030SimParam
    {
        /// <summary>Dwell time を設定する</summary>
        public const ushort DWELLPAUSESETTINGFLAG_DWELLTIME = 0x0001;

        /// <summary>Pause time を設定する</summary>
        public const ushort DWELLPAUSESETTINGFLAG_PAUSETIME = 0x0002;

        /// <summary>イベント時間の設定種別</summary>
        public ushort _wEventTimeSettingType;

        /// <summary>Dwell/Pause 設定フラグ</summary>
        public ushort _wDwellPauseSettingFlag;

        /// <summary>
        /// Constructor
        /// </summary>
        public STlm3030SimParam()
        {
        }

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="srcObj">Copy source object</param>
        public STlm3030SimParam(STlm3030SimParam srcObj)
        {
            _wEventTimeSettingType = srcObj._wEventTimeSettingType;
            _wDwellPauseSettingFlag = srcObj._wDwellPauseSettingFlag;
        }

        /// <summary>
        /// Read from file
        /// </summary>
        /// <param name="reader">Data stream</param>
        public void SetByteStream(BinaryReader reader)
        {
            _wEventTimeSettingType = reader.ReadUInt16();
            _wDwellPauseSettingFlag = reader.ReadUInt16();
        }

        /// <summary>
        /// Write to file
        /// </summary>
        /// <param name="writer">Data stream</param>
        public void Serialize(BinaryWriter writer)
        {
            writer.Write(_wEventTimeSettingType);
            writer.Write(_wDwellPauseSettingFlag);
        }

        /// <summary>
        /// Get data length
        /// </summary>
        /// <returns>int</returns>
        public int SerializeLocalLength()
        {
            int nTotalSize = 0;
            nTotalSize += sizeof(ushort);   // イベント時間の設定種別
            nTotalSize += sizeof(ushort);   // Dwell/Pause 設定フラグ
            return nTotalSize;
        }
    }
}
