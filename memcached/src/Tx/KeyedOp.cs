/*
 * Adds the single cache key that keyed operations act on.
 */
using System.Diagnostics;

namespace memcached.Tx
{
	internal abstract class KeyedOp : BaseOp
	{
		protected readonly string Key;

		[DebuggerHidden]
		protected KeyedOp(ICache real, ICache temp,string key) : base(real, temp)
		{
			Key = key;
		}
	}
}
