/*
 * Exercises the static CacheManager. The loader form of Get must run its loader once per key, even
 * when two threads ask for the key at the same time, and must leave the key usable after a loader
 * throws. Set, Get, IsSet, Remove, RemoveByPattern and Clear are checked against the items that
 * are stored. The cache's entries outlive each test, so every test uses its own keys, and only the
 * last test clears the cache.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Welsalor.DbManager;
using Xunit;

namespace BackEnd.Tests
{
    public class CacheManagerTests
    {
        [Fact]
        public void GetWithLoader_RunsTheLoaderOnceAndServesTheCachedValue()
        {
            var runs = 0;

            Assert.Equal("v", CacheManager.Get("once", 5, () => { runs++; return "v"; }));
            // This loader would give w but must not run: the cached v comes back and runs stays at
            // 1.
            Assert.Equal("v", CacheManager.Get("once", 5, () => { runs++; return "w"; }));

            Assert.Equal(1, runs);
        }

        [Fact]
        public async Task GetWithLoader_TwoThreadsOnOneKeyRunItsLoaderOnce()
        {
            var runs = 0;
            var started = new ManualResetEventSlim();
            var release = new ManualResetEventSlim();
            Func<string> loader = () =>
            {
                Interlocked.Increment(ref runs);
                started.Set();
                // The 5-second bound stops the test from hanging if release is never set.
                release.Wait(5000);
                return "shared";
            };

            var first = Task.Run(() => CacheManager.Get("together", 5, loader));
            started.Wait(5000);
            // The second call starts only after the first loader is running. The 200 ms sleep lets
            // it reach the key before release, so it has to wait for the first loader's result
            // instead of running its own.
            var second = Task.Run(() => CacheManager.Get("together", 5, loader));
            Thread.Sleep(200);
            release.Set();

            Assert.Equal("shared", await first);
            Assert.Equal("shared", await second);
            Assert.Equal(1, runs);
        }

        [Fact]
        public void GetWithLoader_AThrowingLoaderReleasesItsKey()
        {
            // The loader's exception must reach the caller, and the next Get on the same key must
            // run the new loader instead of waiting on or reusing the failed one.
            Assert.Throws<InvalidOperationException>(() => CacheManager.Get<string>("throws", 5, () => throw new InvalidOperationException()));

            Assert.Equal("again", CacheManager.Get("throws", 5, () => "again"));
        }

        [Fact]
        public void SetRemoveByPatternRemoveAndClear_AgreeWithWhatIsStored()
        {
            // Cleared first because entries from other tests would throw off the count of 3.
            CacheManager.Clear();
            CacheManager.Set("User_1", "a", 5);
            CacheManager.Set("user_2", 2, 5);
            CacheManager.Set("Order_1", "c", 5);

            Assert.Equal(3, CacheManager.GetCachedItemsCount());
            // ObjectName is expected to hold the stored value's type name, Int32 for the boxed 2.
            Assert.Equal("Int32", CacheManager.GetCachedItems().Single(i => i.Key == "user_2").ObjectName);
            Assert.Equal(2, CacheManager.Get<int>("user_2"));

            // The pattern is upper case yet is expected to remove both User_1 and user_2, so
            // matching must ignore case. Order_1 does not match and stays.
            CacheManager.RemoveByPattern("^USER_");
            Assert.False(CacheManager.IsSet("User_1"));
            Assert.False(CacheManager.IsSet("user_2"));
            Assert.True(CacheManager.IsSet("Order_1"));

            CacheManager.Remove("Order_1");
            Assert.False(CacheManager.IsSet("Order_1"));

            CacheManager.Set("left", "x", 5);
            CacheManager.Clear();
            Assert.Equal(0, CacheManager.GetCachedItemsCount());
        }
    }
}
