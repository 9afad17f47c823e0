/*
 * Holds the shared state and fixed settings of a device-communication class: link handles for a
 * serial port or an FTDI USB device, command timeouts, status-bit and relay masks, settings-file
 * key names, and fields used by background worker threads and an SQLite connection. Methods in
 * other parts of the class read and set these fields, so they persist across calls. The few
 * methods here are pure checks. One sorts a measurement state into error or non-error, and the
 * others test the flags of the last detected device type.
 */
using System.Runtime.InteropServices;
using Microsoft.Win32;
using System.Threading;
using System.IO.Ports;
using FTD2XX_NET;
using System.Management;
using System.Windows.Forms;
using System.Collections.Generic;

using System.Data.SQLite;
using System.Data;

namespace IxraDor
{
  public partial class IxraDorClass
  {
    private const string DumpFilePatt = "IxraDor_dump";

    // dump.ini commands for DumpPath.ini file
    private const string DumpIniFileName = "DumpPath.ini";
    private const string DumpIniGroup = "DUMP";
    private const string DumpIniItemDumpPath = "DUMPPATH";
    private const string DumpIniItemDataPath = "DATAPATH";
    private const string DumpIniItemBuff = "BUFFERING";
    private const string DumpIniItemLastSessionOnly = "LASTSESSIONONLY";
    private const int DumpFileBuffMax = 1000;
    // admin.conf commands for DumpPath.ini file
    private const string AdminConfFileName = "admin.conf";
    private const string DumpIniPathAdmin = "USEADMINCONF";

    #region Член, совместимый с классом S1N
    internal int curLng;
    bool DumpLastSessionOnly;
    bool DumpFileBuffErr;

    bool inUpdateFirmware; // indibutton display

    const int MFUN_MEB_BEG = 1001;
    int usingPortNumber;

    const int S3N_LONG_CMD_TIMEOUT = 6000;
    const int S3N_SHORT_CMD_TIMEOUT = 1000;
    const int S3N_NST_CMD_TIMEOUT = 6000;
    const int S3N_KLE_CMD_TIMEOUT = 6000;
    const int S3N_SIC_CMD_TIMEOUT = 12000;
    const int S3N_DST_CMD_TIMEOUT = 5000;
    const int S3N_MES_CMD_TIMEOUT = 3000;
    const int S3N_REST_CMD_TIMEOUT = 500;
    const int S3N_REM_CMD_TIMEOUT = 500;

    /// <summary>
    /// Equals the longest timeout above (S3N_SIC_CMD_TIMEOUT, 12000), so it bounds any single
    /// command wait listed here.
    /// </summary>
    const int S3N_MAX_TIMEOUT = 12000;

    bool DeviceMEBsentREMon;
    bool DurchISO_POL_switched;
    int readDevTextCRLF_len;

    const int S3N_DEV_ANSWER_ADDITIONAL_HEADER = 4; // 4 bytes of additional data are present in fullbuf answer. These data are deleted after extracting CRLF-ended string

    int currentInxFunctionMEB; // единственное место отслеживания текущей функции блока MEB
    int lastInxFunctionMEB;
    bool wasLastMeasurementMEB;
    bool IsMeasuringOn;
    bool IfSent_IDZ;
    bool IsSentRegMOF;

    /// <summary>
    /// The suffix of each name gives its unit: _s for seconds, _ms for milliseconds.
    /// </summary>
    const int MAX_REMSINGLE_TIME_s = 20;
    const int MAINS_ON_OFF_RETRY_N = 3;
    const int MAX_REMINIT_TIME_ms = 10000;
    const int MAX_REMINIT_RIV_TIME_ms = 10000;
    const int MAX_REMINIT_MEB_TIME_ms = 10000;
    const int MAX_REMINIT_MEB_RCD_TIME_ms = 1000;
    const int REMINTERVAL_STAB_ms = 500;
    const int REMINTERVAL_READ_ms = 200;

    /// <summary>
    /// Polarity and mains masks differ per device family: S1N uses bit 6 (64) and bit 0 (1), while
    /// S3N uses bit 12 (4096) and bit 10 (1024). Testing a status word with the wrong family's mask
    /// reads an unrelated bit.
    /// </summary>
    const int BitPolarity_S1N = 64;
    const int BitMains_S1N = 1;
    const int DevStatLen_S1N = 2;
    const int BitPolarity_S3N = 4096;
    const int BitMains_S3N = 1024;
    const int DevStatLen_S3N = 3;

