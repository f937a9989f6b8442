using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Windows.Forms;
using Xunit;

namespace lorbelio.Tests
{
    public class JobTests : DeviceTest
    {
        [Fact]
        public void ArgumentErrors_AreAnsweredBeforeAnyTraffic()
        {
            string sign = null, aPath = null, bPath = null, missing = Path.Combine(Dir, "missing");
            // A missing backup root gives 7 for signing and for both lost-file jobs.
            Assert.Equal(7, Fsl.FSL_SignDocument(missing, Address, Document, ref sign, ref aPath, ref bPath));
            Assert.Equal(7, Fsl.FSL_GetLostB(missing, Address));
            Assert.Equal(7, Fsl.FSL_GetLostC(missing, Address));
            // Both a missing document and a read-only one give 2.
            Assert.Equal(2, Fsl.FSL_SignDocument(Dir, Address, missing + ".txt", ref sign, ref aPath, ref bPath));
            File.SetAttributes(Document, FileAttributes.ReadOnly);
            Assert.Equal(2, Fsl.FSL_SignDocument(Dir, Address, Document, ref sign, ref aPath, ref bPath));
            File.SetAttributes(Document, FileAttributes.Normal);
            Assert.Equal(1, Fsl.FSL_Command(Dir, "PRINT", Address, null, ref sign, ref aPath, ref bPath));
            // An empty device log shows that none of the failing calls above sent anything.
            Assert.Equal("", DeviceLog.ToString());
        }

        [Fact]
        public void Sign_ReturnsTheSignatureLine_AndWritesTheAAndBFiles()
        {
            // The tab and the missing final newline show that the A file is a byte copy, while the
            // lines sent to the device drop control bytes.
            File.WriteAllText(Document, "RECEIPT\t1\r\nTOTAL 12,50");
            string sign = null, aPath = null, bPath = null;
            Assert.Equal(0, Fsl.FSL_SignDocument(Dir, Address, Document, ref sign, ref aPath, ref bPath));

            // As an example, the names here are ST00000001, then the day, then 0001 and 0001: the
            // period group, then the number within it.
            string day = Device.Now.ToString("yyMMdd"), name = Serial + day + "0001" + "0001";
            // A signature line is 40 hex digits, the daily number 0001, the counter 00000001,
            // yyMMdd plus four digits, and the serial.
            Assert.Matches("^[0-9A-F]{40} 0001 00000001 " + day + @"\d{4} " + Serial + "$", sign);
            // Backslashes are replaced so that the returned paths compare equal to Path.Combine on
            // any separator.
            Assert.Equal(Path.Combine(DayFolder, name + "_a.txt"), aPath.Replace('\\', '/'));
            Assert.Equal(Path.Combine(DayFolder, name + "_b.txt"), bPath.Replace('\\', '/'));
            Assert.Equal("RECEIPT\t1\r\nTOTAL 12,50", File.ReadAllText(aPath));
            Assert.Equal(sign, File.ReadAllText(bPath));
            // One '@' line a line of the file, control bytes left out.
            Assert.Contains("@/RECEIPT1\n@/TOTAL 12,50\n", DeviceLog.ToString().Replace("\r", ""));
            // Another reader holds the file open and lets no one write it.
            using (new FileStream(Document, FileMode.Open, FileAccess.Read, FileShare.Read))
                Assert.Contains(" 0002 00000002 ", Sign());
        }

        [Fact]
        public void ZReport_AfterASignature_SavesTheClosuresCFile()
        {
            Sign();
            Assert.Equal(0, Fsl.FSL_IssueZreport(Dir, Address));
            string[] cFiles = Files("*_c.txt");
            // A Z report after one signature leaves exactly one C file, holding just a 40-digit
            // hex signature.
            Assert.Matches("^" + Serial + Device.Now.ToString("yyMMdd") + @"\d{4}0001_c\.txt$", cFiles.Single());
            Assert.Matches("^[0-9A-F]{40}$", File.ReadAllText(Path.Combine(DayFolder, cFiles[0])));
            // The next signature belongs to the next closure.
            Sign();
            // After the Z report the period group becomes 0002, and numbering restarts at 0001.
            Assert.Single(Files(Serial + "*00020001_a.txt"));
        }

        [Fact]
        public void ZReport_OnADayWithNoSignature_AsksFirst()
        {
            using (new DialogScript(DialogScript.Press("Cancel")))
                Assert.Equal(1, Fsl.FSL_IssueZreport(Dir, Address));
            Assert.Empty(Files("*_c.txt"));
            using (new DialogScript(DialogScript.Press("OK")))
                Assert.Equal(0, Fsl.FSL_IssueZreport(Dir, Address));
            Assert.Single(Files("*_c.txt"));
        }

