/*
 * Holds the per-instance state of a COM-visible class and builds it in the public constructor;
 * ClassInterfaceType.AutoDual exposes the class's public members to COM clients through a
 * generated dual interface. Field initializers first create fixed lookup tables for measurement
 * functions, device ID texts and database result fields, plus lock objects, result holders, dump
 * buffers and firmware-upload fields. The constructor body runs after them, as C# requires: it
 * derives the assembly name and folder, picks a language index from the installed UI culture,
 * calls dump and firmware setup, creates port objects, clears status flags and ends with SQLite
 * setup.
 */
using System;
using System.Windows.Forms;
using System.IO;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.IO.Ports;
using System.Collections;
using System.Reflection;
using System.Collections.Generic;
using FTD2XX_NET;
using System.Data.SQLite;

namespace IxraDor
{
    [Guid("2E8A503E-C069-3E1D-B565-A22267B18469"), ClassInterface(ClassInterfaceType.AutoDual)]
    public partial class IxraDorClass
    {
        // ###########    COM-Dll Section - BEGIN    ##################################
        #region COM-Dll

        internal string ApplicationPath = string.Empty;             // Path of EXE or DLL file    
        /// <summary>
        /// Starts empty; the constructor copies ApplicationPath into it after the file name has
        /// been stripped, so both hold the same folder when construction ends.
        /// </summary>
        internal string ApplicationDataPath = string.Empty;        // Path of Applications Data
        //
        internal string ApplicationName = string.Empty;

        // Dump
        string DumpFileName = string.Empty;
        /// <summary>
        /// Both buffering flags start true, and the constructor does not change them before it
        /// calls InitializeDump.
        /// </summary>
        bool DumpBuffering = true;
        bool DumpBufferingEnabled = true;
        /// <summary>
        /// Untyped ArrayList, so entries are stored as object and must be cast when read back. It
        /// is created by the field initializer and therefore already exists when the constructor
        /// calls InitializeDump; DumpLocker further down is the lock object declared for the dump
        /// group.
        /// </summary>
        System.Collections.ArrayList DumpFileBuff = new System.Collections.ArrayList();

        /// <summary>
        /// Starts empty and, unlike ApplicationPath and ApplicationDataPath, is not assigned in the
        /// constructor.
        /// </summary>
        string DataPath = string.Empty;
        /// <summary>
        /// Starts as an empty string rather than null, so string members can be called on it before
        /// anything else is stored.
        /// </summary>
        private string devBootTestBuf = "";

        /// <summary>
        /// Fixed 1000-byte buffer allocated once per instance; indexes 0 to 999 are valid and a
        /// write at 1000 or above throws IndexOutOfRangeException, so any read into it must stop at
        /// its Length.
        /// </summary>
        private byte[] readDevTextCRLF_buf = new byte[1000];

