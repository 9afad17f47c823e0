/*
 * Holds the static command texts and lookup data that the partial IxraDorClass uses for device
 * commands and result storage. Several command strings are built by putting a one-character
 * prefix, named after a timeout class, in front of a short mnemonic. The remaining commands are
 * bare text. A table of MyFunCmdStr_STR rows ties each MeasurementFunction to a command mnemonic,
 * a device-type selector, numeric settings and a unit. Some functions have one row per device
 * type. Table and column name strings, two marker strings, a wake event and a list of SQLite
 * commands are also kept as static state, shared by every instance of the class.
 */
using System.Threading;

using System.Collections.Generic;

namespace IxraDor
{
    public partial class IxraDorClass
    {
    #region Fields

    //IDN
    private static string stringIDN = "IDN?\r\n";

    /// <summary>
    /// Unlike the IDN query, which ends in CR LF, this reset text ends in a single escaped
    /// non-printing character and carries no timeout prefix.
    /// </summary>
    private static string stringReset = "KEY\u001A";

    /// <summary>
    /// The six prefix fields are single distinct characters that later fields put in front of
    /// mnemonics. C# runs the static field initializers of one file in text order, so these fields
    /// must stay above the fields that use them. If they were moved below, they would still be null
    /// when read, and concatenating null yields the mnemonic alone, e.g. "NS1" instead of "`NS1".
    /// </summary>
    private static string stringNstTimeout = "`";
    private static string stringKleTimeout = "%";
    private static string stringSicTimeout = "^";
    /// <summary>
    /// stringLongTimeout is shared by MON, MOF, POL0, POL, UP0 and UP1, so changing this one
    /// character changes all six commands at once.
    /// </summary>
    private static string stringLongTimeout = "~";
    private static string stringMesTimeout = "#";
    /// <summary>
    /// In this file only stringREM uses this prefix.
    /// </summary>
    private static string stringRemTimeout = "!";

    /// <summary>
    /// Evaluates to "`NS1": the prefix directly followed by the mnemonic, with no separator or
    /// terminator.
    /// </summary>
    private static string stringNST_1 = stringNstTimeout + "NS1";

    /// <summary>
    /// Gives "%KLE", and stringNST_SIC below gives "^SIC"; each uses its own prefix rather than
    /// stringNstTimeout, even though all three share the NST naming.
    /// </summary>
    private static string stringNST_KLE = stringKleTimeout + "KLE";

    private static string stringNST_SIC = stringSicTimeout + "SIC";


    //S1N long-timeouted set commands
    private static string stringSCD = stringNstTimeout + "SCD";

    //S1304 and S2 are set-commands for scan()
    private static string stringMON = stringLongTimeout + "MON";

    /// <summary>
    /// The bare mnemonic is kept in its own field so that stringMOF is derived from it; editing
    /// this one value updates both the plain and the prefixed form.
    /// </summary>
    private static string stringMOFcmd = "MOF";
    private static string stringMOF = stringLongTimeout + stringMOFcmd;

    private static string stringPOL0 = stringLongTimeout + "POL0";

    /// <summary>
    /// Uses the same prefix as stringPOL0 but has no trailing digit, so the two strings differ only
    /// by the final "0".
    /// </summary>
    private static string stringPOL = stringLongTimeout + "POL";

    //S2,S1304: spezielle POL1-Versionen
    private static string stringPOL1stOFF = stringLongTimeout + "UP0";

    /// <summary>
    /// Paired with stringPOL1stOFF: "~UP1" and "~UP0" differ only in the last digit, and both carry
    /// the long-timeout prefix.
    /// </summary>
    private static string stringPOL1stON = stringLongTimeout + "UP1";

    /// <summary>
    /// RSU and RSO form an unprefixed pair next to the prefixed UP1/UP0 pair; here the ON field
    /// holds "RSU" and the OFF field holds "RSO".
    /// </summary>
    private static string stringRPE_POL1stON = "RSU";

    private static string stringRPE_POL1stOFF = "RSO";

