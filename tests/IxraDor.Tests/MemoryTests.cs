/*
 * Tests the transfers between tester memory and SQLite databases. Measured records are read into a
 * new database from the tester itself, from the memory log it leaves, or from a .MES file, and
 * not-measured records are read on their own. Records are also written back to the tester or to a
 * .MES file. Bad paths, a missing link and unsupported models must be refused. The transfers run
 * in steps, so Stand.Poll repeats each call until its progress count reaches its total; Column and
 * AssertMeasuredRecords then read the database with plain SQL and check the same two measured
 * records.
 */
using System.Collections.Generic;
using System.Data.SQLite;
using System.IO;
using System.Linq;
using System.Text;
using IxraDor;
using Xunit;
using MVS = IxraDor.IxraDorClass.MeasurementValueState;

public class MemoryTests
{
    /// <summary>
    /// Runs the query and returns the first column of every row as text, so numbers and dates are
    /// compared as strings.
    /// </summary>
    static List<string> Column(string db, string sql)
    {
        List<string> values = new List<string>();
        using (SQLiteConnection c = new SQLiteConnection("Data Source=" + db + ";Version=3"))
        {
            c.Open();
            using (SQLiteDataReader r = new SQLiteCommand(sql, c).ExecuteReader())
                while (r.Read())
                    values.Add(r.GetValue(0).ToString());
        }
        return values;
    }

    static void AssertMeasuredRecords(string db)
    {
        Assert.Equal(new[] { "Customer A", "Customer B" }, Column(db, "SELECT Name FROM tblCustomer ORDER BY Name"));
        Assert.Equal(new[] { "ID-001", "ID-002" }, Column(db, "SELECT IDNumber FROM tblIDNumbers ORDER BY IDNumber"));
        // Test dates written as day.month.year hour:minute in the memory records come back as
        // year-month-day with seconds.
        Assert.Equal(new[] { "2025-02-01 10:30:00", "2025-02-03 11:00:00" }, Column(db, "SELECT CAST(TestDate AS TEXT) FROM tblResultsHeader ORDER BY IDNumber"));
        // Max and Min are joined with no space; each expected row shows a single limit, so only
        // one of the two holds text per record, and the third record, with no test date, is
        // absent.
        Assert.Equal(new[] { "ID-001 S3PRSL 0.12 0.30 OK", "ID-002 S3PRISO >20.0 1.0 OK" },
            Column(db, "SELECT IDNumber || ' ' || FunctionName || ' ' || Result || ' ' || Max || Min || ' ' || OK FROM tblResults ORDER BY IDNumber"));
    }

    [Fact]
    public void ReadMemoryToSQL_FromS1N_ThenFromItsMemLog()
    {
        using (Stand stand = new Stand(Stand.S1N, "", Stand.Memory))
        {
            IxraDorClass lib = stand.Open();
            IxraDorClass.MeasurementResult r = Stand.Poll(lib.ReadMemoryToSQL, stand.PathOf("dev.db"), "");
            Assert.Equal(MVS.MVAL_OK, r.rState);
            Assert.Equal(3, r.vMax.vValue);
            Assert.Equal(2, r.vMin.vValue);  // records added
            AssertMeasuredRecords(stand.PathOf("dev.db"));

            // Reading from the tester leaves mem.log in the data path; a copy of it is read after
            // the link is closed and must yield the same records.
            File.Copy(stand.PathOf("mem.log"), stand.PathOf("copy.log"));
            lib.CloseCommunication();
            Assert.Equal(MVS.MVAL_OK, Stand.Poll(lib.ReadMemoryToSQL, stand.PathOf("log.db"), stand.PathOf("copy.log")).rState);
            AssertMeasuredRecords(stand.PathOf("log.db"));
        }
    }

    [Fact]
    public void ReadMemoryToSQL_From1ST()
    {
        using (Stand stand = new Stand(Stand.ST1, "", Stand.Memory))
        {
            IxraDorClass.MeasurementResult r = Stand.Poll(stand.Open().ReadMemoryToSQL, stand.PathOf("dev.db"), "");
            Assert.Equal(MVS.MVAL_OK, r.rState);
            AssertMeasuredRecords(stand.PathOf("dev.db"));
            // Reading from the 1ST also leaves mem.log behind.
            Assert.True(File.Exists(stand.PathOf("mem.log")));
        }
    }

    [Fact]
    public void ReadMemoryToSQL_FromMesFile()
    {
        using (Stand stand = new Stand(Stand.S1N))
        {
            // a .MES file: 512-byte records
            byte[] mes = Stand.Memory.Split(new[] { "\r\n" }, System.StringSplitOptions.RemoveEmptyEntries)
                .SelectMany(rec => Encoding.GetEncoding(437).GetBytes(rec).Concat(new byte[512 - rec.Length])).ToArray();
            File.WriteAllBytes(stand.PathOf("memory.mes"), mes);
            using (File.OpenRead(stand.PathOf("memory.mes")))  // another reader has it open: reading it is still allowed
                Assert.Equal(MVS.MVAL_OK, Stand.Poll(stand.Lib.ReadMemoryToSQL, stand.PathOf("mes.db"), stand.PathOf("memory.mes")).rState);
            AssertMeasuredRecords(stand.PathOf("mes.db"));

            // Read from the same file, the not-measured function finds only the third record, the
            // one without a test date.
            Assert.Equal(MVS.MVAL_OK, Stand.Poll(stand.Lib.ReadNotMeasuredToSQL, stand.PathOf("notmeasured.db"), stand.PathOf("memory.mes")).rState);
            Assert.Equal(new[] { "ID-003" }, Column(stand.PathOf("notmeasured.db"), "SELECT IDNumber FROM tblIDNumbers"));
        }
    }

