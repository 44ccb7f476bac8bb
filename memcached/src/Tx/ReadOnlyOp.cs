/*
 * Read-only journal entries whose Persist and Rollback do nothing and report success. Both GetOp
 * classes read the temporary cache first, so a transaction sees its own pending writes, and fall
 * back to the store on a miss.
 */
using System.Diagnostics;

namespace memcached.Tx
{
	internal abstract class ReadOnlyOp : KeyedOp
	{
		[DebuggerHidden]
		public ReadOnlyOp(ICache real, ICache temp, string key) : base(real, temp, key)
		{
		}

		public override bool Persist()
		{
			return true;
		}

		public override bool Rollback()
		{
			return true;
		}
	}

	internal sealed class GetOp<T> : ReadOnlyOp
	{
		/// <summary>
		/// Set by Execute; the caller reads it afterwards to learn whether either cache had the
		/// key.
		/// </summary>
		public bool Success;

		[DebuggerHidden]
		public GetOp(ICache real, ICache temp, string key) : base(real, temp, key)
		{
		}

		public override string Name
		{
			[DebuggerHidden]
			get { return "Get:" + Key; }
		}

		public override object Execute()
		{
			object temp = Temp.Get<T>(Key, out Success);
			// A hit equal to default(T), for example 0 for int, counts as a miss and is read again
			// from the store.
			if (!Success || Equals(temp, default(T))) return Store.Get<T>(Key, out Success);
			return temp;
		}
	}

	internal sealed class GetOp : ReadOnlyOp
	{
		public bool Success;

		[DebuggerHidden]
		public GetOp(ICache real, ICache temp, string key) : base(real, temp, key)
		{
		}

		public override string Name
		{
			[DebuggerHidden]
			get { return "Get:" + Key; }
		}

		public override object Execute()
		{
			var temp = Temp.Get(Key, out Success);
			if (Success && temp != null) return temp;
			return Store.Get(Key, out Success);
		}
	}
}
