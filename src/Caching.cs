using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;

#region Basic Caching framework

namespace Calvinex.Caching
{
    public abstract class Cache<TKey, TItem> where TItem : class
    {
        protected readonly IDictionary<TKey, TItem> _cache;
        private EventHandler onItemAdding;
        private EventHandler onItemAdded;
        private EventHandler onItemRemoving;
        private EventHandler onItemRemoved;
        private EventHandler onItemGetting;
        private EventHandler onItemGot;
        private EventHandler onFlushing;
        private EventHandler onFlushed;

        public Cache()
        {
            _cache = new Dictionary<TKey, TItem>();
        }

        /// <summary>
        /// Lets a subclass choose the store, such as one that keeps insertion order.
        /// </summary>
        private protected Cache(IDictionary<TKey, TItem> cache)
        {
            _cache = cache;
        }

        #region Lock declarations for thread safety
        private protected object sync = new object();
        #endregion

        #region Public events

        public event EventHandler OnItemAdding
        {
            add { onItemAdding += value; }
            remove { onItemAdding -= value; }
        }

        public event EventHandler OnItemAdded
        {
            add { onItemAdded += value; }
            remove { onItemAdded -= value; }
        }

        public event EventHandler OnItemRemoving
        {
            add { onItemRemoving += value; }
            remove { onItemRemoving -= value; }
        }

        public event EventHandler OnItemRemoved
        {
            add { onItemRemoved += value; }
            remove { onItemRemoved -= value; }
        }

        public event EventHandler OnItemGetting
        {
            add { onItemGetting += value; }
            remove { onItemGetting -= value; }
        }

        public event EventHandler OnItemGot
        {
            add { onItemGot += value; }
            remove { onItemGot -= value; }
        }

        public event EventHandler OnFlushing
        {
            add { onFlushing += value; }
            remove { onFlushing -= value; }
        }

        public event EventHandler OnFlushed
        {
            add { onFlushed += value; }
            remove { onFlushed -= value; }
        }
        #endregion

        /// <summary>
        /// Returns the number of items currently in the cache
        /// </summary>
        public int ItemsInCache
        {
            get { return _cache.Count; }
        }

        /// <summary>
        /// Push an item onto the cache. Clobbers the previous item if applicable
        /// </summary>
        /// <param name="key"></param>
        /// <param name="item"></param>
        protected virtual void Push(TKey key, TItem item)
        {
            // Handlers run outside the lock and get the key as sender; Push also calls Get, so a
            // push raises the getting and got events as well.
            if (onItemAdding != null) onItemAdding(key, new EventArgs());

            lock (sync)
            {
                // Get takes the same lock again from inside this one, which Monitor allows on one
                // thread, so its events run while the lock is held. A null result can also be a key
                // stored with a null item, so Add is used only when the key is absent.
                var prevItem = Get(key);
                if (prevItem == null && !_cache.ContainsKey(key))
                    _cache.Add(key, item);
                else
                    _cache[key] = item;
            }

            if (onItemAdded != null) onItemAdded(key, new EventArgs());
        }

        protected virtual void Pop(TKey key)
        {
            if (onItemRemoving != null) onItemRemoving(key, new EventArgs());
            lock (sync)
            {
                _cache.Remove(key);
            }
            if (onItemRemoved != null) onItemRemoved(key, new EventArgs());
        }

        /// <summary>
        /// returns the item in the cache, or null if there is none
        /// </summary>
        /// <param name="key"></param>
        /// <returns></returns>
        protected virtual TItem Get(TKey key)
        {
            if (onItemGetting != null) onItemGetting(key, new EventArgs());

            TItem item;

            lock (sync)
            {
                try
                {
                    // A missing key is reported as null through KeyNotFoundException, so a caller
                    // cannot tell an absent key from one stored with a null item.
                    item = _cache[key];
                }
                catch (KeyNotFoundException)
                {
                    item = default(TItem); //item == null
                }
            }

            // Unlike the other events, the sender here is the item, which is null on a miss, not
            // the key.
            if (onItemGot != null) onItemGot(item, new EventArgs());

            return item;
        }

