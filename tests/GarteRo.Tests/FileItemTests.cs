using System.Globalization;
using GarteRo.Models;
using Xunit;

namespace GarteRo.Tests
{
    public class FileItemTests
    {
        [Fact]
        public void FormatSizeShowsKilobytesBelowOneMebibyteAndMegabytesFromIt()
        {
            CultureInfo.CurrentCulture = CultureInfo.InvariantCulture;

            Assert.Equal("0 B", FileItem.FormatSize(-1));
            Assert.Equal("0.5 KB", FileItem.FormatSize(512));
            Assert.Equal("1024.0 KB", FileItem.FormatSize(1024 * 1024 - 1));
            Assert.Equal("1.0 MB", FileItem.FormatSize(1024 * 1024));
        }
    }
}
