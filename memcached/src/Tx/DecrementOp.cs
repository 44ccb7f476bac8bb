/*
 * Decrements one key as an undoable step: Execute works on Temp, Persist decrements Store after
 * recording the prior value, and Rollback uses that record.
 */
using System;
using System.Collections.Generic;

namespace memcached.Tx
{
    class DecrementOp : KeyedOp
    {
        long? Original;
        bool Done;

        public DecrementOp(ICacheAdvanced real, ICacheAdvanced temp, string key)
            : base(real, temp, key)
        {
        }

        public override string Name
        {
            get { return "Dectement:" + Key; }
        }

        public override object Execute()
        {
            return ((ICacheAdvanced)Temp).Decrement(Key);
        }

        public override bool Persist()
        {
            bool found;
            var stored = Store.Get(this.Key, out found);

            if (found)
            {
                if (stored is long)
                    Original = (long)stored;
                else if (stored is string)
                    Original = Convert.ToInt64((string)stored);

                long newValue = ((ICacheAdvanced)Store).Decrement(this.Key);

                // Success means the counter actually dropped: stored "5" gives Original 5,
                // Decrement returns 4, and 4 < 5 passes; without a readable original only 0
                // passes.
                found = Original.HasValue
                        ? (newValue < Original.Value)
                        : (newValue == 0);
            }

            Done = found;

            return this.Done;
        }

        public override bool Rollback()
        {
            // Undo only after a successful Persist: write the old value back as a string, or
            // remove the key.
            return Done ?
                Original.HasValue
                    ? this.Store.Set(this.Key, Original.Value.ToString())
                    : this.Store.Remove(this.Key)
                : true;
        }
    }
}
