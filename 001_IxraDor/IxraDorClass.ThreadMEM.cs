/*
 * Runs a background job that moves memory blocks between a measuring device, a shared SQL database
 * and files, using RunPCDOCWDR.exe as the converter for each batch. Progress lives in a shared
 * measurement result: each pass of ThreadMEM_Fun reads the next block index, the exclusive end and
 * a running count, does one step, then publishes the advanced values so the next pass continues
 * from there. Writing passes fetch up to 10 blocks from SQL and send the converted records to the
 * device or append them to a MES file. Reading passes collect one block from the device or from a
 * loaded log buffer, then convert and import batches into SQL. Direct COM wrappers, the dump-file
 * logger and path resolution helpers complete the file.
 */
using System;
using System.IO;
using System.IO.Ports;
using System.Collections.Generic;
using System.Threading;

using System.Diagnostics;
using System.Text;
using System.Reflection;


using FTD2XX_NET;

namespace IxraDor
{
    public partial class IxraDorClass
    {

        #region Memory thread

/// <summary>
/// Loops until ThreadMEM_FullStop, the range is done or an error occurs; every step depends on the
/// values a previous pass stored through setThreadMEM_mResult, so passes must run in order. The
/// exits shown all clear ThreadMEM_Thread before leaving.
/// </summary>
private void ThreadMEM_Fun()
{
	// Builds the converter path next to the executing assembly, e.g. location "C:\App\x.dll" gives
	// "C:\App\RunPCDOCWDR.exe"; when no separator is found past index 0, the whole location is
	// kept and the name is appended to it.
	String path_RunPCDOCWDR;
	{
		String exePath = Assembly.GetExecutingAssembly().Location;
		Int32 ifind = exePath.LastIndexOf(Path.DirectorySeparatorChar);
		if (ifind > 0)
			exePath = exePath.Substring(0, ifind + 1);
		path_RunPCDOCWDR = exePath + "RunPCDOCWDR.exe";
	}

	// files
	String _filePath_pcdocwdr;
	{
		// Same folder derivation as above; this path is handed to the converter as DLL_FILE in the
		// ini file.
		String exePath = Assembly.GetExecutingAssembly().Location;
		Int32 ifind = exePath.LastIndexOf(Path.DirectorySeparatorChar);
		if (ifind > 0)
			exePath = exePath.Substring(0, ifind + 1);
		_filePath_pcdocwdr = exePath + "PCDOCWDR.DLL";
	}
	// These temp files are reused on every pass and swap roles: when writing, the pm file is the
	// converter input and the tmp file its output; when reading, the tmp file is the input and the
	// pm file the output.
	String _filePath_loop_tmp = Path.Combine(ApplicationDataPath, "~tmp~.log");		// copy of mem
	String filePath_MEMLOG = Path.Combine(ApplicationDataPath, "mem.log");		// copy of the device memory
	String _filePath_loop_pm = Path.Combine(ApplicationDataPath, "~tmp~.pm");		// the pm from the instrument (converted to spread-sheet plain format)
	String _filePath_loop_ini = Path.Combine(ApplicationDataPath, "~tmp~.ini");	// the ini-file for the Run-exe
	// Private dump for the converter; Call_PCDOCWDR_FUN deletes it before each run and appends its
	// contents to the main dump afterwards.
	String filePath_DUMP_forLoop = DumpFileName + "~";	// file name for dll-dump output

	// Read-mode batch state kept across passes: bufTxtLog holds raw block records, iAllocatedLog
	// is its capacity, iUsedLog the filled bytes, iHeaderLog the blocks added since the last
	// flush, and fHeaderLogDone whether mem.log was restarted in this run.
	Byte[] bufTxtLog = null;
	int iAllocatedLog = 0;
	int iUsedLog = 0;
	int iHeaderLog = 0;
	bool fHeaderLogDone = false;


	Int32 idxBlkStart;
	Int32 idxBlkEnd;
	Int32 nBlocksWritten;
	bool fError;


	while (!ThreadMEM_FullStop) 
		{
		try {
			MeasurementResult mResult = getThreadMEM_mResult();
			// Checked again after fetching, so a stop requested in the meantime ends the loop
			// before any device or file work.
			if (ThreadMEM_FullStop)
				break;

			// The three doubles carry the progress: vMomentary is the next block, vMax the
			// exclusive end, vMin the count written or imported so far.
			idxBlkStart = myDoubleToInt(mResult.vMomentary);
			idxBlkEnd = myDoubleToInt(mResult.vMax);
			nBlocksWritten = myDoubleToInt(mResult.vMin);

			// Also ends an empty range such as start 0 and end 0 without touching the device.
			if (idxBlkStart >= idxBlkEnd)
				{
				break;		// fertig
				}



			if (ThreadMEM_LOG_MEM_Mode == ThreadMEM_LOG_MEM_Modes.WRITING_DEV
				|| ThreadMEM_LOG_MEM_Mode == ThreadMEM_LOG_MEM_Modes.WRITING_MES)
				{
				dumpWrite("ThreadMEM_Fun writing blocks from " + idxBlkStart.ToString());

				// The chosen number goes to RUN_MODE in the ini file; MES mode uses 6 whatever the
				// device, and an unrecognised device stops the thread with a measuring error.
				Int32 runMode;
				if (ThreadMEM_LOG_MEM_Mode == ThreadMEM_LOG_MEM_Modes.WRITING_MES)
					runMode = 6;		// MES
				else
				if (isLastDevice1ST())
					runMode = 5;		// 1ST
				else
				if (isLastDeviceS3N())
					runMode = 3;		// S3N
				else
				if (isLastDeviceS1N_BSH())
					runMode = 2;		// S1N/MT1/NAND33
				else
				if (isLastDeviceMPT())
					runMode = 4;		// MPT
				else
					{
					dumpWrite("ThreadMEM_Fun ERR isLastDevice");
					setThreadMEM_mResult(MeasurementValueState.MVAL_MeasuringError);
					ThreadMEM_Thread = null;
					return;
					}

				// write PCDOCWDR ini-file
				try	
					{
					// The file is overwritten each pass; its path is the only argument the
					// converter gets, and here it reads the pm file and writes the tmp file.
					using (StreamWriter sWriter = new StreamWriter(_filePath_loop_ini, false, System.Text.Encoding.Default))
						{
						sWriter.Write("[RunPCDOCWDR]\r\n");
						sWriter.Write("INPUT_FILE = " + _filePath_loop_pm + "\r\n");
						sWriter.Write("OUTPUT_FILE = " + _filePath_loop_tmp + "\r\n");
						sWriter.Write("DLL_FILE = " + _filePath_pcdocwdr + "\r\n");
						sWriter.Write("RUN_MODE = " + runMode + "\r\n");
						sWriter.Write("DUMP_FILE = " + filePath_DUMP_forLoop + "\r\n");
						sWriter.Flush();
						sWriter.Close();
						}
					}
				catch (Exception ex)		// for read/write-error
					{
					dumpWrite("ThreadMEM_Fun ERR writing file <" + _filePath_loop_ini + "> ex: " + ex.Message);
					setThreadMEM_mResult(MeasurementValueState.MVAL_MeasuringError);
					ThreadMEM_Thread = null;
					return;
					}

				fError = false;
				try	{		// converting, writing to pm-file
					System.Text.ASCIIEncoding asciiEncoding = new System.Text.ASCIIEncoding();
					// Field text is encoded with code page 437, while the header line uses ASCII.
					System.Text.Encoding coder = System.Text.Encoding.GetEncoding(437);		// code-page 437
					using (BinaryWriter bWriter = new BinaryWriter(File.Open(_filePath_loop_pm, FileMode.Create)))
						{
						// The pm file is this fixed header line followed by one line per block:
						// non-empty fields as "key,value" joined by a single zero byte and ended
						// by CRLF, e.g. fields {1:"A", 2:"", 5:"B"} give "1,A" 0x00 "5,B" CRLF.
						String sHeader = "VDE0MT5,2.01\r\n";
						Byte[] bHeader = asciiEncoding.GetBytes(sHeader);
						bWriter.Write(bHeader);
						Byte[] bSepZero = new Byte[1];
						Byte[] bSepCRLF = new Byte[2];
						bSepCRLF[0] = 0x0d;
						bSepCRLF[1] = 0x0a;

						// Example: start 3 and end 40 limit this pass to blocks 3 to 12; the for
						// loop leaves idxBlkStart at 13, which is later published as the next
						// start.
						Int32 ixLargestWritablePMblock = idxBlkEnd;
						// at most 10 blocks per pass
						if (ixLargestWritablePMblock - idxBlkStart > 10)
							ixLargestWritablePMblock = idxBlkStart + 10;
						Dictionary<Int32, String> fields;
						fields = new Dictionary<int, string>();
						for ( ; idxBlkStart < ixLargestWritablePMblock; idxBlkStart++)
							{
							fields.Clear();
							// The SQL connection is shared with other threads; waiting more than
							// 300 ms counts as an error, and the lock is released before each
							// break so it is never left held.
							if (Monitor.TryEnter(ThreadMEM_SQL_Locker, 300))
								{
								if (!makeFieldsFromSQL(ThreadMEM_SQL_Connection, /*blockIdx*/ idxBlkStart, /*toFields*/ fields))
									{
									dumpWrite("ThreadMEM_Fun ERR making fields from SQL");
									Monitor.Exit(ThreadMEM_SQL_Locker);
									fError = true;
									break;
									}
								Monitor.Exit(ThreadMEM_SQL_Locker);
								}
							else
								{
								dumpWrite("ThreadMEM_Fun ERR getting in for SQL");
								fError = true;
								break;
								}
							// A block whose fields are all empty writes nothing, not even CRLF.
							bool fGotSomething = false;
							foreach (KeyValuePair<Int32, String> kvp in fields)
								{
								if (kvp.Value.Length > 0)
									{
									if (fGotSomething)
										bWriter.Write(bSepZero);
									String sss = String.Format("{0},{1}", kvp.Key, kvp.Value);
									bWriter.Write(coder.GetBytes(sss));
									fGotSomething = true;
									}
								}
							if (fGotSomething)
								bWriter.Write(bSepCRLF);
							}
						bWriter.Flush();
						bWriter.Close();
						}
					}
				catch (Exception ex)	// decoding or read/write-error?
					{
					dumpWrite("ThreadMEM_Fun ERR writing file <" + _filePath_loop_pm + "> ex: " + ex.Message);
					fError = true;
					}


				if (!fError)
					{	// call PCDOCWDR does recalc and logtxt-file reformatting
					dumpWrite("ThreadMEM_Fun calling PCDOCWDR to make mem-contents-file for sending <" + _filePath_loop_tmp + ">");
					// modeSend true means codes that would mean "no data" when reading count as
					// errors here.
					if (Call_PCDOCWDR_FUN(path_RunPCDOCWDR, _filePath_loop_ini, filePath_DUMP_forLoop, true/*modeSend*/) < 0)
						{
						dumpWrite("ThreadMEM_Fun ERR in PCDOCWDR");
						fError = true;
						}
					}

				// SEND mem
				try {
					// The converter output is a sequence of records, each a 2-byte little-endian
					// length followed by that many bytes; if fError is already set the record loop
					// does not run.
					BinaryReader tmpInfo = new BinaryReader(File.Open(_filePath_loop_tmp, FileMode.Open));
					try
						{
						Int64 rlen = tmpInfo.BaseStream.Length;
						// Fewer than 3 bytes cannot hold a length plus at least one data byte.
						if (rlen < 3)
							{
							dumpWrite("ThreadMEM_Fun ERR file too short");
							fError = true;
							}
						Int64 rr = 0;
						while (!fError && rr < rlen) 
							{
							Byte[] lenByte = tmpInfo.ReadBytes(2);
							if (lenByte == null || lenByte.Length != 2 || (lenByte[0] == 0 && lenByte[1] == 0))
								{
								dumpWrite("ThreadMEM_Fun ERR wrong length-byte for a block");
								fError = true;
								break;
								}
							// Example: length bytes 0x2C, 0x01 give 44 + 1*256 = 300 bytes; a zero
							// length was rejected just above.
							UInt32 iLenNBytes = (UInt32)lenByte[0] + (UInt32)lenByte[1] * 256;
							Byte[] aBuf = tmpInfo.ReadBytes((int)iLenNBytes);
							// rr tracks the position so the loop stops exactly at the stream
							// length.
							rr += 2 + iLenNBytes;
							if (aBuf == null || aBuf.Length != iLenNBytes)
								{
								dumpWrite("ThreadMEM_Fun ERR can't read the block");
								fError = true;
								break;
								}
							// Counts records sent or appended, not SQL blocks, so it can differ
							// from the number of blocks covered.
							nBlocksWritten++;

							if (ThreadMEM_LOG_MEM_Mode == ThreadMEM_LOG_MEM_Modes.WRITING_MES)
								{		// on MES: append to the mes-file
								// Each record is appended to the MES file and the device is
								// skipped for it.
								using (BinaryWriter mesWriter = new BinaryWriter(File.Open(ThreadMEM_LOG_MEM_MesFile, FileMode.Append)))
									{
									mesWriter.Write(aBuf);
									mesWriter.Close();
									}
								continue;
								}

							// write to device
							if (DoDevCmd("MEW", aBuf) < 0)
								{
								dumpWrite("ThreadMEM_Fun ERR failed sending cmd MEW");
								fError = true;
								break;
								}
							}

						tmpInfo.Close();
						}
					finally
						{
						// Disposes the reader even when a read throws, so the temp file can be
						// deleted next.
						if (tmpInfo != null)
							tmpInfo.Dispose();
						}
					}
				catch (Exception ex)		// convert type / read/write-error
					{
					dumpWrite("ThreadMEM_Fun ERR in sending mem ex=" + ex.Message);
					fError = true;
					}

				// Temp files are removed whether or not the pass failed.
				try { File.Delete(_filePath_loop_pm); } catch ( Exception )  {}		// only one of possibly a couple of files in a block
				try { File.Delete(_filePath_loop_tmp); } catch ( Exception) {}		// only one of possibly a couple of files in a block

				if (fError)
					{
					setThreadMEM_mResult(MeasurementValueState.MVAL_MeasuringError);
					break;
					}
				// idxBlkStart already points past the last block sent, so the next pass resumes
				// there.
				setThreadMEM_mResult(idxBlkStart, idxBlkEnd, nBlocksWritten);
				}
			else
				{		// reading from device, file or log
				dumpWrite("ThreadMEM_Fun reading block " + idxBlkStart.ToString());

				Int32 blkLen;
				// One block record is built here as "MEM", one byte, data and CRLF, then copied
				// into bufTxtLog.
				Byte[] bufdata = new Byte[2000];

				blkLen = 0;
				if (ThreadMEM_LOG_MEM_Mode == ThreadMEM_LOG_MEM_Modes.READING_DEV)
					{
					if (isLastDevice1ST())
						{
                        // The block index is split into three base-255 digits, low first: 70000
                        // gives 130, 19, 1, since 130 + 19*255 + 1*65025 = 70000.
                        Byte[] cmdParam = new Byte[3];
                        cmdParam[0] = (Byte)(idxBlkStart % 255);
                        cmdParam[1] = (Byte)((idxBlkStart / 255) % 255);
                        cmdParam[2] = (Byte)((idxBlkStart / (255 * 255)) % 255);
                        if (DoDevCmdNoRead("MEM", cmdParam) < 0)
                            {
							dumpWrite("ThreadMEM_Fun ERR failed sending cmd MEM");
							setThreadMEM_mResult(MeasurementValueState.MVAL_MeasuringError);
							break;
                            }
						// The reply must start with "MEM" and supply 4 bytes; the fourth stays at
						// offset 3 unchecked.
						Int32 ibufi = readDevBytesCRLF(ref bufdata, 0, /*max*/ 3 + 1, /*sec*/1000, false);		// reading the MEM header
						if (ibufi < 4 || bufdata[0] != 'M' || bufdata[1] != 'E' || bufdata[2] != 'M')
							{
							dumpWrite("ThreadMEM_Fun ERR reading cmd MEM hdr");
							setThreadMEM_mResult(MeasurementValueState.MVAL_MeasuringError);
							break;
							}
						// reading the first 200 data bytes plus length
						bool fSkip = false;
						// Reads 204 more bytes to offset 4. A short read is accepted only in two
						// forms treated as deleted blocks: 5 bytes with FF CR LF at offsets 6 to
						// 8, or 6 bytes of FF FF FF FF CR LF at offsets 4 to 9.
						int cntToRead = (3 + 1 + 200);
						int cntRead = readDevBytesCRLF(ref bufdata, 3 + 1, /*max*/ cntToRead, /*sec*/ 1000, false);
						if (cntRead < cntToRead)
                            {
                            if (cntRead == 5 && bufdata[6] == 0xff && bufdata[7] == 0x0D && bufdata[8] == 0x0A)
                                {
							    dumpWrite("ThreadMEM_Fun skipping deleted block V V FF 0D 0A");
                                fSkip = true;
                                }
                            else
                            if (cntRead == 6 && bufdata[4] == 0xff && bufdata[5] == 0xff && bufdata[6] == 0xff && bufdata[7] == 0xff && bufdata[8] == 0x0D && bufdata[9] == 0x0A)
                                {
							    dumpWrite("ThreadMEM_Fun skipping deleted block FF FF FF FF 0D 0A");
                                fSkip = true;
                                }
							else
							    {
							    dumpWrite("ThreadMEM_Fun ERR reading MEM beg part");
							    setThreadMEM_mResult(MeasurementValueState.MVAL_MeasuringError);
							    break;
							    }
						    }
						Int32 allLen = 0;
						if (!fSkip)
						    {
						    // 65535 marks a block that was not measured. With ReadNotMeasured, the
						    // trailing 2 bytes are read after the 208 already held and the record
						    // is kept with length 4 + 204 + 2 = 210; otherwise they are read into
						    // offset 0 and discarded, leaving blkLen 0.
						    allLen = DecodeWord(bufdata, 6);
						    if (allLen == 65535)
							    {
							    if (ThreadMEM_LOG_MEM_ReadNotMeasured) {
									dumpWrite("ThreadMEM_Fun found block not measured & marked with FFFF - no more reading except CRLF");
									if (readDevBytesCRLF(ref bufdata, 3 + 1 + cntToRead, /*max*/ 2, /*sec*/ 100, false) != 2)
										{
										dumpWrite("ThreadMEM_Fun ERR reading MEM deleted block");
										setThreadMEM_mResult(MeasurementValueState.MVAL_MeasuringError);
										break;
										}
									blkLen = (3 + 1 + cntToRead + 2);		// header, data and CRLF
									} else {
									dumpWrite("ThreadMEM_Fun skipping block not measured & marked with FFFF - no more reading except CRLF");
									if (readDevBytesCRLF(ref bufdata, 0, 2, /*sec*/ 100, false) != 2)
										{
										dumpWrite("ThreadMEM_Fun ERR reading MEM deleted block");
										setThreadMEM_mResult(MeasurementValueState.MVAL_MeasuringError);
										break;
										}
										}
								fSkip = true;
							    }
						    else
						    if (allLen <= 3 + 1 + 200)
							    {
							    dumpWrite("ThreadMEM_Fun ERR reading MEM wrong allLen");
							    setThreadMEM_mResult(MeasurementValueState.MVAL_MeasuringError);
							    break;
							    }
						    }

						if (!fSkip)
						    {
						    const Int32 lengthLenBytes = 2;
						    const Int32 crlfLenBytes = 2;
						    // Example: allLen 300 gives recLen 306; 102 more bytes are read to
						    // offset 208, CR LF must sit at offsets 308 and 309, and blkLen
						    // becomes 310.
						    Int32 recLen = allLen + lengthLenBytes + crlfLenBytes + 2;

						    Int32 remainToRead = recLen - cntToRead;		// the first data bytes are already in the buffer
						    if (readDevBytesCRLF(ref bufdata, 3 + 1 + cntToRead, remainToRead, /*sec*/ 1000, false) != remainToRead)
							    {
							    dumpWrite("ThreadMEM_Fun ERR reading MEM complete block");
							    setThreadMEM_mResult(MeasurementValueState.MVAL_MeasuringError);
							    break;
							    }
							if (bufdata[3 + 1 + recLen - 2] != 0x0d
								|| bufdata[3 + 1 + recLen - 1] != 0x0a)
								{
								dumpWrite("ThreadMEM_Fun ERR reading MEM missing CRLF");
								setThreadMEM_mResult(MeasurementValueState.MVAL_MeasuringError);
								break;
								}
							blkLen = 3 + 1 + recLen;
							}
						}
					else
						{
						Byte[] bufn = new Byte[300];

						// Other devices take an ASCII command with a 4-digit zero-padded index,
						// e.g. block 7 gives "MEM0007".
						String scmd = String.Format("MEM{0:D4}", idxBlkStart);
						Int32 szMemRecord = DoDevCmd(scmd, ref bufn, bufn.Length);
						// Capping the reply at 253 keeps the length byte, reply length plus 2,
						// within 255.
						if (szMemRecord <= 0 || szMemRecord > 253)
							{
							dumpWrite("ThreadMEM_Fun ERR failed sending cmd MEM");
							setThreadMEM_mResult(MeasurementValueState.MVAL_MeasuringError);
							break;
							}

						ASCIIEncoding asciiEncoding = new System.Text.ASCIIEncoding();
						Byte[] bm = asciiEncoding.GetBytes("MEM");
						Buffer.BlockCopy(bm, 0, bufdata, 0, 3);
						// Example: a 100-byte reply stores 102 here and gives blkLen 106 after CR
						// LF.
						bufdata[3] = (Byte)(szMemRecord + 2);
						Buffer.BlockCopy(bufn, 0, bufdata, 4, szMemRecord);
						bufdata[4 + szMemRecord] = 0x0d;
						bufdata[4 + szMemRecord + 1] = 0x0a;
						blkLen = 4 + szMemRecord + 2;
						}

					}
				else
					{
					// ThreadMEM_LOG_MEM_Pos holds start offsets into ThreadMEM_LOG_MEM_Buf, so
					// block i spans Pos[i] to Pos[i+1] and an entry for idxBlkStart+1 must exist;
					// Pos[0] also ends the log header. Blocks longer than bufdata are cut to 2000
					// bytes.
					Int32 ixp = ThreadMEM_LOG_MEM_Pos[idxBlkStart];
					Int32 ixn = ThreadMEM_LOG_MEM_Pos[idxBlkStart + 1];
					dumpWrite("ThreadMEM_Fun mem blk: " + ixp.ToString() + " to " + ixn.ToString());

					blkLen = ixn - ixp;
					if (blkLen > bufdata.Length)
						blkLen = bufdata.Length;
					Buffer.BlockCopy(ThreadMEM_LOG_MEM_Buf, ThreadMEM_LOG_MEM_Pos[idxBlkStart], bufdata, 0, blkLen);
					}

				if (blkLen > 0)
					{
					// The buffer grows to exactly the needed size and is never shrunk; iHeaderLog
					// counts only blocks that added bytes, so skipped blocks do not count.
					if (bufTxtLog == null)
						{
						iUsedLog = 0;
						bufTxtLog = new Byte[blkLen];
						iAllocatedLog = blkLen;
						}
					if (iAllocatedLog < iUsedLog + blkLen)
						{
						Array.Resize(ref bufTxtLog, iUsedLog + blkLen);
						iAllocatedLog = iUsedLog + blkLen;
						}
					Buffer.BlockCopy(bufdata, 0, bufTxtLog, iUsedLog, blkLen);
					iUsedLog += blkLen;
					iHeaderLog++;
					}

				// make (device/file) measure-file
				if (((iHeaderLog + 1) % 10) == 0 || idxBlkStart + 1 >= idxBlkEnd)
				    {
				    if (bufTxtLog != null)
					    {
					    dumpWrite("ThreadMEM_Fun writing <" + _filePath_loop_tmp + "> at blk=" + idxBlkStart.ToString());

					    // write ini-file
					    try
						    {
						    // Read direction: the tmp file is the input and the pm file the
						    // output; RUN_MODE 7 keeps not-measured blocks, 1 drops them.
						    using (StreamWriter sWriter = new StreamWriter(_filePath_loop_ini, false, System.Text.Encoding.Default))
							    {
							    sWriter.Write("[RunPCDOCWDR]\r\n");
							    sWriter.Write("INPUT_FILE = " + _filePath_loop_tmp + "\r\n");
							    sWriter.Write("OUTPUT_FILE = " + _filePath_loop_pm + "\r\n");
							    sWriter.Write("DLL_FILE = " + _filePath_pcdocwdr + "\r\n");
							    if (ThreadMEM_LOG_MEM_ReadNotMeasured)
								    sWriter.Write("RUN_MODE = " + 7 + "\r\n");		// with not measured
							    else
								    sWriter.Write("RUN_MODE = " + 1 + "\r\n");		// normal - no not measured
							    sWriter.Write("DUMP_FILE = " + filePath_DUMP_forLoop + "\r\n");
							    sWriter.Flush();
							    sWriter.Close();
							    }
						    }
					    catch (Exception ex)		// for read/write-error
						    {
						    dumpWrite("ThreadMEM_Fun ERR writing file <" + _filePath_loop_ini + "> ex: " + ex.Message);
						    setThreadMEM_mResult(MeasurementValueState.MVAL_MeasuringError);
						    ThreadMEM_Thread = null;
						    return;
						    }

					    // write log-file
					    try
						    {
						    // The tmp file gets a header line and then the batch: device reads use
						    // the device IDN through FixS3nIdn, log reads copy the log's own
						    // header bytes up to Pos[0], and other modes write no header.
						    int ixbufTxtLog = iUsedLog;
						    using (BinaryWriter bWriter = new BinaryWriter(File.Open(_filePath_loop_tmp, FileMode.Create)))
							    {
							    String sHead;
							    if (ThreadMEM_LOG_MEM_Mode == ThreadMEM_LOG_MEM_Modes.READING_DEV)
								    sHead = FixS3nIdn(LastDeviceIDN) + "\r\n";
							    else if (ThreadMEM_LOG_MEM_Mode == ThreadMEM_LOG_MEM_Modes.READING_LOG)
								    sHead = System.Text.Encoding.ASCII.GetString(ThreadMEM_LOG_MEM_Buf, 0, ThreadMEM_LOG_MEM_Pos[0]);		// header of the log
							    else
								    sHead = String.Empty;
							    if (sHead != String.Empty)
								    {
								    Byte[] bidn = new System.Text.ASCIIEncoding().GetBytes(sHead);
								    bWriter.Write(bidn);
								    }
							    bWriter.Write(bufTxtLog, 0, ixbufTxtLog);
							    bWriter.Flush();
							    bWriter.Close();
							    }

						    // Device reads also collect raw memory in mem.log; the first flush of
						    // a run deletes any old file and writes the IDN line, and
						    // fHeaderLogDone prevents repeating both.
						    if (ThreadMEM_LOG_MEM_Mode == ThreadMEM_LOG_MEM_Modes.READING_DEV)
							    {
							    // all memory from device -> mem.log file, cleared at the first block
							    if (!fHeaderLogDone && File.Exists(filePath_MEMLOG))
							        {
								    try { File.Delete(filePath_MEMLOG); }
								    catch (Exception ex)		// could not delete!
									    {
									    dumpWrite("ThreadMEM_Fun ERR cannot write to <" + filePath_MEMLOG + "> ex: " + ex.Message);
									    setThreadMEM_mResult(MeasurementValueState.MVAL_MeasuringError);
									    break;
									    }
							        }

							    using (BinaryWriter bWriter = new BinaryWriter(File.Open(filePath_MEMLOG, FileMode.Append)))
								    {
								    if (!fHeaderLogDone)
									    {
									    String sphead = FixS3nIdn(LastDeviceIDN) + "\r\n";
									    Byte[] bheader = new System.Text.ASCIIEncoding().GetBytes(sphead);
									    bWriter.Write(bheader);
									    fHeaderLogDone = true;
								        }
								    bWriter.Write(bufTxtLog, 0, iUsedLog);

								    bWriter.Flush();
								    bWriter.Close();
								    }
							    }

						    // Resetting the counts keeps the allocated buffer, so the next batch
						    // overwrites it from offset 0.
						    iUsedLog = 0;
						    iHeaderLog = 0;
						    }
					    catch (Exception ex)
						    {
						    dumpWrite("ThreadMEM_Fun ERR writing file <" + _filePath_loop_tmp + "> ex: " + ex.Message);
						    setThreadMEM_mResult(MeasurementValueState.MVAL_MeasuringError);
						    break;
						    }

					    // call PCDOCWDR
					    dumpWrite("ThreadMEM_Fun calling PCDOCWDR to make imported <" + _filePath_loop_pm + ">");	
					    Int32 ires;
					    // In read mode the call returns 0 for no data, 1 for success and -1 for
					    // failure.
					    if ((ires = Call_PCDOCWDR_FUN(path_RunPCDOCWDR, _filePath_loop_ini, filePath_DUMP_forLoop, false/*modeSend*/)) < 0)
						    {
						    dumpWrite("ThreadMEM_Fun ERR in PCDOCWDR");
						    setThreadMEM_mResult(MeasurementValueState.MVAL_MeasuringError);
						    break;
						    }
					    try { File.Delete(_filePath_loop_tmp); } catch ( Exception) {}		// only one of possibly a couple of files in a block
					    Int32 nResult;
					    // With no data the SQL import is skipped and nothing is added to the
					    // count.
					    if (ires == 0)
						    nResult = 0;	// no data
					    else
						    {
						    // The import runs under the shared SQL lock and adds the number of
						    // imported items to nBlocksWritten.
						    if (Monitor.TryEnter(ThreadMEM_SQL_Locker, 300))
							    {
							    nResult = SQL_ImportPM(ThreadMEM_SQL_Connection, _filePath_loop_pm, ThreadMEM_LOG_MEM_ReadNotMeasured);
							    if (nResult < 0)
								    {
								    dumpWrite("ThreadMEM_Fun ERR adding data to SQL");
								    Monitor.Exit(ThreadMEM_SQL_Locker);
								    setThreadMEM_mResult(MeasurementValueState.MVAL_MeasuringError);
								    break;
								    }
							    nBlocksWritten += nResult;
							    Monitor.Exit(ThreadMEM_SQL_Locker);
                                }
							else
								{
								dumpWrite("ThreadMEM_Fun ERR getting in for SQL");
								setThreadMEM_mResult(MeasurementValueState.MVAL_MeasuringError);
								break;
								}
						    }
					    try { File.Delete(_filePath_loop_pm); } catch ( Exception ) {}
					    if (nResult < 0)
						    break;
					    }
				    // After the last block, not-measured records are added; that result replaces
				    // the running count instead of adding to it.
				    if (ThreadMEM_LOG_MEM_ReadNotMeasured
					    && idxBlkStart + 1 >= idxBlkEnd)
					    {	// add not measured records
					    Int32 nResult2;
					    if ((nResult2 = SQL_AddNotMeasuredRecords(ThreadMEM_SQL_Connection)) < 0)
						    {
						    dumpWrite("ThreadMEM_Fun ERR adding not measured data to SQL");
						    setThreadMEM_mResult(MeasurementValueState.MVAL_MeasuringError);
						    break;
						    }
					    nBlocksWritten = nResult2;
					    }
				    }	// flush file interval

			// Reading handles one block per pass, so only start+1 is published.
			setThreadMEM_mResult(idxBlkStart + 1, idxBlkEnd, nBlocksWritten);
			}	// reading mem
			}
		catch (Exception ex)
			{
			// Any unexpected exception in a pass ends the loop with a measuring error.
			dumpWrite("ThreadMEM_Fun loop err Exception: " + ex.Message);
			setThreadMEM_mResult(MeasurementValueState.MVAL_MeasuringError);
			break;
			}

		}	// while !fullstop

	ThreadMEM_Thread = null;
}

/// <summary>
/// Runs the converter with the ini path as its argument and waits for it without a timeout; a
/// negative exit code or a start failure returns -1. Otherwise the converter dump is merged into
/// the main dump, and the exit code is mapped through PCDOCWDR_EXTRACT_ERR: 0 returns 1, codes 14
/// or 11 return 0 when not sending, and anything else returns -1.
/// </summary>
private Int32 Call_PCDOCWDR_FUN(String sRunPCDOCWDR, String sTmpINI, String tmpDumpFileName, bool modeSend)
{
	// Removing a stale dump first ensures that what is appended later comes from this run only.
	try { File.Delete(tmpDumpFileName); } catch (Exception) { }

	Int32 result = 0;

	// start .exe
	try	
		{
		ProcessStartInfo procInfo = new ProcessStartInfo(sRunPCDOCWDR);
		procInfo.Arguments = sTmpINI;
		using (Process proc = Process.Start(procInfo))
			{
			proc.WaitForExit();
			result = proc.ExitCode;
			}

		if (result < 0)
		    {
		    dumpWrite("Call_PCDOCWDR_FUN ERR DLL returned " + result);
		    return -1;
		    }
		}
	catch (Exception ex)		// for read/write-error
		{
		dumpWrite("Call_PCDOCWDR_FUN ERR run DLL ex: " + ex.Message);
		return -1;
		}


	//*** copy dump ... and erase tmp
	if (File.Exists(tmpDumpFileName))
		{
		dumpAppend(tmpDumpFileName);
		try { File.Delete(tmpDumpFileName); } catch (Exception) {}
		}


	//*** analyse result
	result = PCDOCWDR_EXTRACT_ERR(result);

	if (!modeSend && (result == 14 || result == 11))
	    {
	    dumpWrite("Call_PCDOCWDR_FUN no data in READ_S3N_FROMFILE (res=" + result + ")");
	    return 0;
	    }

	if (result == 0)
	    {
		dumpWrite("Call_PCDOCWDR_FUN OK");
		return 1;
	    }
    dumpWrite("Call_PCDOCWDR_FUN ERR = " + result);
	return -1;
}

