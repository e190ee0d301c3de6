/*
 * Checks the auto expiring cache through its public members: reads that slide an entry's deadline,
 * timer scans that remove expired entries and raise OnExpiredItemsCleared, a comparer that
 * replaces the time test, and disposal that stops the timer. The timing tests wait on events with
 * generous timeouts. The constructor's first argument is the scan interval in seconds, and the
 * second is the item time to live.
 */
using System;
using System.Threading;
using Calvinex.Caching;
using Xunit;

namespace Calvinex.Caching.Tests
{
    public class AutoExpiringCacheTests
    {
        /// <summary>
        /// Scan interval in seconds long enough that only the first scan, at once, runs in a test.
        /// </summary>
        const int NoScan = 3600;

        [Serializable]
        public class SerializableItem
        {
            public string Name = "";
        }

        public class PlainItem
        {
        }

        /// <summary>
        /// Treats an entry as expired only when its item is "stale", whatever its age, so the tests
        /// can tell the comparer's effect apart from the time to live.
        /// </summary>
        class ExpiresWhenStale : IExpirationComparer<string>
        {
            public bool IsExpired(Expirable<string> container) { return container.Item == "stale"; }
        }

        [Fact]
        public void GetReturnsItemSlidesDeadlineAndDropsItAfterTimeToLive()
        {
            using (var cache = new AutoExpiringCache<string, string>(NoScan, TimeSpan.FromSeconds(1)))
            {
                cache.Push("a", "1");
                // Only pushes made after this change get the longer time to live. "a" keeps its 1
                // s, which is why it expires below while "b" survives.
                cache.ItemTimeToLive = TimeSpan.FromMinutes(10);
                cache.Push("b", "2");

                Thread.Sleep(600);
                Assert.Equal("1", cache.Get("a"));
                // 1.2 s after the push, but only 0.6 s after the read that slid the deadline.
                Thread.Sleep(600);
                Assert.Equal("1", cache.Get("a"));
                // At 2.6 s the last read was 1.4 s ago, which is past the 1 s time to live, so the
                // entry is gone.
                Thread.Sleep(1400);
                Assert.Null(cache.Get("a"));

                // Expiry removes "a" from the count as well, not only from reads.
                Assert.Equal(1, cache.ItemsInCache);
                Assert.Equal("2", cache.Get("b"));
            }
        }

        [Fact]
        public void TimerClearsExpiredItemsAndReportsCopiesOrCount()
        {
            // Per the asserts below, items of a serializable type are reported as an array of
            // copies, and other items only as an int count.
            using (var copies = new AutoExpiringCache<string, SerializableItem>(1, TimeSpan.FromMilliseconds(100)))
            using (var counted = new AutoExpiringCache<string, PlainItem>(1, TimeSpan.FromMilliseconds(100)))
            using (var copiesCleared = new ManualResetEventSlim())
            using (var countCleared = new ManualResetEventSlim())
            {
                SerializableItem[] removed = Array.Empty<SerializableItem>();
                int removedCount = 0;
                copies.OnExpiredItemsCleared += (s, e) =>
                {
                    // Scans that remove nothing still raise the event, with an empty array or
                    // zero, so those calls are ignored.
                    if (((SerializableItem[])s!).Length == 0) return;
                    removed = (SerializableItem[])s;
                    copiesCleared.Set();
                };
                counted.OnExpiredItemsCleared += (s, e) =>
                {
                    if ((int)s! == 0) return;
                    removedCount = (int)s;
                    countCleared.Set();
                };
                var original = new SerializableItem { Name = "x" };
                copies.Push("k", original);
                counted.Push("k", new PlainItem());

                Assert.True(copiesCleared.Wait(TimeSpan.FromSeconds(10)));
                Assert.True(countCleared.Wait(TimeSpan.FromSeconds(10)));
                Assert.Equal("x", Assert.Single(removed).Name);
                Assert.NotSame(original, removed[0]);
                Assert.Equal(1, removedCount);
                Assert.Equal(0, copies.ItemsInCache);
                Assert.Equal(0, counted.ItemsInCache);
            }
        }

        [Fact]
        public void CustomComparerDecidesWhatIsExpired()
        {
            using (var cache = new AutoExpiringCache<string, string>(NoScan, TimeSpan.FromMinutes(10)))
            {
                cache.SetExpirationComparer(new ExpiresWhenStale());
                cache.Push("a", "stale");
                cache.Push("b", "fresh");

                Assert.Null(cache.Get("a"));
                Assert.Equal("fresh", cache.Get("b"));
                Assert.Throws<ArgumentException>(() => cache.SetExpirationComparer(null!));
            }
        }

        [Fact]
        public void PushingWhileTheTimerClearsIsSafe()
        {
            using (var cache = new AutoExpiringCache<int, string>(1, TimeSpan.FromMilliseconds(50)))
            {
                int clearings = 0;
                cache.OnExpiredItemsCleared += (s, e) =>
                {
                    if (((string[])s!).Length > 0) Interlocked.Increment(ref clearings);
                };
                var deadline = DateTime.UtcNow.AddSeconds(10);
                // Keys wrap at 200000, so the pushes both add and replace entries while scans run.
                // The loop ends after two clearings that removed something, or after 10 s.
                for (int n = 0; Volatile.Read(ref clearings) < 2 && DateTime.UtcNow < deadline; n++)
                    cache.Push(n % 200000, "v" + n);

                Assert.True(Volatile.Read(ref clearings) >= 2);
            }
        }

        [Fact]
        public void EachCacheKeepsItsOwnComparer()
        {
            using (var x = new AutoExpiringCache<string, string>(NoScan, TimeSpan.FromMilliseconds(100)))
            {
                x.SetExpirationComparer(new ExpiresWhenStale());
                // Creating a second cache must not change the comparer set on x, so "v" outlives
                // its 100 ms time to live.
                using (var y = new AutoExpiringCache<string, string>(NoScan, TimeSpan.FromMilliseconds(100)))
                {
                    x.Push("k", "v");
                    Thread.Sleep(500);
                    Assert.Equal("v", x.Get("k"));
                }
            }
        }

        [Fact]
        public void DisposeStopsTheTimer()
        {
            using (var scanned = new ManualResetEventSlim())
            {
                // Not in a using block, since it is disposed by hand partway through the test.
                var cache = new AutoExpiringCache<string, string>(1, TimeSpan.FromMilliseconds(100));
                cache.OnExpiredItemsCleared += (s, e) => scanned.Set();
                Assert.True(scanned.Wait(TimeSpan.FromSeconds(10)));

                cache.Dispose();
                scanned.Reset();
                cache.Push("k", "v");

                // 2.5 s spans two scan intervals, so no event and an entry that is still counted
                // show that no scan ran after Dispose.
                Assert.False(scanned.Wait(TimeSpan.FromSeconds(2.5)));
                Assert.Equal(1, cache.ItemsInCache);
            }
        }
    }
}
