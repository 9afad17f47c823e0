using System.Diagnostics;
using System.IO;
using Xunit;

// The C2000 S1N measuring program, run as a user runs it: commands typed into its standard input
public class ProgramTests
{
    static string Run(Stand stand, string commands)
    {
        ProcessStartInfo psi = new ProcessStartInfo("mono", Path.Combine(Path.GetDirectoryName(typeof(ProgramTests).Assembly.Location), "C2000WithS1NLIBMeasureCS.exe"))
        {
            WorkingDirectory = stand.Dir,
            UseShellExecute = false,
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
        };
        psi.EnvironmentVariables["FTD2XX_DEVICE"] = "SN" + stand.Port + "@127.0.0.1:" + stand.Port;
        using (Process p = Process.Start(psi))
        {
            p.StandardInput.Write(commands.Replace("DATAPATH", stand.Dir));
            // Closing standard input ends the command list; the output is read to the end before
            // waiting, so a full pipe can't stall the child.
            p.StandardInput.Close();
            string output = p.StandardOutput.ReadToEnd();
            // Waits at most two minutes for the program to finish.
            Assert.True(p.WaitForExit(120000));
            Assert.Equal(0, p.ExitCode);
            return output;
        }
    }

    [Fact]
    public void DirectCom_UsbAndCom()
    {
        using (Stand stand = new Stand(Stand.S1N))
        {
            stand.ComPort(4);
            // Opens the USB link with 0, sends one raw command and closes, then opens and closes
            // COM4, which ComPort created in the working folder.
            string output = Run(stand, "DirectCOM_Initialize DATAPATH\nDirectCOM_Open 0\nDirectCOM_Write 00000001DST\nDirectCOM_Close\nDirectCOM_Open 4\nDirectCOM_Close\n");
            Assert.Contains("DirectCOM_Initialize = 1", output);
            Assert.Contains("DirectCOM_Open = 1\nDirectCOM_Write = 1\nDirectCOM_Close = 1\nDirectCOM_Open = 1\n", output);
        }
    }

    [Fact]
    public void TesterInfoAndStatus()
    {
        using (Stand stand = new Stand(Stand.S1N, "UNP=50"))
        {
            string output = Run(stand, "DirectCOM_Initialize DATAPATH\nDirectCOM_Open 0\nS1N_GetTesterInfo\nS1N_GetDeviceStatus\nS1N_GetMainsStatus\nS1N_GetMainsLoad\nS1N_GetStatusLNPE\n");
            Assert.Contains("sName=SAFETYTEST 1N sVer=V82 sSN=1234 bOptionsPresent=0", output);
            Assert.Contains("S1N_GetDeviceStatus = MVAL_OK", output);
            Assert.Contains("S1N_GetMainsStatus = MVAL_TestDevNotConnected", output);
            Assert.Contains("S1N_GetMainsLoad = MVAL_OK", output);
            Assert.Contains("S1N_GetStatusLNPE = MVAL_OK", output);
        }
    }

    [Fact]
    public void Measuring_ClassicAndMEB()
    {
        using (Stand stand = new Stand(Stand.MEB, "RSL=150,120,100\nMES01=01;2;0.25 Ohm\nMOD=4"))
        {
            // MFUN_Rsl reads RSL as on the S1N, giving 0.120 Ohm; MFUN_MEB_RSL_Auto reads MES01;
            // with MOD=4 the probe-button time comes out as 200 ms.
            string output = Run(stand, "DirectCOM_Initialize DATAPATH\nDirectCOM_Open 0\nS1N_DoMeasurement MFUN_Rsl 1\nS1N_DoMeasurement MFUN_MEB_RSL_Auto 2\n"
                + "S1N_GetProbeButtonDepressTime\nS1N_SetRemoteMode 1\nS1N_SendResetCommand\nS1N_EndMeasurements\n");
            Assert.Contains("S1N_DoMeasurement = MVAL_OK\n  rState=MVAL_OK vUnit=Ohm\n  vMomentary=0.120 Ohm (0.12, MVAL_OK)", output);
            Assert.Contains("  vMomentary=0.25 Ohm (0.25, MVAL_OK)", output);
            Assert.Contains("  vMomentary=200 ms (200, MVAL_OK)", output);
            Assert.Contains("S1N_SetRemoteMode = MVAL_OK\nS1N_SendResetCommand = MVAL_OK\nS1N_EndMeasurements = MVAL_OK\n", output);
        }
    }

    [Fact]
    public void SettingsFirmwareDumpAndClose()
    {
        using (Stand stand = new Stand(Stand.S1N))
        {
            // Allow_MON_if_over_8A starts at 1 and reads 0 after being set; MOF set to 1 reads
            // back 1; the dump text is checked after the run.
            string output = Run(stand, "DirectCOM_Initialize DATAPATH\nDirectCOM_Open 0\nS1N_get_Allow_MON_if_over_8A\nS1N_set_Allow_MON_if_over_8A 0\nS1N_get_Allow_MON_if_over_8A\n"
                + "S1N_set_Allow_MOF_if_over_8A 1\nS1N_get_Allow_MOF_if_over_8A\nS1N_UpdateFirmware\nDumpWriteStr typed into the dump\nS1N_CloseCommunication\n");
            Assert.Contains("S1N_get_Allow_MON_if_over_8A = MVAL_OK\n  value=1\nS1N_set_Allow_MON_if_over_8A = MVAL_OK\nS1N_get_Allow_MON_if_over_8A = MVAL_OK\n  value=0\n", output);
            Assert.Contains("S1N_get_Allow_MOF_if_over_8A = MVAL_OK\n  value=1\n", output);
            Assert.Contains("S1N_UpdateFirmware = MVAL_OK\n  value=1\n", output);
            Assert.Contains("S1N_CloseCommunication = MVAL_OK", output);
            Assert.Contains("typed into the dump", stand.Dump());
        }
    }

    [Fact]
    public void Errors_NotInitializedAndUnknownCommand()
    {
        using (Stand stand = new Stand(Stand.S1N))
        {
            // Without DirectCOM_Initialize the library isn't set up; both that and an unknown
            // command print an error line, and the program still exits with 0.
            string output = Run(stand, "S1N_GetDeviceStatus\nS1N_Measure\n");
            Assert.Contains("  error: InitMethodInfo_ myIxraDorClass not initialized err", output);
            Assert.Contains("  error: unknown command: S1N_Measure", output);
        }
    }
}
