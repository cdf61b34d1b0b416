/*
 * Builds a temporary sqMass SQLite file holding one chromatogram whose two data rows use different
 * compressions, reads it through SqMassReader and checks the decoded arrays, the isolation m/z and
 * a missing id. Raw and Zlib produce the blob contents, and the writing connection is closed
 * before the reader opens the file. The second test calls DecodeLinear and DecodeSlof directly on
 * hand-built bytes.
 */
namespace SelvaTor.Tests.Core
{
    using System;
    using System.Data.SQLite;
    using System.IO;
    using System.IO.Compression;
    using System.Linq;
    using SelvaTor.Core.DataProvider.External;
    using Xunit;

    public class SqMassReaderTests
    {
        /// <summary>
        /// Each double becomes eight bytes in the machine's byte order.
        /// </summary>
        private static byte[] Raw(params double[] values) => values.SelectMany(BitConverter.GetBytes).ToArray();

        /// <summary>
        /// Prefixes the zlib header bytes to a raw deflate stream; leaveOpen true keeps output
        /// usable, and disposing the DeflateStream flushes its last block before ToArray.
        /// </summary>
        private static byte[] Zlib(byte[] data)
        {
            var output = new MemoryStream();
            output.WriteByte(0x78);
            output.WriteByte(0x9C);
            using (var deflate = new DeflateStream(output, CompressionMode.Compress, true))
                deflate.Write(data, 0, data.Length);
            return output.ToArray();
        }

        [Fact]
        public void ChromatogramsAreReadWithTheirCompression()
        {
            // Numpress linear with fixed point 1000: 1.0 and 2.0 as integers, then 3.0 exactly on
            // the line (half byte 8 = zero) and 4.5, 500 above it (5 leading zeros, 4 F 1).
            var linear = BitConverter.GetBytes(1000.0).Concat(BitConverter.GetBytes(1000)).Concat(BitConverter.GetBytes(2000))
                .Concat(new byte[] { 0x85, 0x4F, 0x10 }).ToArray();
            var path = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".sqMass");
            try
            {
                using (var connection = new SQLiteConnection("Data Source=" + path))
                {
                    connection.Open();
                    foreach (var sql in new[]
                    {
                        "CREATE TABLE CHROMATOGRAM (ID INT PRIMARY KEY, RUN_ID INT, NATIVE_ID TEXT)",
                        "CREATE TABLE DATA (SPECTRUM_ID INT, CHROMATOGRAM_ID INT, COMPRESSION INT, DATA_TYPE INT, DATA BLOB)",
                        "CREATE TABLE PRODUCT (CHROMATOGRAM_ID INT, ISOLATION_TARGET REAL)",
                        "INSERT INTO CHROMATOGRAM VALUES (7, 0, 'tr_1')",
                        "INSERT INTO PRODUCT VALUES (7, 500.25)"
                    })
                        using (var command = new SQLiteCommand(sql, connection))
                            command.ExecuteNonQuery();
                    // One command serves both rows; clearing the parameters stops the names from
                    // piling up on reuse.
                    using (var command = new SQLiteCommand("INSERT INTO DATA VALUES (NULL, 7, @c, @t, @d)", connection))
                    {
                        // The assertions show the compression 1, type 2 row becomes XValues and
                        // the compression 2, type 1 row becomes YValues.
                        foreach (var (compression, type, data) in new[] { (1, 2, Zlib(Raw(10, 11, 12, 13))), (2, 1, linear) })
                        {
                            command.Parameters.Clear();
                            command.Parameters.AddWithValue("@c", compression);
                            command.Parameters.AddWithValue("@t", type);
                            command.Parameters.AddWithValue("@d", data);
                            command.ExecuteNonQuery();
                        }
                    }
                }

                using (var reader = new SqMassReader(path))
                {
                    var xic = reader.GetChromatogramById("tr_1");
                    Assert.Equal(new[] { 10.0, 11, 12, 13 }, xic.XValues);
                    Assert.Equal(new[] { 1.0, 2, 3, 4.5 }, xic.YValues);
                    // StartMZ comes from the PRODUCT row's isolation target for the same
                    // chromatogram id.
                    Assert.Equal(500.25, xic.StartMZ);
                    // An unknown native id yields null instead of an exception.
                    Assert.Null(reader.GetChromatogramById("missing"));
                }
            }
            finally
            {
                // Pooled connections may still hold the file; clearing the pools lets File.Delete
                // remove it.
                SQLiteConnection.ClearAllPools();
                File.Delete(path);
            }
        }

        [Fact]
        public void NegativeDifferencesAndLoggedFloatsDecode()
        {
            // 1, 2, then 2.5 which is 500 below the line: 0xFFFFFE0C has five leading F halves
            // (head 8 + 5 = 0xD) followed by C, 0, E.
            var linear = BitConverter.GetBytes(1000.0).Concat(BitConverter.GetBytes(1000)).Concat(BitConverter.GetBytes(2000))
                .Concat(new byte[] { 0xDC, 0x0E }).ToArray();
            Assert.Equal(new[] { 1.0, 2, 2.5 }, Numpress.DecodeLinear(linear));

            // e^(x / 100) - 1 for x = 0 and 100.
            var slof = BitConverter.GetBytes(100.0).Concat(new byte[] { 0, 0, 100, 0 }).ToArray();
            // After the eight-byte fixed point of 100, four bytes give two results, so each value
            // takes two bytes.
            Assert.Equal(new[] { 0.0, Math.E - 1 }, Numpress.DecodeSlof(slof));
        }
    }
}
