/*
 * Writes a dated diagnostic dump log, optionally buffered in memory, and runs the request and
 * answer exchange with a device attached through a USB adapter or a COM port. InitializeDump reads
 * settings from an ini file, picks the dump and data folders, creates the day's log file and
 * prunes old ones. dumpStopBuffering, dumpFlushBuffering, dumpAppend and dumpWriteBuff_ move the
 * shared DumpFileBuff into that file under DumpLocker. The InitializeCommunication methods open
 * and configure a port and accept it only if the device returns a parsable IDN. Every DoDevCmd
 * overload turns its arguments into bytes and ends in the byte[] overload, which frames the
 * command, retries, checks the echoed header and copies the answer into the caller's buffer.
 */
using System;
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Text;
using System.IO;
using System.Windows.Forms;
using System.Threading;
using System.Collections.Generic;
using System.Reflection;

using System.Data;
using System.Data.SQLite;

using FTD2XX_NET;

namespace IxraDor
{
    public partial class IxraDorClass
    {
        /// <summary>
        /// Returns false when the ini file cannot be read or the dump file cannot be opened.
        /// DataPath is still set in those cases, falling back to the temp folder.
        /// </summary>
        private bool InitializeDump()
        {
            bool initOk = true;
            // The DumpIniPathAdmin marker in the ini file is replaced by GlobalPath. When the
            // common-application-data lookup yields an empty string, the per-application folder is
            // tried instead.
            string GlobalPath = GetPathAdminConf(@"{CommonApplicationData}\BSH\iService");
            if (GlobalPath == string.Empty)
                GlobalPath = GetPathAdminConf(ApplicationDataPath);

            DumpFileName = string.Empty;
            // These defaults apply when the ini file is missing or has no sections: buffering on,
            // no dump file and no data path.
            DumpBufferingEnabled = true;
            DumpBuffering = DumpBufferingEnabled;

            DataPath = string.Empty;
            // dumpUsed becomes true only when the ini names a non-empty dump path. Only then is a
            // missing dump folder replaced by the temp folder.
            bool dumpUsed = false;

            string sFileIni = "";
            try
			{
                string sValue = string.Empty;

                sFileIni = Path.Combine(ApplicationDataPath, DumpIniFileName);
                IniFile iniF = new IniFile(sFileIni, false);
                if (iniF.Sections.Count > 0)
                {
                    // Any non-zero integer enables buffering, and a missing key counts as 1, so
                    // buffering stays on. DumpLastSessionOnly defaults to 0, which means the day's
                    // file is appended to.
                    DumpBufferingEnabled = (0 != iniF.GetInt(DumpIniGroup, DumpIniItemBuff, 1));
                    DumpBuffering = DumpBufferingEnabled;
                    DumpLastSessionOnly = (0 != iniF.GetInt(DumpIniGroup, DumpIniItemLastSessionOnly, 0));

                    if (iniF[DumpIniGroup, DumpIniItemDataPath].Count > 0)
                    {
                        sValue = iniF[DumpIniGroup, DumpIniItemDataPath][0];
                        // The DumpIniPathAdmin marker redirects the data path to GlobalPath. Any
                        // other value is resolved against ApplicationDataPath by GetSpecPath.
                        if (sValue != string.Empty && sValue == DumpIniPathAdmin)
                            sValue = GlobalPath;
                    }
                    DataPath = GetSpecPath(ApplicationDataPath, sValue);

                    if (iniF[DumpIniGroup, DumpIniItemDumpPath].Count > 0)
                    {
                        sValue = iniF[DumpIniGroup, DumpIniItemDumpPath][0];
                        if (sValue != string.Empty)
                        {
                            dumpUsed = true;
                            if (sValue == DumpIniPathAdmin)
                                sValue = GlobalPath;
                        }
                    }
                    DumpFileName = GetSpecPath(ApplicationDataPath, sValue);
                }
            }
            catch (Exception e)
			{
                // A read failure shows a message box in the language chosen by curLng: 0 gives the
                // English text and any other value the German one. It leaves no dump file, but the
                // data-path fallback below still runs.
                initOk = false;
                if (curLng == 0)
                    MessageBox.Show("Incorrect file " + sFileIni + "\r\n" + e.Message, ApplicationName);
                else
                    MessageBox.Show("Falsche Datei " + sFileIni + "\r\n" + e.Message, ApplicationName);

                DumpFileName = string.Empty;
            }

            if (dumpUsed)
            {
                // A configured dump folder that does not exist falls back to the temp folder, with
                // its trailing backslash removed.
                if (DumpFileName == string.Empty || !Directory.Exists(DumpFileName))
                {
                    DumpFileName = Path.GetTempPath();
                    CutPathBackslash(ref DumpFileName);
                }
            }

            string sPath;
            if (DumpFileName != string.Empty)
            {
                // The file name carries the current date, with the year padded to four digits and
                // the month and day to two. One file therefore collects a whole day's sessions,
                // and the names sort by date, an order that LeaveLastDumpFiles relies on.
                DateTime curDate = DateTime.Now;
                string sFileName = string.Format("{0}_{1:D4}-{2:D2}-{3:D2}.txt", 
                    DumpFilePatt, curDate.Year, curDate.Month, curDate.Day);

                sPath = DumpFileName;
                DumpFileName = Path.Combine(DumpFileName, sFileName);

                try
                {
                    // Opening and closing the writer creates the file and shows that it can be
                    // written. With DumpLastSessionOnly set, append is false and any earlier
                    // content of today's file is discarded.
                    var swDump = new StreamWriter(DumpFileName,
                        !DumpLastSessionOnly, Encoding.Default);
                    swDump.Close();

                    // Pruning runs only after the file was opened. sPath keeps the folder, because
                    // DumpFileName now holds the full file path.
                    LeaveLastDumpFiles(sPath, 10);
                }
                catch (Exception ex)
				{
                    initOk = false;
                    DumpFileName = string.Empty;
                    if (curLng == 0)
                        MessageBox.Show("Cannot write to the dump file. " + ex.Message, ApplicationName);
                    else
                        MessageBox.Show("Die LOG Datei kann nicht geschrieben werden. " + ex.Message, ApplicationName);
                }
            }

            // DataPath is always non-empty after this point, because an empty or missing folder is
            // replaced by the temp folder.
            if (DataPath == string.Empty || !Directory.Exists(DataPath))
            {
                DataPath = Path.GetTempPath();
                CutPathBackslash(ref DataPath);
            }

            if (DumpFileName != string.Empty)
            {
                // The session banner is written only when a dump file is in use. The version and
                // name come from the executing assembly, and the language comes from the installed
                // UI culture.
                dumpWrite("\r\n\r\n" +
                    DateTime.Now.ToShortDateString() + " " +
                    DateTime.Now.ToLongTimeString(),
                    false, true);
                //
                string ver = Assembly.GetExecutingAssembly().GetName().Version.ToString();
                string name = Assembly.GetExecutingAssembly().GetName().Name;

                var cult = System.Globalization.CultureInfo.InstalledUICulture;
                dumpWrite("===== START " + name + " ver " + ver + " ======== lng: " + cult.TwoLetterISOLanguageName + "\r\nDataPath = " + DataPath + "\r\n");
            }
            return initOk;
        }

