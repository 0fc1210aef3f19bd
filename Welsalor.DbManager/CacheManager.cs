using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Linq;
using System.Runtime.Caching;
using System.Text.RegularExpressions;
using System.Threading;

namespace Welsalor.DbManager
{
    /// <summary>
    /// Process-wide cache over MemoryCache.Default, so all callers in the AppDomain share entries
    /// and the loading queue.
    /// </summary>
    public static class CacheManager
    {
        /// <summary>
        /// Default lifetime in minutes used by the Get overload that takes no cache time.
        /// </summary>
        public static int CachingTime = 10;

        private static ObjectCache Cache => MemoryCache.Default;

        public static T Get<T>(string key) {
            return (T)Cache[key];
        }

        /// <summary>
        /// Null data is never stored, so a loader returning null runs again on every call.
        /// </summary>
        public static void Set(string key, object data, int cacheTime) {
            if (data == null)
                return;

            var policy = new CacheItemPolicy {
                AbsoluteExpiration = DateTime.Now + TimeSpan.FromMinutes(cacheTime)
            };
            // Add does not replace an existing entry; a key already present keeps its old value
            // and expiry.
            Cache.Add(new CacheItem(key, data), policy);
        }

        public static bool IsSet(string key) {
            return (Cache.Contains(key));
        }

        public static void Remove(string key) {
            Cache.Remove(key);
        }

        /// <summary>
        /// The pattern is matched case-insensitively against every key, for example "^user_"
        /// removes "User_5" as well.
        /// </summary>
        public static void RemoveByPattern(string pattern) {
            var regex = new Regex(pattern, RegexOptions.Singleline | RegexOptions.Compiled | RegexOptions.IgnoreCase);

            // Keys are collected first and removed afterwards so the cache is not modified while
            // it is being enumerated.
            var items = new List<string>();
            foreach (var item in Cache) {
                if (!regex.IsMatch(item.Key)) continue;

                items.Add(item.Key);
            }

            foreach (var key in items) {
                Remove(key);
            }
        }

        public static void Clear() {
            foreach (var item in Cache) {
                Remove(item.Key);
            }
        }

        private static List<CachingUnit> _cachingQueue = new List<CachingUnit>();
        private static readonly object _locker = new object();

        /// <summary>
        /// Uses CachingTime, read at each call, so changing it affects later loads only.
        /// </summary>
        public static T Get<T>(string key, Func<T> acquire) {
            return Get(key, CachingTime, acquire);
        }

        /// <summary>
        /// Get a cached item. If it's not in the cache yet, then load and cache it
        /// </summary>
        /// <typeparam name="T">Type of cached item</typeparam>
        /// <param name="key">Cache key</param>
        /// <param name="cacheTime">Cache time in minutes</param>
        /// <param name="acquire">Function to load item if it's not in the cache yet</param>
        /// <returns></returns>
        public static T Get<T>(string key, int cacheTime, Func<T> acquire) {
            
            //attention - never cache null condition -> always execute the function to get the data
            //if results are null, we would have to check always in the cache, what we prefer to avoid
            var returnValue = default(T);
            // Stays true until this call flags the key itself, so only the caller that added the
            // flag removes it.
            bool itemSetAfterLock = true;
            // Only one caller per key runs acquire at a time; others wait on _locker until that
            // load finishes, then read the cached value.
            try {
                lock (_locker) {
                    //key is being cached currently - we will wait until it's finished, then the item should be in the cache and not null
                    while (_cachingQueue.Any(cq => cq.Key == key)) {
                        // Wait releases the lock while blocked and reacquires it before the queue
                        // is checked again.
                        Monitor.Wait(_locker);
                    }

                    //item is null if no cache item uses its key or an expired and null cache item with this key exists 
                    itemSetAfterLock = IsSet(key);
                    if (!itemSetAfterLock) {
                        //... if so, we flag item as being cached
                        _cachingQueue.Add(new CachingUnit() { Key = key });
                    }
                }

                // The value is read after the lock is released, so it can expire in between and
                // come back as default(T).
                if (itemSetAfterLock) {
                    return Get<T>(key);
                }

                returnValue = acquire();

                // A cacheTime of zero or less runs acquire but never stores its result.
                if (cacheTime > 0)
                    Set(key, returnValue, cacheTime);
            }
            finally {
                //remove item from caching flag
                lock (_locker) {
                    // Runs even when acquire throws, so waiting callers are always released and
                    // the key can be loaded again.
                    if (!itemSetAfterLock)
                        _cachingQueue.RemoveAll(cq => cq.Key == key);

                    //tell everyone the cache flag was removed
                    Monitor.PulseAll(_locker);
                }
            }
            return returnValue;
        }

        public static string GetCommandString(SqlCommand command) {
            var sql = command.CommandText;
            foreach (SqlParameter parameter in command.Parameters) {
                sql = sql.Replace("@" + parameter.ParameterName, Convert.ToString(parameter.Value));
            }

            return sql;
        }

        public static List<CachedItem> GetCachedItems() {
            var list = new List<CachedItem>();
            foreach (var item in Cache) {
                list.Add(new CachedItem() { Key = item.Key, ObjectName = item.Value.GetType().Name});
            }

            return list;
        }

        public static int GetCachedItemsCount() {
            return Cache.Count();
        }

        /// <summary>
        /// Returns copies taken under the lock so callers can inspect the queue without holding
        /// _locker.
        /// </summary>
        private static List<CachingUnit> GetListOfCachingUnits(){
            var returnValue = new List<CachingUnit>();

            lock (_locker) {
                returnValue.AddRange(
                    _cachingQueue.Select(
                        item => new CachingUnit() { Key = item.Key, StartCachedTime = item.StartCachedTime }));
            }

            return returnValue;
        }
    }

    /// <summary>
    /// Marks a key whose value is currently being loaded; StartCachedTime records when loading
    /// began.
    /// </summary>
    internal class CachingUnit {
        public string Key { get; set; }

        public DateTime StartCachedTime { get; set; }

        public CachingUnit() {
            StartCachedTime = DateTime.Now;
        }
    }

    /// <summary>
    /// Summary of a cached entry: its key and the type name of its value.
    /// </summary>
    public class CachedItem {
        public string Key { get; set; }
        public string ObjectName { get; set; }
    }
}
