/*
 * Builds an SQLite schema for customers, devices and test results, checks that an open database
 * has the tables and key columns the import relies on, and imports records from a PM text file.
 * Each PM line is parsed into a map from field number to value. The map is either written at once
 * through SQL_AddRecordPM or, in not-measured mode, kept in ThreadMEM_LOG_MEM_Inventory under a
 * customer@ID key and written later by SQL_AddNotMeasuredRecords. Writing a record resolves the
 * customer, then the ID number, the results header and the results, following the foreign-key
 * chain of the schema. A customer name that is not yet in the database gets the next free number.
 * Failures are logged through dumpWrite and returned as false, an empty string or -1.
 */
using System.IO;
using System.Text;
using System;
using System.Collections.Generic;
using System.Windows.Forms;

using FTD2XX_NET;
using FT_HANDLE = System.UInt32;
using FT_STATUS = FTD2XX_NET.FTDI.FT_STATUS;
using FT_DEVICE = FTD2XX_NET.FTDI.FT_DEVICE;
using System.Text.RegularExpressions;
using System.Data.SQLite;
using System.Data;

namespace IxraDor
{
    public partial class IxraDorClass
    {
        /// <summary>
        /// Creates every table and index of the import schema on ThreadMEM_SQL_Connection rather
        /// than on a passed connection. Returns true when the whole script ran, and false after
        /// logging any exception.
        /// </summary>
        private bool SQL_CreateDB(string sSqlFileName)
        {
            try
            {
                string sCreateDbStmt = "";

                // Table's creation
                sCreateDbStmt += "CREATE TABLE [tblCompany] ([SecutestSerialNumber] VARCHAR2 (50)  , [KeyCode] VARCHAR2 (50)  , [RegistrationDate] DATETIME  , [CustomerNumber] VARCHAR2 (50)  , [Company] VARCHAR2 (50)  , [Department] VARCHAR2 (50)  , [Name] VARCHAR2 (50)  , [Street] VARCHAR2 (50)  , [PostalCode] VARCHAR2 (10)  , [City] VARCHAR2 (50)  , [TelephoneNumber] VARCHAR2 (50)  , [FaxNumber] VARCHAR2 (50)  , [Email] VARCHAR2 (50)  , [Country] VARCHAR2 (20)  , [Supplier] VARCHAR2 (50)  , [ArchiveDate] DATETIME  , [ArchiveInterval] INT  , [Timestamp] DATETIME  DEFAULT CURRENT_TIMESTAMP CONSTRAINT pk_tblCompany, PRIMARY KEY ([Company]) ); ";
                // CustomerNumber is the primary key that SQL_Resolve_CustomerNumber looks up by
                // Name or generates for a new customer.
                sCreateDbStmt += "CREATE TABLE [tblCustomer] ([CustomerNumber] VARCHAR2 (50)  , [Name] VARCHAR2 (50)  , [Contact] VARCHAR2 (50)  , [Street] VARCHAR2 (50)  , [ZIP] VARCHAR2 (20)  , [City] VARCHAR2 (50)  , [Country] VARCHAR2 (50)  , [Tel] VARCHAR2 (50)  , [Fax] VARCHAR2 (50)  , [Email] VARCHAR2 (100)  , [Remark] VARCHAR2 (255)  , [Timestamp] DATETIME  DEFAULT CURRENT_TIMESTAMP , [ArchiveDate] DATETIME  , [ArchiveInterval] INT  DEFAULT 0 CONSTRAINT pk_tblCustomer, PRIMARY KEY ([CustomerNumber]) ); ";
                sCreateDbStmt += "CREATE TABLE [tblDeviceAbbreviations] ([DeviceAbbreviation] VARCHAR2 (10)  , [DeviceDescription] VARCHAR2 (50)  , [Timestamp] DATETIME  DEFAULT CURRENT_TIMESTAMP CONSTRAINT pk_tblDeviceAbbreviations, PRIMARY KEY ([DeviceAbbreviation]) ); ";
                sCreateDbStmt += "CREATE TABLE [tblIDNumberCaptions] ([Name] VARCHAR2 (50)  , [Order] INT  , [NewOrder] INT  , [ColumnNo] INT  DEFAULT 0 , [NewCaption] VARCHAR2 (50)  , [Hide] INT  DEFAULT 0 , [ProtocolNumber] INT  DEFAULT 0 , [Mandatory] INT  DEFAULT 0 , [Export] BIT  DEFAULT 1 , [TimeStamp] DATETIME  DEFAULT CURRENT_TIMESTAMP ); ";
                // The key is (CustomerNumber, IDNumber), so the same ID number can exist once
                // under each customer.
                sCreateDbStmt += "CREATE TABLE [tblIDNumbers] ([ProcedureName] VARCHAR2 (50)  , [CustomerNumber] VARCHAR2 (50)  DEFAULT '0001' , [IDNumber] VARCHAR2 (50)  , [Location] VARCHAR2 (32)  , [DeviceDescription] VARCHAR2 (40)  , [Manufacturer] VARCHAR2 (32)  , [Type] VARCHAR2 (32)  , [Class] VARCHAR2 (32)  DEFAULT 'I' , [Standard] VARCHAR2 (32)  , [SubStandard] VARCHAR2 (50)  , [FactoryNumber] VARCHAR2 (32)  , [User1] VARCHAR2 (50)  , [User2] VARCHAR2 (50)  , [User3] VARCHAR2 (50)  , [Remark] VARCHAR2 (100)  , [TestInterval] INT  DEFAULT 12 , [ProtocolForm] VARCHAR2 (50)  DEFAULT 'Pcdrger.frm' , [CableLength] VARCHAR2 (20)  , [CableCrossection] VARCHAR2 (10)  , [HeatingPower] VARCHAR2 (10)  , [Power] VARCHAR2 (10)  , [OCVoltage] VARCHAR2 (6)  , [AppliedParts] VARCHAR2 (32)  , [RCDType] VARCHAR2 (20)  , [RCDIDN] VARCHAR2 (10)  , [IsolatedParts] VARCHAR2 (2)  DEFAULT 'x' , [PEParts] VARCHAR2 (3)  DEFAULT 'x' , [PETest] VARCHAR2 (23)  DEFAULT 'x' , [InsulationTest] VARCHAR2 (3)  DEFAULT 'x' , [CurrentClamp] VARCHAR2 (3)  DEFAULT '-' , [PRCDS] VARCHAR2 (3)  DEFAULT '-' , [ELV] VARCHAR2 (10)  DEFAULT '-' , [ELVTest] VARCHAR2 (3)  , [SurgeArrestor] VARCHAR2 (3)  DEFAULT '-' , [Wiring] VARCHAR2 (3)  DEFAULT 'x' , [Pictures] VARCHAR2 (255)  , [LastTest] DATETIME  , [TestResult] VARCHAR2 (5)  , [NextTest] DATETIME  , [Hyperlink] TEXT  , [Status] INT  , [Remark2] VARCHAR2 (50)  , [TestNumber] INT  DEFAULT 0 , [Timestamp] DATETIME  DEFAULT CURRENT_TIMESTAMP CONSTRAINT pk_tblIDNumbers, PRIMARY KEY ([CustomerNumber], [IDNumber])   CONSTRAINT  fk_tblIDNumbers_tblCustomer FOREIGN KEY ([CustomerNumber]) REFERENCES [tblCustomer]   ON DELETE CASCADE  ON UPDATE CASCADE  ); ";
                // One row per measured result: the header key plus ResultNumber, so a header with
                // n results holds n rows that differ only in ResultNumber.
                sCreateDbStmt += "CREATE TABLE [tblResults] ([ProcedureName] VARCHAR2 (50)  , [CustomerNumber] VARCHAR2 (50)  DEFAULT '0001' , [IDNumber] VARCHAR2 (50)  , [TestNumber] INT  DEFAULT 0 , [ResultNumber] INT  DEFAULT 0 , [ProcedureStepNumber] INT  DEFAULT 0 , [FunctionName] VARCHAR2 (50)  , [Picture] VARCHAR2 (50)  , [Remark] VARCHAR2 (128)  , [Protocol] BIT  DEFAULT 1 , [WorstCase] BIT  DEFAULT 1 , [TestTime] FLOAT  DEFAULT 0 , [Parameter1] VARCHAR2 (101)  , [Parameter2] VARCHAR2 (101)  , [Parameter3] VARCHAR2 (64)  , [Parameter4] VARCHAR2 (64)  , [Min] VARCHAR2 (30)  , [Max] VARCHAR2 (30)  , [First] VARCHAR2 (30)  , [Expected] VARCHAR2 (30)  , [Result] VARCHAR2 (50)  , [OK] VARCHAR2 (10)  CONSTRAINT pk_tblResults, PRIMARY KEY ([ProcedureName], [CustomerNumber], [IDNumber], [TestNumber], [ResultNumber])   CONSTRAINT  fk_tblResults_tblResultsHeader FOREIGN KEY ([ProcedureName], [CustomerNumber], [IDNumber], [TestNumber]) REFERENCES [tblResultsHeader]   ON DELETE CASCADE  ON UPDATE CASCADE  ); ";
                // One header per test run of a device and procedure. TestNumber tells repeated
                // tests of the same device apart.
                sCreateDbStmt += "CREATE TABLE [tblResultsHeader] ([ProcedureName] VARCHAR2 (50)  , [CustomerNumber] VARCHAR2 (50)  DEFAULT '0001' , [IDNumber] VARCHAR2 (50)  , [TestNumber] INT  DEFAULT 0 , [OrderNumber] VARCHAR2 (50)  DEFAULT '00001' , [Remark] TEXT  , [TestDate] DATETIME  , [TestResult] VARCHAR2 (5)  , [TestingPerson] VARCHAR2 (50)  , [Pictures] VARCHAR2 (255)  , [SecutestIDString] VARCHAR2 (100)  , [SoftwareVersion] VARCHAR2 (10)  , [SecutestSoftwareVersion] VARCHAR2 (32)  , [TesterSerialNumber] VARCHAR2 (50)  , [LineVoltage] VARCHAR2 (10)  , [Protocol] VARCHAR2 (100)  , [Timestamp] DATETIME  DEFAULT CURRENT_TIMESTAMP CONSTRAINT pk_tblResultsHeader, PRIMARY KEY ([ProcedureName], [CustomerNumber], [IDNumber], [TestNumber])   CONSTRAINT  fk_tblResultsHeader_tblIDNumbers FOREIGN KEY ([CustomerNumber], [IDNumber]) REFERENCES [tblIDNumbers]   ON DELETE CASCADE  ON UPDATE CASCADE  ); ";
                sCreateDbStmt += "CREATE TABLE [tblSecutestRegistration] ([SecutestSerialNumber] VARCHAR2 (50)  , [KeyCode] VARCHAR2 (50)  , [RegistrationDate] DATETIME  , [CustomerNumber] VARCHAR2 (50)  , [Company] VARCHAR2 (50)  , [Department] VARCHAR2 (50)  , [Name] VARCHAR2 (50)  , [Street] VARCHAR2 (50)  , [PostalCode] VARCHAR2 (10)  , [City] VARCHAR2 (50)  , [TelephoneNumber] VARCHAR2 (50)  , [FaxNumber] VARCHAR2 (50)  , [Email] VARCHAR2 (50)  , [Country] VARCHAR2 (20)  , [Supplier] VARCHAR2 (50)  , [Timestamp] DATETIME  DEFAULT CURRENT_TIMESTAMP CONSTRAINT pk_tblSecutestRegistration, PRIMARY KEY ([SecutestSerialNumber]) ); ";
                sCreateDbStmt += "CREATE TABLE [tblVisInspectionWeldingHeader] ([ProcedureName] VARCHAR2 (50)  , [CustomerNumber] VARCHAR2 (50)  DEFAULT '0001' , [IDNumber] VARCHAR2 (50)  , [TestNumber] INT  DEFAULT 0 , [ResultNumber] INT  DEFAULT 0 , [TestDetail1] BIT  , [TestResult1] BIT  , [TestDetail2] BIT  , [TestResult2] BIT  , [TestDetail3] BIT  , [TestResult3] BIT  , [TestDetail4] BIT  , [TestResult4] BIT  , [TestDetail5] BIT  , [TestResult5] BIT  , [TestDetail6] BIT  , [TestResult6] BIT  , [TestDetail7] BIT  , [TestResult7] BIT  , [TestDetail8] BIT  , [TestResult8] BIT  CONSTRAINT pk_tblVisInspectionWeldingHeader, PRIMARY KEY ([ProcedureName], [CustomerNumber], [IDNumber], [TestNumber], [ResultNumber])   CONSTRAINT  fk_tblVisInspectionWeldingHeader_tblResultsHeader FOREIGN KEY ([ProcedureName], [CustomerNumber], [IDNumber], [TestNumber]) REFERENCES [tblResultsHeader]   ON DELETE CASCADE  ON UPDATE CASCADE  ); ";
                sCreateDbStmt += "CREATE TABLE [tblVisInspectionWeldingResults] ([ProcedureName] VARCHAR2 (50)  , [CustomerNumber] VARCHAR2 (50)  DEFAULT '0001' , [IDNumber] VARCHAR2 (50)  , [TestNumber] INT  DEFAULT 0 , [ResultNumber] INT  DEFAULT 0 , [VisTestNumber] INT  DEFAULT 0 , [InspectionNumber] INT  DEFAULT 0 , [InspectionResult] BIT  CONSTRAINT pk_tblVisInspectionWeldingResults, PRIMARY KEY ([ProcedureName], [CustomerNumber], [IDNumber], [TestNumber], [ResultNumber], [VisTestNumber], [InspectionNumber])   CONSTRAINT  fk_tblVisInspectionWeldingResults_tblVisInspectionWeldingHeader FOREIGN KEY ([ProcedureName], [CustomerNumber], [IDNumber], [TestNumber], [ResultNumber]) REFERENCES [tblVisInspectionWeldingHeader]   ON DELETE CASCADE  ON UPDATE CASCADE  ); ";

                // Table's indices creation
                sCreateDbStmt += "CREATE INDEX idx_tblCompany_KeyCode ON [tblCompany]([KeyCode]); ";
                // Indexes cover columns searched on their own, such as IDNumber or ProcedureName,
                // and the foreign-key column sets that join a child to its parent.
                sCreateDbStmt += "CREATE INDEX idx_tblIDNumbers_CustomerNumber ON [tblIDNumbers]([CustomerNumber]); ";
                sCreateDbStmt += "CREATE INDEX idx_tblIDNumbers_IDNumber ON [tblIDNumbers]([IDNumber]); ";
                sCreateDbStmt += "CREATE INDEX idx_tblIDNumbers_tblCustomertblIDNumbers ON [tblIDNumbers]([CustomerNumber]); ";
                sCreateDbStmt += "CREATE INDEX idx_tblIDNumbers_tblIDNumbersProcedureName ON [tblIDNumbers]([ProcedureName]); ";
                sCreateDbStmt += "CREATE INDEX idx_tblResultsHeader_CustomerNumber ON [tblResultsHeader]([CustomerNumber]); ";
                sCreateDbStmt += "CREATE INDEX idx_tblResultsHeader_IDNumber ON [tblResultsHeader]([IDNumber]); ";
                sCreateDbStmt += "CREATE INDEX idx_tblResultsHeader_ProcedureName ON [tblResultsHeader]([ProcedureName]); ";
                sCreateDbStmt += "CREATE INDEX idx_tblResultsHeader_tblIDNumberstblResultsHeader ON [tblResultsHeader]([CustomerNumber],[IDNumber]); ";
                sCreateDbStmt += "CREATE INDEX idx_tblResults_CustomerNumber ON [tblResults]([CustomerNumber]); ";
                sCreateDbStmt += "CREATE INDEX idx_tblResults_IDNumber ON [tblResults]([IDNumber]); ";
                sCreateDbStmt += "CREATE INDEX idx_tblResults_tblResultsHeadertblResults ON [tblResults]([ProcedureName],[CustomerNumber],[IDNumber],[TestNumber]); ";
                sCreateDbStmt += "CREATE INDEX idx_tblResults_tblResultsProcedureName ON [tblResults]([ProcedureName]); ";
                sCreateDbStmt += "CREATE INDEX idx_tblResults_tblResultsProcedureStepNumber ON [tblResults]([ProcedureStepNumber]); ";
                sCreateDbStmt += "CREATE INDEX idx_tblSecutestRegistration_KeyCode ON [tblSecutestRegistration]([KeyCode]); ";
                sCreateDbStmt += "CREATE INDEX idx_tblVisInspectionWeldingHeader_IDNumber ON [tblVisInspectionWeldingHeader]([IDNumber]); ";
                sCreateDbStmt += "CREATE INDEX idx_tblVisInspectionWeldingHeader_tblResultsHeadertblVisInspectionWeldingHeader ON [tblVisInspectionWeldingHeader]([ProcedureName],[CustomerNumber],[IDNumber],[TestNumber]); ";
                sCreateDbStmt += "CREATE INDEX idx_tblVisInspectionWeldingResults_IDNumber ON [tblVisInspectionWeldingResults]([IDNumber]); ";
                sCreateDbStmt += "CREATE INDEX idx_tblVisInspectionWeldingResults_tblVisInspectionWeldingHeadertblVisInspectionWeldingResults ON [tblVisInspectionWeldingResults]([ProcedureName],[CustomerNumber],[IDNumber],[TestNumber],[ResultNumber]); ";

                // Script execution
                SQLiteCommand cmd = new SQLiteCommand(sCreateDbStmt, ThreadMEM_SQL_Connection);
                // All statements go in one command text, and System.Data.SQLite runs them one
                // after another. There is no explicit transaction, so tables created before a
                // failing statement stay in the database while the method returns false.
                cmd.ExecuteNonQuery();

                return true;
            } catch (Exception ex)
            {
                dumpWrite("SQL_CreateDB ERR ex: " + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Returns true only when each of the four listed tables exists and has its listed columns.
        /// The loop stops at the first table that fails, and SQL_TableExists has already logged
        /// which table or column is missing.
        /// </summary>
        private bool SQL_CheckDB(SQLiteConnection dbConnection, string sSqlFileName)
        {
            CheckTablesColumns_str[] tablesColumns = new CheckTablesColumns_str[] {
            new CheckTablesColumns_str(TABLE_CUSTOMERS, new string[] {TABLE_COLUMN_CustomerNumber, TABLE_COLUMN_CustomerName}) ,
            new CheckTablesColumns_str(TABLE_IDNUMBERS, new string[] {TABLE_COLUMN_CustomerNumber, TABLE_COLUMN_IDNumber}) ,
            new CheckTablesColumns_str(TABLE_RESULTSHEADERS, new string[] {TABLE_COLUMN_CustomerNumber, TABLE_COLUMN_IDNumber, TABLE_COLUMN_TestNumber}) ,
            new CheckTablesColumns_str(TABLE_RESULTS, new string[] {TABLE_COLUMN_CustomerNumber, TABLE_COLUMN_IDNumber,TABLE_COLUMN_IDNumber,TABLE_COLUMN_TestNumber,TABLE_COLUMN_ResultNumber}) };
            foreach (CheckTablesColumns_str t in tablesColumns)
            {
                if (!SQL_TableExists(dbConnection, t.sTable, t.sColumns))
                {
                    return false;
                }
            }
            return true;
        }
        /// <summary>
        /// Uses two sources. sqlite_master answers whether a table of that name exists. The
        /// provider's Columns schema collection, loaded once up front, answers for each requested
        /// column. A null or empty chkColumn checks the table alone, and any exception, including
        /// one from the schema load, yields false.
        /// </summary>
        private bool SQL_TableExists(SQLiteConnection dbConnection, string tableName, string[] chkColumn)
        {
            try
            {
                DataTable dbTableData = dbConnection.GetSchema("Columns");
                using (SQLiteCommand cmd = new SQLiteCommand())
                {
                    cmd.CommandType = CommandType.Text;
                    cmd.Connection = dbConnection;

                    cmd.CommandText = "SELECT COUNT(*) AS QtRecords FROM sqlite_master WHERE type = 'table' AND name =  @name";
                    cmd.Parameters.AddWithValue("@name", tableName);

                    // COUNT(*) comes back as a 64-bit value. Zero means sqlite_master holds no row
                    // of type table with this name.
                    if (Convert.ToInt32(cmd.ExecuteScalar()) == 0)
                    {
                        dumpWrite("SQL_TableExists table not present: " + tableName);
                        return false;
                    }

                    // each needed column must exist
                    if (chkColumn != null && chkColumn.Length > 0)
                    {
                        foreach (string columnName in chkColumn)
                        {
                            // The column and table names are placed in single quotes inside a
                            // DataTable.Select filter. A column counts as present only when a
                            // schema row matches both names.
                            if (dbTableData.Select("COLUMN_NAME='" + columnName + "' AND TABLE_NAME='" + tableName + "'").Length == 0)
                            {
                                dumpWrite("SQL_TableExists table <" + tableName + "> column not present: " + columnName);
                                return false;
                            }
                        }
                    }

                    return true;
                }
            } catch (Exception ex)
            {
                dumpWrite("SQL_TableExists ERR ex: " + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Returns the number of records added, or -1 when the file cannot be read or any record
        /// fails to write. In not-measured mode lines are only collected, so the result is 0.
        /// Records added before a failure stay in the database.
        /// </summary>
        private int SQL_ImportPM(SQLiteConnection dbConnection, string fNamePM, bool bReadNotMeasured)
        {
            string[] allLines = null;
            try {
                // Decodes with code page 437. ReadAllLines splits on CR, LF and CRLF, so each
                // array entry is one text line.
                allLines = File.ReadAllLines(fNamePM, Encoding.GetEncoding(437));
            } catch (Exception ex)
            {
                allLines = null;
                dumpWrite("SQL_ImportPM ERR reading PM file ex: " + ex.Message);
                return -1;
            }

            if (allLines == null)
            {
                dumpWrite("SQL_ImportPM ERR incorrect PM file");
                return -1;
            }

            int iRecordCount = 0;

            // first line contains file header - and only one header
            for (int iLineNo = 1; iLineNo < allLines.Length; ++iLineNo)
            {
                string sLine = allLines[iLineNo].Trim();
                // Removes any CR or LF still inside the trimmed text, so such characters cannot
                // reach the field values.
                string sLineNoCR = Regex.Replace(sLine, @"[\r\n]", "");

                if (sLineNoCR.Length == 0)
                {
                    continue;
                }

                // Fields in one line are separated by NUL characters, and each field has the form
                // number,value. Splitting at the first comma only keeps later commas in the value,
                // so "7,a,b" gives field 7 with value "a,b".
                string[] fields = sLineNoCR.Split(new char[] { '\0' });
                Dictionary<int, string> dicRecordFields = new Dictionary<int, string>();
                foreach (string field in fields)
                {
                    if (field.Trim().Length == 0)
                    {
                        continue;
                    }
                    string[] fieldNrVal = field.Trim().Split(new char[] { ',' }, 2);
                    if (fieldNrVal.Length < 2)
                    {
                        continue;
                    }
                    int fieldNr = 0;
                    // A field number that does not parse, or is zero or negative, drops that field
                    // but not the line.
                    if (!IntTryParse(fieldNrVal[0], out fieldNr) || fieldNr <= 0)
                    {
                        continue;
                    }
                    // Numbers above MAX_PM_FLD are dropped, except IXRADOR_IS_BLOCK_MEASURED. That
                    // field is also the only one kept with an empty value, so an empty flag is
                    // stored and differs from an absent one.
                    if (fieldNr > MAX_PM_FLD && fieldNr != (int) PCDOC_FIELDS.IXRADOR_IS_BLOCK_MEASURED)
                    {
                        continue;
                    }
                    string sKeyNormalized = fieldNrVal[1].Trim();
                    if (sKeyNormalized.Length == 0 && fieldNr != (int)PCDOC_FIELDS.IXRADOR_IS_BLOCK_MEASURED)
                    {
                        continue;
                    }

                    // Add throws when one line repeats a field number. That exception is not
                    // caught in this method and ends the whole import.
                    dicRecordFields.Add(fieldNr, sKeyNormalized);
                }

                int iRet;
                // In not-measured mode the line is stored in memory and nothing is counted.
                // Otherwise it is written at once, and the first failed record ends the import
                // with -1.
                if (bReadNotMeasured)
                {
                    iRet = SQL_AnalyzeNotMeasuredPM(dicRecordFields);
                }
                else
                {
                    iRet = SQL_AddRecordPM(dbConnection, dicRecordFields);
                    if (iRet < 0)
                    {
                        dumpWrite("SQL_ImportPM ERR cannot add record to DB");
                        return -1;
                    }
                    if (iRet > 0)
                    {
                        // Only a return of 1 counts. A 0, meaning the record already exists, is
                        // skipped without error.
                        iRecordCount++; // an added record has found
                    }
                }
            }

            dumpWrite("SQL_ImportPM imported n=" + iRecordCount);
            return iRecordCount;
        }

        /// <summary>
        /// Writes one parsed record in foreign-key order: customer, device ID number, results
        /// header, results. Each step uses keys from the one before. Returns 1 when added, 0 when
        /// SQL_Resolve_IDNumber reports the record as present, and -1 on any failure. Rows written
        /// by earlier steps are not undone here.
        /// </summary>
        private int SQL_AddRecordPM(SQLiteConnection dbConnection, Dictionary<int, string> fields)
        {
            string sIDCustomer = SQL_Resolve_CustomerNumber(dbConnection, fields);
            // An empty string is the failure signal of SQL_Resolve_CustomerNumber, which itself
            // turns an empty customer name into "unknown".
            if (sIDCustomer == string.Empty)
            {
                dumpWrite("SQL_AddRecordPM ERR Customer cannot be resolved");
                return -1;
            }

            string sIDNumber = string.Empty;
            string sProcedureNr = string.Empty;
            string sTestNr = string.Empty;

            // The out values give the ID number, procedure and test number used for the header and
            // result rows. A negative result is an error, 0 means the record exists, and anything
            // positive continues.
            int iRet = SQL_Resolve_IDNumber(dbConnection, sIDCustomer, fields, out sIDNumber, out sProcedureNr, out sTestNr);
            if (iRet < 0)
            {
                dumpWrite("SQL_AddRecordPM ERR IDNumber cannot be resolved");
                return -1;
            }
            if (iRet == 0)
            {
                dumpWrite("SQL_AddRecordPM record already exists - skipped");
                return 0;
            }

            if (!SQL_Resolve_ResultsHeader(dbConnection, sIDCustomer, sIDNumber, sTestNr, sProcedureNr, fields))
            {
                dumpWrite("SQL_AddRecordPM ERR ResultsHeader cannot be resolved");
                return -1;
            }

            if (!SQL_Resolve_Results(dbConnection, sIDCustomer, sIDNumber, sTestNr, sProcedureNr, fields))
            {
                dumpWrite("SQL_AddRecordPM ERR Results cannot be resolved");
                return -1;
            }

            return 1;
        }

        /// <summary>
        /// Keeps a parsed line in ThreadMEM_LOG_MEM_Inventory under its customer and ID number, so
        /// several lines for one device collapse to one entry. SQL_AddNotMeasuredRecords writes
        /// that entry later. The method always returns 0.
        /// </summary>
        private int SQL_AnalyzeNotMeasuredPM(Dictionary<int, string> fields)
        {
            string sIDCustomer = getSafeDictionary(fields, PCDOC_FIELDS.MT5_ID_CUSTOMER);
            string sIDNumber = getSafeDictionary(fields, PCDOC_FIELDS.MT5_ID_NR);
            if (sIDNumber == string.Empty)
            {
                dumpWrite("SQL_AnalyzeNotMeasuredPM ERR sIDNumber empty");
                sIDNumber = "unknown";
            }
            // With customer "Shop" and ID "17" the key is "Shop@17". An empty customer stays empty
            // and gives "@17", while an empty ID becomes "unknown" and gives "Shop@unknown".
            string sDictionaryKey = sIDCustomer+"@"+sIDNumber;

            Dictionary<int, string> dicOLD = new Dictionary<int, string>();

            // A stored entry whose IXRADOR_IS_BLOCK_MEASURED value is "X" is never replaced. Any
            // other stored entry is overwritten by the newest line, whatever that line's flag.
            // Flags "", "X", "" for one key leave the "X" line stored, while "", "" leave the last
            // line. The indexer needs the stored entry to carry that field.
            if (ThreadMEM_LOG_MEM_Inventory.TryGetValue(sDictionaryKey, out dicOLD))
            {
                string sOLD_NOT_MEASURED = dicOLD[(int) PCDOC_FIELDS.IXRADOR_IS_BLOCK_MEASURED];
                if (sOLD_NOT_MEASURED != "X") {
                    ThreadMEM_LOG_MEM_Inventory[sDictionaryKey] = fields;
                }
            } else
            {
                ThreadMEM_LOG_MEM_Inventory.Add(sDictionaryKey, fields);
            }

            return 0;
        }

        /// <summary>
        /// Writes each collected entry whose flag is not "X" through SQL_AddRecordPM, and returns
        /// how many were added. Entries already present count 0. The first failure returns -1 and
        /// leaves earlier records in place. Each entry must hold the IXRADOR_IS_BLOCK_MEASURED
        /// field, because it is read by indexer.
        /// </summary>
        private int SQL_AddNotMeasuredRecords(SQLiteConnection dbConnection)
        {
            int iRecordCount = 0;

            foreach (Dictionary<int, string> fields in ThreadMEM_LOG_MEM_Inventory.Values) {
                string sNotMeasuredPM = fields[(int) PCDOC_FIELDS.IXRADOR_IS_BLOCK_MEASURED];
                if (sNotMeasuredPM != "X")
                {
                    int iRet = SQL_AddRecordPM(dbConnection, fields);
                    if (iRet < 0)
                    {
                        dumpWrite("SQL_AddNotMeasuredRecords ERR");
                        return -1;
                    }
                    if (iRet > 0)
                        iRecordCount++;
                }
            }

            return iRecordCount;
        }

        /// <summary>
        /// Maps a record's customer name to its CustomerNumber by looking the name up. When no row
        /// matches, it inserts a new customer with the next number. Returns that number, or an
        /// empty string on any failure, which callers treat as an error.
        /// </summary>
        private string SQL_Resolve_CustomerNumber(SQLiteConnection dbConnection, Dictionary<int, string> fields)
        {
            string sCustomerName = string.Empty;
            try
            {
                sCustomerName = getSafeDictionary(fields, PCDOC_FIELDS.MT5_ID_CUSTOMER);
                // Lines without a customer share the name "unknown", so they all resolve to one
                // customer row.
                if (sCustomerName == string.Empty)
                {
                    sCustomerName = "unknown";
                    dumpWrite("SQL_Resolve_CustomerNumber customer empty -> " + sCustomerName);
                }
                else
                {
                    dumpWrite("SQL_Resolve_CustomerNumber customer=<"+sCustomerName+">");
                }

                string sCustomerNumber = string.Empty;
                string sQuery = "SELECT "+ TABLE_COLUMN_CustomerNumber + " FROM " + TABLE_CUSTOMERS + " WHERE " + TABLE_COLUMN_CustomerName + " = @customerName";
                using (SQLiteCommand cmd = new SQLiteCommand(sQuery, dbConnection))
                {
                    cmd.Parameters.AddWithValue("@customerName", sCustomerName);
                    using (SQLiteDataReader rdr = cmd.ExecuteReader())
                    {
                        // Only the first row with this name is read. A row that exists but has an
                        // empty number is an error, not a reason to create another customer.
                        if (rdr.Read())
                        {
                            sCustomerNumber = SQL_GetSafeDbValue(rdr, TABLE_COLUMN_CustomerNumber);
                            if (sCustomerNumber == string.Empty)
                            {
                                dumpWrite("SQL_Resolve_CustomerNumber ERR empty customer-ID for customer name");
                                return string.Empty;
                            }
                        }
                        rdr.Close();
                    }
                }

                // Reached only when no row matched the name. The whole customer table is read to
                // derive the next number.
                if (sCustomerNumber == string.Empty)
                {
                    sQuery = "SELECT " + TABLE_COLUMN_CustomerNumber + ", " + TABLE_COLUMN_CustomerName + " FROM " + TABLE_CUSTOMERS;
                    DataTable dt = new DataTable();
                    using (SQLiteCommand cmd = new SQLiteCommand(sQuery, dbConnection))
                    using (SQLiteDataAdapter adapter = new SQLiteDataAdapter(cmd))
                        adapter.Fill(dt);

                    // The new number continues the numbers of greatest length. iMaxNumberLen
                    // starts at 5, a longer length from SQL_getNumberOfDigits resets the running
                    // maximum, and only the leading substring of that length is parsed. Lengths of
                    // 5 for "00007" and "00012" give 12 and a new "00013". An empty table gives
                    // "00001". A row yielding length 6 with prefix 123456 gives "123457".
                    long iMaxNumber = 0;
                    int iMaxNumberLen = 5;
                    foreach (DataRow row in dt.Rows)
                    {
                        string sCustomerNumberTmp = SQL_GetSafeDbValue(row, TABLE_COLUMN_CustomerNumber);
                        int iNumberLen = SQL_getNumberOfDigits(sCustomerNumberTmp);
                        // Numbers whose length is below the current maximum length are ignored, so
                        // "00099" does not count once a six-digit number has been seen.
                        if (iNumberLen >= iMaxNumberLen)
                        {
                            if (iNumberLen > iMaxNumberLen)
                            {
                                iMaxNumber = 0;
                                iMaxNumberLen = iNumberLen;
                            }
                            long iNumberTmp = 0;
                            if (LongTryParse(sCustomerNumberTmp.Substring(0, iNumberLen), out iNumberTmp))
                            {
                                if (iNumberTmp > iMaxNumber)
                                {
                                    iMaxNumber = iNumberTmp;
                                }
                            }
                        }
                    }
                    // Keeps the +1 below from overflowing.
                    if (iMaxNumber >= Int64.MaxValue)
                    {
                        dumpWrite("SQL_Resolve_CustomerNumber ERR cannot add customer number - max long is present in DB");
                        return string.Empty;
                    }

                    // Builds a zero-padding format of iMaxNumberLen digits. With length 5 the
                    // format is "{0:D5}", which turns 13 into "00013".
                    string numberFormat = "{0:D" + string.Format("{0:D}", iMaxNumberLen) + "}";
                    sCustomerNumber = string.Format(numberFormat, iMaxNumber + 1);

                    // add record to TABLE_CUSTOMERS
                    Dictionary<string, string> list = SQL_GetColumns(dbConnection, TABLE_CUSTOMERS);
                    if (list == null)
                    {
                        dumpWrite("SQL_Resolve_CustomerNumber ERR cannot access TABLE_CUSTOMERS");
                        return string.Empty;
                    }
                    list[TABLE_COLUMN_CustomerNumber] = sCustomerNumber;
                    list[TABLE_COLUMN_CustomerName] = sCustomerName;
                    list[TABLE_COLUMN_Timestamp] = SQL_FormatDateTime(DateTime.Now);

                    dumpWrite("SQL_Resolve_CustomerNumber adding Customer: ID=<" + sCustomerNumber + ">, Name=<" + sCustomerName + ">");
                    // Column names and values come from SQL_GetColumnsNames and
                    // SQL_GetColumnsValues and are written into the statement text, not passed as
                    // parameters.
                    sQuery = "insert into " + TABLE_CUSTOMERS + " (" + SQL_GetColumnsNames(list) + ") values (" + SQL_GetColumnsValues(list) + ")";
                    using (SQLiteCommand cmd = new SQLiteCommand(sQuery, dbConnection))
                        cmd.ExecuteNonQuery();
                }

                return sCustomerNumber;
            } catch (Exception ex)
            {
                // Any exception, including one from the insert, yields an empty string, which
                // SQL_AddRecordPM reports as an unresolved customer.
                dumpWrite("SQL_Resolve_CustomerNumber ERR reading TABLE_CUSTOMERS ex: " + ex.Message);
                return string.Empty;
            }
        }
    }
}
