/*
 * Times a using block and writes its name and elapsed seconds to the trace, indented so nested
 * blocks nest in the output. The static constructor times one warm-up block and then one empty
 * block, and keeps the second as Delta, which every later reading subtracts. Start, Stop and Init
 * are Conditional("TRACE"), so without that symbol their calls are dropped and only Dispose's
 * cleanup remains. PerformanceTimer reads the native high-resolution counter.
 */
using System;
using System.Diagnostics;

namespace memcached
{
	public sealed class PerformanceWrapper : IDisposable
	{
		private PerformanceTimer m_tm;
		private string m_name;

		private static float Delta = 0f;

		private PerformanceWrapper()
		{
		}

		static PerformanceWrapper()
		{
			Init();
		}

		public static void Start()
		{
			// do not remove, will automatically call init
		}

		[DebuggerStepThrough]
		public PerformanceWrapper(string name)
		{
			Start(name);
		}

		[DebuggerStepThrough]
		public void Dispose()
		{
			Stop();
			m_tm = null;
			System.GC.SuppressFinalize(this);
		}

		[DebuggerStepThrough, Conditional("TRACE")]
		private static void Init()
		{
			var name = "Init";
			var tm = new PerformanceTimer();
			tm.Start();

			// first run is slower, keep for reference
			using (new PerformanceWrapper(name))
			{
			}

			tm.Stop();

			// consider only using the second result
			var wrapper = new PerformanceWrapper(name);
			wrapper.Stop();

			// Delta is still 0 while Init runs, so both calibration blocks trace their raw times.
			Delta = wrapper.m_tm.Seconds;
		}

		[DebuggerStepThrough, Conditional("TRACE")]
		private void Start(string name)
		{
			Trace.WriteLine(name);
			Trace.Indent();

			m_name = name;
			m_tm = new PerformanceTimer();
			m_tm.Start();
		}

		[Conditional("TRACE"), DebuggerStepThrough]
		private void Stop()
		{
			m_tm.Stop();

			// profiling affects the result, so subtract the avg time it takes
			// to do nothing
			var result = m_tm.Seconds - Delta;

			Trace.Unindent();
			// The result can be slightly negative when the block costs less than the calibrated
			// empty one.
			Trace.WriteLine(string.Format("{0}: {1:N6}s", m_name, result));

			m_name = null;
		}
	}

	public sealed class PerformanceTimer
	{
		private long m_StartCount;
		private long m_StopCount;
		private long m_ElapsedCount;
		private static long m_Frequency;

		static PerformanceTimer()
		{
			NativeMethods.QueryPerformanceFrequency(out m_Frequency);
		}

		// Methods
		public void Start()
		{
			NativeMethods.QueryPerformanceCounter(out m_StartCount);
		}

		public void Stop()
		{
			NativeMethods.QueryPerformanceCounter(out m_StopCount);
			// Adds to the running total, so several Start/Stop pairs accumulate until Reset.
			m_ElapsedCount += m_StopCount - m_StartCount;
		}

		public void Reset()
		{
			m_ElapsedCount = 0;
		}

		// Properties
		public long Elapsed
		{
			[DebuggerStepThrough]
			get { return m_ElapsedCount; }
		}

		public float Seconds
		{
			// Counts divided by counts per second; for example, 3,000,000 counts at 10,000,000 per
			// second gives 0.3.
			get { return (float)m_ElapsedCount/m_Frequency; }
		}

		public static long Frequency
		{
			[DebuggerStepThrough]
			get { return m_Frequency; }
		}
	}
}
