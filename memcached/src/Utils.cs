/*
 * Offers a get-or-generate cache helper and raw Deflate compression for byte arrays and UTF-8
 * strings.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Text;

namespace memcached
{
	public static class Utils
	{
		public static T CacheResult<T>(ICache cache, string key, Func<T> generator)
		{
			if (key == null) throw new ArgumentNullException("key");
			if (cache == null) throw new ArgumentNullException("cache");

			bool found;
			var value = cache.Get(key, out found);
			// A cached value of the wrong type counts as a miss; it is regenerated and
			// overwritten.
			if (!found || value == null || !(value is T))
			{
				value = generator();
				// A null result isn't cached, so the generator runs again on the next call.
				if (value != null)
				{
					cache.Set(key, value);
				}
			}

			return (T)value;
		}

		public static byte[] Compress(byte[] bytes)
		{
			using (var mem = new MemoryStream(bytes.Length))
			{
				using (var deflate = new DeflateStream(mem, CompressionMode.Compress, false))
				{
					deflate.Write(bytes, 0, bytes.Length);
				}

				// The Deflate stream has to be disposed first so its final block reaches mem;
				// ToArray still works after Close.
				mem.Close();
				return mem.ToArray();
			}
		}

		public static byte[] Decompress(byte[] bytes)
		{
			using (var mem = new MemoryStream(bytes, false))
			{
				try
				{
					using (var deflate = new DeflateStream(mem, CompressionMode.Decompress, false))
					{
						using (var ms = new MemoryStream(bytes.Length * 2))
						{
							// The buffer is sized to the input, and the loop copies output of any
							// size in chunks.
							var temp = new byte[bytes.Length];
							int read;
							while ((read = deflate.Read(temp, 0, temp.Length)) != 0)
							{
								ms.Write(temp, 0, read);
							}

							ms.Close();
							return ms.ToArray();
						}
					}
				}
				catch (Exception e) when (e is InvalidDataException || e is IOException)
				{
					// Corrupt input yields null, and DecompressString passes that on as a null
					// string.
					return null;
				}
			}
		}

		public static byte[] Compress(string s)
		{
			return Compress(Encoding.UTF8.GetBytes(s));
		}

		public static string DecompressString(byte[] bytes)
		{
			var b = Decompress(bytes);
			return b != null ? Encoding.UTF8.GetString(b) : null;
		}
	}
}
