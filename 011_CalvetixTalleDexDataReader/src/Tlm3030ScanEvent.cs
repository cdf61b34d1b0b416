/*
 * Reads and writes a scan event as a versioned binary record: version, body size and device id,
 * then the shared event parameters, the scan parameters, two analog-output blocks and the survey
 * condition. An instance is built either from a BinaryReader or by copying another one, and both
 * paths fill every part, so Serialize and SerializeLocalLength can walk them without null checks.
 * The two analog blocks sit in a fixed-size array, with index 0 for TIC1 and index 1 for TIC2.
 */
using System;
using System.Diagnostics;
using System.IO;

namespace Calvetix.TalleDex.DataReader
{
    public class Tlm3030ScanEvent
    {
        protected static readonly int VER_STREAM = 1;

        /// <summary>デバイスID</summary>
        private DeviceID _DeviceID;

        /// <summary>イベント共通パラメータ</summary>
        private STlm3030EventParam _stTLM3030EventParameter;

        /// <summary>Scanイベントパラメータ</summary>
        private STlm3030EscanParam _stTLM3030ScanParameter;

        /// <summary>Scan サーベイ条件情報</summary>
        private Tlm3030ScanSurveyCondition _objScanSurveyCondition;

        /// <summary>ANALOGOUTパラメータ</summary>
        private TlmAnalogoutParam[] _objAnalogParameter = new TlmAnalogoutParam[2];     // 2:TIC 1,2 [0]:TIC1 [1]:TIC2

        /// <summary>
        /// Constructor(from file)
        /// </summary>
        /// <param name="reader"></param>
        public Tlm3030ScanEvent(BinaryReader reader)
        {
            // The whole object is populated from the stream during construction.
            SetByteStream(reader);
        }

        /// <summary>
        /// Constructor(from copy)
        /// </summary>
        /// <param name="srcObj">Source obj</param>
        public Tlm3030ScanEvent(DeviceID devId, Tlm3030ScanEvent srcObj)
        {
            // The source must have been fully read, because each part and both analog entries are
            // copied through their copy constructors.
            _DeviceID = devId;

            _stTLM3030EventParameter = new STlm3030EventParam(srcObj._stTLM3030EventParameter);

            _stTLM3030ScanParameter = new STlm3030EscanParam(srcObj._stTLM3030ScanParameter);

            _objScanSurveyCondition = new Tlm3030ScanSurveyCondition(srcObj._objScanSurveyCondition);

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

            // Version 1 has a body size, which is skipped, and a device id before the parameters.
            if (ulID == 1)
            {
                uint bodySize = reader.ReadUInt32();
                _DeviceID = (DeviceID)(reader.ReadUInt16());
                _stTLM3030EventParameter = new STlm3030EventParam(reader);
                _stTLM3030ScanParameter = new STlm3030EscanParam(reader);
            }
            else if (ulID == 0)
            {
                // Version 0 has no header fields, so it assumes the 3030 device id and reads the
                // event parameters in their older layout through ReadVer0.
                _DeviceID = DeviceID.MSID_3030;
                _stTLM3030EventParameter = new STlm3030EventParam();
                _stTLM3030EventParameter.ReadVer0(reader);
                _stTLM3030ScanParameter = new STlm3030EscanParam(reader);
            }
            else
            {
                // Other versions trip a Trace assertion before the remaining parts are read.
                Trace.Assert(false);
            }

            for (int i = 0; i < 2; i++)
            {
                // The entries are created on the first read and reused afterwards, so reading
                // again overwrites them in place.
                if (_objAnalogParameter[i] == null)
                {
                    _objAnalogParameter[i] = new TlmAnalogoutParam();
                }
                _objAnalogParameter[i].SetByteStream(reader);
            }

            // The survey condition comes last in the stream, after both analog blocks.
            _objScanSurveyCondition = new Tlm3030ScanSurveyCondition(reader);
        }

        /// <summary>
        /// イベント共通パラメータの取得
        /// </summary>
        /// <returns>イベント共通パラメータ</returns>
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
            // The body size covers the whole record, including the version and size fields.
            writer.Write(SerializeLocalLength());
            writer.Write((Int16)_DeviceID);
            _stTLM3030EventParameter.Serialize(writer);
            _stTLM3030ScanParameter.Serialize(writer);
            for (int ch = 0; ch < 2; ch++)
            {
                _objAnalogParameter[ch].Serialize(writer);
            }
            _objScanSurveyCondition.Serialize(writer);
        }
        /// <summary>
        /// Get data length
        /// </summary>
        /// <returns></returns>
        public int SerializeLocalLength()
        {
            int nTotalSize = 0;
            // The fixed header is 4+4+2 = 10 bytes; the rest is the sum of the parts' own lengths,
            // in write order.
            nTotalSize += sizeof(int);          // バージョン情報
            nTotalSize += sizeof(int);          // ボディサイズ
            nTotalSize += sizeof(Int16);        // デバイスID
            nTotalSize += _stTLM3030EventParameter.SerializeLocalLength();
            nTotalSize += _stTLM3030ScanParameter.SerializeLocalLength();
            for (int ch = 0; ch < 2; ch++)
            {
                nTotalSize += _objAnalogParameter[ch].SerializeLocalLength();
            }
            nTotalSize += _objScanSurveyCondition.SerializeLocalLength();
            return nTotalSize;
        }
    }
}
