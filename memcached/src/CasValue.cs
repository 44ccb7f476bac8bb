/*
 * Immutable pair of a cached value and the CAS token read with it.
 */
using System;

namespace memcached
{
    public sealed class CasValue<T>
    {
        public CasValue( T value, UInt64 cas )
		{
			this.Value = value;
			this.CAS = cas;
		}

		public T Value { get; private set; }

		public UInt64 CAS { get; private set; }
    }
}
