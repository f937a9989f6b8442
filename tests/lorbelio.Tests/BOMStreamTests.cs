/*
 * Checks that BOMStream.GetEncoding picks the encoding from a file's leading byte order mark and
 * otherwise falls back to the default it is given. Each case writes its bytes to a temporary file
 * and compares WebName.
 */
using System.IO;
using System.Text;
using Xunit;

namespace lorbelio.Tests
{
    public class BOMStreamTests
    {
        [Theory]
        [InlineData(new byte[] { 0xEF, 0xBB, 0xBF, 0x41 }, "utf-8")]
        [InlineData(new byte[] { 0xFF, 0xFE, 0x41, 0x00 }, "utf-16")]
        [InlineData(new byte[] { 0xFE, 0xFF, 0x00, 0x41 }, "utf-16BE")]
        [InlineData(new byte[] { 0x41, 0x42, 0x43 }, "us-ascii")]
        public void GetEncoding_FollowsTheByteOrderMark_ElseTheDefault(byte[] content, string expected)
        {
            string path = Path.GetTempFileName();
            File.WriteAllBytes(path, content);
            try
            {
                // The last case has no mark, so the Encoding.ASCII passed in comes back, whose
                // WebName is us-ascii.
                Assert.Equal(expected, BOMStream.GetEncoding(path, Encoding.ASCII).WebName);
            }
            finally
            {
                File.Delete(path);
            }
        }
    }
}
