/*
 * Decodes raw measurement replies from the connected device into max, momentary and min values,
 * and switches the device's mains and measuring states around a measurement. The flow runs from
 * MeasuringOn/MeasuringOff through StopDevMeasure, CheckDevMON and CheckDevMOF (each with a
 * separate 1ST branch) down to CheckNST, which tests the NST circuit through single-byte status
 * replies. GetSimpleStabValue repeatedly sends one function command and passes each reply to
 * DecodeMeasurement until the value settles, and the IDZ calibration is built on top of it. The
 * methods share class state such as EnabledNST, IsMeasuringOn, last1ST_MON, lastNST_mode,
 * lastTime_NST_OPEN and wasLastMeasurementMEB, so the order of calls matters.
 */
using System;
using System.Globalization;
using System.Text;
using System.Threading;

namespace IxraDor
{
    public partial class IxraDorClass
    {
        /// <summary>
        /// Logs and returns 0, the DecodeMeasurement result that tells GetSimpleStabValue the reply
        /// carried no usable value.
        /// </summary>
        private int NoMeasurementValue()
        {
            dumpWrite("DecodeMeasurement no val");
            return 0;
        }

        /// <summary>
        /// Returns 1 when mRes was filled, 0 when there is no value, and -1 once per
        /// DurchISO_POL_switched cycle to request a polarity switch. It always ends with the three
        /// slots 0 = max, 1 = momentary, 2 = min, whichever reply layout the device used.
        /// </summary>
        private int DecodeMeasurement(byte[] buf, int len, int inxFunCmdStr, ref MeasurementResult mRes, bool symBeschaltung)
        {
            // iv holds five raw slots because the 1ST branch fills up to five. Only the first
            // three are scaled into dv and reported.
            int[] iv = new int[5];
            double[] dv = new double[3];
            MyFunCmdStr_STR fun = MyFunCmdStr[inxFunCmdStr];
            int inx1ST = fun.inx1ST;

            // 1ST replies are a series of 2-byte values, and only the one at position fun.inx1ST
            // is kept.
            if (isLastDevice1ST())
            {
                if (len < 2)
                    return NoMeasurementValue();
                string values = "";
                int count = 0;
                // Example: len 8 with inx1ST 2 gives four values, and only the third goes into
                // iv[0]. Any value whose low 14 bits are all set aborts the decode, even one that
                // is not kept.
                for (int i = 0; i < len / 2; i++)
                {
                    int value = DecodeShort(buf, 2 * i);
                    if ((value & 0x3FFF) == 0x3FFF)
                        return NoMeasurementValue();
                    // Integer halving, so an odd raw value such as 7 becomes 3.
                    if (symBeschaltung)
                        value /= 2;
                    values += string.Format("{0:d} ", value);
                    // count can reach at most 1, because only one index matches inx1ST.
                    if (inx1ST == i)
                        iv[count++] = value;
                }
                dumpWrite(string.Format("DecodeMeasurement iv[*{0}]: {1:d} (inx1ST={2})", len / 2, values, inx1ST));
                if (count == 0)
                    return NoMeasurementValue();
                // Copies the single kept value into every slot, so max, momentary and min all
                // report the same reading.
                for (; count < 5; count++)
                    iv[count] = iv[count - 1];
            }
            else if (len == 6)
            {
                // A 6-byte reply carries three shorts in max, current, min order, as the log line
                // below records.
                for (int i = 0; i < 3; i++)
                    iv[i] = DecodeShort(buf, 2 * i);
                dumpWrite(string.Format("DecodeMeasurement iv[max/cur/min] = {0:d} {1:d} {2:d}", iv[0], iv[1], iv[2]));
                // The first matching flag wins: CUR copies current into all three slots, MIN
                // copies min, MAX copies max, and MAX_3N only replaces min with current.
                if (isLastDeviceS3N())
                {
                    if ((fun.minmaxMode & MinMaxMode.S3N_CUR) != 0)
                        iv[0] = iv[2] = iv[1];
                    else if ((fun.minmaxMode & MinMaxMode.S3N_MIN) != 0)
                        iv[0] = iv[1] = iv[2];
                    else if ((fun.minmaxMode & MinMaxMode.S3N_MAX) != 0)
                        iv[1] = iv[2] = iv[0];
                    else if ((fun.minmaxMode & MinMaxMode.S3N_MAX_3N) != 0)
                        iv[2] = iv[1];
                }
                else if (isLastDeviceMEB())
                {
                    // For MEB, mxMAX replaces min with the current value and mxMIN replaces max
                    // with it, so only one extreme is kept next to the momentary value.
                    if ((fun.minmaxMode & MinMaxMode.mxMAX) != 0)
                        iv[2] = iv[1];
                    else if ((fun.minmaxMode & MinMaxMode.mxMIN) != 0)
                        iv[0] = iv[1];
                }
                // The no-value check runs after the mode copies, so a marker in a slot that was
                // overwritten no longer aborts the decode.
                for (int i = 0; i < 3; i++)
                {
                    if ((iv[i] & 0x3FFF) == 0x3FFF)
                        return NoMeasurementValue();
                }
            }
            else
            {
                // A 2-byte reply is accepted only when the S3N mode does not need all three
                // values. Any other length means no value.
                if (len != 2 || isLastDeviceS3N() && ((fun.minmaxMode & MinMaxMode.S3N_CUR) != 0 || (fun.minmaxMode & MinMaxMode.S3N_MIN) != 0 || (fun.minmaxMode & MinMaxMode.S3N_MAX) != 0))
                    return NoMeasurementValue();
                // The single current value is copied into all three slots.
                for (int i = 0; i < 3; i++)
                    iv[i] = DecodeShort(buf, 0);
                dumpWrite(string.Format("DecodeMeasurement iv[cur] = {0:d}", iv[0]));
                // Checking iv[1] is enough here, because all three slots hold the same value.
                if ((iv[1] & 0x3FFF) == 0x3FFF)
                    return NoMeasurementValue();
            }

            // For these resistance functions, a max below the min marks the reading as invalid.
            // All three slots are then forced to 4500, which the factor and range clamp below turn
            // into an out-of-range result.
            if (fun.mfun == MeasurementFunction.MFUN_Rsl || fun.mfun == MeasurementFunction.MFUN_RSV || fun.mfun == MeasurementFunction.MFUN_RSF)
            {
                if (iv[0] < iv[2])
                {
                    dumpWrite("Rsl set to OL");
                    for (int i = 0; i < 3; i++)
                        iv[i] = 4500;
                }
            }

            if (fun.mfun == MeasurementFunction.MFUN_Durch)
            {
                // A max between 1 and 14 triggers a single -1 return that asks for a polarity
                // switch. DurchISO_POL_switched is cleared again only by a successful
                // MeasuringOff.
                if (iv[0] < 15 && iv[0] > 0 && !DurchISO_POL_switched)
                {
                    DurchISO_POL_switched = true;
                    dumpWrite("DurchISO_POL will be switched");
                    return -1;
                }
                // The max and current slots are reduced to 1 if the raw value lies in 15..25 and 0
                // otherwise. Example: max 20 and current 30 give max 1, then the current check
                // forces both to 0.
                if (iv[0] < 15 || iv[0] > 25)
                    iv[0] = 0;
                else
                    iv[0] = 1;
                if (iv[1] < 15 || iv[1] > 25)
                    iv[0] = iv[1] = 0;
                else
                    iv[1] = 1;
            }

            // The scale factor depends on the device family and must match the factor used in
            // GetSimpleStabValue's stability test.
            double factor;
            if (isLastDeviceS3N())
                factor = fun.fac3n;
            else if (isLastDevice1ST())
                factor = fun.fac1st;
            else
                factor = fun.fac1n;

            // Scaled values outside the range are pushed one factor step beyond the limit, so the
            // next loop is sure to flag them. Example: factor 0.01 and valMin 0.1 turn raw 5
            // (0.05) into 0.09.
            for (int i = 0; i < 3; i++)
            {
                dv[i] = iv[i] * factor;
                if (dv[i] < fun.valMin)
                    dv[i] = fun.valMin - 1d * factor;
                if (dv[i] > fun.valMax)
                    dv[i] = fun.valMax + 1d * factor;
            }

            // Maps slot 0 to vMax, 1 to vMomentary and 2 to vMin, each with its own text prefix.
            for (int i = 0; i < 3; i++)
            {
                MeasurementResultValue resVal;
                string prefix;
                if (i == 0)
                {
                    resVal = mRes.vMax;
                    prefix = "max: ";
                }
                else if (i == 1)
                {
                    resVal = mRes.vMomentary;
                    prefix = "";
                }
                else
                {
                    resVal = mRes.vMin;
                    prefix = "min: ";
                }
                double value = dv[i];
                // An out-of-range value is reported as the limit itself, with a "<" or ">" prefix
                // and a matching state.
                if (value < fun.valMin)
                {
                    value = fun.valMin;
                    prefix += "<";
                    resVal.vState = MeasurementValueState.MVAL_BelowMinumim;
                }
                else if (value > fun.valMax)
                {
                    value = fun.valMax;
                    prefix += ">";
                    resVal.vState = MeasurementValueState.MVAL_AboveMaximum;
                }
                else
                {
                    resVal.vState = MeasurementValueState.MVAL_OK;
                }
                resVal.vValue = value;
                // Uses fun.dig2 decimals in the invariant culture. Example: dig2 2, value 1.5 and
                // unit V give "1.50 V".
                string format = "{0:F" + fun.dig2.ToString() + "}";
                resVal.vString = prefix + string.Format(NumberFormatInfo.InvariantInfo, format, resVal.vValue) + " " + fun.unit;
            }

            mRes.vUnit = fun.unit;
            mRes.rState = MeasurementValueState.MVAL_OK;
            dumpWrite("Values: <" + mRes.vMax.vString + "><" + mRes.vMomentary.vString + "><" + mRes.vMin.vString + ">");
            // mRes.rState is set to OK only on this path. The early returns leave mRes as it was.
            return 1;
        }