        protected virtual void Flush()
        {
            // There is no key to pass, so a fresh object stands in as the sender.
            if (onFlushing != null) onFlushing(new object(), new EventArgs());
            lock (sync)
            {
                _cache.Clear();
            }
            if (onFlushed != null) onFlushed(new object(), new EventArgs());

        }

    }
}
#endregion

#region Expirable contains a time-expiring container around another object.
namespace Calvinex.Caching
{
    public interface IExpirationComparer<T>
    {
        bool IsExpired(Expirable<T> container);
    }

    internal class DefaultExpirationComparer<T> : IExpirationComparer<T>
    {
        public bool IsExpired(Expirable<T> container)
        {
            // Expired only once the sliding deadline is strictly in the past.
            return container.Expires < DateTime.UtcNow;
        }
    }


    /// <summary>
    /// Wraps an item with a sliding lifetime: each read of Item pushes the deadline back by the
    /// ttl.
    /// </summary>
    public class Expirable<T>
    {
        readonly TimeSpan _ttl;
        T _item;
        private readonly IExpirationComparer<T> _expirationComparer;
        internal Expirable(T item, TimeSpan ttl, IExpirationComparer<T> expirationComparer)
        {
            LastAccessed = DateTime.UtcNow;
            _ttl = ttl;
            Item = item;
            _expirationComparer = expirationComparer;
        }

        internal DateTime LastAccessed { get; private set; }
        /// <summary>
        /// With a ttl of 5 minutes and a last read at t, this is t plus 5 minutes, and reading Item
        /// at t plus 4 minutes moves it to t plus 9 minutes.
        /// </summary>
        internal DateTime Expires { get { return LastAccessed.Add(_ttl); } }
        public T Item
        {
            get
            {
                // Reading refreshes the access time, so an item that is read often never expires.
                LastAccessed = DateTime.UtcNow;
                return _item;
            }
            private set { _item = value; }
        }

        /// <summary>
        /// The decision is left to the comparer passed in, so the rule can differ from Expires.
        /// </summary>
        internal bool Expired { get { return _expirationComparer.IsExpired(this); } }
    }
}
#endregion

#region Size limited cache

namespace Calvinex.Caching
{
    public class SizeLimitedCache<TKey, TItem> : Cache<TKey, TItem> where TItem : class
    {
        public int MaxCacheSize { get; set; }

        public SizeLimitedCache(int maximumItemsToStore = 100) : base(new OrderedDictionary<TKey, TItem>())
        {
            this.MaxCacheSize = maximumItemsToStore;
        }

        /// <summary>
        /// These members hide the protected base ones to make them public. Eviction runs only when
        /// the key is not yet present, so replacing an item drops no other entry.
        /// </summary>
        new public void Push(TKey key, TItem item)
        {
            while (ItemsInCache >= MaxCacheSize && !_cache.ContainsKey(key))
            {
                // _cache keeps insertion order here, so the first entry is the oldest. Going through
                // Pop raises the removal events.
                Pop(_cache.ElementAt(0).Key);
            }

            base.Push(key, item);
        }

        new public TItem Get(TKey key)
        {
            return base.Get(key);
        }

        new public void Pop(TKey key)
        {
            base.Pop(key);
        }
    }

}
#endregion

#region .NET Deep Copy 
namespace Calvinex.Caching
{
    static class Copier
    {
        internal static T DeepCopy<T>(this T source)
        {
            // A null source gives null back and never reaches the serializer.
            if (Object.ReferenceEquals(source, null))
            {
                return default(T);
            }

            using (System.IO.MemoryStream stream = new System.IO.MemoryStream())
            {
                // Uses the runtime type so a derived object is copied whole, and that type must be
                // serializable by DataContractSerializer.
                var serializer = new DataContractSerializer(source.GetType());
                serializer.WriteObject(stream, source);
                // The stream has to be rewound after writing, or the read would start at the end
                // and find no data.
                stream.Seek(0, System.IO.SeekOrigin.Begin);
                return (T)serializer.ReadObject(stream);
            }
        }

    }
}
#endregion
