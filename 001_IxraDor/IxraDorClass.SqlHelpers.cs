/*
 * Helpers for a partial class that turn stored field values into SQL text and dates, plus the
 * guarded hand-off of results from the MEM worker thread. SQL_getProcedureAndFormName reads two
 * fields through getSafeDictionary and maps them to a procedure name and a form file. The
 * SQL_GetColumns* helpers build a column dictionary, then render its names, quoted values, or
 * name='value' pairs in the same enumeration order. StartThreadMEM and StopThreadMEM share
 * ThreadMEM_FullStop and ThreadMEM_Thread with the worker. All reads and writes of
 * ThreadMEM_mResult go through ThreadMEM_mResult_Locker with a 300 ms timeout.
 */
using System;
using System.Collections.Generic;
using System.IO.Ports;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using FTD2XX_NET;
using System.Data;
using System.Data.SqlClient;
using System.Data.SQLite;

namespace IxraDor
{
    public partial class IxraDorClass
    {
        private void SQL_getProcedureAndFormName(Dictionary<int, string> fields, out string sProcedureName, out string sProtocolForm)
        {
            // Both fields are trimmed and upper-cased, so the Contains tests below ignore case and
            // surrounding blanks. A missing field becomes an empty string and falls through to the
            // final branch.
            var sNorm = getSafeDictionary(fields, PCDOC_FIELDS.MT5_ID_S3N_MNorm).ToUpper();
            var sMessungTyp = getSafeDictionary(fields, PCDOC_FIELDS.MT5_ID_S3N_Messungtype).ToUpper();
            sProcedureName = string.Empty;
            sProtocolForm = string.Empty;

            // The norm test runs first, so "62353" or "751" wins even when the type contains
            // "SCHW". Example: norm "iec 62353", type "skii pas" gives prcMem62353SKII, because
            // SKII is tested before PAS.
            if (sNorm.Contains("62353") || sNorm.Contains("751"))
            {
                if (sMessungTyp.Contains("FEST")) sProcedureName = "prcMem62353Fest";
                else if (sMessungTyp.Contains("VERL")) sProcedureName = "prcMem62353Verl";
                else if (sMessungTyp.Contains("SKII")) sProcedureName = "prcMem62353SKII";
                else if (sMessungTyp.Contains("PAS")) sProcedureName = "prcMem62353SKIpas";
                else sProcedureName = "prcMem62353SKIakt";
                sProtocolForm = "EN62353ger.frm";
            }
            else if (sNorm.Contains("544") || sNorm.Contains("60974") || sMessungTyp.Contains("SCHW"))
            {
                // The 544 branch is also taken for any norm when the measurement type contains
                // "SCHW".
                if (sMessungTyp.Contains("FEST")) sProcedureName = "prcMem544Fest";
                else if (sMessungTyp.Contains("SKII")) sProcedureName = "prcMem544SKII";
                else sProcedureName = "prcMem544SKI";
                sProtocolForm = "VDE0544ger.frm";
            }
            else
            {
                if (sMessungTyp.Contains("FEST")) sProcedureName = "prcMem70xSKIfest";
                else if (sMessungTyp.Contains("VERL")) sProcedureName = "prcMem70xVerl";
                else if (sMessungTyp.Contains("SKII"))
                {
                    // Only this branch splits SKII into passive and active. Type "SKII PAS" gives
                    // prcMem70xSKIIpas, while "SKI PAS" gives prcMem70xSKIpas.
                    if (sMessungTyp.Contains("PAS")) sProcedureName = "prcMem70xSKIIpas";
                    else sProcedureName = "prcMem70xSKIIakt";
                }
                else if (sMessungTyp.Contains("PAS")) sProcedureName = "prcMem70xSKIpas";
                else sProcedureName = "prcMem70xSKIakt";
                sProtocolForm = "VDE701-2ger.frm";
            }
        }
        private string getSafeDictionary(Dictionary<int, string> fields, PCDOC_FIELDS fldInxEnum)
        {
            var sRet = string.Empty;
            // A found value is returned trimmed. A missing key returns an empty string, never
            // null.
            if (fields.TryGetValue((int)fldInxEnum, out sRet))
                return sRet.Trim();
            return string.Empty;
        }
        private string fixSqlParamText(string sText)
        {
            // Doubles each single quote so the text can sit inside '...' literals. For example,
            // O'Neil becomes O''Neil.
            if (sText.Contains("'"))
                return sText.Replace("'", "''");
            return sText;
        }
        private Dictionary<string, string> SQL_GetColumns(SQLiteConnection dbConnection, string sTableName)
        {
            try
            {
                var ret = new Dictionary<string, string>();
                // The restriction array filters the schema's column rows by table name only,
                // leaving catalog and schema open.
                DataTable sc = dbConnection.GetSchema("Columns", new string[] { null, null, sTableName });
                foreach (DataRow r in sc.Rows)
                    ret.Add(SQL_GetSafeDbValue(r, "COLUMN_NAME"), string.Empty);
                return ret;
            }
            catch (Exception ex)
            {
                dumpWrite("SQL_GetColumns ERR reading " + sTableName + " ex: " + ex.Message);
                // Callers get null, not an empty dictionary, when the schema cannot be read.
                return null;
            }
        }
        private string SQL_GetColumnsNames(Dictionary<string, string> dColumns)
        {
            var sRet = string.Empty;
            // The names, values and pairs helpers enumerate the same dictionary, so their column
            // orders match as long as it is not changed in between. An empty dictionary yields an
            // empty string.
            foreach (var c in dColumns)
            {
                if (sRet != string.Empty) sRet += ", ";
                sRet += c.Key;
            }
            return sRet;
        }
        private string SQL_GetColumnsValues(Dictionary<string, string> dColumns)
        {
            var sRet = string.Empty;
            foreach (var c in dColumns)
            {
                if (sRet != string.Empty) sRet += ", ";
                // Every value is quoted as text, whatever the column type.
                sRet += "'" + fixSqlParamText(c.Value) + "'";
            }
            return sRet;
        }
        private string SQL_GetColumnsNamesValues(Dictionary<string, string> dColumns)
        {
            var sRet = string.Empty;
            foreach (var c in dColumns)
            {
                if (sRet != string.Empty) sRet += ", ";
                sRet += c.Key + "='" + fixSqlParamText(c.Value) + "'";
            }
            return sRet;
        }
        private bool SQL_GetDateFromString(string sDateTime, out DateTime dtRet)
        {
            // On any false return, dtRet is left at the current time.
            dtRet = DateTime.Now;

            try
            {
                // Each call consumes one run of digits from the front of sDateTime. "24.12.23
                // 14:05" yields "24", "12", "23", "14", "05", and missing runs come back empty.
                var sParam1 = SQL_GetDateFromStringPart(ref sDateTime);
                var sParam2 = SQL_GetDateFromStringPart(ref sDateTime);
                var sParam3 = SQL_GetDateFromStringPart(ref sDateTime);
                var sParam4 = SQL_GetDateFromStringPart(ref sDateTime);
                var sParam5 = SQL_GetDateFromStringPart(ref sDateTime);

                int iDay = 0, iMonth = 0, iYear = 0, iHour = 0, iMinute = 0;
                // The first part may have 1, 2 or 4 digits, the second 1 or 2, and the third 2 or
                // 4. Exactly one of the first and third may be a 4-digit year, which picks the
                // layout below.
                if ((sParam1.Length != 1 && sParam1.Length != 2 && sParam1.Length != 4)
                    || (sParam2.Length != 1 && sParam2.Length != 2)
                    || (sParam3.Length != 2 && sParam3.Length != 4) || (sParam1.Length == 4 && sParam3.Length == 4))
                    return false;

                if (sParam1.Length == 4)
                { // jjjj-mm-dd
                    IntTryParse(sParam1, out iYear);
                    IntTryParse(sParam2, out iMonth);
                    IntTryParse(sParam3, out iDay);
                }
                else
                {
                    IntTryParse(sParam1, out iDay);
                    IntTryParse(sParam2, out iMonth);
                    IntTryParse(sParam3, out iYear);
                    // Two-digit years pivot at 90: "23" becomes 2023 and "95" becomes 1995.
                    if (iYear < 90) iYear += 2000;
                    else if (iYear < 100) iYear += 1900;
                }

                // The day is only checked against 1–31. An impossible date such as 31.02 passes
                // here, makes the DateTime constructor throw, and is caught, logged and returned
                // as false.
                if (iDay < 1 || iDay > 31 || iMonth < 1 || iMonth > 12 || iYear < 1990 || iYear > 2090)
                    return false;

                // The time is used only when both hour and minute runs exist. "24.12.2023 14"
                // therefore yields midnight.
                if (sParam4.Length > 0 && sParam5.Length > 0)
                {
                    IntTryParse(sParam4, out iHour);
                    IntTryParse(sParam5, out iMinute);
                    if (iHour < 0 || iHour > 23 || iMinute < 0 || iMinute > 59)
                        return false;
                }
                else
                {
                    iHour = iMinute = 0;
                }

                dtRet = new DateTime(iYear, iMonth, iDay, iHour, iMinute, 0);
                return true;
            }
            catch (Exception ex)
            {
                dumpWrite("SQL_GetDateFromString ERR ex: " + ex.Message);
                return false;
            }
        }
        private string SQL_GetDateFromStringPart(ref string s)
        {
            string ret = "";
            while (!string.IsNullOrEmpty(s) && (s[0] < '0' || s[0] > '9')) s = s.Substring(1);
            while (!string.IsNullOrEmpty(s) && s[0] >= '0' && s[0] <= '9')
            {
                ret += s[0];
                s = s.Substring(1);
            }
            return ret;
        }
        private int SQL_getNumberOfDigits(string s)
        {
            // Counts only leading digits: "12ab3" returns 2, and an empty string returns 0.
            var len = s.Length;
            var i = 0;
            while (i < len && (s[i] >= '0' && s[i] <= '9')) i++;
            return i;
        }