    /// <summary>
    /// DST, LOC and STP, like every command after them up to stringBTN, are stored as bare
    /// mnemonics with no prefix character.
    /// </summary>
    private static string stringDST = "DST";

    private static string stringLOC = "LOC";

    private static string stringSTP = "STP";

    //S1304: for clearing auto-calibration
    private static string stringRRE = "RRE";

    private static string stringSRE = "SRE";

    //S1304:
    private static string stringRegMOF = "SWRc\u0001\u0004";

    /// <summary>
    /// Identical to stringRegMOF except for the final escaped character, so the two register
    /// strings differ in exactly one trailing character; neither carries a timeout prefix.
    /// </summary>
    private static string stringRegMON = "SWRc\u0001\u0000";

    private static string stringMOD = "MOD";

    //S2-Command "press soft key 11-19"
    private static string stringBTN = "BTN";


    //S3-Command remote control
    private static string stringREM = stringRemTimeout + "REM";


    /// <summary>
    /// Rows are positional constructor calls, and the last argument selects the device type. One
    /// function can have several rows: MFUN_Idiff maps to "IDI" for S3DEV_n1ST and to "MNS" for
    /// S3DEV_1ST, so a lookup must match both function and device type. The plain and _P variants
    /// (Idiff/Idiff_P, Ipr/Ipr_P) repeat the same mnemonic and differ only in the twelfth argument,
    /// 0 versus 1. In the fifteenth argument, the MNS rows hold 4 for Idiff, 3 for Ipr, 2 for PL1
    /// and 1 for IL1, while the UL1 MNS row and every other row hold 0. Rows under Scale_ selectors
    /// have an empty mnemonic.
    /// </summary>
    private static MyFunCmdStr_STR[] MyFunCmdStr = new MyFunCmdStr_STR[]
        {

        new MyFunCmdStr_STR(MeasurementFunction.MFUN_Rsl,"RSL",1,3,0.0,4.0,MinMaxMode.mxMAX,0.001,0.001,0.001,1,-1,false,false,0,-1,"Ohm",S3DEV_DEVTYPE.S3DEV_all),
        new MyFunCmdStr_STR(MeasurementFunction.MFUN_RSF,"RSF",1,3,0.0,4.0,MinMaxMode.mxMAX,0.001,0.001,0.001,1,-1,false,false,0,-1,"Ohm",S3DEV_DEVTYPE.S3DEV_all),
        new MyFunCmdStr_STR(MeasurementFunction.MFUN_RSV,"RSV",1,3,0.0,4.0,MinMaxMode.mxMAX,0.001,0.001,0.001,1,-1,false,false,0,-1,"Ohm",S3DEV_DEVTYPE.S3DEV_nMEB_n1LT),
        //besondere Reihenfolge bei MinMax für den S1 ! 
        new MyFunCmdStr_STR(MeasurementFunction.MFUN_Riso,"RIL",2,2,0.0,20.0,MinMaxMode.mxMIN,0.01,0.01,0.01,3,-1,false,false,0,5250,"MOhm",S3DEV_DEVTYPE.S3DEV_all),
        new MyFunCmdStr_STR(MeasurementFunction.MFUN_Rlt,"RIQ",2,2,0.0,20.0,MinMaxMode.mxMIN,0.01,0.01,0.01,1,-1,false,false,0,5250,"MOhm",S3DEV_DEVTYPE.S3DEV_all),
        new MyFunCmdStr_STR(MeasurementFunction.MFUN_RIS,"RIS",2,2,0.0,20.0,MinMaxMode.mxMIN,0.01,0.01,0.01,1,-1,false,false,0,5250,"MOhm",S3DEV_DEVTYPE.S3DEV_n1ST),
        new MyFunCmdStr_STR(MeasurementFunction.MFUN_RIS,"RIH",2,2,0.0,20.0,MinMaxMode.mxMIN,0.01,0.01,0.01,1,-1,false,false,0,5250,"MOhm",S3DEV_DEVTYPE.S3DEV_1ST),
        new MyFunCmdStr_STR(MeasurementFunction.MFUN_RIF,"RIF",2,2,0.0,20.0,MinMaxMode.mxMIN,0.01,0.01,0.01,1,-1,false,false,0,5250,"MOhm",S3DEV_DEVTYPE.S3DEV_S3N),
        new MyFunCmdStr_STR(MeasurementFunction.MFUN_Iea,"IEL",4,3,0.0,20.0,MinMaxMode.mxMAX,0.001,0.01,0.001,3,-1,false,false,0,-1,"mA",S3DEV_DEVTYPE.S3DEV_all),
        new MyFunCmdStr_STR(MeasurementFunction.MFUN_IES,"IES",4,3,0.0,20.0,MinMaxMode.mxMAX,0.001,0.01,0.001,3,-1,false,false,0,-1,"mA",S3DEV_DEVTYPE.S3DEV_all),
        new MyFunCmdStr_STR(MeasurementFunction.MFUN_IEQ,"IEQ",4,3,0.0,20.0,MinMaxMode.mxMAX,0.001,0.01,0.001,3,-1,false,false,0,-1,"mA",S3DEV_DEVTYPE.S3DEV_all),
        new MyFunCmdStr_STR(MeasurementFunction.MFUN_IEF,"IEF",4,3,0.0,20.0,MinMaxMode.mxMAX,0.001,0.01,0.001,3,-1,false,false,0,-1,"mA",S3DEV_DEVTYPE.S3DEV_S3N),
        new MyFunCmdStr_STR(MeasurementFunction.MFUN_Idiff,"IDI",5,2,0.0,40.0,MinMaxMode.mxMAX,0.01,0.01,0.001,1,0,true,false,0,-1,"mA",S3DEV_DEVTYPE.S3DEV_n1ST),
        new MyFunCmdStr_STR(MeasurementFunction.MFUN_Idiff,"MNS",5,2,0.0,40.0,MinMaxMode.mxMAX,0.01,0.01,0.001,1,0,true,false,4,-1,"mA",S3DEV_DEVTYPE.S3DEV_1ST),

        new MyFunCmdStr_STR(MeasurementFunction.MFUN_Idiff_P,"IDI",5,2,0.0,40.0,MinMaxMode.mxMAX,0.01,0.01,0.001,1,1,true,false,0,-1,"mA",S3DEV_DEVTYPE.S3DEV_n1ST),
        new MyFunCmdStr_STR(MeasurementFunction.MFUN_Idiff_P,"MNS",5,2,0.0,40.0,MinMaxMode.mxMAX,0.01,0.01,0.001,1,1,true,false,4,-1,"mA",S3DEV_DEVTYPE.S3DEV_1ST),
        new MyFunCmdStr_STR(MeasurementFunction.MFUN_Idiff_Z,"IDZ",5,2,0.0,40.0,MinMaxMode.mxMAX,0.01,0.01,0.001,1,-1,false,false,0,-1,"mA",S3DEV_DEVTYPE.S3DEV_S2),
        new MyFunCmdStr_STR(MeasurementFunction.MFUN_Ipr,"IPR",4,3,0.0,10.5,MinMaxMode.mxS3N_MAX_3N,0.001,0.001,0.001,1,0,true,false,0,-1,"mA",S3DEV_DEVTYPE.S3DEV_n1ST),
        new MyFunCmdStr_STR(MeasurementFunction.MFUN_Ipr,"MNS",4,3,0.0,10.5,MinMaxMode.mxS3N_MAX_3N,0.001,0.001,0.001,1,0,true,false,3,-1,"mA",S3DEV_DEVTYPE.S3DEV_1ST),
        new MyFunCmdStr_STR(MeasurementFunction.MFUN_Ipr_P,"IPR",4,3,0.0,10.5,MinMaxMode.mxS3N_MAX_3N,0.001,0.001,0.001,1,1,true,false,0,-1,"mA",S3DEV_DEVTYPE.S3DEV_n1ST),
        new MyFunCmdStr_STR(MeasurementFunction.MFUN_Ipr_P,"MNS",4,3,0.0,10.5,MinMaxMode.mxS3N_MAX_3N,0.001,0.001,0.001,1,1,true,false,3,-1,"mA",S3DEV_DEVTYPE.S3DEV_1ST),

        new MyFunCmdStr_STR(MeasurementFunction.MFUN_IPD,"IPD",4,3,0.0,10.5,MinMaxMode.mxMAX,0.001,0.001,0.001,1,-1,true,false,0,-1,"mA",S3DEV_DEVTYPE.S3DEV_S1N),
        new MyFunCmdStr_STR(MeasurementFunction.MFUN_UES,"UES",4,1,0.0,9000.0,MinMaxMode.mxNONE,0.1,0.1,0.1,3,-1,false,false,0,-1,"V",S3DEV_DEVTYPE.S3DEV_S1N),
        new MyFunCmdStr_STR(MeasurementFunction.MFUN_UEQ,"UEQ",4,1,0.0,9000.0,MinMaxMode.mxNONE,0.1,0.1,0.1,3,-1,false,false,0,-1,"V",S3DEV_DEVTYPE.S3DEV_S1N),
        new MyFunCmdStr_STR(MeasurementFunction.MFUN_UEN,"UEN",4,1,0.0,9000.0,MinMaxMode.mxNONE,0.1,0.1,0.1,3,-1,false,false,0,-1,"V",S3DEV_DEVTYPE.S3DEV_S1N),

        new MyFunCmdStr_STR(MeasurementFunction.MFUN_USO,"USO",4,1,0.0,9000.0,MinMaxMode.mxS3N_CUR,0.1,0.1,0.1,3,-1,true,false,0,-1,"V",S3DEV_DEVTYPE.S3DEV_n1ST),
        new MyFunCmdStr_STR(MeasurementFunction.MFUN_USO,"USD",4,1,0.0,9000.0,MinMaxMode.mxS3N_CUR,0.1,0.1,0.1,3,-1,true,false,0,-1,"V",S3DEV_DEVTYPE.S3DEV_1ST),
        new MyFunCmdStr_STR(MeasurementFunction.MFUN_USOAC,"USO",4,1,0.0,9000.0,MinMaxMode.mxS3N_MAX,0.1,0.1,0.1,3,-1,true,false,0,-1,"V",S3DEV_DEVTYPE.S3DEV_S3N_1ST),

        new MyFunCmdStr_STR(MeasurementFunction.MFUN_UNP,"UNP",4,1,0.0,9000.0,MinMaxMode.mxNONE,0.1,0.1,0.1,3,0,false,false,0,-1,"V",S3DEV_DEVTYPE.S3DEV_S1N),
        new MyFunCmdStr_STR(MeasurementFunction.MFUN_UNP,"UM0",4,1,0.0,9000.0,MinMaxMode.mxNONE,0.1,0.1,0.1,3,0,false,false,0,-1,"V",S3DEV_DEVTYPE.S3DEV_1ST),
        new MyFunCmdStr_STR(MeasurementFunction.MFUN_UIM,"UIM",4,1,0.0,9000.0,MinMaxMode.mxS3N_CUR,0.1,0.1,0.1,3,-1,false,false,0,-1,"V",S3DEV_DEVTYPE.S3DEV_all),
        new MyFunCmdStr_STR(MeasurementFunction.MFUN_UL1_O,"UL1",4,1,0.0,9000.0,MinMaxMode.mxNONE,1.0,1.0,0.1,3,-1,false,true,0,-1,"V",S3DEV_DEVTYPE.S3DEV_S1N),
        new MyFunCmdStr_STR(MeasurementFunction.MFUN_UL1_O,"UM1",4,1,0.0,9000.0,MinMaxMode.mxNONE,1.0,1.0,0.1,3,-1,false,true,0,-1,"V",S3DEV_DEVTYPE.S3DEV_1ST),
        new MyFunCmdStr_STR(MeasurementFunction.MFUN_UL1,"UL1",4,1,0.0,9000.0,MinMaxMode.mxNONE,1.0,1.0,0.1,3,-1,true,false,0,-1,"V",S3DEV_DEVTYPE.S3DEV_n1ST),
        new MyFunCmdStr_STR(MeasurementFunction.MFUN_UL1,"MNS",4,1,0.0,9000.0,MinMaxMode.mxNONE,1.0,1.0,0.1,3,-1,true,false,0,-1,"V",S3DEV_DEVTYPE.S3DEV_1ST),
        new MyFunCmdStr_STR(MeasurementFunction.MFUN_UL2,"UL2",4,1,0.0,9000.0,MinMaxMode.mxNONE,1.0,1.0,0.1,3,-1,true,false,0,-1,"V",S3DEV_DEVTYPE.S3DEV_S3N),
        new MyFunCmdStr_STR(MeasurementFunction.MFUN_UL3,"UL3",4,1,0.0,9000.0,MinMaxMode.mxNONE,1.0,1.0,0.1,3,-1,true,false,0,-1,"V",S3DEV_DEVTYPE.S3DEV_S3N),
        new MyFunCmdStr_STR(MeasurementFunction.MFUN_IL1,"IL1",3,2,0.0,9000.0,MinMaxMode.mxNONE,0.01,0.01,0.001,3,-1,true,false,0,-1,"A",S3DEV_DEVTYPE.S3DEV_n1ST),
        new MyFunCmdStr_STR(MeasurementFunction.MFUN_IL1,"MNS",3,2,0.0,9000.0,MinMaxMode.mxNONE,0.01,0.01,0.001,3,-1,true,false,1,-1,"A",S3DEV_DEVTYPE.S3DEV_1ST),
        new MyFunCmdStr_STR(MeasurementFunction.MFUN_IL2,"IL2",3,2,0.0,9000.0,MinMaxMode.mxNONE,0.01,0.01,0.001,3,-1,true,false,0,-1,"A",S3DEV_DEVTYPE.S3DEV_S3N),
        new MyFunCmdStr_STR(MeasurementFunction.MFUN_IL3,"IL3",3,2,0.0,9000.0,MinMaxMode.mxNONE,0.01,0.01,0.001,3,-1,true,false,0,-1,"A",S3DEV_DEVTYPE.S3DEV_S3N),

        new MyFunCmdStr_STR(MeasurementFunction.MFUN_PL1,"PL1",5,0,0.0,30000.0,MinMaxMode.mxNONE,1.0,1.0,1.0,3,-1,true,false,0,-1,"W",S3DEV_DEVTYPE.S3DEV_n1ST),
        new MyFunCmdStr_STR(MeasurementFunction.MFUN_PL1,"MNS",5,0,0.0,30000.0,MinMaxMode.mxNONE,1.0,1.0,1.0,3,-1,true,false,2,-1,"W",S3DEV_DEVTYPE.S3DEV_1ST),
        new MyFunCmdStr_STR(MeasurementFunction.MFUN_PL2,"PL2",5,0,0.0,30000.0,MinMaxMode.mxNONE,1.0,1.0,1.0,3,-1,true,false,0,-1,"W",S3DEV_DEVTYPE.S3DEV_S3N),
        new MyFunCmdStr_STR(MeasurementFunction.MFUN_PL3,"PL3",5,0,0.0,30000.0,MinMaxMode.mxNONE,1.0,1.0,1.0,3,-1,true,false,0,-1,"W",S3DEV_DEVTYPE.S3DEV_S3N),
                    
        new MyFunCmdStr_STR(MeasurementFunction.MFUN_Temp,"TMP",4,1,-200.0,2000.0,MinMaxMode.mxMAX,0.1,0.1,0.1,3,-1,true,false,0,-1,"°C",S3DEV_DEVTYPE.S3DEV_nMEB),
        new MyFunCmdStr_STR(MeasurementFunction.MFUN_TML,"TML",4,1,-200.0,2000.0,MinMaxMode.mxMAX,0.1,0.1,0.1,3,-1,true,false,0,-1,"°C",S3DEV_DEVTYPE.S3DEV_S3N),
        new MyFunCmdStr_STR(MeasurementFunction.MFUN_TMH,"TMH",4,1,-200.0,2000.0,MinMaxMode.mxMAX,0.1,0.1,0.1,3,-1,true,false,0,-1,"°C",S3DEV_DEVTYPE.S3DEV_S3N),
        new MyFunCmdStr_STR(MeasurementFunction.MFUN_I_Zng,"ICA",3,1,0.0,9000.0,MinMaxMode.mxMAX,0.01,0.01,0.01,3,-1,true,false,0,-1,"A",S3DEV_DEVTYPE.Scale_ICA),
        new MyFunCmdStr_STR(MeasurementFunction.MFUN_Durch,"RIV",1,0,0.0,1.0,MinMaxMode.mxNONE,1.0,1.0,1.0,5,0,false,false,0,-1,"",S3DEV_DEVTYPE.S3DEV_n1ST),
        new MyFunCmdStr_STR(MeasurementFunction.MFUN_CLM,"CLM",5,2,0.0,50.0,MinMaxMode.mxMAX,0.01,0.01,0.01,1,-1,true,false,0,-1,"mA",S3DEV_DEVTYPE.S3DEV_S3N),
        new MyFunCmdStr_STR(MeasurementFunction.MFUN_CLL,"CLL",5,2,0.0,50.0,MinMaxMode.mxMAX,0.01,0.01,0.01,1,-1,true,false,0,-1,"mA",S3DEV_DEVTYPE.S3DEV_S3N),
        new MyFunCmdStr_STR(MeasurementFunction.MFUN_CLH,"CLH",5,2,0.0,50.0,MinMaxMode.mxMAX,0.01,0.01,0.01,1,-1,true,false,0,-1,"mA",S3DEV_DEVTYPE.S3DEV_S3N),
        new MyFunCmdStr_STR(MeasurementFunction.MFUN_ROT,"ROT",1,0,0.0,1.0,MinMaxMode.mxNONE,1.0,1.0,1.0,5,-1,true,false,0,-1,"",S3DEV_DEVTYPE.S3DEV_S3N),

        //+Sonderfunktionen: set-Werte
        new MyFunCmdStr_STR(MeasurementFunction.MFUN_IDZcalPre,"",5,2,0.0,2000.0,MinMaxMode.mxMAX,0.01,0.01,0.01,1,-1,false,false,0,-1,"mA",S3DEV_DEVTYPE.Scale_IDZ),
        new MyFunCmdStr_STR(MeasurementFunction.MFUN_IDZcal,"",5,2,0.0,20.0,MinMaxMode.mxMAX,0.01,0.01,0.01,1,-1,false,false,0,-1,"mA",S3DEV_DEVTYPE.Scale_IDZ),
        //+Sonderfunktionen: get/set-Werte
        new MyFunCmdStr_STR(MeasurementFunction.MFUN_RCD_t,"",5,0,0.0,30000.0,MinMaxMode.mxMAX,1.0,1.0,1.0,1,-1,false,false,0,-1,"ms",S3DEV_DEVTYPE.Scale_RCD),
        new MyFunCmdStr_STR(MeasurementFunction.MFUN_RCD_I,"",5,1,0.0,20000.0,MinMaxMode.mxMAX,1.0,1.0,0.1,1,-1,false,false,0,-1,"mA",S3DEV_DEVTYPE.Scale_RCD),

        new MyFunCmdStr_STR(MeasurementFunction.MFUN_RIV,"RIV",2,2,0.0,20.0,MinMaxMode.mxMIN,0.01,0.01,0.01,1,-1,false,false,0,5250,"MOhm",S3DEV_DEVTYPE.S3DEV_1ST),
        new MyFunCmdStr_STR(MeasurementFunction.MFUN_USD,"USD",4,1,0.0,9000.0,MinMaxMode.mxS3N_CUR,0.1,0.1,0.1,3,-1,true,false,0,-1,"V",S3DEV_DEVTYPE.S3DEV_1ST),

        new MyFunCmdStr_STR(MeasurementFunction.MFUN_SL1,"",5,0,0.0,30000.0,MinMaxMode.mxNONE,1.0,1.0,1.0,3,-1,true,false,0,-1,"VA",S3DEV_DEVTYPE.Scale_VA),
        new MyFunCmdStr_STR(MeasurementFunction.MFUN_QL1,"",5,0,0.0,30000.0,MinMaxMode.mxNONE,1.0,1.0,1.0,3,-1,true,false,0,-1,"var",S3DEV_DEVTYPE.Scale_VA),

        new MyFunCmdStr_STR(MeasurementFunction.MFUN_RZL,"RZL",1,3,0.0,4.0,MinMaxMode.mxMAX,0.001,0.001,0.001,1,-1,false,false,0,-1,"Ohm",S3DEV_DEVTYPE.Scale_ZSCH),
        new MyFunCmdStr_STR(MeasurementFunction.MFUN_RZF,"RZF",1,3,0.0,4.0,MinMaxMode.mxMAX,0.001,0.001,0.001,1,-1,false,false,0,-1,"Ohm",S3DEV_DEVTYPE.Scale_ZSCH),
        
        new MyFunCmdStr_STR(MeasurementFunction.MFUN_RIX,"RIX",2,2,0.0,20.0,MinMaxMode.mxMIN,0.01,0.01,0.01,1,-1,false,false,0,5250,"MOhm",S3DEV_DEVTYPE.S3DEV_1ST),
        new MyFunCmdStr_STR(MeasurementFunction.MFUN_IER,"IER",4,1,0.0,3000.0,MinMaxMode.mxMAX,0.1,0.1,0.1,3,-1,false,false,0,-1,"µA",S3DEV_DEVTYPE.S3DEV_1ST)
        

        };

