/*
 * Reads one event's status record from a binary stream. The record holds a segment number, a
 * reserved short, a starting scan, and a baseline level and dispersion for each of the 10 Hz and
 * 2000 Hz equivalents.
 */
using System.IO;

namespace Calvetix.TalleDex.DataReader.RawData
{
    internal class STlmStatusEvent
    {
        public short _segment_of_event;
        public short _nReserve; 
        public uint _startscan_of_event;

        //10Hz相当のベースライン　ベースラインレベル
        public float _fBaseLevel10;
        //10Hz相当のベースライン　バラツキ(標準偏差) 
        public float _fBaseDispersion10;
        //2000Hz相当のベースライン　ベースラインレベル
        public float _fBaseLevel2000;
        //2000Hz相当のベースライン　バラツキ(標準偏差)
        public float _fBaseDispersion2000;

        public STlmStatusEvent()
        {
        }

        public STlmStatusEvent(BinaryReader reader)
        {
            this.DeSerialize(reader);
        }

        /// <summary>
        /// Reads 24 bytes in field order: two 16-bit values, one unsigned 32-bit value and four
        /// 32-bit floats. It returns OK every time it completes; a stream that ends early makes
        /// BinaryReader throw instead.
        /// </summary>
        public ReaderResult DeSerialize(BinaryReader reader)
        {
            _segment_of_event = reader.ReadInt16();
            _nReserve = reader.ReadInt16();
            _startscan_of_event = reader.ReadUInt32();
            
            _fBaseLevel10 = reader.ReadSingle();
            _fBaseDispersion10 = reader.ReadSingle();
            _fBaseLevel2000 = reader.ReadSingle();
            _fBaseDispersion2000 = reader.ReadSingle();

            return ReaderResult.OK;
        }
    }
}
