/*
 * Callback signature that reads Count bytes from a file handle into buffer.
 */
namespace SolFS
{
	public delegate void SolFSReadFileEvent(SolFSStorage Sender, uint FileHandle, byte[] buffer, uint Count, ref int Result);
}