        /// <summary>
        /// Table of 81 entries, each built from a number, a MeasurementFunction value, three more
        /// integers and four bools. The number equals the array position for entries 0 to 77, but
        /// the last three carry 200, 201 and 202 while sitting at positions 78 to 80, so finding
        /// them by number needs a search, not direct indexing. The fifth argument is 1000 for every
        /// RCD entry and 10000 otherwise, the ninth is true only for RCD entries, the sixth only
        /// for ISL, IB, IGA and IANW entries, and the seventh is false only for the three P10A
        /// entries.
        /// </summary>
        ParamsFunctionMEB_str[] ParamsFunctionMEB = {
// RS funktion     , MFUN_
            new ParamsFunctionMEB_str(0,    MeasurementFunction.MFUN_Rsl ,               0 ,0, 0         , false, true, false, false), // Generisch =0 | MFUN_MEB_RSL_P10A = 200

            new ParamsFunctionMEB_str(1,    MeasurementFunction.MFUN_MEB_RSL_Auto ,      3 ,0, 10000     , false, true, false, false),
            new ParamsFunctionMEB_str(2,    MeasurementFunction.MFUN_MEB_RSL_Auto_Fest , 3 ,0, 10000     , false, true, false, false),
            new ParamsFunctionMEB_str(3,    MeasurementFunction.MFUN_MEB_RSL_Auto_Netz , 3 ,0, 10000     , false, true, false, false),
            new ParamsFunctionMEB_str(4,    MeasurementFunction.MFUN_MEB_RSL_P200 ,      3 ,0, 10000     , false, true, false, false),
            new ParamsFunctionMEB_str(5,    MeasurementFunction.MFUN_MEB_RSL_P200_Fest , 3 ,0, 10000     , false, true, false, false),
            new ParamsFunctionMEB_str(6,    MeasurementFunction.MFUN_MEB_RSL_P200_Netz , 3 ,0, 10000     , false, true, false, false),
            new ParamsFunctionMEB_str(7,    MeasurementFunction.MFUN_MEB_RSL_N200 ,      3 ,0, 10000     , false, true, false, false),
            new ParamsFunctionMEB_str(8,    MeasurementFunction.MFUN_MEB_RSL_N200_Fest , 3 ,0, 10000     , false, true, false, false),
            new ParamsFunctionMEB_str(9,    MeasurementFunction.MFUN_MEB_RSL_N200_Netz , 3 ,0, 10000     , false, true, false, false),
            new ParamsFunctionMEB_str(10,   MeasurementFunction.MFUN_MEB_RISO_500_LNPE , 2 ,6, 10000     , false, true, true, false),
            new ParamsFunctionMEB_str(11,   MeasurementFunction.MFUN_MEB_RISO_500_LNS ,  2 ,6, 10000     , false, true, true, false),
            new ParamsFunctionMEB_str(12,   MeasurementFunction.MFUN_MEB_RISO_500_SPE , 2 ,6, 10000     , false, true, true, false),
            new ParamsFunctionMEB_str(13,   MeasurementFunction.MFUN_MEB_RISO_500_LN ,  2 ,6, 10000     , false, true, true, false),
            new ParamsFunctionMEB_str(14,   MeasurementFunction.MFUN_MEB_RISO_500_SGnd ,2 ,6, 10000     , false, true, true, false),
            new ParamsFunctionMEB_str(15,   MeasurementFunction.MFUN_MEB_RISO_250_LNPE , 2 ,6, 10000     , false, true, true, false),
            new ParamsFunctionMEB_str(16,   MeasurementFunction.MFUN_MEB_RISO_250_LNS ,  2 ,6, 10000     , false, true, true, false),
            new ParamsFunctionMEB_str(17,   MeasurementFunction.MFUN_MEB_RISO_250_SPE , 2 ,6, 10000     , false, true, true, false),
            new ParamsFunctionMEB_str(18,   MeasurementFunction.MFUN_MEB_RISO_250_LN ,  2 ,6, 10000     , false, true, true, false),
            new ParamsFunctionMEB_str(19,   MeasurementFunction.MFUN_MEB_RISO_250_SGnd ,2 ,6, 10000     , false, true, true, false),

            new ParamsFunctionMEB_str(20,   MeasurementFunction.MFUN_MEB_ISL_DIFF_LN ,   2 ,-3, 10000     , true, true, false, false),
            new ParamsFunctionMEB_str(21,   MeasurementFunction.MFUN_MEB_ISL_DIFF_NL ,   2 ,-3, 10000     , true, true, false, false),
            new ParamsFunctionMEB_str(22,   MeasurementFunction.MFUN_MEB_ISL_EA_Bsch ,   2 ,-3, 10000     , true, true, false, false),
            new ParamsFunctionMEB_str(23,   MeasurementFunction.MFUN_MEB_ISL_EA ,        2 ,-3, 10000     , true, true, false, false),
            new ParamsFunctionMEB_str(24,   MeasurementFunction.MFUN_MEB_ISL_Z_Diff ,   2 ,-3, 10000     , true, true, false, false),
            new ParamsFunctionMEB_str(25,   MeasurementFunction.MFUN_MEB_ISL_Z_Dir ,    2 ,-3, 10000     , true, true, false, false),
            new ParamsFunctionMEB_str(26,   MeasurementFunction.MFUN_MEB_IB_LN ,        3 ,-3, 10000     , true, true, false, false),
            new ParamsFunctionMEB_str(27,   MeasurementFunction.MFUN_MEB_IB_NL ,        3 ,-3, 10000     , true, true, false, false),
            new ParamsFunctionMEB_str(28,   MeasurementFunction.MFUN_MEB_IB_EA_Besch ,  3 ,-3, 10000     , true, true, false, false),
            new ParamsFunctionMEB_str(29,   MeasurementFunction.MFUN_MEB_IB_EA ,        3 ,-3, 10000     , true, true, false, false),
            new ParamsFunctionMEB_str(30,   MeasurementFunction.MFUN_MEB_RCD_S_30_t ,   0 ,-3, 1000      , false, true, false, true),
            new ParamsFunctionMEB_str(31,   MeasurementFunction.MFUN_MEB_RCD_S_30_I ,   1 ,-3, 1000      , false, true, false, true),
            new ParamsFunctionMEB_str(32,   MeasurementFunction.MFUN_MEB_RCD_S_30_SL ,  0 ,0, 1000      , false, true, false, true),
            new ParamsFunctionMEB_str(33,   MeasurementFunction.MFUN_MEB_RCD_S_30_Taste ,      0 ,0, 1000      , false, true, false, true),
            new ParamsFunctionMEB_str(34,   MeasurementFunction.MFUN_MEB_RCD_S_30_Trenn ,      0 ,0, 1000      , false, true, true, true),
            new ParamsFunctionMEB_str(35,   MeasurementFunction.MFUN_MEB_RCD_30_t ,            0 ,-3, 1000      , false, true, false, true),
            new ParamsFunctionMEB_str(36,   MeasurementFunction.MFUN_MEB_RCD_30_I ,            1 ,-3, 1000      , false, true, false, true),
            new ParamsFunctionMEB_str(37,   MeasurementFunction.MFUN_MEB_RCD_S_10_t ,  0 ,-3, 1000      , false, true, false, true),
            new ParamsFunctionMEB_str(38,   MeasurementFunction.MFUN_MEB_RCD_S_10_I ,   1 ,-3, 1000      , false, true, false, true),
            new ParamsFunctionMEB_str(39,   MeasurementFunction.MFUN_MEB_RCD_S_10_SL , 0 ,0, 1000      , false, true, false, true),
            new ParamsFunctionMEB_str(40,   MeasurementFunction.MFUN_MEB_RCD_S_10_Taste , 0 ,0, 1000      , false, true, false, true),
            new ParamsFunctionMEB_str(41,   MeasurementFunction.MFUN_MEB_RCD_S_10_Trenn , 0 ,0, 1000      , false, true, true, true),
            new ParamsFunctionMEB_str(42,   MeasurementFunction.MFUN_MEB_RCD_10_t ,     0 ,-3, 1000      , false, true, false, true),
            new ParamsFunctionMEB_str(43,   MeasurementFunction.MFUN_MEB_RCD_10_I ,     1 ,-3, 1000      , false, true, false, true),

            new ParamsFunctionMEB_str(44,   MeasurementFunction.MFUN_MEB_P ,             0 ,0, 10000     , false, true, false, false),
            new ParamsFunctionMEB_str(45,   MeasurementFunction.MFUN_MEB_S ,             0 ,0, 10000     , false, true, false, false),
            new ParamsFunctionMEB_str(46,   MeasurementFunction.MFUN_MEB_Q ,             0 ,0, 10000     , false, true, false, false),

            new ParamsFunctionMEB_str(47,   MeasurementFunction.MFUN_MEB_U ,         1 ,0, 10000     , false, true, false, false),   // L1 L2 L3
            new ParamsFunctionMEB_str(48,   MeasurementFunction.MFUN_MEB_U_SPE ,     1 ,0, 10000     , false, true, false, false),   // L1 L2 L3
            new ParamsFunctionMEB_str(49,   MeasurementFunction.MFUN_MEB_I ,         2 ,0, 10000     , false, true, false, false),
            new ParamsFunctionMEB_str(50,   MeasurementFunction.MFUN_MEB_IZ ,        2 ,0, 10000     , false, true, false, false),

            new ParamsFunctionMEB_str(51,   MeasurementFunction.MFUN_MEB_Uext_AC , 1 ,0, 10000     , false, true, false, false),
            new ParamsFunctionMEB_str(52,   MeasurementFunction.MFUN_MEB_Uext_DC , 1 ,0, 10000     , false, true, false, false),
            new ParamsFunctionMEB_str(53,   MeasurementFunction.MFUN_MEB_Uext_ACDC , 1 ,0, 10000     , false, true, false, false),

            new ParamsFunctionMEB_str(54,   MeasurementFunction.MFUN_MEB_IGA_DIFF_LN ,    2 ,-3, 10000     , true, true, false, false),
            new ParamsFunctionMEB_str(55,   MeasurementFunction.MFUN_MEB_IGA_DIFF_NL ,    2 ,-3, 10000     , true, true, false, false),
            new ParamsFunctionMEB_str(56,   MeasurementFunction.MFUN_MEB_IGA_EA ,        2 ,-3, 10000     , true, true, false, false),

            new ParamsFunctionMEB_str(57,   MeasurementFunction.MFUN_MEB_IANW_LN ,       2 ,-3, 10000     , true, true, false, false),
            new ParamsFunctionMEB_str(58,   MeasurementFunction.MFUN_MEB_IANW_NL ,       2 ,-3, 10000     , true, true, false, false),
            new ParamsFunctionMEB_str(59,   MeasurementFunction.MFUN_MEB_IANW_EA ,       2 ,-3, 10000     , true, true, false, false),

            new ParamsFunctionMEB_str(60,   MeasurementFunction.MFUN_MEB_RCD_S_30_LN ,   0 ,0, 1000      , false, true, false, true),
            new ParamsFunctionMEB_str(61,   MeasurementFunction.MFUN_MEB_RCD_S_10_LN ,   0 ,0, 1000      , false, true, false, true),

            new ParamsFunctionMEB_str(62,   MeasurementFunction.MFUN_MEB_RCD_100_t ,     0 ,-3, 1000      , false, true, false, true),
            new ParamsFunctionMEB_str(63,   MeasurementFunction.MFUN_MEB_RCD_100_I ,     1 ,-3, 1000      , false, true, false, true),
            new ParamsFunctionMEB_str(64,   MeasurementFunction.MFUN_MEB_RCD_300_t ,     0 ,-3, 1000      , false, true, false, true),
            new ParamsFunctionMEB_str(65,   MeasurementFunction.MFUN_MEB_RCD_300_I ,     1 ,-3, 1000      , false, true, false, true),
            new ParamsFunctionMEB_str(66,   MeasurementFunction.MFUN_MEB_RCD_500_t ,     0 ,-3, 1000      , false, true, false, true),
            new ParamsFunctionMEB_str(67,   MeasurementFunction.MFUN_MEB_RCD_500_I ,     1 ,-3, 1000      , false, true, false, true),

            new ParamsFunctionMEB_str(68,   MeasurementFunction.MFUN_MEB_RCD_B_DC_10_t ,     0 ,-3, 1000      , false, true, false, true),
            new ParamsFunctionMEB_str(69,   MeasurementFunction.MFUN_MEB_RCD_B_DC_10_I ,     1 ,-3, 1000      , false, true, false, true),
            new ParamsFunctionMEB_str(70,   MeasurementFunction.MFUN_MEB_RCD_B_DC_30_t ,     0 ,-3, 1000      , false, true, false, true),
            new ParamsFunctionMEB_str(71,   MeasurementFunction.MFUN_MEB_RCD_B_DC_30_I ,     1 ,-3, 1000      , false, true, false, true),
            new ParamsFunctionMEB_str(72,   MeasurementFunction.MFUN_MEB_RCD_B_DC_100_t ,    0 ,-3, 1000      , false, true, false, true),
            new ParamsFunctionMEB_str(73,   MeasurementFunction.MFUN_MEB_RCD_B_DC_100_I ,    1 ,-3, 1000      , false, true, false, true),
            new ParamsFunctionMEB_str(74,   MeasurementFunction.MFUN_MEB_RCD_B_DC_300_t ,    0 ,-3, 1000      , false, true, false, true),
            new ParamsFunctionMEB_str(75,   MeasurementFunction.MFUN_MEB_RCD_B_DC_300_I ,    1 ,-3, 1000      , false, true, false, true),
            new ParamsFunctionMEB_str(76,   MeasurementFunction.MFUN_MEB_RCD_B_DC_500_t ,    0 ,-3, 1000      , false, true, false, true),
            new ParamsFunctionMEB_str(77,   MeasurementFunction.MFUN_MEB_RCD_B_DC_500_I ,    1 ,-3, 1000      , false, true, false, true),

            // P10A    --- 200
            new ParamsFunctionMEB_str(200,    MeasurementFunction.MFUN_MEB_RSL_P10A ,      3 ,0, 10000     , false, false, false, false),
            new ParamsFunctionMEB_str(201,    MeasurementFunction.MFUN_MEB_RSL_P10A_Fest , 3 ,0, 10000     , false, false, false, false),
            new ParamsFunctionMEB_str(202,    MeasurementFunction.MFUN_MEB_RSL_P10A_Netz , 3 ,0, 10000     , false, false, false, false)
        };