        #endregion

        public MeasurementValueState DirectCOM_Open(Int32 iPort)
        {
			dumpWrite(String.Format(">>> DirectCOM_Open COM{0}", iPort));
			// InitializeCommunication returns null on failure, with details in LastErrStr, or an
			// empty string when no device answered; both are reported as communication errors.
			String idn = InitializeCommunication(iPort);

			if (idn == null)
			{
				dumpWrite("<<< DirectCOM_Open ERR: " + LastErrStr);
				return MeasurementValueState.MVAL_CommunicationError;
			}
			if (idn == String.Empty)
			{
				dumpWrite("<<< DirectCOM_Open ERR - dev not found");
				return MeasurementValueState.MVAL_CommunicationError;
			}
			dumpWrite("<<< DirectCOM_Open OK: " + idn);

			return MeasurementValueState.MVAL_OK;
        }
        public void DirectCOM_Close()
        {
			dumpWrite(">>> DirectCOM_Close");
			CloseCommunication();
			dumpWrite("<<< DirectCOM_Close OK");
        }

        public Byte[] DirectCOM_Read(Int32 nToRead)
        {
			String s;
			s = String.Format(">>> DirectCOM_Read({0})", nToRead);

			try
				{
				// A negative nToRead throws here and ends in the catch, returning null; a short
				// read returns an empty array instead.
				Byte[] b = new Byte[nToRead];
			
                if (readDevBytesCRLF(ref b, 0, nToRead, 100, false) != nToRead)
                    b = new Byte[0];
			
			
				// Logging is throttled by DirectCOM_Read_dumpStatus: bit 0x01 marks that an empty
				// read was logged and bit 0x02 a non-empty one, so repeated polling logs at most
				// two reads between writes.
				bool fDump = false;
                if (b.Length == 0)
                    {
                    if ((DirectCOM_Read_dumpStatus & 0x01) == 0)
                        {
                        DirectCOM_Read_dumpStatus |= 0x01;
                        fDump = true;
                        }
                    }
                else
                    {
                    if ((DirectCOM_Read_dumpStatus & 0x02) == 0)
                        {
                        DirectCOM_Read_dumpStatus |= 0x02;
                        fDump = true;
                        }
                    }
                if (fDump)
                    {
					dumpWrite(s);
					dumpWrite(String.Format("<<< DirectCOM_Read = {0}", b.Length));
                    }

				return b;
				}
			catch (Exception)
				{
				dumpWrite(s);
				dumpWrite("<<< DirectCOM_Read ERR: " + LastErrStr);
				return null;
				}
		}
        public MeasurementValueState DirectCOM_Write(Byte[] bBuf)
        {
			// Clearing the bits lets the reads that answer this write be logged again.
			DirectCOM_Read_dumpStatus = 0;
			dumpWrite(String.Format(">>> DirectCOM_Write({0})", bBuf.Length));
			if (bBuf.Length <= 0)
				{
				dumpWrite("<<< DirectCOM_Write err internal len=0");
				return MeasurementValueState.MVAL_Error;
				}

			try
				{
				writeDev(bBuf);
                dumpWrite("<<< DirectCOM_Write OK");
                return MeasurementValueState.MVAL_OK;
				}
			catch (Exception)
				{
				dumpWrite("<<< DirectCOM_Write err: " + LastErrStr);
                return MeasurementValueState.MVAL_CommunicationError;
				}
        }

