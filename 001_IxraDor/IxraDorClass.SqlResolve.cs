  /*
   * Writes one device test record, held as a dictionary keyed by PCDOC_FIELDS numbers, into SQLite
   * in three steps: the ID-number row (inserted or updated), a new results header, and one results
   * row per result definition that carries data. SQL_Resolve_IDNumber runs first, because it
   * produces the test number and procedure name that the header and result inserts take as
   * arguments. It returns 0 without writing when a header for the same customer, ID and test date
   * already exists. In the other direction, SQL_Read_IDNumbers loads the ID-number table into
   * ThreadMEM_LOG_MEM_DataTable, and makeFieldsFromSQL turns one row of that table back into a
   * field dictionary. Shared helpers read column values as trimmed strings with control characters
   * removed, write dates as "yyyy-MM-dd HH:mm:ss" text, and build SQL by joining values passed
   * through fixSqlParamText.
   */
  using System;
  using System.Data.Common;
  using Microsoft.Win32;
  using System.Collections.Generic;
  using System.Reflection.Emit;
  using System.Text;
  using System.Windows.Forms;
  using System.Runtime.Remoting;
  using System.Linq;
  using System.Runtime;
  using System.IO.Ports;
  using System.Xml.Serialization;
  using System.Runtime.ExceptionServices;
  using System.Diagnostics.Eventing.Reader;
  using System.Data;
  using System.Data.SQLite;
  using System.Data.OleDb;
  using System.Drawing.Imaging;

  namespace IxraDor
  {
    public partial class IxraDorClass
    {
      /// <summary>
      /// Returns 1 after inserting or updating the TABLE_IDNUMBERS row for the customer/ID pair,
      /// and -1 on any error. It returns 0 when that row exists and a results header with the same
      /// test date is already stored; in that case nothing is written and sTestNumber stays empty.
      /// All out values start empty so they are assigned on every return path.
      /// </summary>
      private int SQL_Resolve_IDNumber(SQLiteConnection dbConnection, string sCustomerNumber, Dictionary<int, string> fields, out string sIDNumber, out string sTestNumber, out string sProcedureName)
      {
        sIDNumber = string.Empty;
        sTestNumber = string.Empty;
        sProcedureName = string.Empty;
        try
        {
          // grab IDnumber
          sIDNumber = getSafeDictionary(fields, PCDOC_FIELDS.MT5_ID_NR);
          if (sIDNumber == string.Empty)
          {
            dumpWrite("SQL_Resolve_IDNumber ERR sIDNumber empty");
            // An empty ID does not abort; the record is keyed under "unknown" instead, and that
            // value is also returned through sIDNumber.
            sIDNumber = "unknown";
          }
          dumpWrite("SQL_Resolve_IDNumber CustomerNumber=<" + sCustomerNumber + ">, IDNumber=<" + sIDNumber + ">");

          // check TABLE_IDNUMBERS
          Dictionary<string, string> dColumns = SQL_GetColumns(dbConnection, TABLE_IDNUMBERS);
          // A null column map means the table could not be read, so the method stops before any
          // query is built.
          if (dColumns == null)
          {
            dumpWrite("SQL_Resolve_IDNumber ERR cannot access TABLE_IDNUMBERS");
            return -1;
          }
          string commandText = "SELECT " + SQL_GetColumnsNames(dColumns) + " FROM " + TABLE_IDNUMBERS +
          " WHERE " + TABLE_COLUMN_CustomerNumber + " = '" + fixSqlParamText(sCustomerNumber) + "'" +
          " AND " + TABLE_COLUMN_IDNumber + " = '" + fixSqlParamText(sIDNumber) + "'";
          bool bRecordExists = false;
          // The loop enumerates this copy because it writes into dColumns itself.
          Dictionary<string, string> dColumnsCopy = new Dictionary<string, string>(dColumns);
          using (SQLiteCommand dbCommand = new SQLiteCommand(commandText, dbConnection))
          using (SQLiteDataReader sqlDataReader = dbCommand.ExecuteReader())
          {
            // read them into dColumns
            if (sqlDataReader.Read())
            {
              // Only the first matching row is read. Each schema column gets its stored value, so
              // later steps can fall back on what was saved before.
              foreach (KeyValuePair<string, string> pair in dColumnsCopy)
              {
                dColumns[pair.Key] = SQL_GetSafeDbValue(sqlDataReader, pair.Key);
              }
              bRecordExists = true;
            }
            sqlDataReader.Close();
          }

          // The duplicate-header check runs only for known IDs; a new ID cannot have a header yet.
          if (bRecordExists)
          {
            // aggragate/override with ID settings influenced by resultsheaders
            int iResultsHeaderExists = SQL_ResultsHeaderExists(dbConnection, sCustomerNumber, sIDNumber, getSafeDictionary(fields, PCDOC_FIELDS.MT5_ID_DATE));
            // A header for the same customer, ID and date means this test was already stored, so
            // the existing row is left untouched.
            if (iResultsHeaderExists > 0)
            {
              //result header exists
              return 0;
            }
            else if (iResultsHeaderExists < 0)
            {
              dumpWrite("SQL_Resolve_IDNumber ERR in SQL_ResultsHeaderExists");
              return -1;
            }
          }

          // apply incoming data to dColumns overwrite old values 
          SQL_SetDbFields(dColumns, fields, SQL_ColumnFields_IDNUMBERS.columnFields);
          // The key columns are set after SQL_SetDbFields, so they always hold the resolved
          // customer number and ID, including "unknown", whatever the column map wrote.
          dColumns[TABLE_COLUMN_CustomerNumber] = sCustomerNumber;
          dColumns[TABLE_COLUMN_IDNumber] = sIDNumber;
          string sProtocolForm = ""; //looks what was setup; if nothing use procedure name
          // The procedure name also goes back to the caller, which passes it on to the header and
          // result inserts.
          SQL_getProcedureAndFormName(fields, out sProcedureName, out sProtocolForm);
          dColumns[TABLE_COLUMN_ProcedureName] = sProcedureName;
          dColumns[TABLE_IDNUMBERS_COLUMN_ProtocolForm] = sProtocolForm;
          //next test period
          string sTestPeriod = getSafeDictionary(fields, PCDOC_FIELDS.FLD700PS_PPERIOD); //from Eprom
          // Period precedence is the incoming field first, then the value already stored in the
          // row, then 12.
          if (sTestPeriod == string.Empty)
          {
            if (dColumns[TABLE_IDNUMBERS_COLUMN_PERIOD] == string.Empty)
            {
              sTestPeriod = "12";
            }
            else
            { //use existing period from table
              sTestPeriod = dColumns[TABLE_IDNUMBERS_COLUMN_PERIOD];
            }
          }
          dColumns[TABLE_IDNUMBERS_COLUMN_PERIOD] = sTestPeriod;
          double dTestPeriod = 0;
          // A period that does not parse or lies outside 0.1 to 120 still gets stored as text, but
          // it is treated as 0, which leaves the next-test date empty.
          if ((!DoubleTryParse(sTestPeriod, out dTestPeriod)) || (dTestPeriod < 0.1) || (dTestPeriod > 120))
            dTestPeriod = 0;
          string sTestNext = "";
          if ((dTestPeriod != 0) && SQL_GetDateFromString(getSafeDictionary(fields, PCDOC_FIELDS.MT5_ID_DATE), out DateTime dDtPmDate))
          {
            // The whole part of the period counts months and the fraction counts 30-day months,
            // truncated. For example, 1.25 gives 1 month plus (int)7.5 = 7 days after the test
            // date.
            int dDtNextMonth = (int)Math.Floor(dTestPeriod);
            int dDtNextDay = (int)((dTestPeriod - dDtNextMonth) * 30.0);
            DateTime dDtNextDate = dDtPmDate.AddMonths(dDtNextMonth).AddDays(dDtNextDay);
            sTestNext = SQL_FormatDateOnly(dDtNextDate);
          }
          // Written even when empty, so an invalid period or an unparsable date clears any earlier
          // next-test date.
          dColumns[TABLE_IDNUMBERS_COLUMN_NEXTTEST] = sTestNext;

          // get new sTestNumber
          sTestNumber = SQL_getNewTestNumber(dbConnection, sCustomerNumber, sIDNumber);
          // An empty test number is the failure signal from SQL_getNewTestNumber; a successful
          // call returns at least "1".
          if (sTestNumber == string.Empty)
          {
            dumpWrite("SQL_Resolve_IDNumber ERR cannot get getNewTestNumber");
            return -1;
          }
          dColumns[TABLE_COLUMN_TestNumber] = sTestNumber;

          // adding or updating
          SQL_DumpDbFields("SQL_Resolve_IDNumber dColumns", dColumns, SQL_ColumnFields_IDNUMBERS.columnFields);
          // The update writes every schema column back. Values not replaced above keep what was
          // read from the existing row.
          if (bRecordExists)
          {
            dumpWrite("SQL_Resolve_IDNumber updating record");
            commandText = "UPDATE " + TABLE_IDNUMBERS + " set " + SQL_GetColumnsNamesValues(dColumns) +
            " WHERE " + TABLE_COLUMN_CustomerNumber + " = '" + fixSqlParamText(sCustomerNumber) + "'" +
            " AND " + TABLE_COLUMN_IDNumber + " = '" + fixSqlParamText(sIDNumber) + "'";
            using (SQLiteCommand dbCommand = new SQLiteCommand(commandText, dbConnection))
              dbCommand.ExecuteNonQuery();
          }
          else
          {
            dumpWrite("SQL_Resolve_IDNumber adding record");
            // The insert also lists every schema column. Those not set from fields keep the value
            // SQL_GetColumns supplied.
            commandText = "INSERT INTO " + TABLE_IDNUMBERS + " (" + SQL_GetColumnsNames(dColumns) + ") VALUES (" + SQL_GetColumnsValues(dColumns) + ")";
            using (SQLiteCommand dbCommand = new SQLiteCommand(commandText, dbConnection))
              dbCommand.ExecuteNonQuery();
          }
          return 1;
        }
        catch (Exception e)
        {
          // The write is the last step, so an exception thrown earlier leaves the table unchanged.
          dumpWrite("SQL_Resolve_IDNumber ERR reading TABLE_IDNUMBERS ex: " + e.Message);
        }
        return -1;
      }

      /// <summary>
      /// Always inserts a new header and never updates one. It takes the test number and procedure
      /// name produced by SQL_Resolve_IDNumber, and returns false when the table cannot be read or
      /// the insert throws.
      /// </summary>
      private bool SQL_Resolve_ResultsHeader(SQLiteConnection dbConnection, string sCustomerNumber, string sIDNumber, string sProcedureName, string sTestNumber, Dictionary<int, string> fields)
      {
        dumpWrite("SQL_Resolve_ResultsHeader CustomerNumber=<" + sCustomerNumber + ">, IDNumber=<" + sIDNumber + ">, TestNumber=<" + sTestNumber + ">");
        try
        {
          Dictionary<string, string> dColumns = SQL_GetColumns(dbConnection, TABLE_RESULTSHEADERS);
          if (dColumns == null)
          {
            dumpWrite("SQL_Resolve_ResultsHeader ERR cannot access TABLE_RESULTSHEADERS");
            return false;
          }

          SQL_SetDbFields(dColumns, fields, SQL_ColumnFields_RESULTSHEADERS.columnFields);
          dColumns[TABLE_COLUMN_CustomerNumber] = sCustomerNumber;
          dColumns[TABLE_COLUMN_IDNumber] = sIDNumber;
          dColumns[TABLE_COLUMN_ProcedureName] = sProcedureName;
          dColumns[TABLE_COLUMN_TestNumber] = sTestNumber;
          // The tester's identity comes from class fields rather than the incoming dictionary.
          dColumns[TABLE_RESULTSHEADERS_COLUMN_SecutestIDString] = sDevIDNname;
          dColumns[TABLE_RESULTSHEADERS_COLUMN_SecutestSoftwareVersion] = iDevIDNver.ToString();
          dColumns[TABLE_RESULTSHEADERS_COLUMN_TesterSerialNumber] = sDevIDNsn;
          SQL_DumpDbFields("SQL_Resolve_ResultsHeader dColumns", dColumns, SQL_ColumnFields_RESULTSHEADERS.columnFields);

          // adding or updating
          dumpWrite("SQL_Resolve_ResultsHeader adding record");
          string commandText = "INSERT INTO " + TABLE_RESULTSHEADERS + " (" + SQL_GetColumnsNames(dColumns) + ") VALUES (" + SQL_GetColumnsValues(dColumns) + ")";
          using (SQLiteCommand dbCommand = new SQLiteCommand(commandText, dbConnection))
            dbCommand.ExecuteNonQuery();

          return true;
        }
        catch (Exception e)
        {
          dumpWrite("SQL_Resolve_ResultsHeader ERR reading TABLE_RESULTSHEADERS ex: " + e.Message);
        }
        return false;
      }

      /// <summary>
      /// Inserts one TABLE_RESULTS row for each SQL_ResultValuesDefinitions entry that has a value
      /// or an OK flag. All rows share the same key columns. Result numbers count only the rows
      /// written: if definitions 1 and 3 have data and 2 does not, the rows are numbered 1 and 2.
      /// </summary>
      private bool SQL_Resolve_Results(SQLiteConnection dbConnection, string sCustomerNumber, string sIDNumber, string sProcedureName, string sTestNumber, Dictionary<int, string> fields)
      {
        dumpWrite("SQL_Resolve_Results CustomerNumber=<" + sCustomerNumber + ">, IDNumber=<" + sIDNumber + ">, TestNumber=<" + sTestNumber + ">");
        try
        {
          Dictionary<string, string> dColumns = SQL_GetColumns(dbConnection, TABLE_RESULTS);
          if (dColumns == null)
          {
            dumpWrite("SQL_Resolve_Results ERR cannot access TABLE_RESULTS");
            return false;
          }

          dColumns[TABLE_COLUMN_CustomerNumber] = sCustomerNumber;
          dColumns[TABLE_COLUMN_IDNumber] = sIDNumber;
          dColumns[TABLE_COLUMN_ProcedureName] = sProcedureName;
          dColumns[TABLE_COLUMN_TestNumber] = sTestNumber;
          // Protocol and TestTime are the same fixed values on every row.
          dColumns[TABLE_RESULTS_COLUMN_Protocol] = "1";
          dColumns[TABLE_RESULTS_COLUMN_TestTime] = "0";
          int iResultCounter = 1;
          foreach (SQL_ResultValuesDefinitions_STR result in SQL_ResultValuesDefinitions)
          {
            string sValue = getSafeDictionary(fields, result.pmField_value);
            string sLimit = getSafeDictionary(fields, result.pmField_limit);
            // The replacement is ordinal and case-sensitive: "max 0.3" becomes "< 0.3" and "min 2"
            // becomes "> 2", but "Max" is left as it is.
            sLimit = sLimit.Replace("min", ">").Replace("max", "<");
            string sOK = getSafeDictionary(fields, result.pmField_OK);
            // A limit on its own does not produce a row; a value or an OK flag is needed.
            if ((sValue != string.Empty) || (sOK != string.Empty))
            {
              // The counter moves only when a row is written, which keeps result numbers gapless.
              dColumns[TABLE_COLUMN_ResultNumber] = iResultCounter.ToString();
              iResultCounter++;
              dColumns[TABLE_RESULTS_COLUMN_FunctionName] = result.sFunctionName;
              // Placeholders in the parameter text are expanded from this record's clamp and
              // applied-part fields.
              dColumns[TABLE_RESULTS_COLUMN_Parameter1] = SQL_ResolveResultValuesFlag(result.sParam1, fields);
              dColumns[TABLE_RESULTS_COLUMN_Parameter2] = SQL_ResolveResultValuesFlag(result.sParam2, fields);
              // dColumns is reused across iterations, so the column not taking the limit is
              // cleared explicitly; otherwise the previous row's limit would carry into this one.
              if (result.limitMode == SQL_LIMIT_MODE.LIMIT_MAX)
              {
                dColumns[TABLE_RESULTS_COLUMN_Min] = string.Empty;
                dColumns[TABLE_RESULTS_COLUMN_Max] = sLimit;
              }
              else if (result.limitMode == SQL_LIMIT_MODE.LIMIT_MIN)
              {
                dColumns[TABLE_RESULTS_COLUMN_Min] = sLimit;
                dColumns[TABLE_RESULTS_COLUMN_Max] = string.Empty;
              }
              else
              {
                dColumns[TABLE_RESULTS_COLUMN_Min] = string.Empty;
                dColumns[TABLE_RESULTS_COLUMN_Max] = string.Empty;
              }
              dColumns[TABLE_RESULTS_COLUMN_Result] = sValue;
              dColumns[TABLE_RESULTS_COLUMN_OK] = sOK;

              SQL_DumpDbFields("SQL_Resolve_Results dColumns", dColumns, SQL_ColumnFields_RESULTS.columnFields);
              dumpWrite("SQL_Resolve_Results adding record");
              // Each row is inserted on its own. A failure part way through leaves the earlier
              // rows in place and returns false.
              string commandText = "INSERT INTO " + TABLE_RESULTS + " (" + SQL_GetColumnsNames(dColumns) + ") VALUES (" + SQL_GetColumnsValues(dColumns) + ")";
              using (SQLiteCommand dbCommand = new SQLiteCommand(commandText, dbConnection))
                dbCommand.ExecuteNonQuery();
            }
          }

          return true;
        }
        catch (Exception e)
        {
          dumpWrite("SQL_Resolve_Results ERR reading TABLE_RESULTS ex: " + e.Message);
        }
        return false;
      }

      /// <summary>
      /// Replaces ThreadMEM_LOG_MEM_DataTable with up to 50000 or 80000 rows of TABLE_IDNUMBERS,
      /// chosen by isLastDevice1ST and ordered by customer number. It returns the row count, or -1
      /// on error. makeFieldsFromSQL reads rows of this table by index, so the row order here
      /// decides what each index means.
      /// </summary>
      private int SQL_Read_IDNumbers(SQLiteConnection dbConnection)
      {
        int iSQL_LIMIT = isLastDevice1ST() ? 50000 : 80000;

        // asssume TABLE_IDNUMBERS exists!!!!!!!!
        string commandText = "SELECT * FROM " + TABLE_IDNUMBERS + " ORDER BY " + TABLE_COLUMN_CustomerNumber + " ASC LIMIT " + iSQL_LIMIT;
        try
        {
          SQLiteCommand dbCommand = new SQLiteCommand(commandText, dbConnection);
          using (SQLiteDataReader sqlDataReader = dbCommand.ExecuteReader())
          {
            // The table is only replaced once the reader has opened. If the query throws, the
            // previous table stays.
            ThreadMEM_LOG_MEM_DataTable = new DataTable();
            for (int i = 0; i < sqlDataReader.FieldCount; i++)
            {
              string sColumnName = sqlDataReader.GetName(i);
              ThreadMEM_LOG_MEM_DataTable.Columns.Add(sColumnName);
            }
            while (sqlDataReader.Read())
            {
              DataRow dataRow = ThreadMEM_LOG_MEM_DataTable.NewRow();
              for (int i = 0; i < sqlDataReader.FieldCount; i++)
              {
                try
                {
                  // GetString throws for non-text and NULL values. The fallback
                  // GetValue().ToString() turns NULL into "" and numbers into text; a value that
                  // still fails becomes "". The values are not passed through FixFieldPM here.
                  dataRow[i] = sqlDataReader.GetString(i).Trim();
                }
                catch (Exception)
                {
                  try
                  {
                    dataRow[i] = sqlDataReader.GetValue(i).ToString().Trim();
                  }
                  catch (Exception)
                  {
                    dataRow[i] = "";
                  }
                }
              }
              ThreadMEM_LOG_MEM_DataTable.Rows.Add(dataRow);
            }
            int iTable_LogMem = ThreadMEM_LOG_MEM_DataTable.Rows.Count;
            dumpWrite("SQL_Read_IDNumbers = " + iTable_LogMem);
            return iTable_LogMem;
          }
        }
        catch (Exception e)
        {
          dumpWrite("SQL_Read_IDNumbers ERR reading TABLE_IDNUMBERS ex: " + e.Message);
        }
        return -1;
      }

      //=====================================

      private string SQL_Read_CustomerName(SQLiteConnection dbConnection, string sCustomerNumber)
      {
        // The number is trimmed before the lookup. An empty number returns "" without running a
        // query.
        sCustomerNumber = sCustomerNumber.Trim();
        if (sCustomerNumber == string.Empty)
        {
          return string.Empty;
        }
        try
        {
          string sName = string.Empty;
          string commandText = "SELECT " + TABLE_COLUMN_CustomerName + " FROM " + TABLE_CUSTOMERS +
          " WHERE " + TABLE_COLUMN_CustomerNumber + " = '" + fixSqlParamText(sCustomerNumber) + "'";
          SQLiteCommand dbCommand = new SQLiteCommand(commandText, dbConnection);
          using (SQLiteDataReader sqlDataReader = dbCommand.ExecuteReader())
          {
            // Only the first matching customer is used. An unknown number returns "", the same as
            // an error does.
            if (sqlDataReader.Read())
            {
              sName = SQL_GetSafeDbValue(sqlDataReader, TABLE_COLUMN_CustomerName);
            }
            sqlDataReader.Close();
          }
          return sName;
        }
        catch (Exception e)
        {
          dumpWrite("SQL_Read_CustomerName ERR reading TABLE_CUSTOMERS ex: " + e.Message);
        }
        return string.Empty;
      }

      /// <summary>
      /// Empty values are never stored. Because Dictionary.Add is used, a key that is already
      /// present throws ArgumentException.
      /// </summary>
      private void SaveNonEmptyField(Dictionary<int, string> fields, PCDOC_FIELDS fldNum, string fldValue)
      {
        if (fldValue != string.Empty)
        {
          fields.Add((int)fldNum, fldValue);
        }
      }

      private void SaveDataRowField(Dictionary<int, string> fields, PCDOC_FIELDS fldNum, DataRow dataRow, string columnName)
      {
        string sColumnValue = SQL_GetSafeDbValue(dataRow, columnName);
        SaveNonEmptyField(fields, fldNum, sColumnValue);
      }

      /// <summary>
      /// Round-trips the text through code page 437, so characters that page cannot hold come back
      /// as the encoding's fallback substitutes. It then drops every character below 0x20 and
      /// trims. For example, "AB\tC\r\n" becomes "ABC": the tab is removed, not replaced with a
      /// space.
      /// </summary>
      private void FixFieldPM(ref string s)
      {
        Encoding ISOLatin1 = Encoding.GetEncoding(437);
        byte[] isoBytes = ISOLatin1.GetBytes(s);
        s = ISOLatin1.GetString(isoBytes);

        string cleanString = string.Empty;
        foreach (char c in s)
        {
          if (c < 0x20)
            continue;
          cleanString += c;
        }
        s = cleanString.Trim();
      }

      /// <summary>
      /// Fills fields from row iBlk of ThreadMEM_LOG_MEM_DataTable. It returns false only when the
      /// ID is empty. Every key is added with Add, so fields must not already hold these keys, or
      /// an ArgumentException escapes. An out-of-range iBlk also throws.
      /// </summary>
      private bool makeFieldsFromSQL(SQLiteConnection dbConnection, int iBlk, Dictionary<int, string> fields)
      {
        dumpWrite("makeFieldsFromSQL(iBlk=" + iBlk + ")");
        DataRow dataRow = ThreadMEM_LOG_MEM_DataTable.Rows[iBlk];
        string sStringVal = "";

        /////// IDNUMBER
        sStringVal = SQL_GetSafeDbValue(dataRow, TABLE_COLUMN_IDNumber);
        if (sStringVal == string.Empty)
        {
          dumpWrite("err empty IDNumber");
          return false;
        }
        fields.Add((int)PCDOC_FIELDS.MT5_ID_NR, sStringVal);

        sStringVal = SQL_GetSafeDbValue(dataRow, TABLE_COLUMN_CustomerNumber);
        // The stored customer number is replaced by the customer's name, so MT5_ID_CUSTOMER holds
        // a name; an unknown number leaves the field out.
        sStringVal = SQL_Read_CustomerName(ThreadMEM_SQL_Connection, sStringVal);
        FixFieldPM(ref sStringVal);
        SaveNonEmptyField(fields, PCDOC_FIELDS.MT5_ID_CUSTOMER, sStringVal);

        SaveDataRowField(fields, PCDOC_FIELDS.MT5_ID_GERAT, dataRow, TABLE_IDNUMBERS_COLUMN_DESCRIPTION);
        SaveDataRowField(fields, PCDOC_FIELDS.MT5_ID_MANUF, dataRow, TABLE_IDNUMBERS_COLUMN_MANUF);
        SaveDataRowField(fields, PCDOC_FIELDS.MT5_ID_ORT, dataRow, TABLE_IDNUMBERS_COLUMN_ORT);

        SaveDataRowField(fields, PCDOC_FIELDS.MT5_ID_S3N_RPE_ON, dataRow, TABLE_IDNUMBERS_COLUMN_RPE_ON);
        SaveDataRowField(fields, PCDOC_FIELDS.MT5_ID_S3N_MorePE_ON, dataRow, TABLE_IDNUMBERS_COLUMN_MorePE_ON);
        SaveDataRowField(fields, PCDOC_FIELDS.MT5_ID_S3N_Riso_ON, dataRow, TABLE_IDNUMBERS_COLUMN_Riso_ON);
        SaveDataRowField(fields, PCDOC_FIELDS.MT5_ID_S3N_Leitf_ON, dataRow, TABLE_IDNUMBERS_COLUMN_Leitf_ON);
        SaveDataRowField(fields, PCDOC_FIELDS.MT5_ID_S3N_Varistor_ON, dataRow, TABLE_IDNUMBERS_COLUMN_Varistor_ON);
        SaveDataRowField(fields, PCDOC_FIELDS.MT5_ID_S3N_AnwTeile, dataRow, TABLE_IDNUMBERS_COLUMN_AnwTeile);
        SaveDataRowField(fields, PCDOC_FIELDS.MT5_ID_S3N_ELV_Teile, dataRow, TABLE_IDNUMBERS_COLUMN_ELV_Teile);
        SaveDataRowField(fields, PCDOC_FIELDS.MT5_ID_S3N_ELV_Mess_ON, dataRow, TABLE_IDNUMBERS_COLUMN_ELV_Mess_ON);
        SaveDataRowField(fields, PCDOC_FIELDS.MT5_ID_S3N_Schlange, dataRow, TABLE_IDNUMBERS_COLUMN_Schlange);
        SaveDataRowField(fields, PCDOC_FIELDS.MT5_ID_S3N_Querschnitt, dataRow, TABLE_IDNUMBERS_COLUMN_Querschnitt);
        SaveDataRowField(fields, PCDOC_FIELDS.MT5_ID_S3N_Heizlst, dataRow, TABLE_IDNUMBERS_COLUMN_Heizlst);
        SaveDataRowField(fields, PCDOC_FIELDS.MT5_ID_S3N_RCD_type, dataRow, TABLE_IDNUMBERS_COLUMN_RCD_type);
        SaveDataRowField(fields, PCDOC_FIELDS.MT5_ID_S3N_RCD_IN, dataRow, TABLE_IDNUMBERS_COLUMN_RCD_IN);
        SaveDataRowField(fields, PCDOC_FIELDS.MT5_ID_S3N_Verdr_ON, dataRow, TABLE_IDNUMBERS_COLUMN_Verdr_ON);
        SaveDataRowField(fields, PCDOC_FIELDS.MT5_ID_S3N_MNorm, dataRow, TABLE_IDNUMBERS_COLUMN_MNorm);
        SaveDataRowField(fields, PCDOC_FIELDS.MT5_ID_S3N_ZANGE_ON, dataRow, TABLE_IDNUMBERS_COLUMN_ZANGE_ON);
        SaveDataRowField(fields, PCDOC_FIELDS.MT5_ID_S3N_Leerlaufspannung, dataRow, TABLE_IDNUMBERS_COLUMN_Leerlaufspannung);
        SaveDataRowField(fields, PCDOC_FIELDS.MT5_ID_KLASS, dataRow, TABLE_IDNUMBERS_COLUMN_KLASS);

        // "SKI akt" is the fallback when the stored procedure name is not in dictProcMess. The
        // value is never empty, so this field is always saved.
        string sMessType = "SKI akt";
        sStringVal = SQL_GetSafeDbValue(dataRow, TABLE_COLUMN_ProcedureName);
        if (ProcedureNameToMessType.dictProcMess.ContainsKey(sStringVal))
        {
          sMessType = ProcedureNameToMessType.dictProcMess[sStringVal];
        }
        SaveNonEmptyField(fields, PCDOC_FIELDS.MT5_ID_S3N_Messungtype, sMessType);
        return true;
      }

      /// <summary>
      /// Expands the two placeholders in a result parameter. SQL_ResultValuesFlagAddZange becomes
      /// "Zange" only when the ZANGE_ON field is exactly "X", and is removed otherwise.
      /// SQL_ResultValuesFlagAnwendungsteile becomes the applied-parts field, or is removed when
      /// that field is absent.
      /// </summary>
      private string SQL_ResolveResultValuesFlag(string sParam, Dictionary<int, string> fields)
      {
        string sRes;
        if (getSafeDictionary(fields, PCDOC_FIELDS.MT5_ID_S3N_ZANGE_ON) == "X")
        {
          sRes = sParam.Replace(SQL_ResultValuesFlagAddZange, "Zange");
        }
        else
        {
          sRes = sParam.Replace(SQL_ResultValuesFlagAddZange, "");
        }
        return sRes.Replace(SQL_ResultValuesFlagAnwendungsteile, getSafeDictionary(fields, PCDOC_FIELDS.MT5_ID_S3N_AnwTeile));
      }

      /// <summary>
      /// Returns "" when the column does not exist. It tries GetString first, then
      /// GetValue().ToString(), so a NULL value yields "". Found values are cleaned by FixFieldPM
      /// before they are returned.
      /// </summary>
      private string SQL_GetSafeDbValue(SQLiteDataReader dataReader, string columnName)
      {
        string logHeader = "SQL_GetSafeDbValue DataReader ";
        string sColumnValue = "";
        int columnIndex;
        try
        {
          columnIndex = dataReader.GetOrdinal(columnName);
        }
        catch (Exception e)
        {
          dumpWrite(logHeader + "err <" + columnName + "> not found, exc=" + e.Message);
          return "";
        }
        try
        {
          sColumnValue = dataReader.GetString(columnIndex).Trim();
        }
        catch (Exception)
        {
          try
          {
            sColumnValue = dataReader.GetValue(columnIndex).ToString().Trim();
          }
          catch (Exception e)
          {
            dumpWrite(logHeader + "err <" + columnName + "> cannot convert to string, exc=" + e.Message);
            return "";
          }
        }
        FixFieldPM(ref sColumnValue);
        dumpWrite(logHeader + "<" + columnName + "> = <" + sColumnValue + ">");
        return sColumnValue;
      }

      /// <summary>
      /// An unknown column name makes the DataRow indexer throw, and the method then returns "".
      /// DBNull cells also give "".
      /// </summary>
      private string SQL_GetSafeDbValue(DataRow dataRow, string columnName)
      {
        string logHeader = "SQL_GetSafeDbValue DataRow ";
        try
        {
          string sColumnValue = dataRow[columnName].ToString().Trim();
          FixFieldPM(ref sColumnValue);
          dumpWrite(logHeader + "<" + columnName + "> = <" + sColumnValue + ">");
          return sColumnValue;
        }
        catch (Exception e)
        {
          dumpWrite(logHeader + "<" + columnName + "> = <>, exc=" + e.Message);
          return String.Empty;
        }
      }

      /// <summary>
      /// The parser's success flag is ignored, so an unparsable string is formatted from whatever
      /// date SQL_GetDateFromString left in its out parameter.
      /// </summary>
      private string SQL_FormatDateTime(string sPmDateTime)
      {
        SQL_GetDateFromString(sPmDateTime, out DateTime dtDateTime);
        return SQL_FormatDateTime(dtDateTime);
      }

      private string SQL_FormatDateTime(DateTime dt)
      {
        // Year-first with a 24-hour clock, so text comparison of stored values follows time order
        // for four-digit years.
        return dt.ToString("yyyy-MM-dd HH:mm:ss");
      }

      private string SQL_FormatDateOnly(DateTime dt)
      {
        return dt.ToString("yyyy-MM-dd");
      }

      /// <summary>
      /// Copies mapped fields into columns by type. String fields go in as they are, with "" when
      /// missing. Date fields are reformatted to the database form. Timestamp columns get the local
      /// time of this call. Columns of any other type are left unchanged.
      /// </summary>
      private void SQL_SetDbFields(Dictionary<string, string> dColumns, Dictionary<int, string> fields,
        Dictionary<string, SQL_ColumnField_STR> columnFields)
      {
        foreach (KeyValuePair<string, SQL_ColumnField_STR> entry in columnFields)
        {
          if (entry.Value.fldType == SQL_ColumnField_Type.FLDTYP_STRING)
          {
            dColumns[entry.Key] = getSafeDictionary(fields, entry.Value.pmField);
          }
          else if (entry.Value.fldType == SQL_ColumnField_Type.FLDTYP_DATETIME)
          {
            dColumns[entry.Key] = SQL_FormatDateTime(getSafeDictionary(fields, entry.Value.pmField));
          }
          else if (entry.Value.fldType == SQL_ColumnField_Type.FLDTYP_TIMESTAMP)
          {
            dColumns[entry.Key] = SQL_FormatDateTime(DateTime.Now);
          }
        }
      }

      private void SQL_DumpDbFields(string sTitle, Dictionary<string, string> dColumns,
        Dictionary<string, SQL_ColumnField_STR> columnFields)
      {
      }

      /// <summary>
      /// Returns one more than the highest numeric test number among this customer/ID's headers.
      /// Stored numbers 1, 2 and 5 give "6", no headers gives "1", and non-numeric entries are
      /// ignored. An error returns "".
      /// </summary>
      private string SQL_getNewTestNumber(SQLiteConnection dbConnection, string sCustomerNumber, string sIDNumber)
      {
        try
        {
          string commandText = "SELECT " + TABLE_COLUMN_TestNumber + " FROM " + TABLE_RESULTSHEADERS +
          " WHERE " + TABLE_COLUMN_CustomerNumber + " = '" + fixSqlParamText(sCustomerNumber) + "'" +
          " AND " + TABLE_COLUMN_IDNumber + " = '" + fixSqlParamText(sIDNumber) + "'";
          int iMax = 0;
          using (SQLiteCommand dbCommand = new SQLiteCommand(commandText, dbConnection))
          using (SQLiteDataReader sqlDataReader = dbCommand.ExecuteReader())
          {
            while (sqlDataReader.Read())
            {
              int iVal = 0;
              // A test number that does not parse is skipped rather than failing the whole lookup.
              if (IntTryParse(SQL_GetSafeDbValue(sqlDataReader, TABLE_COLUMN_TestNumber), out iVal)) if (iVal > iMax) iMax = iVal;
            }
            sqlDataReader.Close();
          }
          iMax++;
          return iMax.ToString();
        }
        catch (Exception e)
        {
          dumpWrite("SQL_getNewTestNumber ERR  ex: " + e.Message);
        }
        return string.Empty;
      }

      /// <summary>
      /// Returns 1 when at least one header matches customer, ID and test date, 0 when none does,
      /// and -1 on error. The date is compared as exact text in SQL_FormatDateTime form, so only
      /// headers stored in that format can match.
      /// </summary>
      private int SQL_ResultsHeaderExists(SQLiteConnection dbConnection, string sCustomerNumber, string sIDNumber, string sTestDate)
      {
        try
        {
          string commandText = "SELECT COUNT(*) FROM " + TABLE_RESULTSHEADERS + " WHERE " +
          TABLE_COLUMN_CustomerNumber + " = '" + fixSqlParamText(sCustomerNumber) + "'" +
          " AND " + TABLE_COLUMN_IDNumber + " = '" + fixSqlParamText(sIDNumber) + "'" +
          " AND " + TABLE_COLUMN_TestDate + " = '" + SQL_FormatDateTime(sTestDate) + "'";
          int iExists;
          using (SQLiteCommand dbCommand = new SQLiteCommand(commandText, dbConnection))
            iExists = Convert.ToInt32(dbCommand.ExecuteScalar());
          if (iExists > 0)
          {
            dumpWrite("SQL_ResultsHeaderExists record present <" + sCustomerNumber + "> <" + sIDNumber + "> <" + sTestDate + ">");
            return 1;
          }
          return 0;
        }
        catch (Exception e)
        {
          dumpWrite("SQL_ResultsHeaderExists ERR  ex: " + e.Message);
        }
        return -1;
      }
    }
  }