        /// <summary>
        /// Defaults to true and is not changed by the constructor.
        /// </summary>
        private bool _Allow_MON_if_over_8A = true;

        
        // _______ RZ-Protokoll _______________________________________________________________________________________

        private string sCmdAddrHdr = "00000001";


        #endregion

        // ###########    COM-Dll Section - END      ##################################

        // ###########    S3DEV Section - BEGIN      ##################################
        #region S3DEV

        private string lastMsgRZ_cmd = "";
        /// <summary>
        /// Starts at -1 rather than 0, so it cannot equal any non-negative mode value it is
        /// compared against.
        /// </summary>
        private int lastNST_mode = -1;

        /// <summary>
        /// Each entry pairs one or two texts with an S3DEV_DEVTYPE, and S3DEV_S1N, S3DEV_MEB and
        /// S3DEV_S3N each appear under two different texts. Entries whose text contains a later
        /// entry's text come first: "SAFETYTEST 1ST" with ", SN T" precedes plain "SAFETYTEST 1ST",
        /// the 1ST, 1RT, 1LT and 1N B/S/H names precede "SAFETYTEST 1", and "1N-MEB" precedes
        /// "MEB". If a lookup takes the first entry whose text matches, moving a shorter text up
        /// would make it capture the longer identifiers.
        /// </summary>
        S3DEV_DEVIDS[] S3DEV_devIDs = {
                                        new S3DEV_DEVIDS("SAFETYTEST 1ST", ", SN T", S3DEV_DEVTYPE.S3DEV_1ST_TG1),
                                        new S3DEV_DEVIDS("SAFETYTEST 1ST", "", S3DEV_DEVTYPE.S3DEV_1ST_1ST),
                                        new S3DEV_DEVIDS("SAFETYTEST 1RT", "", S3DEV_DEVTYPE.S3DEV_1ST_1RT),
                                        new S3DEV_DEVIDS("SAFETYTEST 1LT", "", S3DEV_DEVTYPE.S3DEV_1ST_1LT),
                                        new S3DEV_DEVIDS("SAFETYTEST 1N B/S/H", "", S3DEV_DEVTYPE.S3DEV_S1NBSH),
                                        new S3DEV_DEVIDS("SAFETYTEST 1", "", S3DEV_DEVTYPE.S3DEV_S1N),
                                        new S3DEV_DEVIDS("1NCA6107", "", S3DEV_DEVTYPE.S3DEV_S1N),
                                        new S3DEV_DEVIDS("1N-MEB", "", S3DEV_DEVTYPE.S3DEV_MEB),
                                        new S3DEV_DEVIDS("MEB", "", S3DEV_DEVTYPE.S3DEV_MEB),
                                        new S3DEV_DEVIDS("SAFETYTEST 3", "", S3DEV_DEVTYPE.S3DEV_S3N),
                                        new S3DEV_DEVIDS("SAFETYTEST, 3", "", S3DEV_DEVTYPE.S3DEV_S3N),
                                        new S3DEV_DEVIDS("SAFETYTEST MPT", "", S3DEV_DEVTYPE.S3DEV_MPT)
                                        };