        /// <summary>
        /// Polls one function until two successive decoded momentary values differ by less than 100
        /// raw steps. It then keeps reading for measureTime ms and returns the last result.
        /// Stability must be reached within 10 s of the start, otherwise a default
        /// MeasurementResult is returned.
        /// </summary>
        private MeasurementResult GetSimpleStabValue(int inxFunCmdStr, int measureTime)
        {
            byte[] buf = new byte[100];
            MeasurementResult result = new MeasurementResult();
            MyFunCmdStr_STR fun = MyFunCmdStr[inxFunCmdStr];
            dumpWrite("GetSimpleStabValue(<" + fun.cmd + ">)");
            int stabState = 0;
            double initValue = 0d;
            int startTime = Environment.TickCount;
            int stabTime = startTime;
            // Caps the post-stability reading window at 10 s.
            if (measureTime > 10000)
                measureTime = 10000;

            // Before stability the 10 s limit counts from startTime. Once stable, the window
            // counts from stabTime, the tick of the last reading taken before stability.
            while (stabState < 2 && Environment.TickCount - startTime <= 10000 || stabState == 2 && Environment.TickCount - stabTime <= measureTime)
            {
                int len = DoDevCmd(fun.cmd, ref buf, buf.Length);
                if (len < 0)
                {
                    dumpWrite("GetSimpleStabValue - device not responding");
                    return new MeasurementResult(MeasurementValueState.MVAL_MeasuringError);
                }
                // result is reused on every pass, so a 0 return leaves the previous values in it.
                int ret = DecodeMeasurement(buf, len, inxFunCmdStr, ref result, false);
                // This includes the -1 polarity-switch request from the Durch function, which is
                // treated as a measuring error here.
                if (ret < 0)
                {
                    dumpWrite("GetSimpleStabValue ERR ret=-1");
                    return new MeasurementResult(MeasurementValueState.MVAL_MeasuringError);
                }
                // stabState 0 stores the first value, 1 compares the next one with it, and 2 means
                // stable, after which readings only refresh result.
                if (ret > 0)
                {
                    if (stabState == 0)
                    {
                        initValue = result.vMomentary.vValue;
                        stabState = 1;
                        dumpWrite("Stab. initState set " + initValue.ToString());
                    }
                    else if (stabState == 1)
                    {
                        double diff = Math.Abs(result.vMomentary.vValue - initValue);
                        double factor;
                        if (isLastDeviceS3N())
                            factor = fun.fac3n;
                        else if (isLastDevice1ST())
                            factor = fun.fac1st;
                        else
                            factor = fun.fac1n;
                        // 100 * factor equals 100 raw device steps in scaled units. A larger jump
                        // makes the new value the next reference.
                        if (diff < 100d * factor)
                        {
                            stabState = 2;
                            dumpWrite("GetSimpleStabValue stab = " + result.vMomentary.vValue.ToString());
                        }
                        else
                        {
                            dumpWrite("Stab. initState diff " + result.vMomentary.vValue.ToString() + " vs " + initValue.ToString());
                            initValue = result.vMomentary.vValue;
                        }
                    }
                    else
                    {
                        dumpWrite("GetSimpleStabValue read more = " + result.vMomentary.vValue.ToString());
                    }
                    // stabTime keeps following the clock until state 2 is reached, so measureTime
                    // is counted from that moment.
                    if (stabState != 2)
                        stabTime = Environment.TickCount;
                }
                else
                {
                    // A reply with no value restarts the search for stability, even after state 2
                    // was reached. The loop then falls back to the 10 s limit from startTime.
                    dumpWrite("Stab. initState reset");
                    stabState = 0;
                }
                // Polls every 500 ms while searching and at the normal read interval once stable.
                Thread.Sleep(stabState < 2 ? 500 : REMINTERVAL_READ_ms);
            }

            if (stabState == 2)
            {
                dumpWrite("GetSimpleStabValue OK = " + result.vMomentary.vValue.ToString());
                return result;
            }
            // Stability was never reached within the time limit.
            return new MeasurementResult();
        }

