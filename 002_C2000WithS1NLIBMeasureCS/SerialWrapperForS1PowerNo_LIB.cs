/*
 * Exposes a flat, pointer-based set of entry points over an object that is reached only through
 * reflection, with the assembly, instance and type held in static fields of Globals.
 * InitMethodInfo_ looks up a public method by name on the stored type, and each S1N_ or DirectCOM_
 * wrapper passes a fixed method name, plus its arguments, to an invoke helper of matching shape.
 * ResetGlobals disposes the instance and clears all three fields. The remaining native imports
 * supply C string handling and a module path lookup for the unmanaged buffers.
 */
using System;
using System.Runtime.CompilerServices;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security;

public class Globals
{
	public Globals()
	{
	}
	/// <summary>
	/// All three fields are static, so every Globals instance shares them; creating an instance
	/// does not reset them.
	/// </summary>
	public static System.Reflection.Assembly myAssembly = null;
	public static System.Object myIxraDorClass = null;
	public static System.Type myClassType = null;
}

internal partial class Module1 {

	/// <summary>
	/// Does nothing when the caller's reference is already null, even if the static fields are
	/// still set; otherwise it disposes the instance when it implements IDisposable, then clears
	/// the statics and the caller's reference.
	/// </summary>
	internal static void ResetGlobals(ref Globals myGlobals)
	{
		if ( myGlobals != null ) {
			if ( Globals.myIxraDorClass != null ) {
				IDisposable cleanup = Globals.myIxraDorClass as IDisposable;
				if (cleanup != null){
					cleanup.Dispose();
				}
			}
			Globals.myAssembly = null;
			Globals.myIxraDorClass = null;
			Globals.myClassType = null;
			myGlobals = null;
		}
	}

	/// <summary>
	/// Copies at most sBufSize-1 bytes and always writes a terminator into the last byte, so
	/// sBufSize must be at least 1; for example, size 8 with "ABCDEFGHIJ" leaves "ABCDEFG" plus a
	/// zero.
	/// </summary>
	internal static unsafe void CopyStringChar_( string _Str, sbyte* sBuf, int sBufSize) {
		sbyte* sourceStr = (sbyte*)Marshal.StringToHGlobalAnsi(_Str).ToPointer();
		strncpy(sBuf, sourceStr, (uint)(sBufSize-1));
		sBuf[sBufSize-1]= 0;
		// The ANSI copy is unmanaged memory and must be released once strncpy has read it.
		Marshal.FreeHGlobal((IntPtr)sourceStr);
	}

	internal static unsafe MethodInfo InitMethodInfo_(ref Globals myGlobals, String sMethodName ) {
		MethodInfo myMethod = null;
		try {
			// The new instance serves only as a non-null marker, since the fields checked next are
			// static.
			myGlobals = new Globals();
	
			if ( myGlobals != null &&  Globals.myIxraDorClass != null &&  Globals.myClassType != null) 
			{
				// GetMethod finds only public methods; if the name is overloaded it throws
				// AmbiguousMatchException, which the catch below turns into a wrapper error and a
				// null result.
				myMethod = Globals.myClassType.GetMethod(sMethodName);
				if (myMethod == null) {
					SetLastWrapperError("Method not found err: "+sMethodName);
					return null;
				}
			}
			else 
			{
				SetLastWrapperError("InitMethodInfo_ myIxraDorClass not initialized err");
				return null;
			}
		} 
		catch ( Exception eEx ) {
			SetLastWrapperError("InitMethodInfo_ exception err: "+eEx);
			return null;
		}
		return myMethod;
	}

	/// <summary>
	/// Returns 1 only for a boxed true; any non-Boolean object yields 0, like false.
	/// </summary>
	internal static int GetBooleanFromObj(Object boolObj) {
		if ( boolObj.GetType().FullName == "System.Boolean" ) {
			return (bool)boolObj ? 1 : 0;
		}
		return 0;
	}

	internal static unsafe S1N_MeasurementValueState DumpWriteStr( sbyte* sBuf)
	{
		return InvokeMethod_strparam("DumpWriteStr", sBuf);
	}

	internal static unsafe S1N_MeasurementValueState S1N_get_Allow_MON_if_over_8A (int* retVal)
	{
		return InvokeMethod_getbool("get_Allow_MON_if_over_8A" , retVal);
	}

	internal static unsafe S1N_MeasurementValueState S1N_set_Allow_MON_if_over_8A (int setVal)
	{
		return InvokeMethod_setbool("set_Allow_MON_if_over_8A", setVal);
	}

	internal static unsafe S1N_MeasurementValueState S1N_get_Allow_MOF_if_over_8A(int* retVal)
	{
		return InvokeMethod_getbool("get_Allow_MOF_if_over_8A" , retVal);
	}

	internal static unsafe S1N_MeasurementValueState S1N_set_Allow_MOF_if_over_8A( int setVal)
	{
		return InvokeMethod_setbool("set_Allow_MOF_if_over_8A", setVal);
	}

