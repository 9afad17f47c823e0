/*
 * Drives the wrapper from the console. Each line is split at its first space into a command and an
 * argument, with blank and '#' lines skipped. RunCommand_ maps the command name to a Module1 call,
 * passing the argument as a zero-terminated ANSI string or as parsed numbers. Success is judged
 * per call type, and LastWrapperError is cleared before each line so that a printed error belongs
 * to that line.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;

internal partial class Module1 {

	// Reads typed commands from standard input, one a line: the name of a Module1 call and its arguments.
	// Prints what it returned, the filled result or tester info, and the wrapper's last error when it failed.
	static int Main(string[] args)
	{
		Globals myGlobals = new Globals();
		string line;
		while ( (line = Console.ReadLine()) != null ) {
			line = line.Trim();
			if ( line == string.Empty || line.StartsWith("#") ) {
				continue;
			}
			// Only the first space splits the line, so "S1N_DoMeasurement MFUN_X 5" gives the
			// argument "MFUN_X 5".
			int sp = line.IndexOf(' ');
			string sCmd = sp < 0 ? line : line.Substring(0, sp);
			string sArg = sp < 0 ? string.Empty : line.Substring(sp + 1).Trim();
			LastWrapperError = string.Empty;
			bool ok;
			try {
				ok = RunCommand_(sCmd, sArg);
			}
			catch ( Exception eEx ) {
				SetLastWrapperError(sCmd + " exception err: " + eEx.Message);
				ok = false;
			}
			if ( !ok ) {
				Console.WriteLine("  error: " + LastWrapperError);
			}
		}
		ResetGlobals(ref myGlobals);
		return 0;
	}

	// the name of a MeasurementValueState number, once IxraDor.dll is loaded
	static string StateName_(int iState)
	{
		// Reflection reaches the nested enum through the '+' name. Before IxraDor.dll is loaded,
		// or for a number with no name, the number itself is printed.
		Type tState = Globals.myAssembly == null ? null : Globals.myAssembly.GetType("IxraDor.IxraDorClass+MeasurementValueState");
		string sName = tState == null ? null : Enum.GetName(tState, iState);
		return sName ?? iState.ToString();
	}

	static bool PrintState_(string sCmd, S1N_MeasurementValueState state)
	{
		Console.WriteLine(sCmd + " = " + StateName_((int)state));
		// Only S1NML_VALUE_NEW counts as success; every other state prints the error.
		return state == S1N_MeasurementValueState.S1NML_VALUE_NEW;
	}

	static bool PrintInt_(string sCmd, int iRet)
	{
		Console.WriteLine(sCmd + " = " + iRet);
		// For the DirectCOM calls, any nonzero return is success.
		return iRet != 0;
	}

	static unsafe string Str_(sbyte* sBuf)
	{
		// new string(sbyte*) reads up to the first zero byte of the fixed buffer.
		return new string(sBuf);
	}

	static unsafe void PrintResult_(S1N_MeasurementResult* r)
	{
		Console.WriteLine("  rState=" + StateName_(r->rState) + " vUnit=" + Str_(r->vUnit));
		Console.WriteLine("  vMomentary=" + Str_(r->vMomentary.vString) + " (" + r->vMomentary.vValue + ", " + StateName_(r->vMomentary.vState) + ")");
		Console.WriteLine("  vMin=" + Str_(r->vMin.vString) + " (" + r->vMin.vValue + ", " + StateName_(r->vMin.vState) + ")");
		Console.WriteLine("  vMax=" + Str_(r->vMax.vString) + " (" + r->vMax.vValue + ", " + StateName_(r->vMax.vState) + ")");
	}

	static unsafe bool RunCommand_(string sCmd, string sArg)
	{
		// The argument is copied to unmanaged memory as a zero-terminated ANSI string for calls
		// that take sbyte*. The finally block frees it on every return and every exception.
		IntPtr pArg = Marshal.StringToHGlobalAnsi(sArg);
		sbyte* sBuf = (sbyte*)pArg.ToPointer();
		try {
			S1N_MeasurementResult mResult;
			S1N_TesterInfo mTesterInfo;
			int iVal;
			bool ok;
			switch ( sCmd ) {
			case "DirectCOM_Initialize":
				return PrintInt_(sCmd, DirectCOM_Initialize(sBuf));
			case "DirectCOM_Open":
				return PrintInt_(sCmd, DirectCOM_Open(int.Parse(sArg)));
			case "DirectCOM_Write":
				// CR LF is appended to the typed text, and fixed pins the array for the length of
				// the call.
				byte[] bBuf = Encoding.ASCII.GetBytes(sArg + "\r\n");
				fixed ( byte* bufPtr = bBuf ) {
					return PrintInt_(sCmd, DirectCOM_Write(bufPtr, bBuf.Length));
				}
			case "DirectCOM_Close":
				DirectCOM_Close();
				// Close returns nothing, so 1 is printed as its result.
				return PrintInt_(sCmd, 1);
			case "DumpWriteStr":
				return PrintState_(sCmd, DumpWriteStr(sBuf));
			case "S1N_GetTesterInfo":
				ok = PrintState_(sCmd, S1N_GetTesterInfo(&mTesterInfo));
				if ( ok ) {
					Console.WriteLine("  sName=" + Str_(mTesterInfo.sName) + " sVer=" + Str_(mTesterInfo.sVer) + " sSN=" + Str_(mTesterInfo.sSN) + " bOptionsPresent=" + mTesterInfo.bOptionsPresent
						+ " RCD=" + mTesterInfo.bOption_RCD + " VDE544=" + mTesterInfo.bOption_VDE544 + " EN62353=" + mTesterInfo.bOption_EN62353
						+ " ACImpedanz=" + mTesterInfo.bOption_ACImpedanz + " Standby=" + mTesterInfo.bOption_Standby + " RCD500=" + mTesterInfo.bOption_RCD500
						+ " Taste=" + mTesterInfo.bOption_Taste + " Schutz10A=" + mTesterInfo.bOption_Schutz10A + " Bluetooth=" + mTesterInfo.bOption_Bluetooth
						+ " Uiso1500V=" + mTesterInfo.bOption_Uiso1500V + " Clamp=" + mTesterInfo.bOption_Clamp);
				}
				return ok;
			case "S1N_DoMeasurement":
				// <MeasurementFunction name or number> <duration seconds>
				string[] words = sArg.Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
				Type tFun = Globals.myAssembly == null ? null : Globals.myAssembly.GetType("IxraDor.IxraDorClass+MeasurementFunction");
				int iFun;
				// The first word may be a number or an enum name. An unknown name makes Enum.Parse
				// throw, and an empty argument fails at words[0]; Main reports both. If the name
				// is not a number and the library is not loaded, iFun stays 0.
				if ( !int.TryParse(words[0], out iFun) && tFun != null ) {
					iFun = Convert.ToInt32(Enum.Parse(tFun, words[0]));
				}
				// When no duration is given, -1 is passed.
				ok = PrintState_(sCmd, S1N_DoMeasurement((S1N_MeasurementFunction)iFun, words.Length > 1 ? int.Parse(words[1]) : -1, &mResult));
				PrintResult_(&mResult);
				return ok;
			case "S1N_GetProbeButtonDepressTime":
				ok = PrintState_(sCmd, S1N_GetProbeButtonDepressTime(&mResult));
				PrintResult_(&mResult);
				return ok;
			case "S1N_SetRemoteMode":
				return PrintState_(sCmd, S1N_SetRemoteMode(int.Parse(sArg)));
			case "S1N_get_Allow_MON_if_over_8A":
				ok = PrintState_(sCmd, S1N_get_Allow_MON_if_over_8A(&iVal));
				Console.WriteLine("  value=" + iVal);
				return ok;
			case "S1N_set_Allow_MON_if_over_8A":
				return PrintState_(sCmd, S1N_set_Allow_MON_if_over_8A(int.Parse(sArg)));
			case "S1N_get_Allow_MOF_if_over_8A":
				ok = PrintState_(sCmd, S1N_get_Allow_MOF_if_over_8A(&iVal));
				Console.WriteLine("  value=" + iVal);
				return ok;
			case "S1N_set_Allow_MOF_if_over_8A":
				return PrintState_(sCmd, S1N_set_Allow_MOF_if_over_8A(int.Parse(sArg)));
			case "S1N_UpdateFirmware":
				ok = PrintState_(sCmd, S1N_UpdateFirmware(&iVal));
				Console.WriteLine("  value=" + iVal);
				return ok;
			case "S1N_GetDeviceStatus":
				return PrintState_(sCmd, S1N_GetDeviceStatus());
			case "S1N_GetMainsStatus":
				return PrintState_(sCmd, S1N_GetMainsStatus());
			case "S1N_GetMainsLoad":
				return PrintState_(sCmd, S1N_GetMainsLoad());
			case "S1N_GetStatusLNPE":
				return PrintState_(sCmd, S1N_GetStatusLNPE());
			case "S1N_EndMeasurements":
				return PrintState_(sCmd, S1N_EndMeasurements());
			case "S1N_SendResetCommand":
				return PrintState_(sCmd, S1N_SendResetCommand());
			case "S1N_CloseCommunication":
				return PrintState_(sCmd, S1N_CloseCommunication());
			default:
				SetLastWrapperError("unknown command: " + sCmd);
				return false;
			}
		}
		finally {
			Marshal.FreeHGlobal(pArg);
		}
	}
}
