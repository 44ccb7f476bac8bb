/*
 * Journals an increment. Execute bumps the counter in the temporary cache. Persist reads the
 * store's prior value and then repeats the increment there. Rollback writes that value back as a
 * string, or removes the key when no prior number was recorded.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;

namespace memcached.Tx
{
	internal sealed class IncrementOp : KeyedOp
	{
		private readonly long StartAt;
		private long? Original;
		private bool Done;

		[DebuggerHidden]
		public IncrementOp(ICacheAdvanced real, ICacheAdvanced temp, string key, long startAt) : base(real, temp, key)
		{
			StartAt = startAt;
		}

		public override string Name
		{
			[DebuggerHidden]
			get { return "Increment:" + Key; }
		}

		public override object Execute()
		{
			return ((ICacheAdvanced)Temp).Increment(Key, StartAt);
		}

		public override bool Persist()
		{
			bool success;
			var oldValue = Store.Get(Key, out success);

			if (success)
			{
				// A stored counter may come back as a long or as its decimal string; other types
				// leave Original empty.
				if (oldValue is long) Original = (long) oldValue;
				else if (oldValue is string) Original = Convert.ToInt64((string) oldValue);

				var persist = ((ICacheAdvanced)Store).Increment(Key, StartAt);
				// Success means the counter moved: with original 7 the result must exceed 7; with
				// no original it must be at least StartAt.
				if (Original.HasValue) success = persist > Original.Value;
				else success = persist >= StartAt;
			}

			Done = success;
			return Done;
		}

		public override bool Rollback()
		{
			if (Done)
			{
				if (Original.HasValue) return Store.Set(Key, Original.Value.ToString());
				return Store.Remove(Key);
			}

			return true;
		}
	}
}
