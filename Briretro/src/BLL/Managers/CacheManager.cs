using System;
using System.Runtime.Caching;

namespace Briretro.BLL.Managers
{
    /// <summary>
    /// Caches results under the keys joined with ':'. A value is served for intervalDuration; after that it is computed
    /// again, and the old value is served while computing fails, until cacheDuration has passed.
    /// </summary>
    public class CacheManager : ICacheManager
    {
        private readonly ObjectCache _cache = MemoryCache.Default;

        public T ExecuteCached<T>(Func<T> func, CacheDuration.CacheTimeSpan cacheDuration, params object[] keys)
        {
            return ExecuteCached(func, cacheDuration, cacheDuration, keys);
        }

        public T ExecuteCached<T>(Func<T> func, CacheDuration.CacheTimeSpan cacheDuration, CacheDuration.CacheTimeSpan intervalDuration, params object[] keys)
        {
            var key = string.Join(":", keys);
            var entry = _cache.Get(key) as Entry;
            var now = DateTimeOffset.UtcNow;
            if (entry != null && now < entry.RefreshAfter)
            {
                return (T)entry.Value;
            }

            T value;
            try
            {
                value = func();
            }
            catch (Exception) when (entry != null)
            {
                return (T)entry.Value;
            }

            _cache.Set(key, new Entry { Value = value, RefreshAfter = intervalDuration.From(now) }, cacheDuration.From(now));
            return value;
        }

        public void Remove(string key)
        {
            _cache.Remove(key);
        }

        private class Entry
        {
            public object Value { get; set; }

            public DateTimeOffset RefreshAfter { get; set; }
        }
    }
}
