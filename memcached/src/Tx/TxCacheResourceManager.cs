using System;
using System.Diagnostics;
using System.Collections.Generic;
using System.Transactions;

namespace memcached.Tx
{
	/// <summary>
	/// Represents a transaction enlistment for a series of cache ops.
	/// </summary>
	internal sealed class TxCacheResourceManager : BaseResourceManager
	{
		/// <summary>
		/// Milliseconds that Commit and Rollback wait for the machine-wide commit lock.
		/// </summary>
		public static int DefaultSyncTimeout = 1000;

		private readonly string id;
		private readonly string txId;
		private readonly List<ITxCacheOperation> _journal = new List<ITxCacheOperation>(2);

		private Action<string> cleanupAction;
		public ICacheAdvanced Temporary = new MemCacheMock();

		/// <summary>
		/// Enlists as a volatile resource, so staged work lives only in this process and is lost if
		/// it exits.
		/// </summary>
		public TxCacheResourceManager(Transaction tx)
		{
			id = Environment.MachineName;
			txId = tx.TransactionInformation.LocalIdentifier;
			tx.EnlistVolatile(this, EnlistmentOptions.None);
		}

		public object EnlistOperation(ITxCacheOperation operation)
		{
			Trace.TraceInformation("Executing {0}", operation.Name);
			// Runs the operation against the temporary cache first and journals it only if Execute
			// does not throw.
			var result = operation.Execute();
			_journal.Add(operation);
			return result;
		}

		public void OnCleanup(Action<string> cleanup)
		{
			cleanupAction = cleanup;
		}

		protected override bool ChangesMade
		{
			get { return _journal.Count > 0; }
		}

		protected override void Commit()
		{
			Debug.Assert(ChangesMade);

			// Removes this transaction's entry from the per-thread enlistment table so a later
			// lookup does not reuse it, also when the commit fails.
			cleanupAction(txId);

			// The cross-process lock is named after the machine, so commits from all processes on
			// one host are serialised.
			if (!DistMemCache.PerformCrossProcess(DefaultSyncTimeout, id,
				() =>
				{
					// Persist in enlistment order; the first failure throws and stops the loop,
					// leaving later operations unapplied.
					for (var i = 0; i < _journal.Count; i++)
					{
						var op = _journal[i];

						Trace.TraceInformation("Commit {0}", op.Name);
						if (!op.Persist()) 
							throw new ApplicationException(String.Format("Operation {0} failed to Commit.", op.Name));
					}
				}
				))
				throw new ApplicationException("Timed out waiting for the commit lock.");

			base.Commit();
		}

		protected override void Rollback()
		{
			Debug.Assert(ChangesMade);

			cleanupAction(txId);

			if (!DistMemCache.PerformCrossProcess(DefaultSyncTimeout, id,
				() =>
				{
					// Undo in reverse order so the earliest original value is the one that ends up
					// in the store.
					for (var i = _journal.Count - 1; i >= 0; i--)
					{
						var op = _journal[i];

						Trace.TraceInformation("Rollback {0}", op.Name);
						if (!op.Rollback())
							throw new ApplicationException(String.Format("Operation {0} failed to Rollback.", op.Name));
					}
				}
			))
				throw new ApplicationException("Timed out waiting for the commit lock.");

			base.Rollback();
		}
	}
}
