/*
 * Callback signature that hashes buffer into hashBuffer and reports its status through Result.
 */
namespace SolFS
{
	public delegate void SolFSCalculateHashEvent(SolFSStorage Sender, byte[] buffer, byte[] hashBuffer, ref int Result);
}
