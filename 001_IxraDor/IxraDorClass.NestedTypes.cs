/*
 * Declares the data types nested in IxraDorClass: parameter and command records, result and
 * tester-information objects exposed to COM, lookup tables that map SQL column names to database
 * field descriptors, a millisecond wait helper and device identity records. A MeasurementResult
 * owns three MeasurementResultValue objects, and its copy constructor builds new value objects
 * rather than sharing them. The three SQL_ColumnFields_* classes and ProcedureNameToMessType fill
 * their static dictionaries in static constructors, which run once, before the first access to
 * each class. SQL_ColumnField_STR checks in its constructors that a descriptor has a PCDOC field
 * exactly when its type is neither FLDTYP_SPECIAL nor FLDTYP_TIMESTAMP.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace IxraDor
{
    public partial class IxraDorClass
    #region ####################### struct declarations #######################
    {
        /// <summary>
        /// Value type holding the settings of one measurement function. Assigning it, or reading it
        /// from an array or list, yields a copy, so editing that copy leaves the stored entry
        /// unchanged.
        /// </summary>
        struct ParamsFunctionMEB_str
        {
            /// <summary>
            /// Sets all nine fields from the arguments. The last two parameters default to false,
            /// so callers pass them only when they need true.
            /// </summary>
            public ParamsFunctionMEB_str(int _inxMEB, MeasurementFunction _idFun,
                     int _iPrecision, int _iUnitFactor, int _iStabilizationTime, bool _mA_Stabilization,
                       bool _forDeviceMEB, bool _isRISO = false, bool _isRCD = false)
            {
                inxMEB = _inxMEB;
                idFun = _idFun;
                iPrecision = _iPrecision;
                iUnitFactor = _iUnitFactor;
                iStabilizationTime = _iStabilizationTime;
                mA_Stabilization = _mA_Stabilization;
                forDeviceMEB = _forDeviceMEB;
                isRISO = _isRISO;
                isRCD = _isRCD;
            }

            /// <summary>
            /// Public mutable fields with no range checks; the constructor stores whatever values
            /// it is given.
            /// </summary>
            public int inxMEB;
            public MeasurementFunction idFun;
            public int iPrecision;
            public int iUnitFactor;
            public int iStabilizationTime;
            public bool mA_Stabilization;
            public bool forDeviceMEB;
            public bool isRISO;
            public bool isRCD;
        }
        #endregion


        // <summary>
        // Summary description for MeasurementResultValue.
        // </summary>
        [Guid("747F3C3C-F525-36D2-95B7-01647C63A37C")]
        [ClassInterface(ClassInterfaceType.AutoDual)]
        public class MeasurementResultValue
        {
            /// <summary>
            /// Backing fields for the three properties. The parameterless constructor sets them so
            /// that a new value reads as MVAL_NoValue with an empty string and 0.
            /// </summary>
            private string _vString;
            private double _vValue;
            private IxraDorClass.MeasurementValueState _vState;
            /// <summary>
            /// The setter stores any string, including null. The implicit string conversion below
            /// returns this value unchanged.
            /// </summary>
            public string vString
            {
                get { return _vString; }
                set { _vString = value; }
            }
            public double vValue
            {
                get { return _vValue; }
                set { _vValue = value; }
            }
            /// <summary>
            /// The state is kept apart from vValue and vString. Nothing in this class changes the
            /// state when the value or string is set, so callers must update all three themselves.
            /// </summary>
            public IxraDorClass.MeasurementValueState vState
            {
                get { return _vState; }
                set { _vState = value; }
            }
            /// <summary>
            /// Starts as "no value" with an empty string rather than null, so the string conversion
            /// of a fresh instance yields "".
            /// </summary>
            public MeasurementResultValue() : base()
            {
                _vState = MeasurementValueState.MVAL_NoValue;
                _vString = string.Empty;
                _vValue = 0;
            }
            /// <summary>
            /// Copies the state, string and number from iInst. Strings are immutable and the other
            /// two fields are value types, so later changes to either object do not affect the
            /// other. A null iInst throws NullReferenceException.
            /// </summary>
            public MeasurementResultValue(MeasurementResultValue iInst) : base()
            {
                _vState = iInst._vState;
                _vString = iInst._vString;
                _vValue = iInst._vValue;
            }

            /// <summary>
            /// Lets the object be used wherever a string is expected by returning vString.
            /// Converting a null reference throws NullReferenceException, because the property is
            /// read on it.
            /// </summary>
            public static implicit operator string(MeasurementResultValue instance)
            {
                return instance.vString;
            }

            /// <summary>
            /// Returns vValue whatever vState holds. For example, a default-constructed value with
            /// state MVAL_NoValue converts to 0.0, so callers must check vState to tell "no value"
            /// from a real zero.
            /// </summary>
            public static implicit operator double(MeasurementResultValue instance)
            {
                return instance.vValue;
            }
        } // class MeasurementResultValue

        // <summary>
        // Summary description for MeasurementResult.
        // </summary>
        [Guid("709558D4-6846-3EAF-B993-87F3FB77CB47")]
        [ClassInterface(ClassInterfaceType.AutoDual)]
        public class MeasurementResult
        {
            /// <summary>
            /// The momentary, minimum and maximum readings, each a separate MeasurementResultValue,
            /// plus a state for the whole result and the unit text.
            /// </summary>
            private MeasurementResultValue _vMomentary;
            private MeasurementResultValue _vMin;
            private MeasurementResultValue _vMax;
            private IxraDorClass.MeasurementValueState _rState;
            private string _vUnit;

            /// <summary>
            /// The setter accepts any reference, including null or an object shared with another
            /// result. The copy constructor below reads all three value objects and needs them to
            /// be non-null.
            /// </summary>
            public MeasurementResultValue vMomentary
            {
                get { return _vMomentary; }
                set { _vMomentary = value; }
            }

            public MeasurementResultValue vMin
            {
                get { return _vMin; }
                set { _vMin = value; }
            }

            public MeasurementResultValue vMax
            {
                get { return _vMax; }
                set { _vMax = value; }
            }

            /// <summary>
            /// The state of the whole result, held separately from the vState of each of the three
            /// values; no code here keeps them in step.
            /// </summary>
            public MeasurementValueState rState
            {
                get { return _rState; }
                set { _rState = value; }
            }

            public string vUnit
            {
                get { return _vUnit; }
                set { _vUnit = value; }
            }

            /// <summary>
            /// Public parameterless constructor that gives each of the three slots its own new
            /// value object, so none of them is null or shared after construction. The overall
            /// state starts as MVAL_NoValue and the unit as "".
            /// </summary>
            public MeasurementResult()
            {
                vMomentary = new MeasurementResultValue();
                vMin = new MeasurementResultValue();
                vMax = new MeasurementResultValue();
                rState = MeasurementValueState.MVAL_NoValue;
                vUnit = string.Empty;
            }

            /// <summary>
            /// Same as the public constructor, except that the overall state is chosen by the
            /// caller. The three values still start as MVAL_NoValue, 0 and "".
            /// </summary>
            internal MeasurementResult(MeasurementValueState _rState)
            {
                vMomentary = new MeasurementResultValue();
                vMin = new MeasurementResultValue();
                vMax = new MeasurementResultValue();
                rState = _rState;
                vUnit = string.Empty;
            }

            /// <summary>
            /// Deep copy. Each slot gets a new MeasurementResultValue built from the source's slot,
            /// so changing a value in the copy leaves srcResult untouched. It reads the source's
            /// private fields directly, which is allowed inside the same class. A null source, or a
            /// null slot in it, throws NullReferenceException.
            /// </summary>
            internal MeasurementResult(MeasurementResult srcResult) : base()
            {
                vMomentary = new MeasurementResultValue(srcResult._vMomentary);
                vMin = new MeasurementResultValue(srcResult._vMin);
                vMax = new MeasurementResultValue(srcResult._vMax);
                rState = srcResult._rState;
                vUnit = srcResult._vUnit;
            }
        } // class MeasurementResult

        /// <summary>
        /// Describes how one measurement function is sent and limited: the command string, the
        /// format and range of its nominal value, its scaling factors, polarity behaviour, unit and
        /// optional device restriction. This is a class, so every holder of an entry shares the
        /// same object, and a change made through one reference is seen by all.
        /// </summary>
        private class MyFunCmdStr_STR
        {
            public MeasurementFunction mfun; // measurement function
            public string cmd;            // SEC command string
            public int dig1;              // nominal value digits before decimal point
            public int dig2;              // nominal value digits after decimal point
            public double valMin;         // minimum for nominal value
            public double valMax;         // maximum for nominal value
            public MinMaxMode minmaxMode; // min and max meaning

            public double fac1n; // factor for nominal value indexed 1 ... 2
            public double fac3n; // factor for nominal value index 3
            public double fac1st; // factor for measurement time index 1
            public int minDurationS; // minimum duration to display in case of continuous meaurement mode
            public int polarityOn;   // polarity reversal activated
            public bool polarityMON; // polarity can be modified while measuring
                                     // <code>true</code> if polarity reversal can be modified in meas. mode.
                                     // Also valid for output function settings.
            public bool regMOF;     // an 'MOFF' command is sent after reg

            public int inx1ST;         // 0 .. not usable (<code>functId</code> is used instead);
                                       // usable as the first function parameter (0..3)
            public int cmdParam;     // optional second command parameter when sending the command, 0 .. not used
            public string unit;        // physical unit
            public S3DEV_DEVTYPE onlyDev; // this function is to be used (displayed, sent, executed) only 
            // for a given device type

            public MyFunCmdStr_STR(MeasurementFunction _mfun, string _cmd, int _dig1, int _dig2,
                    double _valMin, double _valMax, MinMaxMode _minmaxMode,
                    double _fac1n, double _fac3n, double _fac1st, int _minDurationS, int _polarityOn,
                    bool _polarityMON, bool _regMOF, int _inx1ST, int _cmdParam, string _unit, S3DEV_DEVTYPE _onlyDev)
            {
                // Copies each of the eighteen arguments into the field of the same meaning, in
                // order, with no range or consistency checks. For example, valMin greater than
                // valMax, or negative digit counts, are stored as given.
                mfun = _mfun;
                cmd = _cmd;
                dig1 = _dig1;
                dig2 = _dig2;
                valMin = _valMin;
                valMax = _valMax;
                minmaxMode = _minmaxMode;
                fac1n = _fac1n;
                fac3n = _fac3n;
                fac1st = _fac1st;
                minDurationS = _minDurationS;
                polarityOn = _polarityOn;
                polarityMON = _polarityMON;
                regMOF = _regMOF;
                inx1ST = _inx1ST;
                cmdParam = _cmdParam;
                unit = _unit;
                onlyDev = _onlyDev;
            }
        }

        // <summary>
        // Summary description for TesterInfo.
        // </summary>
        [Guid("7F8E08FD-7685-4222-8B24-419AA75F37EC")]
        [ClassInterface(ClassInterfaceType.AutoDual)]
        public class TesterInfo
        {
            /// <summary>
            /// Tester name, version and serial number, followed by one flag per optional feature.
            /// The constructor sets the strings to "" and the flags to false.
            /// </summary>
            private string _sName; // Tester name
            private string _sVer; // Tester version
            private string _sSN; // Tester serial number
            /// <summary>
            /// Stored separately from the individual option flags. Nothing in this class derives it
            /// from them or sets them from it, so setting bOption_RCD, for example, leaves
            /// bOptionsPresent false.
            /// </summary>
            private bool _bOptionsPresent; // Information about options present
            private bool _bOption_RCD;
            private bool _bOption_VDE544;
            private bool _bOption_EN62353;
            private bool _bOption_ACImpedanz;
            private bool _bOption_Standby;
            private bool _bOption_RCD500;
            private bool _bOption_Taste;
            private bool _bOption_Schutz10A;
            private bool _bOption_Bluetooth;
            private bool _bOption_Uiso1500V;
            private bool _bOption_Clamp;
            public string sName
            {
                get { return _sName; }
                set { _sName = value; }
            }
            public string sVer
            {
                get { return _sVer; }
                set { _sVer = value; }
            }
            public string sSN
            {
                get { return _sSN; }
                set { _sSN = value; }
            }
            public bool bOptionsPresent
            {
                get { return _bOptionsPresent; }
                set { _bOptionsPresent = value; }
            }
            public bool bOption_RCD
            {
                get { return _bOption_RCD; }
                set { _bOption_RCD = value; }
            }
            public bool bOption_VDE544
            {
                get { return _bOption_VDE544; }
                set { _bOption_VDE544 = value; }
            }
public bool bOption_EN62353
            {
                get { return _bOption_EN62353; }
                set { _bOption_EN62353 = value; }
            }
            public bool bOption_ACImpedanz
            {
                get { return _bOption_ACImpedanz; }
                set { _bOption_ACImpedanz = value; }
            }
            public bool bOption_Standby
            {
                get { return _bOption_Standby; }
                set { _bOption_Standby = value; }
            }
            public bool bOption_RCD500
            {
                get { return _bOption_RCD500; }
                set { _bOption_RCD500 = value; }
            }
            public bool bOption_Taste
            {
                get { return _bOption_Taste; }
                set { _bOption_Taste = value; }
            }
            public bool bOption_Schutz10A
            {
                get { return _bOption_Schutz10A; }
                set { _bOption_Schutz10A = value; }
            }
            public bool bOption_Bluetooth
            {
                get { return _bOption_Bluetooth; }
                set { _bOption_Bluetooth = value; }
            }
            public bool bOption_Uiso1500V
            {
                get { return _bOption_Uiso1500V; }
                set { _bOption_Uiso1500V = value; }
            }
            public bool bOption_Clamp
            {
                get { return _bOption_Clamp; }
                set { _bOption_Clamp = value; }
            }
            /// <summary>
            /// The boolean fields would be false without these lines, but the string fields would
            /// be null. The explicit empty strings make a fresh instance report "" for name,
            /// version and serial number.
            /// </summary>
            public TesterInfo() : base()
            {
                _sName = string.Empty;
                _sVer = string.Empty;
                _sSN = string.Empty;
                _bOptionsPresent = false;
                _bOption_RCD = false;
                _bOption_VDE544 = false;
                _bOption_EN62353 = false;
                _bOption_ACImpedanz = false;
                _bOption_Standby = false;
                _bOption_RCD500 = false;
                _bOption_Taste = false;
                _bOption_Schutz10A = false;
                _bOption_Bluetooth = false;
                _bOption_Uiso1500V = false;
                _bOption_Clamp = false;
            }        
        } // class TesterInfo

        /// <summary>
        /// Pairs a table name with the column names expected in it. The array is stored by
        /// reference, so later changes to the caller's array show through sColumns.
        /// </summary>
        struct CheckTablesColumns_str
        {
            public CheckTablesColumns_str(string _sTable, string[] _sColumns)
            {
                sTable = _sTable;
                sColumns = _sColumns;
            }

            public string sTable;
            public string[] sColumns;
        }

        /// <summary>
        /// Maps procedure names to measurement type texts through a public static dictionary filled
        /// once by the static constructor. Several keys share a value: "prcMem62353Fest",
        /// "prcMem544Fest" and "prcMem70xSKIfest" all give "SKI Fest". Lookups use the default
        /// comparer, so keys are case-sensitive, and indexing a name that is not listed throws
        /// KeyNotFoundException, whereas TryGetValue reports false instead.
        /// </summary>
        private static class ProcedureNameToMessType
        {
            public static Dictionary<string, string> dictProcMess;
            static ProcedureNameToMessType()
            {
                dictProcMess = new Dictionary<string, string>();

                // Entries are set through the indexer rather than Add, so a repeated key would
                // replace the earlier value instead of throwing during type initialisation.
                dictProcMess["prcMem62353Fest"] = "SKI Fest";
                dictProcMess["prcMem62353Verl"] = "Verl";
                dictProcMess["prcMem62353SKII"] = "SKII akt";
                dictProcMess["prcMem62353SKIpas"] = "SKI pass";
                dictProcMess["prcMem62353SKIakt"] = "SKI akt";
                dictProcMess["prcMem544Fest"] = "SKI Fest";
                dictProcMess["prcMem544SKII"] = "SKII akt";
                dictProcMess["prcMem544SKI"] = "SKI akt";
                dictProcMess["prcMem70xSKIfest"] = "SKI Fest";
                dictProcMess["prcMem70xVerl"] = "Verl";
                // Both "prcMem70xVerl" and "prcMem70xSKIVerl" map to "Verl", so the reverse
                // direction, from text to procedure name, is not unique.
                dictProcMess["prcMem70xSKIVerl"] = "Verl";
                dictProcMess["prcMem70xSKIIpas"] = "SKII pass";
                dictProcMess["prcMem70xSKIIakt"] = "SKII akt";
                dictProcMess["prcMem70xSKIpas"] = "SKI pass";
                dictProcMess["prcMem70xSKIakt"] = "SKI akt";
            }
        }

        /// <summary>
        /// Links a function name and up to two parameter strings to three PCDOC fields, holding the
        /// measured value, the limit and the pass flag, together with the limit mode used for them.
        /// </summary>
        struct SQL_ResultValuesDefinitions_STR
        {
            public SQL_ResultValuesDefinitions_STR(string _sFunctionName, string _sParam1, string _sParam2,
                           PCDOC_FIELDS _pmField_value, PCDOC_FIELDS _pmField_limit, PCDOC_FIELDS _pmField_OK,
                           SQL_LIMIT_MODE _limitMode)
            {
                sFunctionName = _sFunctionName;
                sParam1 = _sParam1;
                sParam2 = _sParam2;
                pmField_value = _pmField_value;
                pmField_limit = _pmField_limit;
                pmField_OK = _pmField_OK;
                limitMode = _limitMode;
            }

            public string sFunctionName;
            public string sParam1;
            public string sParam2;
            public PCDOC_FIELDS pmField_value;
            public PCDOC_FIELDS pmField_limit;
            public PCDOC_FIELDS pmField_OK;
            public SQL_LIMIT_MODE limitMode;
        }

        /// <summary>
        /// Maps column names of the ID numbers table to field descriptors. Columns backed by a
        /// PCDOC field use the two-argument descriptor with a STRING or DATETIME type. All other
        /// columns use the one-argument descriptor, with TIMESTAMP or SPECIAL and no field. If two
        /// column-name constants held the same text, the later assignment would replace the earlier
        /// one.
        /// </summary>
        private static class SQL_ColumnFields_IDNUMBERS
        {
            public static Dictionary<string, SQL_ColumnField_STR> columnFields;
            static SQL_ColumnFields_IDNUMBERS()
            {
                columnFields = new Dictionary<string, SQL_ColumnField_STR>();

                // Each of these descriptive and setting columns is read from or written to its
                // PCDOC field as a string.
                columnFields[IxraDorClass.TABLE_IDNUMBERS_COLUMN_ORT]
                    = new SQL_ColumnField_STR(PCDOC_FIELDS.MT5_ID_ORT, SQL_ColumnField_Type.FLDTYP_STRING);
                columnFields[IxraDorClass.TABLE_IDNUMBERS_COLUMN_DESCRIPTION]
                    = new SQL_ColumnField_STR(PCDOC_FIELDS.MT5_ID_GERAT, SQL_ColumnField_Type.FLDTYP_STRING);
                columnFields[IxraDorClass.TABLE_IDNUMBERS_COLUMN_MANUF]
                    = new SQL_ColumnField_STR(PCDOC_FIELDS.MT5_ID_MANUF, SQL_ColumnField_Type.FLDTYP_STRING);
                columnFields[IxraDorClass.TABLE_IDNUMBERS_COLUMN_KLASS]
                    = new SQL_ColumnField_STR(PCDOC_FIELDS.MT5_ID_KLASS, SQL_ColumnField_Type.FLDTYP_STRING);
                columnFields[IxraDorClass.TABLE_IDNUMBERS_COLUMN_MNorm]
                    = new SQL_ColumnField_STR(PCDOC_FIELDS.MT5_ID_S3N_MNorm, SQL_ColumnField_Type.FLDTYP_STRING);
                columnFields[IxraDorClass.TABLE_IDNUMBERS_COLUMN_FactoryNumber]
                    = new SQL_ColumnField_STR(PCDOC_FIELDS.MT5_ID_S3N_FactoryNumber, SQL_ColumnField_Type.FLDTYP_STRING);
                columnFields[IxraDorClass.TABLE_IDNUMBERS_COLUMN_Schlange]
                    = new SQL_ColumnField_STR(PCDOC_FIELDS.MT5_ID_S3N_Schlange, SQL_ColumnField_Type.FLDTYP_STRING);
                columnFields[IxraDorClass.TABLE_IDNUMBERS_COLUMN_Querschnitt]
                    = new SQL_ColumnField_STR(PCDOC_FIELDS.MT5_ID_S3N_Querschnitt, SQL_ColumnField_Type.FLDTYP_STRING);
                columnFields[IxraDorClass.TABLE_IDNUMBERS_COLUMN_Heizlst]
                    = new SQL_ColumnField_STR(PCDOC_FIELDS.MT5_ID_S3N_Heizlst, SQL_ColumnField_Type.FLDTYP_STRING);
                columnFields[IxraDorClass.TABLE_IDNUMBERS_COLUMN_Leerlaufspannung]
                    = new SQL_ColumnField_STR(PCDOC_FIELDS.MT5_ID_S3N_Leerlaufspannung, SQL_ColumnField_Type.FLDTYP_STRING);
                columnFields[IxraDorClass.TABLE_IDNUMBERS_COLUMN_AnwTeile]
                    = new SQL_ColumnField_STR(PCDOC_FIELDS.MT5_ID_S3N_AnwTeile, SQL_ColumnField_Type.FLDTYP_STRING);
                columnFields[IxraDorClass.TABLE_IDNUMBERS_COLUMN_RCD_type]
                    = new SQL_ColumnField_STR(PCDOC_FIELDS.MT5_ID_S3N_RCD_type, SQL_ColumnField_Type.FLDTYP_STRING);
                columnFields[IxraDorClass.TABLE_IDNUMBERS_COLUMN_RCD_IN]
                    = new SQL_ColumnField_STR(PCDOC_FIELDS.MT5_ID_S3N_RCD_IN, SQL_ColumnField_Type.FLDTYP_STRING);
                columnFields[IxraDorClass.TABLE_IDNUMBERS_COLUMN_Leitf_ON]
                    = new SQL_ColumnField_STR(PCDOC_FIELDS.MT5_ID_S3N_Leitf_ON, SQL_ColumnField_Type.FLDTYP_STRING);
                columnFields[IxraDorClass.TABLE_IDNUMBERS_COLUMN_MorePE_ON]
                    = new SQL_ColumnField_STR(PCDOC_FIELDS.MT5_ID_S3N_MorePE_ON, SQL_ColumnField_Type.FLDTYP_STRING);
                columnFields[IxraDorClass.TABLE_IDNUMBERS_COLUMN_RPE_ON]
                    = new SQL_ColumnField_STR(PCDOC_FIELDS.MT5_ID_S3N_RPE_ON, SQL_ColumnField_Type.FLDTYP_STRING);
                columnFields[IxraDorClass.TABLE_IDNUMBERS_COLUMN_Riso_ON]
                    = new SQL_ColumnField_STR(PCDOC_FIELDS.MT5_ID_S3N_Riso_ON, SQL_ColumnField_Type.FLDTYP_STRING);
                columnFields[IxraDorClass.TABLE_IDNUMBERS_COLUMN_ZANGE_ON]
                    = new SQL_ColumnField_STR(PCDOC_FIELDS.MT5_ID_S3N_ZANGE_ON, SQL_ColumnField_Type.FLDTYP_STRING);
                columnFields[IxraDorClass.TABLE_IDNUMBERS_COLUMN_ELV_Teile]
                    = new SQL_ColumnField_STR(PCDOC_FIELDS.MT5_ID_S3N_ELV_Teile, SQL_ColumnField_Type.FLDTYP_STRING);
                columnFields[IxraDorClass.TABLE_IDNUMBERS_COLUMN_ELV_Mess_ON]
                    = new SQL_ColumnField_STR(PCDOC_FIELDS.MT5_ID_S3N_ELV_Mess_ON, SQL_ColumnField_Type.FLDTYP_STRING);
                columnFields[IxraDorClass.TABLE_IDNUMBERS_COLUMN_Varistor_ON]
                    = new SQL_ColumnField_STR(PCDOC_FIELDS.MT5_ID_S3N_Varistor_ON, SQL_ColumnField_Type.FLDTYP_STRING);
                columnFields[IxraDorClass.TABLE_IDNUMBERS_COLUMN_Verdr_ON]
                    = new SQL_ColumnField_STR(PCDOC_FIELDS.MT5_ID_S3N_Verdr_ON, SQL_ColumnField_Type.FLDTYP_STRING);

                // TestResult maps to the same MT5_ID_M_PRUF_OK field as it does in the results
                // headers table below.
                columnFields[IxraDorClass.TABLE_COLUMN_TestResult]
                    = new SQL_ColumnField_STR(PCDOC_FIELDS.MT5_ID_M_PRUF_OK, SQL_ColumnField_Type.FLDTYP_STRING);

                // The date column is the only DATETIME entry in this table, and it uses the same
                // MT5_ID_DATE field as the results headers' test date.
                columnFields[IxraDorClass.TABLE_IDNUMBERS_COLUMN_DATE]
                   = new SQL_ColumnField_STR(PCDOC_FIELDS.MT5_ID_DATE, SQL_ColumnField_Type.FLDTYP_DATETIME);

                // no reference to PeriCheck DB fields
                columnFields[IxraDorClass.TABLE_COLUMN_Timestamp]
                    = new SQL_ColumnField_STR(SQL_ColumnField_Type.FLDTYP_TIMESTAMP);
                columnFields[IxraDorClass.TABLE_COLUMN_CustomerNumber]
                    = new SQL_ColumnField_STR(SQL_ColumnField_Type.FLDTYP_SPECIAL);
                columnFields[IxraDorClass.TABLE_COLUMN_IDNumber]
                    = new SQL_ColumnField_STR(SQL_ColumnField_Type.FLDTYP_SPECIAL);
                columnFields[IxraDorClass.TABLE_COLUMN_ProcedureName]
                    = new SQL_ColumnField_STR(SQL_ColumnField_Type.FLDTYP_SPECIAL);
                columnFields[IxraDorClass.TABLE_IDNUMBERS_COLUMN_ProtocolForm]
                    = new SQL_ColumnField_STR(SQL_ColumnField_Type.FLDTYP_SPECIAL);
                columnFields[IxraDorClass.TABLE_IDNUMBERS_COLUMN_PERIOD]
                    = new SQL_ColumnField_STR(SQL_ColumnField_Type.FLDTYP_SPECIAL);
                columnFields[IxraDorClass.TABLE_IDNUMBERS_COLUMN_NEXTTEST]
                    = new SQL_ColumnField_STR(SQL_ColumnField_Type.FLDTYP_SPECIAL);
                columnFields[IxraDorClass.TABLE_COLUMN_TestNumber]
                    = new SQL_ColumnField_STR(SQL_ColumnField_Type.FLDTYP_SPECIAL);
            }
        }

        /// <summary>
        /// Same scheme as the ID numbers table, for the results headers table. Remark is keyed by a
        /// literal string rather than a constant, so any code that looks it up must use exactly
        /// "Remark".
        /// </summary>
        private static class SQL_ColumnFields_RESULTSHEADERS
        {
            public static Dictionary<string, SQL_ColumnField_STR> columnFields;
            static SQL_ColumnFields_RESULTSHEADERS()
            {
                columnFields = new Dictionary<string, SQL_ColumnField_STR>();

                // reference to PeriCheck DB fields
                columnFields["Remark"]
                    = new SQL_ColumnField_STR(PCDOC_FIELDS.MT5_ID_S3N_Bemerkung, SQL_ColumnField_Type.FLDTYP_STRING);
                columnFields[IxraDorClass.TABLE_COLUMN_TestResult]
                    = new SQL_ColumnField_STR(PCDOC_FIELDS.MT5_ID_M_PRUF_OK, SQL_ColumnField_Type.FLDTYP_STRING);

                columnFields[IxraDorClass.TABLE_COLUMN_TestDate]
                    = new SQL_ColumnField_STR(PCDOC_FIELDS.MT5_ID_DATE, SQL_ColumnField_Type.FLDTYP_DATETIME);

                // no reference to PeriCheck DB fields
                columnFields[IxraDorClass.TABLE_COLUMN_Timestamp]
                    = new SQL_ColumnField_STR(SQL_ColumnField_Type.FLDTYP_TIMESTAMP);
                columnFields[IxraDorClass.TABLE_COLUMN_CustomerNumber]
                    = new SQL_ColumnField_STR(SQL_ColumnField_Type.FLDTYP_SPECIAL);
                columnFields[IxraDorClass.TABLE_COLUMN_IDNumber]
                    = new SQL_ColumnField_STR(SQL_ColumnField_Type.FLDTYP_SPECIAL);
                columnFields[IxraDorClass.TABLE_COLUMN_ProcedureName]
                    = new SQL_ColumnField_STR(SQL_ColumnField_Type.FLDTYP_SPECIAL);
                columnFields[IxraDorClass.TABLE_COLUMN_TestNumber]
                    = new SQL_ColumnField_STR(SQL_ColumnField_Type.FLDTYP_SPECIAL);

                // The tester's name is taken from a PCDOC string field, whereas the three tester
                // identity columns below have no field of their own.
                columnFields[IxraDorClass.TABLE_RESULTSHEADERS_COLUMN_TestingPerson]
                    = new SQL_ColumnField_STR(PCDOC_FIELDS.MT5_ID_S3N_Prufer, SQL_ColumnField_Type.FLDTYP_STRING);

                // ID string, software version and serial number of the test device are SPECIAL,
                // with no PCDOC field reference.
                columnFields[IxraDorClass.TABLE_RESULTSHEADERS_COLUMN_SecutestIDString]
                    = new SQL_ColumnField_STR(SQL_ColumnField_Type.FLDTYP_SPECIAL);
                columnFields[IxraDorClass.TABLE_RESULTSHEADERS_COLUMN_SecutestSoftwareVersion]
                    = new SQL_ColumnField_STR(SQL_ColumnField_Type.FLDTYP_SPECIAL);

                columnFields[IxraDorClass.TABLE_RESULTSHEADERS_COLUMN_TesterSerialNumber]
                    = new SQL_ColumnField_STR(SQL_ColumnField_Type.FLDTYP_SPECIAL);
            }
        }

        /// <summary>
        /// Column descriptors for the results table. Every entry here is SPECIAL with NO_FIELD, so
        /// no column of this table maps to a PCDOC field through this dictionary.
        /// </summary>
        private static class SQL_ColumnFields_RESULTS
        {
            public static Dictionary<string, SQL_ColumnField_STR> columnFields;
            
            static SQL_ColumnFields_RESULTS()
            {
                columnFields = new Dictionary<string, SQL_ColumnField_STR>();
                columnFields[IxraDorClass.TABLE_COLUMN_CustomerNumber]
                    = new SQL_ColumnField_STR(SQL_ColumnField_Type.FLDTYP_SPECIAL);
                columnFields[IxraDorClass.TABLE_COLUMN_IDNumber]
                    = new SQL_ColumnField_STR(SQL_ColumnField_Type.FLDTYP_SPECIAL);
                columnFields[IxraDorClass.TABLE_COLUMN_ProcedureName]
                    = new SQL_ColumnField_STR(SQL_ColumnField_Type.FLDTYP_SPECIAL);
                columnFields[IxraDorClass.TABLE_COLUMN_TestNumber]
                    = new SQL_ColumnField_STR(SQL_ColumnField_Type.FLDTYP_SPECIAL);

                columnFields[IxraDorClass.TABLE_COLUMN_ResultNumber]
                    = new SQL_ColumnField_STR(SQL_ColumnField_Type.FLDTYP_SPECIAL);
                columnFields[IxraDorClass.TABLE_RESULTS_COLUMN_Protocol]
                    = new SQL_ColumnField_STR(SQL_ColumnField_Type.FLDTYP_SPECIAL);
                columnFields[IxraDorClass.TABLE_RESULTS_COLUMN_TestTime]
                    = new SQL_ColumnField_STR(SQL_ColumnField_Type.FLDTYP_SPECIAL);

                columnFields[IxraDorClass.TABLE_RESULTS_COLUMN_FunctionName]
                    = new SQL_ColumnField_STR(SQL_ColumnField_Type.FLDTYP_SPECIAL);
                columnFields[IxraDorClass.TABLE_RESULTS_COLUMN_Parameter1]
                    = new SQL_ColumnField_STR(SQL_ColumnField_Type.FLDTYP_SPECIAL);
                columnFields[IxraDorClass.TABLE_RESULTS_COLUMN_Parameter2]
                    = new SQL_ColumnField_STR(SQL_ColumnField_Type.FLDTYP_SPECIAL);

                columnFields[IxraDorClass.TABLE_RESULTS_COLUMN_Min]
                    = new SQL_ColumnField_STR(SQL_ColumnField_Type.FLDTYP_SPECIAL);
                columnFields[IxraDorClass.TABLE_RESULTS_COLUMN_Max]
                    = new SQL_ColumnField_STR(SQL_ColumnField_Type.FLDTYP_SPECIAL);
                columnFields[IxraDorClass.TABLE_RESULTS_COLUMN_Result]
                    = new SQL_ColumnField_STR(SQL_ColumnField_Type.FLDTYP_SPECIAL);
                columnFields[IxraDorClass.TABLE_RESULTS_COLUMN_OK]
                    = new SQL_ColumnField_STR(SQL_ColumnField_Type.FLDTYP_SPECIAL);
            }
        }

        /// <summary>
        /// Describes one SQL column: the PCDOC field it maps to and how its value is typed. The two
        /// constructors enforce one rule: SPECIAL and TIMESTAMP columns have NO_FIELD, and every
        /// other type has a field. A wrong pairing throws InvalidOperationException. Inside the
        /// static constructors above, that surfaces as a TypeInitializationException the first time
        /// the dictionary class is used.
        /// </summary>
        struct SQL_ColumnField_STR
        {
            public SQL_ColumnField_STR(PCDOC_FIELDS _pmField, SQL_ColumnField_Type _fldType)
            {
                // Rejects the two field-less types, which must use the one-argument constructor
                // instead.
                if (_fldType == SQL_ColumnField_Type.FLDTYP_SPECIAL
                            || _fldType == SQL_ColumnField_Type.FLDTYP_TIMESTAMP)
                {
                    throw new InvalidOperationException("SQL_ColumnField_STR internal error1");
                }
                pmField = _pmField;
                fldType = _fldType;
            }

            public SQL_ColumnField_STR(SQL_ColumnField_Type _fldType)
            {
                // Accepts only the two field-less types and sets pmField to NO_FIELD, so a STRING
                // or DATETIME column cannot be created here without a field.
                if (_fldType != SQL_ColumnField_Type.FLDTYP_SPECIAL
                            && _fldType != SQL_ColumnField_Type.FLDTYP_TIMESTAMP)
                {
                    throw new InvalidOperationException("SQL_ColumnField_STR internal error2");
                }
                pmField = PCDOC_FIELDS.NO_FIELD;
                fldType = _fldType;
            }

            public PCDOC_FIELDS pmField;
            public SQL_ColumnField_Type fldType;
        }

        // class ensures that a mimumum period of ReadingRestTime passes after
        // instantiation before test is made for the period to have passed
        private class ReadingRestTime
        {
            /// <summary>
            /// Starts the window at the current Environment.TickCount in milliseconds, with tMax as
            /// the window length and a default floor of 500 ms for tRest().
            /// </summary>
            public ReadingRestTime(int _tMax)
            {
                tStart = Environment.TickCount;
                tMax = _tMax;
                tMin = 500;
            }

            /// <summary>
            /// Same as above, but the caller chooses the floor that tRest() uses.
            /// </summary>
            public ReadingRestTime(int _tMax, int _tMin)
            {
                tStart = Environment.TickCount;
                tMax = _tMax;
                tMin = _tMin;
            }

            /// <summary>
            /// Returns the time left in the window, tMax minus the elapsed time, but never less
            /// than the caller's _tMin; the stored tMin is ignored. For example, with tMax 2000:
            /// after 1500 ms elapsed it returns 500; after 2100 ms the difference is -100, and with
            /// _tMin 100 it returns 100.
            /// </summary>
            public int tRest(int _tMin)
            {
                // TickCount wraps around after about 49.7 days. Under C#'s default unchecked
                // arithmetic the int subtraction still gives the right elapsed time across a wrap,
                // as long as the elapsed time is below about 24.9 days.
                int iTmp = tMax - (Environment.TickCount - tStart);
                if (iTmp < _tMin)
                {
                    iTmp = _tMin;
                }
                return iTmp;
            }

            /// <summary>
            /// Same calculation as tRest(int), clamped to the floor set at construction: 500 ms, or
            /// the value passed to the two-argument constructor.
            /// </summary>
            public int tRest()
            {
                int iTmp = tMax - (Environment.TickCount - tStart);
                if (iTmp < tMin)
                {
                    iTmp = tMin;
                }
                return iTmp;
            }

            /// <summary>
            /// Restarts the window from now while keeping tMax and tMin, so the next tRest call
            /// counts elapsed time from this call.
            /// </summary>
            public void reset()
            {
                tStart = Environment.TickCount;
            }

            private int tMax;  // maximum time period
            private int tMin;  // minimum time period
            private int tStart; // start of instantiation
        }
        /// <summary>
        /// Value record pairing an identifier string and an additional string with the device type
        /// they belong to. As a struct, it is copied on assignment.
        /// </summary>
        private struct S3DEV_DEVIDS
        {
            public S3DEV_DEVIDS(string _idstr, string _addstr, S3DEV_DEVTYPE _devtype)
            {
                idstr = _idstr;
                addstr = _addstr;
                devtype = _devtype;
            }

            public string idstr;
            public string addstr;
            public S3DEV_DEVTYPE devtype;
        }
    }
}
