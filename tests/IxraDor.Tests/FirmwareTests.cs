/*
 * Tests UpdateFirmware and its .inf file against the tester a Stand opens: an S1N at V82 takes the
 * hex once and then reports V85, MEB and 1ST testers are left at their IDN, a hex file with a bad
 * checksum is refused, and a leftover FirmwareLoaderS1N.inf blocks measuring and memory reads.
 */
using System;
using System.IO;
using IxraDor;
using Xunit;
using MVS = IxraDor.IxraDorClass.MeasurementValueState;

public class FirmwareTests
{
    // two data records, at 0x1000 and 0x1400: sectors 0 and 2
    const string Hex = ":0410000001020304E2\n:021400000506DF\n:00000001FF\n";

    /// <summary>
    /// Writes the hex file and an INI asking for version 85 on the two listed models when they
    /// report 80 to 84, then points the library at that folder with SetDataPath.
    /// </summary>
    static void WriteIni(Stand stand, string hex)
    {
        File.WriteAllText(stand.PathOf("firmware.hex"), hex);
        File.WriteAllText(stand.PathOf("FirmwareLoaderS1N.ini"), "[FirmwareLoaderS1N]\nFIRMWARE_FILE=firmware.hex\nFIRMWARE_VERSION=85\n"
            + "UPDATE_DEVICE=SAFETYTEST 1N, SAFETYTEST 1N B/S/H\nUPDATE_VERSION=80-84\n");
        Assert.True(stand.Lib.SetDataPath(stand.Dir));
    }

    [Fact]
    public void UpdateFirmware_S1N_UploadsOnceThenNothingToDo()
    {
        using (Stand stand = new Stand(Stand.S1N))
        {
            WriteIni(stand, Hex);
            IxraDorClass lib = stand.Open();
            Assert.True(lib.UpdateFirmware());
            Assert.Equal("V85", lib.GetTesterInfo().sVer);
            Assert.Contains(", V85,", lib.CheckDeviceVersion(-1));
            Assert.False(File.Exists(stand.PathOf("FirmwareLoaderS1N.inf")));

            // The tester now reports V85, outside UPDATE_VERSION 80-84, so this second call is
            // expected to succeed with nothing to upload.
            Assert.True(lib.UpdateFirmware());
            Assert.Contains("sectors sent: 2", stand.Dump());
            Assert.Contains("nothing to upload", File.ReadAllText(Directory.GetFiles(stand.Dir, "IxraDor_dump_*.txt")[0]));
        }
    }

    [Fact]
    public void UpdateFirmware_SkippedForMEBAnd1ST_FailsOnBrokenHex()
    {
        foreach (string idn in new[] { Stand.MEB, Stand.ST1 })
        {
            using (Stand stand = new Stand(idn))
            {
                WriteIni(stand, Hex);
                Assert.True(stand.Open().UpdateFirmware());
                Assert.Equal(idn, stand.Lib.CheckDeviceVersion(-1));
            }
        }
        using (Stand stand = new Stand(Stand.S1N))
        {
            // The checksum byte is one off: 04+10+00+00+01+02+03+04 sums to 0x1E, whose two's
            // complement is E2, not E3, so the file cannot be loaded and the tester stays at V82.
            WriteIni(stand, ":0410000001020304E3\n");
            Assert.False(stand.Open().UpdateFirmware());
            Assert.Contains("cannot load", stand.Lib.GetLastErrStr());
            Assert.Contains(", V82,", stand.Lib.CheckDeviceVersion(-1));
        }
    }

    [Fact]
    public void BrokenUpload_InfFileOpensInReloadMode_BrokenInfFileRefused()
    {
        using (Stand stand = new Stand(Stand.S1N))
        {
            // The .inf lines are a header, the current time, the tester IDN, a 0 and SN followed
            // by the port.
            File.WriteAllText(stand.PathOf("FirmwareLoaderS1N.inf"), "S1N UPDATE INF\n" + DateTime.Now.ToString("yyyy-MM-dd HH:mm") + "\n"
                + Stand.S1N + "\n0\nSN" + stand.Port + "\n");
            Assert.True(stand.Lib.SetDataPath(stand.Dir));
            IxraDorClass lib = stand.Open();
            Assert.Equal(MVS.MVAL_BlockedInUpdateReload, lib.DoMeasurement(IxraDorClass.MeasurementFunction.MFUN_Rsl, 1).rState);
            Assert.Equal(MVS.MVAL_BlockedInUpdateReload, lib.ReadMemoryToSQL(stand.PathOf("x.db"), "").rState);
        }
        using (Stand stand = new Stand(Stand.S1N))
        {
            File.WriteAllText(stand.PathOf("FirmwareLoaderS1N.inf"), "not an inf file\n");
            Assert.True(stand.Lib.SetDataPath(stand.Dir));
            Assert.Equal("S1N reload emul", stand.Lib.InitializeCommunication(0));
            Assert.Equal("S1N reload emul", stand.Lib.InitializeCommunication(0));  // still rejected on the next call
        }
    }
}