        /// <summary>
        /// Runs the same shutdown sequence as the normal IDZ path: MOF, a 2 s wait, releasing K12,
        /// then LOC. The original error is kept unless releasing the relay reports MVAL_IDiffError.
        /// </summary>
        private MeasurementResult RunSpecMeasurement_IDZcal_Abort(MeasurementValueState stat)
        {
            DoDevCmd(stringMOF);
            Thread.Sleep(2000);
            // The wait after MOF comes before the relay is opened.
            MeasurementValueState relayState = SetRelayStat(relayK12, false, false);
            if (relayState == MeasurementValueState.MVAL_IDiffError)
                stat = relayState;
            DoDevCmd(stringLOC);
            dumpWrite(string.Format("RunSpecMeasurement_IDZcal err = {0}", stat));
            return new MeasurementResult(stat);
        }

        /// <summary>
        /// Sequence: send IDZ, close K12, measure the Idiff_Z function for 1000 ms after stability,
        /// then MOF, a 2 s wait, open K12 and LOC. Each failure before the measurement goes through
        /// the abort helper, so K12 is released on every path.
        /// </summary>
        private MeasurementResult RunSpecMeasurement_IDZcal()
        {
            dumpWrite("RunSpecMeasurement_IDZcal XYZ 3.07.2011");
            dumpWrite("RunSpecMeasurement_IDZcal #2 IDZ");
            // The flag is set before the command is sent, so it is true even if sending IDZ fails.
            IfSent_IDZ = true;
            if (DoDevCmd("IDZ") < 0)
                return RunSpecMeasurement_IDZcal_Abort(MeasurementValueState.MVAL_CommunicationError);

            dumpWrite("RunSpecMeasurement_IDZcal #3 Set K12");
            MeasurementValueState state = SetRelayStat(relayK12, true, true);
            if (state != MeasurementValueState.MVAL_OK)
                return RunSpecMeasurement_IDZcal_Abort(state);

            dumpWrite("RunSpecMeasurement_IDZcal #4 Measure IDZ");
            // getInxMyFunCmdStr converts the function into the MyFunCmdStr index that
            // GetSimpleStabValue needs.
            MeasurementResult result = GetSimpleStabValue(getInxMyFunCmdStr(MeasurementFunction.MFUN_Idiff_Z), 1000);
            DoDevCmd(stringMOF);
            Thread.Sleep(2000);
            // A failure to release K12 replaces an otherwise good measurement, so the caller sees
            // the relay problem.
            state = SetRelayStat(relayK12, false, false);
            if (state != MeasurementValueState.MVAL_OK)
                result = new MeasurementResult(state);
            DoDevCmd(stringLOC);
            if (result.rState == MeasurementValueState.MVAL_OK)
                dumpWrite(string.Format("RunSpecMeasurement_IDZcal OK = {0}", result.vMomentary.vString));
            else
                dumpWrite(string.Format("RunSpecMeasurement_IDZcal ERR rState = {0}", result.rState));
            return result;
        }