        private void dumpStopBuffering()
        {
            if (DumpBufferingEnabled)
            {
                dumpWrite("--- DUMP FLUSH ----");
                // Writing the buffer and clearing DumpBuffering happen under one hold of
                // DumpLocker, so another holder of the lock never sees one done without the other.
                lock (DumpLocker)
                {
                    dumpWriteBuff_();
                    DumpBuffering = false;
                }
            }
        }

        /// <summary>
        /// Appends the whole content of fName to the dump file. Buffered text is written first, so
        /// earlier entries stay ahead of the appended content. Copying goes in 8 KB chunks, and any
        /// exception, such as a missing source file, is swallowed.
        /// </summary>
        private void dumpAppend(string fName)
        {
            lock (DumpLocker)
            {
                if (DumpBufferingEnabled)
                    dumpWriteBuff_();

                try
                {
                    using (FileStream FS = File.Open(DumpFileName, FileMode.Append))
                    {
                        // Open the stream and read it back.
                        using (FileStream FSS = File.OpenRead(fName))
                        {
                            byte[] b = new byte[1024 * 8];
                            int i;
                            // Read returns 0 only at end of file, and each pass writes exactly the
                            // i bytes just read.
                            while ((i = FSS.Read(b, 0, b.Length)) != 0)
                            {
                                FS.Write(b, 0, i);
                            }
                        }
                    }
                }
                catch (Exception) { }
            }
        }

        /// <summary>
        /// Writes out pending dump text but leaves buffering on: after the flush it sets
        /// DumpBuffering back to true and resets the buffer and its error flag. Calling
        /// dumpStopBuffering while already holding DumpLocker works because a C# lock can be
        /// re-entered by the thread that holds it.
        /// </summary>
        private void dumpFlushBuffering()
        {
            lock (DumpLocker)
            {
                if (DumpBufferingEnabled)
                {
                    dumpStopBuffering();
                    DumpBuffering = true;
                    DumpFileBuff.Clear();
                    DumpFileBuffErr = false;
                }
            }
        }

        /// <summary>
        /// Appends the collected bytes to the dump file as one block; both callers here hold
        /// DumpLocker around it. The buffer is cleared after every attempt, successful or not, so
        /// each block is written at most once. DumpFileBuffErr is reset only on success.
        /// </summary>
        private void dumpWriteBuff_()
        {
            if (DumpFileName != string.Empty && DumpFileBuff.Count > 0)
            {
                    try
                    {
                        using (BinaryWriter BW = new BinaryWriter(File.Open(DumpFileName, FileMode.Append)))
                        {
                            byte[] arr = (byte[])DumpFileBuff.ToArray(typeof(byte));
                            BW.Write(arr);
                            BW.Flush();
                            BW.Close();
                            DumpFileBuffErr = false;
                        }
                    }
#pragma warning disable 168
                    catch (Exception ex)
                    {
                    }
#pragma warning restore 168
                DumpFileBuff.Clear();
            }
        }

        /// <summary>
        /// Keeps only the nMax newest dump files in sPath. Because the names embed a zero-padded
        /// date, sorting the full paths orders them oldest first, and the first Count - nMax
        /// entries are deleted; with 13 files and nMax 10, indexes 0 to 2 go. A missing folder, or
        /// a count at or below nMax, deletes nothing.
        /// </summary>
        private void LeaveLastDumpFiles(string sPath, int nMax)
        {
            var di = new System.IO.DirectoryInfo(sPath);
            if (!di.Exists)
                return;

            System.IO.FileInfo[] fia = di.GetFiles(DumpFilePatt + "*.txt");
            if (fia.Length > nMax)
            {
                List<string> files = new List<string>();
                foreach (var fi in fia)
                {
                    files.Add(Path.Combine(fi.DirectoryName, fi.Name));
                }
                files.Sort();
                for (int i = 0; i < files.Count - nMax; i++)
                {
                    FileSureDelete(files[i], this);
                }
            }
        }
        /// <summary>
        /// Guards against re-entering a device call. With intoFunction true, it logs and returns
        /// false when CallBusy is already set, and otherwise claims the flag. With false, it
        /// releases the flag and always returns true. Each successful entry must be paired with a
        /// release, or every later entry fails.
        /// </summary>
        private bool CallLockCheck(bool intoFunction)
        {
            if (intoFunction == true)
            {
                if (CallBusy)
                {
                    dumpWrite("CallLockCheck err REENTRY !");
                    return false;
                }
                CallBusy = true;
            }
            else
            {
                CallBusy = false;
            }
            return true;
        }