    bool WasErrDST;
    int WasCmdErr1ST;
    bool EnabledNST;
    bool full_stop_for_broken_device;
    bool wasSentSCD;
    int lastTime_NST_OPEN;
    int lastTime_MOF;
    S3DEV_DEVTYPE LastDeviceType;
    byte[] LastDeviceIDN_buf;
    bool last1STopt_RCD;          // 800/500
    bool last1STopt_RCD500;       // 800/500
    bool last1STopt_Schutz10A;    // 10A
    bool last1STopt_Clamp;        // Zangenstrom
    bool last1STopt_VDE544;
    bool last1STopt_EN62353;
    bool last1STopt_ACImpedanz;
    bool last1STopt_Standby;
    bool last1STopt_Taste;        // Key
    bool last1STopt_Bluetooth;    // BLE
    bool last1STopt_Uiso1500V;    // Isolation1500
    public bool Allow_MON_if_over_8A { get => _Allow_MON_if_over_8A; set => _Allow_MON_if_over_8A = value; }
    bool _Allow_MOF_if_over_8A;
    public bool Allow_MOF_if_over_8A { get => _Allow_MOF_if_over_8A; set => _Allow_MOF_if_over_8A = value; }

    /// <summary>
    /// Each relay Kn maps to bit n-1: K1 is 0x01 (bit 0), K5 is 0x10 (bit 4) and K14 is 0x2000 (bit
    /// 13). Masks can be OR-ed together, e.g. relayK1 | relayK2 = 0x03.
    /// </summary>
    const uint relayK1 = 0x01;
    const uint relayK2 = 0x02;
    const uint relayK5 = 0x10;
    const uint relayK6 = 0x20;
    const uint relayK7 = 0x40;
    const uint relayK12 = 0x800;
    const uint relayK14 = 0x2000;

    /// <summary>
    /// vFac_IL and iFac_IL are reciprocals (0.01 and 100), so multiplying by one and then by the
    /// other returns the original value.
    /// </summary>
    const double vFac_IL = 0.01;
    const int iFac_IL = 100;
    const int iLim_IL = 800;

    const int IsoU_50V = 550; // R525k
    const int IsoU_250V = 2600; // HIGH level
    const int IsoU_500V = 5250; // (5.25 * V) Volt

    bool communicationInitialized;

    const int SPEC_inxFunCmdStr_MEB = 1000;

    const int MAX_PM_FLD = 600;

    /// <summary>
    /// Forwards the result's rState to the state overload, so both forms classify errors
    /// identically.
    /// </summary>
    bool isMeasStateError(MeasurementResult mResult)
    {
      return isMeasStateError(mResult.rState);
    }

    /// <summary>
    /// Returns true for exactly the eleven states listed, including MVAL_MeasuringStopped, so a
    /// stopped measurement counts as an error. Every other value, including any later enum member,
    /// falls to default and returns false.
    /// </summary>
    bool isMeasStateError(MeasurementValueState mState)
    {
      switch (mState)
      {
        case MeasurementValueState.MVAL_Error:
        case MeasurementValueState.MVAL_MeasuringError:
        case MeasurementValueState.MVAL_CommunicationError:
        case MeasurementValueState.MVAL_NotDeviceMeasurement:
        case MeasurementValueState.MVAL_IDiffError:
        case MeasurementValueState.MVAL_DeviceMalfunction:
        case MeasurementValueState.MVAL_IncorrectAnswer:
        case MeasurementValueState.MVAL_MeasuringStopped:
        case MeasurementValueState.MVAL_ErrModuleRCD:
        case MeasurementValueState.MVAL_RSLAutoImpulseErr:
        case MeasurementValueState.MVAL_DevInternalErr:
          return true;
        default:
          return false;
      }
    }

