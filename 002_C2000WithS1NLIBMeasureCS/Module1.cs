/*
 * Loads IxraDor.dll from the program's own folder at run time and calls IxraDorClass methods by
 * name through reflection. It turns their results into C-style values: state numbers, 0/1 ints and
 * fixed byte buffers inside sequential structs. S1N_Initialize must succeed first, because every
 * Invoke_ targets the instance stored in Globals. Invoke_ matches enum parameters, and GetState_
 * maps any return value to a state and stores the library's GetLastErrStr text in
 * LastWrapperError.
 */
using System;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;

// IxraDorClass.MeasurementValueState's numbers
internal enum S1N_MeasurementValueState
{
	S1NML_VALUE_NEW = 1,	// MVAL_OK
	S1NML_ERROR = 100		// MVAL_Error
}

// IxraDorClass.MeasurementFunction's numbers
internal enum S1N_MeasurementFunction
{
}

internal struct HINSTANCE__
{
}

/// <summary>
/// Sequential layout with inline fixed arrays keeps these structs field for field like a C struct,
/// so a pointer to them can be filled directly.
/// </summary>
[StructLayout(LayoutKind.Sequential)]
internal unsafe struct S1N_MeasurementResultValue
{
	public fixed sbyte vString[64];
	public double vValue;
	public int vState;
}

[StructLayout(LayoutKind.Sequential)]
internal unsafe struct S1N_MeasurementResult
{
	public S1N_MeasurementResultValue vMomentary;
	public S1N_MeasurementResultValue vMin;
	public S1N_MeasurementResultValue vMax;
	public int rState;
	public fixed sbyte vUnit[16];
}

[StructLayout(LayoutKind.Sequential)]
internal unsafe struct S1N_TesterInfo
{
	public fixed sbyte sName[64];
	public fixed sbyte sVer[16];
	public fixed sbyte sSN[32];
	public int bOptionsPresent;
	public int bOption_RCD;
	public int bOption_VDE544;
	public int bOption_EN62353;
	public int bOption_ACImpedanz;
	public int bOption_Standby;
	public int bOption_RCD500;
	public int bOption_Taste;
	public int bOption_Schutz10A;
	public int bOption_Bluetooth;
	public int bOption_Uiso1500V;
	public int bOption_Clamp;
}

internal partial class Module1 {

	/// <summary>
	/// Holds the text of the latest failure only. Each failure overwrites it, and Main clears it
	/// before each command.
	/// </summary>
	internal static string LastWrapperError = string.Empty;

	internal static void SetLastWrapperError(string sErr)
	{
		LastWrapperError = sErr;
	}

	internal static unsafe S1N_MeasurementValueState S1N_Initialize(sbyte* dataPath)
	{
		try {
			// the folder of the running program, found as IxraDorClass finds ApplicationPath
			string sPath = typeof(Module1).Module.FullyQualifiedName;
			// If no separator is found, or it is at index 0, the path is kept whole.
			// "C:\app\x.exe" becomes "C:\app".
			int l = sPath.LastIndexOf(Path.DirectorySeparatorChar);
			if ( l > 0 ) {
				sPath = sPath.Substring(0, l);
			}
			// A failure at any of these three steps, loading, finding the type or creating the
			// instance, returns S1NML_ERROR with the message.
			Globals.myAssembly = Assembly.LoadFrom(Path.Combine(sPath, "IxraDor.dll"));
			Globals.myClassType = Globals.myAssembly.GetType("IxraDor.IxraDorClass");
			Globals.myIxraDorClass = Activator.CreateInstance(Globals.myClassType);
		}
		catch ( Exception eEx ) {
			SetLastWrapperError("S1N_Initialize cannot load IxraDor.dll err: " + eEx.Message);
			return S1N_MeasurementValueState.S1NML_ERROR;
		}
		// SetDataPath's return value, mapped by GetState_, becomes the result of initialising.
		return InvokeMethod_strparam("SetDataPath", dataPath);
	}

	static object GetProperty_(object obj, string sName)
	{
		return obj.GetType().GetProperty(sName).GetValue(obj, null);
	}