        #region Dump-File

		public void DumpWriteStr(String s)
			{
			dumpWrite(s);
			}
        public void dumpWrite(String s)
        {
            dumpWrite(s, /*addTime*/ true, /*addCRLF*/ true);
        }
        public void dumpWrite(String sTxt, Boolean addTime, Boolean addCRLF)
        {
			// DumpLocker serialises callers, and an empty DumpFileName turns logging off.
			lock (DumpLocker)
				{
				if (DumpFileName != string.Empty)
					{
					DateTime t1 = DateTimeMsNow();
					// Prefix is the culture's long time string, a dot and three-digit
					// milliseconds.
					String ss = String.Format("{0}.{1} ", t1.ToLongTimeString(), (t1.Millisecond % 1000).ToString("d3"));

					try
						{
						if (DumpBuffering)
							{
							String sd;
							if (addTime)
								sd = ss;
							else
								sd = "";
							sd += sTxt;
							if (addCRLF)
								sd += "\r\n";
							// When buffering, a line is cut to 1000 characters and the buffer is
							// flushed through dumpWriteBuff_ before it would pass DumpFileBuffMax;
							// the check compares the buffered byte count with the line's character
							// count.
							if (sd.Length > /* to limit bad coded strings */ 1000)
								sd = sd.Substring(0, 1000);
							if (sd.Length <= 0)
								return;		// nothing to do
							if (DumpFileBuff.Count + sd.Length > DumpFileBuffMax)
								dumpWriteBuff_();
							Byte[] b = System.Text.Encoding.Default.GetBytes(sd);
							DumpFileBuff.AddRange(b);
							}
						else
							{
							// Unbuffered mode opens, appends and closes the dump file for every
							// line.
							using (StreamWriter sWriter = new StreamWriter(DumpFileName, true, System.Text.Encoding.Default))
								{
								if (addTime)
									sWriter.Write(ss);
								sWriter.Write(sTxt);
								if (addCRLF)
									sWriter.Write("\r\n");
								sWriter.Flush();
								sWriter.Close();
								}
							}
						}
					catch (Exception ex)
						{
						// Only the first failure is recorded, with the line itself when it was not
						// already buffered; afterwards buffering stays on, so later lines go to
						// memory rather than to the failing file.
						if (!DumpFileBuffErr)
							{
							String l = "";
							if (!DumpBuffering || !DumpBufferingEnabled)
								{
								if (addTime)
									l += ss;
								l += sTxt;
								if (addCRLF)
									l += "\r\n";
								}
							l += String.Format("\r\n--- DUMP ERR ----\r\n{0}\r\n", ex.Message);
							Byte[] b = System.Text.Encoding.UTF8.GetBytes(l);
							DumpFileBuff.AddRange(b);
							}
						DumpBuffering = DumpBufferingEnabled = true;
						DumpFileBuffErr = true;
						}
					}
				}
        }
        #endregion

