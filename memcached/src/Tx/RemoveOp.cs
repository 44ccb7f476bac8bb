/*
 * Removes a key in the temporary cache and later from the real store, first reading its value so
 * Rollback can write it back without an expiry. Persist fails when the key is missing, and nothing
 * is restored then.
 */
namespace memcached.Tx
{
    sealed class RemoveOp : KeyedOp
    {
        public RemoveOp( ICache real, ICache temp, string key ) : base( real, temp, key ) { }

        public override string Name
        {
            get { return "Remove:" + Key; }
        }

        object Original;
        bool Done;

        public override object Execute()
        {
            return Temp.Remove( Key );
        }

        public override bool Persist()
        {
            bool found;

            // Read before removing, since it is the only copy Rollback has.
            Original = Store.Get( Key, out found );

            if ( found ) found = Store.Remove( Key );

            Done = found;
            return found;
        }

        public override bool Rollback()
        {
            // A removed entry whose value was null is not restored.
            if ( Done && Original != null )
            {
                return Store.Set( Key, Original );
            }

            return true;
        }
    }
}
