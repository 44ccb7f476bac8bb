/*
 * Cache contract keyed by string: plain or expiring sets, adds, removes and gets that report
 * whether the key was found.
 */
using System;

namespace memcached
{
    public interface ICache
    {
        bool Set(string key, object value);
        bool Set(string key, int validFor, object value);
        bool Set(string key, DateTime expireAt, object value);

        bool Add(string key, int validFor, object value);
        bool Add(string key, DateTime expireAt, object value);

        bool Remove(string key);

        T Get<T>(string key, out bool success);
        object Get(string key, out bool success);
    }

    /// <summary>
    /// Adds counters, writes guarded by a ulong CAS token, and a get returning a CasValue.
    /// </summary>
    public interface ICacheAdvanced : ICache
    {
        long Increment(string key, long startAt);
        long Decrement(string key);

        bool Set(string key, ulong cas, object value);

        CasValue<T> Get<T>(string key);
    }
}
