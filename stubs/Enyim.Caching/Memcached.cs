// Stand-in for the Enyim memcached client's types (Enyim.Caching.Memcached) that MemCache,
// RegionTransformer and the client stand-in use.
using System;
using System.IO;
using System.Runtime.Serialization.Formatters.Binary;
using System.Text;

namespace Enyim.Caching.Memcached
{
	public enum StoreMode
	{
		Set,
		Add
	}

	/// <summary>
	/// An error reply from the server.
	/// </summary>
	public class MemcachedClientException : Exception
	{
		public MemcachedClientException(string message) : base(message)
		{
		}
	}

	public interface IMemcachedKeyTransformer
	{
		string Transform(string key);
	}

	/// <summary>
	/// Sends every key to the one configured server, which the stand-in client always does.
	/// </summary>
	public sealed class SingleNodeLocator
	{
	}

	/// <summary>
	/// Turns values into item data: a string as its UTF-8 text, so incr and decr work on numbers kept
	/// as strings, a byte[] as it is, anything else binary-serialized; the item's flags tell which.
	/// </summary>
	public sealed class DefaultTranscoder
	{
		private const uint Text = 0, Bytes = 1, Serialized = 2;

		public byte[] Serialize(object value, out uint flags)
		{
			flags = value is string ? Text : value is byte[] ? Bytes : Serialized;
			if (flags == Text) return Encoding.UTF8.GetBytes((string)value);
			if (flags == Bytes) return (byte[])value;

			using (var mem = new MemoryStream())
			{
				new BinaryFormatter().Serialize(mem, value);
				return mem.ToArray();
			}
		}

		public object Deserialize(byte[] data, uint flags)
		{
			if (flags == Text) return Encoding.UTF8.GetString(data);
			if (flags == Bytes) return data;

			using (var mem = new MemoryStream(data))
			{
				return new BinaryFormatter().Deserialize(mem);
			}
		}
	}
}
