// Stand-in for a SAFETYTEST tester (1N, 1N B/S/H, 3, MEB, 1ST/1RT/1LT): the device itself cannot be had here.
// It listens on a loopback TCP port and answers the frames of shared/DEVICE.md. What it answers comes from
// its IDN, a values file (COMMAND=v1,v2,... and MESnn=text, read again for every command), a memory file of
// PM lines, and what it was sent (relays, RCD state, memory, firmware version).
// Usage: SafetyTester.exe "<IDN>" <port> <values file> [<memory file>]
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;

public class Tester
{
    const string MeasuringCommands = " RSL RSF RSV RIL RIQ RIS RIH RIF IEL IES IEQ IEF IDI MNS IDZ IPR IPD UES UEQ UEN USO USD UNP UM0 UIM UL1 UM1 UL2 UL3 IL1 IL2 IL3 PL1 PL2 PL3 TMP TML TMH ICA RIV CLM CLL CLH ROT RZL RZF RIX IER ";

    string idn;
    readonly string valuesFile;
    readonly bool is1ST, isS3N;
    readonly List<byte[]> memory = new List<byte[]>();
    uint relays;
    int rcdState;           // 0 idle, 1 after RCD, 2 tripped
    string mesNo = "00";
    TcpListener listener;

    public static void Main(string[] args)
    {
        if (args.Length < 3)
        {
            Console.Error.WriteLine("usage: SafetyTester.exe \"<IDN>\" <port> <values file> [<memory file>]");
            Environment.Exit(2);
        }
        Tester tester = new Tester(args[0], args[2], args.Length > 3 ? args[3] : null);
        Console.WriteLine("SafetyTester <" + args[0] + "> on 127.0.0.1:" + tester.Start(int.Parse(args[1])));
        Thread.Sleep(Timeout.Infinite);
    }

    public Tester(string idn, string valuesFile, string memoryFile)
    {
        this.idn = idn;
        this.valuesFile = valuesFile;
        is1ST = Regex.IsMatch(idn, "^SAFETYTEST 1(ST|RT|LT)");
        isS3N = idn.StartsWith("SAFETYTEST 3") || idn.StartsWith("SAFETYTEST, 3");
        if (memoryFile != null)
            foreach (byte[] rec in SplitLines(File.ReadAllBytes(memoryFile)))
                if (rec.Length > 0 && !Encoding.ASCII.GetString(rec).StartsWith("VDE0MT5"))
                    memory.Add(is1ST ? PmRecord.Block1ST(rec, memory.Count) : rec.Take(253).ToArray());
    }

    public string Idn { get { return idn; } }

    // starts listening; port 0 takes a free one; returns the port
    public int Start(int port)
    {
        listener = new TcpListener(IPAddress.Loopback, port);
        listener.Start();
        new Thread(AcceptLoop) { IsBackground = true }.Start();
        return ((IPEndPoint)listener.LocalEndpoint).Port;
    }

    public void Stop()
    {
        listener.Stop();
    }

    static IEnumerable<byte[]> SplitLines(byte[] data)
    {
        int start = 0;
        for (int i = 0; i <= data.Length; i++)
        {
            if (i == data.Length || data[i] == '\n')
            {
                int end = i > start && data[i - 1] == '\r' ? i - 1 : i;
                yield return data.Skip(start).Take(end - start).ToArray();
                start = i + 1;
            }
        }
    }

    void AcceptLoop()
    {
        while (true)
        {
            TcpClient client;
            try { client = listener.AcceptTcpClient(); }
            catch (Exception) { return; }
            new Thread(() =>
            {
                try { Serve(client); }
                catch (Exception) { }
                client.Close();
            }) { IsBackground = true }.Start();
        }
    }

    // a frame ends with CR LF after which the link stays idle
    void Serve(TcpClient client)
    {
        client.NoDelay = true;
        NetworkStream stream = client.GetStream();
        List<byte> frame = new List<byte>();
        int tLast = Environment.TickCount;
        byte[] buf = new byte[4096];
        while (true)
        {
            if (client.Available > 0)
            {
                int n = stream.Read(buf, 0, buf.Length);
                frame.AddRange(buf.Take(n));
                tLast = Environment.TickCount;
                continue;
            }
            if (frame.Count >= 2 && frame[frame.Count - 2] == '\r' && frame[frame.Count - 1] == '\n' && Environment.TickCount - tLast >= 20)
            {
                byte[] answer;
                lock (this)
                    answer = Answer(frame.ToArray());
                frame.Clear();
                if (answer != null)
                    stream.Write(answer, 0, answer.Length);
            }
            if (client.Client.Poll(0, SelectMode.SelectRead) && client.Available == 0)
                return;
            Thread.Sleep(1);
        }
    }

    Dictionary<string, string> Values()
    {
        Dictionary<string, string> values = new Dictionary<string, string>();
        if (valuesFile != null && File.Exists(valuesFile))
            foreach (string line in File.ReadAllLines(valuesFile))
                if (line.IndexOf('=') > 0)
                    values[line.Substring(0, line.IndexOf('=')).Trim().ToUpperInvariant()] = line.Substring(line.IndexOf('=') + 1).Trim();
        return values;
    }

    List<int> Numbers(string key)
    {
        string s;
        if (!Values().TryGetValue(key, out s) || s == string.Empty)
            return new List<int>();
        return s.Split(',').Select(v => int.Parse(v.Trim())).ToList();
    }

