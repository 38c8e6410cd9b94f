/*
 * Callback signature for creating a named file and returning its handle, with overwrite and
 * journal flags.
 */
using System.Runtime.InteropServices;

namespace SolFS
{
	public delegate void SolFSCreateFileEvent(SolFSStorage Sender, string FileName, ref uint FileHandle, [MarshalAs(UnmanagedType.U1)] bool Overwrite, [MarshalAs(UnmanagedType.U1)] bool IsJournalFile, ref int Result);
}
