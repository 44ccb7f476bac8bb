// Stand-in for the Enyim memcached client (Enyim.Caching.MemcachedClient): only the members that
// MemCache calls, speaking memcached's text protocol over TCP to the first configured server.
using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Enyim.Caching.Configuration;
using Enyim.Caching.Memcached;
using Enyim.Collections;

namespace Enyim.Caching
{
	public sealed class MemcachedClient : IDisposable
	{
		private static readonly DateTime UnixEpoch = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);

		private readonly IPEndPoint server;
		private readonly int maxPoolSize;
		private readonly IMemcachedKeyTransformer keyTransformer;
		private readonly DefaultTranscoder transcoder = new DefaultTranscoder();
		private readonly InterlockedQueue<Connection> idle = new InterlockedQueue<Connection>();
		private int idleCount;

		public MemcachedClient(string sectionName)
			: this((MemcachedClientConfiguration)ConfigurationManager.GetSection(sectionName))
		{
		}

		public MemcachedClient(MemcachedClientConfiguration configuration)
		{
			server = configuration.Servers[0];
			maxPoolSize = configuration.SocketPool.MaxPoolSize;
			if (configuration.KeyTransformer != null)
				keyTransformer = (IMemcachedKeyTransformer)Activator.CreateInstance(configuration.KeyTransformer);
		}

		/// <summary>
		/// The value, or null on a miss; success is false only when the server could not be reached.
		/// </summary>
		public object Get(string key, out bool success)
		{
			IDictionary<string, ulong> cas;
			var values = Get(new[] { key }, out cas);
			object value = null;

			success = values != null;
			if (success) values.TryGetValue(key, out value);
			return value;
		}

		/// <summary>
		/// The values and CAS tokens of the keys found, under the caller's keys; null when the server
		/// could not be reached.
		/// </summary>
		public IDictionary<string, object> Get(IEnumerable<string> keys, out IDictionary<string, ulong> casValues)
		{
			var names = new Dictionary<string, string>();
			var values = new Dictionary<string, object>();
			var cas = new Dictionary<string, ulong>();

			foreach (var key in keys) names[Transform(key)] = key;
			casValues = cas;

			return Execute(c =>
			{
				c.Send("gets " + string.Join(" ", names.Keys), null);

				// VALUE <key> <flags> <bytes> <cas>, each followed by its data, then END
				for (var line = c.Reply(); line[0] == "VALUE"; line = c.Reply())
				{
					var data = c.ReadData(int.Parse(line[3]));
					var key = names[line[1]];

					values[key] = transcoder.Deserialize(data, uint.Parse(line[2]));
					cas[key] = ulong.Parse(line[4]);
				}

				return values;
			}, null);
		}

		public bool Store(StoreMode mode, string key, object value)
		{
			return Store(mode, key, value, TimeSpan.Zero);
		}

		public bool Store(StoreMode mode, string key, object value, TimeSpan validFor)
		{
			return Store(mode == StoreMode.Add ? "add" : "set", key, value, (long)validFor.TotalSeconds, "");
		}

		/// <summary>
		/// The expiry is sent as whole seconds from now, as memcached's own clock counts them; less
		/// than a second, or a time already past, stores an item that is already expired.
		/// </summary>
		public bool Store(StoreMode mode, string key, object value, DateTime expiresAt)
		{
			var seconds = (long)expiresAt.ToUniversalTime().Subtract(DateTime.UtcNow).TotalSeconds;

			// memcached reads 0 as never, and more than 30 days as Unix time
			if (seconds < 1) seconds = -1;
			else if (seconds > 2592000) seconds = (long)expiresAt.ToUniversalTime().Subtract(UnixEpoch).TotalSeconds;

			return Store(mode == StoreMode.Add ? "add" : "set", key, value, seconds, "");
		}

		public bool CheckAndSet(string key, object value, ulong cas)
		{
			return Store("cas", key, value, 0, " " + cas);
		}

		/// <summary>
		/// The new value, or -1 when the key is missing.
		/// </summary>
		public long Increment(string key, ulong amount)
		{
			return Count("incr", key, amount);
		}

