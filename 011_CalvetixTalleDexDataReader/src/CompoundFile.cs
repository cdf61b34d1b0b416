using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;
using OpenMcdf;
using STATSTG = System.Runtime.InteropServices.ComTypes.STATSTG;

namespace Calvetix.TalleDex.DataReader
{
    /// <summary>
    /// The data file: a compound file (structured storage), read through OpenMcdf.
    /// Storages and streams are handed out as <see cref="IStorage"/> and COM <see cref="IStream"/>.
    /// </summary>
    public class CompoundFile : IDisposable
    {
        private readonly RootStorage _root;

        /// <summary>
        /// Opens a data file for reading.
        /// </summary>
        /// <param name="fileName">File name</param>
        public CompoundFile(string fileName)
        {
            _root = RootStorage.OpenRead(fileName, StorageModeFlags.None);
        }

        /// <summary>
        /// Opens a data file held in a stream; the stream stays open.
        /// </summary>
        /// <param name="stream">Data</param>
        public CompoundFile(Stream stream)
        {
            _root = RootStorage.Open(stream, StorageModeFlags.LeaveOpen);
        }

        /// <summary>
        /// Opens a storage below the root.
        /// </summary>
        /// <returns>The storage, or null when there is none of that name</returns>
        public IStorage OpenChildStorage(string name)
        {
            Storage storage;
            return _root.TryOpenStorage(name, out storage) ? new McdfStorage(storage) : null;
        }

        /// <summary>
        /// Opens a stream of a storage.
        /// </summary>
        /// <returns>The stream, or null when there is none of that name</returns>
        public IStream OpenStream(IStorage storage, string name)
        {
            return storage == null ? null : storage.OpenStream(name);
        }

        /// <summary>
        /// Reads a whole stream from its start.
        /// </summary>
        public byte[] ReadStream(IStream stream)
        {
            STATSTG stat;
            stream.Stat(out stat, 1); // STATFLAG_NONAME
            byte[] data = new byte[stat.cbSize];
            stream.Seek(0, 0, IntPtr.Zero);

            IntPtr pNumRead = Marshal.AllocHGlobal(sizeof(int));
            try
            {
                stream.Read(data, data.Length, pNumRead);
                if (Marshal.ReadInt32(pNumRead) != data.Length)
                {
                    throw new EndOfStreamException();
                }
            }
            finally
            {
                Marshal.FreeHGlobal(pNumRead);
            }
            return data;
        }

        /// <summary>
        /// Releases a stream opened by <see cref="OpenStream"/>.
        /// </summary>
        public void CloseStream(IStream stream)
        {
            var disposable = stream as IDisposable;
            if (disposable != null)
            {
                disposable.Dispose();
            }
        }

        /// <summary>
        /// Releases a storage opened by <see cref="OpenChildStorage"/>. An OpenMcdf storage holds
        /// nothing of its own (the file is held by this object), so there is nothing to free.
        /// </summary>
        public void CloseStorage(IStorage storage)
        {
        }

        public void Dispose()
        {
            _root.Dispose();
        }

        private class McdfStorage : IStorage
        {
            private readonly Storage _storage;

            public McdfStorage(Storage storage)
            {
                _storage = storage;
            }

            public IStream OpenStream(string name)
            {
                CfbStream stream;
                return _storage.TryOpenStream(name, out stream) ? new ComStream(stream) : null;
            }
        }

        /// <summary>
        /// COM IStream over a .NET stream.
        /// </summary>
        private class ComStream : IStream, IDisposable
        {
            private readonly Stream _stream;

            public ComStream(Stream stream)
            {
                _stream = stream;
            }

            public void Read(byte[] pv, int cb, IntPtr pcbRead)
            {
                int total = 0, nRead;
                while (total < cb && (nRead = _stream.Read(pv, total, cb - total)) > 0)
                {
                    total += nRead;
                }
                if (pcbRead != IntPtr.Zero)
                {
                    Marshal.WriteInt32(pcbRead, total);
                }
            }

            public void Write(byte[] pv, int cb, IntPtr pcbWritten)
            {
                _stream.Write(pv, 0, cb);
                if (pcbWritten != IntPtr.Zero)
                {
                    Marshal.WriteInt32(pcbWritten, cb);
                }
            }

            public void Seek(long dlibMove, int dwOrigin, IntPtr plibNewPosition)
            {
                // STREAM_SEEK_SET/CUR/END have the values of SeekOrigin.
                long position = _stream.Seek(dlibMove, (SeekOrigin)dwOrigin);
                if (plibNewPosition != IntPtr.Zero)
                {
                    Marshal.WriteInt64(plibNewPosition, position);
                }
            }

            public void SetSize(long libNewSize)
            {
                _stream.SetLength(libNewSize);
            }

            public void Stat(out STATSTG pstatstg, int grfStatFlag)
            {
                pstatstg = new STATSTG { type = 2, cbSize = _stream.Length }; // STGTY_STREAM
            }

            public void Commit(int grfCommitFlags)
            {
                _stream.Flush();
            }

            public void CopyTo(IStream pstm, long cb, IntPtr pcbRead, IntPtr pcbWritten) { throw new NotSupportedException(); }
            public void Revert() { throw new NotSupportedException(); }
            public void LockRegion(long libOffset, long cb, int dwLockType) { throw new NotSupportedException(); }
            public void UnlockRegion(long libOffset, long cb, int dwLockType) { throw new NotSupportedException(); }
            public void Clone(out IStream ppstm) { throw new NotSupportedException(); }

            public void Dispose()
            {
                _stream.Dispose();
            }
        }
    }
}
