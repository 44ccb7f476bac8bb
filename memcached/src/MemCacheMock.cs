/*
 * Keeps cache entries in memory, in three dictionaries keyed alike: values, expiry times and CAS
 * tokens. Every access locks d, so the three dictionaries change together. Each write stamps the
 * key with a new token from a static counter shared by all instances, which is what the CAS
 * overload of Set compares against. Expiry is only checked when a key is touched: reads remove an
 * expired entry, while Increment and Add overwrite it. Counters are kept as Int64, and string
 * values are converted on Increment and Decrement.
 */
using System;
using System.Collections.Generic;
using System.Threading;

namespace memcached
{
    public sealed class MemCacheMock : ICacheAdvanced   // just for developers
    {
        private readonly Dictionary<string, Object> d = new Dictionary<string, Object>( 2 );
        /// <summary>
        /// DateTime.MaxValue marks an entry with no expiry.
        /// </summary>
        private readonly Dictionary<string, DateTime> expiry = new Dictionary<string, DateTime>( 2 );
        private readonly Dictionary<string, UInt64> cas = new Dictionary<string, ulong>( 2 );


        /// <summary>
        /// Static, so tokens are unique across all mock instances; the first write gets 2, since
        /// Increment returns the raised value.
        /// </summary>
        static long currentCas = 1;

        public long Increment( string key, long startAt )
        {
            System.Diagnostics.Debug.Assert( key != null );
            System.Diagnostics.Debug.Assert( startAt >= 0 );

            Object value;

            lock ( d )
            {
                // An expired counter counts as missing and starts again.
                if ( d.TryGetValue( key, out value ) && expiry[key] > DateTime.Now )
                {
                    // A stored string such as "5" is parsed and replaced by the Int64 6.
                    if ( value is Int64 ) d[key] = 1L + (Int64)value;
                    else if ( value is String ) d[key] = 1L + Convert.ToInt64( value );
                }
                else
                {
                    // The first call returns startAt itself, not startAt plus one, and the counter
                    // never expires.
                    d[key] = startAt;
                    expiry[key] = DateTime.MaxValue;
                }

                // Incrementing changes the token, so a CAS read taken before it no longer matches.
                cas[key] = (UInt64)Interlocked.Increment( ref currentCas );

                return (Int64)d[key];
            }
        }

        public long Decrement( string key )
        {
            System.Diagnostics.Debug.Assert( key != null );

            Object value;
            Int64? asLong = null;

            lock ( d )
            {
                // -1 signals a missing or expired key.
                if ( !d.TryGetValue( key, out value ) || expiry[key] <= DateTime.Now ) return -1;

                if ( value is Int64 ) asLong = (Int64)value;
                else if ( value is String ) asLong = Convert.ToInt64( value );

                // Clamps at zero: 1 becomes 0 and 0 stays 0, as does a value of any other type.
                if ( asLong != null && asLong.Value > 0 ) d[key] = asLong.Value - 1;
                else d[key] = 0L;

                cas[key] = (UInt64)Interlocked.Increment( ref currentCas );

                return (Int64)d[key];
            }
        }



        public bool Remove( string key )
        {
            System.Diagnostics.Debug.Assert( key != null );

            lock ( d )
            {
                d.Remove( key );
                expiry.Remove( key );
                cas.Remove( key );
            }

            // Reports success whether or not the key existed.
            return true;
        }

        public bool Set( string key, object value )
        {
            System.Diagnostics.Debug.Assert( key != null );
            System.Diagnostics.Debug.Assert( value != null );

            lock ( d )
            {
                d[key] = value;
                // Overwrites any earlier expiry, so the entry no longer expires.
                expiry[key] = DateTime.MaxValue;
                cas[key] = (UInt64)Interlocked.Increment( ref currentCas );
            }

            return true;
        }

        public bool Set( string key, int validFor, object value )
        {
            System.Diagnostics.Debug.Assert( key != null );
            System.Diagnostics.Debug.Assert( value != null );
            System.Diagnostics.Debug.Assert( validFor > 0 );

            lock ( d )
            {
                d[key] = value;
                // Relative expiry, e.g. validFor 30 gives now plus 30 seconds.
                expiry[key] = DateTime.Now.AddSeconds( validFor );
                cas[key] = (UInt64)Interlocked.Increment( ref currentCas );
            }

            return true;
        }

