/*
 * Integration tests for the cache library. They run against live cache servers through MemCache,
 * TransMemCache, RedisCache and CachePool, and against the in-process MemCacheMock for
 * ReadAheadCache and Utils. Most fixtures build keys from the current tick count, so repeated runs
 * never meet a previous run's items. The TxCache tests open ReadCommitted transaction scopes and
 * check when staged writes reach the store: on Complete, not on rollback, undone after a failed
 * commit, and not at all without the commit lock.
 */
using System;
using System.Collections;
using System.Net;
using System.Reflection;
using System.Threading;
using System.Transactions;
using NUnit.Framework;

namespace memcached
{
	[ TestFixture ]
	public class RegionTransformerTest
	{
		[ Test ]
		public void PrefixesKeys ()
		{
			string key = DateTime.Now.Ticks.ToString();
			// region rewrites keys through RegionTransformer before they reach the server, while
			// plain sends keys unchanged, so plain can observe the name region really wrote.
			using (MemCache region = new MemCache (IPAddress.Loopback, 11211, 2, typeof(RegionTransformer)))
			using (MemCache plain = new MemCache ())
			{
				Assert.IsTrue(region.Set (key, "a"), "Set");

				// RegionTransformer without a region code turns "k" into ":k"
				bool hit;
				Assert.AreEqual("a", plain.Get (":" + key, out hit));
				// The unprefixed key must miss, proving the write landed only under the
				// transformed name.
				Assert.IsNull(plain.Get (key, out hit));
			}
		}
	}

	[ TestFixture ]
	public class RedisLockTest
	{
		[ Test ]
		public void WaitsForHolder ()
		{
			string key = "lock:" + DateTime.Now.Ticks;
			using (RedisCache first = new RedisCache ())
			using (RedisCache second = new RedisCache ())
			{
				// first holds the lock, so the waiter thread's Lock call on second must block
				// until it is released.
				IDisposable held = first.Lock (key, 10);
				bool acquired = false;
				Thread waiter = new Thread (() => { using (second.Lock (key, 10)) acquired = true; });
				waiter.Start ();

				// Half a second lets the waiter reach its Lock call; acquired still being false
				// shows it is waiting, not failing.
				Thread.Sleep (500);
				Assert.IsFalse(acquired, "Lock returned while held");

				held.Dispose ();
				// The 5000 ms bound turns a waiter that never wakes into a failed test instead of
				// a hung run.
				Assert.IsTrue(waiter.Join (5000), "Lock did not return once released");
				Assert.IsTrue(acquired);
			}
		}
	}

	[ TestFixture ]
	public class ReadAheadCacheTest
	{
		[ Test ]
		public void RefreshesBeforeExpiry ()
		{
			int fetched = 0;
			ICache store = new MemCacheMock ();
			using (ReadAheadCache cache = new ReadAheadCache (store))
			{
				// The fetch function numbers its own calls, so the first fetch yields "v1", the
				// second "v2", and fetched counts them.
				cache.Register ("k", (c, key) => "v" + Interlocked.Increment (ref fetched));
				Assert.AreEqual(-1, cache.GetAvgDuration ("k"), "no expiry known");

				// a one-second lifetime is within the first estimate of the fetch time, so Get
				// refreshes the key before reading it
				Assert.IsTrue(cache.Set ("k", 1, "v0"), "Set");
				bool hit;
				Assert.AreEqual("v1", cache.Get ("k", out hit));
				Assert.AreEqual(1, cache.GetAvgDuration ("k"));

				// the timer keeps refreshing it, so it never expires in the store
				cache.Start ();
				// 2500 ms outlasts the one-second lifetime twice, so the key is still in the store
				// only if the timer kept refetching it.
				Thread.Sleep (2500);
				Assert.IsTrue(fetched > 1, "timer");
				Assert.IsNotNull(store.Get ("k", out hit), "expired");
			}
		}
	}

	[ TestFixture ]
	public class UtilsTest
	{
		[ Test ]
		public void CacheResult ()
		{
			ICache cache = new MemCacheMock ();
			int runs = 0;
			// The generator counts its runs; the second CacheResult call must return the stored
			// "v1" without running it, leaving runs at 1.
			Func<string> generator = () => "v" + ++runs;

			Assert.AreEqual("v1", Utils.CacheResult (cache, "k", generator));
			Assert.AreEqual("v1", Utils.CacheResult (cache, "k", generator));
			Assert.AreEqual(1, runs);
		}

		[ Test ]
		public void Compression ()
		{
			Assert.AreEqual("text text text", Utils.DecompressString (Utils.Compress ("text text text")));

			// the first block has the reserved block type 3
			Assert.IsNull(Utils.Decompress (new byte[] { 0xff, 0xff, 0xff, 0xff }));
		}
	}