    int Number(string key, int defVal)
    {
        List<int> v = Numbers(key);
        return v.Count > 0 ? v[0] : defVal;
    }

    static byte[] Words(IEnumerable<int> values)
    {
        return values.SelectMany(v => new byte[] { (byte)v, (byte)(v >> 8) }).ToArray();
    }

    static byte[] Binary(string cmd, byte[] data)
    {
        return Encoding.ASCII.GetBytes(cmd).Concat(new byte[] { (byte)(data.Length + 2) }).Concat(data).Concat(new byte[] { 13, 10 }).ToArray();
    }

    static byte[] Ascii(string cmd, string text)
    {
        return Encoding.ASCII.GetBytes(cmd + text + "\r\n");
    }

    uint MainsBit { get { return isS3N ? 1024u : 1u; } }
    uint PolarityBit { get { return isS3N ? 4096u : 64u; } }

    byte[] Answer(byte[] frame)
    {
        int start = frame.Length >= 10 && Encoding.ASCII.GetString(frame, 0, 8) == "00000001" ? 8 : 0;
        byte[] body = frame.Skip(start).Take(frame.Length - start - 2).ToArray();
        string text = Encoding.ASCII.GetString(body);
        if (text.StartsWith("IDN?"))
            return Encoding.ASCII.GetBytes(idn + "\r\n");
        if (body.Length < 3)
            return null;
        string cmd = text.Substring(0, 3).ToUpperInvariant();
        byte[] param = body.Skip(3).ToArray();
        string sParam = text.Substring(3);
        byte[] empty = new byte[0];
        switch (cmd)
        {
            case "MES":
                if (sParam != string.Empty)
                {
                    mesNo = sParam;
                    return Ascii(cmd, mesNo + "OK");
                }
                string mes;
                return Ascii(cmd, Values().TryGetValue("MES" + mesNo, out mes) ? mes : mesNo + ";1");
            case "REM":
                return Ascii(cmd, string.Empty);
            case "RRE":
                return Binary(cmd, BitConverter.GetBytes(relays).Take(isS3N ? 3 : 2).ToArray());
            case "SRE":
                relays = 0;
                for (int i = param.Length - 1; i >= 0; i--)
                    relays = (relays << 8) | param[i];
                return Binary(cmd, empty);
            case "MON":
            case "MOF":
                relays = cmd == "MON" ? relays | MainsBit : relays & ~MainsBit;
                return Binary(cmd, empty);
            case "POL":
            case "UP0":
            case "UP1":
                relays = (cmd == "UP1" || sParam == "1") ? relays | PolarityBit : relays & ~PolarityBit;
                return Binary(cmd, empty);
            case "DST":
                return Binary(cmd, new byte[] { (byte)Number(cmd, 0) });
            case "NS1":
            case "KLE":
            case "SIC":
            case "SCD":
                return Binary(cmd, new byte[] { (byte)('0' + Number(cmd, 0)) });
            case "MOD":
                return Binary(cmd, new byte[] { 0x6A, 0, (byte)Number(cmd, 0) });
            case "BTN":
                return Binary(cmd, Words(new int[] { Number(cmd, 0) }));
            case "RCD":
                rcdState = 1;
                return Binary(cmd, empty);
            case "RCP":
            case "RCN":
                rcdState = 2;
                return Binary(cmd, empty);
            case "RCT":
                return Binary(cmd, rcdState == 1 ? new byte[] { 1, 1 } : new byte[] { 0, 0 });
            case "ACT":
            case "DCT":
            case "ACR":
            case "DCR":
                rcdState = 2;
                return Binary(cmd, Words(new int[] { Number(cmd, 0x3FFF) }));
            case "MNO":
                if (is1ST)
                    return Binary(cmd, new byte[] { (byte)memory.Count, (byte)(memory.Count >> 8), (byte)(memory.Count >> 16) });
                return Binary(cmd, Encoding.ASCII.GetBytes(memory.Count.ToString("D4")));
            case "MEM":
                if (is1ST)
                {
                    int index = param[0] + param[1] * 255 + param[2] * 255 * 255;
                    byte[] block = index < memory.Count ? memory[index] : new byte[] { 0xFF, 0xFF, 0xFF, 0xFF };
                    return Encoding.ASCII.GetBytes("MEM").Concat(new byte[] { 0 }).Concat(block).Concat(new byte[] { 13, 10 }).ToArray();
                }
                int inx = int.Parse(sParam);
                return Binary(cmd, inx < memory.Count ? memory[inx] : empty);
            case "MEW":
                memory.Add(param);
                return Binary(cmd, empty);
            case "PRG":
                return Binary(cmd, empty);
            case "PRE":
                idn = Regex.Replace(idn, @", V\d+", ", V" + param[0].ToString("D2"));
                return Binary(cmd, empty);
        }
        if (cmd == "RIS" && param.Length == 2 && rcdState == 1)
        {
            rcdState = 2;
            return Binary(cmd, empty);
        }
        if (MeasuringCommands.Contains(" " + cmd + " "))
        {
            List<int> v = Numbers(cmd);
            if (is1ST)
                return Binary(cmd, Words(v.Count > 0 ? v : new List<int> { 0x3FFF }));
            if (v.Count == 0)
                v.Add(0x3FFF);
            return Binary(cmd, Words(new int[] { v[0], v[Math.Min(1, v.Count - 1)], v[v.Count - 1] }));
        }
        return Binary(cmd, empty);
    }
}
