/*
 * Coordinates work across callers. The cache-based PerformOnce runs an operation only when adding
 * a "lock:" entry succeeds, and otherwise returns false. The generic overload stores the winner's
 * result under resultKey, and callers that lost poll for it. PerformCrossProcess serializes an
 * operation among processes on one machine with a named semaphore instead.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;

namespace memcached
{
	public static class DistMemCache
	{
		public static T PerformOnce<T>(ICache client, int maxOperationTimeout, string lockName, string resultKey,
			Func<ICache, T> operation)
		{
			T output = default(T);

			Action innerOp = () =>
			{
				var started = DateTime.Now;
				object result = operation(client);

				if (DateTime.Now.Subtract(started).TotalSeconds > maxOperationTimeout)
				{
					Trace.TraceWarning("PerformOnce: Operation for '{1}' lasted longer than maxOperationTimeout of {0}s",
						maxOperationTimeout, resultKey);
				}

				if (result == null)
					Trace.TraceError("PerformOnce: Result of operation cannot be null for '{0}'", resultKey);
				else
				{
					if (!client.Set(resultKey, result)) Trace.TraceWarning("PerformOnce: Failed to save result for '{0}'", resultKey);
					output = (T)result;
				}
			};

			// Losing the lock means another caller is expected to be producing the result, so poll
			// the cache for it.
			if (!PerformOnce(client, maxOperationTimeout, lockName, innerOp))
			{
				var started = DateTime.Now;
				object result;
				bool found;
				do
				{
					result = client.Get(resultKey, out found);
					// Null never counts as a result, because the winner refuses to store null.
					if (found && result!=null) break;
					Thread.Sleep(250);

					var now = DateTime.Now;
					var diff = now.Subtract(started);
					// The deadline is checked after each sleep, so maxOperationTimeout 5 allows
					// about 20 polls of 250 ms before giving up.
					if (diff.TotalSeconds > maxOperationTimeout) break;
				} while (true);

				// On timeout the method returns default(T), the same value as a failed or
				// null-returning operation.
				if (!found || result==null) Trace.TraceError("PerformOnce: Timed out to retrieve result for '{0}'", resultKey);
				else output = (T)result;
			}

			return output;
		}

		public static bool PerformOnce(ICache client, int maxOperationTimeout, string lockName,
			Action operation)
		{
			if (maxOperationTimeout < 1) throw new ArgumentOutOfRangeException("maxOperationTimeout");
			if (client == null) throw new ArgumentNullException("client");
			if (operation == null) throw new ArgumentNullException("operation");
			if (lockName == null) throw new ArgumentNullException("lockName");

			var lockKey = "lock:" + lockName;
			// The entry holds the acquisition time in ticks, so a caller that fails to add it can
			// judge whether it is stale.
			if (client.Add(lockKey, maxOperationTimeout, DateTime.Now.Ticks))
			{
				try
				{
					operation();
					return true;
				}
				finally
				{
					// Runs even if the operation throws, so a failed run doesn't block others
					// until the entry expires.
					if (!client.Remove(lockKey)) Trace.TraceWarning("PerformOnce: Failed to remove lock item '{0}'", lockKey);
				}
			}
			else
			{
				var found = false;
				var ticksLock = client.Get<long>(lockKey, out found);

				// A missing or unreadable entry (ticks 0) is not treated as stale; the caller
				// simply gets false.
				if (found && ticksLock > 0)
				{
					// check if there's a lost lock item
					if (new DateTime(ticksLock).AddSeconds(maxOperationTimeout) < DateTime.Now)
					{
						if (!client.Remove(lockKey)) Trace.TraceWarning("PerformOnce: Failed to remove stale lock item '{0}'", lockKey);
						// Takes the lock again, so of several callers that found it stale only one runs.
						return PerformOnce(client, maxOperationTimeout, lockName, operation);
					}
				}

				return false;
			}
		}

		public static bool PerformCrossProcess(int lockTimeout, string lockName, Action operation)
		{
			if (lockTimeout < 1) throw new ArgumentOutOfRangeException("lockTimeout");
			if (operation == null) throw new ArgumentNullException("operation");
			if (lockName == null) throw new ArgumentNullException("lockName");

			// The Global\ prefix makes the name shared by all sessions on the machine, so every
			// process using the same lockName waits on one count.
			var semaphoreName = @"Global\SC_" + lockName;

			bool processSharesSemaphore;
			using (var semaphore = new Semaphore(1, 1, semaphoreName, out processSharesSemaphore))
			{
				// The out flag is true when this call created the semaphore; with a count of 1,
				// its untimed wait returns at once.
				if (processSharesSemaphore) 
					processSharesSemaphore = semaphore.WaitOne();
				else
				{
					try
					{
						processSharesSemaphore = semaphore.WaitOne(lockTimeout);
					}
					catch (AbandonedMutexException)
					{
						processSharesSemaphore = true;
					}
				}

				if (processSharesSemaphore)
				{
					try
					{
						operation();
					}
					finally
					{
						semaphore.Release();
					}
				}
			}
			
			// False means the wait timed out and the operation did not run.
			return processSharesSemaphore;
		}
	}
}
