/*
 * Times six memcached operations on one connection and traces the average cost per call for each.
 * A counter key is checked first, then the loop runs increments, decrements, and sets and gets of
 * a short string and a 4 KB byte array. Each operation runs 500 times through PerfTestRun.
 */
using System;
using memcached;
using System.Threading;
using System.Diagnostics;

namespace CacheExamples
{
	public static class PerfTest
	{
		public static void RunTest()
		{
			int numLoops = 500;
			using (memcached.PerformanceWrapper p = new PerformanceWrapper("PerfTesting"))
			{
				using (memcached.MemCache mc = new memcached.MemCache())
				{
					mc.Set("test2", "0");
					long num = mc.Increment("test2", 1);
					// Setting "0" and then incrementing by one must give 1, which confirms the
					// counter starts from numeric zero before timing begins.
					Debug.Assert(num == 1);
					PerfTestRun(numLoops, "Increment", ()=>{
						mc.Increment("test2", 1);
					});
					
					PerfTestRun(numLoops, "Decrement", ()=>{
						mc.Decrement("test2");
					});

					PerfTestRun(numLoops, "Set s", ()=>{
						mc.Set("test1", "test value");
					});
					
					PerfTestRun(numLoops, "Get s", ()=>{
						bool found;
						string value = mc.Get<string>("test1", out found);
					});
					
					PerfTestRun(numLoops, "Set 4K", ()=>{
						mc.Set("test3", data);
					});
					
					PerfTestRun(numLoops, "Get 4K", ()=>{
						bool found;
						byte[] value = mc.Get<byte[]>("test3", out found);
					});
				}
			}
        }

		/// <summary>
		/// 4096 zero bytes used as the payload for the 4K set and get runs.
		/// </summary>
		static byte[] data = new byte[4096];

		static void PerfTestRun(int loops, string name, Action proc) 
		{
			PerformanceTimer t = new PerformanceTimer();
			// Pauses half a second before the timer starts, so the pause is not part of the
			// measured time.
			Thread.Sleep(500);
			t.Start();
			for (int i = 0; i < loops; ++i)
			{
				proc();
			}
			t.Stop();
			// Both elapsed totals are divided by loops, so the trace shows time per call.
			Trace.WriteLine(string.Format("{0}: {1}={2}s", name, t.Elapsed/loops, t.Seconds/loops));
		}
	}
}
