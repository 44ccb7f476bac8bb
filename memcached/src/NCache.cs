/*
 * Adapts a named NCache Express cache to the ICache interface by passing removals, stores and
 * lookups through to it. The constructor opens the cache with exceptions turned on, so the Set and
 * Add methods catch OperationFailedException, trace its message and return false rather than
 * throwing. Timed stores turn a number of seconds into an absolute local-time expiry and use no
 * sliding expiry. Dispose releases the cache and clears the field.
 */
using System;
using System.Collections.Generic;
using Alachisoft.NCacheExpress.Web.Caching;
using Alachisoft.NCacheExpress.Runtime.Exceptions;
using System.Diagnostics;

namespace memcached
{
    public class NCache : ICache, IDisposable
    {
        private Alachisoft.NCacheExpress.Web.Caching.Cache c;
        public NCache(string id)
        {
            c = Alachisoft.NCacheExpress.Web.Caching.NCache.InitializeCache(id);
            // With exceptions enabled, failed operations are raised as exceptions, which the Set
            // and Add methods catch.
            c.ExceptionsEnabled = true;
        }

        /// <summary>
        /// Opens the cache whose id is "ncache".
        /// </summary>
        public NCache()
            : this("ncache")
        {
        }


        #region ICache Members

        public bool Remove(string key)
        {
            // Nothing is caught here, so an exception from the cache reaches the caller; otherwise
            // the result is always true.
            c.Remove(key);

            return true;
        }

        public bool Set(string key, object value)
        {
            try
            {
                // Untimed entries get Normal priority, while every timed Set and Add uses
                // AboveNormal.
                c.Insert(key, value, null, Cache.NoAbsoluteExpiration, Cache.NoSlidingExpiration, CacheItemPriority.Normal);

                return true;
            }
            catch (OperationFailedException e)
            {
                Trace.TraceError(e.Message);
                return false;
            }
        }

        public bool Set(string key, int validFor, object value)
        {
            try
            {
                // The expiry is local now plus validFor seconds: a validFor of 60 at 12:00:00
                // expires at 12:01:00.
                c.Insert(key, value, null, DateTime.Now.AddSeconds(validFor), Cache.NoSlidingExpiration, CacheItemPriority.AboveNormal);
                return true;
            }
            catch (OperationFailedException e)
            {
                Trace.TraceError(e.Message);
                return false;
            }
        }

        public bool Set(string key, DateTime expireAt, object value)
        {
            try
            {
                c.Insert(key, value, null, expireAt, Cache.NoSlidingExpiration, CacheItemPriority.AboveNormal);
                return true;
            }
            catch (OperationFailedException e)
            {
                Trace.TraceError(e.Message);
                return false;
            }
        }

        public bool Add(string key, int validFor, object value)
        {
            try
            {
                // This is the same as the timed Set, except that it calls the cache's Add instead
                // of Insert.
                c.Add(key, value, null, DateTime.Now.AddSeconds(validFor), Cache.NoSlidingExpiration, CacheItemPriority.AboveNormal);
                return true;
            }
            catch (OperationFailedException e)
            {
                Trace.TraceError(e.Message);
                return false;
            }
        }

        public bool Add(string key, DateTime expireAt, object value)
        {
            try
            {
                c.Add(key, value, null, expireAt, Cache.NoSlidingExpiration, CacheItemPriority.AboveNormal);
                return true;
            }
            catch (OperationFailedException e)
            {
                Trace.TraceError(e.Message);
                return false;
            }
        }

        /// <summary>
        /// success is always true, even when the key is missing or the value is not a T; both cases
        /// return default(T), for example 0 for int.
        /// </summary>
        public T Get<T>(string key, out bool success)
        {
            object ret = c.Get(key);
            success = true;
            if (ret != null && ret is T)
                return (T)ret;
            else
                return default(T);
        }

        public object Get(string key, out bool success)
        {
            object ret = c.Get(key);
            success = true;
            // success is set to true whatever the lookup returned.
            return ret;
        }


        #endregion

        #region IDisposable Members

        public void Dispose()
        {
            GC.SuppressFinalize(this);
            // The null check and the cleared field make a second Dispose call do nothing.
            if (c != null)
            {
                c.Dispose();
                c = null;
            }
        }

        #endregion
    }
}