	internal static unsafe S1N_MeasurementValueState S1N_UpdateFirmware( int* retVal)
	{
		return InvokeMethod_getbool("UpdateFirmware",retVal);
	}

	internal static S1N_MeasurementValueState S1N_CloseCommunication()
	{
		return InvokeMethod_noparam("CloseCommunication");
	}

	internal static  S1N_MeasurementValueState S1N_GetDeviceStatus()
	{
		return InvokeMethod_noparam("GetDeviceStatus");
	}

	internal static  S1N_MeasurementValueState S1N_GetMainsStatus()
	{
		return InvokeMethod_noparam("GetMainsStatus");
	}

	internal static  S1N_MeasurementValueState S1N_GetMainsLoad()
	{
		return InvokeMethod_noparam("GetMainsLoad");
	}

	internal static  S1N_MeasurementValueState S1N_GetStatusLNPE()
	{
		return InvokeMethod_noparam("GetStatusLNPE");
	}

	internal static unsafe S1N_MeasurementValueState S1N_GetProbeButtonDepressTime(S1N_MeasurementResult* mResult)
	{
		// Passes 0 in the three trailing measure arguments, whereas DoMeasurement passes 1 with
		// its function and duration.
		return InvokeMethod_measure("GetProbeButtonDepressTime", mResult, 0, 0, 0);
	}

	internal static  S1N_MeasurementValueState S1N_EndMeasurements()
	{
		return InvokeMethod_noparam("EndMeasurements");
	}

	internal static  S1N_MeasurementValueState S1N_SendResetCommand()
	{
		return InvokeMethod_noparam("SendResetCommand");
	}

	internal static unsafe S1N_MeasurementValueState S1N_DoMeasurement( S1N_MeasurementFunction mFun, int measurementDurationSeconds,  S1N_MeasurementResult* mResult)
	{
		return InvokeMethod_measure("DoMeasurement", mResult, 1, mFun, measurementDurationSeconds);
	}

	internal static S1N_MeasurementValueState S1N_SetRemoteMode(int on)
	{
		return InvokeMethod_BOOLparam("SetRemoteMode", on);
	}

	/// <summary>
	/// Collapses the state to 1 only for S1NML_VALUE_NEW and to 0 for every other state;
	/// DirectCOM_Open and DirectCOM_Write follow the same rule.
	/// </summary>
	internal static unsafe int  DirectCOM_Initialize(sbyte* dataPath) {
		return (S1N_Initialize(dataPath) == S1N_MeasurementValueState.S1NML_VALUE_NEW) ? 1 : 0;
	}

	internal static  void DirectCOM_Close() {
		// The returned state is discarded, so the caller gets no indication of a failed close.
		InvokeMethod_noparam("DirectCOM_Close");
	}

	internal static  int DirectCOM_Open(int iPort) {
		return (InvokeMethod_intparam("DirectCOM_Open", iPort) == S1N_MeasurementValueState.S1NML_VALUE_NEW) ? 1 : 0;
	}

	internal static unsafe int DirectCOM_Write( byte* bufPtr, int nWrite) {
		return (InvokeMethod_bbufparam("DirectCOM_Write", bufPtr, nWrite) == S1N_MeasurementValueState.S1NML_VALUE_NEW) ? 1 : 0;
	}

	internal static unsafe S1N_MeasurementValueState S1N_GetTesterInfo(S1N_TesterInfo* mTesterInfo) {
		return InvokeMethod_testerInfo(mTesterInfo);
	}

	/// <summary>
	/// Returns a pointer to the last occurrence of the character in the zero-terminated string, or
	/// null when it does not occur.
	/// </summary>
	internal static unsafe sbyte* strrchr(sbyte* _Str, int _Ch) {
		return InvokeNativeStrrchr(_Str, _Ch);
	}

	[DllImport("kernel32.dll", SetLastError=true, CallingConvention=CallingConvention.StdCall)]
	[SuppressUnmanagedCodeSecurity]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	public static extern void Sleep(uint p0);

	[DllImport("msvcrt.dll", EntryPoint="strrchr", SetLastError=true, CallingConvention=CallingConvention.Cdecl)]
	[SuppressUnmanagedCodeSecurity]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	public static extern unsafe sbyte* InvokeNativeStrrchr(sbyte* p0, int p1);

	[DllImport("kernel32.dll", SetLastError=true, CallingConvention=CallingConvention.StdCall)]
	[SuppressUnmanagedCodeSecurity]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	public static extern unsafe uint GetModuleFileNameA(HINSTANCE__* p0, sbyte* p1, uint p2);

	/// <summary>
	/// strncpy does not terminate the destination when the source fills the count, which is why
	/// CopyStringChar_ writes the final zero itself.
	/// </summary>
	[DllImport("msvcrt.dll", SetLastError=true, CallingConvention=CallingConvention.Cdecl)]
	[SuppressUnmanagedCodeSecurity]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	public static extern unsafe sbyte* strncpy(sbyte* p0, sbyte* p1, uint p2);
}
