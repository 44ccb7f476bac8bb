/*
 * Refreshes registered keys in a backing ICache before they expire, by re-running a value provider
 * for each. A key becomes eligible only once a Set or Add with an expiry records its validity, and
 * a Set without expiry or a Remove drops it. Start arms a one-second timer whose callback queues a
 * refresh for each item whose expiry falls within its measured fetch time; reads through Get do
 * the same check and refresh on the calling thread first. Each refresh times the provider,
 * averages that into FetchDuration, and stores the result with the same validity.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;

namespace memcached
{
    public class ReadAheadCache : ICache, IDisposable
    {

        private readonly ICache store;
        private Timer timer;

        /// <summary>
        /// Registered keys; every access locks this dictionary, since the timer callback and
        /// thread-pool refreshes run alongside callers.
        /// </summary>
        private readonly Dictionary<string, Item> items = new Dictionary<string, Item>(1);

        public ReadAheadCache( ICache store )
        {
            this.store = store;
        }

        public void Register( string key, Func<ICache, string, object> valueProvider )
        {
            if ( valueProvider == null ) throw new ArgumentNullException( "valueProvider" );
            if ( key == null ) throw new ArgumentNullException( "key" );

            // ExpiresAt keeps DateTime.MinValue until a Set or Add with expiry, so a freshly
            // registered key is not refreshed yet.
            var item = new Item()
            {
                Provider = valueProvider,
                FetchDuration = 1,
                Key = key
            };

            lock ( items ) items[key] = item;
        }


        public void Start()
        {
            // The first call arms the timer 1000 ms out, repeating every 1000 ms; later calls
            // re-arm it with the same period.
            if ( timer != null ) timer.Change( 1000, 1000 );
            else timer = new Timer( ProcessTimer, null, 1000, 1000 );
        }

        public void Dispose()
        {
            if ( timer != null )
            {
                timer.Dispose();
                timer = null;
            }

            lock ( items ) items.Clear();
        }


        public int GetAvgDuration( string key )
        {
            Item i;

            lock ( items ) items.TryGetValue( key, out i );

            // -1 means the key is unregistered or has no recorded expiry yet.
            if ( i != null && i.ExpiresAt != DateTime.MinValue )
            {
                return i.FetchDuration;
            }

            return -1;
        }


        private int ExecuteWithMeasure( Action a )
        {
            PerformanceTimer t = new PerformanceTimer();
            t.Start();

            a();

            t.Stop();

            // Adds one before rounding half away from zero: a reading of 0.4 gives 1, and 1.5
            // gives 3.
            return (int)Math.Round( t.Seconds + 1, MidpointRounding.AwayFromZero );
        }



        private void ProcessTimer( object state )
        {
            var now = DateTime.Now;

            string[] keys;

            // Keys are copied under the lock so the loop can look items up while other threads
            // register or remove them.
            lock ( items ) keys = items.Keys.ToArray();

            foreach ( var key in keys )
            {
                Item item;

                lock ( items ) items.TryGetValue( key, out item );


                if ( item != null && item.ExpiresAt != DateTime.MinValue )
                {
                    // Example: ExpiresAt 12:00:30 with FetchDuration 3 makes the item due after
                    // 12:00:27.
                    var expireSoon = item.ExpiresAt.AddSeconds( item.FetchDuration * -1 ); // pre-caching

                    if ( now > expireSoon )
                    {
                        ThreadPool.QueueUserWorkItem( ProcessItemAhead, item );

                    }
                }
            }
        }

        private void TryRefresh( string key )
        {
            Item i;

            lock ( items ) items.TryGetValue( key, out i );

            if ( i != null && i.ExpiresAt != DateTime.MinValue )
            {
                var expireSoon = i.ExpiresAt.AddSeconds( i.FetchDuration * -1 ); // pre-caching

                if ( DateTime.Now > expireSoon )
                {
                    // Runs on the reader's thread, so the Get that follows reads the refreshed
                    // value.
                    ProcessItemAhead( i ); // start processing right now, then continue with the request
                }
            }
        }

        private void ProcessItemAhead( object state )
        {
            var item = (Item)state;
            int duration;
            object value = null;

            try
            {
                duration = ExecuteWithMeasure( () => value = item.Provider( store, item.Key ) );

                // getting the average of the current and the last
                item.FetchDuration = ( item.FetchDuration + duration ) / 2;


                if ( value == null ) Trace.TraceWarning( String.Format( "ReadAheadCache: Got NULL from value provider on key {0}", item.Key ) );
            }
            catch ( Exception e )
            {
                Trace.TraceError( String.Format( "ReadAheadCache: Value provider failed on key {0} with: {1}", item.Key, e.Message ) );
                // On provider failure nothing is stored and ExpiresAt is unchanged, so the item is
                // retried on the next check.
                return;
            }


            // A null value from the provider is still passed to the store.
            if ( !store.Set( item.Key, item.ValidFor, value ) )
            {
                Trace.TraceWarning( String.Format( "ReadAheadCache: Failed to update ahead item {0}", item.Key ) );
            }
            else item.ExpiresAt = DateTime.Now.AddSeconds( item.ValidFor );
        }

        private void RemoveItem( string key )
        {
            lock ( items ) items.Remove( key );
        }

        private void RefreshItem( string key, int validFor )
        {
            Item i;

            lock ( items ) items.TryGetValue( key, out i );

            if ( i != null )
            {
                i.ValidFor = validFor;
                i.ExpiresAt = DateTime.Now.AddSeconds( validFor );
            }
        }



        public bool Set( string key, object value )
        {
            // Storing without expiry takes the key out of read-ahead.
            RemoveItem( key );

            return store.Set( key, value );
        }
        public bool Set( string key, int validFor, object value )
        {
            RefreshItem( key, validFor );

            return store.Set( key, validFor, value );
        }
        public bool Set( string key, DateTime expireAt, object value )
        {
            // Seconds are truncated, e.g. 90.7 seconds ahead records 90.
            RefreshItem( key, (int)expireAt.Subtract( DateTime.Now ).TotalSeconds );

            return store.Set( key, expireAt, value );
        }

        public bool Add( string key, int validFor, object value )
        {
            RefreshItem( key, validFor );

            return store.Add( key, validFor, value );
        }
        public bool Add( string key, DateTime expireAt, object value )
        {
            RefreshItem( key, (int)expireAt.Subtract( DateTime.Now ).TotalSeconds );

            return store.Add( key, expireAt, value );
        }

        public bool Remove( string key )
        {
            RemoveItem( key );

            return store.Remove( key );
        }

        public T Get<T>( string key, out bool success )
        {
            TryRefresh( key );

            return store.Get<T>( key, out success );
        }

        public object Get( string key, out bool success )
        {
            TryRefresh( key );

            return store.Get( key, out success );
        }






        /// <summary>
        /// Shared between the registry, timer callbacks and readers; its fields are written without
        /// a lock.
        /// </summary>
        sealed class Item
        {
            public string Key;
            public DateTime ExpiresAt;
            public int ValidFor;

            public int FetchDuration;

            public Func<ICache, string, object> Provider;
        }
    }
}
