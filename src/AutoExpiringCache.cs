using System;
using System.Linq;
using System.Threading;

namespace Calvinex.Caching
{
    /// <summary>
    /// A implementation of <see cref="Cache{TKey, TItem}"/> which will clean-up expired items automatically by evaluating the configured Time To Live.
    /// </summary>
    /// <typeparam name="TKey">The key</typeparam>
    /// <typeparam name="TItem">The item</typeparam>
    public class AutoExpiringCache<TKey, TItem> : Cache<TKey, Expirable<TItem>>, IDisposable where TItem : class
    {
        /// <summary>
        /// The base's lock, so a scan and the Push, Get and Pop of callers never change the
        /// cache at once.
        /// </summary>
        private object                                                                                                     lockObject           => sync;
        private readonly        Timer                                                                                      _timer;
        /// <summary>
        /// Evaluated once per closed generic type, and decides whether listeners get copies of
        /// removed items or only a count.
        /// </summary>
        private static readonly bool                                                                                       _TItemSerialisable      = typeof(TItem).IsSerializable;
        private                 IExpirationComparer<TItem>?                                                                _comparer;
        private                 EventHandler?                                                                              onExpiredItemsCleared;

        /// <summary>
        /// Gets or sets the Time To Live count.
        /// </summary>
        public TimeSpan ItemTimeToLive { get; set; }

        /// <summary>
        /// Event fired when item(s) are removed from the cache by the system.
        /// </summary>
        public event EventHandler OnExpiredItemsCleared { add => this.onExpiredItemsCleared += value; remove => this.onExpiredItemsCleared -= value; }

        /// <summary>
        /// Initializes a new <see cref="AutoExpiringCache{TKey,TItem}"/> with a scan interval and default Time To Live override.
        /// </summary>
        /// <param name="cleanupInterval">The scan interval in seconds</param>
        /// <param name="defaultTimeToLive">The default Time To Live for inserted objects</param>
        public AutoExpiringCache(int cleanupInterval, TimeSpan defaultTimeToLive)
        {
            ItemTimeToLive = defaultTimeToLive;
            // Due time 0 runs the first scan at once, on a thread-pool thread; the period is in
            // milliseconds, so an interval of 15 gives 15000.
            _timer = new Timer(CleanExpiredItems, new object(), 0, cleanupInterval * 1000);
            // Each cache has its own comparer, the default until SetExpirationComparer is called.
            _comparer = new DefaultExpirationComparer<TItem>();
        }

        /// <summary>
        /// Initializes a new <see cref="AutoExpiringCache{TKey,TItem}"/> with a default Time To Live override of 20 minutes and a 15 second scan interval.
        /// </summary>
        public AutoExpiringCache() : this(20){}

        /// <summary>
        /// Initializes a new <see cref="AutoExpiringCache{TKey,TItem}"/> with a specified default Time To Live override and a 15 second scan interval where the default time to live is 
        /// specified in minutes.
        /// </summary>
        /// <param name="defaultTimeToLive">The default Time To Live for inserted objects in minutes</param>
        public AutoExpiringCache(int defaultTimeToLive) : this(15, new TimeSpan(0, defaultTimeToLive, 0))
        {
        }
        /// <summary>
        /// The method that will clear the expired items in the cache. This will be called by the Cleanup timer every X seconds.
        /// </summary>
        /// <param name="state">Unused.</param>
        private void CleanExpiredItems(object? state)
        {
            if (_TItemSerialisable)
            {
                TItem[] removedItems;
                lock (lockObject)
                {
                    // ToArray takes a snapshot so Pop can remove entries without changing the
                    // collection being enumerated.
                    var expiredItems = _cache.Where(x => x.Value.Expired).ToArray();
                    removedItems = new TItem[expiredItems.Length];

                    for (int i = 0; i < expiredItems.Length; i++)
                    {
                        Pop(expiredItems[i].Key);
                        // Listeners get deep copies, not the instances that were cached.
                        removedItems[i] = Copier.DeepCopy(expiredItems[i].Value.Item);
                    }
                }

                // Raised outside the lock; sender is the TItem array, which is empty when nothing
                // expired.
                if (onExpiredItemsCleared != null)
                    onExpiredItemsCleared(removedItems, new EventArgs());
            }
            else
            {
                int counter = 0;
                lock (lockObject)
                {
                    var expiredItems = _cache.Where(x => x.Value.Expired).ToArray();

                    for (var i = 0; i < expiredItems.Length; i++)
                    {
                        Pop(expiredItems[i].Key);
                        counter++;
                    }
                }
                // Sender is the boxed count, and the event fires even when it is zero.
                if (onExpiredItemsCleared != null)
                    onExpiredItemsCleared(counter, new EventArgs());
            }
        }

        /// <summary>
        /// Gets an item out of the cache by its key and returns an the default type if it doesn't exist or is Expired.
        /// </summary>
        /// <param name="key">The item key</param>
        /// <returns>The item in the cache, or expired item handling via <see cref="IExpirationComparer{TItem}"/>, or the default value.</returns>
        public new TItem? Get(TKey key)
        {
   
           var item = base.Get(key);
           if (item != null)
           {
               // Expired entries are removed on read, so Get never returns them, even between
               // scans.
               if (item.Expired)
                   Pop(key);
               else
                   return item.Item;
           }
           return default(TItem);
       }

        /// <summary>
        /// Adds a expirable item to the cache by its key. 
        /// </summary>
        /// <param name="key">The item key</param>
        /// <param name="item">The item to cache</param>
        public void Push(TKey key, TItem item)
        {
            // The lifetime and comparer in effect now go with the entry, so changing
            // ItemTimeToLive later does not change entries already pushed.
            base.Push(key, new Expirable<TItem>(item, ItemTimeToLive, _comparer));
        }

        /// <summary>
        /// Dispose the timer.
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
            if (disposing && _timer != null)
                _timer.Dispose();
        }

        /// <summary>
        /// Sets the <see cref="IExpirationComparer{TItem}"/> that will handle expired items
        /// </summary>
        /// <param name="comparer">The See <see cref="IExpirationComparer{TItem}"/></param>
        public void SetExpirationComparer(IExpirationComparer<TItem> comparer)
        {
            // A null comparer is rejected so that Push never passes one into an entry.
            if (comparer == null)
                throw new ArgumentException("comparer");
            _comparer = comparer;
        }

    }
}