	[ TestFixture ]
	public class TransMemCacheTest
	{
		[ Test ]
		public void PerformAndPerformOnExisting ()
		{
			string key = DateTime.Now.Ticks.ToString();
			using (MemCache mc = new MemCache ())
			using (TransMemCache tc = new TransMemCache ())
			{
				Assert.IsTrue(mc.Set (key, "a"));
				// "a" becomes "ab" through Perform, then "abc" through PerformOnExisting, which
				// the Get below checks.
				Assert.IsTrue(tc.Perform<string> (key, s => s + "b"), "Perform");
				Assert.IsTrue(tc.PerformOnExisting<string> (key, s => s + "c"), "PerformOnExisting");
				bool hit;
				Assert.AreEqual("abc", mc.Get (key, out hit));

				// a write between the read and the CAS write makes it fail
				Assert.IsFalse(tc.PerformOnExisting<string> (key, s => { mc.Set (key, "x"); return s + "d"; }), "CAS");
				// The intervening "x" survives, so the failed CAS write changed nothing.
				Assert.AreEqual("x", mc.Get (key, out hit));

				// PerformOnExisting on a key that was never stored throws instead of creating the
				// key.
				Assert.Throws<InvalidOperationException> (() => tc.PerformOnExisting<string> (key + "missing", s => s));
			}
		}
	}

	[ TestFixture ]
	public class CachePoolTest
	{
		[ Test ]
		public void PerformSeveral ()
		{
			ICache first = null, second = null;
			using (CachePool pool = new CachePool (2))
			{
				// With both actions given the same pooled instance, first and second end up as the
				// same object.
				Assert.IsTrue(pool.Perform (100, c => first = c, c => { second = c; c.Set (DateTime.Now.Ticks.ToString(), "a"); }));
				Assert.IsNotNull(first);
				Assert.AreSame(first, second);

				// an instance owned by the pool refuses Dispose
				Assert.Throws<InvalidOperationException> (() => ((MemCache)first).Dispose ());
			}
		}
	}

	[ TestFixture ]
	public class DistMemCacheTest
	{
		[ Test ]
		public void LoserGetsWinnersResult ()
		{
			string name = DateTime.Now.Ticks.ToString();
			ManualResetEvent running = new ManualResetEvent (false);
			int won = 0;
			using (MemCache winnerCache = new MemCache ())
			using (MemCache loserCache = new MemCache ())
			{
				// The winner signals once it is running, then sleeps 500 ms so the loser arrives
				// while the work is still in progress.
				Thread winner = new Thread (() => won = DistMemCache.PerformOnce<int> (winnerCache, 5, name, name + "r", c =>
					{
						running.Set ();
						Thread.Sleep (500);
						return 42;
					}));
				winner.Start ();
				Assert.IsTrue(running.WaitOne (5000));

				// The loser's function must never run; the test expects it to receive the winner's
				// 42 instead.
				int lost = DistMemCache.PerformOnce<int> (loserCache, 5, name, name + "r", c =>
					{
						Assert.Fail ("ran twice");
						return 0;
					});

				Assert.IsTrue(winner.Join (5000));
				Assert.AreEqual(42, won);
				Assert.AreEqual(42, lost);
			}
		}
	}

	[ TestFixture ]
	public class PerformanceTimerTest
	{
		[ Test ]
		public void TimesSleep ()
		{
			PerformanceTimer timer = new PerformanceTimer ();
			timer.Start ();
			Thread.Sleep (200);
			timer.Stop ();

			// Sleep guarantees at least 0.2 s, and the 1 s ceiling allows scheduler slack; the
			// message reports the measured value.
			Assert.IsTrue(timer.Seconds >= 0.2f && timer.Seconds < 1f, timer.Seconds.ToString ());
		}
	}

	[ TestFixture ]
	public class TxCacheTest
	{
		/// <summary>
		/// Every scope in this fixture uses ReadCommitted; Required joins an ambient transaction if
		/// one exists.
		/// </summary>
		static TransactionScope ReadCommitted ()
		{
			TransactionOptions options = new TransactionOptions ();
			options.IsolationLevel = IsolationLevel.ReadCommitted;
			return new TransactionScope (TransactionScopeOption.Required, options);
		}