        /// <summary>
        /// Builds a millisecond timestamp from the start time plus the ticks elapsed since
        /// _startTick. With _startTick 5000 and TickCount 7500, the result is _startDateTime plus
        /// 2500 ms.
        /// </summary>
        private DateTime DateTimeMsNow()
        {
            return _startDateTime.AddMilliseconds(
                                  System.Environment.TickCount - _startTick);
        }

        #region USB and COM port communication

        /// <summary>
        /// Sends the ASCII bytes of cmdString and expects a binary answer of up to bufSize bytes in
        /// buf. Returns the answer length or -1.
        /// </summary>
        private int DoDevCmd(string cmdString, ref byte[] buf, int bufSize)
        {
            dumpWrite("DoDevCmd(" + cmdString + "," + bufSize.ToString() + ")");
            System.Text.ASCIIEncoding asciiEncoding = new System.Text.ASCIIEncoding();
            byte[] byteArray = asciiEncoding.GetBytes(cmdString);
            return DoDevCmd(byteArray, ref buf, bufSize, false);
        }
        /// <summary>
        /// ASCII variant: the answer is read as a CR LF terminated line, capped at 1000 bytes, and
        /// returned as text. ansString stays empty unless at least one byte came back.
        /// </summary>
        private int DoDevCmd(string cmdString, ref string ansString)
        {
            ansString = string.Empty;
            System.Text.ASCIIEncoding asciiEncoding = new System.Text.ASCIIEncoding();
            byte[] byteArray = asciiEncoding.GetBytes(cmdString);
            byte[] buf = new byte[1000];
            int len = DoDevCmd(byteArray, ref buf, buf.Length, true);
            if (len > 0)
                ansString = Encoding.ASCII.GetString(buf, 0, len);
            return len;
        }
        /// <summary>
        /// Sends a command whose binary answer, up to 1000 bytes, is read and discarded; only the
        /// length or -1 reaches the caller.
        /// </summary>
        private int DoDevCmd(string cmdString)
        {
            byte[] buf = new byte[1000];
            return DoDevCmd(cmdString, ref buf, buf.Length);
        }
        /// <summary>
        /// Appends cmdParam as two bytes after the command text, low byte first. 0x1234 becomes
        /// 0x34 then 0x12, and bits above the lowest 16 are dropped.
        /// </summary>
        private int DoDevCmd(string cmdString, int cmdParam, ref byte[] buf, int bufSize)
        {
            byte[] cmdByteParam = new byte[2];
            cmdByteParam[0] = (byte)((cmdParam) & 0xff);
            cmdByteParam[1] = (byte)((cmdParam >> 8) & 0xff);

            System.Text.ASCIIEncoding asciiEncoding = new System.Text.ASCIIEncoding();
            byte[] cmdByteStr = asciiEncoding.GetBytes(cmdString);

            byte[] arrSend = new byte[cmdByteStr.Length + cmdByteParam.Length];

            Buffer.BlockCopy(cmdByteStr, 0, arrSend, 0, cmdByteStr.Length);
            Buffer.BlockCopy(cmdByteParam, 0, arrSend, cmdByteStr.Length, cmdByteParam.Length);

            return DoDevCmd(arrSend, ref buf, bufSize, false);
        }
        /// <summary>
        /// Sends cmdString followed by the raw cmdBytes as one command.
        /// </summary>
        private int DoDevCmd(string cmdString, byte[] cmdBytes, ref byte[] buf, int bufSize)
        {
            System.Text.ASCIIEncoding asciiEncoding = new System.Text.ASCIIEncoding();
            byte[] cmdByteStr = asciiEncoding.GetBytes(cmdString);

            byte[] arrSend = new byte[cmdByteStr.Length + cmdBytes.Length];

            Buffer.BlockCopy(cmdByteStr, 0, arrSend, 0, cmdByteStr.Length);
            Buffer.BlockCopy(cmdBytes, 0, arrSend, cmdByteStr.Length, cmdBytes.Length);

            return DoDevCmd(arrSend, ref buf, bufSize, false);
        }
        private int DoDevCmd(string cmdString, byte[] cmdBytes)
        {
            byte[] buf = new byte[1000];
            return DoDevCmd(cmdString, cmdBytes, ref buf, buf.Length);
        }
        /// <summary>
        /// A null buffer with size 0 makes the core overload return 0 right after writing, without
        /// waiting for an answer.
        /// </summary>
        private int DoDevCmdNoRead(string cmdString, byte[] cmdBytes)
        {
            byte[] buf = null;
            return DoDevCmd(cmdString, cmdBytes, ref buf, 0);
        }

