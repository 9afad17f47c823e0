/*
 * Uploads firmware in two stages that share the ini* fields. InitUpdateFirmware must run first
 * because it creates updateData: it reads an ini file in the data path into the hex file name, the
 * target version, the allowed device names, the version ranges and an enabled flag.
 * updateFirmwareFun compares these with the sDevIDNname and iDevIDNver set from the IDN, loads the
 * Intel HEX file into ProgArray and marks every 512-byte sector that was written. It then sends
 * each marked sector with PRG and ends with PRE carrying the version byte.
 */
using System;
using System.IO;

namespace IxraDor
{
    public partial class IxraDorClass
    {
        /// <summary>
        /// This one size serves both the Sectors index and the PRG payload: sector k covers
        /// ProgArray[k*512] to ProgArray[k*512+511].
        /// </summary>
        const int FirmwareSectorSize = 512;

        /// <summary>
        /// creates updateData and reads FirmwareLoaderS1N.ini of the data path
        /// </summary>
        /// <returns>false only for an ini file that cannot be read</returns>
        private bool InitUpdateFirmware()
        {
            updateData = new UpdateData(this);
            updateData.curLng = curLng;
            updateData.infFileName = Path.Combine(ApplicationDataPath, UpdateData.infFName);

            // The fields are reset before reading so values from an earlier call cannot survive a
            // changed or missing ini.
            iniUploadOK = false;
            iniUploadHex = string.Empty;
            iniFirmwareVer = 0;
            iniUploadDev.Clear();
            iniUploadVer.Clear();

            string sFileIni = Path.Combine(ApplicationDataPath, FWIniFileName);
            // A missing ini is not an error. The method returns true with iniUploadOK false, so
            // nothing will be uploaded.
            if (!File.Exists(sFileIni))
                return true;
            try
            {
                IniFile iniF = new IniFile(sFileIni, false);
                if (iniF[FWIniGroup, FWIniItem_FIRMWARE_FILE].Count > 0)
                    iniUploadHex = iniF[FWIniGroup, FWIniItem_FIRMWARE_FILE][0].Trim();
                iniFirmwareVer = iniF.GetInt(FWIniGroup, FWIniItem_FIRMWARE_VERSION, 0);
                // Device names may be spread over repeated lines and comma lists; blank entries
                // are dropped.
                foreach (string sDevs in iniF[FWIniGroup, FWIniItem_UPDATE_DEVICE])
                    foreach (string sDev in sDevs.Split(','))
                        if (sDev.Trim() != string.Empty)
                            iniUploadDev.Add(sDev.Trim());
                foreach (string sVers in iniF[FWIniGroup, FWIniItem_UPDATE_VERSION])
                {
                    foreach (string sVer in sVers.Split(','))
                    {
                        // "100-110" gives [100, 110] and "105" gives [105, 105], because the first
                        // and last pieces are the same. A third piece or a non-number throws, the
                        // catch below logs it, and the method returns false.
                        string[] range = sVer.Split('-');
                        int vMin, vMax;
                        if (!IntTryParse(range[0], out vMin) || !IntTryParse(range[range.Length - 1], out vMax) || range.Length > 2)
                            throw new FormatException("illegal " + FWIniItem_UPDATE_VERSION + " <" + sVer + ">");
                        iniUploadVer.Add(new int[] { vMin, vMax });
                    }
                }
                // The upload is enabled only when all four settings are present and DISABLED is 0
                // or absent.
                iniUploadOK = iniUploadHex != string.Empty && iniFirmwareVer > 0 && iniUploadDev.Count > 0 && iniUploadVer.Count > 0
                    && iniF.GetInt(FWIniGroup, FWIniItem_DISABLED, 0) == 0;
            }
            catch (Exception ex)
            {
                dumpWrite("InitUpdateFirmware ERR reading <" + sFileIni + "> ex: " + ex.Message);
                return false;
            }
            dumpWrite(string.Format("InitUpdateFirmware <{0}> ver={1} enabled={2}", iniUploadHex, iniFirmwareVer, iniUploadOK));
            return true;
        }

