/*
 * xUnit tests that drive SolFSStream and SolFSStorage against a fresh temporary storage file per
 * test, deleted in Dispose. Helpers open the storage and open or create a.txt, either unencrypted
 * with a given password and access flags, or with password secret and a chosen encryption and
 * compression. Several tests then read the raw storage bytes to check how the data was stored.
 */
using System;
using System.IO;
using System.Text;
using SolFS;
using Xunit;

public class StreamTests : IDisposable
{
	/// <summary>
	/// A new GUID name per test instance keeps tests from sharing a storage file.
	/// </summary>
	private readonly string m_Path = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".sfs");

	public void Dispose()
	{
		File.Delete(m_Path);
	}

	private SolFSStorage Open(StorageOpenMode openMode = StorageOpenMode.somOpenAlways)
	{
		SolFSStorage storage = new SolFSStorage { FileName = m_Path };
		storage.Open(openMode);
		return storage;
	}

	private static SolFSStream Stream(SolFSStorage storage, bool createNew, string password = "", bool readEnabled = true, bool writeEnabled = true)
	{
		return new SolFSStream(storage, "a.txt", createNew, readEnabled, writeEnabled, false, false, password, SolFSEncryption.ecNoEncryption, 0);
	}

	private static string ReadAll(SolFSStream stream)
	{
		return new StreamReader(stream).ReadToEnd();
	}

	private static void Write(SolFSStream stream, string text)
	{
		stream.Write(Encoding.UTF8.GetBytes(text));
	}

	private string StorageText()
	{
		// Latin-1 maps each byte to one char, so byte patterns can be searched as text.
		return Encoding.Latin1.GetString(File.ReadAllBytes(m_Path));
	}

	private static SolFSStream Create(SolFSStorage storage, SolFSEncryption encryption, SolFSCompression compression)
	{
		return new SolFSStream(storage, "a.txt", true, true, true, false, false, "secret", encryption, 0, compression, 0, 16);
	}

	[Fact]
	public void OpenModesBehaveAsNamed()
	{
		// No storage file exists yet, so opening an existing one fails.
		Assert.Throws<IOException>(() => Open(StorageOpenMode.somOpenExisting));
		SolFSStorage storage = Open(StorageOpenMode.somCreateNew);
		Assert.True(storage.Active);
		Stream(storage, true).Close();
		storage.Close();
		Assert.False(storage.Active);
		Assert.True(storage.Closed);
		// The storage file now exists, so somCreateNew fails.
		Assert.Throws<IOException>(() => Open(StorageOpenMode.somCreateNew));
		storage = Open(StorageOpenMode.somCreateAlways);
		// somCreateAlways truncated the storage, so a.txt is gone and opening it without creating
		// fails.
		Assert.Throws<IOException>(() => Stream(storage, false));
		storage.Close();
	}

	[Fact]
	public void SeekPositionLengthAndFlushWork()
	{
		SolFSStorage storage = Open();
		SolFSStream stream = Stream(storage, true);
		// An empty write leaves the position at 0.
		Write(stream, "");
		Write(stream, "0123456789");
		// After 10 bytes: 10 - 6 = 4, then 4 + 2 = 6.
		Assert.Equal(4, stream.Seek(-6, SeekOrigin.End));
		Assert.Equal(6, stream.Seek(2, SeekOrigin.Current));
		stream.Position = 1;
		Assert.Equal('1', stream.ReadByte());
		Assert.Equal(2, stream.Position);
		// Shrinking to 3 and then growing to 5 pads with zeros.
		stream.SetLength(3);
		stream.SetLength(5);
		Assert.Equal(5, stream.Length);
		stream.Position = 0;
		Assert.Equal("012\0\0", ReadAll(stream));
		// A negative target is refused.
		Assert.Throws<IOException>(() => stream.Seek(-1, SeekOrigin.Begin));
		long before = new FileInfo(m_Path).Length;
		Write(stream, new string('x', 100));
		stream.Flush();
		// Without compression the 100 bytes add at least 100 to the storage file once the flush
		// rewrites it.
		Assert.True(new FileInfo(m_Path).Length >= before + 100);
	}

	[Fact]
	public void TwoArgumentConstructorUsesTheStorageSettings()
	{
		SolFSStorage storage = Open();
		storage.FilesPassword = "pw";
		storage.FilesEncryption = SolFSEncryption.ecAES256_SHA256;
		storage.Compression = SolFSCompression.crZLib;
		storage.CompressionLevel = 9;
		SolFSStream stream = new SolFSStream(storage, "a.txt");
		Write(stream, new string('k', 500));
		stream.Close();
		Assert.Equal(new string('k', 500), ReadAll(new SolFSStream(storage, "a.txt")));
		storage.Close();
		// Encryption hides the text, and zlib at level 9 shrinks 500 copies of one letter to well
		// under 200 bytes of storage.
		Assert.DoesNotContain("kkk", StorageText(), StringComparison.Ordinal);
		Assert.True(new FileInfo(m_Path).Length < 200);
	}

	[Fact]
	public void SharingDeniesOtherOpens()
	{
		SolFSStorage storage = Open();
		SolFSStream first = new SolFSStream(storage, "a.txt");
		// While first is open, another open of a.txt is refused.
		Assert.Throws<IOException>(() => Stream(storage, false));
		first.Close();
		// Two of these opens coexist, but the two-argument constructor then fails.
		Stream(storage, false);
		Stream(storage, false);
		Assert.Throws<IOException>(() => new SolFSStream(storage, "a.txt"));
	}

	[Fact]
	public void UnsupportedValuesAreRefused()
	{
		SolFSStorage storage = Open();
		// ecCustom256 is refused with the engine's Value not supported message.
		Assert.Contains("not supported", Assert.Throws<IOException>(() => Create(storage, SolFSEncryption.ecCustom256, SolFSCompression.crNoCompression)).Message);
		Assert.Throws<IOException>(() => Create(storage, SolFSEncryption.ecNoEncryption, SolFSCompression.crUnknown));
	}

	[Fact]
	public void DisabledReadAndWriteAreRefused()
	{
		SolFSStorage storage = Open();
		SolFSStream stream = Stream(storage, true, "", false);
		Assert.False(stream.CanRead);
		// Without read access the engine returns code 3, Access denied.
		Assert.Throws<IOException>(() => stream.ReadByte());
		stream.Close();
		stream = Stream(storage, false, "", true, false);
		Assert.False(stream.CanWrite);
		Assert.Throws<IOException>(() => stream.WriteByte(1));
		Assert.Throws<IOException>(() => stream.SetLength(0));
	}

	[Fact]
	public void ClosingTwiceAndAfterStorageClose()
	{
		SolFSStorage storage = Open();
		SolFSStream stream = Stream(storage, true);
		Write(stream, "saved");
		// Closing the storage saves the data still open in the stream.
		storage.Close();
		stream.Close();
		// A second Close does not throw, but the stream is unusable afterwards.
		stream.Close();
		Assert.Throws<ObjectDisposedException>(() => stream.Position);
		storage = Open();
		Assert.Equal("saved", ReadAll(Stream(storage, false)));
	}

	[Theory]
	[InlineData(SolFSEncryption.ecAES256_SHA256, SolFSCompression.crNoCompression)]
	[InlineData(SolFSEncryption.ecAES256_HMAC256, SolFSCompression.crZLib)]
	[InlineData(SolFSEncryption.ecNoEncryption, SolFSCompression.crRLE)]
	[InlineData(SolFSEncryption.ecNoEncryption, SolFSCompression.crNoCompression)]
	public void FilesAreStoredAsTheirSettingsSay(SolFSEncryption encryption, SolFSCompression compression)
	{
		string text = "plain text " + new string('z', 300);
		SolFSStorage storage = Open();
		SolFSStream stream = Create(storage, encryption, compression);
		Write(stream, text);
		stream.Close();
		storage.Close();
		// Only the plain, uncompressed case leaves the text readable in the storage file.
		Assert.Equal(encryption == SolFSEncryption.ecNoEncryption && compression == SolFSCompression.crNoCompression, StorageText().Contains("plain text", StringComparison.Ordinal));
		// Compression shrinks the 311-byte text: RLE turns its 11 single-byte runs into 22 bytes
		// and the 300 z's into runs of 255 and 45 in 4 bytes; without compression, the table
		// header and any 28 bytes of nonce and tag make the file larger.
		Assert.Equal(compression == SolFSCompression.crNoCompression, new FileInfo(m_Path).Length > text.Length);
		storage = Open();
		if (encryption != SolFSEncryption.ecNoEncryption)
		{
			// After reopening, the file is decrypted on this first open, so a wrong password fails
			// the AES-GCM tag check.
			Assert.Throws<IOException>(() => Stream(storage, false, "wrong"));
		}
		Assert.Equal(text, ReadAll(Stream(storage, false, "secret")));
	}

	[Fact]
	public void WrongPasswordIsRefused()
	{
		SolFSStorage storage = Open();
		// The stream stays open, so the next open checks the password by comparing derived keys
		// rather than by decrypting.
		Create(storage, SolFSEncryption.ecAES256_HMAC256, SolFSCompression.crNoCompression);
		Assert.Throws<IOException>(() => Stream(storage, false, "wrong"));
	}
}
