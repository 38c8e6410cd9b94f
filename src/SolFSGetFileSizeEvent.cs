/*
 * Callback signature that returns the size of a file handle through Size.
 */
namespace SolFS
{
	public delegate void SolFSGetFileSizeEvent(SolFSStorage Sender, uint FileHandle, ref ulong Size, ref int Result);
}
