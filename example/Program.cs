/*
 * Pushes three entries into a size limited cache that holds two, so one entry is evicted and
 * reported. It then pushes two entries into an auto expiring cache with a short time to live and
 * blocks until the cache's timer reports them cleared.
 */
using System;
using System.Threading;
using Calvinex.Caching;

namespace Calvinex.Caching.Example
{
    /// <summary>
    /// Uses the library as a caller would: a size limited cache that evicts, then an auto expiring
    /// cache that clears itself.
    /// </summary>
    public static class Program
    {
        public static void Main()
        {
            var sizeLimited = new SizeLimitedCache<string, string>(2);
            sizeLimited.OnItemRemoved += (sender, e) => Console.WriteLine("Evicted: " + sender);
            sizeLimited.Push("a", "first");
            sizeLimited.Push("b", "second");
            sizeLimited.Push("c", "third");
            Console.WriteLine("Items in the size limited cache: " + sizeLimited.ItemsInCache);

            using (var expiring = new AutoExpiringCache<string, string>(1, TimeSpan.FromMilliseconds(500)))
            using (var cleared = new ManualResetEventSlim())
            {
                // The sender is an array of the cleared items. Scans that find nothing report an
                // empty array, which is skipped so that the wait below ends only on a real
                // clearing.
                expiring.OnExpiredItemsCleared += (sender, e) =>
                {
                    var removed = (string[])sender!;
                    if (removed.Length == 0)
                        return;
                    Console.WriteLine("Cleared: " + string.Join(", ", removed));
                    cleared.Set();
                };
                expiring.Push("x", "one");
                expiring.Push("y", "two");
                Console.WriteLine("Read back x: " + expiring.Get("x"));
                cleared.Wait(TimeSpan.FromSeconds(10));
            }
        }
    }
}
