/*
 * Copies measurement-memory records between a device or a memory dump file and an SQLite database,
 * and writes database records back to a device or a .MES file. Each transfer takes two or more
 * calls. The first call, with a database name, checks preconditions, opens or creates the
 * database, counts the records and sets ThreadMEM_Initialized to 1. Later calls with an empty
 * database name start the background memory thread once and then report its progress through the
 * shared ThreadMEM result. StopMemFunction resets this shared state on every error, and a static
 * SQLiteConnection.Changed handler keeps OpenCommands in step with the commands of every
 * connection.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SQLite;
using System.IO;
using System.Threading;

#pragma warning disable 0219     // variable assigned but never used.

namespace IxraDor
{
  public partial class IxraDorClass
  {
    /// <summary>
    /// A non-empty sSqlFileName starts a new import: from the device when sInputMemFileName is
    /// empty, otherwise from that .MES or .LOG file. An empty sSqlFileName continues the import
    /// already set up, starting the thread if needed and returning its progress.
    /// </summary>
    private MeasurementResult ReadMemoryToSQL_fun(string sSqlFileName, string sInputMemFileName, bool bReadNotMeasured)
    {
      string sFun = "ReadMemoryToSQL";
      dumpWrite($">>> ReadMemoryToSQL(<{sSqlFileName}>, <{sInputMemFileName}>, bReadNotMeasured={bReadNotMeasured})");

      // Names are trimmed first, so a name made only of blanks counts as empty when choosing the
      // mode.
      sSqlFileName = sSqlFileName.Trim();
      bool bModeSQL = (sSqlFileName.Length > 0);
      sInputMemFileName = sInputMemFileName.Trim();
      bool bModeDEV = (bModeSQL && (sInputMemFileName.Length == 0));

      LastErrStr = "";

      // A false result means another guarded call is running, and no lock is held. Every return
      // below this line must call CallLockCheck(false), or later calls would fail as reentry.
      if (!CallLockCheck(true)) return new MeasurementResult(MeasurementValueState.MVAL_FunctionReentry);
      if (updateData.inReload)
      {
        LastErrStr = sFun + " err: Function blocked in reload mode !";
        dumpWrite("<<< " + LastErrStr);
        CallLockCheck(false);
        return new MeasurementResult(MeasurementValueState.MVAL_BlockedInUpdateReload);
      }

      string sErr = "";
      // Only device reads need live communication and a meter type that permits memory reading.
      // File imports skip these checks.
      if (bModeDEV)
      {
        if (!communicationInitialized)
        {
          sErr = sFun + " Err - communication not initialized";
          LastErrStr = sErr;
          dumpWrite("<<< " + sErr);
          CallLockCheck(false);
          return new MeasurementResult(MeasurementValueState.MVAL_CommunicationError);
        }
        if (isLastDeviceBSH() || isLastDeviceMEB() || isLastDevice1ST_1LT() || isLastDeviceMPT())
        {
          sErr = sFun + " Err - reading of the memory not allowed for connected meter";
          LastErrStr = sErr;
          dumpWrite("<<< " + sErr);
          CallLockCheck(false);
          return new MeasurementResult(MeasurementValueState.MVAL_NotDeviceMeasurement);
        }
      }
      // This applies in every mode, including continuation calls.
      if (IsMeasuringOn)
      {
        sErr = sFun + " Err - pending measuring forbids memory reading";
        LastErrStr = sErr;
        dumpWrite("<<< " + sErr);
        CallLockCheck(false);
        return new MeasurementResult(MeasurementValueState.MVAL_MeasuringError);
      }

      if (bModeSQL)
      {
        // A running memory thread blocks a new setup. Without this, its connection and buffers
        // would be replaced under it.
        if (ThreadMEM_Thread != null)
        {
          sErr = sFun + " Err - still in pending memory reading";
          LastErrStr = sErr;
          dumpWrite("<<< " + sErr);
          CallLockCheck(false);
          return new MeasurementResult(MeasurementValueState.MVAL_MeasuringError);
        }
        // Clears any earlier setup and closes its connection before a new one is opened. The
        // returned state stays NoValue.
        StopMemFunction(null, MeasurementValueState.MVAL_NoValue);

        // test databaze
        bool bDatabaseCreated = false;
        sErr = null;
        // The connection is opened under the same lock that StopMemFunction uses, waiting at most
        // 300 ms. On timeout nothing is opened and the call fails.
        if (Monitor.TryEnter(ThreadMEM_SQL_Locker, 300))
        {
          if (File.Exists(sSqlFileName))
          {
            // Reading not-measured records requires a fresh database, so an existing file is
            // refused and left untouched.
            if (bReadNotMeasured) sErr = "Err - the database shouldn't exist when reading not-measured records";
            if (sErr == null)
            {
              try
              {
                ThreadMEM_SQL_Connection = new SQLiteConnection(new SQLiteConnectionStringBuilder { DataSource = sSqlFileName, Version = 3 }.ConnectionString);
                ThreadMEM_SQL_Connection.Open();
              }
              catch (Exception ex)
              {
                sErr = "Err - cannot connect to the database file ex: " + ex.Message;
              }
            }
            if (sErr == null)
            {
              if (!SQL_CheckDB(ThreadMEM_SQL_Connection, sSqlFileName)) sErr = "Err - incorrect structure in the database file";
            }
          }
          else
          {
            // Marks the file as new so that every failure path from here passes its name to
            // StopMemFunction, which deletes it.
            bDatabaseCreated = true;
            try
            {
              ThreadMEM_SQL_Connection = new SQLiteConnection(new SQLiteConnectionStringBuilder { DataSource = sSqlFileName, Version = 3 }.ConnectionString);
              ThreadMEM_SQL_Connection.Open();
            }
            catch (Exception ex)
            {
              sErr = "Err - cannot create the database file ex: " + ex.Message;
            }
            if (!SQL_CreateDB(sSqlFileName)) sErr = "Err - cannot create the database file";
          }
          Monitor.Exit(ThreadMEM_SQL_Locker);
        }
        else
          sErr = "Err - cannot get in for SQL";
        if (sErr != null)
        {
          // Closes the connection and, only for a database created by this call, deletes the file.
          StopMemFunction((bDatabaseCreated ? sSqlFileName : null), MeasurementValueState.MVAL_MeasuringError);
          LastErrStr = sFun + " " + sErr;
          dumpWrite("<<< " + LastErrStr);
          CallLockCheck(false);
          return new MeasurementResult(MeasurementValueState.MVAL_MeasuringError);
        }

        // Resets the buffers and record offsets shared with the memory thread. READING_DEV is the
        // default and is replaced below for file imports.
        ThreadMEM_LOG_MEM_DataTable = null;
        ThreadMEM_LOG_MEM_Buf = null;
        ThreadMEM_LOG_MEM_Pos.Clear();
        ThreadMEM_LOG_MEM_Mode = ThreadMEM_LOG_MEM_Modes.READING_DEV;

        ThreadMEM_LOG_MEM_ReadNotMeasured = bReadNotMeasured;
        ThreadMEM_LOG_MEM_Inventory = new Dictionary<string, Dictionary<int, string>>();

        // ZJISTI SI HODNOTU MNO (POCET MAXIMALNI POCET DOSTUPNYCH ZAZNAMU V PAMETI)
        int nbl = 0;
        // nbl becomes the number of records that the thread will import.
        if (bModeDEV)
        {
          byte[] b = new byte[100];
          int sr = DoDevCmd("MNO", ref b, b.Length);
          // This meter type returns the count as three binary bytes, low byte first: {16, 39, 0}
          // gives 16 + 39*256 = 10000. Other meters return four decimal digit characters, so
          // "0512" gives 0*1000 + 5*100 + 1*10 + 2 = 512.
          if (isLastDevice1ST())
          {
            if (sr != 3) sErr = "Err - Fun MNO failed";
            else nbl = (b[0] + b[1] * 256 + b[2] * 256 * 256);
          }
          else
          {
            if (sr != 4) sErr = "Err - Fun MNO failed";
            else nbl = (byte)(b[0]-48)*1000 + (byte)(b[1]-48) * 100 + (byte)(b[2]-48) * 10 + (byte)(b[3]-48);
          }
          if (sErr == null)
          {
            dumpWrite("ThreadMEM_Fun MNO nbl=" + nbl.ToString());
            // Any count outside 0..65536 is rejected before any state is armed.
            if ((nbl<0) || (nbl > 65536)) sErr = "Err - MNO nbl ERR";
          }
          if (sErr != null)
          {
            StopMemFunction((bDatabaseCreated ? sSqlFileName : null), MeasurementValueState.MVAL_MeasuringError);
            LastErrStr = sFun + " " + sErr;
            dumpWrite("<<< " + LastErrStr);
            CallLockCheck(false);
            return new MeasurementResult(MeasurementValueState.MVAL_MeasuringError);
          }
        }
        else
        {
          // The extension, compared case-insensitively, picks the parser. Any other extension
          // fails and deletes a database created by this call.
          if (sInputMemFileName.ToUpper().EndsWith(".MES"))
            ThreadMEM_LOG_MEM_Mode = ThreadMEM_LOG_MEM_Modes.READING_MES;
          else if (sInputMemFileName.ToUpper().EndsWith(".LOG"))
            ThreadMEM_LOG_MEM_Mode = ThreadMEM_LOG_MEM_Modes.READING_LOG;
          else
          {
            StopMemFunction((bDatabaseCreated ? sSqlFileName : null), MeasurementValueState.MVAL_MeasuringError);
            LastErrStr = sFun + " Err illegal file-extension in memory data file";
            dumpWrite("<<< " + LastErrStr);
            CallLockCheck(false);
            return new MeasurementResult(MeasurementValueState.MVAL_MeasuringError);
          }
          try
          {
            using (FileStream fs = new FileStream(sInputMemFileName, FileMode.Open, FileAccess.Read))
            {
              using (var br = new BinaryReader(fs))
              {
                long llen = br.BaseStream.Length;
                // The 128,000,000-byte limit keeps the whole file in memory and keeps the (int)
                // casts below in range.
                if (llen > 128000000)
                {
                  StopMemFunction((bDatabaseCreated ? sSqlFileName : null), MeasurementValueState.MVAL_MeasuringError);
                  LastErrStr = sFun + " Err memory data file too big";
                  dumpWrite("<<< " + LastErrStr);
                  CallLockCheck(false);
                  return new MeasurementResult(MeasurementValueState.MVAL_MeasuringError);
                }
                else if (llen <= 0)
                  nbl = 0;
                else
                {
                  // The whole file is read into ThreadMEM_LOG_MEM_Buf. A short read is treated as
                  // an error.
                  ThreadMEM_LOG_MEM_Buf = br.ReadBytes((int)llen);
                  if ((ThreadMEM_LOG_MEM_Buf == null) || (ThreadMEM_LOG_MEM_Buf.Length != llen))
                  {
                    StopMemFunction((bDatabaseCreated ? sSqlFileName : null), MeasurementValueState.MVAL_MeasuringError);
                    LastErrStr = sFun + " Err cannot read memory data file";
                    dumpWrite("<<< " + LastErrStr);
                    CallLockCheck(false);
                    return new MeasurementResult(MeasurementValueState.MVAL_MeasuringError);
                  }
                  ThreadMEM_LOG_MEM_Pos.Clear();
                  // ThreadMEM_LOG_MEM_Pos ends up holding one start offset per record and then one
                  // end offset (the file length, added below), so record k lies between Pos[k] and
                  // Pos[k+1].
                  if (ThreadMEM_LOG_MEM_Mode == ThreadMEM_LOG_MEM_Modes.READING_MES)
                  {
                    nbl = 0;
                    // .MES records are fixed 512-byte blocks, and integer division ignores a
                    // partial tail in the count. For a 1300-byte file nbl is 2 and the offsets are
                    // 0, 512, 1300.
                    for (; nbl<llen/512; nbl++)
                    {
                      ThreadMEM_LOG_MEM_Pos.Add(nbl*512);
                    }
                  }
                  else
                  {
                    nbl = 0;
                    // len is the file length minus 5, so the five-byte marker test below never
                    // reads past the end of the buffer.
                    int i = 0, len = (int)llen - 5;
                    while (true)
                    {
                      // Scans forward to the next occurrence of the five-byte record marker.
                      while ((i < len) &&
                             !((ThreadMEM_LOG_MEM_Buf[i] == 13) &&
                               (ThreadMEM_LOG_MEM_Buf[i+1] == 10) &&
                               (ThreadMEM_LOG_MEM_Buf[i+2] == 77) &&
                               (ThreadMEM_LOG_MEM_Buf[i+3] == 69) &&
                               (ThreadMEM_LOG_MEM_Buf[i+4] == 77)))
                        i++;
                      // No further marker means the scan is done. A file without any marker gives
                      // nbl = 0. Bytes before the first marker do not belong to any record.
                      if (i >= len) break;
                      // A record starts two bytes into its marker. Skipping 5 bytes afterwards
                      // stops the same marker from matching twice.
                      ThreadMEM_LOG_MEM_Pos.Add(i + 2);
                      nbl++;
                      i += 5;
                    }
                  }
                  // Adds the closing boundary, only when at least one record was found.
                  if (nbl > 0) ThreadMEM_LOG_MEM_Pos.Add((int)llen);
                }
              }
            }
          }
          catch (Exception ex)
          {
            StopMemFunction((bDatabaseCreated ? sSqlFileName : null), MeasurementValueState.MVAL_MeasuringError);
            LastErrStr = sFun + " Err reading MEM file ex: " + ex.Message;
            dumpWrite("<<< " + LastErrStr);
            CallLockCheck(false);
            return new MeasurementResult(MeasurementValueState.MVAL_MeasuringError);
          }
        }
        // An empty source ends the setup with state NoValue. No thread is started, and
        // ThreadMEM_Initialized stays 0 from StopMemFunction.
        if (nbl == 0)
        {
          StopMemFunction(null, MeasurementValueState.MVAL_NoValue);
          dumpWrite("<<< " + sFun + " empty mem");
          CallLockCheck(false);
          return getThreadMEM_mResult();
        }

        // ThreadMEM_Initialized is 0 when nothing is set up, 1 when set up and waiting for a
        // continuation call, and 2 once the thread has been started.
        ThreadMEM_Initialized = 1;
        // Stores -1, the record count and 0 in the shared result. The continuation call reads the
        // count back from vMax.
        setThreadMEM_mResult(-1, nbl, 0);

        dumpWrite("<<< " + sFun + " nbl=" + nbl.ToString());
        CallLockCheck(false);
        return getThreadMEM_mResult();
      }

      MeasurementResult r = getThreadMEM_mResult();
      // A continuation call without a prior successful setup fails. It also resets any leftover
      // state.
      if (ThreadMEM_Initialized == 0)
      {
        StopMemFunction(null, MeasurementValueState.MVAL_MeasuringError);
        LastErrStr = sFun + " reading not initialized";
        dumpWrite("<<< " + LastErrStr);
        CallLockCheck(false);
        return new MeasurementResult(MeasurementValueState.MVAL_MeasuringError);
      }
      else if ((ThreadMEM_Initialized == 1) && (ThreadMEM_Thread == null))
      {
        // Only the first continuation call after setup gets here. It sets the progress to 0 of the
        // stored count and starts the thread. Later calls skip this branch and only report
        // progress.
        setThreadMEM_mResult(0, myDoubleToInt(r.vMax.vValue), 0);
        StartThreadMEM();
        ThreadMEM_Initialized = 2;
      }
      r = getThreadMEM_mResult();
      if (r.rState == MeasurementValueState.MVAL_OK)
        dumpWrite("<<< " + sFun + " imported N=" + (string)r.vMomentary + " of " + (string)r.vMax);
      else
        dumpWrite("<<< " + sFun + " ERR in importing " + r.rState);
      CallLockCheck(false);
      return getThreadMEM_mResult();
    }
    //--------------------------------------------------------------------------
    public MeasurementResult WriteMemoryFromSQL(string sSqlFileName, string sOutputMemFileName)
    {
      string sFun = "WriteMemoryFromSQL";
      dumpWrite($">>> WriteMemoryFromSQL(<{sSqlFileName}>, <{sOutputMemFileName}>)");

      sSqlFileName = sSqlFileName.Trim();
      bool bModeSQL = (sSqlFileName.Length > 0);
      sOutputMemFileName = sOutputMemFileName.Trim();
      bool bModeDEV = (bModeSQL && (sOutputMemFileName.Length == 0));

      LastErrStr = "";
      if (!CallLockCheck(true)) return new MeasurementResult(MeasurementValueState.MVAL_FunctionReentry);
      if (updateData.inReload)
      {
        LastErrStr = sFun + " err: Function blocked in reload mode !";
        dumpWrite("<<< " + LastErrStr);
        CallLockCheck(false);
        return new MeasurementResult(MeasurementValueState.MVAL_BlockedInUpdateReload);
      }

      if (IsMeasuringOn)
      {
        LastErrStr = sFun + " Err - pending measuring forbids memory writing";
        dumpWrite("<<< " + LastErrStr);
        CallLockCheck(false);
        return new MeasurementResult(MeasurementValueState.MVAL_MeasuringError);
      }

      string sErr = "";
      if (bModeSQL)
      {
        // Device export has the same communication and meter-type checks as import. File export is
        // refused unless there is no device, or the device is of the 1ST type.
        if (bModeDEV)
        {
          if (!communicationInitialized)
          {
            sErr = sFun + " Err - communication not initialized";
            LastErrStr = sErr;
            dumpWrite("<<< " + sErr);
            CallLockCheck(false);
            return new MeasurementResult(MeasurementValueState.MVAL_CommunicationError);
          }
          if (isLastDeviceBSH() || isLastDeviceMEB() || isLastDevice1ST_1LT() || isLastDeviceMPT())
          {
            sErr = sFun + " Err - writing to the memory not allowed for connected meter";
            LastErrStr = sErr;
            dumpWrite("<<< " + sErr);
            CallLockCheck(false);
            return new MeasurementResult(MeasurementValueState.MVAL_NotDeviceMeasurement);
          }
        }
        else if ((LastDeviceType != S3DEV_DEVTYPE.S3DEV_NONE) && (!isLastDevice1ST()))   // usb-memory only for NONE device and USB-1ST (MES)
        {
          {
            sErr = sFun + " Err - writing to the USB-stick is not allowed for connected meter";
            LastErrStr = sErr;
            dumpWrite("<<< " + sErr);
            CallLockCheck(false);
            return new MeasurementResult(MeasurementValueState.MVAL_NotDeviceMeasurement);
          }
        }
        // A running memory thread blocks a new export setup.
        if (ThreadMEM_Thread != null)
        {
          sErr = sFun + " Err - still in pending memory writing";
          LastErrStr = sErr;
          dumpWrite("<<< " + sErr);
          CallLockCheck(false);
          return new MeasurementResult(MeasurementValueState.MVAL_MeasuringError);
        }
        // Drops any earlier setup. Unlike import, nothing here is ever deleted, because the
        // database must already exist.
        StopMemFunction(null, MeasurementValueState.MVAL_NoValue);

        // test SQL connection
        sErr = null;
        if (Monitor.TryEnter(ThreadMEM_SQL_Locker, 300))
        {
          // Export never creates a database. A missing file is an error.
          if (!File.Exists(sSqlFileName))
          {
            sErr = "Err - database file does not exist";
          }
          else
          {
            try
            {
              ThreadMEM_SQL_Connection = new SQLiteConnection(new SQLiteConnectionStringBuilder { DataSource = sSqlFileName, Version = 3 }.ConnectionString);
              ThreadMEM_SQL_Connection.Open();
            }
            catch (Exception ex)
            {
              sErr = "Err - cannot connect to the database file ex: " + ex.Message;
            }
            if (sErr == null)
            {
              if (!SQL_CheckDB(ThreadMEM_SQL_Connection, sSqlFileName)) sErr = "Err - incorrect structure in the database file";
            }
          }
          Monitor.Exit(ThreadMEM_SQL_Locker);
        }
        else
          sErr = "Err - cannot get in for SQL";
        if (sErr != null)
        {
          StopMemFunction(null, MeasurementValueState.MVAL_MeasuringError);
          LastErrStr = sFun + " " + sErr;
          dumpWrite("<<< " + LastErrStr);
          CallLockCheck(false);
          return new MeasurementResult(MeasurementValueState.MVAL_MeasuringError);
        }
        // WRITING_DEV is the default. It is changed below when the target is a file.
        ThreadMEM_LOG_MEM_DataTable = null;
        ThreadMEM_LOG_MEM_Buf = null;
        ThreadMEM_LOG_MEM_Pos.Clear();
        ThreadMEM_LOG_MEM_Mode = ThreadMEM_LOG_MEM_Modes.WRITING_DEV;

        // A negative count means the database could not be read, and zero means there is nothing
        // to export. Both end the setup without arming the thread.
        int nbl = SQL_Read_IDNumbers(ThreadMEM_SQL_Connection);
        if (nbl < 0)
        {
          StopMemFunction(null, MeasurementValueState.MVAL_MeasuringError);
          LastErrStr = sFun + " Err - cannot read db";
          dumpWrite("<<< " + LastErrStr);
          CallLockCheck(false);
          return new MeasurementResult(MeasurementValueState.MVAL_MeasuringError);
        }
        if (nbl == 0)
        {
          StopMemFunction(null, MeasurementValueState.MVAL_NoValue);
          dumpWrite("<<< " + sFun + " empty db");
          CallLockCheck(false);
          return getThreadMEM_mResult();
        }
        if (!bModeDEV)
        {
          ThreadMEM_LOG_MEM_Mode = ThreadMEM_LOG_MEM_Modes.WRITING_MES;
          try
          {
            // Creates or truncates the output file right away. This proves it is writable and
            // leaves an empty file for the thread to fill.
            using (BinaryWriter w = new BinaryWriter(File.Open(sOutputMemFileName, FileMode.Create))) 
            {
              w.Close();
            }
          }
          catch (Exception ex)
          {
            StopMemFunction(null, MeasurementValueState.MVAL_MeasuringError);
            LastErrStr = sFun + " Err - can't create output file ex" + ex.Message;
            dumpWrite("<<< " + LastErrStr);
            CallLockCheck(false);
            // Returns the shared result, which StopMemFunction has just set to MeasuringError.
            return getThreadMEM_mResult();
          }
          // Stored for the thread, which writes to this path.
          ThreadMEM_LOG_MEM_MesFile = sOutputMemFileName;
        }
        // Same state change and progress setup as the import path, so the continuation logic below
        // works for both directions.
        ThreadMEM_Initialized = 1;
        setThreadMEM_mResult(-1, nbl, 0);

        dumpWrite("<<< " + sFun + " nbl=" + nbl.ToString());
        CallLockCheck(false);
        return getThreadMEM_mResult();
      }

      MeasurementResult r = getThreadMEM_mResult();
      if (ThreadMEM_Initialized == 0)
      {
        StopMemFunction(null, MeasurementValueState.MVAL_MeasuringError);
        LastErrStr = sFun + " writing not initialized";
        dumpWrite("<<< " + LastErrStr);
        CallLockCheck(false);
        return new MeasurementResult(MeasurementValueState.MVAL_MeasuringError);
      }
      else if ((ThreadMEM_Initialized == 1) && (ThreadMEM_Thread == null))
      {
        // Starts the export thread once, with progress 0 of the stored record count.
        setThreadMEM_mResult(0, myDoubleToInt(r.vMax.vValue), 0);
        StartThreadMEM();
        ThreadMEM_Initialized = 2;
      }
      r = getThreadMEM_mResult();
      if (r.rState == MeasurementValueState.MVAL_OK)
        dumpWrite("<<< " + sFun + " exported N=" + (string)r.vMomentary + " of " + (string)r.vMax);
      else
        dumpWrite("<<< " + sFun + " ERR in exporting " + r.rState);
      CallLockCheck(false);
      return getThreadMEM_mResult();
    }
    //--------------------------------------------------------------------------
    int myDoubleToInt(double v)
    {
      // Clamps to ±2,000,000,000 so the cast never overflows. Then it nudges the value 0.1 away
      // from zero and truncates, which undoes small floating errors: 99.95 becomes (int)100.05 =
      // 100, -2.95 becomes -3, and 4.5 becomes 4.
      if (v > +2000000000.0) return +2000000000;
      if (v < -2000000000.0) return -2000000000;
      if (v >= 0) return (int)(v + 0.1);
      else return (int)(v - 0.1);
    }
    //--------------------------------------------------------------------------
    private void StopMemFunction(string sFileNameToDelete, MeasurementValueState mState)
    {
      // The thread is stopped first, so it no longer uses the connection that is closed below. The
      // given state is stored, and ThreadMEM_Initialized returns to 0.
      StopThreadMEM();
      setThreadMEM_mResult(mState);
      ThreadMEM_Initialized = 0;
      // Closes under the SQL lock if it can be taken within 300 ms.
      if (Monitor.TryEnter(ThreadMEM_SQL_Locker, 300))
      {
        if (ThreadMEM_SQL_Connection != null)
        {
          try
          {
            ThreadMEM_SQL_Connection.Close();
          }
          catch (Exception)
          {
          }
          ThreadMEM_SQL_Connection = null;
        }
        Monitor.Exit(ThreadMEM_SQL_Locker);
      }
      else if (ThreadMEM_SQL_Connection != null)
      {
        // When the lock is not available, the connection is still closed and dropped without it,
        // so the reset always leaves no connection. Errors from Close are ignored.
        try
        {
          ThreadMEM_SQL_Connection.Close();
        }
        catch (Exception)
        {
        }
        ThreadMEM_SQL_Connection = null;
      }
      // Callers pass a name here only for a database file they created themselves. A failed delete
      // is ignored.
      if ((sFileNameToDelete != null) && (File.Exists(sFileNameToDelete)))
      {
        try
        {
          File.Delete(sFileNameToDelete);
        }
        catch (Exception)
        {
        }
      }
    }

    /// <summary>
    /// Changed is a static event raised for every SQLiteConnection in the process. Each call adds
    /// another subscription, so the handler then runs once per subscription for each event.
    /// </summary>
    private static void Initialise_SQLiteConnectionOnChanged()
    {
      SQLiteConnection.Changed += new SQLiteConnectionEventHandler(SQLiteConnectionOnChanged);
    }

    /// <summary>
    /// Keeps OpenCommands listing the SQLiteCommand objects that are created and not yet disposed,
    /// across all connections.
    /// </summary>
    private static void SQLiteConnectionOnChanged(object sender, ConnectionEventArgs connectionEventArgs)
    {
      lock (OpenCommands) // also called from the memory thread and, for connections only closed, from the finalizer thread
      {
      // NewCommand adds the command and DisposingCommand removes it. A command added twice would
      // need two removals.
      if (connectionEventArgs.EventType == SQLiteConnectionEventType.NewCommand && connectionEventArgs.Command is SQLiteCommand)
      {
        OpenCommands.Add((SQLiteCommand)connectionEventArgs.Command);
      }
      else if (connectionEventArgs.EventType == SQLiteConnectionEventType.DisposingCommand && connectionEventArgs.Command is SQLiteCommand)
      {
        OpenCommands.Remove((SQLiteCommand)connectionEventArgs.Command);
      }

      // Any connection closing triggers a sweep of the whole list, not only commands of the
      // closing connection.
      if (connectionEventArgs.EventType == SQLiteConnectionEventType.Closed)
      {
        // Walks backwards so RemoveAt does not shift entries that have not been visited yet.
        for (var iOpenCommand = OpenCommands.Count - 1; iOpenCommand >= 0; iOpenCommand--)
        {
          if (OpenCommands[iOpenCommand].Connection == null)
          {
            OpenCommands.RemoveAt(iOpenCommand);
          }
          else if (OpenCommands[iOpenCommand].Connection.State == ConnectionState.Closed)
          {
            // Detaches the command from its closed connection before dropping it from the list.
            OpenCommands[iOpenCommand].Connection = null;
            OpenCommands.RemoveAt(iOpenCommand);
          }
        }
      }
      }
    }
  } // class

} // namespace