        /// <summary>
        /// Core exchange. Returns the number of answer bytes copied into buf, or 0 for a send-only
        /// call. Returns -1 on bad parameters, a stop request from either worker thread, a blocked
        /// command, an exhausted retry count or a recorded device error.
        /// </summary>
        private int DoDevCmd(byte[] cmdBytes, ref byte[] buf, int bufSize, bool onlyASCII)
        {
            bool noReadingAnswer = false;
            if (bufSize == 0)
                noReadingAnswer = true;

            // bufSize 0 marks a send-only call and allows a null buffer; otherwise a buffer and a
            // positive size are required. Commands shorter than three bytes are always rejected.
            if ((buf == null || bufSize <= 0) && !noReadingAnswer || cmdBytes.Length < 3)
            {
                dumpWrite("DoDevCmd param ERR (bufSize=" + bufSize.ToString() + ")");
                return -1;
            }
            string cmd;
            // The name used for logging and checks has four characters when the fourth byte is
            // printable (0x20 or above), such as a timeout prefix plus three letters. Otherwise it
            // is the first three characters.
            if (cmdBytes.Length > 3 && cmdBytes[3] >= 0x20)
                cmd = Encoding.ASCII.GetString(cmdBytes, 0, 4);
            else
                cmd = Encoding.ASCII.GetString(cmdBytes, 0, 3);
            dumpWrite(String.Format("DoDevCmd(byte[]={0}.., bufSize={1}", cmd, bufSize));

            int iCmdSkip, rdTimeout;
            bool rdRest = false;
            // A leading timeout-prefix character picks the read timeout. It is stripped from cmd
            // and skipped when the frame is built, so it never reaches the device; without a
            // prefix the short timeout applies. Only the stringRemTimeout prefix sets rdRest,
            // which passes 500 instead of 1000 to ReadingRestTime and makes a failed attempt
            // return -1 without retrying.
            if (cmd.Substring(0, 1) == stringLongTimeout)
            {
                cmd = cmd.Substring(1);
                iCmdSkip = 1;
                rdTimeout = S3N_LONG_CMD_TIMEOUT;
            }
            else if (cmd.Substring(0, 1) == stringNstTimeout)
            {
                cmd = cmd.Substring(1);
                iCmdSkip = 1;
                rdTimeout = S3N_NST_CMD_TIMEOUT;
            }
            else if (cmd.Substring(0, 1) == stringKleTimeout)
            {
                cmd = cmd.Substring(1);
                iCmdSkip = 1;
                rdTimeout = S3N_KLE_CMD_TIMEOUT;
            }
            else if (cmd.Substring(0, 1) == stringSicTimeout)
            {
                cmd = cmd.Substring(1);
                iCmdSkip = 1;
                rdTimeout = S3N_SIC_CMD_TIMEOUT;
            }
            else if (cmd.Substring(0, 1) == stringMesTimeout)
            {
                cmd = cmd.Substring(1);
                iCmdSkip = 1;
                rdTimeout = S3N_MES_CMD_TIMEOUT;
            }
            else if (cmd.Substring(0, 1) == stringRemTimeout)
            {
                cmd = cmd.Substring(1);
                iCmdSkip = 1;
                rdTimeout = S3N_REM_CMD_TIMEOUT;
                rdRest = true;
            }
            else
            {
                iCmdSkip = 0;
                rdTimeout = S3N_SHORT_CMD_TIMEOUT;
            }
            string strStatusInf = String.Empty;

            // The port is purged between two stop checks, so a stop request that arrives during
            // the purge is honoured before anything is sent.
            if (stoppingThread1ST() || stoppingThreadMEM())
                return -1;
            purgeDev();
            if (stoppingThread1ST() || stoppingThreadMEM())
                return -1;

            // Once the device has reported an error (WasCmdErr1ST above 0), only the stringMOFcmd,
            // stringLOC and stringSTP commands are still sent; all others fail at once.
            if (WasCmdErr1ST > 0 && cmd != stringMOFcmd && cmd != stringLOC && cmd != stringSTP)
            {
                dumpWrite("DoDevCmd not sent after WasCmdErr1ST=" + WasCmdErr1ST.ToString());
                return -1;
            }

            // With the 1ST device, moving from a remembered RZ command to a measuring command or
            // STP first sends stringSTP, clears the MON and POL flags and waits 500 ms.
            // lastMsgRZ_cmd is cleared before the nested DoDevCmd, so that call does not take this
            // branch again.
            if (isLastDevice1ST())
            {
                if (lastMsgRZ_cmd.Length > 0 && lastMsgRZ_cmd != cmd
                    && (isMeasuringCmd(cmd) || cmd == "STP"))
                {
                    dumpWrite("DoDevCmd delay after 10A-cmd");
                    lastMsgRZ_cmd = "";
                    DoDevCmd(stringSTP);
                    setLast1ST_MON(false);
                    setLast1ST_POL(false);
                    Thread.Sleep(500);
                }
            }
            // Any command whose first two letters are RZ, in either case, becomes the remembered
            // one for the check above.
            if (cmd.Length >= 3 && cmd.Substring(0,2).ToUpper() == "RZ")
                lastMsgRZ_cmd = cmd;

            // Frame layout: 8 bytes where sCmdAddrHdr is copied, then the command bytes without
            // any timeout prefix, then CR LF. A 5-byte command with a prefix gives lenCmd 4 and
            // lenSend 8 + 4 + 2 = 14.
            int lenAddrHdr = 8;
            const int lenCRLF = 2;
            int lenCmd = cmdBytes.Length - iCmdSkip;
            int lenSend = lenAddrHdr + lenCmd + lenCRLF;
            byte[] arrSend = new byte[lenSend];

            System.Text.ASCIIEncoding asciiEncoding = new System.Text.ASCIIEncoding();
            byte[] cmdByteAddr = asciiEncoding.GetBytes(sCmdAddrHdr);

            Buffer.BlockCopy(cmdByteAddr, 0, arrSend, 0, sCmdAddrHdr.Length);
            Buffer.BlockCopy(cmdBytes, iCmdSkip, arrSend,
                sCmdAddrHdr.Length, cmdBytes.Length - iCmdSkip);

            arrSend[lenSend - 2] = 0x0d;
            arrSend[lenSend - 1] = 0x0a;

            int cnt = -1;
            int i = 0;
            // Two attempts are made normally, three for the 1ST device.
            int iTry = 2;
            if (isLastDevice1ST())
                iTry = 3;
            for (i = 0; i < iTry; i++)
            {
                if (stoppingThread1ST() || stoppingThreadMEM())
                    return -1;
                // Before each retry, the loop waits REMINTERVAL_READ_ms in 100 ms steps, checking
                // for a stop request at each step, then purges stale input.
                if (i > 0)
                {
                    int tRmi = Environment.TickCount;
                    while (Environment.TickCount - tRmi < REMINTERVAL_READ_ms)
                    {
                        Thread.Sleep(100);
                        if (stoppingThread1ST() || stoppingThreadMEM())
                            return -1;
                    }
                    purgeDev();
                }
                if (stoppingThread1ST() || stoppingThreadMEM())
                    return -1;

                strStatusInf = String.Empty;
                try
                {
                    // The frame goes through getCmdBufLCaseForBSH, which may send a lowercased
                    // copy; arrSend itself is not altered, so each retry starts from the same
                    // bytes.
                    writeDev(getCmdBufLCaseForBSH(arrSend));
                    if (noReadingAnswer)
                        return 0;
                    if (stoppingThread1ST() || stoppingThreadMEM())
                        return -1;

                    ReadingRestTime rdIt;
                    if (rdRest)
                        rdIt = new ReadingRestTime(rdTimeout, 500);
                    else
                        rdIt = new ReadingRestTime(rdTimeout, 1000);
                    byte[] tmpBufHdr = new byte[4];
                    // The first header byte is read alone with the full rdTimeout. Later reads
                    // take their time argument from rdIt.tRest() in that same position.
                    if (readDevBytesCRLF(ref tmpBufHdr, 0, 1, rdTimeout) != 1)
                        strStatusInf = "rd.hdr0";
                    else
                    {
                        // For the 1ST device, a first byte of 0x45 ('E') is taken as an error
                        // reply. cmd becomes ERR so that the echo check below expects ERR, and
                        // WasCmdErr1ST blocks further commands.
                        if (isLastDevice1ST() && tmpBufHdr[0] == 0x45)
                        {
                            cmd = "ERR";
                            WasCmdErr1ST = 1;
                            dumpWrite("DoDevCmd dev returns 'ERR' WasCmdErr1ST <- 1");
                        }
                        int offBH;
                        // A first byte of 0xE0 or above is discarded: offBH 0 lets the next read
                        // overwrite it, and rdIt is reset. Otherwise the byte is kept and the
                        // remaining header bytes follow it.
                        if (tmpBufHdr[0] >= 0xe0)
                        {
                            dumpWrite(String.Format("DoDevCmd fake byte 0x{0:x}", tmpBufHdr[0]));
                            // it was strange device's fake byte 
                            offBH = 0;
                            rdIt.reset();
                        }
                        else
                            offBH = 1;
                        if (stoppingThread1ST() || stoppingThreadMEM())
                        {
                            dumpWrite("DoDevCmd abort by stoppingThread1ST/MEM");
                            return -1;
                        }
                        // In ASCII mode, two more bytes are read after the first. In binary mode,
                        // the header is filled to four bytes, the last holding the answer length.
                        if (onlyASCII)
                        {
                            if (readDevBytesCRLF(ref tmpBufHdr, offBH, 2, rdIt.tRest()) != 2)
                                strStatusInf = "rd.hdr1";
                        }
                        else
                        {
                            if (readDevBytesCRLF(ref tmpBufHdr, offBH, 4 - offBH, rdIt.tRest()) != 4 - offBH)
                                strStatusInf = "rd.hdr1";
                        }
                    }

                    if (strStatusInf == String.Empty)
                    {
                        if (stoppingThread1ST() || stoppingThreadMEM())
                        {
                            dumpWrite("DoDevCmd abort by stoppingThread1ST/MEM");
                            return -1;
                        }

                        // The header must start with the first three characters of cmd, the
                        // device's echo of the command. Anything else is recorded as diff.cmd.ret
                        // and counts as a failed attempt.
                        string sDevCmd = Encoding.ASCII.GetString(tmpBufHdr, 0, 3);

                        if (sDevCmd.IndexOf(cmd.Substring(0, 3)) != 0)
                            strStatusInf = "diff.cmd.ret";
                    }

                    if (strStatusInf == String.Empty)
                    {
                        // The ASCII answer is read up to CR LF, at most 100 bytes. The CR LF is
                        // dropped and the rest is cut to bufSize, so a four-byte reply ending in
                        // CR LF yields cnt 2.
                        if (onlyASCII)
                        {
                            byte[] bufTmp = new byte[100];
                            cnt = readDevBytesCRLF(ref bufTmp, 0, 100, rdIt.tRest(), true);
                            if (cnt < 2 || bufTmp[cnt - 2] != 0x0d || bufTmp[cnt - 1] != 0x0a)
                                strStatusInf = "ill.n";
                            else
                            {
                                cnt -= 2;
                                if (cnt > bufSize)
                                    cnt = bufSize;
                                if (cnt > 0)
                                    Buffer.BlockCopy(bufTmp, 0, buf, 0, cnt);
                            }
                        }
                        else
                        {
                            // In binary mode, the fourth header byte counts the payload plus the
                            // trailing CR LF. A value of 10 means 8 payload bytes read into buf,
                            // followed by a separate CR LF check. A count below 2 or above bufSize
                            // + 2 fails as ill.n, and a value of exactly 2 reads no payload.
                            cnt = tmpBufHdr[3];
                            cnt -= 2;
                            if (cnt < 0 || cnt > bufSize || (cnt > 0 && readDevBytesCRLF(ref buf, 0, cnt, rdIt.tRest()) != cnt))
                                strStatusInf = "ill.n";
                            else
                            {
                                byte[] bufCRLF = new byte[2];
                                if (readDevBytesCRLF(ref bufCRLF, 0, 2, rdIt.tRest()) != 2 || bufCRLF[0] != 0x0d || bufCRLF[1] != 0x0a)
                                    strStatusInf = "no.crlf";
                            }
                        }
                    }

                    // Success leaves the retry loop with i below iTry and cnt holding the answer
                    // length.
                    if (strStatusInf == String.Empty)
                    {
                        if (stoppingThread1ST() || stoppingThreadMEM())
                        {
                            dumpWrite("DoDevCmd abort by stoppingThread1ST/MEM");
                            return -1;
                        }
                        break;
                    }
                }
                catch (Exception ex)
                {
                    // A port exception ends the attempts at once for the 1ST device, leaving cnt
                    // at -1. Other devices go on to the next attempt, with iTry set to 2 when USB
                    // is in use.
                    dumpWrite(string.Format("DoDevCmd port ex {0}", ex.Message));
                    cnt = -1;
                    if (isLastDevice1ST())
                        break;    // because it really could be serious error with connection to 
                    // the port (MY device is 1st only)
                    if (usingPortUSB)
                        iTry = 2;     // reftesh USB connection could be save situation
                    continue;
                }

                // A failed attempt is logged. It then returns -1 at once for commands sent with
                // the stringRemTimeout prefix or after a device error, and otherwise retries.
                if (cmd == "REM")
                {
                    dumpWrite("DoDevCmd ignored for REM: " + strStatusInf);
                }
                else
                {
                    dumpWrite("DoDevCmd err=" + strStatusInf);
                }
                if (stoppingThread1ST() || stoppingThreadMEM())
                    return -1;
                if (rdRest)
                    return -1;
                if (WasCmdErr1ST > 0)
                    return -1;
            }
            if (stoppingThread1ST() || stoppingThreadMEM())
            {
                dumpWrite("DoDevCmd abort by stoppingThread1ST/MEM");
                return -1;
            }

            // When all attempts are used up, the USB device is closed before -1 is returned,
            // except during a firmware update.
            if (i >= iTry)
            {
                if (usingPortUSB && !inUpdateFirmware)
                    try
                    {
                        dumpWrite("DoDevCmd closing ftdiDevice1 USB");
                        ftdiDevice1.Close();
                    }
#pragma warning disable 168
                    catch (Exception ex)
                    {
                    }
#pragma warning restore 168
                dumpWrite("DoDevCmd err cannot retry");
                return -1;
            }

            //
            if (WasCmdErr1ST > 0)
                return -1;
            //

            return cnt;
        }