    /// <summary>
    /// The event is created unsignaled, so a WaitOne on it blocks until Set is called. Because it
    /// is manual-reset, it then stays signaled and releases every waiter until Reset is called.
    /// Being static, one event is shared by all instances.
    /// </summary>
    private static System.Threading.ManualResetEvent Thread1ST_Wake = new System.Threading.ManualResetEvent(false);

    #endregion Fields

    /// <summary>
    /// These table names and the column names below are public static fields rather than const, so
    /// they are read at run time and other code can reassign them.
    /// </summary>
    public static string TABLE_CUSTOMERS = "tblCustomer";
    public static string TABLE_IDNUMBERS = "tblIDNumbers";
    public static string TABLE_RESULTSHEADERS = "tblResultsHeader";
    public static string TABLE_RESULTS = "tblResults";

    /// <summary>
    /// These column names are shared across tables. The field suffix does not always match the
    /// stored text: TABLE_COLUMN_CustomerName holds "Name", so SQL must use the value, not the
    /// field name.
    /// </summary>
    public static string TABLE_COLUMN_CustomerNumber = "CustomerNumber";
    public static string TABLE_COLUMN_IDNumber = "IDNumber";
    public static string TABLE_COLUMN_ProcedureName = "ProcedureName";
    public static string TABLE_COLUMN_CustomerName = "Name";
    public static string TABLE_COLUMN_Timestamp = "Timestamp";
    public static string TABLE_COLUMN_TestResult = "TestResult";
    public static string TABLE_COLUMN_TestDate = "TestDate";
    public static string TABLE_COLUMN_TestNumber = "TestNumber";
    public static string TABLE_COLUMN_ResultNumber = "ResultNumber";