	// invokes the method on myIxraDorClass; enum parameters get the numbers passed
	static bool Invoke_(string sMethodName, object[] args, out object ret, out bool isVoid)
	{
		ret = null;
		isVoid = false;
		Globals myGlobals = null;
		MethodInfo myMethod = InitMethodInfo_(ref myGlobals, sMethodName);
		if ( myMethod == null ) {
			return false;
		}
		try {
			ParameterInfo[] pars = myMethod.GetParameters();
			// An argument becomes the parameter's exact enum type when the parameter is an enum,
			// so callers can pass plain int numbers.
			for ( int i = 0; i < args.Length && i < pars.Length; i++ ) {
				if ( pars[i].ParameterType.IsEnum ) {
					args[i] = Enum.ToObject(pars[i].ParameterType, args[i]);
				}
			}
			isVoid = myMethod.ReturnType == typeof(void);
			ret = myMethod.Invoke(Globals.myIxraDorClass, args);
			return true;
		}
		catch ( Exception eEx ) {
			// MethodInfo.Invoke wraps the method's own exception in TargetInvocationException, so
			// the inner message is the useful one.
			SetLastWrapperError(sMethodName + " exception err: " + (eEx.InnerException ?? eEx).Message);
			return false;
		}
	}

	// a MeasurementValueState keeps its number; a bool true or a void method is success; null or false is an error
	static S1N_MeasurementValueState GetState_(string sMethodName, object ret, bool isVoid)
	{
		// For example, a bool false gives S1NML_ERROR, an enum value 1 gives S1NML_VALUE_NEW, and
		// any other non-null object counts as success.
		S1N_MeasurementValueState state;
		if ( isVoid ) {
			state = S1N_MeasurementValueState.S1NML_VALUE_NEW;
		}
		else if ( ret is bool ) {
			state = (bool)ret ? S1N_MeasurementValueState.S1NML_VALUE_NEW : S1N_MeasurementValueState.S1NML_ERROR;
		}
		else if ( ret != null && ret.GetType().IsEnum ) {
			// The enum number passes unchanged, even when S1N_MeasurementValueState has no name
			// for it.
			state = (S1N_MeasurementValueState)Convert.ToInt32(ret);
		}
		else {
			state = ret == null ? S1N_MeasurementValueState.S1NML_ERROR : S1N_MeasurementValueState.S1NML_VALUE_NEW;
		}
		if ( state != S1N_MeasurementValueState.S1NML_VALUE_NEW ) {
			SetLastWrapperError(sMethodName + " err " + state + ": " + Globals.myClassType.GetMethod("GetLastErrStr").Invoke(Globals.myIxraDorClass, null));
		}
		return state;
	}

	static S1N_MeasurementValueState InvokeState_(string sMethodName, object[] args)
	{
		object ret;
		bool isVoid;
		if ( !Invoke_(sMethodName, args, out ret, out isVoid) ) {
			return S1N_MeasurementValueState.S1NML_ERROR;
		}
		return GetState_(sMethodName, ret, isVoid);
	}

	internal static S1N_MeasurementValueState InvokeMethod_noparam(string sMethodName)
	{
		return InvokeState_(sMethodName, new object[0]);
	}

	internal static unsafe S1N_MeasurementValueState InvokeMethod_strparam(string sMethodName, sbyte* sBuf)
	{
		return InvokeState_(sMethodName, new object[] { new string(sBuf) });
	}

	internal static S1N_MeasurementValueState InvokeMethod_intparam(string sMethodName, int iVal)
	{
		return InvokeState_(sMethodName, new object[] { iVal });
	}

	internal static S1N_MeasurementValueState InvokeMethod_BOOLparam(string sMethodName, int on)
	{
		// Any nonzero int becomes true.
		return InvokeState_(sMethodName, new object[] { on != 0 });
	}

	internal static S1N_MeasurementValueState InvokeMethod_setbool(string sMethodName, int setVal)
	{
		return InvokeMethod_BOOLparam(sMethodName, setVal);
	}

	internal static unsafe S1N_MeasurementValueState InvokeMethod_getbool(string sMethodName, int* retVal)
	{
		object ret;
		bool isVoid;
		*retVal = 0;
		if ( !Invoke_(sMethodName, new object[0], out ret, out isVoid) ) {
			return S1N_MeasurementValueState.S1NML_ERROR;
		}
		*retVal = GetBooleanFromObj(ret);
		return S1N_MeasurementValueState.S1NML_VALUE_NEW;
	}

	internal static unsafe S1N_MeasurementValueState InvokeMethod_bbufparam(string sMethodName, byte* bufPtr, int nWrite)
	{
		// Exactly nWrite bytes are copied into a managed array, because the library method takes
		// byte[].
		byte[] bBuf = new byte[nWrite];
		Marshal.Copy((IntPtr)bufPtr, bBuf, 0, nWrite);
		return InvokeState_(sMethodName, new object[] { bBuf });
	}