        /// <summary>
        /// Starts as an empty string, not null.
        /// </summary>
        string LastDeviceIDN = string.Empty;
        #endregion

        // ###########    S3DEV Section - END        ##################################

        private string LastErrStr = string.Empty;

        // ###########    ThreadS3_DEV Section - BEGIN     ##########################
        #region ThreadS3DEV

        string dumpWriteThread1ST_lastStr = string.Empty;
        /// <summary>
        /// Three separate result holders created per instance, so a value written into one does not
        /// show up in the others; Thread1ST_mResult_Locker is declared with them as the lock object
        /// for this group.
        /// </summary>
        MeasurementResult Thread1ST_mResultRCD = new MeasurementResult();
        MeasurementResult Thread1ST_maxResultIANW = new MeasurementResult();
        MeasurementResult Thread1ST_mResult = new MeasurementResult();
        /// <summary>
        /// Private lock target; since it is private, code outside this class cannot lock on the
        /// same object and hold up users of it.
        /// </summary>
        private object Thread1ST_mResult_Locker = new object();

        /// <summary>
        /// A second, independent lock object, so code locking on it does not wait for holders of
        /// Thread1ST_mResult_Locker, and the reverse.
        /// </summary>
        private object Thread1ST_pause_Locker = new object();
        /// <summary>
        /// Two distinct codes, 1 and 2. They are plain instance fields, not const, so they cannot
        /// serve as case labels in a switch and could be reassigned at run time.
        /// </summary>
        int Thread1ST_Pause_SLEEPING = 1;
        int Thread1ST_Pause_PAUSE = 2;
        #endregion
        // ###########    ThreadS3_DEV Section - END       ##########################

