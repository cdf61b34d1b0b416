/*
 * Holds one analog-output block, a versioned binary record of a mode, a used flag, a table of
 * masking times and a table of fragmentation entries. SetByteStream clears both tables and refills
 * them from a version 1 or version 0 layout, which differ only by the body size field, while
 * Serialize writes version 1. The copy constructor duplicates both tables, so a copy shares no
 * entries with its source.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace Calvetix.TalleDex.DataReader
{
    /// <summary>
    /// Tlm3030_Analogout param
    /// </summary>
    public class TlmAnalogoutParam
    {
        /// <summary>
        /// Written as a 32-bit int; the reader handles versions 1 and 0.
        /// </summary>
        protected static readonly int VER_STREAM = 1;

        /// <summary>モード</summary>
        private ushort _wMode;

        /// <summary>有効フラグ</summary>
        private ushort _wUsedFlag; 

        /// <summary>マスキングタイム情報</summary>
        private List<int> _arrayMCTable = new List<int>();           // Int16 要素数
        // int        [] 秒単位

        /// <summary>フラグメンテーション情報</summary>
        private List<STlmAnalogoutMic> _arrayMICTable = new List<STlmAnalogoutMic>();      // Int16 要素数 
        // STlmAnalogoutMic

        /// <summary>
        ///Constructor
        /// </summary>
        public TlmAnalogoutParam()
        {
        }

        /// <summary>
        /// Copy Constructor
        /// </summary>
        /// <param name="srcObj"></param>
        public TlmAnalogoutParam(TlmAnalogoutParam srcObj)
        {
            _wMode = srcObj._wMode;
            _wUsedFlag = srcObj._wUsedFlag;
            // Masking times are plain ints and are added by value, while fragmentation entries are
            // copied through their own copy constructor.
            for (int i = 0; i < srcObj._arrayMCTable.Count; i++)
                _arrayMCTable.Add(srcObj._arrayMCTable[i]);
            for (int i = 0; i < srcObj._arrayMICTable.Count; i++)
            {
                var clone = new STlmAnalogoutMic(srcObj._arrayMICTable[i]);
                _arrayMICTable.Add(clone);
            }
        }

        /// <summary>
        /// Read from file
        /// </summary>
        /// <param name="reader"></param>
        public void SetByteStream(BinaryReader reader)
        {
            uint ulID = reader.ReadUInt32();
            // Both tables are cleared whatever the version; for a version other than 1 or 0
            // nothing more is read, and the mode and used flag keep their earlier values.
            _arrayMCTable.Clear();
            _arrayMICTable.Clear();

            if (ulID == 1)
            {
                // The body size is read only to step past it.
                uint bodySize = reader.ReadUInt32();

                _wMode = reader.ReadUInt16();
                _wUsedFlag = reader.ReadUInt16();

                // Masking times are a 16-bit count followed by that many 32-bit values in seconds.
                // The lists are cleared first, so reading into a used object replaces them.
                Int16 nCount1 = reader.ReadInt16();
                for (int i = 0; i < nCount1; i++)
                {
                    _arrayMCTable.Add(reader.ReadInt32());
                }

                // Fragmentation entries follow the masking times, again as a 16-bit count and then
                // that many records, each parsed by its own constructor.
                Int16 nCount2 = reader.ReadInt16();
                for (int i = 0; i < nCount2; i++)
                {
                    var mic = new STlmAnalogoutMic(reader);
                    _arrayMICTable.Add(mic);
                }
            }
            else if (ulID == 0)
            {
                // Version 0 is the same layout without the body size field.
                _wMode = reader.ReadUInt16();
                _wUsedFlag = reader.ReadUInt16();

                Int16 nCount1 = reader.ReadInt16();
                for (int i = 0; i < nCount1; i++)
                {
                    _arrayMCTable.Add(reader.ReadInt32());
                }

                Int16 nCount2 = reader.ReadInt16();
                for (int i = 0; i < nCount2; i++)
                {
                    var mic = new STlmAnalogoutMic(reader);
                    _arrayMICTable.Add(mic);
                }
            }
        }

        /// <summary>
        /// Write to file
        /// </summary>
        /// <param name="writer"></param>
        public void Serialize(BinaryWriter writer)
        {
            writer.Write(VER_STREAM);       // バージョン情報
            writer.Write(SerializeLocalLength());            // ボディサイズ

            writer.Write(_wMode);
            writer.Write(_wUsedFlag);

            // Counts are written as UInt16 and read back as Int16; both take two bytes.
            writer.Write((UInt16)_arrayMCTable.Count);
            for (int i = 0; i < _arrayMCTable.Count; i++)
            {
                writer.Write(_arrayMCTable[i]);
            }

            writer.Write((UInt16)_arrayMICTable.Count);
            for (int i = 0; i < _arrayMICTable.Count; i++)
            {
                _arrayMICTable[i].Serialize(writer);
            }
        }

        /// <summary>
        /// Get data length
        /// </summary>
        /// <returns></returns>
        public int SerializeLocalLength()
        {
            int nTotalSize = 0;
            // With both tables empty the length is 4+4+2+2+2+2 = 16 bytes; three masking times add
            // 3 × 4 = 12 bytes for a total of 28, and each fragmentation entry adds its own
            // length.
            nTotalSize += sizeof(int);          // バージョン情報
            nTotalSize += sizeof(int);          // ボディサイズ
            nTotalSize += sizeof(UInt16);        // モード
            nTotalSize += sizeof(UInt16);        // 有効フラグ
            nTotalSize += sizeof(Int16);        // マスキングタイム数
            nTotalSize += (_arrayMCTable.Count * sizeof(int));        // マスキングタイム情報
            nTotalSize += sizeof(Int16);        // フラグメンテーション情報数
            for (int i = 0; i < _arrayMICTable.Count; i++)
            {
                nTotalSize += _arrayMICTable[i].SerializeLocalLength();
            }
            return nTotalSize;
        }
    }
}