        /// <summary>
        /// Enables NST checking, then runs DoDevPol for the function. If that fails, it stops the
        /// device again, so IsMeasuringOn is true only after a successful start.
        /// </summary>
        private MeasurementValueState MeasuringOn(int inxFunCmdStr)
        {
            // EnabledNST must be true before DoDevPol. While it is false, CheckNST only records
            // the mode and performs no check.
            EnabledNST = true;
            MeasurementValueState state = DoDevPol(inxFunCmdStr);
            if (state == MeasurementValueState.MVAL_OK)
            {
                IsMeasuringOn = true;
            }
            else
            {
                IsMeasuringOn = false;
                StopDevMeasure();
            }
            return state;
        }

        /// <summary>
        /// Clears the MEB function index, the 1ST SCD flag and any memory function first. After
        /// that, the device is stopped only if a measurement is running.
        /// </summary>
        private MeasurementValueState MeasuringOff()
        {
            EnabledNST = false;
            currentInxFunctionMEB = 0;
            wasSentSCD = false;
            StopMemFunction(null, MeasurementValueState.MVAL_NoValue);
            // IsMeasuringOn and DurchISO_POL_switched are cleared only when the stop succeeded, so
            // a failed stop leaves the state set for another try.
            if (IsMeasuringOn)
            {
                MeasurementValueState state = StopDevMeasure();
                if (state == MeasurementValueState.MVAL_OK)
                {
                    IsMeasuringOn = false;
                    DurchISO_POL_switched = false;
                }
                return state;
            }
            return MeasurementValueState.MVAL_OK;
        }

        /// <summary>
        /// Order: stop the 1ST thread, switch mains off through CheckDevMOF, reset polarity, purge
        /// the device, then send STP (1ST) or LOC. After a last MEB isolation or RCD measurement it
        /// waits 1.5 s instead of the normal interval.
        /// </summary>
        private MeasurementValueState StopDevMeasure()
        {
            dumpWriteThread1ST("StopDevMeasure()");
            EnabledNST = false;
            currentInxFunctionMEB = 0;
            StopThread1ST();
            // Only a failed mains-off aborts here. The results of the later polarity, STP and LOC
            // commands are not checked.
            MeasurementValueState state = CheckDevMOF(-1, CheckDevMOFmode.CMOF_DO_MOF);
            if (state != MeasurementValueState.MVAL_OK)
                return state;
            Thread.Sleep(REMINTERVAL_READ_ms);
            // Index -1 is passed to DoDevPol here.
            DoDevPol(-1);
            Thread.Sleep(REMINTERVAL_READ_ms);
            purgeDev();
            // Also clears the cached 1ST mains and polarity flags, which CheckDevMON_1ST and
            // CheckDevMOF_1ST rely on.
            if (isLastDevice1ST())
            {
                DoDevCmd(stringSTP);
                setLast1ST_MON(false);
                setLast1ST_POL(false);
            }
            else
            {
                DoDevCmd(stringLOC);
            }
            // lastInxFunctionMEB must still be valid here, because it is read before
            // wasLastMeasurementMEB is cleared.
            if (wasLastMeasurementMEB && (ParamsFunctionMEB[lastInxFunctionMEB].isRISO || ParamsFunctionMEB[lastInxFunctionMEB].isRCD))
                Thread.Sleep(1500);
            else
                Thread.Sleep(REMINTERVAL_READ_ms);
            DeviceMEBsentREMon = false;
            wasLastMeasurementMEB = false;
            return MeasurementValueState.MVAL_OK;
        }

        /// <summary>
        /// Resets the remembered NST mode and open time.
        /// </summary>
        private MeasurementValueState CheckNST()
        {
            return CheckNST(-1, CheckNSTmode.NST_RESET);
        }

