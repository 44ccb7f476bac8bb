// Stand-in for the NCache Express cache (Alachisoft.NCacheExpress.*): only the members that the
// NCache class calls, keeping each named cache in process in a System.Runtime.Caching.MemoryCache.
using System;
using System.Collections.Concurrent;
using System.Runtime.Caching;
using Alachisoft.NCacheExpress.Runtime.Exceptions;

namespace Alachisoft.NCacheExpress.Runtime.Exceptions
{
	public class OperationFailedException : Exception
	{
		public OperationFailedException(string message) : base(message)
		{
		}
	}
}

namespace Alachisoft.NCacheExpress.Web.Caching
{
	/// <summary>
	/// The stand-in keeps no priorities.
	/// </summary>
	public enum CacheItemPriority
	{
		Normal,
		AboveNormal
	}

	public static class NCache
	{
		private static readonly ConcurrentDictionary<string, MemoryCache> caches = new ConcurrentDictionary<string, MemoryCache>();

		/// <summary>
		/// Every handle on the same id sees the same items.
		/// </summary>
		public static Cache InitializeCache(string cacheId)
		{
			return new Cache(caches.GetOrAdd(cacheId, id => new MemoryCache(id)));
		}
	}

	public sealed class Cache : IDisposable
	{
		public static readonly DateTime NoAbsoluteExpiration = DateTime.MaxValue;
		public static readonly TimeSpan NoSlidingExpiration = TimeSpan.Zero;

		private readonly MemoryCache items;

		internal Cache(MemoryCache items)
		{
			this.items = items;
		}

		/// <summary>
		/// When on, a failed operation throws OperationFailedException.
		/// </summary>
		public bool ExceptionsEnabled { get; set; }

		/// <summary>
		/// Stores or replaces the item.
		/// </summary>
		public void Insert(string key, object value, object dependency, DateTime absoluteExpiration, TimeSpan slidingExpiration, CacheItemPriority priority)
		{
			items.Set(key, value, Policy(absoluteExpiration, slidingExpiration));
		}

		/// <summary>
		/// Stores the item only when the key holds no live item; true when stored.
		/// </summary>
		public object Add(string key, object value, object dependency, DateTime absoluteExpiration, TimeSpan slidingExpiration, CacheItemPriority priority)
		{
			if (items.Add(key, value, Policy(absoluteExpiration, slidingExpiration))) return true;
			if (ExceptionsEnabled) throw new OperationFailedException("The specified key already exists.");
			return false;
		}

		/// <summary>
		/// Null for a missing or expired item.
		/// </summary>
		public object Get(string key)
		{
			return items.Get(key);
		}

		/// <summary>
		/// The removed item, or null.
		/// </summary>
		public object Remove(string key)
		{
			return items.Remove(key);
		}

		/// <summary>
		/// The named cache keeps its items for the next handle, as a cache server would.
		/// </summary>
		public void Dispose()
		{
		}

		private static CacheItemPolicy Policy(DateTime absoluteExpiration, TimeSpan slidingExpiration)
		{
			var policy = new CacheItemPolicy { SlidingExpiration = slidingExpiration };

			if (absoluteExpiration != NoAbsoluteExpiration) policy.AbsoluteExpiration = absoluteExpiration;
			return policy;
		}
	}
}
