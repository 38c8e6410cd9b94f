using System;
using System.IO;
using System.Text;
using SolFS;
using Xunit;

public class StreamTests : IDisposable
{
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

	private static SolFSStream Stream(SolFSStorage storage, bool createNew, bool readEnabled = true, bool writeEnabled = true)
	{
		return new SolFSStream(storage, "a.txt", createNew, readEnabled, writeEnabled, false, false, "", SolFSEncryption.ecNoEncryption, 0);
	}

	private static string ReadAll(SolFSStream stream)
	{
		return new StreamReader(stream).ReadToEnd();
	}

	private static void Write(SolFSStream stream, string text)
	{
		byte[] bytes = Encoding.UTF8.GetBytes(text);
		stream.Write(bytes, 0, bytes.Length);
	}

	[Fact]
	public void OpenModesBehaveAsNamed()
	{
		Assert.Throws<IOException>(() => Open(StorageOpenMode.somOpenExisting));
		SolFSStorage storage = Open(StorageOpenMode.somCreateNew);
		Assert.True(storage.Active);
		Stream(storage, true).Close();
		storage.Close();
		Assert.False(storage.Active);
		Assert.True(storage.Closed);
		Assert.Throws<IOException>(() => Open(StorageOpenMode.somCreateNew));
		storage = Open(StorageOpenMode.somCreateAlways);
		Assert.Throws<IOException>(() => Stream(storage, false));
		storage.Close();
	}

	[Fact]
	public void WrittenFileReadsBackAfterReopen()
	{
		SolFSStorage storage = Open();
		Assert.Throws<IOException>(() => Stream(storage, false));
		SolFSStream stream = Stream(storage, true);
		Write(stream, "hello world");
		stream.Close();
		storage.Close();
		storage = Open(StorageOpenMode.somOpenExisting);
		Assert.Equal("hello world", ReadAll(Stream(storage, false)));
	}

	[Fact]
	public void SeekPositionLengthAndFlushWork()
	{
		SolFSStorage storage = Open();
		SolFSStream stream = Stream(storage, true);
		Write(stream, "0123456789");
		Assert.Equal(4, stream.Seek(-6, SeekOrigin.End));
		Assert.Equal(6, stream.Seek(2, SeekOrigin.Current));
		stream.Position = 1;
		Assert.Equal('1', stream.ReadByte());
		Assert.Equal(2, stream.Position);
		stream.SetLength(3);
		stream.SetLength(5);
		Assert.Equal(5, stream.Length);
		stream.Position = 0;
		Assert.Equal("012\0\0", ReadAll(stream));
		Assert.Throws<IOException>(() => stream.Seek(-1, SeekOrigin.Begin));
		long before = new FileInfo(m_Path).Length;
		Write(stream, new string('x', 100));
		stream.Flush();
		Assert.True(new FileInfo(m_Path).Length >= before + 100);
	}

	[Fact]
	public void TwoArgumentConstructorOpensOrCreates()
	{
		SolFSStorage storage = Open();
		SolFSStream stream = new SolFSStream(storage, "a.txt");
		Write(stream, "kept");
		stream.Close();
		Assert.Equal("kept", ReadAll(new SolFSStream(storage, "a.txt")));
	}

	[Fact]
	public void DisabledReadAndWriteAreRefused()
	{
		SolFSStorage storage = Open();
		SolFSStream stream = Stream(storage, true, false, true);
		Assert.False(stream.CanRead);
		Assert.Throws<IOException>(() => stream.ReadByte());
		stream.Close();
		stream = Stream(storage, false, true, false);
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
		storage.Close();
		stream.Close();
		stream.Close();
		Assert.Throws<ObjectDisposedException>(() => stream.Position);
		storage = Open();
		Assert.Equal("saved", ReadAll(Stream(storage, false)));
	}
}
