/*
 * Checks that FileHelper.SafeGetSize returns a file's byte length, 5 for "12345", and -1 when the
 * path does not exist.
 */
using Xunit;

namespace TaltaNo.FileTransfer.App.Tests
{
    public class FileHelperTests
    {
        [Fact]
        public void SafeGetSize_GivesTheLength_OrMinusOneForAMissingFile()
        {
            string file = Path.GetTempFileName();
            File.WriteAllText(file, "12345");

            Assert.Equal(5, FileHelper.SafeGetSize(file));
            Assert.Equal(-1, FileHelper.SafeGetSize(file + ".missing"));
        }
    }
}
