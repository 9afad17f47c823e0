using IxraDor;
using Xunit;
using MVS = IxraDor.IxraDorClass.MeasurementValueState;
using MF = IxraDor.IxraDorClass.MeasurementFunction;

public class MeasuringTests
{
    [Fact]
    public void Status_ReadyAndEachDstState()
    {
        using (Stand stand = new Stand(Stand.S1N, "DST=0"))
        {
            IxraDorClass lib = stand.Open();
            // DST=0 gives OK, but mains status still reads not connected because no measurement
            // has switched mains on yet; DST 1 to 4 then map to IDiff error, overload, short
            // circuit and not connected, and GetMainsLoad reports only overload and short circuit.
            Assert.Equal(MVS.MVAL_OK, lib.GetDeviceStatus());
            Assert.Equal(MVS.MVAL_TestDevNotConnected, lib.GetMainsStatus()); // mains off
            Assert.Equal(MVS.MVAL_OK, lib.GetMainsLoad());

            stand.Values = "DST=1";
            Assert.Equal(MVS.MVAL_IDiffError, lib.GetDeviceStatus());
            Assert.Equal(MVS.MVAL_IDiffError, lib.GetMainsStatus());
            Assert.Equal(MVS.MVAL_OK, lib.GetMainsLoad());
            stand.Values = "DST=2";
            Assert.Equal(MVS.MVAL_MainsOverload, lib.GetDeviceStatus());
            Assert.Equal(MVS.MVAL_MainsOverload, lib.GetMainsStatus());
            Assert.Equal(MVS.MVAL_MainsOverload, lib.GetMainsLoad());
            stand.Values = "DST=3";
            Assert.Equal(MVS.MVAL_MainsShortcircuit, lib.GetDeviceStatus());
            Assert.Equal(MVS.MVAL_MainsShortcircuit, lib.GetMainsLoad());
            stand.Values = "DST=4";
            Assert.Equal(MVS.MVAL_TestDevNotConnected, lib.GetDeviceStatus());
            Assert.Equal(MVS.MVAL_OK, lib.GetMainsLoad());
        }
    }

    [Fact]
    public void GetStatusLNPE_ByVoltageBetweenNAndPE()
    {
        using (Stand stand = new Stand(Stand.S1N, "UNP=50"))
        {
            IxraDorClass lib = stand.Open();
            // UNP=50 passes, UNP=2300 is taken as reversed wiring and the middle value 1000 as a
            // high voltage, so the state depends on where the reading falls.
            Assert.Equal(MVS.MVAL_OK, lib.GetStatusLNPE());
            stand.Values = "UNP=2300";
            Assert.Equal(MVS.MVAL_LNPE_REV, lib.GetStatusLNPE());
            stand.Values = "UNP=1000";
            Assert.Equal(MVS.MVAL_LNPE_HV, lib.GetStatusLNPE());
        }
    }

    [Fact]
    public void DoMeasurement_S1N_ResistanceThenCurrentWithMainsOn()
    {
        using (Stand stand = new Stand(Stand.S1N, "RSL=150,120,100\nIL1=250,240,230"))
        {
            IxraDorClass lib = stand.Open();
            // RSL gives three numbers in the order max, momentary, min, in thousandths, so 150,
            // 120 and 100 become 0.150, 0.120 and 0.100 Ohm; a resistance measurement leaves mains
            // off.
            IxraDorClass.MeasurementResult r = lib.DoMeasurement(MF.MFUN_Rsl, 1);
            Assert.Equal(MVS.MVAL_OK, r.rState);
            Assert.Equal("0.120 Ohm", r.vMomentary.vString);
            Assert.Equal("max: 0.150 Ohm", r.vMax.vString);
            Assert.Equal("min: 0.100 Ohm", r.vMin.vString);
            Assert.Equal(MVS.MVAL_TestDevNotConnected, lib.GetMainsStatus());

            // IL1 is in hundredths of an ampere, so 240 becomes 2.4 A; a current measurement
            // switches mains on, and EndMeasurements switches it off again.
            r = lib.DoMeasurement(MF.MFUN_IL1, 1);
            Assert.Equal(MVS.MVAL_OK, r.rState);
            Assert.Equal(2.4, r.vMomentary.vValue, 6);
            Assert.Equal("A", r.vUnit);
            Assert.Equal(MVS.MVAL_OK, lib.GetMainsStatus()); // mains switched on

            Assert.Equal(MVS.MVAL_OK, lib.EndMeasurements());
            Assert.Equal(MVS.MVAL_TestDevNotConnected, lib.GetMainsStatus());
        }
    }

