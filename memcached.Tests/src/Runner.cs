/*
 * Tests several ICache back ends against one shared set of checks. MemCacheTestBase holds the set,
 * get, remove, expiry and add tests, each calling the abstract GetCache for its cache.
 * MemCacheTestBaseExt adds counter and CAS tests. Each fixture only picks the back end, and some
 * add their own tests or a longer Wait. Runner starts the NUnit GUI on this assembly; if that
 * fails, it calls Run on four fixtures, which invokes their public methods by reflection.
 * TxCacheReadCommittedTest reruns the base tests through TxCache inside TransactionScopes.
 */
using System;
using NUnit.Framework;
using System.Reflection;
using System.IO;
using System.Configuration;
using System.Diagnostics;
using System.Threading;
using System.Transactions;

namespace memcached
{
	public class Runner
	{
		/// <summary>
		/// Folder read from the app settings. It holds NUnit-x86.exe, and its lib subfolder holds
		/// the assemblies that CurrentDomain_AssemblyResolve loads.
		/// </summary>
		static readonly string nunit = ConfigurationManager.AppSettings["nunit"];

		[ STAThread ]
		public static void Main ()
		{
			// The handler must be in place before ExecuteAssembly, so the NUnit executable can
			// find its own libraries in the NUnit folder.
			AppDomain.CurrentDomain.AssemblyResolve += new ResolveEventHandler (CurrentDomain_AssemblyResolve);
			try { // put NUnit lib NUnit-x86.exe launch on top of local libs
				// Passes this test assembly's own path as the only argument, so the GUI opens with
				// these fixtures loaded.
				AppDomain.CurrentDomain.ExecuteAssembly (Path.Combine(nunit, "NUnit-x86.exe"), null, new string[]{Assembly.GetExecutingAssembly ().Location});
			} catch {
				// Any failure to start NUnit falls through to this manual run. The fixtures run in
				// this order, and RedisTest is not among them. An assertion failure stops the run,
				// so "All passed" is written only when every invoked test returned.
				new MemCacheMockTest ().Run ();
				new MemCacheTest ().Run ();
				new NCacheTest ().Run ();
				new TxCacheReadCommittedTest ().Run ();
				Trace.WriteLine ("All passed");
			}
		}

		static Assembly CurrentDomain_AssemblyResolve (object sender, ResolveEventArgs args)
		{
			// Assembly names arrive as "Name, Version=..., Culture=..., PublicKeyToken=...", so
			// the text before the first comma is the simple name. For example, "nunit.framework,
			// Version=..." maps to lib\nunit.framework.dll.
			int comma = args.Name.IndexOf (",");
			string dllName = Path.Combine (Path.Combine (nunit, "lib"), args.Name.Substring (0, comma) + ".dll");
			// an assembly the folder doesn't hold is left to the usual lookup
			if (!File.Exists (dllName)) return null;
			Assembly asm = Assembly.LoadFrom (dllName);
			// Checks in debug builds that the file found by simple name is the exact version and
			// identity that was requested.
			Debug.Assert (asm.FullName == args.Name);
			return asm;
		}

	}

	public abstract class MemCacheTestBase 
	{
		/// <summary>
		/// Shared by every fixture in the process, so keys from different fixtures also differ
		/// within one clock tick.
		/// </summary>
		static int key = 0;

		protected abstract ICache GetCache ();

		[ Test ]
		public void SetGet ()
		{
			ICache cache = GetCache();
			string key = GetKey();
			Assert.IsTrue(cache.Set (key, "b"), "Set");

			bool hit;
			// Throughout these tests, hit reports whether the call succeeded, not whether the key
			// held a value.
			object v = cache.Get (key, out hit);
			Assert.IsTrue(hit);
			Assert.IsTrue("b".Equals(v), "Get");

			Assert.IsTrue(cache.Set (key, "c"), "Set");
			v = cache.Get (key, out hit);
			Assert.IsTrue(hit);
			Assert.IsTrue("c".Equals(v), "Get");
		}

		[ Test ]
		public void Remove ()
		{
			ICache cache = GetCache();
			string key = GetKey();
			Assert.IsTrue(cache.Set (key, "b"), "Set");

			Assert.That(cache.Remove (key));
			bool hit;
			object v = cache.Get (key, out hit);
			// A missing key is expected to give hit true with a null value, not hit false.
			Assert.IsTrue(hit);
			Assert.IsTrue(v == null, "Get");
		}


