/*
 * Wraps an engine storage handle: Open stores the handle the engine returns, Close passes it back
 * and clears it, and the other properties only hold settings.
 */
namespace SolFS
{
	/// <summary>
	/// One file on disk that holds many named files. Nothing raises the event delegate types.
	/// </summary>
	public class SolFSStorage
	{
		internal unsafe void* m_Handle;

		public string FileName { get; set; }

		public SolFSCompression Compression { get; set; }

		public int CompressionLevel { get; set; }

		public string FilesPassword { get; set; } = "";

		public SolFSEncryption FilesEncryption { get; set; }

		public unsafe bool Active
		{
			get
			{
				return m_Handle != null;
			}
		}

		public bool Closed { get; private set; }

		public unsafe void Open(StorageOpenMode openMode)
		{
			void* handle;
			StorageEngine.CheckResult(StorageEngine.StorageOpen(FileName, (int)openMode, &handle));
			m_Handle = handle;
			Closed = false;
		}

		public unsafe void Close()
		{
			// A second Close, or one without Open, skips the engine and only sets Closed.
			if (m_Handle != null)
			{
				StorageEngine.CheckResult(StorageEngine.StorageClose(m_Handle));
				m_Handle = null;
			}
			Closed = true;
		}
	}
}
