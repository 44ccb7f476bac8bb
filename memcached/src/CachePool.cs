/*
 * Keeps a bounded pool of ICache instances that are handed out and returned. Acquire first reuses
 * an idle cache from the lock-free queue, then creates a new one while the shared currentSize
 * count is below maxSize, and otherwise waits for Release to signal a returned cache. Perform
 * wraps the acquire, operate and release sequence, so callers never hold a cache past their
 * operations. Dispose drains the queue and disposes each cache, then closes the event so later
 * Acquire calls on an empty queue return null.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

using Enyim.Collections;

namespace memcached
{
    public class CachePool : IDisposable
    {
        /// <summary>
        /// When null, Acquire builds pool-owned MemCache instances instead.
        /// </summary>
        protected readonly Func<ICache> creator;

        private readonly long maxSize;
        protected readonly InterlockedQueue<ICache> pool = new InterlockedQueue<ICache>();
		/// <summary>
		/// Counts caches created by Acquire and not yet disposed, whether idle in the queue or
		/// handed out; Release does not lower it.
		/// </summary>
		protected long currentSize = 0; //  don't use it in tests or anywhere else

        /// <summary>
        /// Set by Release to wake one caller waiting in Acquire; closed by Dispose, after which
        /// Release stops signalling and Acquire gives up on an empty queue.
        /// </summary>
        private readonly AutoResetEvent itemReleasedEvent = new AutoResetEvent( false );

        public CachePool( int maxSize )
        {
            if ( !( maxSize > 0 ) ) throw new ArgumentOutOfRangeException( "maxSize" );

            this.maxSize = maxSize;
        }

        public CachePool( int maxSize, Func<ICache> creator )
            : this( maxSize )
        {
            if ( creator == null ) throw new ArgumentNullException( "creator" );

            this.creator = creator;
        }


        /// <summary>
        /// Returns false only when no cache could be had within msTimeout; an exception from
        /// operation propagates, and the finally still returns the cache to the pool.
        /// </summary>
        public bool Perform( int msTimeout, Action<ICache> operation )
        {
            if ( operation == null ) throw new ArgumentNullException( "operation" );

            var cache = Acquire( msTimeout );

            if ( cache == null ) return false;

            try
            {
                operation( cache );

                return true;
            }
            finally
            {
                Release( cache );
            }
        }

        public bool Perform( int msTimeout, IEnumerable<Action<ICache>> operations )
        {
            if ( operations == null ) throw new ArgumentNullException( "operations" );

            var cache = Acquire( msTimeout );

            if ( cache == null ) return false;

            try
            {
                foreach ( var op in operations )
                {
                    // A null entry stops the batch after earlier operations have already run on
                    // the same cache.
                    if ( op == null ) throw new ArgumentNullException( "operations", "Null item in parameter." );

                    op( cache );
                }

                return true;
            }
            finally
            {
                Release( cache );
            }
        }

        public bool Perform( int msTimeout, params Action<ICache>[] operations )
        {
            // All operations run on one acquired cache, in array order.
            return Perform( msTimeout, operations.AsEnumerable() );
        }


        public void Release( ICache c )
        {
            if ( c == null ) throw new ArgumentNullException( "c" );

            this.pool.Enqueue( c );

            if ( !this.itemReleasedEvent.SafeWaitHandle.IsClosed ) this.itemReleasedEvent.Set();
        }

        public ICache Acquire( int msTimeout )
        {
            ICache r;

            if ( pool.Dequeue( out r ) ) return r;
            if ( itemReleasedEvent.SafeWaitHandle.IsClosed ) return null;

            // Counted before the check in one step, so concurrent callers can't exceed maxSize;
            // a caller at capacity takes its count back.
            var mysize = Interlocked.Increment( ref currentSize ) - 1;

            // Example: with maxSize 2 and two caches out, a third caller's Increment gives 3, so
            // mysize is 2, which is at capacity, and the count goes back to 2.
            if ( mysize >= maxSize )
            {
                Interlocked.Decrement( ref currentSize );

                // Zero or negative timeouts pass while a cache is idle or can still be created,
                // and only fail here, at capacity.
                if ( msTimeout < 1 ) throw new ArgumentOutOfRangeException( "msTimeout" );
                // AutoResetEvent wakes a single waiter; if another thread dequeued the released
                // cache first, this caller gets null rather than waiting again.
                if ( this.itemReleasedEvent.WaitOne( msTimeout ) )
                    if ( pool.Dequeue( out r ) )
                        return r;

                return null;
            }

			System.Diagnostics.Debug.Assert( currentSize > mysize );

            if ( creator != null ) r = creator();
			else r = new MemCache( true );

            return r;
        }




        public void Dispose()
        {
            GC.SuppressFinalize( this );

            ICache c;
            int cn = 0;

            // Acquire and Release do not take this lock; it only keeps concurrent Dispose calls
            // apart.
            lock ( pool )
            {
                // Draining repeats until as many caches have been disposed as were created, so
                // with one cache still acquired the loop keeps spinning until its Release enqueues
                // it.
                do
                {
                    while ( pool.Dequeue( out c ) )
                    {
                        // MemCache goes through DisposeInternal, which clears its owned flag so
                        // its Dispose does not throw.
                        if ( c is MemCache ) ( (MemCache)c ).DisposeInternal();
                        else if ( c is IDisposable ) ( (IDisposable)c ).Dispose();

                        cn++;
                    }
                }
                while ( cn < Interlocked.Read( ref currentSize ) );

                currentSize = 0;

                if ( !this.itemReleasedEvent.SafeWaitHandle.IsClosed ) this.itemReleasedEvent.Close();
            }

        }



		public long MaximumSize
		{
			get { return maxSize; }
		}

		public long CurrentSize
		{
			get { return currentSize; }
		}
    }
}