        /// <summary>
        /// Returns true when the first three characters of sCmd equal the cmd of any MyFunCmdStr
        /// entry; strings shorter than three characters never match.
        /// </summary>
        private bool isMeasuringCmd(string sCmd)
        {
            if (sCmd.Length < 3)
                return false;
            if (sCmd.Length > 3)
                sCmd = sCmd.Substring(0, 3);

            foreach (MyFunCmdStr_STR funCmd in MyFunCmdStr)
            {
                if (funCmd.cmd == sCmd)
                    return true;
            }
            return false;
        }

        private byte[] getCmdBufLCaseForBSH(string sBuf)
        {
            System.Text.ASCIIEncoding asciiEncoding = new System.Text.ASCIIEncoding();
            return getCmdBufLCaseForBSH(asciiEncoding.GetBytes(sBuf));
        }

        /// <summary>
        /// When isLastDeviceBSH is true and iDevIDNver is 83 or higher, returns a copy of the frame
        /// with the three command letters after the address header lowercased; otherwise bBuf is
        /// returned as is. The length check requires at least one byte after those letters, such as
        /// the CR LF.
        /// </summary>
        private byte[] getCmdBufLCaseForBSH(byte[] bBuf)
        {
            if (isLastDeviceBSH() && iDevIDNver >= 83 && bBuf.Length > sCmdAddrHdr.Length + 3)
            {
                byte[] bufLCase = new byte[bBuf.Length];
                Buffer.BlockCopy(bBuf, 0, bufLCase, 0, bBuf.Length);

                string sCmdLCase = Encoding.ASCII.GetString(bufLCase, sCmdAddrHdr.Length, 3).ToLower();
                System.Text.ASCIIEncoding asciiEncoding = new System.Text.ASCIIEncoding();
                byte[] cmdLCase = asciiEncoding.GetBytes(sCmdLCase);
                Buffer.BlockCopy(cmdLCase, 0, bufLCase, sCmdAddrHdr.Length, cmdLCase.Length);
                return bufLCase;
            }
            return bBuf;
        }

