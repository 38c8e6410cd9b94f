/*
 * Encryption modes for files or storages, with ecUnknown as -1.
 */
namespace SolFS
{
	public enum SolFSEncryption
	{
		ecCustom256 = 2,
		ecAES256_HMAC256 = 3,
		ecUnknown = -1,
		ecAES256_SHA256 = 1,
		ecNoEncryption = 0
	}
}
