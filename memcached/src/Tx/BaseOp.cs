/*
 * Base for transactional cache operations, holding the real store and a temporary cache;
 * subclasses run Execute against the temporary one and Persist and Rollback against the store.
 */
using System.Diagnostics;

namespace memcached.Tx
{
	internal abstract class BaseOp : ITxCacheOperation
	{
		protected readonly ICache Store;
		protected readonly ICache Temp;

		public abstract string Name { get; }
		public abstract object Execute();
		public abstract bool Persist();
		public abstract bool Rollback();

		[DebuggerHidden]
		protected BaseOp(ICache real, ICache temp)
		{
			Store = real;
			Temp = temp;
		}
	}
}
