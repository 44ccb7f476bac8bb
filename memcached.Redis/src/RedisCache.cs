/*
 * Stores and reads values in Redis behind a cache interface. Each value is turned into bytes by
 * one shared serializer before it is written and turned back after it is read. Redis errors are
 * logged through Trace and become false, -1 or null, while bad arguments and serializer errors
 * still throw. The CAS members always throw, and Dispose releases the single client that every
 * call uses.
 */
using System;
using System.Diagnostics;
using ServiceStack.Redis;
using ServiceStack.Redis.Support;

namespace memcached
{
	public class RedisCache : ICacheAdvanced, IDisposable
	{
		#region Constants and Fields

		/// <summary>
		/// Created in the constructor and released and cleared by Dispose; every operation goes
		/// through this one client.
		/// </summary>
		private RedisClient redis;

		/// <summary>
		/// Static, so every instance shares it; values written by Set or Add must be read back
		/// through the same serializer for Get to rebuild them.
		/// </summary>
		private static readonly ISerializer serializer = new OptimizedObjectSerializer();

		#endregion

		#region Constructors

		/// <summary>
		/// Uses the loopback address and the standard Redis port.
		/// </summary>
		[DebuggerStepThrough]
		public RedisCache()
			: this("127.0.0.1", 6379)
		{
		}

		public RedisCache(string host, int port)
		{
			this.redis = RedisClientFactory.Instance.CreateRedisClient(host, port);
		}

		#endregion

		#region Public Properties

		public IRedisClient Client
		{
			[DebuggerStepThrough]
			get
			{
				return redis;
			}
		}

		#endregion

		#region Public Methods

		/// <summary>
		/// Example: key absent, startAt 5: Add stores 5 and 5 is returned; the next call's Add
		/// fails, so Increment returns 6. With startAt 0 the add step is skipped and only the
		/// increment runs.
		/// </summary>
		public long Increment(string key, long startAt)
		{
			try
			{
				// A starting value is stored only when the key is absent, in one step, so
				// concurrent callers don't both add it. Once the key exists, each call adds 1.
				if (startAt != 0 && redis.Add(key, startAt))
					return startAt;
				return redis.Increment(key, 1);
			}
			catch (RedisException e)
			{
				Trace.TraceError(e.Message);
				return -1;
			}
		}

		public long Decrement(string key)
		{
			try
			{
				return redis.Decrement(key, 1);
			}
			catch (RedisException e)
			{
				Trace.TraceError(e.Message);
				return -1;
			}
		}

		/// <summary>
		/// Both CAS members always throw, so callers must not rely on compare-and-swap with this
		/// cache.
		/// </summary>
		public bool Set(string key, ulong cas, object value)
		{
			throw new NotImplementedException("Redis does not support CAS");
		}

		public CasValue<T> Get<T>(string key)
		{
			throw new NotImplementedException("Redis does not support CAS");
		}

		public bool Set(string key, object value)
		{
			// Serialization sits outside the try, so a serializer exception reaches the caller
			// instead of becoming false.
			byte[] dump = serializer.Serialize(value);
			try
			{
				redis.Set<byte[]>(key, dump);
			}
			catch (RedisException e)
			{
				Trace.TraceError(e.Message);
				return false;
			}
			return true;
		}

		public bool Set(string key, int validFor, object value)
		{
			// The lifetime is whole seconds and must be at least 1; 0 or a negative value throws
			// before anything is serialized.
			if (validFor < 1)
				throw new ArgumentOutOfRangeException("validFor");

			byte[] dump = serializer.Serialize(value);
			try
			{
				// Contrary to ServiceStack documentation here:
				// https://github.com/ServiceStack/ServiceStack.Redis/wiki/RedisClientPocoStoreAndSearchingMisc
				// Setting the expiration through
				// redis.Set(key, dump, TimeSpan.FromSeconds(validFor))
				// does not work.
				// Only SetEx is working.
				redis.SetEx(key, validFor, dump);
			}
			catch (RedisException e)
			{
				Trace.TraceError(e.Message);
				return false;
			}
			return true;
		}

		public bool Set(string key, DateTime expireAt, object value)
		{
			byte[] dump = serializer.Serialize(value);
			try
			{
				redis.Set<byte[]>(key, dump, expireAt);
			}
			catch (RedisException e)
			{
				Trace.TraceError(e.Message);
				return false;
			}
			return true;
		}

		public bool Add(string key, int validFor, object value)
		{
			if (validFor < 1)
				throw new ArgumentOutOfRangeException("validFor");

			byte[] dump = serializer.Serialize(value);
			try
			{
				// Writes only when the key is absent; false means the key existed or a Redis error
				// was logged.
				return redis.Add<byte[]>(key, dump, TimeSpan.FromSeconds(validFor));
			}
			catch (RedisException e)
			{
				Trace.TraceError(e.Message);
				return false;
			}
		}

		public bool Add(string key, DateTime expireAt, object value)
		{
			byte[] dump = serializer.Serialize(value);
			try
			{
				return redis.Add<byte[]>(key, dump, expireAt);
			}
			catch (RedisException e)
			{
				Trace.TraceError(e.Message);
				return false;
			}
		}

		public bool Remove(string key)
		{
			try
			{
				return redis.Remove(key);
			}
			catch (RedisException e)
			{
				Trace.TraceError(e.Message);
				return false;
			}
		}

		/// <summary>
		/// A miss and a type mismatch both give default(T) with success set; a server error clears
		/// success.
		/// </summary>
		public T Get<T>(string key, out bool success)
		{
			success = true;
			try
			{
				// A null result means the key is missing.
				var value = redis.GetBytes(key);
				if (value != null)
				{
					var o = serializer.Deserialize(value);
					if (o is T)
						return (T)o;
				}
			}
			catch (RedisException e)
			{
				Trace.TraceError(e.Message);
				success = false;
			}
			return default(T);
		}

		public object Get(string key, out bool success)
		{
			success = true;
			try
			{
				var value = redis.GetBytes(key);
				// A miss gives null with success still true, so only success tells a miss apart
				// from a server error.
				if (value == null)
					return null;
				return serializer.Deserialize(value);
			}
			catch (RedisException e)
			{
				Trace.TraceError(e.Message);
				success = false;
				return null;
			}
		}

		public IDisposable Lock(string key, int validFor)
		{
			// Not wrapped in a try, so a Redis failure here reaches the caller; the lock is
			// released by disposing the returned object.
			return redis.AcquireLock(key, TimeSpan.FromSeconds(validFor));
		}

		#endregion

		#region IDisposable Members

		public void Dispose()
		{
			// The null check makes a second Dispose call do nothing.
			if (redis != null)
			{
				GC.SuppressFinalize(this);
				redis.Dispose();
				redis = null;
			}
		}

		#endregion
	}
}
