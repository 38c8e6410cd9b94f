/*
 * Adapts a file inside a SolFS storage to System.IO.Stream by forwarding each operation to native
 * StorageEngine calls on an unmanaged file handle. The constructors either open or create the file
 * through InternalCreate, or wrap a handle that was obtained elsewhere. Reads and writes pass
 * through a single unmanaged staging buffer that grows to the largest request seen. The tracked
 * position is advanced by each transfer or replaced by the engine's result on Seek. Members that
 * touch the file check m_Closed first and throw ObjectDisposedException once Close has run.
 */
using System;
using System.Runtime.InteropServices;

namespace SolFS
{
	public partial class SolFSStream : System.IO.Stream
	{
		/// <summary>
		/// Owning storage; Close checks whether it is still open and active before issuing the
		/// native close, then clears this field.
		/// </summary>
		private SolFSStorage m_Storage;

		private bool m_CanRead;

		private bool m_CanWrite;

		private bool m_Closed;

		/// <summary>
		/// Cached position. Read and Write advance it by the bytes transferred, and Seek replaces
		/// it with the absolute position the engine returns.
		/// </summary>
		private long m_Position;

		/// <summary>
		/// Native file handle passed to every StorageEngine call; it is set to null by Close.
		/// </summary>
		private unsafe void* m_Stream;

		/// <summary>
		/// Capacity in bytes of m_Buffer, which is allocated and freed with StorageEngine.malloc
		/// and free.
		/// </summary>
		private int m_BufferSize;

		private unsafe byte* m_Buffer;

		/// <summary>
		/// When createNew is true the file is created with overwrite, otherwise an existing file is
		/// opened; compression comes from the storage, with 16 pages per cluster.
		/// </summary>
		public SolFSStream(SolFSStorage storage, string fileName, [MarshalAs(UnmanagedType.U1)] bool createNew, [MarshalAs(UnmanagedType.U1)] bool readEnabled, [MarshalAs(UnmanagedType.U1)] bool writeEnabled, [MarshalAs(UnmanagedType.U1)] bool shareDenyRead, [MarshalAs(UnmanagedType.U1)] bool shareDenyWrite, string password, SolFSEncryption encryption, int reseved)
		{
			InternalCreate(storage, fileName, createNew, !createNew, createNew, readEnabled, writeEnabled, shareDenyRead, shareDenyWrite, password, (uint)encryption, reseved, storage.Compression, (uint)storage.CompressionLevel, 16);
		}

		public SolFSStream(SolFSStorage storage, string fileName, [MarshalAs(UnmanagedType.U1)] bool createNew, [MarshalAs(UnmanagedType.U1)] bool readEnabled, [MarshalAs(UnmanagedType.U1)] bool writeEnabled, [MarshalAs(UnmanagedType.U1)] bool shareDenyRead, [MarshalAs(UnmanagedType.U1)] bool shareDenyWrite, string password, SolFSEncryption encryption, int reseved, SolFSCompression compression, int compressionLevel, short pagesPerCluster)
		{
			InternalCreate(storage, fileName, createNew, !createNew, createNew, readEnabled, writeEnabled, shareDenyRead, shareDenyWrite, password, (uint)encryption, reseved, compression, (uint)compressionLevel, (ushort)pagesPerCluster);
		}

		/// <summary>
		/// Opens the file if it exists or creates it, with read and write enabled, both share-deny
		/// flags set, and the password, encryption and compression taken from the storage.
		/// </summary>
		public SolFSStream(SolFSStorage storage, string fileName)
		{
			InternalCreate(storage, fileName, true, true, true, true, true, true, true, storage.FilesPassword, (uint)storage.FilesEncryption, 0, storage.Compression, (uint)storage.CompressionLevel, 16);
		}

		/// <summary>
		/// Wraps a native handle that is already open; read and write are both reported as allowed,
		/// and the position starts at 0 whatever the handle's real offset is.
		/// </summary>
		public unsafe SolFSStream(SolFSStorage storage, void* stream)
		{
			m_Storage = storage;
			m_Closed = false;
			m_Position = 0L;
			m_CanRead = true;
			m_CanWrite = true;
			m_Stream = stream;
		}

		public unsafe override void SetLength(long value)
		{
			CheckClosed();
			StorageEngine.CheckResult(StorageEngine.StorageSetFileSizeLong(m_Stream, (ulong)value));
		}

		public unsafe override void Flush()
		{
			CheckClosed();
			StorageEngine.CheckResult(StorageEngine.StorageFlushFile(m_Stream));
		}