		[ Test ]
		public void AppliesOnCompleteOnly ()
		{
			string key = DateTime.Now.Ticks.ToString();
			ICache store = new MemCache ();
			bool hit;
			Assert.IsTrue(store.Set (key, "old"));

			using (TransactionScope scope = ReadCommitted ())
			{
				ICache cache = new TxCache (store);
				Assert.IsTrue(cache.Set (key, "new"));
				Assert.AreEqual("new", cache.Get (key, out hit));
				// Inside the scope, the write is visible through the TxCache but not yet in the
				// store.
				Assert.AreEqual("old", store.Get (key, out hit), "staged");
				scope.Complete ();
			}
			Assert.AreEqual("new", store.Get (key, out hit), "Complete");

			using (TransactionScope scope = ReadCommitted ())
			{
				// Disposing the scope without Complete rolls the transaction back, so the staged
				// "rolled back" value never reaches the store.
				Assert.IsTrue(new TxCache (store).Set (key, "rolled back"));
			}
			Assert.AreEqual("new", store.Get (key, out hit), "rollback");
		}

		[ Test ]
		public void RefusesWorkOnceInactive ()
		{
			string key = DateTime.Now.Ticks.ToString();
			using (TransactionScope scope = ReadCommitted ())
			{
				ICache cache = new TxCache (new MemCache ());
				Assert.IsTrue(cache.Set (key, "a"));

				// a scope never times out on Mono, so the transaction is rolled back here
				Transaction.Current.Rollback ();
				// After the rollback, a Set returns false and a Get reports failure, rather than
				// working outside the transaction.
				Assert.IsFalse(cache.Set (key, "b"), "Set");
				bool success;
				cache.Get<string> (key, out success);
				Assert.IsFalse(success, "Get");
			}
		}

		[ Test ]
		public void UndoesPersistedWritesWhenCommitFails ()
		{
			string key = DateTime.Now.Ticks.ToString();
			ICacheAdvanced store = new MemCache ();
			bool hit;
			Assert.IsTrue(store.Set (key, "old"));

			// the CAS write persists, then the write under a token never issued fails the commit
			Assert.Throws<TransactionAbortedException> (() =>
				{
					using (TransactionScope scope = ReadCommitted ())
					{
						ICacheAdvanced cache = new TxCache (store);
						cache.Set (key, cache.Get<string> (key).CAS, "new");
						cache.Set (key + "missing", 1UL, "x");
						scope.Complete ();
					}
				});
			// "old" shows that the CAS write, already persisted during the commit, was undone when
			// the commit failed.
			Assert.AreEqual("old", store.Get (key, out hit));
		}

		[ Test ]
		public void CommitFailsWithoutCommitLock ()
		{
			string key = DateTime.Now.Ticks.ToString();
			ICache store = new MemCache ();
			ManualResetEvent held = new ManualResetEvent (false);
			// another thread holds the machine's commit lock for longer than a commit waits for it
			Thread holder = new Thread (() => DistMemCache.PerformCrossProcess (1000, Environment.MachineName, () => { held.Set (); Thread.Sleep (2000); }));
			holder.Start ();
			Assert.IsTrue(held.WaitOne (5000));

			Assert.Throws<TransactionAbortedException> (() =>
				{
					using (TransactionScope scope = ReadCommitted ())
					{
						// Here the commit must wait for the machine-wide lock that the holder
						// thread keeps, so the commit aborts.
						new TxCache (store).Set (key, "a");
						scope.Complete ();
					}
				});
			// The holder releases the lock after its two-second hold, so later tests find it free.
			Assert.IsTrue(holder.Join (5000));
		}

		[ Test ]
		public void ForgetsEndedTransactions ()
		{
			// The private static _enlistments collection is read through reflection; count treats
			// a null field as empty.
			FieldInfo enlistments = typeof(TxCache).GetField ("_enlistments", BindingFlags.NonPublic | BindingFlags.Static);
			Func<int> count = () => enlistments.GetValue (null) == null ? 0 : ((ICollection)enlistments.GetValue (null)).Count;
			// Comparing against the count taken here, not against zero, tolerates enlistments left
			// by other tests.
			int before = count ();
			string key = DateTime.Now.Ticks.ToString();
			ICacheAdvanced store = new MemCache ();

			// a commit that fails partway
			try
			{
				using (TransactionScope scope = ReadCommitted ())
				{
					new TxCache (store).Set (key, 1UL, "x");
					scope.Complete ();
				}
			}
			catch (TransactionAbortedException) {}
			Assert.AreEqual(before, count (), "failed commit");

			// a rollback on another thread, as a timeout's
			using (TransactionScope scope = ReadCommitted ())
			{
				new TxCache (store).Set (key, "x");
				Transaction tx = Transaction.Current;
				// The rollback runs on a separate thread, away from the one that enlisted, yet the
				// enlistment must still be dropped.
				Thread rollback = new Thread (() => tx.Rollback ());
				rollback.Start ();
				Assert.IsTrue(rollback.Join (5000));
			}
			Assert.AreEqual(before, count (), "rollback on another thread");
		}
	}
}