        /// <summary>
        /// Checks the NST state only for BSH devices, and only when the polarityMON of the
        /// requested function differs from the last one checked. A passed or skipped check records
        /// inxFunCmdStr in lastNST_mode. Failures set lastNST_mode to -1, so the next call checks
        /// again.
        /// </summary>
        private MeasurementValueState CheckNST(int inxFunCmdStr, CheckNSTmode checkMode)
        {
            if (!isLastDeviceBSH())
                return MeasurementValueState.MVAL_OK;

            // lastNST_mode -1 and lastTime_NST_OPEN 0 both mean unset.
            if (checkMode == CheckNSTmode.NST_RESET)
            {
                lastNST_mode = -1;
                lastTime_NST_OPEN = 0;
                return MeasurementValueState.MVAL_OK;
            }

            // An index out of range, such as -1 from StopDevMeasure, falls back to function 0.
            if (inxFunCmdStr < 0 || inxFunCmdStr >= MyFunCmdStr.GetLength(0))
                inxFunCmdStr = 0;

            // Only records the mode, without a device check, when asked to remember, when checking
            // is disabled, or when NST was opened within S3N_MES_CMD_TIMEOUT for a MON function.
            if (checkMode == CheckNSTmode.NST_REMEMBER || !EnabledNST
                || (lastTime_NST_OPEN != 0 && Environment.TickCount - lastTime_NST_OPEN < S3N_MES_CMD_TIMEOUT && MyFunCmdStr[inxFunCmdStr].polarityMON))
            {
                lastTime_NST_OPEN = 0;
                lastNST_mode = inxFunCmdStr;
                return MeasurementValueState.MVAL_OK;
            }

            // A mode with the same mains polarity as the last checked one needs no new check.
            if (lastNST_mode >= 0 && MyFunCmdStr[inxFunCmdStr].polarityMON == MyFunCmdStr[lastNST_mode].polarityMON)
                return MeasurementValueState.MVAL_OK;

            lastNST_mode = inxFunCmdStr;
            uint relayStat;
            uint mainsMask = BitMains_S1N;
            Thread.Sleep(MAX_PM_FLD);
            MeasurementValueState state = GetRelayStat(out relayStat);
            if (state != MeasurementValueState.MVAL_OK)
                return state;
            // If the mains are already on, the check is skipped and the mode is kept.
            if ((relayStat & mainsMask) != 0u)
            {
                lastNST_mode = inxFunCmdStr;
                return MeasurementValueState.MVAL_OK;
            }

            bool mainsOn = MyFunCmdStr[inxFunCmdStr].polarityMON;
            // For a MOF check, K2 is closed first if it is open, and the code waits MAX_PM_FLD
            // before testing.
            if (!mainsOn && (relayStat & relayK2) == 0u)
            {
                if (SetRelayStat(relayK2, true, false) != MeasurementValueState.MVAL_OK)
                    return MeasurementValueState.MVAL_CommunicationError;
                Thread.Sleep(MAX_PM_FLD);
            }

            byte[] buf = new byte[100];
            int[] tries = new int[3];
            // One try counter per NST command. Each command may be sent up to three times.
            for (int i = 0; i < tries.Length; i++)
                tries[i] = 1;

            for (int i = 0; i < 3; i++)
            {
                // A MON check sends only command 0, while a MOF check sends commands 1 and 2.
                if (mainsOn ? i > 0 : i == 0)
                    continue;

                int len = DoDevCmd(sCmdNstKleSic[i], ref buf, buf.Length);
                // Every NST reply must be exactly one status byte. Anything else is a
                // communication error.
                if (len != 1 || buf.Length < 1)
                {
                    lastNST_mode = -1;
                    lastTime_NST_OPEN = 0;
                    dumpWrite("CheckNST NST failed - cmd err.");
                    return MeasurementValueState.MVAL_CommunicationError;
                }

                // On the two fault codes, i-- repeats the same command after 500 ms. Example: the
                // first two replies report the fault and the third succeeds, so the loop goes on;
                // three faults in a row set full_stop_for_broken_device and return
                // DeviceMalfunction.
                if ((S3DEV_NST)buf[0] == S3DEV_NST.NST_K1A_K1B_klebt)
                {
                    // Only command 2 also logs the SIC current readings on a fault.
                    if (i == 2)
                        GetAndLogValuesSIC();
                    if (tries[i] < 3)
                    {
                        dumpWrite("CheckNST device fault detected: NST_K1A_K1B_klebt - repeating test");
                        tries[i] += 1;
                        Thread.Sleep(500);
                        i--;
                    }
                    else
                    {
                        lastNST_mode = -1;
                        lastTime_NST_OPEN = 0;
                        full_stop_for_broken_device = true;
                        dumpWrite("CheckNST device fault detected: NST_K1A_K1B_klebt");
                        return MeasurementValueState.MVAL_DeviceMalfunction;
                    }
                }
                else if ((S3DEV_NST)buf[0] == S3DEV_NST.NST_F3_F4_defekt)
                {
                    // Handled the same way as the fault code above, with its own log text.
                    if (i == 2)
                        GetAndLogValuesSIC();
                    if (tries[i] < 3)
                    {
                        dumpWrite("CheckNST device fault detected: NST_F3_F4_defekt - repeating test");
                        tries[i] += 1;
                        Thread.Sleep(500);
                        i--;
                    }
                    else
                    {
                        lastNST_mode = -1;
                        lastTime_NST_OPEN = 0;
                        full_stop_for_broken_device = true;
                        dumpWrite("CheckNST device fault detected: NST_F3_F4_defekt");
                        return MeasurementValueState.MVAL_DeviceMalfunction;
                    }
                }
                else if ((S3DEV_NST)buf[0] == S3DEV_NST.NST_SHORTCIRCUIT)
                {
                    // A short circuit fails only the MON check. During a MOF check it is logged
                    // and ignored.
                    if (mainsOn)
                    {
                        lastNST_mode = -1;
                        lastTime_NST_OPEN = 0;
                        dumpWrite("CheckNST short circuit detected.");
                        return MeasurementValueState.MVAL_Error;
                    }
                    dumpWrite("CheckNST short circuit detected - ignoring for MOF.");
                }
                else if ((S3DEV_NST)buf[0] == S3DEV_NST.NST_GT_8A)
                {
                    if (mainsOn)
                    {
                        // An overload blocks MON unless Allow_MON_if_over_8A is set. During a MOF
                        // check it is only logged.
                        if (Allow_MON_if_over_8A)
                        {
                            dumpWrite("CheckNST overload detected - but Allow_MON_if_over_8A=true - so forced MON");
                        }
                        else
                        {
                            lastNST_mode = -1;
                            lastTime_NST_OPEN = 0;
                            dumpWrite("CheckNST overload detected.");
                            return MeasurementValueState.MVAL_MainsOverload;
                        }
                    }
                    else
                    {
                        dumpWrite("CheckNST overload detected - ignoring for MOF.");
                    }
                }
                else if ((S3DEV_NST)buf[0] != S3DEV_NST.NST_OPEN && (S3DEV_NST)buf[0] != S3DEV_NST.NST_LS_8A)
                {
                    // Any reply other than the codes handled above, NST_OPEN or NST_LS_8A counts
                    // as a communication error.
                    lastNST_mode = -1;
                    lastTime_NST_OPEN = 0;
                    dumpWrite("CheckNST NST failed - err - illegal ret code.");
                    return MeasurementValueState.MVAL_CommunicationError;
                }
            }

            // Reached only when every required command passed. It waits one read interval before
            // returning.
            lastNST_mode = inxFunCmdStr;
            Thread.Sleep(REMINTERVAL_READ_ms);
            return MeasurementValueState.MVAL_OK;
        }

