/*
 * Tests the TalleDex readers against binary data the tests write by hand. A method blob with three
 * events is read into TlmParameters, checked as MRM transitions, written again through the
 * readers' own Serialize methods, and read back. Further tests check that an event's size field
 * covers its whole serialized body and that a SIM event read twice reserializes byte for byte. The
 * remaining tests put raw acquisition records and retention times into an in-memory compound file
 * and load them through the raw data classes.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using Calvetix.TalleDex.DataReader;
using Calvetix.TalleDex.DataReader.RawData;
using OpenMcdf;
using Xunit;

namespace SelvaTor.Tests.Calvetix
{
    public class TalleDexReaderTests
    {
        /// <summary>
        /// BinaryWriter writes the chars in its default UTF-8 encoding, so these 64 ASCII or NUL
        /// chars take exactly 64 bytes.
        /// </summary>
        private static void WriteClassName(BinaryWriter w)
        {
            w.Write("TlmParameters".PadRight(64, '\0').ToCharArray());
        }

        // Analog output block, version 0, with two masking times.
        private static void WriteAnalog(BinaryWriter w)
        {
            // A uint and two ushorts, then a short count of 2 followed by the two int masking
            // times 100 and 200.
            w.Write(0u); w.Write((ushort)1); w.Write((ushort)1);
            w.Write((short)2); w.Write(100); w.Write(200);
            w.Write((short)0);
        }

        // One event in the version 0 layouts: header, unique parameter, scan event, SIM event.
        private static void WriteEvent(BinaryWriter w, short id, AcqMode mode, int start, int end, params int[][] channels)
        {
            // The id is written twice, once as a short and once as a uint, followed by the mode, a
            // ushort 1 and the int start and end times.
            w.Write(0u); w.Write(id); w.Write((uint)id);
            w.Write((ushort)mode); w.Write((ushort)1); w.Write(start); w.Write(end);

            // The scan event time is 500 and the SIM event time below is 300; GetPeriod later
            // returns 300, so the period comes from the SIM event.
            w.Write(0u); w.Write(500);                       // scan event, event time
            WriteAnalog(w); WriteAnalog(w);
            w.Write(0u); w.Write((ushort)0);                 // survey condition, four empty lists
            for (int i = 0; i < 4; i++) w.Write((short)0);

            w.Write(0u); w.Write(300);                       // SIM event, event time
            w.Write((ushort)0); w.Write((ushort)0);
            w.Write((short)channels.Length);
            foreach (var c in channels)
            {
                // Each channel is Q1, Q3 and a voltage at index 17. The expected strings show
                // 5001234 read as m/z 500.1234 and 1500000 as 150, and -25500 at index 17 read as
                // CE 25.5.
                var ch = new STlm3030SimChannel { _lQ1TargetMZ = c[0], _lQ3TargetMZ = c[1] };
                ch._lEventVoltage[17] = c[2];
                // Each channel is preceded by a uint 0.
                w.Write(0u); ch.Serialize(w);
            }
            WriteAnalog(w); WriteAnalog(w);
        }

        private static TlmParameters HandWrittenMethod()
        {
            var ms = new MemoryStream();
            var w = new BinaryWriter(ms);
            WriteClassName(w);
            // A header of uint 0 and uint 4, then the event count 3. The events are written in the
            // order 3, 1, 2, yet the expected transitions list event 1 before event 2.
            w.Write(0u); w.Write(4u); w.Write((short)3);
            WriteEvent(w, 3, AcqMode.Q1SCAN, 60000, 120000);
            WriteEvent(w, 1, AcqMode.MRM, 0, 60000, new[] { 5001234, 1500000, -25500 }, new[] { 6000000, 2000000, -18000 });
            WriteEvent(w, 2, AcqMode.MRM, 0, 60000, new[] { 7000000, 3000000, -30000 });
            return new TlmParameters(ms.ToArray());
        }

        private static string[] Describe(SmzMassParameters p)
        {
            // Only the first parent and child m/z of each transition go into the string, so each
            // transition compares as one line.
            return p.GetMrmTransition().Select(t => string.Join(" ", t.Number, t.Segment, t.Event, t.Channel,
                t.ParentMz[0], t.ChildMz[0], t.CE, t.Polarity)).ToArray();
        }

        [Fact]
        public void MethodBlob_WrittenAndReadBack_GivesSameMrmTransitions()
        {
            var first = HandWrittenMethod();
            // Only the two MRM events contribute transitions, three channels in all; the Q1SCAN
            // event adds none.
            var expected = new[] { "1 1 1 1 500.1234 150 25.5 1", "2 1 1 2 600 200 18 1", "3 1 2 1 700 300 30 1" };
            Assert.Equal(expected, Describe(first));

            var ms = new MemoryStream();
            var w = new BinaryWriter(ms);
            WriteClassName(w);
            // The second header starts with 2, then the device ID and next key ID, followed by
            // every event written by its own Serialize. Reading it back checks that the reader's
            // output can be read again and gives the same transitions.
            w.Write(2u); w.Write(0u); w.Write((ushort)first.DeviceID);
            w.Write(first.NextKeyID);
            var events = first.GetEvent();
            w.Write((short)events.Count);
            events.ForEach(e => e.Serialize(w));

            var second = new TlmParameters(ms.ToArray());
            Assert.Equal(expected, Describe(second));
            // Segment 1, event 1 gives 300, the SIM event time written for that event, not the
            // scan event's 500.
            Assert.Equal(300, second.GetPeriod(1, 1));
        }

        [Fact]
        public void EventBodySize_CountsEveryBlockWritten()
        {
            var ms = new MemoryStream();
            // Serializes the second event returned, which must carry its total size as an int at
            // byte offset 4.
            HandWrittenMethod().GetEvent()[1].Serialize(new BinaryWriter(ms));
            byte[] bytes = ms.ToArray();
            // The size must count every byte written, the header included.
            Assert.Equal(bytes.Length, BitConverter.ToInt32(bytes, 4));
        }

        [Fact]
        public void SimEvent_ReadTwiceIntoSameObject_ReplacesAnalogTables()
        {
            var ms = new MemoryStream();
            // The SIM event is read, then read again into the same object; if the second read
            // added to the analog tables instead of replacing them, the reserialized bytes would
            // be longer than the input.
            HandWrittenMethod().GetEvent()[1].GetSIMEvent().Serialize(new BinaryWriter(ms));
            byte[] bytes = ms.ToArray();

            var simEvent = new Tlm3030SimEvent(new BinaryReader(new MemoryStream(bytes)));
            simEvent.SetByteStream(new BinaryReader(new MemoryStream(bytes)));
            var again = new MemoryStream();
            simEvent.Serialize(new BinaryWriter(again));
            Assert.Equal(bytes, again.ToArray());
        }

        /// <summary>
        /// Builds a V3 compound file in memory with one stream under the raw data storage.
        /// LeaveOpen keeps ms alive after the root is disposed, and the position is reset so
        /// CompoundFile reads it from the start.
        /// </summary>
        private static CompoundFile RawDataFile(string streamName, byte[] data)
        {
            var ms = new MemoryStream();
            using (var root = RootStorage.Create(ms, OpenMcdf.Version.V3, StorageModeFlags.LeaveOpen))
            using (var stream = root.CreateStorage(GlbDef.STGN_TLMRAWDATA).CreateStream(streamName))
            {
                stream.Write(data, 0, data.Length);
            }
            ms.Position = 0;
            return new CompoundFile(ms);
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void AcquisitionRecord_LoadsChannels_WithAndWithoutZlibWrapper(bool zlib)
        {
            var rec = new MemoryStream();
            var w = new BinaryWriter(rec);
            // Fixed record fields, with the acquisition mode byte MRM a few fields later.
            w.Write(1234u); w.Write(1000u); w.Write((ushort)2); w.Write((ushort)0);
            w.Write(7u); w.Write(42u);
            w.Write((byte)AcqMode.MRM); w.Write((byte)0); w.Write((byte)0); w.Write((byte)0);
            w.Write((ushort)0); w.Write((ushort)0); w.Write(0u); w.Write(0u);
            w.Write((byte)1); w.Write(new byte[3]);
            // Channel count 2. Each channel is Q1, Q3 and intensity as uints.
            w.Write(2u);
            w.Write(5001234u); w.Write(1500000u); w.Write(900u);
            // The high bit of the intensity marks saturation and the low bits hold 77, which
            // GetSIMDataIntensity(1, false) returns; channel 0 has the bit clear.
            w.Write(6000000u); w.Write(2000000u); w.Write(0x80000000u | 77u);
            byte[] record = rec.ToArray();

            if (zlib)
            {
                var deflated = new MemoryStream();
                using (var z = new DeflateStream(deflated, CompressionMode.Compress, true))
                    z.Write(record, 0, record.Length);
                var wrap = new MemoryStream();
                var ww = new BinaryWriter(wrap);
                // The wrapper is a 0xFFFFFFFF marker, the uncompressed length and the compressed
                // length. The compressed length adds 2 for the zlib header, which is written as
                // the little-endian ushort 0x9C78, so the bytes are 0x78 0x9C; no Adler trailer
                // follows.
                ww.Write(0xFFFFFFFFu); ww.Write((uint)record.Length); ww.Write((uint)deflated.Length + 2);
                ww.Write((ushort)0x9C78); ww.Write(deflated.ToArray());
                record = wrap.ToArray();
            }

            // Sixteen leading bytes put the record at offset 16, which is the last argument to
            // LoadMSRawDataStream; the length passed is the record's own length, the wrapped
            // length in the zlib case.
            var file = new byte[16 + record.Length];
            Array.Copy(record, 0, file, 16, record.Length);
            using (var cf = RawDataFile("MSRawData", file))
            {
                var stream = cf.OpenStream(cf.OpenChildStorage(GlbDef.STGN_TLMRAWDATA), "MSRawData");
                var acq = new Tlm8030AcqData();
                Assert.Equal(ReaderResult.OK, acq.LoadMSRawDataStream(stream, 202, (uint)record.Length, 16));
                Assert.Equal(AcqMode.MRM, acq.AcqMode);
                Assert.Equal(2, acq.SIMDataCount);
                Assert.Equal(6000000u, acq.GetSIMDataQ1Mz(1));
                Assert.Equal(2000000u, acq.GetSIMDataQ3Mz(1));
                Assert.Equal(77u, acq.GetSIMDataIntensity(1, false));
                Assert.True(acq.IsSaturateSIMDataIntensity(1));
                Assert.False(acq.IsSaturateSIMDataIntensity(0));
            }
        }

        [Fact]
        public void RetentionTimes_LoadFromCompoundFile()
        {
            // Three int times of 0, 250 and 500, so Load with a count of 3 reads them all and
            // index 2 is 500.
            var data = new[] { 0, 250, 500 }.SelectMany(BitConverter.GetBytes).ToArray();
            using (var cf = RawDataFile(GlbDef.STMN_TLM_RETENSIONTIME, data))
            {
                var rt = new TlmRetensiontime();
                Assert.Equal(ReaderResult.OK, rt.Load(cf, 3));
                Assert.Equal(500, rt[2]);
            }
        }
    }
}