    #region Are last device a special device
    /// <summary>
    /// The family tests use a bitwise AND, so they are true when the type shares any bit with the
    /// family flag. A combined type can therefore satisfy several of these checks at once.
    /// </summary>
    bool isLastDeviceBSH() { return ((LastDeviceType & S3DEV_DEVTYPE.S3DEV_BSH) != 0); }
    bool isLastDeviceS1N_BSH() { return ((LastDeviceType & S3DEV_DEVTYPE.S3DEV_S1N) != 0); }
    bool isLastDeviceMEB() { return ((LastDeviceType & S3DEV_DEVTYPE.S3DEV_MEB) != 0); }
    bool isLastDevice1ST() { return ((LastDeviceType & S3DEV_DEVTYPE.S3DEV_1ST) != 0); }
    /// <summary>
    /// These four subtype checks use exact equality rather than a mask. A LastDeviceType carrying
    /// extra flag bits besides S3DEV_1ST_1ST makes this false, even though isLastDevice1ST could
    /// still be true.
    /// </summary>
    bool isLastDevice1ST_1ST() { return LastDeviceType == S3DEV_DEVTYPE.S3DEV_1ST_1ST; }
    bool isLastDevice1ST_1RT() { return LastDeviceType == S3DEV_DEVTYPE.S3DEV_1ST_1RT; }
    bool isLastDevice1ST_1LT() { return LastDeviceType == S3DEV_DEVTYPE.S3DEV_1ST_1LT; }
    bool isLastDevice1ST_TG1() { return LastDeviceType == S3DEV_DEVTYPE.S3DEV_1ST_TG1; }
    /// <summary>
    /// Composite checks are built from the single-family tests above and inherit their any-bit
    /// behaviour.
    /// </summary>
    bool isLastDeviceMEB_1ST() { return isLastDeviceMEB() || isLastDevice1ST(); }    
    bool isLastDeviceS1N_MEB_BSH() { return isLastDeviceS1N_BSH() || isLastDeviceMEB(); }
    bool isLastDeviceS1N_MEB_1ST_BSH() { return isLastDeviceS1N_BSH() || isLastDeviceMEB_1ST(); }
    bool isLastDeviceS3N() { return ((LastDeviceType & S3DEV_DEVTYPE.S3DEV_S3N) != 0); }
    bool isLastDeviceMPT() { return ((LastDeviceType & S3DEV_DEVTYPE.S3DEV_MPT) != 0); }
    #endregion

    bool last1ST_MON;
    bool last1ST_POL;

    /// <summary>
    /// State shared with the 1ST worker thread. Other methods set Thread1ST_Stop and
    /// Thread1ST_Measure to steer the running loop instead of passing arguments to it.
    /// </summary>
    Thread Thread1ST_Thread;
    bool Thread1ST_Stop;
    bool Thread1ST_Measure;
    stepRCD Thread1ST_RCD_Step;
    long Thread1ST_RCD_t0;
    int Thread1ST_timePulseRpe;
    int Thread1ST_timeLastIANW;
    int Thread1ST_Pause;
    /// <summary>
    /// Section and key names read from the firmware loader settings file. FWIniItem_DISABLED is
    /// internal, so code outside this class in the same assembly can reference it.
    /// </summary>
    const string FWIniFileName = "FirmwareLoaderS1N.ini";
    const string FWIniGroup = "FirmwareLoaderS1N";

    const string FWIniItem_FIRMWARE_FILE = "FIRMWARE_FILE";
    const string FWIniItem_FIRMWARE_VERSION = "FIRMWARE_VERSION";
    const string FWIniItem_UPDATE_DEVICE = "UPDATE_DEVICE";
    const string FWIniItem_UPDATE_VERSION = "UPDATE_VERSION";
    internal const string FWIniItem_DISABLED = "DISABLED";
    const string FWIniItem_LANG = "LANG";

    int iniFirmwareVer;
    bool iniUploadOK;
    UpdateData updateData;
    int iDevIDNver;
    bool iDevIDN_fakeForUpload;
    #endregion

  } // end of IxraDorClass

  public partial class IxraDorClass
  {
    const int PCDOCWDR_EXTRACT_ERR_VAL = 100;

    /// <summary>
    /// Only one link is in use at a time: usingPortUSB selects between the serial port and the FTDI
    /// device handle.
    /// </summary>
    SerialPort serialPort1;
    FTDI ftdiDevice1;
    bool usingPortUSB;

    bool BTN_disabled;
    int maxProbeButtonDepressTime;
    int dumpWriteThread1ST_lastT;

    bool ThreadMEM_FullStop;        // никуда не вставлять выход, это для постоянного функционирования нитки
    int ThreadMEM_Initialized;      // чтобы по ошибке два раза не запускать
    Thread ThreadMEM_Thread;
    SQLiteConnection ThreadMEM_SQL_Connection;

    /// <summary>
    /// Fields driving the MEM thread's log/memory transfer, in which the mode, the inventory, the
    /// file name, the raw buffer and the DataTable are kept between steps of that thread.
    /// </summary>
    ThreadMEM_LOG_MEM_Modes ThreadMEM_LOG_MEM_Mode;
    bool ThreadMEM_LOG_MEM_ReadNotMeasured;
    /// <summary>
    /// The outer key is a string, and each value maps integer indexes to strings, so two levels of
    /// lookup are needed per entry.
    /// </summary>
    Dictionary<string, Dictionary<int, string>> ThreadMEM_LOG_MEM_Inventory;
    string ThreadMEM_LOG_MEM_MesFile;
    byte[] ThreadMEM_LOG_MEM_Buf;
    DataTable ThreadMEM_LOG_MEM_DataTable;

    int DirectCOM_Read_dumpStatus;

    bool CallBusy;
  }
}
