using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;

namespace SolFS
{
	/// <summary>
	/// The storage engine. A storage is one file on disk, kept open and unshared until closed: a
	/// table of named files written with a BinaryWriter. An open file's contents stay in memory and
	/// are written back by a flush, the file's close or the storage's close. Each function returns 0
	/// or an error code, an index into s_Errors.
	/// </summary>
	internal static unsafe class Module1
	{
		private static readonly string[] s_Errors = { null, "The file does not exist", "The file already exists", "Access denied", "Sharing violation", "Invalid password", "The value is not supported", "Invalid argument", "The storage file could not be read or written" };

		private sealed class Fail : Exception
		{
			public int Code;

			public Fail(int code)
			{
				Code = code;
			}
		}

		private sealed class Storage
		{
			public FileStream File;
			public Dictionary<string, Entry> Files = new Dictionary<string, Entry>();
		}

		private sealed class Entry
		{
			public int Encryption;
			public int Compression;
			public int Level;
			public byte[] Raw;
			public MemoryStream Data;
			public List<Handle> Open = new List<Handle>();
		}

		private sealed class Handle
		{
			public Storage Storage;
			public Entry Entry;
			public long Position;
			public bool Read;
			public bool Write;
			public bool DenyRead;
			public bool DenyWrite;
		}

		public static void hm(int result)
		{
			if (result != 0)
			{
				throw new IOException(s_Errors[result]);
			}
		}

		public static byte* malloc(int size)
		{
			return (byte*)NativeMemory.Alloc((nuint)size);
		}

		public static void free(byte* buffer)
		{
			NativeMemory.Free(buffer);
		}

		public static int StorageOpen(string fileName, int openMode, void** storage)
		{
			return Run(() =>
			{
				if (openMode == (int)StorageOpenMode.somCreateNew && File.Exists(fileName))
				{
					throw new Fail(2);
				}
				if (openMode == (int)StorageOpenMode.somOpenExisting && !File.Exists(fileName))
				{
					throw new Fail(1);
				}
				// somCreateNew..somOpenAlways are FileMode.CreateNew..OpenOrCreate less one.
				Storage opened = new Storage { File = new FileStream(fileName, (FileMode)(openMode + 1), FileAccess.ReadWrite, FileShare.None) };
				BinaryReader reader = new BinaryReader(opened.File);
				for (int count = opened.File.Length > 0 ? reader.ReadInt32() : 0; count > 0; count--)
				{
					string name = reader.ReadString();
					opened.Files[name] = new Entry { Encryption = reader.ReadInt32(), Compression = reader.ReadInt32(), Level = reader.ReadInt32(), Raw = reader.ReadBytes(reader.ReadInt32()) };
				}
				*storage = GCHandle.ToIntPtr(GCHandle.Alloc(opened)).ToPointer();
			});
		}

		public static int StorageClose(void* storage)
		{
			return Run(() =>
			{
				Storage closed = Get<Storage>(storage);
				Save(closed);
				closed.File.Dispose();
				GCHandle.FromIntPtr((IntPtr)storage).Free();
			});
		}

		public static int StorageCreateFile(void* storage, string fileName, bool create, bool openExisting, bool overwrite, bool readEnabled, bool writeEnabled, bool shareDenyRead, bool shareDenyWrite, string password, uint encryption, SolFSCompression compression, uint compressionLevel, void** file)
		{
			return Run(() =>
			{
				Storage opened = Get<Storage>(storage);
				opened.Files.TryGetValue(fileName, out Entry entry);
				if (entry == null ? !create : !openExisting && !overwrite)
				{
					throw new Fail(entry == null ? 1 : 2);
				}
				if (entry == null || !openExisting)
				{
					entry ??= opened.Files[fileName] = new Entry();
					entry.Encryption = (int)encryption;
					entry.Compression = (int)compression;
					entry.Level = (int)compressionLevel;
					entry.Data = new MemoryStream();
				}
				else if (entry.Data == null)
				{
					byte[] plain = entry.Raw;
					entry.Data = new MemoryStream();
					entry.Data.Write(plain);
				}
				Handle handle = new Handle { Storage = opened, Entry = entry, Read = readEnabled, Write = writeEnabled, DenyRead = shareDenyRead, DenyWrite = shareDenyWrite };
				entry.Open.Add(handle);
				*file = GCHandle.ToIntPtr(GCHandle.Alloc(handle)).ToPointer();
			});
		}

		public static int StorageReadFile(void* file, byte* buffer, uint count, uint* read)
		{
			return Run(() =>
			{
				Handle handle = Get<Handle>(file);
				if (!handle.Read)
				{
					throw new Fail(3);
				}
				handle.Entry.Data.Position = handle.Position;
				*read = (uint)handle.Entry.Data.Read(new Span<byte>(buffer, (int)count));
				handle.Position += *read;
			});
		}

		public static int StorageWriteFile(void* file, byte* buffer, uint count)
		{
			return Run(() =>
			{
				Handle handle = Get<Handle>(file);
				if (!handle.Write)
				{
					throw new Fail(3);
				}
				handle.Entry.Data.Position = handle.Position;
				handle.Entry.Data.Write(new ReadOnlySpan<byte>(buffer, (int)count));
				handle.Position += count;
			});
		}

		public static int StorageSeekFileLong(void* file, long offset, ushort origin, long* position)
		{
			return Run(() =>
			{
				Handle handle = Get<Handle>(file);
				long target = offset + (origin == (ushort)SeekOrigin.Begin ? 0 : origin == (ushort)SeekOrigin.Current ? handle.Position : handle.Entry.Data.Length);
				if (target < 0)
				{
					throw new Fail(7);
				}
				*position = handle.Position = target;
			});
		}

		public static int StorageGetFileSizeLong(void* file, ulong* size)
		{
			return Run(() =>
			{
				*size = (ulong)Get<Handle>(file).Entry.Data.Length;
			});
		}

		public static int StorageSetFileSizeLong(void* file, ulong size)
		{
			return Run(() =>
			{
				Handle handle = Get<Handle>(file);
				if (!handle.Write)
				{
					throw new Fail(3);
				}
				handle.Entry.Data.SetLength((long)size);
			});
		}

		public static int StorageFlushFile(void* file)
		{
			return Run(() =>
			{
				Save(Get<Handle>(file).Storage);
			});
		}

		public static int StorageCloseFile(void* file)
		{
			return Run(() =>
			{
				Handle handle = Get<Handle>(file);
				Save(handle.Storage);
				handle.Entry.Open.Remove(handle);
				GCHandle.FromIntPtr((IntPtr)file).Free();
			});
		}

		private static T Get<T>(void* handle)
		{
			return (T)GCHandle.FromIntPtr((IntPtr)handle).Target;
		}

		private static int Run(Action action)
		{
			try
			{
				action();
				return 0;
			}
			catch (Fail fail)
			{
				return fail.Code;
			}
			catch (IOException)
			{
				return 8;
			}
		}

		private static void Save(Storage storage)
		{
			storage.File.SetLength(0);
			BinaryWriter writer = new BinaryWriter(storage.File);
			writer.Write(storage.Files.Count);
			foreach (KeyValuePair<string, Entry> pair in storage.Files)
			{
				Entry entry = pair.Value;
				entry.Raw = entry.Data != null ? entry.Data.ToArray() : entry.Raw;
				writer.Write(pair.Key);
				writer.Write(entry.Encryption);
				writer.Write(entry.Compression);
				writer.Write(entry.Level);
				writer.Write(entry.Raw.Length);
				writer.Write(entry.Raw);
			}
			writer.Flush();
		}
	}
}