        [Fact]
        public void XReport_LeavesTheDayOpen()
        {
            Sign();
            string sign = null, aPath = null, bPath = null;
            Assert.Equal(0, Fsl.FSL_Command(Dir, "X", Address, null, ref sign, ref aPath, ref bPath));
            Assert.Contains("x/1/0", DeviceLog.ToString());
            Assert.Empty(Files("*_c.txt"));
            // The daily number goes on to 0002, so the X report closed nothing.
            Assert.Contains(" 0002 ", Sign());
        }

        [Fact]
        public void Status_GivesTheTwoStatusWords()
        {
            Device.Reset();
            Device.Status2 = 0x21;
            int status1 = 0, status2 = 0;
            Assert.Equal(0, Fsl.FSL_Status(Address, ref status1, ref status2));
            Assert.Equal(8, status1);
            Assert.Equal(0x21, status2);
        }

        [Fact]
        public void GetMachineNo_GivesTheSerialNumber()
        {
            string machineNo = null;
            Assert.Equal(0, Fsl.FSL_GetMachineNo(Address, ref machineNo));
            Assert.Equal(Serial, machineNo);
        }

        [Fact]
        public void Refeed_AsksTheVersion()
        {
            Assert.Equal(0, Fsl.FSL_Refeed(Dir, Address));
            // The version request shows up as a log line that is exactly "v".
            Assert.Contains("v", DeviceLog.ToString().Split('\r', '\n'));
        }

        [Fact]
        public void LostB_WritesOnlyTheMissingBFiles()
        {
            string first = Sign();
            Sign();
            string[] bFiles = Files("*_b.txt");
            // One B file is deleted and the other is overwritten, so only the deleted one should
            // be rewritten, holding the first signature.
            File.Delete(Path.Combine(DayFolder, bFiles[0]));
            File.WriteAllText(Path.Combine(DayFolder, bFiles[1]), "kept");

            Assert.Equal(0, Fsl.FSL_GetLostB(Dir, Address));
            Assert.Equal(first, File.ReadAllText(Path.Combine(DayFolder, bFiles[0])));
            Assert.Equal("kept", File.ReadAllText(Path.Combine(DayFolder, bFiles[1])));
        }

        [Fact]
        public void LostC_FillsTheCacheAndTheBackup()
        {
            // The CFile cache under the startup folder is cleared, so it ends holding only this
            // test's files.
            string cache = Path.Combine(Application.StartupPath, "CFile");
            if (Directory.Exists(cache)) Directory.Delete(cache, true);
            for (int i = 0; i < 2; i++)
            {
                Sign();
                Assert.Equal(0, Fsl.FSL_IssueZreport(Dir, Address));
            }
            string[] cFiles = Files("*_c.txt");
            string lost = Path.Combine(DayFolder, cFiles[0]), sign = File.ReadAllText(lost);
            File.Delete(lost);

            Assert.Equal(0, Fsl.FSL_GetLostC(Dir, Address));
            // The lost C file comes back with its old content, and the cache holds the same names
            // as the backup.
            Assert.Equal(cFiles, Files("*_c.txt"));
            Assert.Equal(sign, File.ReadAllText(lost));
            Assert.Equal(cFiles, Directory.GetFiles(cache).Select(Path.GetFileName).OrderBy(f => f));
        }

        [Fact]
        public void NoAnswer_GivesCode3()
        {
            Device.Dispose();
            string sign = null, aPath = null, bPath = null;
            int status1 = 0, status2 = 0;
            // Nothing listens: the datagram is refused.
            Assert.Equal(3, Fsl.FSL_SignDocument(Dir, Address, Document, ref sign, ref aPath, ref bPath));
            Assert.Equal(3, Fsl.FSL_Status(Address, ref status1, ref status2));
            // Something listens and stays silent.
            using (new UdpClient(new System.Net.IPEndPoint(System.Net.IPAddress.Parse(Address), FiscalDevice.Device.Port)))
                Assert.Equal(3, Fsl.FSL_SignDocument(Dir, Address, Document, ref sign, ref aPath, ref bPath));
            // The client cannot connect: "localhost" is no IP literal.
            string machineNo = null;
            // A host name instead of an IP literal makes every entry point answer 3 before any
            // exchange.
            Assert.Equal(3, Fsl.FSL_SignDocument(Dir, "localhost", Document, ref sign, ref aPath, ref bPath));
            Assert.Equal(3, Fsl.FSL_Status("localhost", ref status1, ref status2));
            Assert.Equal(3, Fsl.FSL_GetMachineNo("localhost", ref machineNo));
            Assert.Equal(3, Fsl.FSL_Refeed(Dir, "localhost"));
            Assert.Equal(3, Fsl.FSL_GetLostB(Dir, "localhost"));
            Assert.Equal(3, Fsl.FSL_GetLostC(Dir, "localhost"));
        }
    }
}