        public bool Set( string key, DateTime expireAt, object value )
        {
            System.Diagnostics.Debug.Assert( key != null );
            System.Diagnostics.Debug.Assert( value != null );
            System.Diagnostics.Debug.Assert( expireAt > DateTime.MinValue );

            lock ( d )
            {
                d[key] = value;
                expiry[key] = expireAt;
                cas[key] = (UInt64)Interlocked.Increment( ref currentCas );
            }

            return true;
        }

        public bool Set( string key, ulong cas, object value )
        {
            System.Diagnostics.Debug.Assert( key != null );
            System.Diagnostics.Debug.Assert( value != null );

            lock ( d )
            {
                ulong storedCas;

                // Fails when the key was never written or was written again since the token was
                // read, e.g. read token 7 but stored token 9.
                if ( !this.cas.TryGetValue( key, out storedCas ) || storedCas != cas ) return false;

                d[key] = value;
                // A successful CAS write clears any expiry the entry had.
                expiry[key] = DateTime.MaxValue;
                this.cas[key] = (UInt64)Interlocked.Increment( ref currentCas );
            }

            return true;
        }



        public bool Add( string key, int validFor, object value )
        {
            System.Diagnostics.Debug.Assert( key != null );
            System.Diagnostics.Debug.Assert( value != null );
            System.Diagnostics.Debug.Assert( validFor > 0 );

            lock ( d )
            {
                DateTime en;

                // Adds when the key is absent or expired; an entry whose expiry equals the current
                // moment still counts as present here.
                if ( !expiry.TryGetValue( key, out en ) || en < DateTime.Now )
                {
                    expiry[key] = DateTime.Now.AddSeconds( validFor );
                    d[key] = value;
                    cas[key] = (UInt64)Interlocked.Increment( ref currentCas );

                    return true;
                }

                return false;
            }
        }

        public bool Add( string key, DateTime expireAt, object value )
        {
            System.Diagnostics.Debug.Assert( key != null );
            System.Diagnostics.Debug.Assert( value != null );
            System.Diagnostics.Debug.Assert( expireAt > DateTime.MinValue );

            lock ( d )
            {
                DateTime en;

                if ( !expiry.TryGetValue( key, out en ) || en < DateTime.Now )
                {
                    expiry[key] = expireAt;
                    d[key] = value;
                    cas[key] = (UInt64)Interlocked.Increment( ref currentCas );

                    return true;
                }

                return false;
            }
        }


        public T Get<T>( string key, out bool success )
        {
            System.Diagnostics.Debug.Assert( key != null );
            // Success stays true even on a miss; a miss shows only as default(T).
            success = true;

            Object value;

            lock ( d )
            {
                // A value of another type returns default and is left in place, even if it has
                // expired.
                if ( d.TryGetValue( key, out value ) && value != null && value is T )
                {
                    if ( expiry[key] > DateTime.Now ) return (T)value;

                    // expired:
                    expiry.Remove( key );
                    cas.Remove( key );
                    d.Remove( key );
                }
            }

            return default( T );
        }

        public object Get( string key, out bool success )
        {
            System.Diagnostics.Debug.Assert( key != null );
            success = true;

            Object value;

            lock ( d )
            {
                if ( d.TryGetValue( key, out value ) && value != null )
                {
                    // An expired entry is removed here and reported as a miss.
                    if ( expiry[key] > DateTime.Now ) return value;

                    // expired:
                    expiry.Remove( key );
                    cas.Remove( key );
                    d.Remove( key );
                }
            }

            return null;
        }

        public CasValue<T> Get<T>( string key )
        {
            System.Diagnostics.Debug.Assert( key != null );

            Object value;

            lock ( d )
            {
                if ( d.TryGetValue( key, out value ) && value != null && value is T )
                {
                    if ( expiry[key] > DateTime.Now )
                    {
                        // The token returned is what a later CAS Set must pass to succeed.
                        return new CasValue<T>( (T)value, cas[key] );
                    }

                    // expired:
                    expiry.Remove( key );
                    cas.Remove( key );
                    d.Remove( key );
                }
            }

            return null;
        }
    }
}
