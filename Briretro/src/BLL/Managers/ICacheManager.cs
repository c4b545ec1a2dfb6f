/*
 * Contract for caching a computed result under joined keys, with an optional refresh interval.
 */
using System;

namespace Briretro.BLL.Managers
{
    public interface ICacheManager
    {
        T ExecuteCached<T>(Func<T> func, CacheDuration.CacheTimeSpan cacheDuration, params object[] keys);

        T ExecuteCached<T>(Func<T> func, CacheDuration.CacheTimeSpan cacheDuration, CacheDuration.CacheTimeSpan intervalDuration, params object[] keys);

        void Remove(string key);
    }
}