    [Fact]
    public void WriteMemoryFromSQL_ToTesterAndToMesFile_ReadBackAsNotMeasured()
    {
        using (Stand stand = new Stand(Stand.S1N))
        {
            IxraDorClass lib = stand.Open();
            // Builds a memory log by hand: the identity line, then for each record MEM, one
            // character whose code is the record length plus two, the record itself and CR LF.
            File.WriteAllBytes(stand.PathOf("source.log"), Encoding.GetEncoding(437).GetBytes(Stand.S1N + "\r\n"
                + string.Concat(Stand.Memory.Split(new[] { "\r\n" }, System.StringSplitOptions.RemoveEmptyEntries).Select(rec => "MEM" + (char)(rec.Length + 2) + rec + "\r\n"))));
            Assert.Equal(MVS.MVAL_OK, Stand.Poll(lib.ReadMemoryToSQL, stand.PathOf("source.db"), stand.PathOf("source.log")).rState);

            // With an empty file name the records go to the tester, and vMin counts the blocks
            // written; reading not-measured records back then shows both devices.
            IxraDorClass.MeasurementResult r = Stand.Poll(lib.WriteMemoryFromSQL, stand.PathOf("source.db"), "");
            Assert.Equal(MVS.MVAL_OK, r.rState);
            Assert.Equal(2, r.vMin.vValue);  // blocks written
            Assert.Equal(MVS.MVAL_OK, Stand.Poll(lib.ReadNotMeasuredToSQL, stand.PathOf("tester.db"), "").rState);
            Assert.Equal(new[] { "Drill", "Saw" }, Column(stand.PathOf("tester.db"), "SELECT DeviceDescription FROM tblIDNumbers ORDER BY IDNumber"));

            lib.CloseCommunication(); // a .MES file is written with no tester or a 1ST connected
            Assert.Equal(MVS.MVAL_OK, Stand.Poll(lib.WriteMemoryFromSQL, stand.PathOf("source.db"), stand.PathOf("out.mes")).rState);
            // One 512-byte block for each written record.
            Assert.Equal(2 * 512, new FileInfo(stand.PathOf("out.mes")).Length);
            // The folder doesn't exist, so the output file can't be created and the call fails at
            // once, without polling.
            Assert.Equal(MVS.MVAL_MeasuringError, lib.WriteMemoryFromSQL(stand.PathOf("source.db"), stand.PathOf("missing/out.mes")).rState);
            Assert.Contains("can't create output file", lib.GetLastErrStr());
            Assert.Equal(MVS.MVAL_OK, Stand.Poll(lib.ReadNotMeasuredToSQL, stand.PathOf("mes.db"), stand.PathOf("out.mes")).rState);
            Assert.Equal(new[] { "Customer A|ID-001", "Customer B|ID-002" },
                Column(stand.PathOf("mes.db"), "SELECT c.Name || '|' || i.IDNumber FROM tblIDNumbers i JOIN tblCustomer c ON c.CustomerNumber = i.CustomerNumber ORDER BY i.IDNumber"));
        }
    }

    [Fact]
    public void MemoryFunctions_Refused()
    {
        using (Stand stand = new Stand(Stand.S1N))
        {
            IxraDorClass lib = stand.Lib;
            File.WriteAllText(stand.PathOf("exists.db"), "");
            // ReadNotMeasuredToSQL refuses a database path that already exists, even an empty
            // file.
            Assert.Equal(MVS.MVAL_MeasuringError, lib.ReadNotMeasuredToSQL(stand.PathOf("exists.db"), stand.PathOf("x.mes")).rState);
            Assert.Contains("shouldn't exist", lib.GetLastErrStr());
            File.WriteAllText(stand.PathOf("memory.txt"), "x");
            // The file extension is refused, and the database already created for this call is
            // deleted again.
            Assert.Equal(MVS.MVAL_MeasuringError, lib.ReadMemoryToSQL(stand.PathOf("a.db"), stand.PathOf("memory.txt")).rState);
            Assert.Contains("illegal file-extension", lib.GetLastErrStr());
            Assert.False(File.Exists(stand.PathOf("a.db")));  // the database it created goes again
            Assert.Equal(MVS.MVAL_MeasuringError, lib.WriteMemoryFromSQL(stand.PathOf("missing.db"), stand.PathOf("out.mes")).rState);
            Assert.Contains("does not exist", lib.GetLastErrStr());
            // An empty file name needs a tester link, and none is open.
            Assert.Equal(MVS.MVAL_CommunicationError, lib.ReadMemoryToSQL(stand.PathOf("b.db"), "").rState);  // no tester open
        }
        foreach (string idn in new[] { Stand.MEB, Stand.BSH, Stand.LT1 })
        {
            using (Stand stand = new Stand(idn))
            {
                // These models open normally, but their memory transfers are refused.
                Assert.Equal(MVS.MVAL_NotDeviceMeasurement, stand.Open().ReadMemoryToSQL(stand.PathOf("c.db"), "").rState);
                Assert.Contains("not allowed", stand.Lib.GetLastErrStr());
            }
        }
    }
}
