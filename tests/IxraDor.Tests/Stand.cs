using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Threading;
using IxraDor;
using Xunit;

// the stand-ins share the FTD2XX_DEVICE setting, the working folder and IxraDor's static wake event
[assembly: CollectionBehavior(DisableTestParallelization = true)]

// A data path with a DumpPath.ini, a tester stand-in on a free loopback port named by FTD2XX_DEVICE, and the library
sealed class Stand : IDisposable
{
    public const string S1N = "SAFETYTEST 1N, V82, FW 1.2.3, CL 1.0.0, SN 1234, CM 00000001";
    public const string BSH = "SAFETYTEST 1N B/S/H, V85, FW 1.0.0, CL 1.0.0, SN 5678, CM 00000002";
    public const string S3N = "SAFETYTEST 3, V40, FW 4.0.0, CL 1.0.0, SN 3333, CM 00000003";
    public const string MEB = "1N-MEB, V10, FW 1.0.0, CL 1.0.0, SN 4444, CM 00000004";
    public const string ST1 = "SAFETYTEST 1ST, V12, FW 1.0.0, CL 1.0.0, SN S123, CM 00000005, OP 0481";
    public const string LT1 = "SAFETYTEST 1LT, V12, FW 1.0.0, CL 1.0.0, SN L123, CM 00000006";

    // test records: two measured, one not (no test date, field 22)
    public static readonly string Memory = string.Join("\r\n", new string[] {
        string.Join("\0", "27,ID-001", "28,Customer A", "24,Drill", "25,Bosch", "22,01.02.2025 10:30", "3,0.12", "4,0.30", "151,OK", "159,OK"),
        string.Join("\0", "27,ID-002", "28,Customer B", "24,Saw", "7,>20.0", "8,1.0", "153,OK", "22,03.02.2025 11:00", "159,OK"),
        string.Join("\0", "27,ID-003", "28,Customer A", "24,Kettle") }) + "\r\n";

    public readonly string Dir;
    public readonly Tester Tester;
    public readonly int Port;
    public readonly IxraDorClass Lib;
    readonly string oldDir = Environment.CurrentDirectory;

    public Stand(string idn, string values = "", string memory = null)
    {
        // A new folder for each stand keeps tests from seeing each other's databases, logs and
        // dumps.
        Dir = Path.Combine(Path.GetTempPath(), "ixrador-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(Dir);
        // Dumps go into the same folder, so Dispose removes them along with it.
        File.WriteAllText(Path.Combine(Dir, "DumpPath.ini"), "[DUMP]\nDUMPPATH=" + Dir + "\n");
        Values = values;
        string memFile = null;
        if (memory != null)
            File.WriteAllBytes(memFile = Path.Combine(Dir, "tester.pm"), Encoding.GetEncoding(437).GetBytes(memory));
        Tester = new Tester(idn, Path.Combine(Dir, "values.txt"), memFile);
        // Port 0 asks for a free port; the port actually used is returned.
        Port = Tester.Start(0);
        Environment.SetEnvironmentVariable("FTD2XX_DEVICE", "SN" + Port + "@127.0.0.1:" + Port);
        Lib = new IxraDorClass();
        Assert.True(Lib.SetDataPath(Dir));
    }

    // the tester's values file, one COMMAND=values a line
    public string Values { set { File.WriteAllText(Path.Combine(Dir, "values.txt"), value); } }

    public string PathOf(string name) { return Path.Combine(Dir, name); }

    public IxraDorClass Open()
    {
        Assert.Equal(Tester.Idn, Lib.InitializeCommunication(0));
        return Lib;
    }

    // COMn in the data path, joined to the tester by socat; the data path becomes the working folder
    public void ComPort(int n)
    {
        string link = PathOf("COM" + n);
        Process.Start(new ProcessStartInfo("socat", "pty,raw,echo=0,link=" + link + " tcp:127.0.0.1:" + Port) { UseShellExecute = false });
        // This waits at most 100 × 50 ms = 5 s for socat to create the link, and goes on even if
        // it never appears.
        for (int i = 0; i < 100 && !File.Exists(link); i++)
            Thread.Sleep(50);
        // Dispose restores the previous working folder.
        Environment.CurrentDirectory = Dir;
    }

    public string Dump()
    {
        // The library is closed before the dump file is read.
        Lib.CloseLib();
        return File.ReadAllText(Directory.GetFiles(Dir, "IxraDor_dump_*.txt")[0]);
    }

    // first call with the file names, then with empty names until vMomentary reaches vMax
    public static IxraDorClass.MeasurementResult Poll(Func<string, string, IxraDorClass.MeasurementResult> fun, string db, string file)
    {
        IxraDorClass.MeasurementResult r = fun(db, file);
        // Polling stops on any state other than OK, once vMomentary reaches vMax, or after 600 ×
        // 100 ms ≈ 60 s. The last result is returned as it stands.
        for (int i = 0; i < 600 && r.rState == IxraDorClass.MeasurementValueState.MVAL_OK && r.vMomentary.vValue < r.vMax.vValue; i++)
        {
            Thread.Sleep(100);
            r = fun("", "");
        }
        return r;
    }

    public void Dispose()
    {
        // The library is closed before its tester goes away. A folder that can't be deleted is
        // left behind rather than failing the test.
        Lib.CloseLib();
        Tester.Stop();
        Environment.CurrentDirectory = oldDir;
        Environment.SetEnvironmentVariable("FTD2XX_DEVICE", null);
        try { Directory.Delete(Dir, true); } catch (Exception) { }
    }
}