        /// <summary>
        /// Searches for a suitable USB adapter and returns its IDN string, or an empty string when
        /// none answers. The search runs twice, the second pass after 1.5 s. With reopen true, only
        /// the adapter whose serial matches LastDevSerial is taken; during a reload, only the one
        /// matching updateData.infFileSN.
        /// </summary>
        private string InitializeCommunicationUSB(bool reopen)
        {
            dumpWrite(string.Format("---- InitializeCommunicationUSB reopen = {0}", reopen));
            usingPortNumber = 0;
            usingPortUSB = true;

            for (int iRetry = 0; iRetry < 2; iRetry++)
            {
                if (iRetry > 0)
                {
                    Thread.Sleep(1500);
                    dumpWrite("InitUSB Retry #" + iRetry.ToString() + " in init USB...");
                }

                uint devCount = 0;
                FTDI.FT_STATUS ftStatus = FTDI.FT_STATUS.FT_OK;
                FTDI.FT_DEVICE_INFO_NODE[] devList;
                try
                {
                    ftStatus = ftdiDevice1.GetNumberOfDevices(ref devCount);
                    if (ftStatus != FTDI.FT_STATUS.FT_OK)
                    {
                        LastErrStr = "InitUSB GetNumberOfDevices ERR ftStatus=" + ftStatus.ToString();
                        dumpWrite(LastErrStr);
                        continue;
                    }
                    if (devCount == 0)
                    {
                        dumpWrite("InitUSB no device connected to USB");
                        continue;
                    }
                    devList = new FTDI.FT_DEVICE_INFO_NODE[devCount];
                    ftStatus = ftdiDevice1.GetDeviceList(devList);
                }
                catch (Exception ex)
                {
                    dumpWrite("InitUSB list devices ERR Exception=" + ex.Message);
                    continue;
                }

                if (ftStatus != FTDI.FT_STATUS.FT_OK)
                {
                    LastErrStr = "InitUSB GetDeviceList ERR ftStatus=" + ftStatus.ToString();
                    dumpWrite(LastErrStr);
                    continue;
                }

                dumpWrite("InitUSB Number of devices = " + devCount.ToString());
                for (uint iDev = 0; iDev < devCount; iDev++)
                {
                    string sInfo = "InitUSB Device Index: " + iDev.ToString();
                    sInfo = sInfo + "\r\n  Flags: " + string.Format("{0:x}", devList[iDev].Flags);
                    sInfo = sInfo + "\r\n  Type: " + devList[iDev].Type.ToString();
                    sInfo = sInfo + "\r\n  ID: " + string.Format("{0:x}", devList[iDev].ID);
                    sInfo = sInfo + "\r\n  Location ID: " + string.Format("{0:x}", devList[iDev].LocId);

                    string sDescription, sSerial;
                    bool infoMissing = false;
                    if (devList[iDev].SerialNumber == null)
                    {
                        sSerial = "---";
                        infoMissing = true;
                    }
                    else
                        sSerial = devList[iDev].SerialNumber.ToString();
                    // Serial and description are cut at the first NUL character before they are
                    // logged and compared.
                    int iZero = sSerial.IndexOf('\0');
                    if (iZero >= 0)
                        sSerial = sSerial.Substring(0, iZero);
                    sInfo = sInfo + "\r\n  Serial Number: <" + sSerial + ">";

                    if (devList[iDev].Description == null)
                    {
                        sDescription = "---";
                        infoMissing = true;
                    }
                    else
                        sDescription = devList[iDev].Description.ToString();
                    iZero = sDescription.IndexOf('\0');
                    if (iZero >= 0)
                        sDescription = sDescription.Substring(0, iZero);
                    sInfo = sInfo + "\r\n  Description: <" + sDescription + ">\r\n";
                    dumpWrite(sInfo, true, false);

                    // Adapters without a serial or description are logged but skipped.
                    if (infoMissing)
                        continue;

                    sSerial = sSerial.Trim();
                    if (sSerial == string.Empty)
                    {
                        dumpWrite("InitUSB dev skipped - empty serial");
                        continue;
                    }
                    if (updateData.inReload && updateData.infFileSN != sSerial)
                    {
                        dumpWrite("InitUSB re-upload - dev skipped - different serial");
                        continue;
                    }
                    if (reopen && sSerial != LastDevSerial)
                    {
                        dumpWrite("InitUSB reopen - dev skipped - different serial");
                        continue;
                    }

                    string sDevDescr = devList[iDev].Description.ToString();
                    // Only adapters reporting one of the two accepted description strings are
                    // opened.
                    if (sDevDescr.CompareTo("FT232R USB UART") != 0 && sDevDescr.CompareTo("iService Appliance Tester") != 0)
                        continue;

                    devBootTestBuf = "";
                    try
                    {
                        dumpWrite(string.Format("InitUSB Opening device USB #{0}", iDev));
                        ftStatus = ftdiDevice1.OpenByIndex(iDev);
                        if (ftStatus != FTDI.FT_STATUS.FT_OK)
                        {
                            LastErrStr = "InitUSB OpenByIndex ERR ftStatus=" + ftStatus.ToString();
                            dumpWrite(LastErrStr);
                            continue;
                        }

                        // Line settings are 19200 baud, 8 data bits, 1 stop bit, no parity, no
                        // flow control, 1000 ms read and write timeouts, and DTR and RTS raised.
                        // Each step runs only while the previous one returned FT_OK, so the first
                        // failure skips the rest and the adapter is closed below.
                        ftStatus = ftdiDevice1.SetBaudRate(19200);
                        if (ftStatus != FTDI.FT_STATUS.FT_OK)
                        {
                            LastErrStr = "InitUSB SetBaudRate err ftStatus=" + ftStatus.ToString();
                            dumpWrite(LastErrStr);
                        }
                        if (ftStatus == FTDI.FT_STATUS.FT_OK)
                        {
                            ftStatus = ftdiDevice1.SetDataCharacteristics(FTDI.FT_DATA_BITS.FT_BITS_8,
                                FTDI.FT_STOP_BITS.FT_STOP_BITS_1, FTDI.FT_PARITY.FT_PARITY_NONE);
                            if (ftStatus != FTDI.FT_STATUS.FT_OK)
                            {
                                LastErrStr = "InitUSB SetDataCharacteristics err ftStatus=" + ftStatus.ToString();
                                dumpWrite(LastErrStr);
                            }
                        }
                        if (ftStatus == FTDI.FT_STATUS.FT_OK)
                        {
                            ftStatus = ftdiDevice1.SetFlowControl(FTDI.FT_FLOW_CONTROL.FT_FLOW_NONE, 0, 0);
                            if (ftStatus != FTDI.FT_STATUS.FT_OK)
                            {
                                LastErrStr = "InitUSB SetFlowControl err ftStatus=" + ftStatus.ToString();
                                dumpWrite(LastErrStr);
                            }
                        }
                        if (ftStatus == FTDI.FT_STATUS.FT_OK)
                        {
                            ftStatus = ftdiDevice1.SetTimeouts(1000, 1000);
                            if (ftStatus != FTDI.FT_STATUS.FT_OK)
                            {
                                LastErrStr = "InitUSB SetTimeouts err ftStatus=" + ftStatus.ToString();
                                dumpWrite(LastErrStr);
                            }
                        }
                        if (ftStatus == FTDI.FT_STATUS.FT_OK)
                        {
                            ftStatus = ftdiDevice1.SetDTR(true);
                            if (ftStatus != FTDI.FT_STATUS.FT_OK)
                            {
                                LastErrStr = "InitUSB SetDTR err ftStatus=" + ftStatus.ToString();
                                dumpWrite(LastErrStr);
                            }
                        }
                        if (ftStatus == FTDI.FT_STATUS.FT_OK)
                        {
                            ftStatus = ftdiDevice1.SetRTS(true);
                            if (ftStatus != FTDI.FT_STATUS.FT_OK)
                            {
                                LastErrStr = "InitUSB SetRTS err ftStatus=" + ftStatus.ToString();
                                dumpWrite(LastErrStr);
                            }
                        }

                        if (ftStatus == FTDI.FT_STATUS.FT_OK)
                        {
                            // A missing or unparsable IDN is replaced only during a firmware
                            // update. A reload reuses the IDN saved earlier; otherwise one is
                            // built from the upload version. IsDeviceIDN is then called with it.
                            LastDeviceIDN_buf = null;
                            string sIDN = readDevIDN();
                            if (sIDN == string.Empty || !getPartsOfIDN(sIDN))
                            {
                                if (inUpdateFirmware)
                                {
                                    if (updateData.inReload)
                                    {
                                        sIDN = updateData.infFileIDN;
                                        dumpWrite("InitUSB use prev upload IDN: " + sIDN);
                                    }
                                    else
                                    {
                                        sIDN = string.Format("SAFETYTEST 1N B/S/H, V{0:D2}, FW 0.0.0, CL 0.0.0, SN 00000000, CM 00000000, " + StrUpdateEmulateIDN, iniUploadVer[0][0]);
                                        dumpWrite("InitUSB make fake DORRAVEL IDN: " + sIDN);
                                    }
                                    IsDeviceIDN(sIDN);
                                }
                            }
                            // On success, the serial and IDN are remembered for a later reopen and
                            // copied into updateData unless a reload is running. The adapter stays
                            // open.
                            if (sIDN != string.Empty && getPartsOfIDN(sIDN))
                            {
                                LastErrStr = string.Empty;
                                LastDevSerial = sSerial;
                                LastDeviceIDN = sIDN;
                                if (!updateData.inReload)
                                {
                                    updateData.infFileIDN = sIDN;
                                    updateData.infFilePort = 0;
                                    updateData.infFileSN = sSerial;
                                }
                                communicationInitialized = true;
                                return sIDN;
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        dumpWrite("InitUSB Exception appeared = " + ex.Message);
                    }

                    // An adapter that was not accepted is closed before the next one is tried.
                    try
                    {
                        ftdiDevice1.Close();
                    }
                    catch (Exception ex)
                    {
                        dumpWrite("InitUSB ftdiDevice1.Close ERR Exception=" + ex.Message);
                    }
                }
            }
            dumpWrite("InitUSB No device found");
            return string.Empty;
        }

        /// <summary>
        /// Opens COM port portNumber with the same line settings as the USB path and returns the
        /// device's IDN. When no valid IDN is obtained, it closes the port and returns an empty
        /// string. Port numbers outside 1 to 255 throw ArgumentException, and a port that does not
        /// report open throws InvalidOperationException.
        /// </summary>
        private string InitializeCommunicationCOM(int portNumber)
        {
            usingPortNumber = portNumber;
            usingPortUSB = false;
            dumpWrite("---- InitializeCommunicationCOM " + portNumber.ToString() + " -----");

            string sErr;
            if (portNumber < 1 || portNumber > 255)
            {
                sErr = "InitCOM Illegal COM port number.";
                dumpWrite(sErr);
                throw new ArgumentException(sErr);
            }

            serialPort1.PortName = "COM" + portNumber;
            serialPort1.BaudRate = 19200;
            serialPort1.Parity = System.IO.Ports.Parity.None;
            serialPort1.DataBits = 8;
            serialPort1.StopBits = System.IO.Ports.StopBits.One;
            serialPort1.DtrEnable = true;
            serialPort1.RtsEnable = true;

            dumpWrite(string.Format("InitCOM Opening device COM{0}", portNumber));
            // SerialPort.Open itself throws when the port is missing or in use, and those
            // exceptions reach the caller.
            serialPort1.Open();
            if (!serialPort1.IsOpen)
            {
                sErr = "InitCOM Cannot open COM port.";
                dumpWrite(sErr);
                throw new InvalidOperationException(sErr);
            }

            devBootTestBuf = "";
            LastDeviceIDN_buf = null;
            string sIDN;
            // During a reload, the saved IDN is used without querying the device, and updateData
            // is left as it was.
            if (updateData.inReload)
            {
                sIDN = updateData.infFileIDN;
                IsDeviceIDN(sIDN);
            }
            else
                sIDN = readDevIDN();

            if (sIDN != string.Empty && getPartsOfIDN(sIDN))
            {
                LastErrStr = string.Empty;
                LastDeviceIDN = sIDN;
                if (!updateData.inReload)
                {
                    updateData.infFileIDN = sIDN;
                    // A COM connection stores the port number and an empty serial, where the USB
                    // path stores port 0 and the adapter serial.
                    updateData.infFilePort = portNumber;
                    updateData.infFileSN = string.Empty;
                }
                communicationInitialized = true;
                return sIDN;
            }

            CloseCommunicationFun();
            return string.Empty;
        }
        #endregion
    }
}
