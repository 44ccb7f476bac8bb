using System;
using System.Collections.Generic;
using System.Threading;
using memcached;
using System.Diagnostics;

namespace CacheExamples
{
	public class Program
	{
		public static void Main(string[] args)
		{
            #if DEBUG
                log4net.Config.XmlConfigurator.Configure();
            #endif
			
            bool result;
			bool found;
			object value = null;
			Int64 llresult;
			
			try
			{
                using (RedisCache rc = new RedisCache())
				{
					result = rc.Set("test", "value");
					
					result = rc.Add("test", 100, "v1");
					
					value = rc.Get<string>("test", out found);
					Debug.Assert("value".Equals(value));
					
					value = rc.Get<string>("test1", out found);
					Debug.Assert(value == null);
					
					result = rc.Remove("test");
					
					Debug.Assert(result);
                    					
					llresult = rc.Increment("inck", 2);
					llresult = rc.Decrement("inck");
					
					Debug.Assert(llresult == 1);
					
					using(rc.Lock("mylock", 3))
					{
						result = rc.Add("newk", 1, "test");
						Debug.Assert(result);
						
						Thread.Sleep(1500);
						
						string value2 = rc.Get<string>("newk", out result);
						Debug.Assert(value2 == null);
					}
					
					Console.WriteLine("Redis test succeeded");
				}
			}
			catch (Exception ex)
			{
				Console.WriteLine(ex.Message);
			}

			// NCache test
			try
			{
				using (NCache nc = new NCache())
				{
					result = nc.Set("test", "value");
					result = nc.Add("test", 100, "v1");
					value = nc.Get("test", out found);
					Debug.Assert("value".Equals(value));
					value = nc.Get("test1", out found);
					Debug.Assert(value == null);
					result = nc.Remove("test");
					Debug.Assert(result);
					
					Console.WriteLine("NCache test succeeded");
				}
			}
			catch (Exception ex)
			{
				Console.WriteLine(ex.Message);
			}

			try
			{
				Console.WriteLine("Starting memcached performance test..");
				PerfTest.RunTest();
				SyncTest.RunTest();

				Console.WriteLine("Starting memcached load test..");
				RunLoadTest();
			}
			catch (Exception ex)
			{
				Console.WriteLine(ex.Message);
			}

			Console.WriteLine("Press Enter to finish");
			Console.ReadLine();
		}


		static void RunLoadTest()
		{
			List<memcached.MemCache> list = new List<MemCache>(6000);
			int i = 0;
			try
			{
				for (; i < list.Capacity; ++i)
				{
					Thread.Sleep(50);
					memcached.MemCache mc = new MemCache();
					list.Add(mc);
					if (!mc.Set("val" + i, "test value" + i)) break;
					if (i % 100 == 0) Console.WriteLine("Allocated: " + i);
				}
			}
			catch { }
			finally
			{
				Console.WriteLine("Maximum supported connections: " + i);

				Thread.Sleep(10000);

				for (i = 0; i < list.Count; ++i)
				{
					memcached.MemCache m = list[i];
					bool result;
					string s = m.Get<string>("val" + i, out result);
					m.Dispose();
				}

				Console.WriteLine("Perf test finished");
			}
		}
	}
}
