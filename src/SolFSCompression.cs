/*
 * Compression methods a storage or file can use, with crUnknown as -1.
 */
namespace SolFS
{
	public enum SolFSCompression
	{
		crUnknown = -1,
		crRLE = 4,
		crZLib = 3,
		crCustom = 2,
		crDefault = 1,
		crNoCompression = 0
	}
}
