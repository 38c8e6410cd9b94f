/*
 * Callback signature for closing a file handle, with status reported through Result.
 */
namespace SolFS
{
	public delegate void SolFSCloseFileEvent(SolFSStorage Sender, ref uint FileHandle, ref int Result);
}