    [Fact]
    public void DoMeasurement_S3N_SixByteCurrentOnly()
    {
        using (Stand stand = new Stand(Stand.S3N, "USO=2400,2300,2200"))
        {
            // USO is in tenths of a volt, so 2300 becomes 230.0 V; the given 2400 and 2200 never
            // reach max or min on this model.
            IxraDorClass.MeasurementResult r = stand.Open().DoMeasurement(MF.MFUN_USO, 1);
            Assert.Equal(MVS.MVAL_OK, r.rState);
            Assert.Equal("230.0 V", r.vMomentary.vString);
            Assert.Equal(230.0, r.vMax.vValue, 6); // minmax mode S3N_CUR: all three are the current value
            Assert.Equal(230.0, r.vMin.vValue, 6);
        }
    }

    [Fact]
    public void AllowMONifOver8A_BSH_NstOverloadBlocksMainsUntilAllowed()
    {
        using (Stand stand = new Stand(Stand.BSH, "NS1=2\nIL1=250,240,230"))
        {
            IxraDorClass lib = stand.Open();
            // NS1=2 makes the B/S/H tester report a load above 8 A; with this switch false,
            // DoMeasurement refuses with overload and mains stays off, and only after setting it
            // true does the same call switch mains on.
            lib.Allow_MON_if_over_8A = false;
            Assert.Equal(MVS.MVAL_MainsOverload, lib.DoMeasurement(MF.MFUN_IL1, 1).rState);
            Assert.Equal(MVS.MVAL_TestDevNotConnected, lib.GetMainsStatus());

            lib.Allow_MON_if_over_8A = true;
            Assert.Equal(MVS.MVAL_OK, lib.DoMeasurement(MF.MFUN_IL1, 1).rState);
            Assert.Equal(MVS.MVAL_OK, lib.GetMainsStatus());
        }
    }

    [Fact]
    public void AllowMOFifOver8A_MainsStaysOnAbove8AUntilAllowed()
    {
        using (Stand stand = new Stand(Stand.S1N, "IL1=900,900,900"))
        {
            IxraDorClass lib = stand.Open();
            // IL1=900 is 9.00 A, above 8 A, so EndMeasurements returns overload and leaves mains
            // on until Allow_MOF_if_over_8A is set, after which it switches mains off.
            Assert.Equal(MVS.MVAL_OK, lib.DoMeasurement(MF.MFUN_IL1, 1).rState);
            Assert.Equal(MVS.MVAL_MainsOverload, lib.EndMeasurements());
            Assert.Equal(MVS.MVAL_OK, lib.GetMainsStatus());

            lib.Allow_MOF_if_over_8A = true;
            Assert.Equal(MVS.MVAL_OK, lib.EndMeasurements());
            Assert.Equal(MVS.MVAL_TestDevNotConnected, lib.GetMainsStatus());
        }
    }

    [Fact]
    public void DoMeasurement_MEB_StartsFunctionAndReadsMES()
    {
        using (Stand stand = new Stand(Stand.MEB, "MES01=01;2;0.25 Ohm;Max.: 0.30 Ohm"))
        {
            IxraDorClass lib = stand.Open();
            // The MES01 line is split on semicolons: the text 0.25 Ohm gives both vMomentary's
            // value and its string, and the number after "Max.:" gives vMax, 0.30.
            IxraDorClass.MeasurementResult r = lib.DoMeasurement(MF.MFUN_MEB_RSL_Auto, 2);
            Assert.Equal(MVS.MVAL_OK, r.rState);
            Assert.Equal(0.25, r.vMomentary.vValue, 6);
            Assert.Equal("0.25 Ohm", r.vMomentary.vString);
            Assert.Equal(0.30, r.vMax.vValue, 6);

            // The reset succeeds here because a measurement has been started; before any
            // measurement it returns a communication error.
            Assert.Equal(MVS.MVAL_OK, lib.SendResetCommand());
            Assert.Equal(MVS.MVAL_OK, lib.EndMeasurements());
        }
    }

