using System.IO;


namespace Calvetix.TalleDex.DataReader
{
    /// <summary>
    /// Data stream（v1.0のみ）
    /// </summary>
    public class STlm3030SimChannel
    {
        /// <summary>[Q1]Target(AMU)</summary>
        public int _lQ1TargetMZ;                                // [Q1]Target(AMU)

        /// <summary>[Q3]Target(AMU)</summary>
        public int _lQ3TargetMZ;                                // [Q3]Target(AMU)

        /// <summary>Pause time(msec)</summary>
        public int _lPauseTime;                                 // Pause time (msec)

        /// <summary>Dwell time(msec)</summary>
        public int _lDwellTime;                                 // Dwell time (msec)

        /// <summary>Auto MS/MS inclusion(1 : ON / 0 : OFF)</summary>
        public short _nAutoMSMSInclusion;                       // Auto MS/MS inclusion (1 : ON / 0 : OFF)

        /// <summary>Control mode flag(bit長は16固定)</summary>
        public uint _dwControlModeFlag;                         // Control mode flag (bit長は16固定)

        /// <summary>Event Voltage</summary>
        public int[] _lEventVoltage = new int[GlbDef.CONTROLMODEFLAG_NUM];  // Event Voltage

        /// <summary>
        /// Constructor
        /// </summary>
        public STlm3030SimChannel()
        {
        }

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="srcObj">Copy source object</param>
        public STlm3030SimChannel(STlm3030SimChannel srcObj)
        {
            // Every field is copied, and the voltages go element by element into this object's own
            // array, so the copy never shares the source array.
            _lQ1TargetMZ = srcObj._lQ1TargetMZ;
            _lQ3TargetMZ = srcObj._lQ3TargetMZ;
            _lPauseTime = srcObj._lPauseTime;
            _lDwellTime = srcObj._lDwellTime;
            _nAutoMSMSInclusion = srcObj._nAutoMSMSInclusion;
            _dwControlModeFlag = srcObj._dwControlModeFlag;
            for (int i = 0; i < GlbDef.CONTROLMODEFLAG_NUM; i++)
            {
                _lEventVoltage[i] = srcObj._lEventVoltage[i];
            }
        }

        /// <summary>
        /// Read from file(ver0用)
        /// </summary>
        /// <param name="reader">Data stream</param>
        public void SetByteStream(BinaryReader reader)
        {
            // Field order here must match Serialize and SerializeLocalLength exactly, because the
            // stream has no field tags.
            _lQ1TargetMZ = reader.ReadInt32();
            _lQ3TargetMZ = reader.ReadInt32();
            _lPauseTime = reader.ReadInt32();
            _lDwellTime = reader.ReadInt32();
            _nAutoMSMSInclusion = reader.ReadInt16();
            // Two padding bytes follow the inclusion flag; they are read and dropped so the
            // control mode flag lines up.
            reader.ReadInt16();
            _dwControlModeFlag = reader.ReadUInt32();
            for (int nCnt = 0; nCnt < GlbDef.CONTROLMODEFLAG_NUM; nCnt++)
            {
                _lEventVoltage[nCnt] = reader.ReadInt32();
            }
        }
        /// <summary>
        /// Write to file
        /// </summary>
        /// <param name="writer">Data stream</param>
        public void Serialize(BinaryWriter writer)
        {
            writer.Write(_lQ1TargetMZ);
            writer.Write(_lQ3TargetMZ);
            writer.Write(_lPauseTime);
            writer.Write(_lDwellTime);
            writer.Write(_nAutoMSMSInclusion);
            // Zero fills the two padding bytes that SetByteStream skips.
            short nReserve = 0;
            writer.Write(nReserve);
            writer.Write(_dwControlModeFlag);
            for (int nCnt = 0; nCnt < GlbDef.CONTROLMODEFLAG_NUM; nCnt++)
            {
                writer.Write(_lEventVoltage[nCnt]);
            }
        }
        /// <summary>
        /// Get data length
        /// </summary>
        /// <returns>int</returns>
        public int SerializeLocalLength()
        {
            // Fixed size of four ints, two shorts and a uint plus one int per event voltage; with
            // CONTROLMODEFLAG_NUM = n this is 24 + 4n bytes.
            int nTotalSize = 0;
            nTotalSize += sizeof(int);      // [Q1]Target(AMU)
            nTotalSize += sizeof(int);      // [Q3]Target(AMU)
            nTotalSize += sizeof(int);      // Pause time (msec)
            nTotalSize += sizeof(int);      // Dwell time (msec)
            nTotalSize += sizeof(short);    // Auto MS/MS inclusion (1 : ON / 0 : OFF)
            nTotalSize += sizeof(short);    // 予備
            nTotalSize += sizeof(uint);     // Control mode flag (bit長は16固定)
            for (int nCnt = 0; nCnt < GlbDef.CONTROLMODEFLAG_NUM; nCnt++)
            {
                nTotalSize += sizeof(int);      // Event Voltage
            }
            return nTotalSize;
        }

    }
}
