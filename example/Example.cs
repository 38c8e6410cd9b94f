/*
 * Opens or creates a storage, optionally overwrites one named file with UTF-8 text, then prints
 * that file.
 */
#:project ../src/SolFS.csproj
using System;
using System.IO;
using System.Text;
using SolFS;

// Usage: dotnet run example/Example.cs -- STORAGE NAME [TEXT]
SolFSStorage storage = new SolFSStorage { FileName = args[0] };
storage.Open(StorageOpenMode.somOpenAlways);
SolFSStream stream = new SolFSStream(storage, args[1]);
if (args.Length > 2)
{
	byte[] text = Encoding.UTF8.GetBytes(args[2]);
	stream.SetLength(0);
	stream.Write(text, 0, text.Length);
	// Rewind so the reader starts at the text just written.
	stream.Position = 0;
}
Console.WriteLine(new StreamReader(stream).ReadToEnd());
stream.Close();
storage.Close();
