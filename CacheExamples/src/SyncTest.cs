/*
 * Runs a multi-threaded synchronization stress test against a pool of cache clients until Enter is
 * pressed. Three thread-pool workers share one CachePool of two clients and loop while the
 * volatile running flag is set. Each worker applies the t1, t2 and t3 actions in a different
 * order. The actions read, change and write shared keys through the SyncMemCache, TransMemCache
 * and DistMemCache helpers, wrap each stored value back to a start value so it stays bounded, and
 * report failures through Trace. RunTest seeds "once" and "transVal" before any worker starts.
 */
using System;
using memcached;
using System.Threading;
using System.Diagnostics;

namespace CacheExamples
{
	public static class SyncTest
	{
        static byte[] data = new byte[4096];
		
			/// <summary>
			/// Volatile so that each worker's loop sees the change RunTest makes on another thread.
			/// </summary>
			static volatile bool running;
		
		static Action<ICache> t1 = (ICache mc)=>
			{
				bool result;
				using (SyncMemCache sync = new SyncMemCache(mc))
				{
					byte[] cont = sync.Get<byte[]>("value1", out result);
					// A missing value falls back to the shared 4 KB buffer, and the first byte
					// acts as a counter that wraps from 0xff back to 0.
					if (cont == null) cont = data;
					if (cont[0] == 0xff) cont[0] = 0;
					else cont[0]++;
					Thread.Sleep(5);
					bool r = sync.Set<byte[]>("value1", (cl, key)=>cl.Set(key, cont));
					if (!r) Trace.TraceError("T1 Failed");
				}
				
				int tid = DistMemCache.PerformOnce<int>(mc, 5, 
												"test", "DistVal1", 
												(_c)=>
				{
					// Throws unless Increment returns 1. RunTest seeds "once" with "0", and the
					// Decrement below undoes this call's increment before the thread id is
					// returned.
					long r = ((ICacheAdvanced)_c).Increment("once",10);
					if (r != 1) throw new Exception();
					Thread.Sleep(1000);
					((ICacheAdvanced)_c).Decrement("once");
					return System.Threading.Thread.CurrentThread.ManagedThreadId;
				});
			};
		
		
		static Action<ICacheAdvanced> t2 = (ICacheAdvanced mc)=>
			{
				bool result;
				using (SyncMemCache sync = new SyncMemCache(mc))
				{
					string cont = sync.Get<string>("value2", out result);
					// Appends one "0" per call and restarts from empty once the text reaches 1024
					// characters, so the value never grows past that length.
					if (String.IsNullOrEmpty(cont) || cont.Length >= 1024) 
						cont = String.Empty;
					cont+="0";
					Thread.Sleep(6);
					bool r = sync.Set<string>("value2", (cl, key)=>cl.Set(key, cont));
					if (!r) Trace.TraceError("T2 Failed");
				}
				
				using (TransMemCache tc = new TransMemCache(mc))
				{
					// transVal is seeded with an empty string by RunTest, and a false result is
					// traced only as a warning.
					result = tc.PerformOnExisting<string>("transVal", s=>
																{ if (s.Length >= 1024) s = String.Empty; s+="0"; return s; });
					if (!result) Trace.TraceWarning("PerformOnExisting Failed");
				}
				
				result = DistMemCache.PerformCrossProcess(1000, "myTest", ()=>
					{
						bool found;
						int r = mc.Get<int>("global1", out found);
						// global1 counts from 0 to 1024 and then starts over at 0.
						if (r == 1024) r = 0; else r++;
						Thread.Sleep(7);
						bool b = mc.Set("global1", r);
						if (!b) Trace.TraceError("T2 Failed");
					});
				
				if (!result) Trace.TraceWarning("PerformCrossProcess Failed");
				
				Thread.Sleep(5);
			};
		
		static Action<ICacheAdvanced> t3 = (ICacheAdvanced mc)=>
			{
				using (SyncMemCache sync = new SyncMemCache(mc))
				{
					long res = mc.Increment("value3", 1);
					if (res <= 0) Trace.TraceError("T3 Failed");
					else
					{
						Thread.Sleep(7);
						
						// When the counter reaches 1024, it is written back as "0" so that value3
						// stays bounded.
						if (res == 1024)
						{
							bool result = sync.Set<string>("value3", (cl, key)=>cl.Set(key, "0"));
							if (!result) Trace.TraceError("T4 Failed");
						}
					}
				}
				
				
				TransMemCache.Perform<string>(mc, "var1", s=>
					{
						// A missing or 1024-character var1 restarts as an empty string; otherwise
						// one "0" is appended.
						if (s == null || s.Length == 1024) 
						{
							Trace.TraceInformation("Transact loop");
							s = String.Empty;
						}
						else s += "0";
						return s;
					});
			};
		
		public static void RunTest()
		{
			WaitCallback f1 = new WaitCallback(o=>
				{
					CachePool cl = (CachePool)o;
					int i = 0;
					Trace.TraceInformation("Starting W1");
					while (running)
					{
						cl.Perform(100, c=>t1(c));
						cl.Perform(100, c=>t2((ICacheAdvanced)c));
						cl.Perform(100, c=>t3((ICacheAdvanced)c));
						
						Thread.Sleep(11);
						i++;
					}
					Trace.TraceInformation("Stopped W1 at " + i);
				});
					
			WaitCallback f2 = new WaitCallback(o=>
				{
					CachePool cl = (CachePool)o;
					int i = 0;
					Trace.TraceInformation("Starting W2");
					while (running)
					{
						cl.Perform(100, c=>t2((ICacheAdvanced)c));
						cl.Perform(100, c=>t1(c));
						cl.Perform(100, c=>t3((ICacheAdvanced)c));
						
						Thread.Sleep(10);
						i++;
					}
					Trace.TraceInformation("Stopped W2 at " + i);
				});
			
			WaitCallback f3 = new WaitCallback(o=>
				{
					CachePool cl = (CachePool)o;
					int i = 0;
					Trace.TraceInformation("Starting W3");
					while (running)
					{
						// Passes all three actions to a single Perform call, whereas W1 and W2
						// call Perform once per action.
						cl.Perform(100, c=>t3((ICacheAdvanced)c), c=>t1(c), c=>t2((ICacheAdvanced)c));
						
						Thread.Sleep(9);
						i++;
					}
					Trace.TraceInformation("Stopped W3 at " + i);
				});
			
			// Must be set before the workers are queued, or their loops would exit at once.
			running = true;
							
			using (CachePool pool = new CachePool(2))
			{
				pool.Perform(100, m=>m.Set("once", "0"));
				pool.Perform(100, m=>m.Set("transVal", ""));
				
				Console.WriteLine("Starting sychronization test.. press Enter to stop");
				ThreadPool.QueueUserWorkItem(f1, pool);
				ThreadPool.QueueUserWorkItem(f2, pool);
				ThreadPool.QueueUserWorkItem(f3, pool);
			
				Console.ReadLine();

				// Clearing the flag lets each worker finish its current pass and leave its loop.
				running = false;
            }
        }
    }
}