        // ###########    SQL_ResultValuesDefinitions Section - BEGIN ###############
        SQL_ResultValuesDefinitions_STR[] SQL_ResultValuesDefinitions =
        {
            // normale Messung
            new SQL_ResultValuesDefinitions_STR("MSGOKF", "Gehäuse", "", PCDOC_FIELDS.NO_FIELD, PCDOC_FIELDS.NO_FIELD, PCDOC_FIELDS.MT5_ID_SP_GEHA, SQL_LIMIT_MODE.LIMIT_NONE),
            new SQL_ResultValuesDefinitions_STR("MSGOKF", "Isolierteile", "", PCDOC_FIELDS.NO_FIELD, PCDOC_FIELDS.NO_FIELD, PCDOC_FIELDS.MT5_ID_SP_ISOL, SQL_LIMIT_MODE.LIMIT_NONE),
            new SQL_ResultValuesDefinitions_STR("MSGOKF", "Schutzleiter", "", PCDOC_FIELDS.NO_FIELD, PCDOC_FIELDS.NO_FIELD, PCDOC_FIELDS.MT5_ID_SP_SCHU, SQL_LIMIT_MODE.LIMIT_NONE),
            new SQL_ResultValuesDefinitions_STR("MSGOKF", "Anschlussleitungen", "", PCDOC_FIELDS.NO_FIELD, PCDOC_FIELDS.NO_FIELD, PCDOC_FIELDS.MT5_ID_SP_ANSC, SQL_LIMIT_MODE.LIMIT_NONE),
            new SQL_ResultValuesDefinitions_STR("MSGOKF", "Typschild", "", PCDOC_FIELDS.NO_FIELD, PCDOC_FIELDS.NO_FIELD, PCDOC_FIELDS.MT5_ID_SP_AUFS, SQL_LIMIT_MODE.LIMIT_NONE),
            new SQL_ResultValuesDefinitions_STR("MSGOKF", "Sonstiges", "", PCDOC_FIELDS.NO_FIELD, PCDOC_FIELDS.NO_FIELD, PCDOC_FIELDS.MT5_ID_SP_SONS, SQL_LIMIT_MODE.LIMIT_NONE),
            new SQL_ResultValuesDefinitions_STR("S3PRSL", "", "", PCDOC_FIELDS.MT5_ID_M_RSL_VAL, PCDOC_FIELDS.MT5_ID_M_RSL_LIM, PCDOC_FIELDS.MT5_ID_M_RSL_OK, SQL_LIMIT_MODE.LIMIT_MAX),
            new SQL_ResultValuesDefinitions_STR("S3PRSL", "Mehrere PE Punkte", "", PCDOC_FIELDS.MT5_ID_S3N_RSL_WP_V, PCDOC_FIELDS.MT5_ID_S3N_RSL_WP_L, PCDOC_FIELDS.MT5_ID_S3N_RSL_WP_O, SQL_LIMIT_MODE.LIMIT_MAX),
            new SQL_ResultValuesDefinitions_STR("S3PRISO", "LN gegen PE", "", PCDOC_FIELDS.MT5_ID_M_RISO_VAL, PCDOC_FIELDS.MT5_ID_M_RISO_LIM, PCDOC_FIELDS.MT5_ID_M_RISO_OK, SQL_LIMIT_MODE.LIMIT_MIN),
            new SQL_ResultValuesDefinitions_STR("S3PRISO", "L gegen N", "", PCDOC_FIELDS.MT5_ID_S3N_RISOLN_VAL, PCDOC_FIELDS.MT5_ID_S3N_RISOLN_LIM, PCDOC_FIELDS.MT5_ID_S3N_RISOLN_OK, SQL_LIMIT_MODE.LIMIT_MIN),
            new SQL_ResultValuesDefinitions_STR("S3PRISO", "LN-Sonde", "", PCDOC_FIELDS.MT5_ID_S3N_RISOLNLT_VAL, PCDOC_FIELDS.MT5_ID_S3N_RISOLNLT_LIM, PCDOC_FIELDS.MT5_ID_S3N_RISOLNLT_OK, SQL_LIMIT_MODE.LIMIT_MIN),
            new SQL_ResultValuesDefinitions_STR("S3PRISO", "LN-Schweißelektroden", "", PCDOC_FIELDS.MT5_ID_S3N_RISOLNSSQ_VAL, PCDOC_FIELDS.MT5_ID_S3N_RISOLNSSQ_LIM, PCDOC_FIELDS.MT5_ID_S3N_RISOLNSSQ_OK, SQL_LIMIT_MODE.LIMIT_MIN),
            new SQL_ResultValuesDefinitions_STR("S3PRISO", "Sonde gegen PE", "", PCDOC_FIELDS.MT5_ID_S3N_RISOLTPE_VAL, PCDOC_FIELDS.MT5_ID_S3N_RISOLTPE_LIM, PCDOC_FIELDS.MT5_ID_S3N_RISOLTPE_OK, SQL_LIMIT_MODE.LIMIT_MIN),
            new SQL_ResultValuesDefinitions_STR("S3PRISO", "Sonde GND Buchse", "", PCDOC_FIELDS.MT5_ID_S3N_RISOSGND_VAL, PCDOC_FIELDS.MT5_ID_S3N_RISOSGND_LIM, PCDOC_FIELDS.MT5_ID_S3N_RISOSGND_OK, SQL_LIMIT_MODE.LIMIT_MIN),
            new SQL_ResultValuesDefinitions_STR("S3PRISO", "Schweißelektroden-PE", "", PCDOC_FIELDS.MT5_ID_S3N_RISOSSQPE_VAL, PCDOC_FIELDS.MT5_ID_S3N_RISOSSQPE_LIM, PCDOC_FIELDS.MT5_ID_S3N_RISOSSQPE_OK, SQL_LIMIT_MODE.LIMIT_MIN),
            new SQL_ResultValuesDefinitions_STR("S3PIDIFF", SQL_ResultValuesFlagAddZange, "", PCDOC_FIELDS.MT5_ID_M_IDIFF_VAL, PCDOC_FIELDS.MT5_ID_M_IDIFF_LIM, PCDOC_FIELDS.MT5_ID_M_IDIFF_OK, SQL_LIMIT_MODE.LIMIT_MAX),
            new SQL_ResultValuesDefinitions_STR("S3PIPRB", "", "", PCDOC_FIELDS.MT5_ID_M_IS_VAL, PCDOC_FIELDS.MT5_ID_M_IS_LIM, PCDOC_FIELDS.MT5_ID_M_IS_OK, SQL_LIMIT_MODE.LIMIT_MAX),
            new SQL_ResultValuesDefinitions_STR("S3PIPRB", "Schweißstromkreis", "", PCDOC_FIELDS.MT5_ID_S3N_ISSSQ_VAL, PCDOC_FIELDS.MT5_ID_S3N_ISSSQ_LIM, PCDOC_FIELDS.MT5_ID_S3N_ISSSQ_OK, SQL_LIMIT_MODE.LIMIT_MAX),
            new SQL_ResultValuesDefinitions_STR("S3PIEL", "LN gegen PE", "", PCDOC_FIELDS.MT5_ID_M_IEA_VAL, PCDOC_FIELDS.MT5_ID_M_IEA_LIM, PCDOC_FIELDS.MT5_ID_M_IEA_OK, SQL_LIMIT_MODE.LIMIT_MAX),
            new SQL_ResultValuesDefinitions_STR("S3PIEP", "Sonde gegen PE", "", PCDOC_FIELDS.MT5_ID_S3N_IES_V, PCDOC_FIELDS.MT5_ID_S3N_IES_L, PCDOC_FIELDS.MT5_ID_S3N_IES_O, SQL_LIMIT_MODE.LIMIT_MAX),
            new SQL_ResultValuesDefinitions_STR("S3PIEL", "LN-Sonde", "", PCDOC_FIELDS.MT5_ID_S3N_IEPA_V, PCDOC_FIELDS.MT5_ID_S3N_IEPA_L, PCDOC_FIELDS.MT5_ID_S3N_IEPA_O, SQL_LIMIT_MODE.LIMIT_MAX),
            new SQL_ResultValuesDefinitions_STR("S3PIPNAT", SQL_ResultValuesFlagAnwendungsteile, "", PCDOC_FIELDS.MT5_ID_S3N_IEPANAT_V, PCDOC_FIELDS.MT5_ID_S3N_IEPANAT_L, PCDOC_FIELDS.MT5_ID_S3N_IEPANAT_O, SQL_LIMIT_MODE.LIMIT_MAX),
            new SQL_ResultValuesDefinitions_STR("S3PIPNAT", SQL_ResultValuesFlagAnwendungsteile, "AC", PCDOC_FIELDS.MT5_ID_S3N_IPAAC_V, PCDOC_FIELDS.MT5_ID_S3N_IPAAC_L, PCDOC_FIELDS.MT5_ID_S3N_IPAAC_O, SQL_LIMIT_MODE.LIMIT_MAX),
            new SQL_ResultValuesDefinitions_STR("S3PIPNAT", SQL_ResultValuesFlagAnwendungsteile, "DC", PCDOC_FIELDS.MT5_ID_S3N_IPADC_V, PCDOC_FIELDS.MT5_ID_S3N_IPADC_L, PCDOC_FIELDS.MT5_ID_S3N_IPADC_O, SQL_LIMIT_MODE.LIMIT_MAX),
            new SQL_ResultValuesDefinitions_STR("S3PRCDI", "", "AC", PCDOC_FIELDS.MT5_ID_S3N_RCD_AC_I_V, PCDOC_FIELDS.MT5_ID_S3N_RCD_AC_I_L, PCDOC_FIELDS.MT5_ID_S3N_RCD_AC_I_O, SQL_LIMIT_MODE.LIMIT_MAX),
            new SQL_ResultValuesDefinitions_STR("S3PRCDT", "", "AC", PCDOC_FIELDS.MT5_ID_S3N_RCD_AC_t_V, PCDOC_FIELDS.MT5_ID_S3N_RCD_AC_t_L, PCDOC_FIELDS.MT5_ID_S3N_RCD_AC_t_O, SQL_LIMIT_MODE.LIMIT_MAX),
            new SQL_ResultValuesDefinitions_STR("S3PRCDI", "", "DC+", PCDOC_FIELDS.MT5_ID_S3N_RCD_DC_I_V, PCDOC_FIELDS.MT5_ID_S3N_RCD_DC_I_L, PCDOC_FIELDS.MT5_ID_S3N_RCD_DC_I_O, SQL_LIMIT_MODE.LIMIT_MAX),
            new SQL_ResultValuesDefinitions_STR("S3PRCDT", "", "DC+", PCDOC_FIELDS.MT5_ID_S3N_RCD_DC_t_V, PCDOC_FIELDS.MT5_ID_S3N_RCD_DC_t_L, PCDOC_FIELDS.MT5_ID_S3N_RCD_DC_t_O, SQL_LIMIT_MODE.LIMIT_MAX),
            new SQL_ResultValuesDefinitions_STR("S3PUPRB", "AC", "", PCDOC_FIELDS.MT5_ID_S3N_USGNDAC_V, PCDOC_FIELDS.MT5_ID_S3N_USGNDAC_L, PCDOC_FIELDS.MT5_ID_S3N_USGNDAC_O, SQL_LIMIT_MODE.LIMIT_MAX),
            new SQL_ResultValuesDefinitions_STR("S3PUPRB", "DC", "", PCDOC_FIELDS.MT5_ID_S3N_USGNDDC_V, PCDOC_FIELDS.MT5_ID_S3N_USGNDDC_L, PCDOC_FIELDS.MT5_ID_S3N_USGNDDC_O, SQL_LIMIT_MODE.LIMIT_MAX),
            new SQL_ResultValuesDefinitions_STR("S3PUPRB", "RMS", "", PCDOC_FIELDS.MT5_ID_S3N_USTB_TRMS_V, PCDOC_FIELDS.MT5_ID_S3N_USTB_TRMS_L, PCDOC_FIELDS.MT5_ID_S3N_USTB_TRMS_O, SQL_LIMIT_MODE.LIMIT_MAX),
            new SQL_ResultValuesDefinitions_STR("S3PUPRB", "Spitzenwert", "", PCDOC_FIELDS.MT5_ID_S3N_U0max_V, PCDOC_FIELDS.MT5_ID_S3N_U0max_L, PCDOC_FIELDS.MT5_ID_S3N_U0max_O, SQL_LIMIT_MODE.LIMIT_MAX),
            new SQL_ResultValuesDefinitions_STR("S3PU", "L1", "", PCDOC_FIELDS.MT5_ID_S3N_SpannungL1, PCDOC_FIELDS.NO_FIELD, PCDOC_FIELDS.NO_FIELD, SQL_LIMIT_MODE.LIMIT_NONE),
            new SQL_ResultValuesDefinitions_STR("S3PU", "L2", "", PCDOC_FIELDS.MT5_ID_S3N_SpannungL2, PCDOC_FIELDS.NO_FIELD, PCDOC_FIELDS.NO_FIELD, SQL_LIMIT_MODE.LIMIT_NONE),
            new SQL_ResultValuesDefinitions_STR("S3PU", "L3", "", PCDOC_FIELDS.MT5_ID_S3N_SpannungL3, PCDOC_FIELDS.NO_FIELD, PCDOC_FIELDS.NO_FIELD, SQL_LIMIT_MODE.LIMIT_NONE),
            new SQL_ResultValuesDefinitions_STR("S3PI", SQL_ResultValuesFlagAddZange + "L1", "", PCDOC_FIELDS.MT5_ID_S3N_StromL1, PCDOC_FIELDS.NO_FIELD, PCDOC_FIELDS.NO_FIELD, SQL_LIMIT_MODE.LIMIT_NONE),
            new SQL_ResultValuesDefinitions_STR("S3PI", SQL_ResultValuesFlagAddZange + "L2", "", PCDOC_FIELDS.MT5_ID_S3N_StromL2, PCDOC_FIELDS.NO_FIELD, PCDOC_FIELDS.NO_FIELD, SQL_LIMIT_MODE.LIMIT_NONE),
            new SQL_ResultValuesDefinitions_STR("S3PI", SQL_ResultValuesFlagAddZange + "L3", "", PCDOC_FIELDS.MT5_ID_S3N_StromL3, PCDOC_FIELDS.NO_FIELD, PCDOC_FIELDS.NO_FIELD, SQL_LIMIT_MODE.LIMIT_NONE),
            new SQL_ResultValuesDefinitions_STR("S3PP", "L1", "", PCDOC_FIELDS.MT5_ID_S3N_LeistungL1, PCDOC_FIELDS.NO_FIELD, PCDOC_FIELDS.NO_FIELD, SQL_LIMIT_MODE.LIMIT_NONE),
            new SQL_ResultValuesDefinitions_STR("S3PP", "L2", "", PCDOC_FIELDS.MT5_ID_S3N_LeistungL2, PCDOC_FIELDS.NO_FIELD, PCDOC_FIELDS.NO_FIELD, SQL_LIMIT_MODE.LIMIT_NONE),
            new SQL_ResultValuesDefinitions_STR("S3PP", "L3", "", PCDOC_FIELDS.MT5_ID_S3N_LeistungL3, PCDOC_FIELDS.NO_FIELD, PCDOC_FIELDS.NO_FIELD, SQL_LIMIT_MODE.LIMIT_NONE),
            new SQL_ResultValuesDefinitions_STR("S3PI", "Zange", "", PCDOC_FIELDS.MT5_ID_S3N_IZange, PCDOC_FIELDS.NO_FIELD, PCDOC_FIELDS.NO_FIELD, SQL_LIMIT_MODE.LIMIT_NONE),
            new SQL_ResultValuesDefinitions_STR("S3PP", "Standby", "", PCDOC_FIELDS.MT5_ID_S3N_LeistungStb, PCDOC_FIELDS.NO_FIELD, PCDOC_FIELDS.NO_FIELD, SQL_LIMIT_MODE.LIMIT_NONE),
            new SQL_ResultValuesDefinitions_STR("S3PTEMP", "", "", PCDOC_FIELDS.MT5_ID_S3N_Temperatur, PCDOC_FIELDS.NO_FIELD, PCDOC_FIELDS.NO_FIELD, SQL_LIMIT_MODE.LIMIT_NONE),
            new SQL_ResultValuesDefinitions_STR("S3PRISO", "Verlängerung", "", PCDOC_FIELDS.NO_FIELD, PCDOC_FIELDS.NO_FIELD, PCDOC_FIELDS.MT5_ID_S3N_DurchISO, SQL_LIMIT_MODE.LIMIT_NONE),
            new SQL_ResultValuesDefinitions_STR("S3PFUNC", "Funktionstest RCD", "", PCDOC_FIELDS.NO_FIELD, PCDOC_FIELDS.NO_FIELD, PCDOC_FIELDS.MT5_ID_S3N_RCD_FUNK, SQL_LIMIT_MODE.LIMIT_NONE),
            new SQL_ResultValuesDefinitions_STR("S3PFUNC", "Funktionstest", "", PCDOC_FIELDS.NO_FIELD, PCDOC_FIELDS.NO_FIELD, PCDOC_FIELDS.MT5_ID_M_FUNT_OK, SQL_LIMIT_MODE.LIMIT_NONE)
        };

