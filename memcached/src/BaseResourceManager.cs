/*
 * Implements the System.Transactions two-phase and single-phase callbacks on top of three hooks
 * that a subclass supplies: ChangesMade, Commit and Rollback. When nothing changed, Prepare and
 * SinglePhaseCommit just call Done. If a single-phase commit fails, Rollback runs and the original
 * exception goes out through Aborted. Errors thrown during rollback are only traced.
 */
using System;
using System.Diagnostics;
using System.Transactions;

namespace memcached
{
	public abstract class BaseResourceManager : ISinglePhaseNotification
	{
		protected abstract bool ChangesMade { get; }
		protected virtual void Commit() { Trace.TraceInformation("Committed"); }
		protected virtual void Rollback() { Trace.TraceInformation("Rolled back"); }

		public void Commit(Enlistment enlistment)
		{
			Commit();
			enlistment.Done(); 
		}

		public void InDoubt(Enlistment enlistment)
		{
			Trace.TraceWarning("InDoubt");
			enlistment.Done();
		}

		public void Prepare(PreparingEnlistment preparingEnlistment)
		{
			// Calling Done here is a read-only vote, so the manager gets no commit or rollback
			// call; Prepared promises one later.
			if (ChangesMade) preparingEnlistment.Prepared();
			else preparingEnlistment.Done();
		}

		public void Rollback(Enlistment enlistment)
		{
			try
			{
				if (ChangesMade) Rollback();
			}
			catch (Exception ex)
			{
				Trace.TraceError(ex.ToString());
			}

			enlistment.Done();
		}

		public void SinglePhaseCommit(SinglePhaseEnlistment singlePhaseEnlistment)
		{
			if (!ChangesMade)
			{
				singlePhaseEnlistment.Done();
				return;
			}

			try
			{
				// A failing commit aborts the transaction with that exception; operations
				// persisted before the failure are undone first.
				Commit();
			}
			catch (Exception ex)
			{
				try
				{
					Rollback();
				}
				catch (Exception undo)
				{
					Trace.TraceError(undo.ToString());
				}

				// The commit exception, not any rollback error, is what the transaction reports.
				singlePhaseEnlistment.Aborted(ex);
				return;
			}

			singlePhaseEnlistment.Committed();
		}
	}
}
