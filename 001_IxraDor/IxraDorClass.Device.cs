/*
 * Talks to the tester over either an FTDI USB device or a serial port, chosen by usingPortUSB, and
 * builds everything else on one byte layer: writeDev, purgeDev and readDevBytesCRLF. The
 * identification query purges the input, sends the IDN command and reads one reply ending in CR
 * LF. It then matches the reply against S3DEV_devIDs to set LastDeviceType, and getPartsOfIDN
 * splits it into name, version, serial and option flags. Status calls go through DoDevCmd for DST
 * and relay words, and the width of the relay word follows the device type. The measuring helpers
 * first set mains and polarity from a MyFunCmdStr entry, then either poll a MEB measurement or
 * take a stabilised simple value.
 */
using System;
using System.Globalization;
using System.IO;
using System.Text;
using System.Threading;

using FTD2XX_NET;

namespace IxraDor
{
    public partial class IxraDorClass
    {
        #region parsing and decoding

        /// <summary>
        /// These three parsers use the invariant culture so that device replies and ini values
        /// parse the same under any regional setting. NumberStyles.Integer allows a sign and
        /// surrounding blanks but no thousands separators.
        /// </summary>
        private static bool IntTryParse(string s, out int val)
        {
            return int.TryParse(s, NumberStyles.Integer, CultureInfo.InvariantCulture, out val);
        }

        private static bool LongTryParse(string s, out long val)
        {
            return long.TryParse(s, NumberStyles.Integer, CultureInfo.InvariantCulture, out val);
        }

        /// <summary>
        /// NumberStyles.Float also accepts a decimal point and an exponent, and the point is always
        /// '.', never a culture's comma.
        /// </summary>
        private static bool DoubleTryParse(string s, out double val)
        {
            return double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out val);
        }

        // 16-bit little endian, signed
        private static int DecodeShort(byte[] buf, int offset)
        {
            // The cast to short sign-extends the value. Bytes 0xFE, 0xFF give 0xFFFE, which
            // becomes -2, while DecodeWord below returns 65534 for the same two bytes.
            return (short)(buf[offset] | (buf[offset + 1] << 8));
        }

        // 16-bit little endian, unsigned
        private static int DecodeWord(byte[] buf, int offset)
        {
            return buf[offset] | (buf[offset + 1] << 8);
        }

        /// <summary>
        /// Only the remainder modulo PCDOCWDR_EXTRACT_ERR_VAL is kept. C# % gives the result the
        /// sign of the code, so a negative code yields a negative or zero remainder.
        /// </summary>
        private static int PCDOCWDR_EXTRACT_ERR(int code)
        {
            return code % PCDOCWDR_EXTRACT_ERR_VAL;
        }

        #endregion

        #region files