        /// <summary>
        /// Writes a diagnostic line with the two SIC currents, for BSH devices with iDevIDNver 81
        /// or higher. It never returns an error, because any exception is caught and logged.
        /// </summary>
        private void GetAndLogValuesSIC()
        {
            if (!isLastDeviceBSH() || iDevIDNver < 81)
                return;

            // The command is a fixed ASCII text followed by a fixed byte tail, sent as raw bytes
            // through writeDev instead of DoDevCmd.
            ASCIIEncoding encoding = new ASCIIEncoding();
            byte[] cmdText = encoding.GetBytes("00000001ram");
            byte[] cmdTail = new byte[] { 192, 3, 4, 13, 10 };
            byte[] cmd = new byte[cmdText.Length + cmdTail.Length];
            Buffer.BlockCopy(cmdText, 0, cmd, 0, cmdText.Length);
            Buffer.BlockCopy(cmdTail, 0, cmd, cmdText.Length, cmdTail.Length);
            try
            {
                purgeDev();
                writeDev(cmd);
                byte[] buf = new byte[100];
                // Exactly 6 bytes are expected. The first two shorts are divided by 1000 and
                // logged in mA.
                int len = readDevBytesCRLF(ref buf, 0, 6, 1000, false);
                if (len != 6)
                    dumpWrite("GetAndLogValuesSIC failed - cmd err.");
                else
                    dumpWrite(string.Format("ValuesSIC: Iea_open={0}mA Iea_closed={1}mA", DecodeShort(buf, 0) / 1000d, DecodeShort(buf, 2) / 1000d));
            }
            catch (Exception ex)
            {
                // The exception is logged, so the NST fault handling that called this method still
                // goes on.
                dumpWrite("GetAndLogValuesSIC failed - cmd err.ex: " + ex.Message);
            }
        }

        /// <summary>
        /// Makes sure the mains are on for a measurement. If they already are, it records the NST
        /// mode and returns OK. Otherwise it runs the NST check and, when doSwitchMON is set, sends
        /// MON and verifies the relay. It returns MVAL_internal_MainsSwitchedON instead of OK when
        /// this call switched the mains on.
        /// </summary>
        private MeasurementValueState CheckDevMON(int inxFunCmdStr, bool doSwitchMON)
        {
            if (isLastDevice1ST())
                return CheckDevMON_1ST(inxFunCmdStr, doSwitchMON);

            uint relayStat, mainsMask;
            // The mains relay bit differs between device families, and unknown devices are
            // rejected.
            if (isLastDeviceS1N_MEB_BSH())
            {
                mainsMask = BitMains_S1N;
            }
            else if (isLastDeviceS3N())
            {
                mainsMask = BitMains_S3N;
            }
            else
            {
                dumpWrite("CheckDevMON ill dev.");
                return MeasurementValueState.MVAL_CommunicationError;
            }

            MeasurementValueState state = GetRelayStat(out relayStat);
            if (state != MeasurementValueState.MVAL_OK)
                return state;
            // With the mains already on, no NST test is run, and only the mode is stored for later
            // checks.
            if ((relayStat & mainsMask) != 0u)
            {
                CheckNST(inxFunCmdStr, CheckNSTmode.NST_REMEMBER);
                return MeasurementValueState.MVAL_OK;
            }
            // The NST check runs before MON, so a faulty NST circuit stops the mains from being
            // switched on.
            if ((state = CheckNST(inxFunCmdStr, CheckNSTmode.NST_CHECK)) != MeasurementValueState.MVAL_OK)
                return state;
            // With doSwitchMON false, the call only checks and leaves the mains off.
            if (!doSwitchMON)
                return MeasurementValueState.MVAL_OK;

            dumpWrite("CheckDevMON will switch mains on.");
            // For BSH it first waits for the mains bit to reach the expected state, then opens K14
            // before MON is sent.
            if (isLastDeviceBSH())
            {
                bool waitState = true;
                if ((state = WaitRelayStat(mainsMask, ref waitState, MAX_PM_FLD)) != MeasurementValueState.MVAL_OK)
                    return state;
                if (SetRelayStat(relayK14, false, false) != MeasurementValueState.MVAL_OK)
                    return MeasurementValueState.MVAL_CommunicationError;
            }

            if (DoDevCmd(stringMON) < 0)
            {
                dumpWrite("DoDevPol MON err in CheckDevMON");
                return MeasurementValueState.MVAL_CommunicationError;
            }

            // After MON, the relay is read up to four times, one read interval apart, until the
            // mains bit is set.
            for (int retry = 0; retry <= 3; retry++)
            {
                Thread.Sleep(REMINTERVAL_READ_ms);
                state = GetRelayStat(out relayStat);
                if (state != MeasurementValueState.MVAL_OK)
                    return state;
                if ((relayStat & mainsMask) != 0u)
                    break;
                if (retry < 3)
                {
                    dumpWrite("CheckDevMON switching mains ON failed - retry.");
                }
                else
                {
                    dumpWrite("CheckDevMON switching mains ON failed.");
                    return MeasurementValueState.MVAL_CommunicationError;
                }
            }
            return MeasurementValueState.MVAL_internal_MainsSwitchedON;
        }