        #region threadMEM
        private void StartThreadMEM()
        {
            dumpWrite("StartThreadMEM");
            // The stop flag is cleared before the thread starts, so the new worker does not see a
            // stop request left over from an earlier run.
            ThreadMEM_FullStop = false;
            try
            {
                ThreadMEM_Thread = new Thread(ThreadMEM_Fun);
                ThreadMEM_Thread.Start();
            }
            catch (Exception ex)
            {
                dumpWrite("StartThreadMEM err Exception: " + ex.Message);
                // A failed thread start is reported to readers of the result as a measuring error.
                setThreadMEM_mResult(MeasurementValueState.MVAL_MeasuringError);
            }
        }
        private void StopThreadMEM() // stop the process and wait for the end
        {
            dumpWrite("StopThreadMEM start");
            // Raises the flag, then polls every 50 ms for up to 10 seconds for ThreadMEM_Thread to
            // become null. The field is not cleared in this method before the wait, so it must be
            // cleared elsewhere. If it is still set, the thread is aborted.
            ThreadMEM_FullStop = true;
            var tick = Environment.TickCount;
            while (ThreadMEM_Thread != null && Environment.TickCount - tick < 10000)
                Thread.Sleep(50);
            dumpWrite("StopThreadMEM after wait");
            if (ThreadMEM_Thread != null)
            {
                dumpWrite("StopThreadMEM Abort");
                ThreadMEM_Thread.Abort();
            }
            ThreadMEM_Thread = null;
            dumpWrite("StopThreadMEM ThreadMEM_Thread = null");
        }
        /// <summary>
        /// True only while a worker thread exists and a stop has been requested.
        /// </summary>
        private bool stoppingThreadMEM() { return (ThreadMEM_Thread != null && ThreadMEM_FullStop); }
        private bool setThreadMEM_mResult(int iBlk, int nBlk, int addedBlk)
        {
            // Waits at most 300 ms for the lock. On timeout the worker is told to stop, and false
            // is returned with the previous result left in place.
            if (Monitor.TryEnter(ThreadMEM_mResult_Locker, 300))
            {
                // A fresh object is built instead of editing the old one, so a result already
                // handed out is not changed afterwards.
                ThreadMEM_mResult = new MeasurementResult();
                ThreadMEM_mResult.rState = MeasurementValueState.MVAL_OK;
                ThreadMEM_mResult.vUnit = string.Empty;

                ThreadMEM_mResult.vMomentary = new MeasurementResultValue();
                // The three counters go into vMomentary, vMax and vMin, in that order. A negative
                // value marks only that slot as a measuring error, e.g. (5, -1, 0) leaves vMax in
                // error.
                ThreadMEM_mResult.vMomentary.vState = (iBlk >= 0 ? MeasurementValueState.MVAL_OK : MeasurementValueState.MVAL_MeasuringError);
                ThreadMEM_mResult.vMomentary.vValue = iBlk;
                ThreadMEM_mResult.vMomentary.vString = iBlk.ToString();

                ThreadMEM_mResult.vMax = new MeasurementResultValue();
                ThreadMEM_mResult.vMax.vState = (nBlk >= 0 ? MeasurementValueState.MVAL_OK : MeasurementValueState.MVAL_MeasuringError);
                ThreadMEM_mResult.vMax.vValue = nBlk;
                ThreadMEM_mResult.vMax.vString = nBlk.ToString();

                ThreadMEM_mResult.vMin = new MeasurementResultValue();
                ThreadMEM_mResult.vMin.vState = (addedBlk >= 0 ? MeasurementValueState.MVAL_OK : MeasurementValueState.MVAL_MeasuringError);
                ThreadMEM_mResult.vMin.vValue = addedBlk;
                ThreadMEM_mResult.vMin.vString = addedBlk.ToString();

                Monitor.Exit(ThreadMEM_mResult_Locker);
                return true;
            }
            ThreadMEM_FullStop = true;
            dumpWrite("ThreadMEM_Fun setThreadMEM_mResult err couldn't get in");
            return false;
        }
        private bool setThreadMEM_mResult(MeasurementValueState mState)
        {
            if (Monitor.TryEnter(ThreadMEM_mResult_Locker, 300))
            {
                // Replaces the whole result with one that carries only the given state.
                ThreadMEM_mResult = new MeasurementResult(mState);
                Monitor.Exit(ThreadMEM_mResult_Locker);
                return true;
            }
            ThreadMEM_FullStop = true;
            dumpWrite("ThreadMEM_Fun setThreadMEM_mResult err couldn't get in");
            return false;
        }
        private MeasurementResult getThreadMEM_mResult()
        {
            if (Monitor.TryEnter(ThreadMEM_mResult_Locker, 300))
            {
                // Returns a new MeasurementResult built from the current one while the lock is
                // held, so the caller does not get the shared field itself.
                var mRes = new MeasurementResult(ThreadMEM_mResult);
                Monitor.Exit(ThreadMEM_mResult_Locker);
                return mRes;
            }
            ThreadMEM_FullStop = true;
            dumpWrite("ThreadMEM_Fun getThreadMEM_mResult err couldn't get in");
            // A lock timeout is reported as a measuring error and also requests a stop.
            return new MeasurementResult(MeasurementValueState.MVAL_MeasuringError);
        }
        #endregion

        // bei Doppelplugs werden manchmal falsche Steuerzeichen am Ende angehängt:
        private string FixS3nIdn(string sIdn)
        {
            // Double plugs sometimes append stray control characters to the identifier. Each
            // character whose encoded byte is below 32 becomes a space, and the rest is copied
            // from sIdn. "ABC\r\n" becomes "ABC  ", so the length is kept and no trimming is done.
            System.Text.ASCIIEncoding asciiEncoding = new System.Text.ASCIIEncoding();
            byte[] byteArray = asciiEncoding.GetBytes(sIdn);
            string sValid = "";
            for (int i = 0; i < byteArray.Length; i++)
            {
                if (byteArray[i] < 32)
                    sValid += " ";
                else
                    sValid += sIdn.Substring(i, 1);
            }
            return sValid;
        }

    }
}