		[ Test ]
		public void ExpireAt ()
		{
			ICache cache = GetCache();
			string key = GetKey();
			// Expires 1100 ms ahead. With the default Wait, the later sleep is 1300 + 500 = 1800
			// ms, well past expiry.
			bool set = cache.Set (key, DateTime.Now.AddMilliseconds(1100), "b");
			bool hit;
			object v = cache.Get (key, out hit);
			Assert.IsTrue(set, "Set");
			Assert.IsTrue(hit);
			Assert.IsTrue("b".Equals(v), "Get");

			Thread.Sleep (Wait + 500);
			v = cache.Get (key, out set);
			Assert.IsTrue(set);
			Assert.IsTrue(v == null, "Get");
		}

		[ Test ]
		public void ValidFor ()
		{
			ICache cache = GetCache();
			string key = GetKey();
			// The int overload sets a validity period. The test expects the entry gone once Wait
			// has elapsed: 1300 ms by default, longer for NCache and Redis.
			Assert.IsTrue(cache.Set (key, 1, "b"), "Set");
			bool hit;
			object v = cache.Get (key, out hit);
			Assert.IsTrue(hit);
			Assert.IsTrue("b".Equals(v), "Get");

			Thread.Sleep (Wait);
			v = cache.Get (key, out hit);
			Assert.IsTrue(hit);
			Assert.IsTrue(v == null, "Get");
		}

		[ Test ]
		public void AddValidFor()
		{
			ICache cache = GetCache();
			string key = GetKey();
			Assert.IsTrue(cache.Add (key, 1, "b"), "Add");
			Thread.Sleep (Wait);
			bool hit;
			object v = cache.Get (key, out hit);
			Assert.IsTrue(hit);
			Assert.IsTrue(v == null, "Get");
		}


		[ Test ]
		public void AddExpireAt()
		{
			ICache cache = GetCache();
			string key = GetKey();
			Assert.IsTrue(cache.Add (key, DateTime.Now.AddMilliseconds(300), "b"), "Add");
			Thread.Sleep (Wait);
			bool hit;
			object v = cache.Get (key, out hit);
			Assert.IsTrue(hit);
			Assert.IsTrue(v == null, "Get");
		}

		[ Test ]
		public void AddExisting ()
		{
			ICache cache = GetCache();
			string key = GetKey();
			Assert.IsTrue(cache.Set (key, "a"));

			// Add must refuse a key that already holds a live value and must leave that value
			// unchanged.
			Assert.IsTrue(!cache.Add (key, 1, "b"), "Add");
			bool hit;
			object v = cache.Get (key, out hit);
			Assert.IsTrue(hit);
			Assert.IsTrue("a".Equals(v), "Get");
		}


		[ Test ]
		public void AddExpired ()
		{
			ICache cache = GetCache();
			string key = GetKey();
			// The entry expires after 200 ms, and the sleep of Wait lets it lapse. Add must then
			// treat the key as free, and "b" with validity 2 must still be there 100 ms later.
			Assert.IsTrue(cache.Set (key, DateTime.Now.AddMilliseconds(200), "a"));
			Thread.Sleep (Wait);
			Assert.IsTrue(cache.Add (key, 2, "b"), "Add");
			Thread.Sleep (100);
			bool hit;
			object v = cache.Get (key, out hit);
			Assert.IsTrue(hit);
			Assert.IsTrue("b".Equals(v), "Get");
		}

		protected string GetKey() 
		{ 
			// Adds the tick count to a rising counter. Two calls in the same tick, say at 5000
			// ticks with the counter at 7 and then 8, give "5007" and "5008".
			return (DateTime.Now.Ticks + key++).ToString(); 
		}

		/// <summary>
		/// Milliseconds the expiry tests sleep before expecting an entry to be gone. Back ends
		/// whose expiry takes longer override it.
		/// </summary>
		protected virtual int Wait 
		{
			get
			{ 
				return 1300; 
			}
		}

		public virtual void Run ()
		{
			// Only public instance methods are taken. The protected GetCache, GetKey and Wait
			// never run, and the skipped names are the object methods that would otherwise be
			// called. MethodInfo.Invoke wraps any assertion failure in a
			// TargetInvocationException.
			MethodInfo[] methodInfos = GetType ().GetMethods (BindingFlags.Public | BindingFlags.Instance);
			foreach (MethodInfo methodInfo in methodInfos) 
			{
				if (methodInfo.Name == "Run" || methodInfo.Name == "ToString" || methodInfo.Name == "Equals" || methodInfo.Name == "GetHashCode" || methodInfo.Name == "GetType")
					continue;
				methodInfo.Invoke (this, null);
			}
		}
	}