        /// <summary>
        /// Tracks the 1ST mains state through the cached last1ST_MON flag rather than a relay
        /// readback.
        /// </summary>
        private MeasurementValueState CheckDevMON_1ST(int inxFunCmdStr, bool doSwitchMON)
        {
            if (!isLastDevice1ST())
                return MeasurementValueState.MVAL_CommunicationError;

            // For the 1LT variant, SCD is sent once before the first MON. wasSentSCD is reset by
            // MeasuringOff.
            if (isLastDevice1ST_1LT() && !last1ST_MON && !wasSentSCD)
            {
                MeasurementValueState state = sendSCD_1ST();
                if (state == MeasurementValueState.MVAL_OK)
                    wasSentSCD = true;
                else
                    return state;
            }
            if (last1ST_MON)
                return MeasurementValueState.MVAL_OK;
            // The flag is set before MON is sent, so a failed MON still leaves last1ST_MON true.
            setLast1ST_MON(true);
            if (!doSwitchMON)
                return MeasurementValueState.MVAL_OK;

            if (DoDevCmd(stringMON) < 0)
            {
                dumpWrite("CheckDevMON_1ST MON err");
                return MeasurementValueState.MVAL_CommunicationError;
            }
            Thread.Sleep(REMINTERVAL_READ_ms);
            return MeasurementValueState.MVAL_internal_MainsSwitchedON;
        }

        /// <summary>
        /// Returns Environment.TickCount, except that a tick of 0 becomes 1. The result is
        /// therefore never the 0 that this class uses for unset times such as lastTime_NST_OPEN.
        /// </summary>
        private int GetTickCountNZ()
        {
            int tick = Environment.TickCount;
            if (tick == 0)
                return 1;
            return tick;
        }

