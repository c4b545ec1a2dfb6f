/*
 * Named cache lifetimes: one hour, one day, effectively forever, or a custom span. CacheTimeSpan
 * turns a lifetime into an absolute expiry from a given moment.
 */
using System;

namespace Briretro.BLL.Managers
{
    public static class CacheDuration
    {
        public static CacheTimeSpan Medium { get; } = new CacheTimeSpan(TimeSpan.FromHours(1));

        public static CacheTimeSpan Long { get; } = new CacheTimeSpan(TimeSpan.FromDays(1));

        public static CacheTimeSpan Persist { get; } = new CacheTimeSpan(TimeSpan.MaxValue);

        public static CacheTimeSpan Custom(TimeSpan timeSpan)
        {
            return new CacheTimeSpan(timeSpan);
        }

        public class CacheTimeSpan
        {
            public CacheTimeSpan(TimeSpan timeSpan)
            {
                TimeSpan = timeSpan;
            }

            public TimeSpan TimeSpan { get; }

            internal DateTimeOffset From(DateTimeOffset now)
            {
                // TimeSpan.MaxValue maps straight to DateTimeOffset.MaxValue, because adding it to
                // now would overflow. Otherwise Medium from 10:00 gives 11:00.
                return TimeSpan == TimeSpan.MaxValue ? DateTimeOffset.MaxValue : now + TimeSpan;
            }
        }
    }
}
