/*
 * Tests that StoreDictionary over a fresh PileStore table keeps standard dictionary semantics:
 * GetOrAdd and AddOrUpdate, indexer overwrite versus Add rejection, CopyTo offsets, pair Remove
 * and TryRemove misses. Each test creates its own PileStore, so no test shares state with another.
 */
using System.Collections.Generic;
using SelvaTor.Store;
using SelvaTor.Store.DataStructures;
using Xunit;

namespace SelvaTor.Tests.Store
{
    public class StoreDictionaryTests
    {
        private static StoreDictionary<int, string> NewMap(string table)
        {
            return new StoreDictionary<int, string>(new PileStore().GetOrCreateTable<int>(table));
        }

        [Fact]
        public void GetOrAddAndAddOrUpdateKeepOrReplaceLikeAConcurrentDictionary()
        {
            var map = NewMap("rules");

            Assert.Equal("a", map.GetOrAdd(1, "a"));
            // Key 1 already exists, so the stored "a" is returned and "b" is ignored.
            Assert.Equal("a", map.GetOrAdd(1, "b"));
            Assert.Equal("x", map.AddOrUpdate(2, "x", (k, old) => old + "!"));
            // Key 2 already exists, so the delegate turns "x" into "x!" and the add value "y" is
            // unused.
            Assert.Equal("x!", map.AddOrUpdate(2, "y", (k, old) => old + "!"));
            Assert.Equal("x!", map[2]);
        }

        [Fact]
        public void IndexerSetReplacesWhileAddStillRejectsAnExistingKey()
        {
            var map = NewMap("indexer");
            map[1] = "a";
            map[1] = "b";

            Assert.Equal("b", map[1]);
            Assert.Throws<System.ArgumentException>(() => map.Add(1, "c"));
            // The rejected Add left exactly one entry behind.
            Assert.Single(map);
        }

        [Fact]
        public void CopyToFillsFromTheGivenIndex()
        {
            var map = NewMap("copy");
            map.Add(7, "seven");
            var array = new KeyValuePair<int, string>[2];

            map.CopyTo(array, 1);

            // Slot 0 comes before the start index and keeps its default, whose Value is null.
            Assert.Null(array[0].Value);
            Assert.Equal(new KeyValuePair<int, string>(7, "seven"), array[1]);
        }

        [Fact]
        public void RemoveOfAPairWithAnotherValueKeepsTheEntry()
        {
            var map = NewMap("removepair");
            map.Add(1, "a");

            // Pair removal needs both key and value to match, and the stored "a" differs from "b".
            Assert.False(map.Remove(new KeyValuePair<int, string>(1, "b")));
            Assert.Equal("a", map[1]);
        }

        [Fact]
        public void TryRemoveOfAnAbsentKeyWithValueTypedValuesReturnsFalse()
        {
            var map = new StoreDictionary<int, (int, double)>(new PileStore().GetOrCreateTable<int>("tuples"));

            Assert.False(map.TryRemove(3, out var removed));
            // A miss yields the default tuple (0, 0).
            Assert.Equal(default((int, double)), removed);
        }
    }
}
