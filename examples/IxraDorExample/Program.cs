// What a caller of IxraDor.dll does: set the data path, open the tester, read its info, measure once,
// copy the tester's memory into a SQLite database and close the library.
// Usage: IxraDorExample.exe <data path> <port: 0 USB, n COMn> [<database file>]
using System;
using System.IO;
using System.Threading;
using IxraDor;

static class IxraDorExample
{
    static void Main(string[] args)
    {
        IxraDorClass ixraDor = new IxraDorClass();
        Console.WriteLine("SetDataPath = " + ixraDor.SetDataPath(args[0]));
        Console.WriteLine("InitializeCommunication = " + ixraDor.InitializeCommunication(int.Parse(args[1])));

        IxraDorClass.TesterInfo info = ixraDor.GetTesterInfo();
        if (info == null)
            Console.WriteLine("GetTesterInfo = null: " + ixraDor.GetLastErrStr());
        else
            Console.WriteLine("GetTesterInfo = " + info.sName + ", " + info.sVer + ", SN " + info.sSN);

        IxraDorClass.MeasurementResult mr = ixraDor.DoMeasurement(IxraDorClass.MeasurementFunction.MFUN_Rsl, -1);
        if (mr == null)
            Console.WriteLine("DoMeasurement = null: " + ixraDor.GetLastErrStr());
        else
            Console.WriteLine("DoMeasurement = " + mr.rState + " " + mr.vMomentary.vString + " (max " + mr.vMax.vString + ", min " + mr.vMin.vString + ")");
        Console.WriteLine("EndMeasurements = " + ixraDor.EndMeasurements());

        // the first call opens the database and counts the records; the next ones run the copy until vMomentary reaches vMax
        string db = args.Length > 2 ? args[2] : Path.Combine(args[0], "memory.db");
        IxraDorClass.MeasurementResult mem = ixraDor.ReadMemoryToSQL(db, "");
        while (mem.rState == IxraDorClass.MeasurementValueState.MVAL_OK && mem.vMomentary.vValue < mem.vMax.vValue)
        {
            Thread.Sleep(200);
            mem = ixraDor.ReadMemoryToSQL("", "");
        }
        Console.WriteLine("ReadMemoryToSQL = " + mem.rState + ", block " + mem.vMomentary.vString + " of " + mem.vMax.vString + ", records added " + mem.vMin.vString
            + (mem.rState == IxraDorClass.MeasurementValueState.MVAL_OK ? "" : ": " + ixraDor.GetLastErrStr()));

        ixraDor.CloseLib();
        Console.WriteLine("CloseLib done");
    }
}
