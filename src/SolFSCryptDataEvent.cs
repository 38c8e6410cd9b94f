/*
 * Callback signature that encrypts or decrypts data with a key, per object and page.
 */
namespace SolFS
{
	public delegate void SolFSCryptDataEvent(SolFSStorage Sender, byte[] key, byte[] data, uint ObjectID, uint PageIndex, ref int Result);
}
