using System;
using System.Diagnostics;
using System.Runtime.ExceptionServices;

namespace memcached.Tx
{
	/// <summary>
	/// Staged write: Execute writes only to the temporary cache; Persist copies the value to the
	/// store at commit.
	/// </summary>
	internal class SetOp : KeyedOp
	{
		protected readonly object Value;
		protected object Original;
		protected bool Done;

		[DebuggerHidden]
		public SetOp(ICache real, ICache temp, string key, object value) : base(real, temp, key)
		{
			Value = value;
		}

		public override string Name
		{
			[DebuggerHidden]
			get { return "Set:" + Key; }
		}

		public override object Execute()
		{
			return Temp.Set(Key, Value);
		}
		
		public override bool Persist()
		{
			bool success;
			// Captures the value before overwriting so Rollback can restore it.
			Original = Store.Get(Key, out success);
			// If the store can't be read, nothing is written and Persist reports failure, which
			// aborts the commit; a missing key reads as success with a null value.
			if (success)
			{
				success = Store.Set(Key, Value);
			}

			Done = success;
			return success;
		}

		public override bool Rollback()
		{
			// Restores only after a successful Persist; a null original is left as is.
			return (Done && Original != null) ? Store.Set(Key, Original) : true;
		}
	}

	/// <summary>
	/// Set with an expiry, a lifetime or a CAS token; exactly one constructor argument decides
	/// which store call is used.
	/// </summary>
	internal sealed class SetExOp : SetOp
	{
		private readonly DateTime ExpireAt;
		private readonly int ValidFor;
		private readonly ulong Cas;

		[DebuggerHidden]
		public SetExOp(ICache real, ICacheAdvanced temp, string key, object value, DateTime expireAt) : base(real, temp, key, value)
		{
			ExpireAt = expireAt;
		}

		[DebuggerHidden]
		public SetExOp(ICache real, ICacheAdvanced temp, string key, object value, int validFor) : base(real, temp, key, value)
		{
			ValidFor = validFor;
		}

		[DebuggerHidden]
		public SetExOp(ICache real, ICacheAdvanced temp, string key, object value,ulong cas) : base(real, temp, key, value)
		{
			Cas = cas;
		}

		public override string Name
		{
			[DebuggerHidden]
			get { return "SetEx:" + Key; }
		}

		public override object Execute()
		{
			// Chooses lifetime first, then absolute expiry, otherwise CAS; a lifetime of 0 with no
			// expiry falls through to CAS with token 0 when built that way.
			if (ValidFor>0) return Temp.Set(Key, ValidFor, Value);
			else if (ExpireAt>DateTime.MinValue) return Temp.Set(Key,ExpireAt,Value);
			else return ((ICacheAdvanced)Temp).Set(Key, Cas, Value);
		}

		public override bool Persist()
		{
			bool success;
			Original = Store.Get(Key, out success);
			if (success)
			{
				if (ValidFor>0) success = Store.Set(Key, ValidFor, Value);
				else if (ExpireAt>DateTime.MinValue) success = Store.Set(Key, ExpireAt, Value);
				else success = ((ICacheAdvanced)Store).Set(Key, Cas, Value);
			}

			Done = success;
			return success;
		}

		public override bool Rollback()
		{
			// Restores with the same mode as the write; the token of a CAS write is stale after
			// that write, so its restore is a plain Set.
			return (Done && Original != null) ? (ValidFor > 0 ? Store.Set(Key, ValidFor, Original) :
				ExpireAt > DateTime.MinValue ? Store.Set(Key, ExpireAt, Original) :
				Store.Set(Key, Original)) : true;
		}
	}
}
