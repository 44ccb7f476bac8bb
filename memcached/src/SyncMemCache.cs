/*
 * Serializes access to a cache per key with reader-writer locks, so Get calls on one key can
 * overlap, while Set calls take the key exclusively and run their value producer one at a time.
 * The locks live in a static dictionary shared by every instance, so two instances over different
 * caches still block each other on equal keys. A cache is created lazily on first use when none
 * was injected, and only such a self-created cache is disposed. ClearLocks drops idle locks from
 * the shared dictionary.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace memcached
{
    public sealed class SyncMemCache : IDisposable
    {
        // to support disposing the shared instances

        private ICache client;
        /// <summary>
        /// True only when Initialize created the cache; an injected cache is never disposed here.
        /// </summary>
        private bool owner;

        public SyncMemCache()
        {
        }

        public SyncMemCache( ICache c )
        {
            if ( c == null ) throw new ArgumentNullException( "c" );

            client = c;
        }

        private void Initialize()
        {
            // Locked, so concurrent first calls create a single cache.
            lock ( this )
            {
                if ( client == null )
                {
                    owner = true;
                    client = new MemCache();
                }
            }
        }

        public void Dispose()
        {
            GC.SuppressFinalize( this );

            if ( owner && client != null && client is IDisposable )
            {
                lock ( this )
                {
                    if ( client != null )
                    {
                        ( (IDisposable)client ).Dispose();
                        client = null;
                    }
                }
            }
        }

        public T Get<T>( string key, out bool success )
        {
            if ( client == null ) Initialize();

            var mutex = GetLockFor( key );

            // NoRecursion locks throw if this thread already holds the same key's lock, e.g. a Get
            // called from inside a Set callback on that key.
            mutex.EnterReadLock();
            try
            {
                return client.Get<T>( key, out success );
            }
            finally
            {
                mutex.ExitReadLock();
            }
        }


        public bool Set<T>( string key, Func<ICache, string, bool> setOperation )
        {
            if ( setOperation == null ) throw new ArgumentNullException( "setOperation" );

            if ( client == null ) Initialize();

            var mutex = GetLockFor( key );

            mutex.EnterWriteLock();
            try
            {
                // The callback gets the underlying cache directly, so its work happens while other
                // threads are held off the key.
                return setOperation( client, key );
            }
            finally
            {
                mutex.ExitWriteLock();
            }
        }

        public bool Set<T>( string key, Func<string, T> valueProvider )
        {
            if ( valueProvider == null ) throw new ArgumentNullException( "valueProvider" );

            if ( client == null ) Initialize();

            var mutex = GetLockFor( key );

            mutex.EnterWriteLock();
            try
            {

                T value = valueProvider( key );

                // A null value is not stored and the call reports false.
                if ( value != null ) return client.Set( key, value );
                else return false;
            }
            finally
            {
                mutex.ExitWriteLock();
            }
        }


        /// <summary>
        /// Grows with every distinct key passed to GetLockFor until ClearLocks removes idle
        /// entries.
        /// </summary>
        static readonly Dictionary<string, ReaderWriterLockSlim> locks = new Dictionary<string, ReaderWriterLockSlim>( 1 );

        public static ReaderWriterLockSlim GetLockFor( string key )
        {
            ReaderWriterLockSlim mutex;

            lock ( locks )
            {
                if ( !locks.TryGetValue( key, out mutex ) )
                {
                    // Created under the dictionary lock, so each key maps to exactly one lock
                    // object.
                    mutex = new ReaderWriterLockSlim( LockRecursionPolicy.NoRecursion );

                    locks.Add( key, mutex );
                }
            }

            return mutex;
        }

        public static void ClearLocks()
        {
            lock ( locks )
            {
                var keys = locks.Keys.ToArray();

                foreach ( var key in keys )
                {
                    var mx = locks[key];

                    // Locks in use or awaited are kept; disposing them would break their holders.
                    // Held is only known for this thread, so a lock another thread holds is the one
                    // this thread can't take at once.
                    if ( mx.IsReadLockHeld || mx.IsWriteLockHeld || mx.WaitingReadCount > 0 || mx.WaitingWriteCount > 0 || !mx.TryEnterWriteLock( 0 ) )
                    {
                        continue;
                    }
                    // The lock taken by the probe is released before Dispose, which throws on a
                    // held lock.
                    mx.ExitWriteLock();

                    locks.Remove( key );
                    mx.Dispose();
                }
            }
        }
    }
}
