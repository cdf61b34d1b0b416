/*
 * Holds the ion lists used for survey conditions: a list flag, then excluded, included, reference
 * and isotope-pattern entries, each written as a 16-bit count followed by that many records.
 * Reading clears the four lists first, so a reused object ends up holding exactly what the stream
 * contains. The copy constructor makes a deep copy element by element. SerializeLocalLength
 * mirrors Serialize field by field, so the body size written up front matches the bytes that
 * follow it.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace Calvetix.TalleDex.DataReader
{
    /// <summary>
    /// Tlm3030_Scan SurveyCondition
    /// </summary>
    public class Tlm3030ScanSurveyCondition
    {
        /// <summary>バージョン</summary>
        protected static readonly int VER_STREAM = 1;

        /// <summary>除外リストの設定（Exclusive）</summary>
        private ushort _wExclusiveListFlag;                                         // ExcludeList使用フラグ

        /// <summary>除外イオン情報</summary>
        private List<STlm3030ExclusiveIon> _tlm3030ExclusiveIonList = new List<STlm3030ExclusiveIon>();    // Int16 夜具イオン数 STlm3030ExclusiveIon [Count]

        /// <summary>包含イオン情報</summary>
        private List<STlm3030InclusiveIon> _tlm3030InclusiveIonList = new List<STlm3030InclusiveIon>();    // Int16 夜具イオン数 STlm3030InclusiveIon [Count]

        /// <summary>参照ファイルイオン</summary>
        private List<STlm3030ReferenceIon> _tlm3030ReferenceIonList = new List<STlm3030ReferenceIon>();    // Int16 夜具イオン数 STlm3030ReferenceIon [Count]

        /// <summary>同位体認識情報</summary>
        private List<STlm3030IsotopePattern> _tlm3030IsotopePatternList = new List<STlm3030IsotopePattern>(); // Int16 夜具イオン数 STlm3030IsotopePattern [Count]

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="reader"></param>
        public Tlm3030ScanSurveyCondition(BinaryReader reader)
        {
            // The field initializers have already created the empty lists, so SetByteStream only
            // appends into them.
            SetByteStream(reader);
        }

        /// <summary>
        /// Copy Constructor
        /// </summary>
        /// <param name="srcObj">Copy source object</param>
        public Tlm3030ScanSurveyCondition(Tlm3030ScanSurveyCondition srcObj)
        {
            // Each element is copied through its own copy constructor, so editing the copy leaves
            // the source's entries untouched.
            _wExclusiveListFlag = srcObj._wExclusiveListFlag;
            for (int i = 0; i < srcObj._tlm3030ExclusiveIonList.Count; i++)
            {
                STlm3030ExclusiveIon clone = new STlm3030ExclusiveIon(srcObj._tlm3030ExclusiveIonList[i]);
                _tlm3030ExclusiveIonList.Add(clone);
            }
            for (int i = 0; i < srcObj._tlm3030InclusiveIonList.Count; i++)
            {
                STlm3030InclusiveIon clone = new STlm3030InclusiveIon(srcObj._tlm3030InclusiveIonList[i]);
                _tlm3030InclusiveIonList.Add(clone);
            }
            for (int i = 0; i < srcObj._tlm3030ReferenceIonList.Count; i++)
            {
                STlm3030ReferenceIon clone = new STlm3030ReferenceIon(srcObj._tlm3030ReferenceIonList[i]);
                _tlm3030ReferenceIonList.Add(clone);
            }
            for (int i = 0; i < srcObj._tlm3030IsotopePatternList.Count; i++)
            {
                STlm3030IsotopePattern clone = new STlm3030IsotopePattern(srcObj._tlm3030IsotopePatternList[i]);
                _tlm3030IsotopePatternList.Add(clone);
            }
        }

        /// <summary>
        /// Releases the memory.
        /// </summary>
        private void ReleaseMemory()
        {
            // Called before each read so that a second SetByteStream replaces the lists instead of
            // appending to them.
            _tlm3030ExclusiveIonList.Clear();
            _tlm3030InclusiveIonList.Clear();
            _tlm3030ReferenceIonList.Clear();
            _tlm3030IsotopePatternList.Clear();
        }

        /// <summary>
        /// Read from file
        /// </summary>
        /// <param name="reader"></param>
        public void SetByteStream(BinaryReader reader)
        {
            // Release memory
            ReleaseMemory();

            // バージョン情報
            uint ulID = reader.ReadUInt32();
            // Only version 1 has a body size, which is read to move past it; any other value,
            // including 0, goes straight on to the list flag without an assertion.
            if (ulID == 1)
            {
                uint bodySize = reader.ReadUInt32();
            }

            // The flag is stored as read, a 16-bit value that this class does not interpret.
            _wExclusiveListFlag = reader.ReadUInt16();  // 夜具イオンリストの設定（除外、包含が選択されている場合、True）
            // Counts are read as signed 16-bit values; a count of zero or less leaves that list
            // empty.
            Int16 nCount = reader.ReadInt16();          // 除外イオン数
            // Each entry is created empty and filled by its own SetByteStream, which advances the
            // reader past that entry.
            for (int i = 0; i < nCount; i++)
            {
                var ex = new STlm3030ExclusiveIon();
                ex.SetByteStream(reader);
                _tlm3030ExclusiveIonList.Add(ex);
            }
            // The four lists come in a fixed order of excluded, included, reference and isotope
            // pattern, and Serialize writes them in the same order.
            nCount = reader.ReadInt16();                // 包含イオン数
            for (int i = 0; i < nCount; i++)
            {
                var inc = new STlm3030InclusiveIon();
                inc.SetByteStream(reader);
                _tlm3030InclusiveIonList.Add(inc);
            }
            nCount = reader.ReadInt16();                // 参照イオン数
            for (int i = 0; i < nCount; i++)
            {
                var refIon = new STlm3030ReferenceIon();
                refIon.SetByteStream(reader);
                _tlm3030ReferenceIonList.Add(refIon);
            }
            nCount = reader.ReadInt16();                // 同位体数
            for (int i = 0; i < nCount; i++)
            {
                var isot = new STlm3030IsotopePattern();
                isot.SetByteStream(reader);
                _tlm3030IsotopePatternList.Add(isot);
            }
        }

        /// <summary>
        /// Write to file
        /// </summary>
        /// <param name="writer"></param>
        public void Serialize(BinaryWriter writer)
        {
            // Version 1 is written every time, so the body size follows it and a later read takes
            // the version 1 branch.
            writer.Write(VER_STREAM);                       // バージョン情報
            // The body size is this object's whole serialized length, header included, computed
            // before any list is written.
            writer.Write(SerializeLocalLength());           // ボディサイズ

            writer.Write(_wExclusiveListFlag);              // 除外リストの設定（Exclusiveがユーザ設定の場合、True）
            // The count goes out as an unsigned 16-bit value, the same two bytes that the reader
            // takes as Int16.
            writer.Write((UInt16)_tlm3030ExclusiveIonList.Count);    // Int16 除外イオン数
            for (int i = 0; i < _tlm3030ExclusiveIonList.Count; i++)
            {
                // Each entry writes its own bytes; the layout of an entry is defined by its
                // element type.
                _tlm3030ExclusiveIonList[i].Serialize(writer);
            }
            writer.Write((UInt16)_tlm3030InclusiveIonList.Count);        // Int16 包含イオン数
            for (int i = 0; i < _tlm3030InclusiveIonList.Count; i++)
            {
                _tlm3030InclusiveIonList[i].Serialize(writer);
            }
            writer.Write((UInt16)_tlm3030ReferenceIonList.Count);        // Int16 参照ファイルイオン数
            for (int i = 0; i < _tlm3030ReferenceIonList.Count; i++)
            {
                _tlm3030ReferenceIonList[i].Serialize(writer);
            }
            writer.Write((UInt16)_tlm3030IsotopePatternList.Count);      // Int16 同位体認識情報数
            for (int i = 0; i < _tlm3030IsotopePatternList.Count; i++)
            {
                _tlm3030IsotopePatternList[i].Serialize(writer);
            }
        }

        /// <summary>
        /// Get data length
        /// </summary>
        /// <returns></returns>
        public int SerializeLocalLength()
        {
            // With all four lists empty the length is 4 + 4 + 2 + 4 × 2 = 18 bytes; each entry
            // then adds its own SerializeLocalLength to its section.
            int nTotalSize = 0;
            nTotalSize += sizeof(int);          // バージョン情報
            nTotalSize += sizeof(int);          // ボディサイズ

            nTotalSize += sizeof(UInt16);       // 除外リストの設定（Exclusiveがユーザ設定の場合、True）
            nTotalSize += sizeof(Int16);        // 除外イオン数
            for (int i = 0; i < _tlm3030ExclusiveIonList.Count; i++)
            {
                var ex = _tlm3030ExclusiveIonList[i];
                nTotalSize += ex.SerializeLocalLength();
            }
            nTotalSize += sizeof(Int16);        // 包含イオン数
            for (int i = 0; i < _tlm3030InclusiveIonList.Count; i++)
            {
                var inc = _tlm3030InclusiveIonList[i];
                nTotalSize += inc.SerializeLocalLength();
            }
            nTotalSize += sizeof(Int16);        // 参照イオン数
            for (int i = 0; i < _tlm3030ReferenceIonList.Count; i++)
            {
                var refIon = _tlm3030ReferenceIonList[i];
                nTotalSize += refIon.SerializeLocalLength();
            }
            nTotalSize += sizeof(Int16);        // 同位体数
            for (int i = 0; i < _tlm3030IsotopePatternList.Count; i++)
            {
                var isotp = _tlm3030IsotopePatternList[i];
                nTotalSize += isotp.SerializeLocalLength();
            }
            return nTotalSize;
        }
    }

}
