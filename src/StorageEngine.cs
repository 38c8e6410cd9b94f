/*
 * Implements the storage API as static functions over opaque pointers, each a GCHandle to either a
 * Storage table or a per-open Handle, with every call run through Run so failures become codes.
 * StorageOpen loads the table with each file's bytes still encoded. StorageCreateFile decodes a
 * file on its first open, and Save re-encodes every decoded file and rewrites the whole table on
 * each flush, file close and storage close. Handles on one file share its MemoryStream but keep
 * their own positions.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;

namespace SolFS
{
	/// <summary>
	/// The storage engine. A storage is one file, kept open and unshared until closed: a BinaryWriter
	/// table of named files, each compressed, then encrypted with AES-256-GCM, as it asks. Open files
	/// stay in memory and are written back by a flush or a close. Each function returns 0 or an error
	/// code, an index into s_Errors.
	/// </summary>
	internal static unsafe class StorageEngine
	{
		/// <summary>
		/// Index 0 stands for success, so CheckResult never looks it up; Fail and Run supply the
		/// other indices.
		/// </summary>
		private static readonly string[] s_Errors = { null, "No such file", "The file exists", "Access denied", "Sharing violation", "Wrong password", "Value not supported", "Invalid argument", "Storage file I/O error" };

		private sealed class Fail(int code) : Exception
		{
			public int Code = code;
		}

		/// <summary>
		/// Keys are file names; the FileStream is kept so Save can rewrite it in place.
		/// </summary>
		private sealed class Storage : Dictionary<string, Entry>
		{
			public FileStream File;
		}

		/// <summary>
		/// Raw holds the bytes as stored; Data, the plain bytes, stays null until the file is first
		/// opened, which is also when Key is derived.
		/// </summary>
		private sealed class Entry
		{
			public int Encryption, Compression, Level;
			public byte[] Raw, Key;
			public MemoryStream Data;
			public List<Handle> Open = new List<Handle>();
		}

		/// <summary>
		/// One open of a file: its own position plus the access and deny flags that later opens are
		/// checked against.
		/// </summary>
		private sealed class Handle
		{
			public Storage Storage;
			public Entry Entry;
			public long Position;
			public bool Read, Write, DenyRead, DenyWrite;
		}

		public static void CheckResult(int result)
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
				// somCreateNew..somOpenAlways are FileMode.CreateNew..OpenOrCreate less one.
				Storage opened = new Storage { File = new FileStream(fileName, (FileMode)(openMode + 1), FileAccess.ReadWrite, FileShare.None) };
				BinaryReader reader = new BinaryReader(opened.File);
				// An empty file, such as one just created, holds no count and yields an empty
				// table.
				for (int count = opened.File.Length > 0 ? reader.ReadInt32() : 0; count > 0; count--)
				{
					string name = reader.ReadString();
					opened[name] = new Entry { Encryption = reader.ReadInt32(), Compression = reader.ReadInt32(), Level = reader.ReadInt32(), Raw = reader.ReadBytes(reader.ReadInt32()) };
				}
				*storage = GCHandle.ToIntPtr(GCHandle.Alloc(opened)).ToPointer();
			});
		}

		public static int StorageClose(void* storage)
		{
			return Run(() =>
			{
				Storage closed = Get<Storage>(storage);
				// Saving before disposing the stream keeps the data of still-open files; the
				// GCHandle is freed last so the table stays reachable until then.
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
				opened.TryGetValue(fileName, out Entry entry);
				// A missing file needs create (else code 1, No such file); an existing one needs
				// openExisting or overwrite (else code 2).
				if (entry == null ? !create : !openExisting && !overwrite)
				{
					throw new Fail(entry == null ? 1 : 2);
				}
				// Code 4 when this open wants access that another open denies, or denies access
				// that another open holds; for example, a reader meets an open with DenyRead.
				if (entry != null && entry.Open.Any(other => readEnabled && other.DenyRead || writeEnabled && other.DenyWrite || shareDenyRead && other.Read || shareDenyWrite && other.Write))
				{
					throw new Fail(4);
				}
				// New files and overwrites take fresh settings and empty data; an existing entry
				// object is reused, so handles already open on it see the emptied Data.
				if (entry == null || !openExisting)
				{
					// Only encryption codes 0, 1 and 3, compression values from 0 to crRLE other
					// than crCustom, and levels up to 9 pass; anything else is code 6.
					if (encryption is not (0 or 1 or 3) || compression is < 0 or SolFSCompression.crCustom or > SolFSCompression.crRLE || compressionLevel > 9)
					{
						throw new Fail(6);
					}
					entry ??= opened[fileName] = new Entry();
					entry.Encryption = (int)encryption;
					entry.Compression = (int)compression;
					entry.Level = (int)compressionLevel;
					entry.Key = Key(entry, fileName, password);
					entry.Data = new MemoryStream();
				}
				else if (entry.Data == null)
				{
					// First open since load: a wrong key fails the AES-GCM tag check, which Run
					// reports as code 5.
					entry.Key = Key(entry, fileName, password);
					byte[] plain = Decode(entry);
					entry.Data = new MemoryStream();
					entry.Data.Write(plain);
				}
				else if (!Key(entry, fileName, password).SequenceEqual(entry.Key))
				{
					// Already decoded, so the password is checked by deriving the key again and
					// comparing; unencrypted files derive empty keys, so any password matches.
					throw new Fail(5);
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
				// Handles share one MemoryStream, so each call first moves it to this handle's own
				// position.
				handle.Entry.Data.Position = handle.Position;
				*read = (uint)handle.Entry.Data.Read(new Span<byte>(buffer, (int)count));
				// At or past the end the read returns 0 and the position stays put.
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
				// Writing past the end makes MemoryStream fill the gap with zeros.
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
				// Origin 0 counts from the start, 1 from the current position, anything else from
				// the end: length 10 and offset -6 from the end give 4.
				long target = offset + (origin == 0 ? 0 : origin == 1 ? handle.Position : handle.Entry.Data.Length);
				// Positions past the end are allowed; only negative ones are refused, with code 7.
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
				// Handle positions are left as they are, so they may lie beyond the new end.
				handle.Entry.Data.SetLength((long)size);
			});
		}

		public static int StorageFlushFile(void* file)
		{
			return Run(() =>
			{
				// Flushing rewrites the whole storage, not just this file.
				Save(Get<Handle>(file).Storage);
			});
		}

		public static int StorageCloseFile(void* file)
		{
			return Run(() =>
			{
				Handle handle = Get<Handle>(file);
				// The entry keeps its decoded Data after the handle is dropped, so a later open
				// compares keys instead of decoding again.
				Save(handle.Storage);
				handle.Entry.Open.Remove(handle);
				GCHandle.FromIntPtr((IntPtr)file).Free();
			});
		}

		private static T Get<T>(void* handle)
		{
			return (T)GCHandle.FromIntPtr((IntPtr)handle).Target;
		}

		/// <summary>
		/// Fail carries its own code, cryptographic errors become code 5 and I/O errors code 8;
		/// other exceptions reach the caller.
		/// </summary>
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
			catch (CryptographicException)
			{
				return 5;
			}
			catch (IOException)
			{
				return 8;
			}
		}

		private static void Save(Storage storage)
		{
			// Truncating also moves the stream position back to 0, so the table is written from
			// the start.
			storage.File.SetLength(0);
			// The writer is not disposed, since that would close the storage's FileStream.
			BinaryWriter writer = new BinaryWriter(storage.File);
			// Layout: an int32 count, then per file its length-prefixed name, encryption,
			// compression, level, encoded length and encoded bytes, in the order StorageOpen reads
			// them back.
			writer.Write(storage.Count);
			foreach (KeyValuePair<string, Entry> pair in storage)
			{
				Entry entry = pair.Value;
				// Files never opened keep their stored bytes and need no key; opened ones are
				// re-encoded, with a new nonce each time.
				entry.Raw = entry.Data != null ? Encode(entry) : entry.Raw;
				writer.Write(pair.Key);
				writer.Write(entry.Encryption);
				writer.Write(entry.Compression);
				writer.Write(entry.Level);
				writer.Write(entry.Raw.Length);
				writer.Write(entry.Raw);
			}
			writer.Flush();
		}

		/// <summary>
		/// ecAES256_SHA256 takes the SHA-256 of the password, ecAES256_HMAC256 its HMAC-SHA256 over
		/// the file's name.
		/// </summary>
		private static byte[] Key(Entry entry, string fileName, string password)
		{
			// A null password counts as empty; encryption 0 gets an empty key whatever the
			// password.
			byte[] secret = Encoding.UTF8.GetBytes(password ?? "");
			return entry.Encryption == 1 ? SHA256.HashData(secret) : entry.Encryption == 3 ? HMACSHA256.HashData(secret, Encoding.UTF8.GetBytes(fileName)) : Array.Empty<byte>();
		}

		private static byte[] Encode(Entry entry)
		{
			byte[] data = entry.Data.ToArray();
			if (entry.Compression == (int)SolFSCompression.crRLE)
			{
				// Runs of one byte become pairs of a count up to 255 and the byte.
				MemoryStream runs = new MemoryStream();
				// Example: aaab becomes 3,a,1,b; 300 equal bytes become a run of 255 and a run of
				// 45, each followed by the byte.
				for (int start = 0, end = 0; start < data.Length; start = end)
				{
					while (end < data.Length && end - start < 255 && data[end] == data[start])
					{
						end++;
					}
					runs.WriteByte((byte)(end - start));
					runs.WriteByte(data[start]);
				}
				data = runs.ToArray();
			}
			else if (entry.Compression != 0)
			{
				MemoryStream packed = new MemoryStream();
				// Level 0 becomes -1, zlib's default level.
				using (ZLibStream zlib = new ZLibStream(packed, new ZLibCompressionOptions { CompressionLevel = entry.Level == 0 ? -1 : entry.Level }))
				{
					zlib.Write(data);
				}
				data = packed.ToArray();
			}
			if (entry.Encryption != 0)
			{
				// A fresh random 12-byte nonce per encoding; the output is nonce, then 16-byte
				// tag, then ciphertext as long as the input.
				byte[] nonce = RandomNumberGenerator.GetBytes(12);
				byte[] tag = new byte[16];
				byte[] cipher = new byte[data.Length];
				using (AesGcm aes = new AesGcm(entry.Key, 16))
				{
					aes.Encrypt(nonce, data, cipher, tag);
				}
				data = [.. nonce, .. tag, .. cipher];
			}
			return data;
		}

		private static byte[] Decode(Entry entry)
		{
			byte[] data = entry.Raw;
			if (entry.Encryption != 0)
			{
				// The plain text is 28 bytes shorter, 12 of nonce and 16 of tag, which are sliced
				// back out below.
				data = new byte[data.Length - 28];
				using (AesGcm aes = new AesGcm(entry.Key, 16))
				{
					aes.Decrypt(entry.Raw[..12], entry.Raw[28..], entry.Raw[12..28], data);
				}
			}
			MemoryStream plain = new MemoryStream();
			// Decoding undoes Encode in reverse: decrypt first, then expand.
			if (entry.Compression == (int)SolFSCompression.crRLE)
			{
				for (int index = 0; index < data.Length; index += 2)
				{
					// Each pair is a count followed by the byte to repeat that many times.
					plain.Write(Enumerable.Repeat(data[index + 1], data[index]).ToArray());
				}
				return plain.ToArray();
			}
			if (entry.Compression == 0)
			{
				return data;
			}
			using (ZLibStream zlib = new ZLibStream(new MemoryStream(data), CompressionMode.Decompress))
			{
				zlib.CopyTo(plain);
			}
			return plain.ToArray();
		}
	}
}
