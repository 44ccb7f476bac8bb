/*
 * Contract for transactional cache steps with execute, persist and rollback phases.
 */
namespace memcached.Tx
{
    interface ITxCacheOperation
    {
        string Name { get; }

        object Execute();

        bool Persist();

        bool Rollback();
    }
}