		public unsafe override void Close()
		{
			// A second call does nothing because m_Closed is already set.
			if (!m_Closed)
			{
				if (m_Storage != null)
				{
					// The native close runs only while the storage is open and active; otherwise
					// the handle is just dropped.
					if (!m_Storage.Closed && m_Storage.Active)
					{
						StorageEngine.CheckResult(StorageEngine.StorageCloseFile(m_Stream));
					}
				}
				m_Storage = null;
				m_Stream = null;
				// The staging buffer is freed whether or not the native close ran.
				if (m_Buffer != null)
				{
					StorageEngine.free(m_Buffer);
					m_Buffer = null;
				}
				m_Closed = true;
			}
		}

		public override bool CanRead
		{
			[return: MarshalAs(UnmanagedType.U1)]
			get
			{
				CheckClosed();
				return m_CanRead;
			}
		}

		public override bool CanSeek
		{
			[return: MarshalAs(UnmanagedType.U1)]
			get
			{
				CheckClosed();
				return true;
			}
		}

		public override bool CanWrite
		{
			[return: MarshalAs(UnmanagedType.U1)]
			get
			{
				CheckClosed();
				return m_CanWrite;
			}
		}

		public override long Position
		{
			get
			{
				CheckClosed();
				return m_Position;
			}
			set
			{
				// Routed through Seek so the cached position is whatever the engine reports.
				Seek(value, System.IO.SeekOrigin.Begin);
			}
		}

		public unsafe override long Length
		{
			get
			{
				CheckClosed();
				ulong size;
				// The engine is queried on every call instead of caching, so the value reflects
				// this stream's own writes.
				StorageEngine.CheckResult(StorageEngine.StorageGetFileSizeLong(m_Stream, &size));
				return (long)size;
			}
		}

		public unsafe override int Read(byte[] buffer, int offset, int count)
		{
			CheckClosed();
			GrowBuffer(count);
			uint read;
			StorageEngine.CheckResult(StorageEngine.StorageReadFile(m_Stream, m_Buffer, (uint)count, &read));
			// Only the bytes actually read are copied: with count 100 and 30 bytes left, 30 are
			// copied and 30 is returned.
			Marshal.Copy((IntPtr)m_Buffer, buffer, offset, (int)read);
			m_Position += read;
			return (int)read;
		}

		public unsafe override void Write(byte[] buffer, int offset, int count)
		{
			CheckClosed();
			GrowBuffer(count);
			// The caller's bytes are copied into unmanaged memory first, since the engine only
			// takes the native buffer.
			Marshal.Copy(buffer, offset, (IntPtr)m_Buffer, count);
			StorageEngine.CheckResult(StorageEngine.StorageWriteFile(m_Stream, m_Buffer, (uint)count));
			m_Position += count;
		}

		public unsafe override long Seek(long offset, System.IO.SeekOrigin origin)
		{
			CheckClosed();
			long position;
			// SeekOrigin's Begin, Current and End map to 0, 1 and 2 and are passed as ushort.
			StorageEngine.CheckResult(StorageEngine.StorageSeekFileLong(m_Stream, offset, (ushort)origin, &position));
			m_Position = position;
			return position;
		}

		private unsafe void GrowBuffer(int count)
		{
			// Reallocates only for a larger request or when nothing is allocated yet, and old
			// contents are not kept. For example, Write(100) allocates 100 bytes, Read(50) reuses
			// them, and Write(200) replaces them with 200.
			if (count > m_BufferSize || m_Buffer == null)
			{
				StorageEngine.free(m_Buffer);
				m_Buffer = StorageEngine.malloc(count);
				m_BufferSize = count;
			}
		}

		private unsafe void InternalCreate(SolFSStorage storage, string fileName, bool create, bool openExisting, bool overwrite, bool readEnabled, bool writeEnabled, bool shareDenyRead, bool shareDenyWrite, string password, uint encryption, int reseved, SolFSCompression compression, uint compressionLevel, ushort pagesPerCluster)
		{
			void* stream;
			// If CheckResult throws here, no field has been assigned yet.
			StorageEngine.CheckResult(StorageEngine.StorageCreateFile(storage.m_Handle, fileName, create, openExisting, overwrite, readEnabled, writeEnabled, shareDenyRead, shareDenyWrite, password, encryption, compression, compressionLevel, &stream));
			m_Storage = storage;
			m_Stream = stream;
			m_CanRead = readEnabled;
			m_CanWrite = writeEnabled;
		}

		private void CheckClosed()
		{
			if (m_Closed)
			{
				throw new ObjectDisposedException(GetType().Name);
			}
		}

		public void ip()
		{
			GC.SuppressFinalize(this);
			Dispose(false);
		}
	}
}
