/*
 * Loads one LCMS-8030 acquisition record from a COM stream and parses it into header fields and a
 * channel list. LoadMSRawDataStream seeks to the record and reads the stated byte count. If the
 * first 32 bits are 0xFFFFFFFF, it passes the buffer to ZLibUtility for inflation. The format
 * version then picks between the version-201 layout and the compact layout. Both parsers clear and
 * refill the shared channel list that the SIM accessors index, so a scan-mode record leaves that
 * list empty. The intensity accessors split a saturation flag in the top bit from the 31-bit
 * value.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;
using System.Diagnostics;
using System.IO.Compression;

namespace Calvetix.TalleDex.DataReader.RawData
{
    internal class ZLibUtility
    {
        /// <summary>
        /// Expects a 12-byte header, then two bytes that are skipped, then a deflate body. The
        /// header is an ignored marker, the uncompressed length and the compressed length. Success
        /// requires the inflated output to reach exactly the uncompressed length.
        /// </summary>
        public static ReaderResult ZlibUncompressAcqData(byte[] pAcqDataZ, out byte[] ppwFwBuf)
        {
            ReaderResult ret = ReaderResult.OK;
            ppwFwBuf = null;

            if (pAcqDataZ == null)
            {
                ret = ReaderResult.InvalidData;
            }

            if(ret == ReaderResult.OK)
            {
                using (BinaryReader reader = new BinaryReader(new MemoryStream(pAcqDataZ)))
                {
                    // LoadMSRawDataStream sends a buffer here only when this first value is
                    // 0xFFFFFFFF, so it carries no length.
                    reader.ReadUInt32(); // trash
                    uint ulUncomplen = reader.ReadUInt32();       // 非圧縮データ長
                    uint ulcomplen = reader.ReadUInt32();         // 圧縮データ長

                    byte[] pAcqDataUnCompz = null;
                    // 非圧縮データ長が0または圧縮データ長が2以下の場合は展開できない。
                    if (ulUncomplen == 0 || ulcomplen <= 2)
                    {
                        ret = ReaderResult.InvalidData;
                    }
                    else
                    {
                        // These two bytes are the zlib stream header, which DeflateStream cannot
                        // parse. Skipping them hands it raw deflate data.
                        reader.ReadUInt16();  // trash
                        // 圧縮データをバッファに格納
                        long lRemain = reader.BaseStream.Length - reader.BaseStream.Position;
                        // Takes the compressed length minus the two header bytes, capped at what
                        // is left in the buffer. Example: ulcomplen 3002 with 5000 bytes remaining
                        // reads 3000 bytes.
                        pAcqDataUnCompz = reader.ReadBytes((int)Math.Min((long)ulcomplen - 2, lRemain));
                    }
                    if (ret == ReaderResult.OK)
                    {
                        // 展開処理開始
                        try
                        {
                            using (MemoryStream inputMemoryStream = new MemoryStream(pAcqDataUnCompz))
                            {
                                using (DeflateStream zPtrT = new DeflateStream(inputMemoryStream, CompressionMode.Decompress))
                                using (MemoryStream outputMemoryStream = new MemoryStream())
                                {
                                    // 展開元のバッファ、データサイズ
                                    byte[] chunk = new byte[4096];
                                    // Counts down the bytes still expected. Example: for 10000
                                    // bytes, reads of 4096, 4096 and 1808 bring it to 0.
                                    long remaining = ulUncomplen;
                                    int nRead;
                                    // Each request is capped at the remaining count, so output
                                    // never goes past the declared length even if more data would
                                    // inflate. A read of 0 means the deflate data ended early.
                                    while (remaining > 0 && (nRead = zPtrT.Read(chunk, 0, (int)Math.Min(chunk.Length, remaining))) > 0)
                                    {
                                        outputMemoryStream.Write(chunk, 0, nRead);
                                        remaining -= nRead;
                                    }
                                    // A nonzero remainder means the body inflated to fewer bytes
                                    // than the header stated. In that case no output buffer is
                                    // returned.
                                    if (remaining != 0)
                                    {
                                        ret = ReaderResult.InvalidData;
                                    }
                                    else
                                    {
                                        ppwFwBuf = outputMemoryStream.ToArray();
                                    }
                                    // Returns from inside the using blocks so both streams are
                                    // disposed on the way out.
                                    return ret;
                                }
                            }
                        }
                        catch
                        {
                            // Corrupt deflate data throws from DeflateStream.Read; the exception
                            // is turned into InvalidData here.
                            ret = ReaderResult.InvalidData;
                        }
                    }
                }
            }

            return ret;
        }

    }

    ///二次元差分管理情報 
    internal class STlmSpecIndex
    {
        //擬似partitionサイズ
        public uint _dwSize;
        //bitSpec用イベント差分インデックス
        //0〜9の範囲、増加。70exの上限（65536個）を見据えment
        public short _nEvent;
        //一致ck用のギャップとして利用
        //スペアメント
        public short _nReserve;
        //象差分開始オフセット ment
        public ulong _uliOffset;
        //差分ラスター *32+ページ境界判定用データサ ment
        public uint _ulScanLoop;
        //次差分のスキャン番ment
        public uint _ulNextScanNo;
    }

    ///1:N計測中qm/zペア情報
    internal class SLcms8030RawdataChanneldata
    {
        // onのQ1質量mz
        public uint _ulQ1Mz;  
        // ionのQ3質量mz
        public uint _ulQ3Mz;  
        // on強度
        public uint _ulIntensity;

    }

    /// <summary>
    /// Tlm8030AcqDataクラス<br/>
    /// LCMS-8030用計測データ格納クラス。
    /// </summary>
    internal class Tlm8030AcqData : TlmAcqData
    {
        /// <summary>
        /// These fields are in the order ConvertRawDataToAcq reads them, with widths matching that
        /// layout. FromMSRawDataV201 fills the same fields from 32-bit slots, narrowing each one by
        /// a cast.
        /// </summary>
        public uint _ulRetTime;
        public uint _ulRetTimeAtEvent0;
        public ushort _wEventNo;
        public ushort _wReserved1;
        public uint _ulEventExecNo;
        public uint _ulScanNo;
        /// <summary>
        /// Stored as a single byte in the compact layout. The parsers' switch relies on this value
        /// to decide whether channel data follows the header.
        /// </summary>
        public AcqMode _byAcqMode;
        public byte _byReserved1;
        public byte _byAutoMSMSEvent;
        public byte _byReserved2;
        public ushort _wDependentCondition;
        public ushort _wPrecursorPlace;
        public uint _ulDependentPrecursor;
        public uint _ulIonizerBMStatus;
        public byte _byPolarity;
        /// <summary>
        /// Its length of 3 sets how many reserved bytes ConvertRawDataToAcq consumes before the end
        /// of the fixed header.
        /// </summary>
        public byte[] _byReserved3 = new byte[3];

        /// <summary>
        /// Holds SIM, Q3 SIM and MRM channels only. Each load clears it first, so it never mixes
        /// records.
        /// </summary>
        public List<SLcms8030RawdataChanneldata> _slcms8030RawdataChanneldata = new List<SLcms8030RawdataChanneldata>();

        public Tlm8030AcqData() { }

        // どの測定モードのデータなのかを表す変数
        public override AcqMode AcqMode { get { return _byAcqMode; } }
        /// <summary>
        /// Is 0 after loading a scan-mode record, because neither parser adds channels for scan
        /// modes.
        /// </summary>
        public override int SIMDataCount { get { return _slcms8030RawdataChanneldata.Count; } }



        /// <summary>
        /// Versions up to and including 201 use the wide layout; any higher version uses the
        /// compact one.
        /// </summary>
        private static readonly int TLMRAWDATA_FORMAT_VERSION_201 = 201;
        /// <summary>
        /// Example: a raw intensity of 0x80001234 has this bit set, so it counts as saturated.
        /// </summary>
        private static readonly uint TLMRAWDATA_FLAG_SATURATE = 0x80000000;//TRUEの時は飽和に近いデータが得られている
        /// <summary>
        /// Example: 0x80001234 masked gives 0x1234, which is 4660.
        /// </summary>
        private static readonly uint TLMRAWDATA_MASK_SATURATE = 0x7FFFFFFF;//データ上位ビット取り除き用マスク値


        /// <summary>
        /// 強度が飽和しているか
        /// </summary>
        /// <param name="nChannelIndex">チャンネル番号</param>
        /// <returns>有効か(bool)</returns>
        public override bool IsSaturateSIMDataIntensity(int nChannelIndex)
        {
            // The same bounds check guards all four channel accessors. An index outside
            // 0..SIMDataCount-1 fires a failed Trace.Assert and then falls through to a default
            // value.
            if ((0 <= nChannelIndex && nChannelIndex < _slcms8030RawdataChanneldata.Count))
            {
                var channelData = _slcms8030RawdataChanneldata[nChannelIndex];
                if ((channelData._ulIntensity & TLMRAWDATA_FLAG_SATURATE) == 0)
                {
                    return false;
                }
                else
                {
                    return true;
                }
            }

            Trace.Assert(false);
            return false;
        }


        /// <summary>
        /// 強度を格納している変数の値を取得
        /// </summary>
        /// <param name="bIncludeSaturateFlag">bool</param>
        /// <returns>強度データの総和</returns>
        public override uint GetSIMDataIntensity(int nChannelIndex, bool bIncludeSaturateFlag = true)
        {
            if ((0 <= nChannelIndex && nChannelIndex < _slcms8030RawdataChanneldata.Count))
            {
                var channelData = _slcms8030RawdataChanneldata[nChannelIndex];
                // With the flag included, the top bit stays in the value. Callers that compare
                // magnitudes should pass false.
                if (bIncludeSaturateFlag)
                {
                    return channelData._ulIntensity;
                }
                else
                {
                    return channelData._ulIntensity & TLMRAWDATA_MASK_SATURATE;
                }
            }

            Trace.Assert(false);
            return 0;
        }

		/// <summary>
		/// SIM、MRM測定の質量を格納しているQ1の値を取得
		/// </summary>
		/// <param name="nChannelIndex">チャンネル番号</param>
		/// <returns>束縛質量</returns>
		public override uint GetSIMDataQ1Mz(int nChannelIndex)
        {
            if ((0 <= nChannelIndex && nChannelIndex < _slcms8030RawdataChanneldata.Count))
            {
                var channelData = _slcms8030RawdataChanneldata[nChannelIndex];
                return channelData._ulQ1Mz;
            }

            Trace.Assert(false);
            return 0;
        }

        /// <summary>
        /// SIM、MRM測定の質量を格納しているQ3の値を取得
        /// </summary>
        /// <param name="nChannelIndex">チャンネル番号</param>
        /// <returns>束縛質量</returns>
        public override uint GetSIMDataQ3Mz(int nChannelIndex)
        {
            if ((0 <= nChannelIndex && nChannelIndex < _slcms8030RawdataChanneldata.Count))
            {
                var channelData = _slcms8030RawdataChanneldata[nChannelIndex];
                return channelData._ulQ3Mz;
            }

            Trace.Assert(false);
            return 0;
        }


        /// <summary>
        /// MS生データを取り込む(TalleDex8030)
        /// TalleDexにおけるMS生データを取り込む<br/>
        /// ver。2 相当(Tlmraw.cpp)
        /// </summary>
        /// <param name="stream"></param>
        /// <param name="dwSize"></param>
        /// <param name="liMove"></param>
        /// <param name="format_ver"></param>
        public override unsafe ReaderResult LoadMSRawDataStream(
            IStream stream,
            ushort format_ver,
            uint dwSize, ulong liMove)
        {
            // Any failure before parsing is reported as InvalidData. Each later stage runs only
            // while ret is still OK.
            ReaderResult ret = ReaderResult.OK;
            IntPtr pNumRead = default(IntPtr);
            byte[] pAcqData = null;
            try
            {
                // 生体の取り込み
                pAcqData = new byte[dwSize];

                // ファイルのシーク 
                stream.Seek((long)liMove, 0, (IntPtr)0);

                // データの生体の取り込み
                pNumRead = Marshal.AllocHGlobal(Marshal.SizeOf<int>()); // 長さがわからない

                stream.Read(pAcqData, (int)dwSize, (IntPtr)pNumRead);

                // A short read only trips the assert. It does not change ret, and the unread tail
                // of the buffer stays zero.
                Trace.Assert(Marshal.ReadInt32(pNumRead) == (int)dwSize);
            }
            catch
            {
                // ファイルを読み込まれ、取り込みの失敗（想定外の例外も含む）
                pAcqData = null;
                ret = ReaderResult.InvalidData;
            }
            finally
            {
                // Runs on both paths. If the allocation never happened, pNumRead is still
                // IntPtr.Zero, which FreeHGlobal accepts without action.
                Marshal.FreeHGlobal(pNumRead);
            }


            // 圧縮データかどうか。
            uint ulUncomplen = 0; // 非圧縮データ長
            // 非圧縮データ長が読めない場合。エラー^^/
            if (ret == ReaderResult.OK && pAcqData.Length >= sizeof(uint))
            {
                using (BinaryReader reader = new BinaryReader(new MemoryStream(pAcqData)))
                {
                    ulUncomplen = reader.ReadUInt32();
                }
            }
            // 0xFFFFFFFF is the compression marker. The real lengths are read from the next header
            // fields inside ZlibUncompressAcqData.
            if (ret == ReaderResult.OK && ulUncomplen == 0xFFFFFFFF)
            {
                // 圧縮データの非圧縮処理
                byte[] ppbAcqDataAp;
                ret = ZLibUtility.ZlibUncompressAcqData(pAcqData, out ppbAcqDataAp);
                if (ret == ReaderResult.OK)
                {
                    // The inflated buffer holds only the record, so parsing starts at offset 0
                    // just as it does for uncompressed data.
                    pAcqData = ppbAcqDataAp; // オフセットはゼロから
                }
            }

            // 初期化して、変換する。
            if (ret == ReaderResult.OK)
            {
                // The else-if condition is always true when this one is false, so every version
                // reaches one of the two parsers.
                if (format_ver <= TLMRAWDATA_FORMAT_VERSION_201)
                {
                    // 201 その前は考えない。
                    ret = this.FromMSRawDataV201(pAcqData); // 唯一のデータ形式だった。
                }
                else if (TLMRAWDATA_FORMAT_VERSION_201 < format_ver)
                {
                    // 新データ形式（ANRIファイルフォーマットが変更された場合、ここにコードが走る。
                    ret = this.ConvertRawDataToAcq(pAcqData);
                }
            }

            return ret;

        }


        /// <summary>
        /// Parses the compact layout: a 40-byte fixed header, then for SIM-type modes a 32-bit
        /// channel count followed by 12 bytes per channel. Fields read before a failure keep their
        /// new values.
        /// </summary>
        private ReaderResult ConvertRawDataToAcq(byte[] data)
        {
            ReaderResult nError = ReaderResult.OK;
            // Cleared before parsing, so a failed or scan-mode load leaves no channels from an
            // earlier record.
            _slcms8030RawdataChanneldata.Clear();

            try
            {
                using (BinaryReader reader = new BinaryReader(new MemoryStream(data)))
                {
                    _ulRetTime = reader.ReadUInt32();
                    _ulRetTimeAtEvent0 = reader.ReadUInt32();
                    _wEventNo = reader.ReadUInt16();
                    _wReserved1 = reader.ReadUInt16();

                    _ulEventExecNo = reader.ReadUInt32();
                    _ulScanNo = reader.ReadUInt32();

                    _byAcqMode = (AcqMode)reader.ReadByte(); // 値域の定義有　32bitの4倍の値を4byteで変換してきた。
                    _byReserved1 = reader.ReadByte();
                    _byAutoMSMSEvent = reader.ReadByte();
                    _byReserved2 = reader.ReadByte();

                    _wDependentCondition = reader.ReadUInt16();
                    _wPrecursorPlace = reader.ReadUInt16();

                    _ulDependentPrecursor = reader.ReadUInt32();
                    _ulIonizerBMStatus = reader.ReadUInt32();

                    _byPolarity = reader.ReadByte();
                    _byReserved3 = reader.ReadBytes(_byReserved3.Length);

                    AcqMode eAcqModeForVariableLengthData = AcqMode.NONE;
                    // Folds the specific modes into SCAN or SIM. Only SIM means variable-length
                    // channel data follows. Any unlisted mode, including NONE, is rejected as
                    // InvalidData.
                    switch (_byAcqMode)
                    {
                        // Scanタイプか
                        case AcqMode.Q1SCAN:
                        case AcqMode.PRECURSORIONSCAN:
                        case AcqMode.NEUTRALLOSSSCAN:
                            eAcqModeForVariableLengthData = AcqMode.SCAN;
                            break;
                        case AcqMode.Q3SCAN:
                        case AcqMode.PRODUCTIONSCAN:
                            eAcqModeForVariableLengthData = AcqMode.SCAN;
                            break;
                        // Simタイプか
                        case AcqMode.Q1SIM:
                            eAcqModeForVariableLengthData = AcqMode.SIM;
                            break;
                        // MRMタイプか
                        case AcqMode.Q3SIM:
                        case AcqMode.MRM:
                            eAcqModeForVariableLengthData = AcqMode.SIM;
                            break;
                        default:
                            Trace.Assert(false);
                            nError = ReaderResult.InvalidData;
                            break;
                    }

                    // SIM|MRM(固定データサイズ以外)
                    if (nError == ReaderResult.OK && eAcqModeForVariableLengthData == AcqMode.SIM)
                    {
                        uint Q1Q3SimDataCount = reader.ReadUInt32();
                        // The count comes from the file unchecked. Example: a count of 2 needs 4 +
                        // 24 bytes after the header. If the data ends first, the exception below
                        // returns InvalidData, and the channels added so far remain in the list.
                        for (int i = 0; i < Q1Q3SimDataCount; i++)
                        {
                            var channelData = new SLcms8030RawdataChanneldata();
                            channelData._ulQ1Mz = reader.ReadUInt32();
                            channelData._ulQ3Mz = reader.ReadUInt32();

                            channelData._ulIntensity = reader.ReadUInt32();//飽和フラグおよび飽和情報が含まれるため、そのまま格納する

                            _slcms8030RawdataChanneldata.Add(channelData);
                        }
                    }
                }
            }
            catch
            {
                // Any EndOfStreamException from reading past the buffer lands here.
                nError = ReaderResult.InvalidData;
            }

            return nError;
        }

        /// <summary>
        /// Parses the version-201 layout, where most header values occupy 32-bit slots. The fixed
        /// header is 288 bytes: 29 integer slots, 28 control flags, 3 more integers and 12 floats.
        /// For SIM-type modes it is followed by two 32-bit counts and 20 bytes per channel.
        /// </summary>
        private ReaderResult FromMSRawDataV201(byte[] data)
        {
            ReaderResult nError = ReaderResult.OK;
            _slcms8030RawdataChanneldata.Clear();

            try
            {
                using (BinaryReader reader = new BinaryReader(new MemoryStream(data)))
                {
                    //最初に構造体ありきで呼んだ所・・・
                    _ulRetTime = reader.ReadUInt32();
                    _ulRetTimeAtEvent0 = reader.ReadUInt32();
                    // A 32-bit slot with no matching field; it is skipped to keep the offsets
                    // aligned.
                    reader.ReadUInt32();

                    //元データだと、32ビット整数に4倍か・・・。
                    uint wEventNo = reader.ReadUInt32();
                    // The narrowing cast keeps only the low 16 bits of the slot. The other
                    // narrowed fields below follow the same rule for their own widths.
                    _wEventNo = (ushort)wEventNo;

                    uint ulEventExecNo = reader.ReadUInt32();
                    _ulEventExecNo = (uint)ulEventExecNo;
                    uint ulScanLoop = reader.ReadUInt32();
                    _ulScanNo = ulScanLoop;


                    //ここの32ビット整数に4倍するのは変だ・・・。
                    uint byAcqMode = reader.ReadUInt32();
                    _byAcqMode = (AcqMode)byAcqMode;

                    uint byAutoMSMSEvent = reader.ReadUInt32();
                    _byAutoMSMSEvent = (byte)byAutoMSMSEvent;
                    uint wDependentCondition = reader.ReadUInt32();
                    _wDependentCondition = (ushort)wDependentCondition;
                    uint wPrecursorPlace = reader.ReadUInt32();
                    _wPrecursorPlace = (ushort)wPrecursorPlace;
                    _ulDependentPrecursor = reader.ReadUInt32();
                    _ulIonizerBMStatus = reader.ReadUInt32();

                    //moduleの4倍とはこんなところに・・・。

                    uint byPolarity = reader.ReadUInt32();
                    _byPolarity = (byte)byPolarity;
                    // From here to the option board temperatures, values are read only to advance
                    // the position. None of them is stored on the object.
                    uint byPowerMultiMode = reader.ReadUInt32();  // 32ビット整数に4倍
                    uint tmIonTime = reader.ReadUInt32();  // 32ビット
                    uint wResolutionQ1 = reader.ReadUInt32();  // 32ビット整数に4倍
                    uint wResolutionQ0 = reader.ReadUInt32();  // 32ビット整数に4倍
                    uint wResolutionQ3 = reader.ReadUInt32();  // 32ビット整数に4倍

                    uint wIonCoolingGasFlw = reader.ReadUInt32();  // 32ビット
                    uint wInterfaceTemp = reader.ReadUInt32();  // 32ビット整数に4倍
                    uint wDLTemp = reader.ReadUInt32();  // 32ビット整数に4倍
                    uint wBlockTemp = reader.ReadUInt32();  // 32ビット整数に4倍
                    uint ulQ1PreBias = reader.ReadUInt32();  // 32ビット整数に4倍
                    int ulQ1PostBias = reader.ReadInt32();  // 32ビット整数に4倍
                    int ulQ1AsymmetryRodBias = reader.ReadInt32();  // 32ビット整数に4倍
                    int ulQ0Bias = reader.ReadInt32();  // 32ビット整数に4倍
                    int ulQ3PreBias = reader.ReadInt32();  // 32ビット整数に4倍
                    uint ulQ3PostBias = reader.ReadUInt32();
                    uint ulCollisionEnergy = reader.ReadUInt32();  // 32ビット整数に4倍

                    int[] ctrlflagUsage = new int[28];
                    for (int i = 0; i < ctrlflagUsage.Length; i++)
                    {
                        //32ビット整数に4倍
                        ctrlflagUsage[i] = reader.ReadInt32();
                    }

                    uint ulAppliedPreampRange = reader.ReadUInt32();  // 32ビット整数に4倍
                    uint ulAppliedDeFl1FeedbackCapSelect = reader.ReadUInt32();  // 32ビット整数に4倍
                    uint ulAppliedDeFl2FeedbackCapSelect = reader.ReadUInt32();  // 32ビット整数に4倍
                    float fL3OffsetVoltage = reader.ReadSingle();  // 32ビット
                    float fNoOffsetVoltage = reader.ReadSingle();  // 32ビット
                    float fL6OffsetVoltage = reader.ReadSingle();  // 32ビット
                    float fTransmittanceFuncL1L6 = reader.ReadSingle();  // 32ビット
                    float[] fIonblockTemp = new float[4];
                    for (int i = 0; i < fIonblockTemp.Length; i++)
                        fIonblockTemp[i] = reader.ReadSingle();
                    float[] fOptionboardTemp = new float[4];
                    for (int i = 0; i < fOptionboardTemp.Length; i++)
                        fOptionboardTemp[i] = reader.ReadSingle();

                    AcqMode eAcqModeForVariableLengthData = AcqMode.NONE;
                    switch (_byAcqMode)
                    {
                        // Scanタイプか
                        case AcqMode.Q1SCAN:
                        case AcqMode.PRECURSORIONSCAN:
                        case AcqMode.NEUTRALLOSSSCAN:
                            eAcqModeForVariableLengthData = AcqMode.SCAN;
                            break;
                        case AcqMode.Q3SCAN:
                        case AcqMode.PRODUCTIONSCAN:
                            eAcqModeForVariableLengthData = AcqMode.SCAN;
                            break;
                        // Simタイプか
                        case AcqMode.Q1SIM:
                            eAcqModeForVariableLengthData = AcqMode.SIM;
                            break;
                        // MRMタイプか
                        case AcqMode.Q3SIM:
                        case AcqMode.MRM:
                            eAcqModeForVariableLengthData = AcqMode.SIM;
                            break;
                        default:
                            Trace.Assert(false);
                            nError = ReaderResult.InvalidData;
                            break;
                    }

                    // SIM|MRM(固定データサイズ以外)
                    if (eAcqModeForVariableLengthData == AcqMode.SIM)
                    {
                        // The first count is read and discarded; only the second one drives the
                        // loop. Example: 3 channels take 8 + 60 bytes after the 288-byte header.
                        uint Q1Q3SimDataCount2 = reader.ReadUInt32();
                        uint Q1Q3SimDataCount = reader.ReadUInt32();
                        for (int i = 0; i < Q1Q3SimDataCount; i++)
                        {
                            var channelData = new SLcms8030RawdataChanneldata();
                            channelData._ulQ1Mz = reader.ReadUInt32();
                            channelData._ulQ3Mz = reader.ReadUInt32();
                            // Both of these per-channel values are read only to reach the
                            // intensity field. Each channel therefore spans 20 bytes, against 12
                            // in the compact layout.
                            uint nCEVoltage = reader.ReadUInt32(); // このデータの振る舞いが読めない
                            uint nAppliedQ3Voltage = reader.ReadUInt32();

                            channelData._ulIntensity = reader.ReadUInt32();//飽和フラグおよび飽和情報が含まれるため、そのまま格納する

                            _slcms8030RawdataChanneldata.Add(channelData);
                        }
                    }
                }
            }
            catch
            {
                nError = ReaderResult.InvalidData;
            }

            return nError;
        }
    }
}
