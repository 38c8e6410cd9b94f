/*
 * Callback signature that compresses inData into outData at a level, returning OutSize.
 */
namespace SolFS
{
	public delegate void SolFSCompressDataEvent(SolFSStorage Sender, byte[] inData, byte[] outData, ref int OutSize, uint CompressionLevel, ref int Result);
}
