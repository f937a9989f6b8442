using System;
using System.Net.Sockets;
using System.Windows.Forms;
using Xunit;
using static lorbelio.Tests.DialogScript;

namespace lorbelio.Tests
{
    public class DialogTests : DeviceTest
    {
        [Fact]
        public void PopupControl_ShowsTheServiceDialog_AndReturnsOnceItCloses()
        {
            // Status2 is 0x02 when the status dialog opens, so Status_10 is expected checked.
            // Clearing Status2 before Refresh expects it unchecked, so Refresh must read the
            // status again.
            Device.Status2 = 0x02;
            bool before = false, after = true;
            string version = null;
            // The first Exit leaves the status dialog, so Refeed is pressed on the main dialog,
            // and the last Exit lets FSL_PopupControl return.
            using (new DialogScript(
                Press("FMU Status"),
                () =>
                {
                    before = Find<CheckBox>("Status_10").Checked;
                    version = Find<Label>("VersionLabel").Text;
                    Device.Status2 = 0;
                },
                Press("Refresh"),
                () => after = Find<CheckBox>("Status_10").Checked,
                Press("Exit"),
                Press("Refeed"),
                Press("Exit")))
                Assert.Equal(0, Fsl.FSL_PopupControl(Dir, Address));
            Assert.True(before);
            Assert.False(after);
            Assert.Equal(@"\FiscalDevice stand-in\1.0", version);
        }

        [Fact]
        public void ClockDialog_SetsTheDevicesClock()
        {
            using (new DialogScript(
                Press("FMU DateTime"),
                () => Find<DateTimePicker>("DateTimePicker").Value = new DateTime(2031, 2, 3, 4, 5, 0),
                Press("Set"),
                Press("Exit"),
                Press("Exit")))
                Assert.Equal(0, Fsl.FSL_PopupControl(Dir, Address));
            // The picker value 2031-02-03 04:05 reaches the device as ddMMyy/HHmm, giving
            // 030231/0405. The next signature carries it as yyMMddHHmm, giving 3102030405, so the
            // device clock really moved.
            Assert.Contains("T/030231/0405", DeviceLog.ToString());
            Assert.Contains(" 3102030405 ", Sign());
        }

        [Fact]
        public void HeaderDialog_WritesTheHeader_AndShowsItReadBack()
        {
            string written = null;
            using (new DialogScript(
                Press("Set Header"),
                () =>
                {
                    Find<TextBox>("FontBox1").Text = "2";
                    Find<TextBox>("HeaderBox1").Text = "SHOP/ONE";
                    // Greek text checks that non-ASCII header text survives both the write and the
                    // read-back.
                    Find<TextBox>("HeaderBox2").Text = "ΚΑΛΗΜΕΡΑ";
                },
                Press("Save"),
                () => written = Find<Label>("WrittenLabel").Text,
                Press("Exit"),
                Press("Exit")))
                Assert.Equal(0, Fsl.FSL_PopupControl(Dir, Address));
            Assert.Equal("Headers written: 1", written);

            object header = null;
            // Reads the header straight from the device over a new UdpClient, without the dialog.
            // An empty result is what a successful GETH returns here.
            using (UdpClient udpClient = new UdpClient(Address, FiscalDevice.Device.Port))
                Assert.Equal("", Fsl.ExecuteMCommand(udpClient, "GETH", ref header, true));
            myHeaderInfo h = (myHeaderInfo)header;
            Assert.Equal("2", h.HeaderFont1);
            Assert.Equal("SHOP/ONE", h.HeaderInfo1);
            Assert.Equal("ΚΑΛΗΜΕΡΑ", h.HeaderInfo2);
            Assert.Equal(99, h.HeaderRemainingCount);
        }
    }
}