    /// <summary>
    /// These are the column names of the ID-number table. Many identifiers differ from their stored
    /// text, for example TABLE_IDNUMBERS_COLUMN_PERIOD holds "TestInterval" and
    /// TABLE_IDNUMBERS_COLUMN_DATE holds "LastTest". Renaming a column therefore needs only the
    /// string value changed, not the field.
    /// </summary>
    public static string TABLE_IDNUMBERS_COLUMN_DESCRIPTION = "DeviceDescription";
    public static string TABLE_IDNUMBERS_COLUMN_PERIOD = "TestInterval";
    public static string TABLE_IDNUMBERS_COLUMN_NEXTTEST = "NextTest";
    public static string TABLE_IDNUMBERS_COLUMN_DATE = "LastTest";
    public static string TABLE_IDNUMBERS_COLUMN_ProtocolForm = "ProtocolForm";
    public static string TABLE_IDNUMBERS_COLUMN_ORT = "Location";
    public static string TABLE_IDNUMBERS_COLUMN_MANUF = "Manufacturer";
    public static string TABLE_IDNUMBERS_COLUMN_KLASS = "Class";
    public static string TABLE_IDNUMBERS_COLUMN_MNorm = "Standard";
    public static string TABLE_IDNUMBERS_COLUMN_FactoryNumber = "FactoryNumber";
    public static string TABLE_IDNUMBERS_COLUMN_Schlange = "CableLength";
    public static string TABLE_IDNUMBERS_COLUMN_Querschnitt = "CableCrossection";
    public static string TABLE_IDNUMBERS_COLUMN_Heizlst = "HeatingPower";
    public static string TABLE_IDNUMBERS_COLUMN_Leerlaufspannung = "OCVoltage";
    public static string TABLE_IDNUMBERS_COLUMN_AnwTeile = "AppliedParts";
    public static string TABLE_IDNUMBERS_COLUMN_RCD_type = "RCDType";
    /// <summary>
    /// This field holds "RCDIDN", a value that does not follow from the field's suffix.
    /// </summary>
    public static string TABLE_IDNUMBERS_COLUMN_RCD_IN = "RCDIDN";
    public static string TABLE_IDNUMBERS_COLUMN_Leitf_ON = "IsolatedParts";
    public static string TABLE_IDNUMBERS_COLUMN_MorePE_ON = "PEParts";
    public static string TABLE_IDNUMBERS_COLUMN_RPE_ON = "PETest";
    public static string TABLE_IDNUMBERS_COLUMN_Riso_ON = "InsulationTest";
    public static string TABLE_IDNUMBERS_COLUMN_ZANGE_ON = "CurrentClamp";
    public static string TABLE_IDNUMBERS_COLUMN_ELV_Teile = "ELV";
    public static string TABLE_IDNUMBERS_COLUMN_ELV_Mess_ON = "ELVTest";
    public static string TABLE_IDNUMBERS_COLUMN_Varistor_ON = "SurgeArrestor";
    public static string TABLE_IDNUMBERS_COLUMN_Verdr_ON = "Wiring";