        // ###########    SQL_ResultValuesDefinitions Section - END ##################






        // ###########    ThreadMEM Section - BEGIN  ################################
        #region ThreadMEM
        MeasurementResult ThreadMEM_mResult = new MeasurementResult();
        /// <summary>
        /// Two separate lock objects, so work guarded by one does not wait for work guarded by the
        /// other.
        /// </summary>
        private object ThreadMEM_mResult_Locker = new object();
        private object ThreadMEM_SQL_Locker = new object();
        /// <summary>
        /// Starts as an empty list; a List grows as entries are added and keeps them in insertion
        /// order.
        /// </summary>
        List<int> ThreadMEM_LOG_MEM_Pos = new List<int>();   // S3DEV_LOGMEMIFTYPE_LOGGER
        #endregion
        // ###########    ThreadMEM Section - END    ################################

        // ###########    Dump - BEGIN       ################################
        #region dump

        object DumpLocker = new object();
        #endregion
        // ###########    Dump - END       ################################


        // ###########    Private Consts Defines - BEGIN    #############################
        #region Private Consts / Defines
        private int _startTick = System.Environment.TickCount;
        /// <summary>
        /// Both start values are captured by field initializers, before any constructor code runs.
        /// _startTick is Environment.TickCount, milliseconds since system start in an int, which
        /// wraps to negative after about 24.9 days of uptime; in an unchecked context the
        /// difference of two readings is still right across one wrap. _startDateTime is local
        /// wall-clock time and can jump when the clock or time zone changes.
        /// </summary>
        private System.DateTime _startDateTime = System.DateTime.Now;
        #endregion