	public abstract class MemCacheTestBaseExt : MemCacheTestBase
	{
		[ Test ]
		public virtual void Interop ()
		{
			ICacheAdvanced cache = (ICacheAdvanced)GetCache();
			string key = GetKey();
			// Redis gets an int stored through its own client, so the counter commands see a
			// number; other back ends get the string "1".
			if (cache is RedisCache)
				Assert.IsTrue(((ServiceStack.CacheAccess.ICacheClient)((RedisCache)cache).Client).Set<int> (key, 1), "Set");
			else
				Assert.IsTrue(((ICache)cache).Set (key, "1"), "Set");

			// From the stored 1, the test expects Increment to return 2, and each Decrement to
			// step down by one.
			long val = cache.Increment (key, 111);
			Assert.IsTrue(val == 2);

			val = cache.Decrement (key);
			Assert.IsTrue(val == 1);

			val = cache.Decrement (key);
			Assert.IsTrue(val == 0);

			val = cache.Decrement (key);
			Assert.IsTrue(val <= 0); // memcache = 0, redis = 0xfffffffffffffff

			key = GetKey();
			// Decrement on a key never stored is expected to return -1.
			val = cache.Decrement(key);
			Assert.IsTrue(val == -1);
		} 
		
		
		[ Test ]
		public virtual void SetCasInvalid ()
		{
			ICacheAdvanced cache = (ICacheAdvanced)GetCache();
			string key = GetKey();
			
			try 
			{ 
				// A CAS set on a key that was never stored must fail and leave nothing readable.
				// Back ends throwing NotImplementedException for CAS pass these tests without
				// checking.
				Assert.IsTrue(!cache.Set (key, 100UL, "b"), "Set");
				bool hit;
				object v = ((ICache)cache).Get (key, out hit);
				Assert.IsTrue(hit);
				Assert.IsTrue(v == null, "Get");
			} 
			catch (NotImplementedException) {}
		} 


		[ Test ]
		public virtual void SetCas ()
		{
			ICacheAdvanced cache = (ICacheAdvanced)GetCache();
			string key = GetKey();
			Assert.IsTrue(((ICache)cache).Set (key, "b"), "Set");
			try 
			{ 
				CasValue<string> value = cache.Get<string> (key);
				Assert.IsTrue(value != null, "GetCas");
				Assert.IsTrue(value.Value == "b", "GetCas");
				// A zero CAS token is not accepted, and after the CAS set succeeds the token must
				// change.
				Assert.IsTrue(value.CAS != 0, "GetCas");

				Assert.IsTrue(cache.Set (key, value.CAS, "c"), "SetCas");
				CasValue<string> value2 = cache.Get<string> (key);
				Assert.IsTrue(value2 != null, "GetCas");
				Assert.IsTrue(value2.Value == "c", "GetCas");
				Assert.IsTrue(value2.CAS != value.CAS, "GetCas");
			}
			catch (NotImplementedException) {}
		}


		[ Test ]
		public virtual void SetCasExpire ()
		{
			ICacheAdvanced cache = (ICacheAdvanced)GetCache();
			string key = GetKey();
			Assert.IsTrue(((ICache)cache).Set (key, DateTime.Now.AddMilliseconds(500), "b"), "Set");
			// Sleeps 100 ms past the 500 ms expiry, so the CAS read must return null rather than a
			// stale value.
			Thread.Sleep (600);
			
			try 
			{ 
				CasValue<string> value = cache.Get<string> (key);
				Assert.IsTrue(value == null, "GetCas");
			}
			catch (NotImplementedException) {}
		}
		

		[ Test ]
		public virtual void SetCasValidFor ()
		{
			ICacheAdvanced cache = (ICacheAdvanced)GetCache();
			string key = GetKey();
			Assert.IsTrue(((ICache)cache).Set (key, 1, "b"), "Set");
			Thread.Sleep (1200);
			
			try 
			{
				CasValue<string> value = cache.Get<string> (key);
				Assert.IsTrue(value == null, "GetCas");
			}
			catch (NotImplementedException) {}
		}
	}