		/// <summary>
		/// The new value, which stops at 0, or -1 when the key is missing.
		/// </summary>
		public long Decrement(string key, ulong amount)
		{
			return Count("decr", key, amount);
		}

		public bool Remove(string key)
		{
			return Execute(c =>
			{
				c.Send("delete " + Transform(key), null);
				return c.Reply()[0] == "DELETED";
			}, false);
		}

		public void Dispose()
		{
			Connection c;

			while (idle.Dequeue(out c)) c.Dispose();
		}

		private bool Store(string command, string key, object value, long expires, string cas)
		{
			uint flags;
			var data = transcoder.Serialize(value, out flags);

			return Execute(c =>
			{
				c.Send(string.Format("{0} {1} {2} {3} {4}{5}", command, Transform(key), flags, expires, data.Length, cas), data);
				return c.Reply()[0] == "STORED";
			}, false);
		}

		private long Count(string command, string key, ulong amount)
		{
			return Execute(c =>
			{
				c.Send(command + " " + Transform(key) + " " + amount, null);

				var reply = c.Reply()[0];
				return reply == "NOT_FOUND" ? -1 : (long)ulong.Parse(reply);
			}, -1);
		}

		private string Transform(string key)
		{
			return keyTransformer == null ? key : keyTransformer.Transform(key);
		}

		/// <summary>
		/// Runs one request on a pooled connection; gives unreachable when the server can't be
		/// reached, and lets an error reply through as MemcachedClientException.
		/// </summary>
		private T Execute<T>(Func<Connection, T> request, T unreachable)
		{
			Connection c = null;

			try
			{
				if (idle.Dequeue(out c)) Interlocked.Decrement(ref idleCount);
				else c = new Connection(server);

				var result = request(c);
				Release(c);
				return result;
			}
			catch (MemcachedClientException)
			{
				Release(c);
				throw;
			}
			catch (Exception e) when (e is IOException || e is SocketException)
			{
				if (c != null) c.Dispose();
				return unreachable;
			}
		}

		/// <summary>
		/// Keeps at most MaxPoolSize idle connections; the others are closed.
		/// </summary>
		private void Release(Connection c)
		{
			if (Interlocked.Increment(ref idleCount) <= maxPoolSize) idle.Enqueue(c);
			else
			{
				Interlocked.Decrement(ref idleCount);
				c.Dispose();
			}
		}

		private sealed class Connection : IDisposable
		{
			private readonly TcpClient tcp;
			private readonly Stream stream;

			public Connection(IPEndPoint server)
			{
				tcp = new TcpClient(server.AddressFamily);
				tcp.NoDelay = true;
				tcp.Connect(server);
				stream = new BufferedStream(tcp.GetStream());
			}

			public void Send(string command, byte[] data)
			{
				var line = Encoding.ASCII.GetBytes(command + "\r\n");

				stream.Write(line, 0, line.Length);
				if (data != null)
				{
					stream.Write(data, 0, data.Length);
					stream.Write(line, line.Length - 2, 2);
				}
				stream.Flush();
			}

			/// <summary>
			/// The words of the next reply line; an error reply throws MemcachedClientException.
			/// </summary>
			public string[] Reply()
			{
				var line = new StringBuilder();
				int b;

				while ((b = stream.ReadByte()) != '\n')
				{
					if (b < 0) throw new IOException("memcached closed the connection.");
					if (b != '\r') line.Append((char)b);
				}

				var words = line.ToString().Split(' ');
				if (words[0].EndsWith("ERROR")) throw new MemcachedClientException(line.ToString());
				return words;
			}

			public byte[] ReadData(int length)
			{
				// the data is followed by \r\n
				var data = new byte[length + 2];

				for (int read = 0, n; read < data.Length; read += n)
				{
					n = stream.Read(data, read, data.Length - read);
					if (n == 0) throw new IOException("memcached closed the connection.");
				}

				Array.Resize(ref data, length);
				return data;
			}

			public void Dispose()
			{
				tcp.Close();
			}
		}
	}
}
