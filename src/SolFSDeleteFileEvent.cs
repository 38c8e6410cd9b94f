/*
 * Callback signature for deleting a file by name, with status reported through Result.
 */
namespace SolFS
{
	public delegate void SolFSDeleteFileEvent(SolFSStorage Sender, string FileName, ref int Result);
}
