/*
 * Presents a cache whose writes join the ambient System.Transactions transaction. Each call finds
 * or creates a TxCacheResourceManager for the current transaction on this thread and wraps the
 * request in an operation object. EnlistOperation runs that operation on the manager's temporary
 * cache and journals it. The journal is replayed on the real store at commit and undone in reverse
 * at rollback. When the transaction is no longer active, calls return a failure value and do
 * nothing.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Transactions;

namespace memcached
{
	public sealed class TxCache : ICacheAdvanced
	{
		private readonly ICache real;

		[DebuggerHidden]
		public TxCache(ICache store)
		{
			if (store == null) throw new ArgumentNullException("store");
			real = store;
		}

		/// <summary>
		/// Per-thread table keyed by the transaction's local id; it is created lazily because a
		/// field initializer would run on one thread only.
		/// </summary>
		[ThreadStatic]
		private static Dictionary<string, Tx.TxCacheResourceManager> _enlistments;

		private static Tx.TxCacheResourceManager GetEnlistment()
		{
			var tx = Transaction.Current;
			if (tx == null) throw new InvalidOperationException("TxCache can only use used inside TransactionScope.");
			// Other isolation levels are rejected, even Serializable, the TransactionScope
			// default.
			if (tx.IsolationLevel != IsolationLevel.ReadCommitted && tx.IsolationLevel != IsolationLevel.RepeatableRead)
				throw new InvalidOperationException("Isolation level not supported.");

			// Once the transaction is aborting or finished, no new enlistment is made and callers
			// fall back to their failure values.
			if (tx.TransactionInformation.Status != TransactionStatus.Active) return null;

			if (_enlistments == null) _enlistments = new Dictionary<string, Tx.TxCacheResourceManager>(1);

			Tx.TxCacheResourceManager enlistment;
			var id = tx.TransactionInformation.LocalIdentifier;
			var table = _enlistments;
			// Locked because the cleanup callback may remove entries at the same time.
			lock (table)
			{
				if (!table.TryGetValue(id, out enlistment))
				{
					enlistment = new Tx.TxCacheResourceManager(tx);
					table.Add(id, enlistment);
					// Cleanup runs on the commit or rollback thread, which may differ from this
					// thread, so it removes the entry from this thread's table.
					enlistment.OnCleanup(transId =>
					{
						lock (table) table.Remove(transId);
					});
				}
			}

			return enlistment;
		}

		public long Increment(string key, long startAt)
		{
			// The store's type is checked before enlisting, so nothing is journaled for a store
			// that can't increment.
			if (!(real is ICacheAdvanced)) throw new NotSupportedException("Requires ICacheAdvanced store");

			var enlistment = GetEnlistment();
			// -1 signals "no active transaction", unlike Decrement, which returns 0.
			if (enlistment == null) return -1;

			var op = new Tx.IncrementOp((ICacheAdvanced)real, enlistment.Temporary, key, startAt);
			// The temporary cache's new counter value is returned, not the store's; the store
			// changes only at commit.
			return (long)enlistment.EnlistOperation(op);
		}

		public long Decrement(string key)
		{
			if (!(real is ICacheAdvanced)) throw new NotSupportedException("Requires ICacheAdvanced store");

			var enlistment = GetEnlistment();
			if (enlistment == null) return 0;

			var op = new Tx.DecrementOp((ICacheAdvanced)real, enlistment.Temporary, key);
			return (long)enlistment.EnlistOperation(op);
		}

		public bool Remove(string key)
		{
			var enlistment = GetEnlistment();
			if (enlistment == null) return false;
			
			var op = new Tx.RemoveOp(real, enlistment.Temporary, key);
			return (bool) enlistment.EnlistOperation(op);
		}

		public bool Set(string key, object value)
		{
			var enlistment = GetEnlistment();
			if (enlistment == null) return false;

			var op = new Tx.SetOp(real, enlistment.Temporary, key, value);
			return (bool) enlistment.EnlistOperation(op);
		}

		public bool Set(string key, int validFor, object value)
		{
			var enlistment = GetEnlistment();
			if (enlistment == null) return false;

			var op = new Tx.SetExOp(real, enlistment.Temporary, key, value, validFor);
			return (bool)enlistment.EnlistOperation(op);
		}

		public bool Set(string key, DateTime expireAt, object value)
		{
			var enlistment = GetEnlistment();
			if (enlistment == null) return false;

			var op = new Tx.SetExOp(real, enlistment.Temporary, key, value, expireAt);
			return (bool)enlistment.EnlistOperation(op);
		}

		/// <summary>
		/// The CAS token is replayed unchanged against the store at commit.
		/// </summary>
		public bool Set(string key, ulong cas, object value)
		{
			if (!(real is ICacheAdvanced)) throw new NotSupportedException("Requires ICacheAdvanced store");

			var enlistment = GetEnlistment();
			if (enlistment == null) return false;

			var op = new Tx.SetExOp(real, enlistment.Temporary, key, value, cas);
			return (bool)enlistment.EnlistOperation(op);
		}

		public bool Add(string key, int validFor, object value)
		{
			var enlistment = GetEnlistment();
			if (enlistment == null) return false;

			var op = new Tx.AddOp(real, enlistment.Temporary, key, value, validFor);
			return (bool)enlistment.EnlistOperation(op);
		}

		public bool Add(string key, DateTime expireAt, object value)
		{
			var enlistment = GetEnlistment();
			if (enlistment == null) return false;

			var op = new Tx.AddOp(real, enlistment.Temporary, key, value, expireAt);
			return (bool)enlistment.EnlistOperation(op);
		}

		public T Get<T>(string key, out bool success)
		{
			var enlistment = GetEnlistment();
			if (enlistment == null)
			{
				success = false;
				return default(T);
			}

			var op = new Tx.GetOp<T>(real, enlistment.Temporary, key);
			var res = enlistment.EnlistOperation(op);

			success = op.Success;
			// A value of another type, such as a string when T is int, yields default(T) while
			// success may still be true.
			if (res != null && res is T) return (T)res;
			return default(T);
		}

		public object Get(string key, out bool success)
		{
			var enlistment = GetEnlistment();
			if (enlistment == null)
			{
				success = false;
				return false;
			}

			var op = new Tx.GetOp(real, enlistment.Temporary, key);
			var res = enlistment.EnlistOperation(op);

			success = op.Success;
			// Returns whichever cache answered: the temporary one when it has a non-null value,
			// otherwise the store.
			return res;
		}

		public CasValue<T> Get<T>(string key)
		{
			if (!(real is ICacheAdvanced)) throw new NotSupportedException("Requires ICacheAdvanced store");

			var enlistment = GetEnlistment();
			if (enlistment == null) return null;
			
			var op = new Tx.GetCasOp<T>((ICacheAdvanced)real, enlistment.Temporary, key);
			// The as-cast yields null when the operation returns anything other than a
			// CasValue<T>.
			return enlistment.EnlistOperation(op) as CasValue<T>;
		}
	}
}
