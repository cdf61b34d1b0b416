/*
 * Parses mass-method parameters from a byte array: a class name, a version-dependent base block
 * and a list of events. It then groups the events into segments by their start and end times.
 * Segments and event positions are 1-based. GetEventNo maps a segment and position to an event ID,
 * and FindEvent maps an ID back to the stored event. GetMrmTransition walks all segments and
 * events this way and turns MRM channels into transitions, scaling the stored integers into m/z
 * and collision energy.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Diagnostics;

namespace Calvetix.TalleDex.DataReader
{
    internal class TlmParameters : SmzMassParameters
    {
        /// <summary>
        /// Read as 64 characters through BinaryReader's default UTF-8 decoding, with no trimming.
        /// </summary>
        private static readonly int MASSCLS_CLASSNAME_LENGTH = 64;

        protected string _className;
        protected DeviceID _wDeviceID;
        /// <summary>
        /// Set by each accepted layout branch of DeSerialize. ReadVer0 fills it for layout 0.
        /// </summary>
        private STlm3030Param _tlm3030Param;	 // マスパラメータ

        protected uint _dwNextKeyID;               // 次のイベントのキーID

        protected List<Tlm3030Event> _arrayEventSlot = new List<Tlm3030Event>();		// イベント番号と配列スロットは関連付けられていない。
        /// <summary>
        /// Rebuilt by CreateSegmentInfo after every event is read. It is sorted by start time, with
        /// no segment holding more than MAX_EVENT_SIZE events.
        /// </summary>
        protected List<Tlm3030Segment> _arraySegment = new List<Tlm3030Segment>();  // リソースをまとめる。


        public override DeviceID DeviceID { get { return _wDeviceID; } }
        public override uint NextKeyID { get { return _dwNextKeyID; } }
        public override string ClassName { get { return _className; } }


        // コンストラクタ
        public TlmParameters(byte[] binaryData)
        {
            // マスパラメータ取得
            Trace.Assert(this.DeSerialize(binaryData) == ReaderResult.OK);
        }

        // マスパラメータをバイナリーから構造体に設定する
        protected ReaderResult DeSerialize(byte[] binaryData)
        {
            // Starts as InvalidArg, so an unknown layout tag or any read exception returns
            // InvalidArg. The constructor only asserts on that result.
            ReaderResult ret = ReaderResult.InvalidArg;
            try
            {
                using (var ms = new MemoryStream(binaryData))
                using (var reader = new BinaryReader(ms))
                {
                    // マスメソッドパラメータ元データを作成する

                    // クラス名
                    _className = new string(reader.ReadChars(MASSCLS_CLASSNAME_LENGTH));

                    // データサイズ
                    uint dwDataSize = 0;
                    short wEventMax = 0;
                    // データサイズ(可能な限り読み込む)
                    dwDataSize = reader.ReadUInt32();
                    // This value acts as a layout tag. Tag 2 adds a repeated size and a stored
                    // device ID. Tag 1 fixes the device to 3030. Tag 0 reads the base block
                    // through ReadVer0. Any other tag reads nothing further.
                    if (2 == dwDataSize)
                    {
                        // The tag 2 layout repeats the size field here; it is read only to skip
                        // it.
                        reader.ReadUInt32(); // dwSize	// 何故かダブる
                        _wDeviceID = (DeviceID)reader.ReadUInt16();   // 機種
                        _tlm3030Param = new STlm3030Param(reader);   // 基本パラメータ

                        // 次のイベントのキーID
                        _dwNextKeyID = reader.ReadUInt32();

                        // 分析時イベント個数
                        wEventMax = reader.ReadInt16();

                        ret = ReaderResult.OK;
                    }
                    else if (1 == dwDataSize)
                    {
                        // 8400削除後は上桁を無視
                        _wDeviceID = DeviceID.MSID_3030;
                        _tlm3030Param = new STlm3030Param(reader);   // 基本パラメータ
                                                                     // 次のイベントのキーID
                        _dwNextKeyID = reader.ReadUInt32();

                        // 分析時イベント個数
                        wEventMax = reader.ReadInt16();

                        ret = ReaderResult.OK;
                    }
                    else if (dwDataSize == 0x00)
                    {
                        _wDeviceID = DeviceID.MSID_3030;
                        _tlm3030Param = new STlm3030Param();
                        _tlm3030Param.ReadVer0(reader);

                        // 次のイベントのキーID
                        _dwNextKeyID = reader.ReadUInt32();

                        // 分析時イベント個数
                        wEventMax = reader.ReadInt16();

                        ret = ReaderResult.OK;
                    }
                    else
                    {
                        Trace.Assert(false);
                    }



                    if (ret == ReaderResult.OK)
                    {

                        // イベントのスロットを作成
                        for (int i = 0; i < (int)wEventMax; i++)
                        {
                            Tlm3030Event evt = new Tlm3030Event(_wDeviceID);

                            // Each event consumes its own bytes from the shared reader, so events
                            // must be read in stored order.
                            evt.SetByteStream(reader); // 失敗の判定は予定しない。（性能低下・・・）本当か？

                            _arrayEventSlot.Add(evt);
                        }

                        // セグメント情報を作る。
                        CreateSegmentInfo();
                    }
                }
            }
            catch
            {
                ret = ReaderResult.InvalidArg;
            }
            return ret;
        }

        /// <summary>
        /// Selects the collision-cell bias from an event's voltage array; GetMRMMass uses it as the
        /// collision energy.
        /// </summary>
        private static readonly int CONTROLMODEFLAG_INDEX_CC_BIAS = 17; // typedef long  CTRLFLAGINDEX ... CTRLFLAGINDEX_CC_BIAS		17	//
        /// <说明> 多反应监测 <说明>
        /// <param name="lPrecursorMass"	>母离子质量		</param>
        /// <param name="lProductMass"		>子离子质量		</param>
        /// <param name="collisionEnergy"	>碰撞能量		</param>
        /// <param name="nNo"				>质量个数		</param>
        /// <param name="polarity"			>极性			</param>
        /// <param name="nSegment"			>段序号			</param>
        /// <param name="nEvent"			>事件序号		</param>
        /// <returns></returns>
        private ReaderResult GetMRMMass(out long[] lPrecursorMass, out long[] lProductMass, out double[] collisionEnergy,
            out ushort[] polarity, ref short nNo, short nSegment, short nEventIndex)
        {
            // Looks the event up by ID only. A missing event, like a non-MRM one, returns OK with
            // one-element arrays and nNo 0, so callers loop zero times.
            Tlm3030Event pEventData = FindEvent(nEventIndex);
            if (pEventData == null)
            {
                // 3.2 查找指定的事件编号
                lPrecursorMass = new long[1];
                lProductMass = new long[1];
                collisionEnergy = new double[1];
                polarity = new ushort[1];
                nNo = 0;

                return ReaderResult.OK;
            }

            // 3.3 获取 MRM 测量信息
            ReaderResult ret = ReaderResult.OK;
            STlm3030UniqEventParameter uniqEventParam = pEventData.GetUniqEventParameter();

            // For MRM, each output array gets one entry per SIM channel, and nNo is set to the
            // channel count. Every channel shares the event's polarity.
            if (uniqEventParam._wAcqMode == AcqMode.MRM)
            {
                // MRM 模式
                Tlm3030SimEvent simEvent = pEventData.GetSIMEvent();
                STlm3030SimChannel simChannel;
                int channelCount = simEvent.GetSIMChannelCount();

                lPrecursorMass = new long[channelCount];
                lProductMass = new long[channelCount];
                collisionEnergy = new double[channelCount];
                polarity = new ushort[channelCount];
                nNo = (short)channelCount;

                for (int i = 0; i < channelCount; i++)
                {
                    simChannel = simEvent.GetSIMChannel(i).GetSIMChannel();
                    lPrecursorMass[i] = simChannel._lQ1TargetMZ;
                    lProductMass[i] = simChannel._lQ3TargetMZ;
                    collisionEnergy[i] = simChannel._lEventVoltage[CONTROLMODEFLAG_INDEX_CC_BIAS];
                    polarity[i] = uniqEventParam._wPolarity;
                }
                ret = ReaderResult.OK;
            }
            else
            {
                // Q1Q3EIS or EIS
                lPrecursorMass = new long[1];
                lProductMass = new long[1];
                collisionEnergy = new double[1];
                polarity = new ushort[1];
                nNo = 0;

                ret = ReaderResult.OK;
            }
            return ret;
        }

        /// <summary>
        /// Builds the transition list segment by segment, then by event position within each
        /// segment, then by channel. It keeps only events whose mode is MRM.
        /// </summary>
        public override List<MrmTransition> GetMrmTransition()
        {
            List<MrmTransition> transitionList = new List<MrmTransition>();

            // 求取 イベント数 和 段数
            int segmentCount = this.GetSegmentMax();

            // 循环处理
            for (short segment = 1; segment <= segmentCount; segment++) // 注意：段从 1 开始
            {

                // Returns 0 for an out-of-range segment, which skips the inner loop.
                short eventCountForSegment = this.GetEventCount(segment);

                for (int eventIndex = 1; eventIndex <= eventCountForSegment; eventIndex++) // 注意：事件从 1 开始
                {

                    // Converts a 1-based position within the segment into the event ID that
                    // FindEvent expects.
                    short eventNo = this.GetEventNo(segment, (short)eventIndex);
                    if (this.GetAcqMode(segment, eventNo) == AcqMode.MRM)
                    {
                        // 获取事件固有标志 
                        long[] lPrecursorMass;
                        long[] lProductMass;
                        double[] collisionEnergy;
                        ushort[] polarity;
                        short nNo = 0;
                        if (GetMRMMass(out lPrecursorMass, out lProductMass, out collisionEnergy,
                            out polarity, ref nNo, segment, eventNo) == ReaderResult.OK)
                        {

                            for (short channel = 1; channel <= nNo; channel++) // 注意：事件从 1 开始
                            {

                                MrmTransition trans = new MrmTransition();
                                // Masses are stored as integers scaled by 10000. Example: 1234567
                                // becomes 123.4567. Both ends of the two-element range get the
                                // same value.
                                double[] parentMz = { lPrecursorMass[channel - 1] / (double)10000, lPrecursorMass[channel - 1] / (double)10000 };
                                double[] childMz = { lProductMass[channel - 1] / (double)10000, lProductMass[channel - 1] / (double)10000 };
                                trans.ParentMz = parentMz;
                                trans.ChildMz = childMz;
                                trans.Segment = segment;
                                trans.Event = eventNo;
                                trans.Channel = channel;
                                // A running 1-based number across all segments, not reset per
                                // event.
                                trans.Number = (short)(transitionList.Count + 1);
                                // The energy is stored scaled by 1000, rounded to one decimal,
                                // then made positive. Example: -25000 gives 25.0, and -12340 gives
                                // 12.3.
                                trans.CE = Math.Abs(Math.Round(collisionEnergy[channel - 1] / (double)(1000), 1, MidpointRounding.AwayFromZero));
                                trans.Polarity = polarity[channel - 1];
                                transitionList.Add(trans);
                            }
                        }
                    }
                }
            }
            return transitionList;
        }

        // セグメント情報をクリア
        protected void ClearSegmentInfo()
        {
            _arraySegment.Clear();
        }

        // セグメント番号と開始時間、終了時間の取得
        protected void CreateSegmentInfo()
        {
            // Rebuilds from scratch each time, so repeated calls do not duplicate segments.
            ClearSegmentInfo();

            // 重複を除く為の辞書
            Dictionary<string, Tlm3030Segment> dicEvent = new Dictionary<string, Tlm3030Segment>();

            // イベントの数だけループ
            for (int i = 0; i < _arrayEventSlot.Count; i++)
            {
                Tlm3030Event evt = _arrayEventSlot[i];
                STlm3030UniqEventParameter prm = evt.GetUniqEventParameter();

                // Joins the end and start times as 8-digit hex strings. Events with identical time
                // windows share a key and so land in the same segment.
                string key = prm._lEndTime.ToString("X08") + prm._lStartTime.ToString("X08");
                Tlm3030Segment seg = null;
                // Event IDs go into a segment in the order their events appear in _arrayEventSlot.
                if (dicEvent.ContainsKey(key))
                {
                    seg = dicEvent[key];
                    seg._arrayEventNumber.Add(evt.GetEventID());
                }
                else
                {
                    seg = new Tlm3030Segment();
                    seg._lStartTime = prm._lStartTime;
                    seg._lEndTime = prm._lEndTime;
                    seg._arrayEventNumber.Add(evt.GetEventID());
                    dicEvent[key] = seg;
                }
            }

            // リストに登録
            foreach (var item in dicEvent)
            {
                _arraySegment.Add(item.Value);
            }

            // 段序の整列
            _arraySegment.Sort((Tlm3030Segment a, Tlm3030Segment b) => a._lEndTime - b._lEndTime);
            _arraySegment.Sort((Tlm3030Segment a, Tlm3030Segment b) => a._lStartTime - b._lStartTime);

            // 64チャンネルまでに制限をかける
            for (int i = 0; i < _arraySegment.Count; i++)
            {
                Tlm3030Segment seg = _arraySegment[i];
                int nEventNumber = seg._arrayEventNumber.Count;
                // Example: with a limit N and N+5 events, the five events past index N move in
                // order to a new segment with the same times. That segment is inserted right after
                // this one. The loop reaches it next and splits it again if it still holds more
                // than N events.
                if (Tlm3030Segment.MAX_EVENT_SIZE < nEventNumber)
                {
                    Tlm3030Segment addSeg = new Tlm3030Segment();
                    addSeg._lStartTime = seg._lStartTime;
                    addSeg._lEndTime = seg._lEndTime;

                    for (int j = 0; j < nEventNumber - Tlm3030Segment.MAX_EVENT_SIZE; j++)
                    {
                        short evtNo = seg._arrayEventNumber[Tlm3030Segment.MAX_EVENT_SIZE];
                        seg._arrayEventNumber.RemoveAt(Tlm3030Segment.MAX_EVENT_SIZE);
                        addSeg._arrayEventNumber.Add(evtNo);
                    }

                    _arraySegment.Insert(i + 1, addSeg);
                }
            }
        }

        // イベント番号に対応するスロットを取得
        protected Tlm3030Event FindEvent(short nEventIndex)
        {
            // セグメントとチャンネル番号はひとつずつ少ない数値で参照するので１を足し算します。
            if (nEventIndex < 1) return null;

            Tlm3030Event prm = null;
            // First tries the slot whose position matches the ID, the common case when events are
            // stored in ID order. It accepts that slot only if the ID really matches.
            if (nEventIndex - 1 < _arrayEventSlot.Count)
            {
                Tlm3030Event tmpEvt = _arrayEventSlot[nEventIndex - 1];
                if (tmpEvt != null && nEventIndex == tmpEvt.GetEventID())
                {
                    prm = tmpEvt;
                }
            }

            // 順番に並んでいないことがある。
            if (prm == null)
            {
                // Falls back to a linear search by ID. It returns null when no event carries the
                // ID.
                for (int i = 0; i < _arrayEventSlot.Count; i++)
                {
                    Tlm3030Event tmpEvt = _arrayEventSlot[i];
                    if (tmpEvt != null && nEventIndex == tmpEvt.GetEventID())
                    {
                        prm = tmpEvt;
                        break;
                    }
                }
            }

            return prm;
        }

        public short GetSegmentMax()
        {
            return (short)_arraySegment.Count;
        }

        public short GetEventCount(short nSegment)
        {
            short cnt = 0;
            // Segments are 1-based. Any value below 1 or above GetSegmentMax gives 0.
            if (nSegment < 1 || _arraySegment.Count < nSegment)
            {
                cnt = 0;
            }
            else
            {
                Tlm3030Segment seg = _arraySegment[nSegment - 1];
                if (seg != null)
                {
                    cnt = (short)seg._arrayEventNumber.Count;
                }
                else
                {
                    cnt = 0;
                }
            }

            return cnt;
        }

        /// インスタンス作成直後のスキャン番号を求める。
        /// 読み込んだマスパラメータから、測定を開始したスキャン番号を取得する。
        /// 既存のコードに倣って移植した。（膨大なデータ量：前から創作すると費用対効果に疑問符）
        public short GetEventNo(short nSegment, short nEvent)
        {
            // イベント番号取得

            // どうして、配列が作られないのか？
            if (_arraySegment == null)
            {
                Trace.Assert(false);
                return 1; // エラー^^/
            }
            // An out-of-range segment asserts and returns event 1 instead of throwing.
            if (nSegment < 1 || _arraySegment.Count < nSegment)
            {
                Trace.Assert(false);
                return 1; // エラー^^/
            }


            short nEventNo = 0;
            Tlm3030Segment seg = _arraySegment[nSegment - 1];


            // nEvent is 1-based and is not range-checked. A value outside
            // 1..GetEventCount(nSegment) throws from the list indexer.
            if (seg != null)
            {
                // nEventはチャンネル番号（１チャンネルという風に数える）
                nEventNo = seg._arrayEventNumber[nEvent - 1];
            }
            else
            {
                Trace.Assert(false);
                nEventNo = 1; // エラー^^/
            }

            return nEventNo;
        }

        public AcqMode GetAcqMode(short nSegment, short nEventIndex)
        {

            // The event is found by ID alone. An unknown ID asserts and returns NONE, which
            // GetMrmTransition treats as not MRM.
            AcqMode param = AcqMode.NONE;
            Tlm3030Event evt = FindEvent(nEventIndex);
            if (evt == null)
            {
                Trace.Assert(false);
            }
            else
            {
                param = evt.GetUniqEventParameter()._wAcqMode;
            }

            return param;
        }

        public override int GetPeriod(short nSegment, short nEventIndex)
        {
            int param = 0;
            Tlm3030Event evt = FindEvent(nEventIndex);
            if (evt == null)
            {
                Trace.Assert(false);
            }
            else
            {
                STlm3030EventParam paramTime = null;
                // The returned status is not checked; a null parameter is the only failure signal
                // used here.
                this.GetEventParameterOfActiveEvent(evt, ref paramTime);
                if (paramTime != null)
                {
                    param = paramTime._lEventTime;
                }
                else
                {
                    Trace.Assert(false);
                }
            }


            return param;
        }

        protected ReaderResult GetEventParameterOfActiveEvent(Tlm3030Event evt, ref STlm3030EventParam stParam)
        {
            // エラー
            if (evt == null)
            {
                Trace.Assert(false);
                return ReaderResult.InvalidArg;
            }

            // The value 0 is cast to ReaderResult and returned from both branches, so this method
            // never reports anything else. The error codes listed below are not produced here.
            int nRet = 0;
            // 0:OK ↓エラー
            // -1:データが壊れている
            // -4:測定条件に対するイベントが存在しない

            STlm3030UniqEventParameter imPrm = evt.GetUniqEventParameter();
            // Picks the scan or SIM sub-event based on mode, and reads the event parameters from
            // that sub-event.
            if (this.IsScanEvent(imPrm._wAcqMode))
            {
                Tlm3030ScanEvent scanEvt = evt.GetScanEvent();
                stParam = scanEvt.GetEventParameter();
                return (ReaderResult)nRet;
            }
            else
            {
                Tlm3030SimEvent simEvt = evt.GetSIMEvent();
                stParam = simEvt.GetEventParameter();
                return (ReaderResult)nRet;
            }
        }

        protected Boolean IsScanEvent(AcqMode acqmode)
        {
            // Any mode other than MRM, Q1 SIM or Q3 SIM counts as scan, including NONE.
            if (this.IsAcqModeMRM(acqmode) || this.IsAcqModeSIM(acqmode))
            {
                return false;
            }
            return true;
        }

        protected Boolean IsAcqModeSIM(AcqMode acqmode)
        {
            if (AcqMode.Q3SIM == acqmode || AcqMode.Q1SIM == acqmode)
            {
                return true;
            }
            return false;
        }

        protected Boolean IsAcqModeMRM(AcqMode acqmode)
        {
            if (AcqMode.MRM == acqmode)
            {
                return true;
            }
            return false;
        }

        public override List<Tlm3030Event> GetEvent()
        {
            List<Tlm3030Event> prm = new List<Tlm3030Event>();
            for (short i = 0; i < _arrayEventSlot.Count; i++)
            {
                // Returns a new list filled from each event's Clone(), so the stored list itself
                // is never handed out.
                prm.Add(_arrayEventSlot[i].Clone());
            }

            return prm;
        }

        public override STlm3030Param GetEventParam()
        {
            return _tlm3030Param;
        }
    }
}
