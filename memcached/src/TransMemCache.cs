/*
 * Offers read-modify-write helpers over a cache client. The static Perform overloads take
 * SyncMemCache's lock for the key, then read the value. One writes back the operation's result
 * under the write lock, and the other only hands the value over under the read lock.
 * PerformOnExisting writes with the CAS token from its read. An instance without a client creates
 * a MemCache on first use and disposes only a client it created.
 */
using System;
using System.Diagnostics;

namespace memcached
{
	public sealed class TransMemCache : IDisposable
	{
		private ICacheAdvanced client;
		private bool owner=false;
		
		[DebuggerHidden]
		public TransMemCache() {}

		[DebuggerHidden]
		public TransMemCache(ICacheAdvanced c)
		{
			if (c == null) throw new ArgumentNullException("c");
			client = c;
		}

		public bool Perform<T>(string key, Func<T, T> operation)
		{
			if (operation==null) throw new ArgumentNullException("operation");

			if (client==null) Initialize();
			return Perform(client, key, operation);
		}

		public bool PerformOnExisting<T>(string key, Func<T, T> operation)
		{
			if (operation == null) throw new ArgumentNullException("operation");

			if (client == null) Initialize();

			var casValue = client.Get<T>(key);
			// A null CasValue is taken to mean the key is absent.
			if (casValue == null) throw new InvalidOperationException(string.Format("Key {0} does not exist in the cache.", key));

			var newValue = operation(casValue.Value);
			// The result of this CAS write is returned as is; nothing retries if it is rejected.
			return client.Set(key, casValue.CAS, newValue);
		}

		public static bool Perform<T>(ICache c, string key, Func<T, T> operation)
		{
			if (c == null) throw new ArgumentNullException("c");
			if (operation == null) throw new ArgumentNullException("operation");

			bool success;

			var theLock = SyncMemCache.GetLockFor(key);
			theLock.EnterWriteLock();
			try
			{
				var cur = c.Get<T>(key, out success);
				// If the read fails, the operation never runs and false is returned.
				if (success)
				{
					var next = operation(cur);
					success = c.Set(key, next);
				}
			}
			finally
			{
				theLock.ExitWriteLock();
			}

			return success;
		}

		// same as above but assumes no changes
		public static bool Perform<T>(ICache c, string key, Action<T> operation)
		{
			if (c == null) throw new ArgumentNullException("c");
			if (operation == null) throw new ArgumentNullException("operation");

			bool success;

			var theLock = SyncMemCache.GetLockFor(key);
			theLock.EnterReadLock();
			try
			{
				var cur = c.Get<T>(key, out success);
				if (success)
				{
					operation(cur);
				}
			}
			finally
			{
				theLock.ExitReadLock();
			}

			return success;
		}

		private void Initialize()
		{
			lock (this)
			{
				// Checked again inside the lock so two threads that both saw null create only one
				// client.
				if (client == null)
				{
					owner = true;
					client = new MemCache();
				}
			}
		}

		public void Dispose()
		{
			GC.SuppressFinalize(this);
			// A client passed to the constructor is never disposed here; its caller keeps
			// ownership.
			if (owner && client != null && client is IDisposable)
			{
				lock (this)
				{
					if (client != null)
					{
						((IDisposable)client).Dispose();
						client = null;
					}
				}
			}
		}
	}
}