        /// <summary>
        /// Switches the mains off after a measurement. First it checks that no phase current has
        /// reached iLim_IL, then it sends MOF, verifies the relay, waits until 2 s after MOF and
        /// runs the NST check. With CMOF_CHECK_ONLY it only reports, returning MVAL_AboveMaximum if
        /// the mains are still on.
        /// </summary>
        private MeasurementValueState CheckDevMOF(int inxFunCmdStr, CheckDevMOFmode mofMode)
        {
            if (isLastDevice1ST())
                return CheckDevMOF_1ST(inxFunCmdStr, mofMode);

            // After an MEB measurement, MOF is sent without relay or current checks, and an error
            // from it is ignored.
            if (wasLastMeasurementMEB)
            {
                Thread.Sleep(REMINTERVAL_READ_ms);
                if (DoDevCmd(stringMOF) < 0)
                    dumpWrite("CheckDevMOF MOF+MEB err - ignored");
                else
                    Thread.Sleep(2000);
                return MeasurementValueState.MVAL_OK;
            }

            uint relayStat, mainsMask;
            int phases;
            if (isLastDeviceS1N_MEB_BSH())
            {
                mainsMask = BitMains_S1N;
                phases = 1;
            }
            else if (isLastDeviceS3N())
            {
                mainsMask = BitMains_S3N;
                phases = 3;
            }
            else
            {
                dumpWrite("CheckDevMOF ill dev.");
                return MeasurementValueState.MVAL_CommunicationError;
            }

            // A short settle time before reading the relay state.
            Thread.Sleep(300);
            MeasurementValueState state = GetRelayStat(out relayStat);
            if (state != MeasurementValueState.MVAL_OK)
                return state;
            // With the mains already off, only the NST check is needed.
            if ((relayStat & mainsMask) == 0u)
            {
                if ((state = CheckNST(inxFunCmdStr, CheckNSTmode.NST_CHECK)) != MeasurementValueState.MVAL_OK)
                    return state;
                return MeasurementValueState.MVAL_OK;
            }
            if (mofMode == CheckDevMOFmode.CMOF_CHECK_ONLY)
                return MeasurementValueState.MVAL_AboveMaximum;

            byte[] buf = new byte[100];
            // Reads IL1 (and IL2, IL3 for three phases), repeating each command for up to 2 s
            // until a valid value arrives.
            for (int phase = 0; phase < phases; phase++)
            {
                string cmd = string.Format("IL{0:d}", phase + 1);
                bool gotValue = false;
                int startTime = Environment.TickCount;
                while (!gotValue && Environment.TickCount - startTime < 2000)
                {
                    int len = DoDevCmd(cmd, ref buf, buf.Length);
                    if (len < 0)
                    {
                        dumpWrite("CheckDevMOF cannot do " + cmd);
                        return MeasurementValueState.MVAL_CommunicationError;
                    }
                    // Replies shorter than 2 bytes or with all low 14 bits set count as no value
                    // yet and are read again.
                    if (len >= 2)
                    {
                        int current = DecodeShort(buf, 0);
                        if ((current & 0x3FFF) != 0x3FFF)
                        {
                            // A current at or above iLim_IL blocks MOF unless Allow_MOF_if_over_8A
                            // forces it.
                            if (current >= iLim_IL)
                            {
                                if (Allow_MOF_if_over_8A)
                                {
                                    dumpWrite("CheckDevMOF >8A (" + current.ToString() + ") - but Allow_MOF_if_over_8A=true - so forced MOF");
                                }
                                else
                                {
                                    dumpWrite("CheckDevMOF >8A (" + current.ToString() + ")");
                                    return MeasurementValueState.MVAL_MainsOverload;
                                }
                            }
                            gotValue = true;
                        }
                    }
                }
                if (!gotValue)
                {
                    dumpWrite("CheckDevMOF cannot get value of " + cmd);
                    return MeasurementValueState.MVAL_NoValue;
                }
            }

            // Waits 1 s between the current check and MOF.
            Thread.Sleep(1000);
            if (DoDevCmd(stringMOF) < 0)
            {
                dumpWrite("CheckDevMOF MOF err1");
                return MeasurementValueState.MVAL_CommunicationError;
            }
            // The MOF time is stored before verifying, so the wait below counts from the command
            // and not from the end of the retries.
            lastTime_MOF = Environment.TickCount;

            // The relay is read up to four times until the mains bit clears.
            for (int retry = 0; retry <= 3; retry++)
            {
                Thread.Sleep(REMINTERVAL_READ_ms);
                state = GetRelayStat(out relayStat);
                if (state != MeasurementValueState.MVAL_OK)
                    return state;
                if ((relayStat & mainsMask) == 0u)
                    break;
                if (retry < 3)
                {
                    dumpWrite("CheckDevMOF switching mains OFF failed - retry.");
                }
                else
                {
                    dumpWrite("CheckDevMOF MOF err2");
                    return MeasurementValueState.MVAL_CommunicationError;
                }
            }

            // Sleeps only for whatever is left of 2 s after MOF. Example: retries that took 600 ms
            // leave a 1400 ms wait.
            int waitTime = 2000 - (Environment.TickCount - lastTime_MOF);
            // Caps the wait at 2 s, for the case of a negative elapsed time.
            if (waitTime > 2000)
                waitTime = 2000;
            // Remaining waits of 50 ms or less are skipped.
            if (waitTime > 50)
                Thread.Sleep(waitTime);

            // The NST check runs only after the post-MOF wait has ended.
            if ((state = CheckNST(inxFunCmdStr, CheckNSTmode.NST_CHECK)) != MeasurementValueState.MVAL_OK)
                return state;
            return MeasurementValueState.MVAL_OK;
        }

        /// <summary>
        /// Sets the cached 1ST mains flag and logs every change.
        /// </summary>
        private void setLast1ST_MON(bool state)
        {
            last1ST_MON = state;
            dumpWrite(string.Format("1ST MON <- {0}", last1ST_MON));
        }

        private void setLast1ST_POL(bool state)
        {
            last1ST_POL = state;
            dumpWrite(string.Format("1ST POL <- {0}", last1ST_POL));
        }

        /// <summary>
        /// Mirror of CheckDevMON_1ST: it relies on the cached last1ST_MON flag and sends MOF only
        /// if that flag says the mains are on.
        /// </summary>
        private MeasurementValueState CheckDevMOF_1ST(int inxFunCmdStr, CheckDevMOFmode mofMode)
        {
            if (!isLastDevice1ST())
                return MeasurementValueState.MVAL_CommunicationError;
            if (!last1ST_MON)
                return MeasurementValueState.MVAL_OK;
            // The flag is cleared before the mode check, so CMOF_CHECK_ONLY also marks the mains
            // as off without sending MOF.
            setLast1ST_MON(false);
            if (mofMode == CheckDevMOFmode.CMOF_CHECK_ONLY)
                return MeasurementValueState.MVAL_OK;

            Thread.Sleep(REMINTERVAL_READ_ms);
            if (DoDevCmd(stringMOF) < 0)
            {
                dumpWrite("DoDevPol MON err in CheckDevMON");
                return MeasurementValueState.MVAL_CommunicationError;
            }
            Thread.Sleep(REMINTERVAL_READ_ms);
            return MeasurementValueState.MVAL_OK;
        }
    }
}
