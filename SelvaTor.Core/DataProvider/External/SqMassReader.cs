using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.IO;
using System.IO.Compression;
using System.Linq;
using SelvaTor.Core.Domain;

namespace SelvaTor.Core.DataProvider.External
{
    /// <summary>
    /// Reads chromatograms from an sqMass file (the SQLite chromatogram file OpenSwathWorkflow
    /// writes): table CHROMATOGRAM (ID, NATIVE_ID), table DATA (CHROMATOGRAM_ID, COMPRESSION,
    /// DATA_TYPE, DATA) with DATA_TYPE 2 for retention times and 1 for intensities, and the m/z of
    /// the transition in PRODUCT.ISOLATION_TARGET when that table is there. The file stays open
    /// until the reader is disposed.
    /// </summary>
    public sealed class SqMassReader : IDisposable
    {
        private const int IntensityData = 1;
        private const int RetentionTimeData = 2;

        private readonly SQLiteConnection _connection;

        public SqMassReader(string path)
        {
            if (!File.Exists(path))
                throw new FileNotFoundException("The sqMass file was not found.", path);
            _connection = new SQLiteConnection(new SQLiteConnectionStringBuilder { DataSource = path, ReadOnly = true }.ToString());
            _connection.Open();
        }

        /// <summary>
        /// The chromatogram with this native id (null when there is none). X holds the retention
        /// times, Y the intensities; the title is the native id.
        /// </summary>
        public IIonChromatogram GetChromatogramById(string id)
        {
            long? key;
            using (var command = new SQLiteCommand("SELECT ID FROM CHROMATOGRAM WHERE NATIVE_ID = @id", _connection))
            {
                command.Parameters.AddWithValue("@id", id);
                var value = command.ExecuteScalar();
                key = value == null || value is DBNull ? (long?)null : Convert.ToInt64(value);
            }

            if (key == null) return null;

            IList<double> rts = new List<double>();
            IList<double> intensities = new List<double>();
            using (var command = new SQLiteCommand("SELECT COMPRESSION, DATA_TYPE, DATA FROM DATA WHERE CHROMATOGRAM_ID = @key", _connection))
            {
                command.Parameters.AddWithValue("@key", key.Value);
                using (var reader = command.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        var values = Decode(reader.GetInt32(0), (byte[])reader[2]);
                        if (reader.GetInt32(1) == RetentionTimeData) rts = values;
                        else if (reader.GetInt32(1) == IntensityData) intensities = values;
                    }
                }
            }

            var mz = ProductMZ(key.Value);
            return new IonChromatogram(mz, mz, rts, intensities) { Title = id };
        }

        private double ProductMZ(long key)
        {
            try
            {
                using (var command = new SQLiteCommand("SELECT ISOLATION_TARGET FROM PRODUCT WHERE CHROMATOGRAM_ID = @key", _connection))
                {
                    command.Parameters.AddWithValue("@key", key);
                    var value = command.ExecuteScalar();
                    return value == null || value is DBNull ? 0 : Convert.ToDouble(value);
                }
            }
            catch (SQLiteException)
            {
                // A file without a PRODUCT table has no m/z to give.
                return 0;
            }
        }

        /// <summary>
        /// Decodes a DATA blob: 0 raw little-endian doubles, 1 zlib, 2/3/4 MS-Numpress linear,
        /// short logged float or positive integer, 5/6/7 the same inside zlib.
        /// </summary>
        public static IList<double> Decode(int compression, byte[] data)
        {
            switch (compression)
            {
                case 0: return RawDoubles(data);
                case 1: return RawDoubles(Inflate(data));
                case 2: return Numpress.DecodeLinear(data);
                case 3: return Numpress.DecodeSlof(data);
                case 4: return Numpress.DecodePic(data);
                case 5: return Numpress.DecodeLinear(Inflate(data));
                case 6: return Numpress.DecodeSlof(Inflate(data));
                case 7: return Numpress.DecodePic(Inflate(data));
                default: throw new NotSupportedException($"Unknown sqMass compression {compression}.");
            }
        }

        private static IList<double> RawDoubles(byte[] data)
        {
            var values = new List<double>(data.Length / 8);
            for (var i = 0; i + 8 <= data.Length; i += 8)
                values.Add(BitConverter.ToDouble(data, i));
            return values;
        }

