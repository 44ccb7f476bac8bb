// Stand-in for ServiceStack's Redis client (ServiceStack.Redis, ServiceStack.CacheAccess): only the
// members that RedisCache and the tests call, each handed on to StackExchange.Redis.
using System;
using System.Globalization;
using System.Threading;
using StackExchange.Redis;

namespace ServiceStack.CacheAccess
{
	public interface ICacheClient
	{
		bool Set<T>(string key, T value);
	}
}

namespace ServiceStack.Redis
{
	public interface IRedisClient : ServiceStack.CacheAccess.ICacheClient, IDisposable
	{
	}

	/// <summary>
	/// A server or connection error.
	/// </summary>
	public class RedisException : Exception
	{
		public RedisException(string message, Exception innerException) : base(message, innerException)
		{
		}
	}

	public class RedisClientFactory
	{
		public static readonly RedisClientFactory Instance = new RedisClientFactory();

		public RedisClient CreateRedisClient(string host, int port)
		{
			return new RedisClient(host, port);
		}
	}

	public class RedisClient : IRedisClient
	{
		private readonly ConnectionMultiplexer connection;
		private readonly IDatabase db;

		public RedisClient(string host, int port)
		{
			connection = Call(() => ConnectionMultiplexer.Connect(host + ":" + port));
			db = connection.GetDatabase();
		}

		public long Increment(string key, uint amount)
		{
			return Call(() => db.StringIncrement(key, amount));
		}

		public long Decrement(string key, uint amount)
		{
			return Call(() => db.StringDecrement(key, amount));
		}

		public bool Set<T>(string key, T value)
		{
			return Call(() => db.StringSet(key, ToValue(value)));
		}

		public bool Set<T>(string key, T value, DateTime expiresAt)
		{
			return Call(() => db.StringSet(key, ToValue(value), Until(expiresAt)));
		}

		public void SetEx(string key, int expireInSeconds, byte[] value)
		{
			Call(() => db.StringSet(key, value, TimeSpan.FromSeconds(expireInSeconds)));
		}

		/// <summary>
		/// Stores only when the key is absent; true when stored.
		/// </summary>
		public bool Add<T>(string key, T value)
		{
			return Call(() => db.StringSet(key, ToValue(value), null, When.NotExists));
		}

		public bool Add<T>(string key, T value, TimeSpan expiresIn)
		{
			return Call(() => db.StringSet(key, ToValue(value), expiresIn, When.NotExists));
		}

		public bool Add<T>(string key, T value, DateTime expiresAt)
		{
			return Add(key, value, Until(expiresAt));
		}

		public bool Remove(string key)
		{
			return Call(() => db.KeyDelete(key));
		}

		/// <summary>
		/// Null when the key is absent.
		/// </summary>
		public byte[] GetBytes(string key)
		{
			return Call(() => (byte[])db.StringGet(key));
		}

		/// <summary>
		/// Waits until it holds the lock, which expires after timeOut unless the returned handle
		/// releases it first.
		/// </summary>
		public IDisposable AcquireLock(string key, TimeSpan timeOut)
		{
			var token = Guid.NewGuid().ToString();

			// bounded: the holder releases the lock, or it expires after its own timeOut
			while (!Call(() => db.LockTake(key, token, timeOut))) Thread.Sleep(10);

			return new Lock(db, key, token);
		}

		public void Dispose()
		{
			connection.Dispose();
		}

		/// <summary>
		/// A byte[] is kept as it is; anything else, numbers among them, as its text.
		/// </summary>
		private static RedisValue ToValue<T>(T value)
		{
			var bytes = (object)value as byte[];

			return bytes != null ? (RedisValue)bytes : (RedisValue)Convert.ToString(value, CultureInfo.InvariantCulture);
		}

		private static TimeSpan Until(DateTime expiresAt)
		{
			return expiresAt.ToUniversalTime().Subtract(DateTime.UtcNow);
		}

		private static T Call<T>(Func<T> operation)
		{
			try
			{
				return operation();
			}
			catch (Exception e) when (e is StackExchange.Redis.RedisException || e is TimeoutException)
			{
				throw new RedisException(e.Message, e);
			}
		}

		private sealed class Lock : IDisposable
		{
			private readonly IDatabase db;
			private readonly string key;
			private readonly string token;

			public Lock(IDatabase db, string key, string token)
			{
				this.db = db;
				this.key = key;
				this.token = token;
			}

			public void Dispose()
			{
				db.LockRelease(key, token);
			}
		}
	}
}
