using System.IO;
using System.Text;
using IxraDor;
using Xunit;

public class LinkTests
{
    [Fact]
    public void Dump_WrittenAndFlushedByCloseLib_LastErrorReturnedOnce()
    {
        using (Stand stand = new Stand(Stand.S1N))
        {
            // This is written before any connection exists, and the text reaches the dump file
            // only when CloseLib runs inside Dump(), so the final assertion has to come last.
            stand.Lib.DumpWriteStr("hello dump");
            Assert.Null(stand.Lib.GetTesterInfo());
            // Reading the error text consumes it, so the next call returns empty.
            Assert.Contains("not initialized", stand.Lib.GetLastErrStr());
            Assert.Equal("", stand.Lib.GetLastErrStr());
            Assert.Contains("hello dump", stand.Dump());
        }
    }

    [Fact]
    public void Usb_OpenIdentifyAndClose()
    {
        using (Stand stand = new Stand(Stand.S1N))
        {
            Assert.False(stand.Lib.IsDeviceConnected());
            Assert.Equal(Stand.S1N, stand.Lib.CheckDeviceVersion(0)); // opens, reads, closes
            Assert.False(stand.Lib.IsDeviceConnected());

            IxraDorClass lib = stand.Open();
            Assert.True(lib.IsDeviceConnected());
            // With -1 the link that is already open answers, so the connection stays up; after
            // CloseCommunication the same call returns empty.
            Assert.Equal(Stand.S1N, lib.CheckDeviceVersion(-1));
            IxraDorClass.TesterInfo info = lib.GetTesterInfo();
            Assert.Equal("SAFETYTEST 1N", info.sName);
            Assert.Equal("V82", info.sVer);
            Assert.Equal("1234", info.sSN);
            Assert.False(info.bOptionsPresent);

            Assert.True(lib.CloseCommunication());
            Assert.False(lib.IsDeviceConnected());
            Assert.Equal("", lib.CheckDeviceVersion(-1));
        }
    }

    [Fact]
    public void Usb_1ST_OptionsFromIdnAndSourceVoltageOff()
    {
        using (Stand stand = new Stand(Stand.ST1))
        {
            IxraDorClass.TesterInfo info = stand.Open().GetTesterInfo();
            Assert.True(info.bOptionsPresent);
            Assert.True(info.bOption_RCD);        // OP 0481: 1
            Assert.True(info.bOption_Schutz10A);  // 128
            Assert.True(info.bOption_Clamp);      // 1024
            Assert.False(info.bOption_VDE544);
            Assert.False(info.bOption_RCD500);
            Assert.Contains("DoDevCmd(STP", stand.Dump());
        }
    }

    [Fact]
    public void InitializeCommunication_NoTester_Empty()
    {
        using (Stand stand = new Stand("SAFETYTEST 1N, FW 1.0.0, SN 1"))
        {
            // This identity string has no version field, so the tester is not accepted; clearing
            // FTD2XX_DEVICE then leaves no device at all, which the dump reports.
            Assert.Equal("", stand.Lib.InitializeCommunication(0)); // an IDN without version
            System.Environment.SetEnvironmentVariable("FTD2XX_DEVICE", null);
            Assert.Equal("", stand.Lib.InitializeCommunication(0));
            Assert.False(stand.Lib.IsDeviceConnected());
            Assert.Contains("no device connected to USB", stand.Dump());
        }
    }

    [Fact]
    public void ComPort_OpenAndDirectComBytes()
    {
        using (Stand stand = new Stand(Stand.S1N, "DST=3"))
        {
            // Creates COM7 in the data path and makes that path the working folder, so
            // DirectCOM_Open(7) finds the port there.
            stand.ComPort(7);
            Assert.Equal(IxraDorClass.MeasurementValueState.MVAL_OK, stand.Lib.DirectCOM_Open(7));
            Assert.Equal(Stand.S1N, stand.Lib.CheckDeviceVersion(-1));
            Assert.Equal(IxraDorClass.MeasurementValueState.MVAL_OK, stand.Lib.DirectCOM_Write(Encoding.ASCII.GetBytes("00000001DST\r\n")));
            System.Threading.Thread.Sleep(300);
            Assert.Equal(new byte[] { (byte)'D', (byte)'S', (byte)'T', 3, 3, 13, 10 }, stand.Lib.DirectCOM_Read(7));
            stand.Lib.DirectCOM_Close();
            Assert.False(stand.Lib.IsDeviceConnected());
        }
    }
}
