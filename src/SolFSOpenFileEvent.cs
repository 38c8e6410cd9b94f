/*
 * Callback signature for opening a named file and returning its handle and read-only state.
 */
using System.Runtime.InteropServices;

namespace SolFS
{
	public delegate void SolFSOpenFileEvent(SolFSStorage Sender, string FileName, ref uint FileHandle, ref bool ReadOnly, [MarshalAs(UnmanagedType.U1)] bool IsJournalFile, ref int Result);
}
