/*
 * Callback signature that moves a file handle's position by Offset from Origin.
 */
namespace SolFS
{
	public delegate void SolFSSeekFileEvent(SolFSStorage Sender, uint FileHandle, long Offset, ushort Origin, ref int Result);
}