        /// <summary>
        /// Starts as string.Empty rather than null, like LastDeviceIDN and LastErrStr.
        /// </summary>
        private string LastDevSerial = string.Empty;

        /// <summary>
        /// Three-element array indexed 0 to 2. Its elements are named in a field initializer, which
        /// in C# may not read instance fields, so stringNST_1, stringNST_KLE and stringNST_SIC must
        /// be const or static members.
        /// </summary>
        private string[] sCmdNstKleSic = new string[] { stringNST_1, stringNST_KLE, stringNST_SIC };

        // ###########    Private Consts Defines - END      #############################



        // nicht mehr von USB, ComPort  ---  ########################   FIRMWARE INI - BEGIN   ##########################################
        #region FirmwareIni



        string iniUploadHex = string.Empty;
        /// <summary>
        /// Both lists start empty and exist before the constructor calls InitUpdateFirmware; each
        /// element of iniUploadVer is its own int array with its own length.
        /// </summary>
        List<int[]> iniUploadVer = new List<int[]>();
        List<string> iniUploadDev = new List<string>();

        /// <summary>
        /// Both start empty.
        /// </summary>
        string uploadLastDevIDNname = string.Empty;
        string uploadLastDevIDNsn = string.Empty;

        /// <summary>
        /// Name, version and serial text each start empty and are separate from the
        /// uploadLastDevIDN fields above.
        /// </summary>
        string sDevIDNname = string.Empty;
        string sDevIDNver = string.Empty;
        string sDevIDNsn = string.Empty;

