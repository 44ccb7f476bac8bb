// Stand-in for Enyim.Collections.InterlockedQueue<T>, which CachePool and the client stand-in use:
// a queue safe across threads, handing on to ConcurrentQueue.
using System.Collections.Concurrent;

namespace Enyim.Collections
{
	public sealed class InterlockedQueue<T>
	{
		private readonly ConcurrentQueue<T> items = new ConcurrentQueue<T>();

		public void Enqueue(T item)
		{
			items.Enqueue(item);
		}

		/// <summary>
		/// False when the queue is empty.
		/// </summary>
		public bool Dequeue(out T item)
		{
			return items.TryDequeue(out item);
		}
	}
}
