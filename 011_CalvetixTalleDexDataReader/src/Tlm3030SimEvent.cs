/*
 * Reads and writes a SIM event: a header of version, body size and device id, then the shared
 * event parameters, the SIM parameters, a 16-bit channel count followed by that many channel
 * records, and two analog-output blocks. SetByteStream understands three layouts and normalises
 * the older ones into the current objects, while Serialize writes only the newest, version 2.
 * Channels are held by reference in a list that callers can read, replace, append to or clear. The
 * two analog blocks sit at index 0 for TIC1 and index 1 for TIC2.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;

namespace Calvetix.TalleDex.DataReader
{
    /// <summary>
    /// Tlm3030_SIM event
    /// </summary>
    public class Tlm3030SimEvent
    {
        /// <summary>
        /// Version 2 is the only layout with a body size and a device id; versions 1 and 0 start
        /// directly with the event parameters.
        /// </summary>
        protected static readonly int VER_STREAM = 2;

        
        /// <summary>デバイスID</summary>
        private DeviceID _wDeviceID = DeviceID.MSID_3030;                       // デバイスID（3030）

        /// <summary>イベント共通パラメータ</summary>
        private STlm3030EventParam _stTLM3030EventParameter = new STlm3030EventParam();     // イベント共通パラメータ

        /// <summary>SIMパラメータ</summary>
        private STlm3030SimParam _stTLM3030SIMParameter = new STlm3030SimParam();           // SIMパラメータ

        /// <summary>
        /// Each entry is a full channel record with its own versioned header, and the list's count
        /// is written just before the entries.
        /// </summary>
        private List<Tlm3030SimChannel> _arraySIMChannels = new List<Tlm3030SimChannel>();

        /// <summary>ANALOGOUTパラメータ</summary>
        private TlmAnalogoutParam[] _objAnalogParameter = new TlmAnalogoutParam[2]; // 2:TIC 1,2 [0]:TIC1 [1]:TIC2

        /// <summary>
        /// Constructor(from file)
        /// </summary>
        /// <param name="reader"></param>
        public Tlm3030SimEvent(BinaryReader reader)
        {
            SetByteStream(reader);
        }

        /// <summary>
        /// Constructor(from copy)
        /// </summary>
        /// <param name="srcObj">Source object</param>
        public Tlm3030SimEvent(DeviceID devId, Tlm3030SimEvent srcObj)
        {
            // Every cloned channel receives devId, not the device id it had before.
            _wDeviceID = devId;

            _stTLM3030EventParameter = new STlm3030EventParam(srcObj._stTLM3030EventParameter);

            _stTLM3030SIMParameter = new STlm3030SimParam(srcObj._stTLM3030SIMParameter);

            // _arraySIMChannels
            for (int i = 0; i < srcObj._arraySIMChannels.Count; i++)
            {
                Tlm3030SimChannel clone = new Tlm3030SimChannel(_wDeviceID, srcObj._arraySIMChannels[i]);
                _arraySIMChannels.Add(clone);
            }

            // _objAnalogParameter
            for (int i = 0; i < 2; i++)
                _objAnalogParameter[i] = new TlmAnalogoutParam(srcObj._objAnalogParameter[i]);
        }

        /// <summary>
        /// Read from file
        /// </summary>
        /// <param name="reader"></param>
        public void SetByteStream(BinaryReader reader)
        {
            uint ulID = reader.ReadUInt32();

            Int16 nCount = 0;
            if (ulID == 2)
            {
                uint bodySize = reader.ReadUInt32();
                _wDeviceID = (DeviceID)(reader.ReadUInt16());

                // The parameter objects come from field initializers and are read into in place
                // rather than replaced.
                _stTLM3030EventParameter.SetByteStream(reader);
                _stTLM3030SIMParameter.SetByteStream(reader);
                nCount = reader.ReadInt16(); // 実際の_arraySIMChannelsの数
            }
            else if (ulID == 1)
            {
                _wDeviceID = DeviceID.MSID_3030;

                // Version 1 stores the event parameters in the older layout, hence ReadVer0, and
                // has no header fields, so the 3030 id is assumed.
                _stTLM3030EventParameter.ReadVer0(reader);
                _stTLM3030SIMParameter.SetByteStream(reader);
                nCount = reader.ReadInt16(); // 実際の_arraySIMChannelsの数
            }
            else if (ulID == 0)
            {
                _wDeviceID = DeviceID.MSID_3030;

                _stTLM3030EventParameter.ReadVer0(reader);
                _stTLM3030SIMParameter.SetByteStream(reader);

                // Version 0 has no dwell/pause setting flag of its own, so one is derived: an
                // event time setting type of 0 means dwell time only, and any other value means
                // dwell time and pause time together.
                if (_stTLM3030SIMParameter._wEventTimeSettingType == 0)
                {
                    _stTLM3030SIMParameter._wDwellPauseSettingFlag = STlm3030SimParam.DWELLPAUSESETTINGFLAG_DWELLTIME;
                }
                else
                {
                    _stTLM3030SIMParameter._wDwellPauseSettingFlag =
                        (ushort)(STlm3030SimParam.DWELLPAUSESETTINGFLAG_DWELLTIME |
                                 STlm3030SimParam.DWELLPAUSESETTINGFLAG_PAUSETIME);
                }
                nCount = reader.ReadInt16(); // 実際の_arraySIMChannelsの数
            }
            else
            {
                // Other versions trip a Trace assertion, which leaves the count at zero, so no
                // channels are read.
                Trace.Assert(false);
            }

            // Clearing first makes a reread replace the channels rather than add to them.
            _arraySIMChannels.Clear();

            for (int nIndex = 0; nIndex < (int)nCount; nIndex++)
            {
                // New channels start with the event's device id, which a version 1 channel header
                // then overwrites with its own.
                var simChannel = new Tlm3030SimChannel(_wDeviceID);
                simChannel.SetByteStream(reader);
                _arraySIMChannels.Add(simChannel); // 追加
            }


            for (int i = 0; i < 2; i++)
            {
                // Analog blocks are created on the first read and reused afterwards, so later
                // reads overwrite them in place.
                if (_objAnalogParameter[i] == null)
                {
                    _objAnalogParameter[i] = new TlmAnalogoutParam();
                }
                _objAnalogParameter[i].SetByteStream(reader);
            }
            
        }

        /// <summary>
        /// SIMチャンネル情報の数を取得する
        /// </summary>
        /// <returns>SIMチャンネル情報の数</returns>
        public int GetSIMChannelCount()
        {
            return _arraySIMChannels.Count;
        }

        /// <summary>
        /// SIMチャンネル情報（LCMS3030仕様）を取得する
        /// </summary>
        /// <param name="nIndex">SIMチャンネル情報位置</param>
        /// <returns>SIMチャンネル情報（LCMS3030仕様）</returns>
        public Tlm3030SimChannel GetSIMChannel(int nIndex)
        {
            // The List indexer throws ArgumentOutOfRangeException for any index outside 0 to count
            // − 1.
            return _arraySIMChannels[nIndex];
        }

        /// <summary>
        /// SIMチャンネル情報（LCMS3030仕様）の設定
        /// </summary>
        /// <param name="index">SIMチャンネル番号</param>
        /// <param name="simChannel">SIMチャンネル情報（LCMS3030仕様）</param>
        public void SetSIMChannel(int index, Tlm3030SimChannel simChannel)
        {
            // Stores the given reference without copying it; the index must already exist, as with
            // the getter.
            _arraySIMChannels[index] = simChannel;
        }

        /// <summary>
        /// SIMチャンネル情報（LCMS3030仕様）の追加
        /// </summary>
        /// <param name="simChannel">SIMチャンネル情報（LCMS3030仕様）</param>
        public void AddSIMChannel(Tlm3030SimChannel simChannel)
        {
            _arraySIMChannels.Add(simChannel);
        }

        /// <summary>
        /// SIMチャンネル情報（LCMS3030仕様）のクリア
        /// </summary>
        public void ClearSIMChannel()
        {
            _arraySIMChannels.Clear();
        }

        public STlm3030EventParam GetEventParameter()
        {
            return _stTLM3030EventParameter;
        }

        /// <summary>
        /// Write to file
        /// </summary>
        /// <param name="writer"></param>
        public void Serialize(BinaryWriter writer)
        {
            writer.Write(VER_STREAM);
            writer.Write(SerializeLocalLength());
            // The device id is written as two bytes, matching the UInt16 that is read on input.
            writer.Write((UInt16)_wDeviceID);
            _stTLM3030EventParameter.Serialize(writer);
            _stTLM3030SIMParameter.Serialize(writer);
            // The channel count is written as an unsigned 16-bit value and read back as Int16.
            writer.Write((UInt16)_arraySIMChannels.Count);
            for (int i = 0; i < _arraySIMChannels.Count; i++)
            {
                _arraySIMChannels[i].Serialize(writer);
            }
            for (int ch = 0; ch < 2; ch++)
            {
                _objAnalogParameter[ch].Serialize(writer);
            }
        }

        /// <summary>
        /// Get data length
        /// </summary>
        /// <returns></returns>
        public int SerializeLocalLength()
        {
            int nTotalSize = 0;
            // The fixed parts are a 4+4+2 byte header plus 2 bytes of channel count; two channels
            // laid out as in Tlm3030SimChannel, each 34 + 4 × CONTROLMODEFLAG_NUM bytes, add 68 +
            // 8 × CONTROLMODEFLAG_NUM.
            nTotalSize += sizeof(int);          // バージョン情報
            nTotalSize += sizeof(int);          // ボディサイズ
            nTotalSize += sizeof(Int16);        // デバイスID
            nTotalSize += _stTLM3030EventParameter.SerializeLocalLength();
            nTotalSize += _stTLM3030SIMParameter.SerializeLocalLength();
            nTotalSize += sizeof(Int16);        // 実際の_arraySIMChannelsの数
            for (int i = 0; i < _arraySIMChannels.Count; i++)
            {
                nTotalSize += _arraySIMChannels[i].SerializeLocalLength();
            }
            for (int ch = 0; ch < 2; ch++)
            {
                nTotalSize += _objAnalogParameter[ch].SerializeLocalLength();
            }
            return nTotalSize;
        }


    }
}
