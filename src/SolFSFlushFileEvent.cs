/*
 * Callback signature for flushing a file handle, with status reported through Result.
 */
namespace SolFS
{
	public delegate void SolFSFlushFileEvent(SolFSStorage Sender, uint FileHandle, ref int Result);
}
