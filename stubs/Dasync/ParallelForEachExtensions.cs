/*
 * Stand-in for ParallelForEachAsync of the AsyncEnumerator package (namespace Dasync.Collections),
 * which is not served here: only the overload that the library calls.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Dasync.Collections
{
    public static class ParallelForEachExtensions
    {
        /// <summary>
        /// Runs the action for every item, at most maxDegreeOfParallelism at once, and finishes when
        /// all have finished; when an action throws, the returned task fails with its exception.
        /// </summary>
        public static async Task ParallelForEachAsync<T>(this IEnumerable<T> collection, Func<T, Task> asyncItemAction, int maxDegreeOfParallelism)
        {
            using var gate = new SemaphoreSlim(maxDegreeOfParallelism);
            await Task.WhenAll(collection.Select(async item =>
            {
                await gate.WaitAsync();
                try
                {
                    await asyncItemAction(item);
                }
                finally
                {
                    gate.Release();
                }
            }).ToList());
        }
    }
}
