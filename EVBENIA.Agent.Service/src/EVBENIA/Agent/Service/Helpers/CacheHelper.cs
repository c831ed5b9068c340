using System;
using System.Runtime.Caching;

namespace EVBENIA.Agent.Service.Helpers
{
    public static class CacheHelper
    {
        public static T GetCacheValue<T>(string key) where T : new()
        {
            // The direct cast makes a missing key return default(T), which is null for reference
            // types, and throws if the key holds a value of another type.
            return (T)MemoryCache.Default.Get(key);
        }

        public static void SetCache(string key, object obj)
        {
            var cacheManager = MemoryCache.Default;
            // The sliding window works out to one day, so an entry drops after a day without reads.
            // MemoryCache takes no absolute expiration beside a sliding one.
            var expiration = DateTime.Now.AddDays(1) - DateTime.Now;
            cacheManager.Set(key, obj, new CacheItemPolicy { SlidingExpiration = expiration });
        }

        public static void ClearCache(string key)
        {
            MemoryCache.Default.Remove(key);
        }
    }
}