        /// <summary>
        /// uploads FIRMWARE_FILE (Intel HEX) to the device, sector by sector
        /// </summary>
        /// <returns>0 nothing to upload, below 0 error, else the number of sectors sent</returns>
        private int updateFirmwareFun(bool firstReload)
        {
            dumpWrite(string.Format("updateFirmwareFun firstReload={0} dev=<{1}> ver={2}", firstReload, sDevIDNname, iDevIDNver));
            if (!updateData.inReload)
            {
                // Outside reload mode, the device must be listed, must differ from the target
                // version and must lie in an inclusive range. Version 105 with target 120 and
                // range 100-110 is uploaded.
                if (!iniUploadOK || !iniUploadDev.Contains(sDevIDNname) || iDevIDNver == iniFirmwareVer
                    || !iniUploadVer.Exists(v => iDevIDNver >= v[0] && iDevIDNver <= v[1]))
                {
                    dumpWrite("updateFirmwareFun nothing to upload");
                    return 0;
                }
            }

            string sHexFile = Path.Combine(ApplicationDataPath, iniUploadHex);
            // Bytes the HEX file never writes go out as 0xFF inside any sector that is sent.
            for (int i = 0; i < updateData.ProgArray.Length; i++)
                updateData.ProgArray[i] = 0xFF;
            Array.Clear(updateData.Sectors, 0, updateData.Sectors.Length);
            try
            {
                int addrHigh = 0;
                foreach (string sLine in File.ReadAllLines(sHexFile))
                {
                    string line = sLine.Trim();
                    if (line == string.Empty)
                        continue;
                    // A record needs a ':' and at least five bytes, which is 11 characters. Its
                    // length must be odd so the hex digits pair up.
                    if (line[0] != ':' || line.Length < 11 || line.Length % 2 == 0)
                        throw new FormatException("no hex record <" + line + ">");
                    byte[] rec = new byte[(line.Length - 1) / 2];
                    int sum = 0;
                    for (int i = 0; i < rec.Length; i++)
                    {
                        rec[i] = Convert.ToByte(line.Substring(1 + 2 * i, 2), 16);
                        sum += rec[i];
                    }
                    // All the bytes, checksum included, must sum to 0 modulo 256, and the size
                    // must be the length byte plus 5. For ":0100000041BE", 0x01+0x41+0xBE = 0x100
                    // and the size is 6.
                    if ((sum & 0xFF) != 0 || rec.Length != rec[0] + 5)
                        throw new FormatException("wrong hex record <" + line + ">");
                    // Type 1 is the end record; any lines after it are ignored.
                    if (rec[3] == 1)
                        break;
                    // Type 2 shifts its value by 4 and type 4 by 16, so 0x1000 as type 2 and
                    // 0x0001 as type 4 both give 0x10000. Other record types are skipped.
                    if (rec[3] == 2 || rec[3] == 4)
                        addrHigh = (rec[4] << 8 | rec[5]) << (rec[3] == 2 ? 4 : 16);
                    else if (rec[3] == 0)
                    {
                        for (int i = 0; i < rec[0]; i++)
                        {
                            // A single byte outside ProgArray rejects the whole file. Every byte
                            // written marks its sector.
                            int inx = addrHigh + (rec[1] << 8 | rec[2]) + i - UpdateData.ProgArrayBase;
                            if (inx < 0 || inx >= updateData.ProgArray.Length)
                                throw new FormatException("hex address out of range <" + line + ">");
                            updateData.ProgArray[inx] = rec[4 + i];
                            updateData.Sectors[inx / FirmwareSectorSize] = true;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                UpdateFirmwareERR("cannot load " + sHexFile + ": " + ex.Message);
                return -1;
            }

            if (!updateData.infFileStart())
            {
                UpdateFirmwareERR("cannot write " + updateData.infFileName);
                return -2;
            }
            int nSent = 0;
            byte[] prg = new byte[2 + FirmwareSectorSize];
            for (int sector = 0; sector < UpdateData.Sectors_NUM; sector++)
            {
                if (!updateData.Sectors[sector])
                    continue;
                // The sector number goes out as 16 bits little-endian, so sector 300 is sent as
                // 0x2C, 0x01. Sectors are sent in ascending order, and only marked ones.
                prg[0] = (byte)(sector & 0xFF);
                prg[1] = (byte)((sector >> 8) & 0xFF);
                Buffer.BlockCopy(updateData.ProgArray, sector * FirmwareSectorSize, prg, 2, FirmwareSectorSize);
                if (DoDevCmd("PRG", prg) < 0)
                {
                    UpdateFirmwareERR("sending sector " + sector);
                    return -3;
                }
                nSent++;
            }
            // PRE carries only the low byte of the version, so 300 would be sent as 0x2C.
            if (DoDevCmd("PRE", new byte[] { (byte)iniFirmwareVer }) < 0)
            {
                UpdateFirmwareERR("ending the upload");
                return -4;
            }
            updateData.infFileStop();
            dumpWrite("updateFirmwareFun sectors sent: " + nSent);
            return nSent;
        }
    }
}
