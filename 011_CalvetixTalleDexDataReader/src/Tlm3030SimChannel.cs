/*
 * Wraps one SIM channel record in a versioned header. Serialize writes version, body size and
 * device id, then the inner STlm3030SimChannel fields; SetByteStream accepts that layout or an
 * older one with only the bare record. The inner record is held by reference, so GetSIMChannel and
 * SetSIMChannel share the instance rather than copy it.
 */
using System;
using System.Diagnostics;
using System.IO;

namespace Calvetix.TalleDex.DataReader
{
    /// <summary>
    /// Tlm3030_SIM channel
    /// </summary>
    public class Tlm3030SimChannel
    {
        protected static readonly int VER_STREAM = 1;
        /// <summary>
        /// Replaced by the constructor argument or by the device id read from a version 1 stream.
        /// </summary>
        protected DeviceID _wDeviceID = DeviceID.MSID_3030; // デバイスID（3030）
        protected STlm3030SimChannel _stTlm3030SimChannel = new STlm3030SimChannel();

        /// <summary>
        /// Constructor
        /// </summary>
        public Tlm3030SimChannel(DeviceID deviceID)
        {
            _wDeviceID = deviceID;
        }

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="srcObj">Copy source object</param>
        public Tlm3030SimChannel(DeviceID deviceID, Tlm3030SimChannel srcObj)
        {
            _wDeviceID = deviceID;
            // The inner record is copied field by field, so the new channel does not share it with
            // the source.
            _stTlm3030SimChannel = new STlm3030SimChannel(srcObj._stTlm3030SimChannel);
        }

        /// <summary>
        /// Read from file
        /// </summary>
        /// <param name="reader"></param>
        public void SetByteStream(BinaryReader reader)
        {
            uint ulID = reader.ReadUInt32();

            // Version 1 skips its body size and takes the device id from the stream; version 0 has
            // neither, and the 3030 id is assumed.
            if (ulID == 1)
            {
                uint bodySize = reader.ReadUInt32();
                _wDeviceID = (DeviceID)(reader.ReadUInt16());
                // Reads into the existing inner record, so an instance obtained earlier from
                // GetSIMChannel sees the new values.
                _stTlm3030SimChannel.SetByteStream(reader);
            }
            else if (ulID == 0)
            {
                _wDeviceID = DeviceID.MSID_3030;
                _stTlm3030SimChannel.SetByteStream(reader);
            }
            else
            {
                Trace.Assert(false);
            }
            
        }

        /// <summary>
        /// SIMチャンネル情報（LCMS3030仕様）の取得
        /// </summary>
        /// <returns>SIMチャンネル情報（LCMS3030仕様）</returns>
        public STlm3030SimChannel GetSIMChannel()
        {
            return _stTlm3030SimChannel;
        }

        /// <summary>
        /// SIMチャンネル情報（LCMS3030仕様）の設定
        /// </summary>
        /// <param name="simChannel">SIMチャンネル情報（LCMS3030仕様）</param>
        public void SetSIMChannel(STlm3030SimChannel simChannel)
        {
            _stTlm3030SimChannel = simChannel;
        }

        /// <summary>
        /// Write to file
        /// </summary>
        /// <param name="writer"></param>
        public void Serialize(BinaryWriter writer)
        {
            writer.Write(VER_STREAM);
            writer.Write(SerializeLocalLength());
            writer.Write((Int16)_wDeviceID);
            _stTlm3030SimChannel.Serialize(writer);
        }

        /// <summary>
        /// Get data length
        /// </summary>
        /// <returns></returns>
        public int SerializeLocalLength()
        {
            // The header is 4+4+2 = 10 bytes and the inner record is 24 + 4 × CONTROLMODEFLAG_NUM
            // bytes, so the total is 34 + 4 × CONTROLMODEFLAG_NUM bytes.
            int nTotalSize = 0;
            nTotalSize += sizeof(int);          // バージョン情報
            nTotalSize += sizeof(int);          // ボディサイズ
            nTotalSize += sizeof(Int16);        // デバイスID
            nTotalSize += _stTlm3030SimChannel.SerializeLocalLength();
            return nTotalSize;
        }

    }
}
