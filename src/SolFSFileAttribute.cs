/*
 * Bit-flag constants for file attributes. The values are powers of two so they combine with OR,
 * and attrAnyFile (-1) sets every bit.
 */
namespace SolFS
{
	public struct SolFSFileAttribute
	{
		public const int attrFile = 1;

		public const int attrDirectory = 2;

		public const int attrDataTree = 4;

		public const int attrCompressed = 8;

		public const int attrEncrypted = 16;

		public const int attrSymLink = 32;

		public const int attrSecret = 4096;

		public const int attrAnyFile = -1;
	}
}
