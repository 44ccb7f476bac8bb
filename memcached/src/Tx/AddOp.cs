/*
 * Queues an add-if-absent against a temporary cache, then replays it on the real store,
 * remembering whether the real add happened so a rollback removes only what it added. The expiry
 * is relative when ValidFor is positive and absolute otherwise.
 */
using System;

namespace memcached.Tx
{
    sealed class AddOp : SetOp
    {
        private readonly DateTime ExpireAt;
        private readonly Int32 ValidFor;

        public AddOp( ICache real, ICache temp, string key, object value, DateTime expireAt ) : base( real, temp, key, value )
        {
            ExpireAt = expireAt;
        }

        public AddOp( ICache real, ICache temp, string key, object value, int validFor ) : base( real, temp, key, value )
        {
            ValidFor = validFor;
        }

		public override string Name
		{
			get { return "Add:" + Key; }
		}

		public override object Execute()
		{
            // ValidFor stays 0 when the DateTime constructor was used, which selects the absolute
            // expiry.
            if ( ValidFor > 0 ) return Temp.Add( Key, ValidFor, Value );

			return Temp.Add( Key, ExpireAt, Value );
		}

		public override bool Persist()
		{
            bool r;

            if ( ValidFor > 0 ) r = Store.Add( Key, ValidFor, Value );
            else r = Store.Add( Key, ExpireAt, Value );

            // Persist reports true even when the real add was refused because the key existed;
            // Done stays false so Rollback leaves that value alone.
            this.Done = r;
			return true;
		}

		public override bool Rollback()
		{
            if ( Done )
            {
                return Store.Remove( Key );
            }

			return true;
		}
    }
}
