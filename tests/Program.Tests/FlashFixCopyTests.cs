/*
 * Each test gets a fresh temporary folder: an "app" source with an Assets subfolder, and an empty
 * "dest"; Dispose deletes the whole tree. The tests show that FlashFixCopy looks in the source
 * folder before its Assets folder. They also show that Copy keeps the file name in the destination
 * and that a missing file throws FileNotFoundException naming it, copying nothing.
 */
using System;
using System.IO;
using Xunit;
using ZentaRio.Copier;

namespace Program.Tests
{
    public class FlashFixCopyTests : IDisposable
    {
        private const string FileName = "FlashFixGARDENIA.ocx";
        /// <summary>
        /// xUnit creates a new instance for each test, and the "N" Guid format gives 32 hex digits,
        /// so no two tests share a folder.
        /// </summary>
        private readonly string root = Path.Combine(Path.GetTempPath(), "flashfix-" + Guid.NewGuid().ToString("N"));
        private readonly string source;
        private readonly string destination;

        public FlashFixCopyTests()
        {
            source = Path.Combine(root, "app");
            destination = Path.Combine(root, "dest");
            Directory.CreateDirectory(Path.Combine(source, "Assets"));
            Directory.CreateDirectory(destination);
        }

        /// <summary>
        /// The true argument deletes recursively, including copied files.
        /// </summary>
        public void Dispose() => Directory.Delete(root, true);

        [Fact]
        public void CopiesFromAssetsIntoDestination()
        {
            File.WriteAllText(Path.Combine(source, "Assets", FileName), "assets");
            var copy = new FlashFixCopy(source, destination);

            Assert.False(copy.IsExists());
            copy.Copy();

            Assert.True(copy.IsExists());
            Assert.Equal("assets", File.ReadAllText(copy.GetDestinationPath()));
        }

        [Fact]
        public void EarlierSearchPlaceWins()
        {
            File.WriteAllText(Path.Combine(source, FileName), "source");
            File.WriteAllText(Path.Combine(source, "Assets", FileName), "assets");

            new FlashFixCopy(source, destination).Copy();

            Assert.Equal("source", File.ReadAllText(Path.Combine(destination, FileName)));
        }

        [Fact]
        public void MissingFileThrowsNamingIt()
        {
            var copy = new FlashFixCopy(source, destination);

            var error = Assert.Throws<FileNotFoundException>(copy.Copy);
            Assert.Equal(FileName, error.FileName);
            // The failed copy leaves the destination without the file.
            Assert.False(copy.IsExists());
        }
    }
}