	[ TestFixture ]
	public class MemCacheMockTest : MemCacheTestBaseExt
	{
		protected override ICache GetCache ()
		{
			return new MemCacheMock ();
		}
	}
	
	[ TestFixture ]
	public class MemCacheTest : MemCacheTestBaseExt
	{
		protected override ICache GetCache ()
		{
			return new MemCache ();
		}

		[Test]
		public void PerformCrossProcess ()
		{
			bool performed;
			bool executed;

			string key = GetKey();
			// While the outer action runs, it holds the key. The nested call with the same key
			// must return false and must not run its action.
			performed = DistMemCache.PerformCrossProcess (1000, key, () =>
	           {
				bool reexec = DistMemCache.PerformCrossProcess (1000, key, () =>
                  {
                      Assert.Fail();
                  });

				Assert.IsFalse (reexec);
            });

			Assert.IsTrue (performed);
			
			executed = false;
			// After the first call returns, the same key must be free again, so this call both
			// performs and executes.
			performed = DistMemCache.PerformCrossProcess (1000, key, () =>
			{
				executed = true;
			});
			
			Assert.IsTrue(performed);
			Assert.IsTrue (executed);
		}

		[ Test ]
		public void GetLockFor()
		{
			string key = GetKey();
			
			ReaderWriterLockSlim keyLock = SyncMemCache.GetLockFor (key);
			Assert.IsTrue (keyLock.CurrentReadCount == 0);
			// Removes the lock made for this key so it does not stay behind after the test.
			SyncMemCache.ClearLocks ();
		}

		[ Test ]
		public void ClearLocksKeepsHeldLock ()
		{
			string key = GetKey();
			ReaderWriterLockSlim keyLock = SyncMemCache.GetLockFor (key);
			ManualResetEvent entered = new ManualResetEvent (false), cleared = new ManualResetEvent (false);
			Exception exit = null;
			// another thread holds the read lock while this one clears the table
			Thread holder = new Thread (() =>
				{
					keyLock.EnterReadLock ();
					entered.Set ();
					// The 5 s waits here and below make a stuck thread fail the test rather than
					// hang it.
					cleared.WaitOne (5000);
					try { keyLock.ExitReadLock (); } catch (Exception e) { exit = e; }
				});
			holder.Start ();
			Assert.IsTrue (entered.WaitOne (5000));

			// The asserts below require that clearing while a reader holds the lock neither makes
			// ExitReadLock throw nor replaces the instance GetLockFor returns for that key.
			SyncMemCache.ClearLocks ();
			cleared.Set ();
			Assert.IsTrue (holder.Join (5000));
			Assert.IsNull (exit, "holder's exit");
			Assert.AreSame (keyLock, SyncMemCache.GetLockFor (key));
			SyncMemCache.ClearLocks ();
		}

		[ Test ]
		public void SyncMemCacheTest()
		{
			string key = GetKey();
			ICache cache = GetCache();
			
			using (SyncMemCache scache = new SyncMemCache(cache)) 
			{
				// The value comes from the factory, which receives the key; the test expects Set
				// to store "x".
				bool b = scache.Set (key, k => "x");
				Assert.IsTrue (b);
				string v = scache.Get<string>(key, out b);
				Assert.IsTrue(b);
				Assert.AreEqual(v, "x");
			}
		}

		[ Test ]
		public void Pool ()
		{
			ICache cache = GetCache();
			// A pool of at most one whose factory always hands back the same cache instance.
			CachePool cp = new CachePool(1, () => cache);

			Assert.IsTrue(cp.MaximumSize == 1);
			ICache cache1 = cp.Acquire (1);
			Assert.IsNotNull (cache1);
			Assert.AreEqual (cache, cache1);
			Assert.IsTrue (cp.CurrentSize == 1);
			
			// With the single slot checked out, Acquire with 10 must return null instead of
			// creating a second instance.
			ICache cache2 = cp.Acquire (10);
			Assert.IsNull (cache2);

			cp.Release (cache1);
			// CurrentSize is expected to stay 1 after Release, the same as while the cache was
			// checked out.
			Assert.IsTrue (cp.CurrentSize == 1);
			cp.Dispose (); 
		}

		[ Test ]
		public void PerformOnce ()
		{
			bool executed;

			string key = GetKey();
			ICache cache = GetCache();
			executed = DistMemCache.PerformOnce (cache, 1, key, () =>
         	{
				// As in PerformCrossProcess, a nested PerformOnce on the same key must not run its
				// action and must return false.
				bool reexec = DistMemCache.PerformOnce (cache, 1, key, () =>
	                  {
	                      Assert.Fail();
	                  });

				Assert.IsFalse (reexec);
			});
			
			Assert.IsTrue (executed);
		}
	}