    /// <summary>
    /// These are the column names of the results-header table, kept apart from the per-result
    /// columns listed below.
    /// </summary>
    public static string TABLE_RESULTSHEADERS_COLUMN_SecutestIDString = "SecutestIDString";
    public static string TABLE_RESULTSHEADERS_COLUMN_SecutestSoftwareVersion = "SecutestSoftwareVersion";
    public static string TABLE_RESULTSHEADERS_COLUMN_TesterSerialNumber = "TesterSerialNumber";
    public static string TABLE_RESULTSHEADERS_COLUMN_TestingPerson = "TestingPerson";

    /// <summary>
    /// These are the column names of the per-result table; Parameter1 and Parameter2 are numbered
    /// columns rather than one repeated name.
    /// </summary>
    public static string TABLE_RESULTS_COLUMN_Protocol = "Protocol";
    public static string TABLE_RESULTS_COLUMN_TestTime = "TestTime";
    public static string TABLE_RESULTS_COLUMN_FunctionName = "FunctionName";
    public static string TABLE_RESULTS_COLUMN_Parameter1 = "Parameter1";
    public static string TABLE_RESULTS_COLUMN_Parameter2 = "Parameter2";
    public static string TABLE_RESULTS_COLUMN_Min = "Min";
    public static string TABLE_RESULTS_COLUMN_Max = "Max";
    public static string TABLE_RESULTS_COLUMN_Result = "Result";
    public static string TABLE_RESULTS_COLUMN_OK = "OK";
    private static string SQL_ResultValuesFlagAddZange = "@1@";
    private static string SQL_ResultValuesFlagAnwendungsteile = "@2@";

    // SQLite commands that are currently running
    private static readonly System.Collections.Generic.List<System.Data.SQLite.SQLiteCommand> OpenCommands = new System.Collections.Generic.List<System.Data.SQLite.SQLiteCommand>();

	}
}
