/*
 * Checks the fire-point store against its own file. Set takes only names that fit one
 * tab-separated record and reports a change only beyond Tolerance. Load rebuilds the saved points
 * and skips lines it cannot read. xUnit builds a new instance for each test, so each test gets a
 * fresh temporary folder, which Dispose deletes.
 */
using System;
using System.IO;
using Xunit;

namespace MycopunkThrowPreview.Tests
{
    public sealed class FireOffsetStoreTests : IDisposable
    {
        private readonly string _path = Path.Combine(Directory.CreateTempSubdirectory().FullName, "points.tsv");

        public void Dispose() => Directory.Delete(Path.GetDirectoryName(_path), true);

        [Fact]
        public void SetRefusesNamesThatWouldBreakTheRecord()
        {
            var store = new FireOffsetStore(_path);

            foreach (var name in new[] { null, "", "a\tb", "a\nb" })
                Assert.False(store.Set(name, 1f, 2f, 3f));
            // None of the refused names was stored.
            Assert.Equal(0, store.Count);
        }

        [Fact]
        public void ChangesWithinToleranceAreNotNews()
        {
            var store = new FireOffsetStore(_path);
            store.Set("Frag", 0.1f, 0.2f, 0.3f);

            // Moving one axis by half the tolerance leaves the point as it was, so Set returns
            // false; moving by twice the tolerance returns true.
            Assert.False(store.Set("Frag", 0.1f + FireOffsetStore.Tolerance / 2f, 0.2f, 0.3f));
            Assert.True(store.Set("Frag", 0.1f, 0.2f, 0.3f + FireOffsetStore.Tolerance * 2f));
        }

        [Fact]
        public void SavedPointsLoadBackAfterEachSave()
        {
            var store = new FireOffsetStore(_path);
            store.Set("Frag", 0.1f, -0.25f, 0.5f);
            store.Save();
            store.Set("Cluster", 1f, 2f, 3f);
            store.Save();

            var loaded = new FireOffsetStore(_path);
            loaded.Load();
            Assert.Equal(2, loaded.Count);
            Assert.True(loaded.TryGet("Frag", out var x, out var y, out var z));
            Assert.Equal((0.1f, -0.25f, 0.5f), (x, y, z));
        }

        [Fact]
        public void LoadSkipsMalformedLinesAndKeepsTheLastOfARepeatedName()
        {
            // Only one point survives. The header and the blank line are dropped, and so are a
            // record with two numbers, one with a non-number and one with no name. The second
            // Twice replaces the first despite its extra field.
            File.WriteAllText(_path, "# header\n\nShort\t1\t2\nBad\tx\t0\t0\n\t1\t2\t3\nTwice\t1\t1\t1\nTwice\t2\t2\t2\textra\n");

            var store = new FireOffsetStore(_path);
            store.Load();
            Assert.Equal(1, store.Count);
            Assert.True(store.TryGet("Twice", out var x, out var y, out var z));
            Assert.Equal((2f, 2f, 2f), (x, y, z));
        }
    }
}
