/*
 * Flag constants for formatting a storage, currently only the fast-format bit.
 */
namespace SolFS
{
	public struct SolFSFormatFlag
	{
		public const int ffFastFormat = 1;
	}
}