	[ TestFixture ]
	public class NCacheTest : MemCacheTestBase
	{
		protected override ICache GetCache ()
		{
			return new NCache();
		}

		protected override int Wait 
		{
			get
			{ 
				return 2500; 
			}
		}

	}
 	
	[ TestFixture ]
	public class RedisTest : MemCacheTestBaseExt
	{
		protected override ICache GetCache ()
		{
			return new RedisCache();
		}

		protected override int Wait 
		{
			get { 
				return 2000; 
			}
		}

		[ Test ]
		public void ServerErrorFailsGet ()
		{
			string key = GetKey();
			// a list under the key makes the server refuse to read it as a string
			using (StackExchange.Redis.ConnectionMultiplexer redis = StackExchange.Redis.ConnectionMultiplexer.Connect ("127.0.0.1:6379"))
				redis.GetDatabase ().ListLeftPush (key, "a");

			using (RedisCache cache = new RedisCache ())
			{
				bool success;
				// Both the generic and the plain Get must report failure when the server refuses
				// the read. A missing key, by contrast, reports success with null.
				cache.Get<string> (key, out success);
				Assert.IsFalse (success, "Get<T>");
				Assert.IsNull (cache.Get (key, out success));
				Assert.IsFalse (success, "Get");
				// Deletes the list so the key does not stay on the server.
				cache.Remove (key);
			}
		}
	}
	
	[ TestFixture ]
	public class TxCacheReadCommittedTest 
	{
		public void Run ()
		{
			TxCommit ();
			TxRollback ();
			// TxFail is expected to end in TransactionAbortedException, so the manual run swallows
			// it.
			try 
			{
				TxFail ();
			} 
			catch (TransactionAbortedException) {}
		}

		[ Test ]
		public void TxCommit ()
		{
			TransactionOptions options = new TransactionOptions ();
			options.IsolationLevel = IsolationLevel.ReadCommitted;
			
			using (TransactionScope scope = new TransactionScope (TransactionScopeOption.Required, options)) 
			{
				// Runs every base test through TxCache inside one read-committed transaction, then
				// completes it.
				new TxRunner().Run ();
				scope.Complete ();
			}
		}
		
		[ Test ]
		public void TxRollback ()
		{
			TransactionOptions options = new TransactionOptions ();
			options.IsolationLevel = IsolationLevel.ReadCommitted;
			
			using (TransactionScope scope = new TransactionScope (TransactionScopeOption.Required, options)) 
			{
				// No Complete is called, so disposing the scope rolls the transaction back.
				new TxRunner().Run ();
			}
		}

		[ Test ]
		[ Platform (Exclude = "Mono", Reason = "Mono's TransactionScope ignores TransactionOptions.Timeout, so the scope never aborts") ]
		[ ExpectedException (typeof(TransactionAbortedException)) ]
		public void TxFail ()
		{
			TransactionOptions options = new TransactionOptions ();
			options.IsolationLevel = IsolationLevel.ReadCommitted;
			// The base tests sleep for Wait (1300 ms) several times, so the 1 s timeout is passed
			// while they run.
			options.Timeout = TimeSpan.FromSeconds(1);
			
			using (TransactionScope scope = new TransactionScope (TransactionScopeOption.Required, options)) 
			{
				try 
				{
				    new TxRunner().Run ();
				}
				catch (TargetInvocationException e)
				{
					// Assertion failures from tests running inside the timed-out transaction are
					// tolerated; any other error is rethrown.
					if (!(e.InnerException is AssertionException))
				    	throw;
				}

				scope.Complete ();
				Transaction tx = Transaction.Current;
				// If the scope timed out, disposing it throws TransactionAbortedException, which
				// replaces this failure and satisfies ExpectedException. Otherwise the
				// AssertionException escapes and the test fails.
				Assert.Fail();
			}
			Assert.Fail ();
		}

		/// <summary>
		/// Wraps a MemCache in TxCache, so all the base tests exercise it inside the caller's
		/// ambient transaction.
		/// </summary>
		class TxRunner : MemCacheTestBase 
		{	
			protected override ICache GetCache ()
			{
				return new TxCache(new MemCache());
			}
		}
	}
}
