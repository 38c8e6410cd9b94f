/*
 * Callback signature that decompresses inData into outData and returns the size produced.
 */
namespace SolFS
{
	public delegate void SolFSDecompressDataEvent(SolFSStorage Sender, byte[] inData, byte[] outData, ref int OutSize, ref int Result);
}
