/*
 * Checks the base cache's event sequence through a subclass that exposes its protected members.
 * Also checks the size limited cache's eviction, replacement and removal. The size limited tests
 * show that eviction follows insertion order and that reads do not change it.
 */
using System.Collections.Generic;
using Calvinex.Caching;
using Xunit;

namespace Calvinex.Caching.Tests
{
    public class CachingTests
    {
        /// <summary>
        /// A caller's own cache, making the protected members of the base public.
        /// </summary>
        class EventCache : Cache<string, string>
        {
            new public void Push(string key, string item) { base.Push(key, item); }
            new public string Get(string key) { return base.Get(key); }
            new public void Pop(string key) { base.Pop(key); }
            new public void Flush() { base.Flush(); }
        }

        [Fact]
        public void SubclassSeesEachChangeWithItsSender()
        {
            var cache = new EventCache();
            var seen = new List<string>();
            cache.OnItemAdding += (s, e) => seen.Add("Adding:" + s);
            cache.OnItemAdded += (s, e) => seen.Add("Added:" + s);
            cache.OnItemGetting += (s, e) => seen.Add("Getting:" + s);
            cache.OnItemGot += (s, e) => seen.Add("Got:" + s);
            cache.OnItemRemoving += (s, e) => seen.Add("Removing:" + s);
            cache.OnItemRemoved += (s, e) => seen.Add("Removed:" + s);
            cache.OnFlushing += (s, e) => seen.Add("Flushing:" + s);
            cache.OnFlushed += (s, e) => seen.Add("Flushed:" + s);

            cache.Push("k", "v");
            Assert.Equal("v", cache.Get("k"));
            cache.Pop("k");

            // Push raises Adding, then looks up the key, whose Got has an empty sender since
            // nothing is stored yet, then raises Added. Get reports the key, then the item, and
            // Pop reports the key twice.
            Assert.Equal(new[] { "Adding:k", "Getting:k", "Got:", "Added:k", "Getting:k", "Got:v", "Removing:k", "Removed:k" }, seen);
            Assert.Equal(0, cache.ItemsInCache);

            cache.Push("k", "v");
            seen.Clear();
            cache.Flush();

            // The flush events carry a plain object as sender, so only its type name is seen.
            Assert.Equal(new[] { "Flushing:System.Object", "Flushed:System.Object" }, seen);
            Assert.Equal(0, cache.ItemsInCache);
        }

        [Fact]
        public void SizeLimitedCacheEvictsWhenFull()
        {
            var cache = new SizeLimitedCache<string, string>(2);
            var removed = new List<string>();
            cache.OnItemRemoving += (s, e) => removed.Add("Removing:" + s);
            cache.OnItemRemoved += (s, e) => removed.Add("Removed:" + s);
            cache.Push("a", "1");
            cache.Push("b", "2");
            // Reading "a" here does not save it: the next push still evicts it as the oldest
            // inserted entry.
            Assert.Equal("1", cache.Get("a"));
            Assert.Equal(2, cache.ItemsInCache);

            cache.Push("c", "3");
            Assert.Equal(2, cache.ItemsInCache);
            Assert.Equal(new[] { "Removing:a", "Removed:a" }, removed);
            Assert.Null(cache.Get("a"));

            cache.Pop("c");
            Assert.Equal(1, cache.ItemsInCache);
            Assert.Null(cache.Get("c"));
            Assert.Equal("2", cache.Get("b"));
        }

        [Fact]
        public void SizeLimitedCacheEvictsTheOldestAfterEarlierEvictions()
        {
            var cache = new SizeLimitedCache<string, string>(2);
            // Each push past two evicts the oldest remaining key, so a, b and c go in turn and d
            // and e remain.
            foreach (var key in new[] { "a", "b", "c", "d", "e" })
                cache.Push(key, key);

            Assert.Null(cache.Get("b"));
            Assert.Equal("d", cache.Get("d"));
            Assert.Equal("e", cache.Get("e"));
        }

        [Fact]
        public void SizeLimitedCacheReplacesWithoutEvicting()
        {
            var cache = new SizeLimitedCache<string, string>(2);
            cache.Push("a", "1");
            cache.Push("b", "2");
            // A push to a key already present replaces its item, so the count stays at two and
            // nothing is evicted.
            cache.Push("b", "new");

            Assert.Equal(2, cache.ItemsInCache);
            Assert.Equal("1", cache.Get("a"));
            Assert.Equal("new", cache.Get("b"));
        }
    }
}
