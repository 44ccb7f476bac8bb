using System.Diagnostics;

namespace memcached
{
	/// <summary>
	/// The machine's high-resolution counter, read through Stopwatch so that it works off Windows too.
	/// </summary>
	internal static class NativeMethods
	{
		public static bool QueryPerformanceCounter(out long count)
		{
			count = Stopwatch.GetTimestamp();
			return true;
		}

		public static bool QueryPerformanceFrequency(out long frequency)
		{
			frequency = Stopwatch.Frequency;
			return true;
		}
	}
}