        /// <summary>
        /// A missing file gives true unless mustExist is set. Masking with the complement clears
        /// only the read-only bit and leaves the other attributes as they were. Any exception is
        /// logged and gives false.
        /// </summary>
        internal static bool FileClearReadOnly(string path, IxraDorClass ixraDor, bool mustExist)
        {
            try
            {
                if (!File.Exists(path))
                    return !mustExist;
                File.SetAttributes(path, File.GetAttributes(path) & ~FileAttributes.ReadOnly);
                return true;
            }
            catch (Exception ex)
            {
                ixraDor.dumpWrite("FileClearReadOnly ERR <" + path + "> ex: " + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// The read-only bit is cleared first because File.Delete throws
        /// UnauthorizedAccessException on a read-only file. Success is judged by checking again
        /// whether the file exists, so a logged delete failure still returns false and a file that
        /// is already gone counts as deleted.
        /// </summary>
        internal static bool FileSureDelete(string path, IxraDorClass ixraDor)
        {
            if (!File.Exists(path))
                return true;
            FileClearReadOnly(path, ixraDor, false);
            try
            {
                File.Delete(path);
            }
            catch (Exception ex)
            {
                ixraDor.dumpWrite("FileSureDelete ERR <" + path + "> ex: " + ex.Message);
            }
            return !File.Exists(path);
        }

        #endregion

        #region USB and COM port bytes

        /// <summary>
        /// On USB a partial write counts as a failure and throws IOException with the driver
        /// status. On serial, errors are left to the exceptions of SerialPort.Write.
        /// </summary>
        private void writeDev(byte[] buf)
        {
            if (usingPortUSB)
            {
                uint written = 0;
                FTDI.FT_STATUS ftStatus = ftdiDevice1.Write(buf, buf.Length, ref written);
                if (ftStatus != FTDI.FT_STATUS.FT_OK || written != buf.Length)
                    throw new IOException("USB write ERR ftStatus=" + ftStatus.ToString());
            }
            else
                serialPort1.Write(buf, 0, buf.Length);
        }

        /// <summary>
        /// Only the receive side is discarded, so stale bytes from an earlier exchange cannot be
        /// read as the answer to the next command. A closed port is skipped instead of throwing.
        /// </summary>
        private void purgeDev()
        {
            if (usingPortUSB)
            {
                if (ftdiDevice1.IsOpen)
                    ftdiDevice1.Purge(FTDI.FT_PURGE.FT_PURGE_RX);
            }
            else if (serialPort1.IsOpen)
                serialPort1.DiscardInBuffer();
        }

        /// <summary>
        /// reads up to count bytes into buf from offset within timeoutMs, with untilCRLF it stops after CR LF
        /// </summary>
        /// <returns>number of bytes read</returns>
        private int readDevBytesCRLF(ref byte[] buf, int offset, int count, int timeoutMs, bool untilCRLF = false)
        {
            int n = 0;
            // The timeout runs from the start of the call and is checked only while no bytes are
            // waiting. Subtracting TickCount values stays correct when the 32-bit counter wraps.
            int tStart = Environment.TickCount;
            while (n < count)
            {
                int avail;
                if (usingPortUSB)
                {
                    uint rx = 0;
                    FTDI.FT_STATUS ftStatus = ftdiDevice1.GetRxBytesAvailable(ref rx);
                    if (ftStatus != FTDI.FT_STATUS.FT_OK)
                        throw new IOException("USB read ERR ftStatus=" + ftStatus.ToString());
                    avail = (int)rx;
                }
                else
                    avail = serialPort1.BytesToRead;
                if (avail <= 0)
                {
                    if (Environment.TickCount - tStart >= timeoutMs)
                        break;
                    Thread.Sleep(1);
                    continue;
                }
                // In CRLF mode the loop takes one byte at a time so it can stop right after the LF
                // without consuming bytes that follow. Otherwise it takes what is available, up to
                // the remaining count.
                int toRead = untilCRLF ? 1 : Math.Min(avail, count - n);
                if (usingPortUSB)
                {
                    // FTDI Read fills a temporary array from index 0, so the bytes are copied to
                    // offset + n. got may be smaller than toRead, and only got is counted.
                    byte[] b = new byte[toRead];
                    uint got = 0;
                    ftdiDevice1.Read(b, (uint)toRead, ref got);
                    Buffer.BlockCopy(b, 0, buf, offset + n, (int)got);
                    n += (int)got;
                }
                else
                    n += serialPort1.Read(buf, offset + n, toRead);
                // Only the last two bytes of this call's data are tested. For a reply "ABC\r\n"
                // the loop stops with n = 5; without CR LF it ends at count or at the timeout.
                if (untilCRLF && n >= 2 && buf[offset + n - 2] == 0x0d && buf[offset + n - 1] == 0x0a)
                    break;
            }
            return n;
        }

        #endregion

        #region IDN

        private string readDevIDN()
        {
            // The input is purged first so the 256-byte buffer receives only the answer to this
            // IDN request.
            purgeDev();
            writeDev(Encoding.ASCII.GetBytes(sCmdAddrHdr + stringIDN));
            byte[] buf = new byte[256];
            int len = readDevBytesCRLF(ref buf, 0, buf.Length, S3N_SHORT_CMD_TIMEOUT, true);
            string sIDN = string.Empty;
            // Only a reply ending in CR LF is accepted. Otherwise sIDN stays empty and
            // LastDeviceIDN_buf keeps its earlier contents.
            if (len >= 2 && buf[len - 2] == 0x0d && buf[len - 1] == 0x0a)
            {
                // The stored raw buffer excludes CR LF; only the string copy is trimmed.
                LastDeviceIDN_buf = new byte[len - 2];
                Buffer.BlockCopy(buf, 0, LastDeviceIDN_buf, 0, len - 2);
                sIDN = Encoding.ASCII.GetString(LastDeviceIDN_buf).Trim();
            }
            // The bool result is ignored. The call is made for the LastDeviceType it sets, which
            // the log line then prints.
            IsDeviceIDN(sIDN);
            dumpWrite(string.Format("readDevIDN = <{0}> {1}", sIDN, LastDeviceType));
            return sIDN;
        }

        /// <summary>
        /// Entries are tried in table order and the first match wins, so where two entries share a
        /// prefix the earlier one decides. A match needs an ordinal prefix match on idstr and, when
        /// addstr is not empty, addstr anywhere in the string.
        /// </summary>
        private bool IsDeviceIDN(string sIDN)
        {
            foreach (S3DEV_DEVIDS devID in S3DEV_devIDs)
            {
                if (sIDN.StartsWith(devID.idstr, StringComparison.Ordinal)
                    && (devID.addstr == string.Empty || sIDN.Contains(devID.addstr)))
                {
                    LastDeviceType = devID.devtype;
                    return true;
                }
            }
            LastDeviceType = S3DEV_DEVTYPE.S3DEV_NONE;
            return false;
        }

        // NAME, Vnn, FW a.b.c, CL a.b.c, SN serial, CM nnnnnnnn[, OP hhhh]
        internal bool getPartsOfIDN(string sIDN)
        {
            // A null input becomes an empty string, and Split always returns at least one element,
            // so parts[0] exists. An empty IDN gives an empty name and a false result.
            string[] parts = (sIDN ?? string.Empty).Split(',');
            sDevIDNname = parts[0].Trim();
            sDevIDNver = string.Empty;
            sDevIDNsn = string.Empty;
            iDevIDNver = 0;
            int options = 0;
            for (int i = 1; i < parts.Length; i++)
            {
                string p = parts[i].Trim();
                // Only the first part that is 'V' followed by an integer sets the version, so
                // "V12" gives 12 and "V12" as text. Parts such as "FW a.b.c" or "CM" match no
                // branch and are skipped.
                if (sDevIDNver == string.Empty && p.Length > 1 && p[0] == 'V' && IntTryParse(p.Substring(1), out iDevIDNver))
                    sDevIDNver = p;
                else if (p.StartsWith("SN "))
                    sDevIDNsn = p.Substring(3).Trim();
                else if (p.StartsWith("OP "))
                    int.TryParse(p.Substring(3).Trim(), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out options);
            }
            // Each option bit sets one flag. "OP 0105" is hex 0x105 = 261, which sets bits 1, 4
            // and 256 and so gives RCD, EN62353 and Bluetooth. With no OP part, or one that fails
            // to parse, options is 0 and every flag is false.
            last1STopt_RCD = (options & 1) != 0;
            last1STopt_VDE544 = (options & 2) != 0;
            last1STopt_EN62353 = (options & 4) != 0;
            last1STopt_ACImpedanz = (options & 8) != 0;
            last1STopt_Standby = (options & 16) != 0;
            last1STopt_RCD500 = (options & 32) != 0;
            last1STopt_Taste = (options & 64) != 0;
            last1STopt_Schutz10A = (options & 128) != 0;
            last1STopt_Bluetooth = (options & 256) != 0;
            last1STopt_Uiso1500V = (options & 512) != 0;
            last1STopt_Clamp = (options & 1024) != 0;
            // Success needs a name and a parsed version; the serial number and the options may be
            // missing.
            return sDevIDNname != string.Empty && sDevIDNver != string.Empty;
        }

        #endregion

        #region device status and relays

        private MeasurementValueState CheckDST()
        {
            byte[] buf = new byte[100];
            int len = -1;
            // DST is sent only if pauseThread1ST(true) succeeds, and the pause is released only in
            // that case. If it fails, len stays -1 and the result is a communication error.
            if (pauseThread1ST(true))
            {
                len = DoDevCmd(stringDST, ref buf, buf.Length);
                pauseThread1ST(false);
            }
            if (len != 1)
            {
                LastErrStr = "Error - no proper answer for command DST";
                dumpWrite(LastErrStr);
                return MeasurementValueState.MVAL_CommunicationError;
            }
            // The single reply byte maps as follows: 0 is OK, 1 is differential current, 2 is
            // overload and 3 is short circuit, and any other value counts as no test object. Case
            // 1 also sets WasErrDST, which nothing here clears.
            switch (buf[0])
            {
                case 0:
                    return MeasurementValueState.MVAL_OK;
                case 1:
                    WasErrDST = true;
                    LastErrStr = "Differential current too high!";
                    dumpWrite("CheckDST " + LastErrStr);
                    return MeasurementValueState.MVAL_IDiffError;
                case 2:
                    dumpWrite("CheckDST mains overload");
                    return MeasurementValueState.MVAL_MainsOverload;
                case 3:
                    dumpWrite("CheckDST mains short circuit");
                    return MeasurementValueState.MVAL_MainsShortcircuit;
                default:
                    dumpWrite("CheckDST no test object connected");
                    return MeasurementValueState.MVAL_TestDevNotConnected;
            }
        }

        private MeasurementValueState _GetDeviceStatus(bool full)
        {
            MeasurementValueState state = CheckDST();
            // The short check passes on only overload, short circuit and communication errors, so
            // differential current and a missing test object are reported as OK.
            if (!full)
            {
                if (state == MeasurementValueState.MVAL_MainsOverload || state == MeasurementValueState.MVAL_MainsShortcircuit
                    || state == MeasurementValueState.MVAL_CommunicationError)
                    return state;
                return MeasurementValueState.MVAL_OK;
            }
            // For a full check, a device that is not 1ST also reads the relay word. Only the
            // success of that read matters; the value is discarded.
            if (state != MeasurementValueState.MVAL_OK || isLastDevice1ST())
                return state;
            uint relayStat;
            return GetRelayStat(out relayStat);
        }

        private MeasurementValueState _GetMainsStatus()
        {
            MeasurementValueState state = CheckDST();
            // A missing test object is tolerated here because the mains state decides the result
            // instead.
            if (state != MeasurementValueState.MVAL_OK && state != MeasurementValueState.MVAL_TestDevNotConnected)
                return state;
            bool mainsOn;
            // A 1ST device uses the cached last1ST_MON flag. Other devices test the mains bit in
            // the relay word, and that bit differs between S3N and S1N.
            if (isLastDevice1ST())
                mainsOn = last1ST_MON;
            else
            {
                uint relayStat;
                if ((state = GetRelayStat(out relayStat)) != MeasurementValueState.MVAL_OK)
                    return state;
                mainsOn = (relayStat & (isLastDeviceS3N() ? BitMains_S3N : BitMains_S1N)) != 0;
            }
            return mainsOn ? MeasurementValueState.MVAL_OK : MeasurementValueState.MVAL_TestDevNotConnected;
        }

        private MeasurementValueState GetRelayStat(out uint relayStat)
        {
            relayStat = 0;
            byte[] buf = new byte[100];
            int statLen = isLastDeviceS3N() ? DevStatLen_S3N : DevStatLen_S1N;
            // The reply must have exactly the width expected for the device type.
            if (DoDevCmd(stringRRE, ref buf, buf.Length) != statLen)
            {
                dumpWrite("GetRelayStat RRE err");
                return MeasurementValueState.MVAL_CommunicationError;
            }
            // The bytes are assembled little-endian from the last byte down. Bytes 0x01, 0x02 with
            // width 2 give 0x0201.
            for (int i = statLen - 1; i >= 0; i--)
                relayStat = (relayStat << 8) | buf[i];
            return MeasurementValueState.MVAL_OK;
        }

        private MeasurementValueState SetRelayStat(uint mask, bool on, bool wait)
        {
            uint relayStat;
            MeasurementValueState state = GetRelayStat(out relayStat);
            if (state != MeasurementValueState.MVAL_OK)
                return state;
            // This is a read-modify-write, so relays outside the mask keep their state. Status
            // 0x05 with mask 0x02 and on gives 0x07; with mask 0x04 and off it gives 0x01.
            relayStat = on ? (relayStat | mask) : (relayStat & ~mask);
            byte[] word = new byte[isLastDeviceS3N() ? DevStatLen_S3N : DevStatLen_S1N];
            // The word is written back little-endian at the same width, the mirror of
            // GetRelayStat.
            for (int i = 0; i < word.Length; i++)
                word[i] = (byte)(relayStat >> (8 * i));
            if (DoDevCmd(stringSRE, word) < 0)
            {
                dumpWrite("SetRelayStat SRE err");
                return MeasurementValueState.MVAL_CommunicationError;
            }
            if (wait)
            {
                // reached goes in as the target and comes back as whether all mask bits are now
                // set.
                bool reached = on;
                if ((state = WaitRelayStat(mask, ref reached, S3N_LONG_CMD_TIMEOUT)) != MeasurementValueState.MVAL_OK)
                    return state;
                if (reached != on)
                {
                    dumpWrite("SetRelayStat relays not switched");
                    return MeasurementValueState.MVAL_CommunicationError;
                }
            }
            // A differential-current fault is checked after every switch; the other DST states are
            // ignored here.
            if (CheckDST() == MeasurementValueState.MVAL_IDiffError)
                return MeasurementValueState.MVAL_IDiffError;
            return MeasurementValueState.MVAL_OK;
        }

        /// <summary>
        /// A target of true means all mask bits set, and false means all of them clear. The relays
        /// are polled every REMINTERVAL_READ_ms until the target is met or the time runs out. A
        /// timeout is not an error by itself: the caller compares the reported state with what it
        /// asked for.
        /// </summary>
        private MeasurementValueState WaitRelayStat(uint mask, ref bool state, int timeoutMs)
        {
            int tStart = Environment.TickCount;
            while (true)
            {
                uint relayStat;
                MeasurementValueState mState = GetRelayStat(out relayStat);
                if (mState != MeasurementValueState.MVAL_OK)
                    return mState;
                bool reached = state ? (relayStat & mask) == mask : (relayStat & mask) == 0;
                if (reached || Environment.TickCount - tStart >= timeoutMs)
                {
                    state = (relayStat & mask) == mask;
                    return MeasurementValueState.MVAL_OK;
                }
                Thread.Sleep(REMINTERVAL_READ_ms);
            }
        }

        private MeasurementValueState sendSCD_1ST()
        {
            byte[] buf = new byte[100];
            if (DoDevCmd(stringSCD, ref buf, buf.Length) != 1)
            {
                dumpWrite("sendSCD_1ST failed - cmd err.");
                return MeasurementValueState.MVAL_CommunicationError;
            }
            // The single reply byte is read as S3DEV_NST. Above 8 A is allowed only when
            // Allow_MON_if_over_8A is set. A short circuit maps to MVAL_Error, not
            // MVAL_MainsShortcircuit, and an unknown code maps to MVAL_DeviceMalfunction.
            switch ((S3DEV_NST)buf[0])
            {
                case S3DEV_NST.NST_OPEN:
                case S3DEV_NST.NST_LS_8A:
                    return MeasurementValueState.MVAL_OK;
                case S3DEV_NST.NST_GT_8A:
                    if (Allow_MON_if_over_8A)
                        return MeasurementValueState.MVAL_OK;
                    dumpWrite("sendSCD_1ST overload detected.");
                    return MeasurementValueState.MVAL_MainsOverload;
                case S3DEV_NST.NST_SHORTCIRCUIT:
                    dumpWrite("sendSCD_1ST short circuit detected.");
                    return MeasurementValueState.MVAL_Error;
                default:
                    dumpWrite("sendSCD_1ST device fault detected.");
                    return MeasurementValueState.MVAL_DeviceMalfunction;
            }
        }

        #endregion

        #region measuring

        private MeasurementValueState DoDevPol(int inxFunCmdStr)
        {
            // A negative index resets everything. Polarity is switched off, on a 1ST device only
            // if the cache says it is on, and a pending RegMOF is undone with RegMON.
            if (inxFunCmdStr < 0)
            {
                if (isLastDevice1ST())
                {
                    if (last1ST_POL && DoDevCmd(stringPOL1stOFF) < 0)
                        return MeasurementValueState.MVAL_CommunicationError;
                    setLast1ST_POL(false);
                }
                else if (DoDevCmd(stringPOL0) < 0)
                    return MeasurementValueState.MVAL_CommunicationError;
                if (IsSentRegMOF)
                {
                    if (DoDevCmd(stringRegMON) < 0)
                        return MeasurementValueState.MVAL_CommunicationError;
                    IsSentRegMOF = false;
                }
                return MeasurementValueState.MVAL_OK;
            }
            if (inxFunCmdStr == SPEC_inxFunCmdStr_MEB)
                return MeasurementValueState.MVAL_OK;

            MyFunCmdStr_STR fun = MyFunCmdStr[inxFunCmdStr];
            // The function entry decides whether the mains must be on or off. An internal "mains
            // switched on" result counts as success.
            MeasurementValueState state = fun.polarityMON
                ? CheckDevMON(inxFunCmdStr, true)
                : CheckDevMOF(inxFunCmdStr, CheckDevMOFmode.CMOF_DO_MOF);
            if (state == MeasurementValueState.MVAL_internal_MainsSwitchedON)
                state = MeasurementValueState.MVAL_OK;
            if (state != MeasurementValueState.MVAL_OK)
                return state;
            // A negative polarityOn leaves polarity unchanged, 0 switches it off and a positive
            // value switches it on. 1ST devices use their own commands and update the cached flag.
            if (fun.polarityOn >= 0)
            {
                bool polOn = fun.polarityOn > 0;
                string sCmd;
                if (isLastDevice1ST())
                    sCmd = polOn ? stringPOL1stON : stringPOL1stOFF;
                else
                    sCmd = polOn ? stringPOL + "1" : stringPOL0;
                if (DoDevCmd(sCmd) < 0)
                    return MeasurementValueState.MVAL_CommunicationError;
                if (isLastDevice1ST())
                    setLast1ST_POL(polOn);
            }
            if (fun.regMOF)
            {
                if (DoDevCmd(stringRegMOF) < 0)
                    return MeasurementValueState.MVAL_CommunicationError;
                // IsSentRegMOF records the RegMOF so that a later call with a negative index sends
                // RegMON.
                IsSentRegMOF = true;
            }
            return MeasurementValueState.MVAL_OK;
        }

        private MeasurementResult RunMeasurement(int inxFunCmdStr, int measurementDurationSeconds, MeasurementFunction mFun)
        {
            if (inxFunCmdStr == SPEC_inxFunCmdStr_MEB)
            {
                MeasurementValueState state = StartMeasurementMEB(mFun);
                if (state != MeasurementValueState.MVAL_OK)
                    return new MeasurementResult(state);
                // A negative duration takes iStabilizationTime, used directly as milliseconds;
                // otherwise seconds are multiplied by 1000, so 5 becomes 5000 ms.
                int durationMs = measurementDurationSeconds < 0
                    ? ParamsFunctionMEB[currentInxFunctionMEB].iStabilizationTime
                    : measurementDurationSeconds * 1000;
                int tStart = Environment.TickCount;
                MeasurementResult result;
                // Polling stops at the first result other than NoValue or when the time runs out.
                // The last result is returned even if it is still NoValue.
                while ((result = GetMeasurementMEB(false)).rState == MeasurementValueState.MVAL_NoValue
                    && Environment.TickCount - tStart < durationMs)
                    Thread.Sleep(REMINTERVAL_READ_ms);
                return result;
            }
            if (mFun == MeasurementFunction.MFUN_IDZcal)
                return RunSpecMeasurement_IDZcal();
            // A negative duration falls back to the entry's minDurationS before it is converted to
            // milliseconds.
            int seconds = measurementDurationSeconds < 0 ? MyFunCmdStr[inxFunCmdStr].minDurationS : measurementDurationSeconds;
            return GetSimpleStabValue(inxFunCmdStr, seconds * 1000);
        }

        #endregion
    }
}
