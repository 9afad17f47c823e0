// Part of the stand-ins (tester, RunPCDOCWDR): the memory block layouts of shared/DEVICE.md.
// A record is one PM line: "number,value" fields joined by NUL; one without a test date (field 22) is not measured.
using System;
using System.Collections.Generic;

static class PmRecord
{
    public const int Block1STData = 200;

    public static bool IsMeasured(byte[] rec)
    {
        foreach (string field in System.Text.Encoding.ASCII.GetString(rec).Split('\0'))
            if (field.StartsWith("22,") && field.Trim().Length > 3)
                return true;
        return false;
    }

    // the record without the NUL padding behind it
    public static byte[] Unpad(byte[] data, int offset, int len)
    {
        while (len > 0 && data[offset + len - 1] == 0)
            len--;
        byte[] rec = new byte[len];
        Buffer.BlockCopy(data, offset, rec, 0, len);
        return rec;
    }

    public static byte[] Pad(byte[] rec, int len)
    {
        byte[] data = new byte[len];
        Buffer.BlockCopy(rec, 0, data, 0, Math.Min(rec.Length, len));
        return data;
    }

    // 1ST layout: [2 bytes][allLen][allLen bytes, 205 or more]; not measured: [2 bytes][FF FF][200 bytes]
    public static byte[] Block1ST(byte[] rec, int index)
    {
        bool measured = IsMeasured(rec);
        byte[] data = Pad(rec, measured ? Math.Max(rec.Length, Block1STData + 5) : Block1STData); // IxraDor reads more than 204 as measured
        int allLen = measured ? data.Length : 0xFFFF;
        List<byte> block = new List<byte> { (byte)index, (byte)(index >> 8), (byte)allLen, (byte)(allLen >> 8) };
        block.AddRange(data);
        return block.ToArray();
    }

    // the record of a 1ST layout block at offset; len gets the block's length
    public static byte[] FromBlock1ST(byte[] data, int offset, out int len)
    {
        int allLen = data[offset + 2] | (data[offset + 3] << 8);
        int dataLen = allLen == 0xFFFF ? Block1STData : allLen;
        len = 4 + dataLen;
        return Unpad(data, offset + 4, dataLen);
    }
}
