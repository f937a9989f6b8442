using System.IO;
using System.Linq;
using Xunit;

namespace lorbelio.Tests
{
    public class RecoveryTests : DeviceTest
    {
        /// <summary>
        /// After a device reset the day's A files are signed again as returns, each B file gains
        /// the new line, and a Z report closes the day; the sale that met the reset is not signed
        /// and gives 1.
        /// </summary>
        [Theory]
        [InlineData(false)] // no closure yet: the device's clock gives the day
        [InlineData(true)]  // the last closure gives the day
        public void Recovery_ResignsTheDaysAFiles_ThenIssuesAZReport(bool closureFirst)
        {
            if (closureFirst)
            {
                // The closed period's second file, ...00010002_a.txt, holds the next Z number
                // 0002 as its daily number: it is not the current period's.
                Sign();
                Sign();
                Assert.Equal(0, Fsl.FSL_IssueZreport(Dir, Address));
            }
            string period = closureFirst ? "0002" : "0001";
            Sign();
            Sign();
            string[] bFiles = Files("*_b.txt");
            Device.Reset();

            string sign = null, aPath = null, bPath = null;
            Assert.Equal(1, Fsl.FSL_SignDocument(Dir, Address, Document, ref sign, ref aPath, ref bPath));
            foreach (string bFile in bFiles)
            {
                string[] lines = File.ReadAllLines(Path.Combine(DayFolder, bFile)).Where(l => l.Length > 0).ToArray();
                bool current = bFile.Substring(Serial.Length + 6, 4) == period;
                Assert.Equal(current ? 2 : 1, lines.Length);
                if (current) Assert.Matches("^[0-9A-F]{40} 000[34] ", lines[1]);
            }
            Assert.Equal(closureFirst ? 2 : 1, Files("*_c.txt").Length);
            Assert.Equal(0, Device.Status1);
            Assert.Equal(0, Fsl.FSL_SignDocument(Dir, Address, Document, ref sign, ref aPath, ref bPath));
        }
    }
}