    [Fact]
    public void DoMeasurement_1ST_RcdFunctionStepsToTripTime()
    {
        using (Stand stand = new Stand(Stand.ST1, "ACT=25"))
        {
            IxraDorClass lib = stand.Open();
            IxraDorClass.MeasurementResult r = null;
            // The RCD function moves through waiting states over repeated calls, so it is polled
            // up to 20 times until a state other than no value, wait for switch or wait for
            // trigger comes back; ACT=25 then reads as 25 ms.
            for (int i = 0; i < 20; i++)
            {
                r = lib.DoMeasurement(MF.MFUN_MEB_RCD_30_t, 1);
                if (r.rState != MVS.MVAL_NoValue && r.rState != MVS.MVAL_RCDWaitForSwitch && r.rState != MVS.MVAL_RCDWaitForTrigger)
                    break;
            }
            Assert.Equal(MVS.MVAL_OK, r.rState);
            Assert.Equal("25 ms", r.vMomentary.vString);
            Assert.Equal(MVS.MVAL_OK, lib.EndMeasurements());

            // RCD 500 mA needs the option RCD500, which this tester lacks
            Assert.Equal(MVS.MVAL_NotDeviceMeasurement, lib.DoMeasurement(MF.MFUN_MEB_RCD_500_t, 2).rState);

            // external AC voltage: USO less USD, in volts
            stand.Values = "USO=2300\nUSD=100";
            // 2300 less 100 is 2200 tenths of a volt, shown as 220.0 V.
            r = lib.DoMeasurement(MF.MFUN_MEB_Uext_AC, 2);
            Assert.Equal(MVS.MVAL_OK, r.rState);
            Assert.Equal("220.0 V", r.vMomentary.vString);
        }
    }

    [Fact]
    public void DoMeasurement_IDZcal_WithRelayK12()
    {
        using (Stand stand = new Stand(Stand.S1N, "IDZ=500"))
        {
            // IDZ is in hundredths of a milliampere, so 500 becomes 5.00 mA.
            IxraDorClass.MeasurementResult r = stand.Open().DoMeasurement(MF.MFUN_IDZcal, 1);
            Assert.Equal(MVS.MVAL_OK, r.rState);
            Assert.Equal("5.00 mA", r.vMomentary.vString);
        }
    }

    [Fact]
    public void DoMeasurement_Refused()
    {
        using (Stand stand = new Stand(Stand.S1N))
        {
            // Before InitializeCommunication the call returns null instead of a result, and the
            // reason is left in the last-error text.
            Assert.Null(stand.Lib.DoMeasurement(MF.MFUN_Rsl, 1));
            Assert.Contains("not initialized", stand.Lib.GetLastErrStr());

            IxraDorClass lib = stand.Open();
            Assert.Equal(MVS.MVAL_CommunicationError, lib.SendResetCommand());                               // nothing measured yet
            Assert.Contains("No measurement was started", lib.GetLastErrStr());
            Assert.Equal(MVS.MVAL_NotDeviceMeasurement, lib.DoMeasurement(MF.MFUN_UL2, 1).rState);            // SAFETYTEST 3 only
            Assert.Equal(MVS.MVAL_NotDeviceMeasurement, lib.DoMeasurement(MF.MFUN_MEB_RSL_Auto, 1).rState);   // MEB only
        }
        // An identity from an unlisted model still opens, but a resistance measurement on it is
        // refused.
        using (Stand stand = new Stand("SAFETYTEST 9, V01, FW 1.0.0, SN 9"))
        {
            Assert.Equal(MVS.MVAL_NotDeviceMeasurement, stand.Open().DoMeasurement(MF.MFUN_Rsl, 1).rState);
        }
    }

    [Fact]
    public void ProbeButtonAndRemoteMode_MEBAnd1ST()
    {
        foreach (string idn in new string[] { Stand.MEB, Stand.ST1 })
        {
            // The same MOD and BTN lines give 200 ms on the MEB and 300 ms on the 1ST, so the
            // button time differs by model for the same readings.
            using (Stand stand = new Stand(idn, "MOD=4\nBTN=6"))
            {
                IxraDorClass lib = stand.Open();
                IxraDorClass.MeasurementResult r = lib.GetProbeButtonDepressTime();
                Assert.Equal(MVS.MVAL_OK, r.rState);
                Assert.Equal(idn == Stand.MEB ? 200 : 300, r.vMomentary.vValue);
                Assert.Equal(MVS.MVAL_OK, lib.SetRemoteMode(true));
                Assert.Equal(MVS.MVAL_OK, lib.SetRemoteMode(false));
            }
        }
        using (Stand stand = new Stand(Stand.S1N))
        {
            // The S1N refuses the probe-button function.
            Assert.Equal(MVS.MVAL_NotDeviceMeasurement, stand.Open().GetProbeButtonDepressTime().rState);
        }
    }
}
