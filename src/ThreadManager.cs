/*
 * Hands out one NamedThreadPool per name, created on the first request and kept in a static
 * dictionary that never removes entries.
 */
using System.Collections.Generic;

namespace Intel.DAL.ResourcePools
{
    /// <summary>
    /// Hands out one NamedThreadPool per name.
    /// </summary>
    public static class ThreadManager
    {
        private static readonly Dictionary<string, NamedThreadPool> Pools = new Dictionary<string, NamedThreadPool>();

        public static NamedThreadPool GetNamedThreadPool(string name)
        {
            // The lock makes lookup and add one step, so two first callers with the same name
            // share one pool.
            lock (Pools)
            {
                NamedThreadPool pool;
                if (!Pools.TryGetValue(name, out pool))
                {
                    pool = new NamedThreadPool(name);
                    Pools.Add(name, pool);
                }
                return pool;
            }
        }
    }
}