        /// <summary>
        /// zlib: a 2-byte header, deflate data and a checksum.
        /// </summary>
        private static byte[] Inflate(byte[] data)
        {
            using (var input = new MemoryStream(data, 2, data.Length - 2))
            using (var deflate = new DeflateStream(input, CompressionMode.Decompress))
            using (var output = new MemoryStream())
            {
                deflate.CopyTo(output);
                return output.ToArray();
            }
        }

        public void Dispose()
        {
            _connection.Dispose();
        }
    }

    /// <summary>
    /// Decoders of the MS-Numpress encodings. Linear: an 8-byte fixed point, the first two values
    /// times it as 4-byte little-endian integers, then the differences to the linear prediction as
    /// half-byte coded integers. Short logged float: the fixed point, then per value a 2-byte
    /// unsigned integer x with value = e^(x / fixed point) - 1. Positive integer: half-byte coded
    /// integers.
    /// </summary>
    public static class Numpress
    {
        public static IList<double> DecodeLinear(byte[] data)
        {
            var result = new List<double>();
            if (data.Length < 8) return result;
            var fixedPoint = FixedPoint(data);
            if (data.Length < 12) return result;
            long previous2 = BitConverter.ToInt32(data, 8);
            result.Add(previous2 / fixedPoint);
            if (data.Length < 16) return result;
            long previous1 = BitConverter.ToInt32(data, 12);
            result.Add(previous1 / fixedPoint);

            var reader = new HalfByteReader(data, 16);
            while (reader.HasValue)
            {
                var difference = reader.ReadInt();
                var value = previous1 + (previous1 - previous2) + difference;
                result.Add(value / fixedPoint);
                previous2 = previous1;
                previous1 = value;
            }

            return result;
        }

        public static IList<double> DecodeSlof(byte[] data)
        {
            var result = new List<double>();
            if (data.Length < 8) return result;
            var fixedPoint = FixedPoint(data);
            for (var i = 8; i + 1 < data.Length; i += 2)
                result.Add(Math.Exp((data[i] | (data[i + 1] << 8)) / fixedPoint) - 1);
            return result;
        }

        public static IList<double> DecodePic(byte[] data)
        {
            var result = new List<double>();
            var reader = new HalfByteReader(data, 0);
            while (reader.HasValue)
                result.Add(reader.ReadInt());
            return result;
        }

        /// <summary>
        /// The fixed point: an 8-byte double, taken in the byte order that gives a usable (finite,
        /// positive) factor.
        /// </summary>
        private static double FixedPoint(byte[] data)
        {
            var littleEndian = BitConverter.ToDouble(data, 0);
            var reversed = BitConverter.ToDouble(data.Take(8).Reverse().ToArray(), 0);
            bool Usable(double v) => !double.IsNaN(v) && !double.IsInfinity(v) && v > 1e-12 && v < 1e15;
            return Usable(littleEndian) || !Usable(reversed) ? littleEndian : reversed;
        }

        /// <summary>
        /// Reads half-byte coded integers (high half of a byte first). The first half byte n
        /// tells the leading halves left out: n &lt;= 8 leading zeros, n &gt; 8 (n - 8) leading
        /// 0xf halves of a negative number; the remaining halves follow, least significant first.
        /// </summary>
        private sealed class HalfByteReader
        {
            private readonly byte[] _data;
            private int _index;
            private bool _lowHalf;

            public HalfByteReader(byte[] data, int start)
            {
                _data = data;
                _index = start;
            }

            /// <summary>
            /// False at the end, or when only a zero half byte padding the last byte is left.
            /// </summary>
            public bool HasValue => _index < _data.Length && !(_lowHalf && _index == _data.Length - 1 && (_data[_index] & 0xf) == 0);

            private int NextHalf()
            {
                int half;
                if (!_lowHalf)
                {
                    half = _data[_index] >> 4;
                }
                else
                {
                    half = _data[_index] & 0xf;
                    _index++;
                }

                _lowHalf = !_lowHalf;
                return half;
            }

            public int ReadInt()
            {
                var head = NextHalf();
                uint value = 0;
                int leading;
                if (head <= 8)
                {
                    leading = head;
                }
                else
                {
                    leading = head - 8;
                    for (var i = 0; i < leading; i++)
                        value |= 0xf0000000u >> (4 * i);
                }

                for (var i = 0; i < 8 - leading; i++)
                    value |= (uint)NextHalf() << (4 * i);
                return unchecked((int)value);
            }
        }
    }
}
