/*
 * Bit-flag constants that pick what a file search returns, combinable with OR.
 */
namespace SolFS
{
	public struct SolFSFindFileFlag
	{
		public const int ffNeedFullName = 1;

		public const int ffNeedFileTimes = 2;

		public const int ffNeedFileSize = 4;

		public const int ffEmulateFAT = 32768;
	}
}
