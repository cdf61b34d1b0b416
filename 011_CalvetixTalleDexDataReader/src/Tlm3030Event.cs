/*
 * Reads and writes one acquisition event as a binary record: a header of version, body size,
 * device id, event serial number and key id, then the unique event parameter, then a nested scan
 * event and a nested SIM event, each with its own versioned header. SetByteStream and Serialize
 * must visit these parts in the same order, since nothing in the stream marks where one part ends.
 * Clone builds an independent copy through each nested part's copy constructor, while the getters
 * hand out the held objects themselves.
 */
using System;
using System.Diagnostics;
using System.IO;

namespace Calvetix.TalleDex.DataReader
{
    public class Tlm3030Event
    {
        /// <summary>
        /// Written as a 32-bit int at the start of every record; SetByteStream accepts 1 and also
        /// 0, the older layout without body size or device id.
        /// </summary>
        protected static readonly int VER_STREAM = 1;
        
        protected DeviceID _deviceId;
        protected short _nEventID;
        protected uint _dwKeyID;
        protected STlm3030UniqEventParameter _tlm3030UniqEventParameter;

        protected Tlm3030ScanEvent _objScanEvent;                                // Scan
        protected Tlm3030SimEvent _objSIMEvent;

        /// <summary>
        /// Constructor
        /// </summary>
        public Tlm3030Event(DeviceID deviceId)
        {
            _deviceId = deviceId;
        }

        /// <summary>
        /// Read from file
        /// </summary>
        /// <param name="reader"></param>
        public void SetByteStream(BinaryReader reader)
        {
            uint ulID = 0;
            ulID = reader.ReadUInt32();

            // Version 1 carries a body size and a device id before the event fields; the body size
            // is read only to move past it.
            if (ulID == 1)
            {
                uint bodySize = reader.ReadUInt32();
                _deviceId = (DeviceID)(reader.ReadUInt16());
                _nEventID = reader.ReadInt16();
                _dwKeyID = reader.ReadUInt32();
                _tlm3030UniqEventParameter = new STlm3030UniqEventParameter(reader);
            }
            else if (ulID == 0)
            {
                // Version 0 records hold no device id, so the 3030 id is assumed.
                _deviceId = DeviceID.MSID_3030;
                _nEventID = reader.ReadInt16();
                _dwKeyID = reader.ReadUInt32();
                _tlm3030UniqEventParameter = new STlm3030UniqEventParameter(reader);
            }
            else
            {
                // Any other version trips a Trace assertion, and none of the header fields are
                // read.
                Trace.Assert(false);
            }

            // The scan event and then the SIM event follow the header in every version, and each
            // parses its own version tag.
            _objScanEvent = new Tlm3030ScanEvent(reader);
            _objSIMEvent = new Tlm3030SimEvent(reader);
            
        }

        /// <summary>
        /// Acquisition 内でのイベントの一意性を表現するデータの取得
        /// </summary>
        /// <returns>Acquisition 内でのイベントの一意性を表現するデータ</returns>
        public STlm3030UniqEventParameter GetUniqEventParameter()
        {
            return _tlm3030UniqEventParameter;
        }

        /// <summary>
        /// 機器ごとのイベント通し番号の取得
        /// </summary>
        /// <returns>機器ごとのイベント通し番号</returns>
        public Int16 GetEventID()
        {
            return _nEventID;
        }

        /// <summary>
        /// SIMイベント情報の取得
        /// </summary>
        /// <returns>SIMイベント情報</returns>
        public Tlm3030SimEvent GetSIMEvent()
        {
            return _objSIMEvent;
        }

        /// <summary>
        /// Getters
        /// </summary>
        public Tlm3030ScanEvent GetScanEvent()
        {
            return _objScanEvent;
        }


        /// <summary>
        /// Write to file
        /// </summary>
        /// <param name="writer"></param>
        public void Serialize(BinaryWriter writer)
        {
            writer.Write(VER_STREAM);
            // The body size written here is the full SerializeLocalLength, which also counts the
            // version and size fields.
            writer.Write(SerializeLocalLength());
            writer.Write((Int16)_deviceId);
            writer.Write(_nEventID);
            writer.Write(_dwKeyID);
            _tlm3030UniqEventParameter.Serialize(writer);
            _objScanEvent.Serialize(writer);
            _objSIMEvent.Serialize(writer);
        }

        /// <summary>
        /// Get data length
        /// </summary>
        /// <returns></returns>
        public int SerializeLocalLength()
        {
            int nTotalSize = 0;
            // The fixed header is 4+4+2+2+4 = 16 bytes; each nested part adds its own length,
            // which includes its own header.
            nTotalSize += sizeof(int);          // バージョン情報
            nTotalSize += sizeof(int);          // ボディサイズ
            nTotalSize += sizeof(Int16);        // デバイスID
            nTotalSize += sizeof(Int16);        // イベント通し番号
            nTotalSize += sizeof(uint);         // キーID
            nTotalSize += _tlm3030UniqEventParameter.SerializeLocalLength();
            nTotalSize += _objScanEvent.SerializeLocalLength();
            nTotalSize += _objSIMEvent.SerializeLocalLength();
            return nTotalSize;
        }

        /// <summary>
        /// Get a copy of this object
        /// </summary>
        /// <returns></returns>
        public Tlm3030Event Clone()
        {
            // The device id of this event is passed into the nested scan and SIM copies, so they
            // take the event's id rather than their own.
            Tlm3030Event cloneObj = new Tlm3030Event(_deviceId);

            cloneObj._nEventID = _nEventID;
            cloneObj._dwKeyID = _dwKeyID;

            cloneObj._objScanEvent = new Tlm3030ScanEvent(this._deviceId, this._objScanEvent);
            cloneObj._objSIMEvent = new Tlm3030SimEvent(this._deviceId, this._objSIMEvent);
            cloneObj._tlm3030UniqEventParameter = new STlm3030UniqEventParameter(this._tlm3030UniqEventParameter);

            return cloneObj;
        }
    }
}
