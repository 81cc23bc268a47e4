/*
 * RunTimeDataCachedStorage, used through IRunTimeDataStorage, gives a value back until Remove,
 * Clear or its lifetime ends. After that, Get gives null. A value set with a third argument of 1
 * is gone after 1.5 s.
 */
using System.Threading;
using JalteRo.Common;
using Xunit;

namespace LicenseServer.Tests
{
    public class RunTimeDataStorageTests
    {
        [Fact]
        public void StoredValues_ComeBack_UntilRemovedClearedOrExpired()
        {
            IRunTimeDataStorage storage = new RunTimeDataCachedStorage();
            storage.Set("a", 1);
            storage.Set("b", 2);
            Assert.Equal(1, storage.Get("a"));

            storage.Remove("a");
            Assert.Null(storage.Get("a"));
            Assert.Equal(2, storage.Get("b"));

            storage.Clear();
            Assert.Null(storage.Get("b"));
            storage.Set("b", 3, 1);
            Assert.Equal(3, storage.Get("b"));
            Thread.Sleep(1500);
            Assert.Null(storage.Get("b"));
        }
    }
}
