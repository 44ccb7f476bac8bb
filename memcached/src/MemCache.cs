using System;
using System.Net;
using System.Collections.Generic;
using System.Diagnostics;

using Enyim.Caching;
using Enyim.Caching.Configuration;
using Enyim.Caching.Memcached;

namespace memcached
{
	/// <summary>
	/// Exposes a GLOBAL MemcachedClient instance. It's destination is configurable via App.config.
	/// </summary>
	public class MemCache : ICacheAdvanced, IDisposable
	{
        /// <summary>
        /// Lazily creates the client from the configuration section on first use.
        /// </summary>
        private void Initialize()
        {
            // Locked, so concurrent first calls create a single client.
            lock ( this )
            {
                if ( client == null ) client = new MemcachedClient( "enyim.com/memcached" );
            }
        }

        /// <summary>
        /// Instantiates App.config configured client MemcachedClient.
        /// </summary>
        public MemCache()
        {
        }

        /// <summary>
		/// Instantiates a MemCache instance using an external MemcachedClient instance. You must dispose any disposable injected instance on your own.
		/// </summary>
		/// <param name="client"></param>
        public MemCache( MemcachedClient client )
        {
			if ( client == null ) throw new ArgumentNullException( "client" );

            this.client = client;
        }

        /// <summary>
        /// Instantiates a new uniqe MemcachedClient, which is configured to use a single endpoint.
        /// </summary>
        /// <param name="address"></param>
        /// <param name="port"></param>
        /// <param name="maxPoolSize"></param>
        /// <param name="keyTransformer">An IKeyTransformer implemented class for key transformations.</param>
        public MemCache( IPAddress address, Int32 port, Int32 maxPoolSize, Type keyTransformer )
        {
            MemcachedClientConfiguration mcfg = new MemcachedClientConfiguration();
            // Uses a single server through SingleNodeLocator, so all keys go to that endpoint.
            mcfg.KeyTransformer = keyTransformer;
            mcfg.NodeLocator = typeof( Enyim.Caching.Memcached.SingleNodeLocator );
            mcfg.Transcoder = typeof( Enyim.Caching.Memcached.DefaultTranscoder );
            mcfg.Servers.Add( new IPEndPoint( address, port ) );

            mcfg.SocketPool.MinPoolSize = 1;
            mcfg.SocketPool.MaxPoolSize = maxPoolSize;

			client = new MemcachedClient( mcfg );
		}


		internal MemCache( bool owned )
		{
			// Owned instances have no client yet; it is created lazily from configuration.
			this.owned = owned;
		}
		/// <summary>
		/// Lets the pool dispose an instance its users may not.
		/// </summary>
		internal void DisposeInternal()
		{
			owned = false;
			Dispose();
		}


		private MemcachedClient client;

		bool owned; // when part of a CachePool, don't let user to Dispose it

		public void Dispose()
        {
			GC.SuppressFinalize( this );

            if ( client != null )
            {
				// The client is kept, so the instance remains usable after the exception.
				if ( owned ) throw new InvalidOperationException( "You should not Dispose this instance as you didn't create it." );

                client.Dispose();
                client = null;
            }
		}


        public Int64 Increment( string key, Int64 startAt )
        {
            if ( startAt < 0 ) throw new ArgumentOutOfRangeException( "startAt" );

            if ( client == null ) Initialize();

            // A -1 result is treated as a missing key.
            long r = client.Increment( key, 1 );

            if ( r == -1 )
            {
                // it wasn't set yet (have to store as string because of Enyim's limitations);
                // Add, so only one of concurrent first callers starts it and the others increment
                if ( client.Store( StoreMode.Add, key, startAt.ToString() ) ) r = startAt; // first increment, return startAt
                else r = client.Increment( key, 1 );
            }

            return r;
        }

        public Int64 Decrement( string key )
        {
            if ( client == null ) Initialize();

            // The result is returned unchanged, including any failure value.
            return client.Decrement( key, 1 );
        }


        public bool Remove( string key )
        {
            if ( client == null ) Initialize();

            return client.Remove( key );
        }

        public bool Set( string key, Object value )
        {
            if ( client == null ) Initialize();

            return client.Store( StoreMode.Set, key, value );
        }

        public bool Set( string key, int validFor, object value )
        {
            if ( client == null ) Initialize();

            return client.Store( StoreMode.Set, key, value, TimeSpan.FromSeconds( validFor ) );
        }

        public bool Set( string key, DateTime expireAt, object value )
        {
            if ( client == null ) Initialize();

            return client.Store( StoreMode.Set, key, value, expireAt );
        }


		/// <summary>
        /// Sets the given key and value only if the last CAS value retrieved is the same as it is now.
		/// </summary>
        /// <param name="key"></param>
        /// <param name="cas"></param>
		/// <param name="value"></param>
		/// <returns></returns>
        public bool Set( string key, UInt64 cas, Object value )
        {
            if ( client == null ) Initialize();

			// Fails when another write changed the item since the CAS was read.
			return client.CheckAndSet( key, value, cas );
        }



        public bool Add( string key, int validFor, object value )
        {
			if ( client == null ) Initialize();

			// Fails when the key already exists on the server.
			return client.Store( StoreMode.Add, key, value, TimeSpan.FromSeconds( validFor ) );
        }

        public bool Add( string key, DateTime expireAt, object value )
        {
			if ( client == null ) Initialize();

			return client.Store( StoreMode.Add, key, value, expireAt );
        }




        public T Get<T>( string key, out bool success )
        {
            if ( client == null ) Initialize();

            try
            {
                Object o = client.Get( key, out success );

                // A value of the wrong type returns default(T), while success still reports what
                // the client returned.
                if ( o == null || !( o is T ) ) return ( default( T ) );
                return (T)o;
            }
            catch ( Enyim.Caching.Memcached.MemcachedClientException x )
            {
                // Client failures are logged and turned into success = false rather than thrown.
                Trace.TraceError( x.Message );
                success = false;
                return ( default( T ) );
            }
        }

        public Object Get( string key, out bool success )
        {
            if ( client == null ) Initialize();

            try
            {
                return client.Get( key, out success );
            }
            catch ( Enyim.Caching.Memcached.MemcachedClientException x )
            {
                Trace.TraceError( x.Message );
                success = false;
                return null;
            }
        }



		/// <summary>
		/// Gets an item with it's CAS value.
		/// </summary>
		/// <typeparam name="T"></typeparam>
		/// <param name="key"></param>
		/// <returns></returns>
        public CasValue<T> Get<T>( string key )
        {
            if ( client == null ) Initialize();

			// The multi-key Get is used because it also returns the CAS for each key.
			var results = client.Get( new string[] { key }, out var cas );

			if ( results != null && results.ContainsKey( key ) )
			{
				Debug.Assert( cas != null );
				Debug.Assert( cas.ContainsKey( key ) );

				var r = results[key];

				// A wrong-typed value returns null, the same as a miss.
				if ( r is T ) return new CasValue<T>( (T)r, cas[key] );
			}

            return null;
        }
    }
}
