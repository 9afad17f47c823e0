// Stand-in for the maker's RunPCDOCWDR.exe with PCDOCWDR.DLL, which convert tester memory and PM files
// and cannot be had here. It reads the [RunPCDOCWDR] INI that IxraDor writes (INPUT_FILE, OUTPUT_FILE,
// RUN_MODE, DUMP_FILE) and converts as shared/DEVICE.md says:
//   RUN_MODE 1 / 7: a log (header line + MEM blocks) or MES data (512-byte records) to a PM file
//                   (7: every record, with field 1000 = X measured, empty not measured; 1: measured records only)
//   RUN_MODE 2, 3, 4 (S1N, S3N, MPT), 5 (1ST layout), 6 (MES, padded to 512): a PM file to blocks, each 2-byte length + block
// Its exit code is a PCDOCWDR_ERR_CODES value.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

static class RunPCDOCWDR
{
    const int ERR_OK = 0, ERR_OPEN_FILE = 6, ERR_CREATE_FILE = 8, ERR_COMMAND = 10, ERR_NODATA = 14;

    static int Main(string[] args)
    {
        Dictionary<string, string> ini = new Dictionary<string, string>();
        try
        {
            foreach (string line in File.ReadAllLines(args[0]))
                if (line.IndexOf('=') > 0)
                    ini[line.Substring(0, line.IndexOf('=')).Trim().ToUpperInvariant()] = line.Substring(line.IndexOf('=') + 1).Trim();
        }
        catch (Exception)
        {
            return ERR_OPEN_FILE;
        }
        string dump;
        ini.TryGetValue("DUMP_FILE", out dump);
        int mode, records = 0;
        int result;
        if (!ini.ContainsKey("INPUT_FILE") || !ini.ContainsKey("OUTPUT_FILE") || !int.TryParse(ini["RUN_MODE"], out mode) || mode < 1 || mode > 7)
            result = ERR_COMMAND;
        else
            result = Convert(ini["INPUT_FILE"], ini["OUTPUT_FILE"], mode, out records);
        if (!string.IsNullOrEmpty(dump))
            File.AppendAllText(dump, string.Format("RunPCDOCWDR RUN_MODE={0} records={1} result={2}\r\n", ini.ContainsKey("RUN_MODE") ? ini["RUN_MODE"] : "", records, result));
        return result;
    }

    static int Convert(string input, string output, int mode, out int records)
    {
        records = 0;
        byte[] data;
        try
        {
            data = File.ReadAllBytes(input);
        }
        catch (Exception)
        {
            return ERR_OPEN_FILE;
        }
        List<byte> outData = new List<byte>();
        if (mode == 1 || mode == 7)
        {
            outData.AddRange(Encoding.ASCII.GetBytes("VDE0MT5,2.01\r\n"));
            foreach (byte[] rec in ReadMemory(data))
            {
                bool measured = PmRecord.IsMeasured(rec);
                if (mode == 1 && !measured)
                    continue;
                IEnumerable<byte> line = rec;
                if (mode == 7)
                {
                    string[] fields = Encoding.GetEncoding(437).GetString(rec).Split('\0').Where(f => !f.StartsWith("1000,")).ToArray();
                    line = Encoding.GetEncoding(437).GetBytes(string.Join("\0", fields) + "\0" + "1000," + (measured ? "X" : ""));
                }
                outData.AddRange(line);
                outData.AddRange(new byte[] { 13, 10 });
                records++;
            }
        }
        else
        {
            int index = 0;
            foreach (string line in Encoding.GetEncoding(437).GetString(data).Split(new string[] { "\r\n", "\n" }, StringSplitOptions.RemoveEmptyEntries).Skip(1))
            {
                byte[] rec = Encoding.GetEncoding(437).GetBytes(line);
                byte[] block = mode == 5 ? PmRecord.Block1ST(rec, index++) : mode == 6 ? PmRecord.Pad(rec, 512) : rec.Take(253).ToArray();
                outData.Add((byte)block.Length);
                outData.Add((byte)(block.Length >> 8));
                outData.AddRange(block);
                records++;
            }
        }
        if (records == 0)
            return ERR_NODATA;
        try
        {
            File.WriteAllBytes(output, outData.ToArray());
        }
        catch (Exception)
        {
            return ERR_CREATE_FILE;
        }
        return ERR_OK;
    }

    // the records of a log (header line, then "MEM" + 1 byte + block + CR LF, S1N or 1ST layout) or of MES data (512-byte records)
    static IEnumerable<byte[]> ReadMemory(byte[] data)
    {
        int pos = 0;
        while (pos + 1 < data.Length && !(data[pos] == 13 && data[pos + 1] == 10))
            pos++;
        if (pos + 1 >= data.Length)
        {
            for (int i = 0; i + 512 <= data.Length; i += 512)
                yield return PmRecord.Unpad(data, i, 512);
            yield break;
        }
        bool is1ST = System.Text.RegularExpressions.Regex.IsMatch(Encoding.ASCII.GetString(data, 0, pos), "^SAFETYTEST 1(ST|RT|LT)");
        pos += 2;
        while (pos + 4 <= data.Length && Encoding.ASCII.GetString(data, pos, 3) == "MEM")
        {
            int len;
            byte[] rec;
            if (is1ST)
                rec = PmRecord.FromBlock1ST(data, pos + 4, out len);
            else
            {
                len = data[pos + 3] - 2;
                rec = PmRecord.Unpad(data, pos + 4, len);
            }
            pos += 4 + len + 2;
            yield return rec;
        }
    }
}