        /// <summary>
        /// Initialised to the literal "update-emul"; as a non-const instance field it can be
        /// reassigned per instance.
        /// </summary>
        string StrUpdateEmulateIDN = "update-emul";
        #endregion
        // nicht mehr von USB, ComPort  ---  ########################   FIRMWARE INI - END   ############################################



        public IxraDorClass()
        {

            // GetExecutingAssembly returns the assembly containing this code, and GetName().Name
            // is its simple name, without path, extension, version or culture.
            ApplicationName = System.Reflection.Assembly.GetExecutingAssembly().GetName().Name;

            // Module.FullyQualifiedName gives the full path including the file name, e.g.
            // C:\Apps\X.dll; GetType() is the runtime type, so a derived class in another assembly
            // would yield that assembly's module.
            ApplicationPath = GetType().Module.FullyQualifiedName;
            // Tracing C:\Apps\X.dll: the last separator is at index 7, so Substring(0, 7) yields
            // C:\Apps with no trailing separator, and file names must be appended with
            // Path.Combine or an added separator.
            int l = ApplicationPath.LastIndexOf(Path.DirectorySeparatorChar);
            // l is -1 when the platform separator does not occur and 0 when it is the first
            // character; in both cases the text is kept as it is, so ApplicationPath then still
            // holds the whole name.
            if (l > 0)
            {
                ApplicationPath = ApplicationPath.Substring(0, l);
            }
            // Copied after the trimming, so it gets the folder; copying it before would keep the
            // file name.
            ApplicationDataPath = ApplicationPath;

            // InstalledUICulture is the language of the installed operating system, not the
            // current thread's UI culture, so setting CultureInfo.CurrentUICulture beforehand does
            // not change the choice below.
            System.Globalization.CultureInfo currUiThrInfo = System.Globalization.CultureInfo.InstalledUICulture;
            // TwoLetterISOLanguageName drops the region, so de-DE, de-AT and de-CH all give "de"
            // and select 1; every other language, the invariant culture included, gives 0.
            if (currUiThrInfo.TwoLetterISOLanguageName == "de")
            {
                curLng = 1;
            }
            else
            {
                curLng = 0;
            }

            // Field initializers have already run, so DumpFileBuff and the buffering flags exist
            // here, and both setup calls come after the paths and curLng are set.
            InitializeDump();
            InitUpdateFirmware();

            // COM-Object Attributes - BEGIN

            serialPort1 = new System.IO.Ports.SerialPort();


            // Both port objects are only created here: a new SerialPort starts closed with its
            // default settings, and a new FTDI object has no device open until one of its Open
            // methods is called.
            ftdiDevice1 = new FTD2XX_NET.FTDI();


            // COM-Object Attributes - END

            DurchISO_POL_switched = false;
            // Status flags are reset before the SQLite setup at the end, so it runs with them all
            // cleared.
            IsMeasuringOn = false;

            EnabledNST = false;
            IfSent_IDZ = false;
            IsSentRegMOF = false;
            WasErrDST = false;
            // Numeric, unlike the boolean flags around it, and reset to 0.
            WasCmdErr1ST = 0;
            lastMsgRZ_cmd = "";

            // Called last, so every field, path and the language index set above are in place when
            // it runs; an exception thrown here would leave the constructor and no instance would
            // reach the caller.
            Initialise_SQLiteConnectionOnChanged();
        }
    }
}