		#region path finding

        private void CutPathBackslash(ref String sPath)
        {
            // Removes one trailing backslash, e.g. "C:\Data\" gives "C:\Data"; a single "\" is
            // left as it is.
            if (sPath.Length > 1
                && sPath.Substring(sPath.Length - 1, 1) == "\\")
                sPath = sPath.Substring(0, sPath.Length - 1);
        }
        /// <summary>
        /// Resolves ".\x" against sCurPath by dropping the dot, "..\x" by joining and normalising,
        /// and "{Name}rest" through the Environment.SpecialFolder member called Name; any other
        /// text is used as given. An empty input returns empty, and the result loses one trailing
        /// backslash.
        /// </summary>
        private String GetSpecPath(String sCurPath, String sPath) {
            String sSpecPath = String.Empty;
            if (sPath != String.Empty) {
                if (sPath.Length >= 2 && sPath.Substring(0, 2) == ".\\")
                    {
                    sSpecPath = sCurPath + sPath.Substring(1); // without dot
                    }
                else if (sPath.Length >= 3 && sPath.Substring(0, 3) == "..\\") {
                    sSpecPath = Path.GetFullPath(new System.Uri(sCurPath + "\\" + sPath).LocalPath);
                }
                else if (sPath.Substring(0, 1) == "{") {
                    sPath = sPath.Substring(1);
                    String[] ss = sPath.Split(new Char[] { '}' });
                    // Exactly one '}' is required; otherwise, or when no member name matches, the
                    // result stays empty.
                    if (ss.Length == 2) {
                        Type tp = typeof(System.Environment.SpecialFolder);
                        FieldInfo[] fi = tp.GetFields(BindingFlags.Static | BindingFlags.Public);
                        foreach (FieldInfo fif in fi) {
                            if (ss[0].CompareTo(fif.Name) == 0) {
                                // The argument is ignored for static fields, so this returns the
                                // enum value of the matched member.
                                Environment.SpecialFolder sef = (System.Environment.SpecialFolder)fif.GetValue(fif);
                                sSpecPath = Environment.GetFolderPath(sef);		// e.g. ApplicationData points to AppData/Roaming !
                                CutPathBackslash(ref sSpecPath);
                                String spp = ss[1];
                                if (spp != string.Empty)
                                    {
                                    // Example: "{ApplicationData}Foo" and "{ApplicationData}\Foo"
                                    // both give the folder path plus "\Foo".
                                    if (spp.Substring(0, 1) != "\\")
                                        sSpecPath += "\\";
                                    sSpecPath += ss[1];
                                    }
                                break;
                                }
                            }
                        }
                    }
                else
                    sSpecPath = sPath;

                CutPathBackslash(ref sSpecPath);
                }

            return sSpecPath;
            }