	static unsafe void CopyResultValue_(object mResult, string sName, S1N_MeasurementResultValue* mValue)
	{
		object v = GetProperty_(mResult, sName);
		CopyStringChar_((string)GetProperty_(v, "vString"), mValue->vString, 64);
		mValue->vValue = (double)GetProperty_(v, "vValue");
		mValue->vState = Convert.ToInt32(GetProperty_(v, "vState"));
	}

	internal static unsafe S1N_MeasurementValueState InvokeMethod_measure(string sMethodName, S1N_MeasurementResult* mResult, int nParams, S1N_MeasurementFunction mFun, int measurementDurationSeconds)
	{
		object ret;
		bool isVoid;
		// With nParams 0 the method gets no arguments. Otherwise it gets the function number,
		// converted to the library enum by Invoke_, and the duration.
		object[] args = nParams == 0 ? new object[0] : new object[] { (int)mFun, measurementDurationSeconds };
		if ( !Invoke_(sMethodName, args, out ret, out isVoid) ) {
			return S1N_MeasurementValueState.S1NML_ERROR;
		}
		// A null result becomes S1NML_ERROR with the library's last error text.
		if ( ret == null ) {
			return GetState_(sMethodName, null, false);
		}
		CopyResultValue_(ret, "vMomentary", &mResult->vMomentary);
		CopyResultValue_(ret, "vMin", &mResult->vMin);
		CopyResultValue_(ret, "vMax", &mResult->vMax);
		CopyStringChar_((string)GetProperty_(ret, "vUnit"), mResult->vUnit, 16);
		mResult->rState = Convert.ToInt32(GetProperty_(ret, "rState"));
		// The call's state is the result's rState, so rState 1 gives S1NML_VALUE_NEW.
		return GetState_(sMethodName, GetProperty_(ret, "rState"), false);
	}

	internal static unsafe S1N_MeasurementValueState InvokeMethod_testerInfo(S1N_TesterInfo* mTesterInfo)
	{
		object ret;
		bool isVoid;
		if ( !Invoke_("GetTesterInfo", new object[0], out ret, out isVoid) ) {
			return S1N_MeasurementValueState.S1NML_ERROR;
		}
		if ( ret == null ) {
			return GetState_("GetTesterInfo", null, false);
		}
		// The buffer sizes 64, 16 and 32 match the fixed fields of S1N_TesterInfo.
		CopyStringChar_((string)GetProperty_(ret, "sName"), mTesterInfo->sName, 64);
		CopyStringChar_((string)GetProperty_(ret, "sVer"), mTesterInfo->sVer, 16);
		CopyStringChar_((string)GetProperty_(ret, "sSN"), mTesterInfo->sSN, 32);
		mTesterInfo->bOptionsPresent = GetBooleanFromObj(GetProperty_(ret, "bOptionsPresent"));
		mTesterInfo->bOption_RCD = GetBooleanFromObj(GetProperty_(ret, "bOption_RCD"));
		mTesterInfo->bOption_VDE544 = GetBooleanFromObj(GetProperty_(ret, "bOption_VDE544"));
		mTesterInfo->bOption_EN62353 = GetBooleanFromObj(GetProperty_(ret, "bOption_EN62353"));
		mTesterInfo->bOption_ACImpedanz = GetBooleanFromObj(GetProperty_(ret, "bOption_ACImpedanz"));
		mTesterInfo->bOption_Standby = GetBooleanFromObj(GetProperty_(ret, "bOption_Standby"));
		mTesterInfo->bOption_RCD500 = GetBooleanFromObj(GetProperty_(ret, "bOption_RCD500"));
		mTesterInfo->bOption_Taste = GetBooleanFromObj(GetProperty_(ret, "bOption_Taste"));
		mTesterInfo->bOption_Schutz10A = GetBooleanFromObj(GetProperty_(ret, "bOption_Schutz10A"));
		mTesterInfo->bOption_Bluetooth = GetBooleanFromObj(GetProperty_(ret, "bOption_Bluetooth"));
		mTesterInfo->bOption_Uiso1500V = GetBooleanFromObj(GetProperty_(ret, "bOption_Uiso1500V"));
		mTesterInfo->bOption_Clamp = GetBooleanFromObj(GetProperty_(ret, "bOption_Clamp"));
		// Success is returned whenever an object came back; the tester info carries no state of
		// its own.
		return S1N_MeasurementValueState.S1NML_VALUE_NEW;
	}
}
