/*
 * Callback signature that sets the size of a file handle to NewSize.
 */
namespace SolFS
{
	public delegate void SolFSSetFileSizeEvent(SolFSStorage Sender, uint FileHandle, ulong NewSize, ref int Result);
}