        /// <summary>
        /// Opens AdminConfFileName in adminConfPath resolved against ApplicationDataPath and takes
        /// its 22nd line (counting from 1) as the real configuration path, resolved the same way.
        /// It returns that path only when it names an existing directory; a missing file, fewer
        /// than 22 lines or a read error give an empty string.
        /// </summary>
        private String GetPathAdminConf(String adminConfPath)
        {
			// first path to look for the admin.conf file
            String sCfgPath = GetSpecPath(ApplicationDataPath, adminConfPath);

            try
                {
				int iLineNr = 1;
                using (TextReader tr = new StreamReader(Path.Combine(sCfgPath, AdminConfFileName)))
                    {
                    String line = String.Empty;
                    while ((line = tr.ReadLine()) != null)
                        {
                        if (iLineNr == 22)
                            {
                            sCfgPath = line;
                            CutPathBackslash(ref sCfgPath);
                            sCfgPath = GetSpecPath(ApplicationDataPath, sCfgPath);
                            if (sCfgPath == String.Empty || !Directory.Exists(sCfgPath))
                                {
                                return String.Empty;
                                }
							return sCfgPath;
							}
                        iLineNr++;
                        }
                    tr.Close();
                    }
                }
            catch (Exception)
                {
				}

			return String.Empty;
			}
		#endregion
    }
}
