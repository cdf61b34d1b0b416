/*
 * Reads a table of 32-bit retention times from a fixed stream inside the compound file's raw-data
 * storage and serves them by zero-based scan index. Load must succeed before the indexer is used,
 * since the array stays null until then.
 */
using System;
using System.IO;
using System.Diagnostics;
using System.Runtime.InteropServices.ComTypes;


namespace Calvetix.TalleDex.DataReader.RawData
{
    internal class TlmRetensiontime
    {
        /// <summary>
        /// 該当するスキャン番号のリテンションタイムが格納されているデータ
        /// </summary>
        private Int32[] _retensionTimeArray;

        public TlmRetensiontime()
        {
        }

        /// <summary>
        /// Returns InvalidArg for a null file and UnsupportedData when the storage or stream comes
        /// back null or the read throws. Returns OK once exactly totalScanNo values are read; extra
        /// bytes in the stream are ignored.
        /// </summary>
        public ReaderResult Load(CompoundFile compoundFile, Int32 totalScanNo)
        {
            if (compoundFile == null)
            {
                Trace.Assert(false);
                return ReaderResult.InvalidArg;
            }

            var retResult = ReaderResult.UnsupportedData;

            IStorage spStorage = compoundFile.OpenChildStorage(GlbDef.STGN_TLMRAWDATA);
            if (spStorage != null)
            {
                IStream spStream = compoundFile.OpenStream(spStorage, GlbDef.STMN_TLM_RETENSIONTIME);
                if (spStream != null)
                {
                    try
                    {
                        byte[] byteData = compoundFile.ReadStream(spStream);
                        using (MemoryStream ms = new MemoryStream(byteData))
                        using (BinaryReader reader = new BinaryReader(ms))
                        {
                            // The array is replaced before reading. A stream with fewer than
                            // totalScanNo values throws inside the loop, and the caught failure
                            // leaves the array partly filled.
                            _retensionTimeArray = new Int32[totalScanNo];
                            for (int i = 0; i < totalScanNo; i++)
                            {
                                _retensionTimeArray[i] = reader.ReadInt32();
                            }
                        }

                        retResult = ReaderResult.OK;
                    }
                    catch
                    {
                        retResult = ReaderResult.UnsupportedData;
                    }
                }
                // open streamの解放
                compoundFile.CloseStream(spStream);
                spStream = null;
            }
            // stroageの解放
            compoundFile.CloseStorage(spStorage);
            spStorage = null;

            return retResult;
        }

        /// <summary>
        /// インデクサ
        /// </summary>
        /// <param name="i">スキャン番号</param>
        /// <returns>リテンションタイム</returns>
        public int this[uint i]
        {
            // Example: after Load with totalScanNo 500, valid indexes are 0 through 499. Anything
            // else throws IndexOutOfRangeException.
            get { return _retensionTimeArray[i]; }
        }
    }
}
