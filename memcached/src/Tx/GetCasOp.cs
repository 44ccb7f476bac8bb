namespace memcached.Tx
{
    /// <summary>
    /// Read step inside a transaction that returns the value together with its CAS.
    /// </summary>
    sealed class GetCasOp<T> : ReadOnlyOp
    {
        public GetCasOp( ICacheAdvanced real, ICacheAdvanced temp, string key ) : base( real, temp, key )
        {
        }

        public override string Name
        {
            get { return "GetCas:" + Key; }
        }

        public override object Execute()
        {
			// try the tmp, so the requests within the transaction are satistified
            var r = ((ICacheAdvanced)Temp).Get<T>( Key );

            // Falls back to the real store only when the temporary cache has no value of type T.
            if ( r != null ) return r;

            return ( (ICacheAdvanced)Store ).Get<T>( Key );
        }
    }
}
