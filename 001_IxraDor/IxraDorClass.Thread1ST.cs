/*
 * Runs the background measurement loop for the selected MEB function. Each cycle it honours the
 * pause flag and maps ParamsFunctionMEB[lastInxFunctionMEB].idFun to a device command, or hands
 * the work to a dedicated RCD or power helper. It then sends the command through DoDevCmd, decodes
 * the reply with DecodeMeasurement and publishes it with setThread1ST_mResult. Setup commands
 * (polarity, mains, RPE polarity) go out only on the cycle where Thread1ST_inINIT moves
 * Thread1ST_RCD_Step from stepINIT to stepMES1. Some functions use a second pass: a pulse followed
 * by a re-measurement, or a USO then USD reading whose difference is re-encoded by
 * Thread1ST_makeCalculatedMessResult. The loop ends on stop, on an error state or on an exception,
 * and then clears Thread1ST_Thread.
 */
using System;
using System.Threading;
using System.Data.SQLite;

namespace IxraDor
{
    public partial class IxraDorClass
    {
        /// <summary>
        /// Worker body. It loops until Thread1ST_Stop is set or an error breaks out, and a cycle
        /// only measures while Thread1ST_Measure is true. Each cycle waits up to about 300 ms on
        /// the wake event, unless Thread1ST_Wake is signalled sooner, plus whatever time the device
        /// commands take.
        /// </summary>
        private void Thread1ST_Fun()
        {
            while (Thread1ST_Stop == false)
            {
                // Marks the worker as sleeping under Thread1ST_pause_Locker so other threads can
                // see it is between cycles. If the lock is not obtained within 300 ms, the mark is
                // skipped and the cycle goes on anyway.
                if (System.Threading.Monitor.TryEnter(Thread1ST_pause_Locker, 300))
                {
                    Thread1ST_Pause |= Thread1ST_Pause_SLEEPING;
                    System.Threading.Monitor.Exit(Thread1ST_pause_Locker);
                }
                // Sleeps up to 300 ms. A Set on Thread1ST_Wake ends the wait early, so a stop or a
                // change of function takes effect without waiting out the timeout.
                Thread1ST_Wake.WaitOne(300, false);
                // Re-checked after the wait so that a stop requested during the sleep ends the
                // loop before any device command is sent.
                if (Thread1ST_Stop == true)
                    break;
                if (System.Threading.Monitor.TryEnter(Thread1ST_pause_Locker, 300))
                {
                    // While the PAUSE bit is set, the cycle logs and starts over with SLEEPING
                    // still set. The lock is released on this path as well, because continue skips
                    // the Exit further down.
                    if ((Thread1ST_Pause & Thread1ST_Pause_PAUSE) != 0)
                    {
                        dumpWriteThread1ST("Thread1ST_Fun in pause");
                        System.Threading.Monitor.Exit(Thread1ST_pause_Locker);
                        continue;
                    }
                    // XOR with 0xFFFF gives a mask with every bit of the low 16 set except
                    // SLEEPING, so among those bits only that flag is cleared before measuring
                    // starts.
                    Thread1ST_Pause &= (0xFFFF ^ Thread1ST_Pause_SLEEPING);
                    System.Threading.Monitor.Exit(Thread1ST_pause_Locker);
                }

                dumpWriteThread1ST("Thread1ST_Fun while");
                // The try covers the whole measuring step, so an exception anywhere in it ends the
                // worker, not just the current cycle.
                try
                {
                    // Negative values in the locals below mean "not used". A command index of -1
                    // sends no command, and -1 for polarity, mains (measurementRCD) or RPE skips
                    // that setup step at 636.
                    if (Thread1ST_Measure == true)
                    {
                        // One 100-byte reply buffer is shared by every DoDevCmd call in this
                        // cycle, so each reply overwrites the previous one.
                        byte[] MeasurementBuffer = new byte[100];
                        Int32 measurementCmdInx = -1;
                        Int32 measurementCmdInx2 = -1;
                        bool measurementIES = false;
                        Int32 measurementPulseRpeInx = -1;
                        Int32 measurementPol = -1;
                        Int32 measurementRPE = -1;
                        Int32 measurementInxIsoU = -1;
                        Int32 measurementRCD = -1;
                        bool DecodeMeasurement_USD = false;
                        bool IANW_fct = false;
                        bool USO_fct = false;
                        bool change1STop = false;

                        dumpWriteThread1ST(
                            "Thread1ST_Fun measure lastInxFunctionMEB=" + lastInxFunctionMEB
                             + " idFun=" + ParamsFunctionMEB[lastInxFunctionMEB].idFun
                            );

                        // Each case only fills in the locals. No device command is sent inside the
                        // switch, except by the RCD and power helpers that some cases call
                        // directly.
                        switch (ParamsFunctionMEB[lastInxFunctionMEB].idFun)
                        {
                            // In the RSL_Auto variants, Rsl or RSF is the main command. When
                            // last1STopt_Schutz10A is set, RZL or RZF becomes the pulse command,
                            // fired later at 704 when a reading falls in range.
                            case MeasurementFunction.MFUN_MEB_RSL_Auto:
                                measurementRCD = 0;
                                measurementRPE = 0;
                                measurementCmdInx = getInxMyFunCmdStr(MeasurementFunction.MFUN_Rsl);
                                if (last1STopt_Schutz10A)
                                    measurementPulseRpeInx = getInxMyFunCmdStr(MeasurementFunction.MFUN_RZL);
                                break;

                            case MeasurementFunction.MFUN_MEB_RSL_Auto_Fest:
                                measurementRCD = 0;
                                measurementRPE = 0;
                                measurementCmdInx = getInxMyFunCmdStr(MeasurementFunction.MFUN_RSF);
                                if (last1STopt_Schutz10A)
                                    measurementPulseRpeInx = getInxMyFunCmdStr(MeasurementFunction.MFUN_RZF);
                                break;

                            // The Netz variants differ from their plain siblings only in
                            // measurementRCD = 1, which makes setup call Thread1ST_Mains with
                            // true.
                            case MeasurementFunction.MFUN_MEB_RSL_Auto_Netz:
                                measurementRCD = 1;
                                measurementRPE = 0;
                                measurementCmdInx = getInxMyFunCmdStr(MeasurementFunction.MFUN_Rsl);
                                if (last1STopt_Schutz10A)
                                    measurementPulseRpeInx = getInxMyFunCmdStr(MeasurementFunction.MFUN_RZL);
                                break;

                            // The P200 and N200 variants never set a pulse command, whatever
                            // last1STopt_Schutz10A holds.
                            case MeasurementFunction.MFUN_MEB_RSL_P200:
                                measurementRCD = 0;
                                measurementRPE = 0;
                                measurementCmdInx = getInxMyFunCmdStr(MeasurementFunction.MFUN_Rsl);
                                break;

                            case MeasurementFunction.MFUN_MEB_RSL_P200_Fest:
                                measurementRCD = 0;
                                measurementRPE = 0;
                                measurementCmdInx = getInxMyFunCmdStr(MeasurementFunction.MFUN_RSF);
                                break;

                            case MeasurementFunction.MFUN_MEB_RSL_P200_Netz:
                                measurementRCD = 1;
                                measurementRPE = 0;
                                measurementCmdInx = getInxMyFunCmdStr(MeasurementFunction.MFUN_Rsl);
                                break;

                            // N200 sets measurementRPE to 1, so Thread1ST_RPE_Polarity is called
                            // with true instead of false.
                            case MeasurementFunction.MFUN_MEB_RSL_N200:
                                measurementRCD = 0;
                                measurementRPE = 1;
                                measurementCmdInx = getInxMyFunCmdStr(MeasurementFunction.MFUN_Rsl);
                                break;

                            case MeasurementFunction.MFUN_MEB_RSL_N200_Fest:
                                measurementRCD = 0;
                                measurementRPE = 1;
                                measurementCmdInx = getInxMyFunCmdStr(MeasurementFunction.MFUN_RSF);
                                break;

                            case MeasurementFunction.MFUN_MEB_RSL_N200_Netz:
                                measurementRCD = 1;
                                measurementRPE = 1;
                                measurementCmdInx = getInxMyFunCmdStr(MeasurementFunction.MFUN_Rsl);
                                break;

                            // Without last1STopt_Schutz10A the function is refused. change1STop is
                            // set, and the jump to MFUN_MEB_U_SPE only fills measurementCmdInx,
                            // which is then unused because 627 reports MVAL_NotDeviceMeasurement
                            // instead. The clamp and RCD functions below are guarded the same way.
                            case MeasurementFunction.MFUN_MEB_RSL_P10A:
                                if (!last1STopt_Schutz10A)
                                {
                                    change1STop = true;
                                    goto case MeasurementFunction.MFUN_MEB_U_SPE;
                                }
                                measurementRCD = 0;
                                measurementRPE = 0;
                                // RZL is the command that is measured. Rsl goes into
                                // measurementCmdInx2, which is used only as the command index
                                // handed to Thread1ST_RPE_Polarity during setup.
                                measurementCmdInx2 = getInxMyFunCmdStr(MeasurementFunction.MFUN_Rsl);
                                measurementCmdInx = getInxMyFunCmdStr(MeasurementFunction.MFUN_RZL);
                                break;

                            case MeasurementFunction.MFUN_MEB_RSL_P10A_Fest:
                                if (!last1STopt_Schutz10A)
                                {
                                    change1STop = true;
                                    goto case MeasurementFunction.MFUN_MEB_U_SPE;
                                }
                                measurementRCD = 0;
                                measurementRPE = 0;
                                measurementCmdInx2 = getInxMyFunCmdStr(MeasurementFunction.MFUN_RSF);
                                measurementCmdInx = getInxMyFunCmdStr(MeasurementFunction.MFUN_RZF);
                                break;

                            case MeasurementFunction.MFUN_MEB_RSL_P10A_Netz:
                                if (!last1STopt_Schutz10A)
                                {
                                    change1STop = true;
                                    goto case MeasurementFunction.MFUN_MEB_U_SPE;
                                }
                                measurementRCD = 1;
                                measurementRPE = 0;
                                measurementCmdInx2 = getInxMyFunCmdStr(MeasurementFunction.MFUN_Rsl);
                                measurementCmdInx = getInxMyFunCmdStr(MeasurementFunction.MFUN_RZL);
                                break;

                            // The RISO functions set measurementInxIsoU to IsoU_500V or IsoU_250V,
                            // which selects the DoDevCmd overload that takes a voltage index at
                            // 685. SPE and SGnd map to the same RIS command.
                            case MeasurementFunction.MFUN_MEB_RISO_500_LNPE:
                                measurementCmdInx = getInxMyFunCmdStr(MeasurementFunction.MFUN_Riso);
                                measurementInxIsoU = IsoU_500V;
                                break;

                            case MeasurementFunction.MFUN_MEB_RISO_500_LNS:
                                measurementCmdInx = getInxMyFunCmdStr(MeasurementFunction.MFUN_Rlt);
                                measurementInxIsoU = IsoU_500V;
                                break;

                            case MeasurementFunction.MFUN_MEB_RISO_500_SPE:
                                measurementCmdInx = getInxMyFunCmdStr(MeasurementFunction.MFUN_RIS);
                                measurementInxIsoU = IsoU_500V;
                                break;
                            case MeasurementFunction.MFUN_MEB_RISO_500_LN:
                                measurementCmdInx = getInxMyFunCmdStr(MeasurementFunction.MFUN_RIV);
                                measurementInxIsoU = IsoU_500V;
                                break;
                            case MeasurementFunction.MFUN_MEB_RISO_500_SGnd:
                                measurementCmdInx = getInxMyFunCmdStr(MeasurementFunction.MFUN_RIS);
                                measurementInxIsoU = IsoU_500V;
                                break;

                            case MeasurementFunction.MFUN_MEB_RISO_250_LNPE:
                                measurementCmdInx = getInxMyFunCmdStr(MeasurementFunction.MFUN_Riso);
                                measurementInxIsoU = IsoU_250V;
                                break;

                            case MeasurementFunction.MFUN_MEB_RISO_250_LNS:
                                measurementCmdInx = getInxMyFunCmdStr(MeasurementFunction.MFUN_Rlt);
                                measurementInxIsoU = IsoU_250V;
                                break;

                            case MeasurementFunction.MFUN_MEB_RISO_250_SPE:
                                measurementCmdInx = getInxMyFunCmdStr(MeasurementFunction.MFUN_RIS);
                                measurementInxIsoU = IsoU_250V;
                                break;
                            case MeasurementFunction.MFUN_MEB_RISO_250_LN:
                                measurementCmdInx = getInxMyFunCmdStr(MeasurementFunction.MFUN_RIV);
                                measurementInxIsoU = IsoU_250V;
                                break;
                            case MeasurementFunction.MFUN_MEB_RISO_250_SGnd:
                                measurementCmdInx = getInxMyFunCmdStr(MeasurementFunction.MFUN_RIS);
                                measurementInxIsoU = IsoU_250V;
                                break;

                            // measurementPol 0 or 1 leads to Thread1ST_Polarity(false) or
                            // Thread1ST_Polarity(true) during setup. The LN and NL variants differ
                            // only in this value.
                            case MeasurementFunction.MFUN_MEB_ISL_DIFF_LN:
                                measurementPol = 0;
                                measurementCmdInx = getInxMyFunCmdStr(MeasurementFunction.MFUN_Idiff);
                                break;

                            case MeasurementFunction.MFUN_MEB_ISL_DIFF_NL:
                                measurementPol = 1;
                                measurementCmdInx = getInxMyFunCmdStr(MeasurementFunction.MFUN_Idiff);
                                break;

                            // The clamp-based functions (ISL_Z_Diff, ISL_Z_Dir and IZ) require
                            // last1STopt_Clamp and are otherwise refused like the 10A functions.
                            case MeasurementFunction.MFUN_MEB_ISL_Z_Diff:
                                if (!last1STopt_Clamp)
                                {
                                    change1STop = true;
                                    goto case MeasurementFunction.MFUN_MEB_U_SPE;
                                }
                                measurementCmdInx = getInxMyFunCmdStr(MeasurementFunction.MFUN_Idiff_Z);
                                break;

                            case MeasurementFunction.MFUN_MEB_ISL_Z_Dir:
                                if (!last1STopt_Clamp)
                                {
                                    change1STop = true;
                                    goto case MeasurementFunction.MFUN_MEB_U_SPE;
                                }
                                measurementCmdInx = getInxMyFunCmdStr(MeasurementFunction.MFUN_Idiff_Z);
                                break;

                            case MeasurementFunction.MFUN_MEB_IB_LN:
                                measurementPol = 0;
                                measurementCmdInx = getInxMyFunCmdStr(MeasurementFunction.MFUN_Ipr);
                                break;

                            case MeasurementFunction.MFUN_MEB_IB_NL:
                                measurementPol = 1;
                                measurementCmdInx = getInxMyFunCmdStr(MeasurementFunction.MFUN_Ipr);
                                break;

                            // P, S and Q are measured entirely by Thread1ST_Measure_Leistung.
                            // measurementCmdInx stays -1 for them, so the command block after the
                            // switch is skipped.
                            case MeasurementFunction.MFUN_MEB_P:
                            case MeasurementFunction.MFUN_MEB_S:
                            case MeasurementFunction.MFUN_MEB_Q:
                                Thread1ST_Measure_Leistung(ParamsFunctionMEB[lastInxFunctionMEB].idFun);
                                break;

                            case MeasurementFunction.MFUN_MEB_U:
                                measurementCmdInx = getInxMyFunCmdStr(MeasurementFunction.MFUN_UL1);
                                break;

                            // This case is also the jump target for every refused function. Its
                            // index gets set, but nothing is sent when change1STop is true.
                            case MeasurementFunction.MFUN_MEB_U_SPE:
                                measurementCmdInx = getInxMyFunCmdStr(MeasurementFunction.MFUN_USO);
                                break;

                            case MeasurementFunction.MFUN_MEB_I:
                                measurementCmdInx = getInxMyFunCmdStr(MeasurementFunction.MFUN_IL1);
                                break;

                            case MeasurementFunction.MFUN_MEB_IZ:
                                if (!last1STopt_Clamp)
                                {
                                    change1STop = true;
                                    goto case MeasurementFunction.MFUN_MEB_U_SPE;
                                }
                                measurementCmdInx = getInxMyFunCmdStr(MeasurementFunction.MFUN_I_Zng);
                                break;

                            // Uext_AC is the only function that sets USO_fct, so the two-pass loop
                            // reads USO and then USD and publishes their difference.
                            case MeasurementFunction.MFUN_MEB_Uext_AC:
                                measurementCmdInx = getInxMyFunCmdStr(MeasurementFunction.MFUN_USO);
                                USO_fct = true;
                                break;

                            // For Uext_DC, DecodeMeasurement_USD makes setup at 636 send an extra
                            // USO command before USD is measured. That USO reply is then
                            // overwritten by the USD reply.
                            case MeasurementFunction.MFUN_MEB_Uext_DC:
                                DecodeMeasurement_USD = true;
                                measurementCmdInx = getInxMyFunCmdStr(MeasurementFunction.MFUN_USD);
                                break;

                            case MeasurementFunction.MFUN_MEB_Uext_ACDC:
                                measurementCmdInx = getInxMyFunCmdStr(MeasurementFunction.MFUN_USO);
                                break;

                            case MeasurementFunction.MFUN_MEB_IGA_DIFF_LN:
                                measurementPol = 0;
                                measurementCmdInx = getInxMyFunCmdStr(MeasurementFunction.MFUN_Idiff);
                                break;

                            case MeasurementFunction.MFUN_MEB_IGA_DIFF_NL:
                                measurementPol = 1;
                                measurementCmdInx = getInxMyFunCmdStr(MeasurementFunction.MFUN_Idiff);
                                break;

                            // measurementIES is only passed to DecodeMeasurement as its last
                            // argument. The Besch and Bsch variants therefore send the same
                            // command as their plain siblings but decode the reply differently.
                            case MeasurementFunction.MFUN_MEB_IB_EA_Besch:
                                measurementIES = true;
                                measurementCmdInx = getInxMyFunCmdStr(MeasurementFunction.MFUN_IEQ);
                                break;

                            case MeasurementFunction.MFUN_MEB_IB_EA:
                                measurementCmdInx = getInxMyFunCmdStr(MeasurementFunction.MFUN_IEQ);
                                break;

                            case MeasurementFunction.MFUN_MEB_ISL_EA_Bsch:
                                measurementIES = true;
                                measurementCmdInx = getInxMyFunCmdStr(MeasurementFunction.MFUN_Iea);
                                break;

                            case MeasurementFunction.MFUN_MEB_ISL_EA:
                                measurementCmdInx = getInxMyFunCmdStr(MeasurementFunction.MFUN_Iea);
                                break;
                            
                            case MeasurementFunction.MFUN_MEB_IGA_EA:
                                measurementCmdInx = getInxMyFunCmdStr(MeasurementFunction.MFUN_Iea);
                                break;

                            // IANW_EA sets IANW_fct, which alternates between IES and IEQ about
                            // once per second and publishes the largest OK reading. The LN and NL
                            // variants measure IES alone, with mains switched on.
                            case MeasurementFunction.MFUN_MEB_IANW_EA:
                                measurementPol = 0;
                                measurementRCD = 0;
                                IANW_fct = true;
                                measurementCmdInx = getInxMyFunCmdStr(MeasurementFunction.MFUN_IES);
                                break;

                            case MeasurementFunction.MFUN_MEB_IANW_LN:
                                measurementPol = 0;
                                measurementRCD = 1;
                                measurementCmdInx = getInxMyFunCmdStr(MeasurementFunction.MFUN_IES);
                                break;

                            case MeasurementFunction.MFUN_MEB_IANW_NL:
                                measurementPol = 1;
                                measurementRCD = 1;
                                measurementCmdInx = getInxMyFunCmdStr(MeasurementFunction.MFUN_IES);
                                break;

                            // RCD functions require last1STopt_RCD. They are run by the
                            // Thread1ST_Measure_RCD_ta, _Ia, _Trigger or _RISO helpers, and the
                            // first argument of _ta and _Ia is the number from the case name, such
                            // as 30 or 10.
                            case MeasurementFunction.MFUN_MEB_RCD_S_30_t:
                                if (!last1STopt_RCD)
                                {
                                    change1STop = true;
                                    goto case MeasurementFunction.MFUN_MEB_U_SPE;
                                }
                                Thread1ST_Measure_RCD_ta(30, false);
                                break;

                            case MeasurementFunction.MFUN_MEB_RCD_S_30_I:
                                if (!last1STopt_RCD)
                                {
                                    change1STop = true;
                                    goto case MeasurementFunction.MFUN_MEB_U_SPE;
                                }
                                Thread1ST_Measure_RCD_Ia(30, false);
                                break;

                            case MeasurementFunction.MFUN_MEB_RCD_S_30_SL:
                                if (!last1STopt_RCD)
                                {
                                    change1STop = true;
                                    goto case MeasurementFunction.MFUN_MEB_U_SPE;
                                }
                                Thread1ST_Measure_RCD_Trigger(RCD_TrigType.RCD_TR_SL);
                                break;

                            case MeasurementFunction.MFUN_MEB_RCD_S_30_Taste:
                                if (!last1STopt_RCD)
                                {
                                    change1STop = true;
                                    goto case MeasurementFunction.MFUN_MEB_U_SPE;
                                }
                                Thread1ST_Measure_RCD_Trigger(RCD_TrigType.RCD_TR_Taste);
                                break;

                            case MeasurementFunction.MFUN_MEB_RCD_S_30_Trenn:
                                if (!last1STopt_RCD)
                                {
                                    change1STop = true;
                                    goto case MeasurementFunction.MFUN_MEB_U_SPE;
                                }
                                Thread1ST_Measure_RCD_RISO();
                                break;

                            case MeasurementFunction.MFUN_MEB_RCD_S_30_LN:
                                if (!last1STopt_RCD)
                                {
                                    change1STop = true;
                                    goto case MeasurementFunction.MFUN_MEB_U_SPE;
                                }
                                Thread1ST_Measure_RCD_Trigger(RCD_TrigType.RCD_TR_LN);
                                break;


                            case MeasurementFunction.MFUN_MEB_RCD_S_10_t:
                                if (!last1STopt_RCD)
                                {
                                    change1STop = true;
                                    goto case MeasurementFunction.MFUN_MEB_U_SPE;
                                }
                                Thread1ST_Measure_RCD_ta(10, false);
                                break;

                            case MeasurementFunction.MFUN_MEB_RCD_S_10_I:
                                if (!last1STopt_RCD)
                                {
                                    change1STop = true;
                                    goto case MeasurementFunction.MFUN_MEB_U_SPE;
                                }
                                Thread1ST_Measure_RCD_Ia(10, false);
                                break;

                            case MeasurementFunction.MFUN_MEB_RCD_S_10_SL:
                                if (!last1STopt_RCD)
                                {
                                    change1STop = true;
                                    goto case MeasurementFunction.MFUN_MEB_U_SPE;
                                }
                                Thread1ST_Measure_RCD_Trigger(RCD_TrigType.RCD_TR_SL);
                                break;

                            case MeasurementFunction.MFUN_MEB_RCD_S_10_Taste:
                                if (!last1STopt_RCD)
                                {
                                    change1STop = true;
                                    goto case MeasurementFunction.MFUN_MEB_U_SPE;
                                }
                                Thread1ST_Measure_RCD_Trigger(RCD_TrigType.RCD_TR_Taste);
                                break;

                            case MeasurementFunction.MFUN_MEB_RCD_S_10_Trenn:
                                if (!last1STopt_RCD)
                                {
                                    change1STop = true;
                                    goto case MeasurementFunction.MFUN_MEB_U_SPE;
                                }
                                Thread1ST_Measure_RCD_RISO();
                                break;

                            case MeasurementFunction.MFUN_MEB_RCD_S_10_LN:
                                if (!last1STopt_RCD)
                                {
                                    change1STop = true;
                                    goto case MeasurementFunction.MFUN_MEB_U_SPE;
                                }
                                Thread1ST_Measure_RCD_Trigger(RCD_TrigType.RCD_TR_LN);
                                break;


                            case MeasurementFunction.MFUN_MEB_RCD_30_t:
                                if (!last1STopt_RCD)
                                {
                                    change1STop = true;
                                    goto case MeasurementFunction.MFUN_MEB_U_SPE;
                                }
                                Thread1ST_Measure_RCD_ta(30, false);
                                break;

                            case MeasurementFunction.MFUN_MEB_RCD_30_I:
                                if (!last1STopt_RCD)
                                {
                                    change1STop = true;
                                    goto case MeasurementFunction.MFUN_MEB_U_SPE;
                                }
                                Thread1ST_Measure_RCD_Ia(30, false);
                                break;

                            case MeasurementFunction.MFUN_MEB_RCD_10_t:
                                if (!last1STopt_RCD)
                                {
                                    change1STop = true;
                                    goto case MeasurementFunction.MFUN_MEB_U_SPE;
                                }
                                Thread1ST_Measure_RCD_ta(10, false);
                                break;

                            case MeasurementFunction.MFUN_MEB_RCD_10_I:
                                if (!last1STopt_RCD)
                                {
                                    change1STop = true;
                                    goto case MeasurementFunction.MFUN_MEB_U_SPE;
                                }
                                Thread1ST_Measure_RCD_Ia(10, false);
                                break;

                            // The 100, 300 and 500 RCD functions also need last1STopt_RCD500. If
                            // either option is missing, the function is refused.
                            case MeasurementFunction.MFUN_MEB_RCD_100_t:
                                if (!last1STopt_RCD || !last1STopt_RCD500)
                                {
                                    change1STop = true;
                                    goto case MeasurementFunction.MFUN_MEB_U_SPE;
                                }
                                Thread1ST_Measure_RCD_ta(100, false);
                                break;

                            case MeasurementFunction.MFUN_MEB_RCD_100_I:
                                if (!last1STopt_RCD || !last1STopt_RCD500)
                                {
                                    change1STop = true;
                                    goto case MeasurementFunction.MFUN_MEB_U_SPE;
                                }
                                Thread1ST_Measure_RCD_Ia(100, false);
                                break;

                            case MeasurementFunction.MFUN_MEB_RCD_300_t:
                                if (!last1STopt_RCD || !last1STopt_RCD500)
                                {
                                    change1STop = true;
                                    goto case MeasurementFunction.MFUN_MEB_U_SPE;
                                }
                                Thread1ST_Measure_RCD_ta(300, false);
                                break;

                            case MeasurementFunction.MFUN_MEB_RCD_300_I:
                                if (!last1STopt_RCD || !last1STopt_RCD500)
                                {
                                    change1STop = true;
                                    goto case MeasurementFunction.MFUN_MEB_U_SPE;
                                }
                                Thread1ST_Measure_RCD_Ia(300, false);
                                break;

                            case MeasurementFunction.MFUN_MEB_RCD_500_t:
                                if (!last1STopt_RCD || !last1STopt_RCD500)
                                {
                                    change1STop = true;
                                    goto case MeasurementFunction.MFUN_MEB_U_SPE;
                                }
                                Thread1ST_Measure_RCD_ta(500, false);
                                break;

                            case MeasurementFunction.MFUN_MEB_RCD_500_I:
                                if (!last1STopt_RCD || !last1STopt_RCD500)
                                {
                                    change1STop = true;
                                    goto case MeasurementFunction.MFUN_MEB_U_SPE;
                                }
                                Thread1ST_Measure_RCD_Ia(500, false);
                                break;


                            // The B_DC functions call the same _ta and _Ia helpers as the other
                            // RCD functions, but pass true as the second argument.
                            case MeasurementFunction.MFUN_MEB_RCD_B_DC_10_t:
                                if (!last1STopt_RCD)
                                {
                                    change1STop = true;
                                    goto case MeasurementFunction.MFUN_MEB_U_SPE;
                                }
                                Thread1ST_Measure_RCD_ta(10, true);
                                break;

                            case MeasurementFunction.MFUN_MEB_RCD_B_DC_10_I:
                                if (!last1STopt_RCD)
                                {
                                    change1STop = true;
                                    goto case MeasurementFunction.MFUN_MEB_U_SPE;
                                }
                                Thread1ST_Measure_RCD_Ia(10, true);
                                break;

                            case MeasurementFunction.MFUN_MEB_RCD_B_DC_30_t:
                                if (!last1STopt_RCD)
                                {
                                    change1STop = true;
                                    goto case MeasurementFunction.MFUN_MEB_U_SPE;
                                }
                                Thread1ST_Measure_RCD_ta(30, true);
                                break;

                            case MeasurementFunction.MFUN_MEB_RCD_B_DC_30_I:
                                if (!last1STopt_RCD)
                                {
                                    change1STop = true;
                                    goto case MeasurementFunction.MFUN_MEB_U_SPE;
                                }
                                Thread1ST_Measure_RCD_Ia(30, true);
                                break;

                            case MeasurementFunction.MFUN_MEB_RCD_B_DC_100_t:
                                if (!last1STopt_RCD || !last1STopt_RCD500)
                                {
                                    change1STop = true;
                                    goto case MeasurementFunction.MFUN_MEB_U_SPE;
                                }
                                Thread1ST_Measure_RCD_ta(100, true);
                                break;

                            case MeasurementFunction.MFUN_MEB_RCD_B_DC_100_I:
                                if (!last1STopt_RCD || !last1STopt_RCD500)
                                {
                                    change1STop = true;
                                    goto case MeasurementFunction.MFUN_MEB_U_SPE;
                                }
                                Thread1ST_Measure_RCD_Ia(100, true);
                                break;

                            case MeasurementFunction.MFUN_MEB_RCD_B_DC_300_t:
                                if (!last1STopt_RCD || !last1STopt_RCD500)
                                {
                                    change1STop = true;
                                    goto case MeasurementFunction.MFUN_MEB_U_SPE;
                                }
                                Thread1ST_Measure_RCD_ta(300, true);
                                break;

                            case MeasurementFunction.MFUN_MEB_RCD_B_DC_300_I:
                                if (!last1STopt_RCD || !last1STopt_RCD500)
                                {
                                    change1STop = true;
                                    goto case MeasurementFunction.MFUN_MEB_U_SPE;
                                }
                                Thread1ST_Measure_RCD_Ia(300, true);
                                break;

                            case MeasurementFunction.MFUN_MEB_RCD_B_DC_500_t:
                                if (!last1STopt_RCD || !last1STopt_RCD500)
                                {
                                    change1STop = true;
                                    goto case MeasurementFunction.MFUN_MEB_U_SPE;
                                }
                                Thread1ST_Measure_RCD_ta(500, true);
                                break;

                            case MeasurementFunction.MFUN_MEB_RCD_B_DC_500_I:
                                if (!last1STopt_RCD || !last1STopt_RCD500)
                                {
                                    change1STop = true;
                                    goto case MeasurementFunction.MFUN_MEB_U_SPE;
                                }
                                Thread1ST_Measure_RCD_Ia(500, true);
                                break;

                            // Functions not listed set nothing, so the cycle sends no command and
                            // simply repeats.
                            default:
                                break;
                        }

                        // A refused function is reported as MVAL_NotDeviceMeasurement on every
                        // cycle, and nothing is sent to the device.
                        if (change1STop)
                        {
                            dumpWriteThread1ST("Thread1ST_Fun err option error");
                            setThread1ST_mResult(MeasurementValueState.MVAL_NotDeviceMeasurement);
                        }
                        else if (measurementCmdInx >= 0)
                        {
                            // Setup commands run only on a cycle where Thread1ST_RCD_Step was
                            // stepINIT. Later cycles go straight to the measurement.
                            if (Thread1ST_inINIT())
                            {
                                // The || chain stops at the first failing step, in this order:
                                // polarity, mains, RPE polarity, then the extra USO read. For RPE,
                                // the index in measurementCmdInx2 is used when it is set;
                                // otherwise the main index is used.
                                if ((measurementPol >= 0 && !Thread1ST_Polarity(measurementPol > 0))
                                    || (measurementRCD >= 0 && !Thread1ST_Mains(measurementRCD > 0))
                                    || (measurementRPE >= 0 && !Thread1ST_RPE_Polarity(measurementRPE > 0, measurementCmdInx2 >= 0 ? measurementCmdInx2 : measurementCmdInx))
                                    || (DecodeMeasurement_USD == true && DoDevCmd("USO", ref MeasurementBuffer, MeasurementBuffer.Length) < 0)
                                    )
                                {
                                    dumpWriteThread1ST("Thread1ST_Fun err device not responding");
                                    setThread1ST_mResult(MeasurementValueState.MVAL_MeasuringError);
                                    // This break leaves the worker's while loop, not a switch, so
                                    // a failed setup ends the thread with MVAL_MeasuringError
                                    // published.
                                    break;
                                }
                                // The IANW maximum is reset only at setup, so it accumulates over
                                // all later cycles of the same function.
                                if (IANW_fct == true)
                                    Thread1ST_maxResultIANW = new MeasurementResult();
                            }
                            // IANW picks its command on every cycle, not just at setup, replacing
                            // the IES index that the switch chose.
                            if (IANW_fct == true)
                            {
                                // Toggles between stepMES1 (IES) and stepMES2 (IEQ) once at least
                                // 1000 ms have passed since the last toggle. Example: if the last
                                // toggle was at tick 5000, a cycle at 5800 keeps the current
                                // command and a cycle at 6000 switches.
                                if (System.Environment.TickCount - Thread1ST_timeLastIANW >= 1000)
                                {
                                    Thread1ST_timeLastIANW = System.Environment.TickCount;
                                    if (Thread1ST_RCD_Step == stepRCD.stepMES1)
                                        Thread1ST_RCD_Step = stepRCD.stepMES2;
                                    else
                                        Thread1ST_RCD_Step = stepRCD.stepMES1;
                                }
                                if (Thread1ST_RCD_Step == stepRCD.stepMES1)
                                    measurementCmdInx = getInxMyFunCmdStr(MeasurementFunction.MFUN_IES);
                                else
                                    measurementCmdInx = getInxMyFunCmdStr(MeasurementFunction.MFUN_IEQ);
                            }


                            // Holds the first-pass USO reading so the second pass can subtract the
                            // USD reading from it.
                            MeasurementResult vResultUSO = new MeasurementResult();
                            // The second pass is reached only through continue: after a successful
                            // pulse (same main command repeated) or for USO_fct (USD after USO).
                            // Every other outcome breaks out after the first pass.
                            for (int count = 0; count < 2; count++)
                            {
                                // For USO_fct the command index is rewritten on each pass, so
                                // count 0 sends USO and count 1 sends USD.
                                if (USO_fct == true)
                                {
                                    if (count == 0)
                                        measurementCmdInx = getInxMyFunCmdStr(MeasurementFunction.MFUN_USO);
                                    else
                                        measurementCmdInx = getInxMyFunCmdStr(MeasurementFunction.MFUN_USD);
                                }
                                MyFunCmdStr_STR cmdinxr = MyFunCmdStr[measurementCmdInx];
                                string cmd;
                                // Whenever the index equals the USO entry, the literal "USO" is
                                // sent instead of that entry's cmd string.
                                if (measurementCmdInx == getInxMyFunCmdStr(MeasurementFunction.MFUN_USO))
                                    cmd = "USO";
                                else
                                    cmd = cmdinxr.cmd;
                                dumpWriteThread1ST("Thread1ST_Fun cmd=" + cmdinxr);
                                Int32 retLen;

                                // A non-negative measurementInxIsoU selects the overload that also
                                // sends the voltage index; only the RISO functions set it.
                                if (measurementInxIsoU >= 0)
                                    retLen = DoDevCmd(cmd, measurementInxIsoU, ref MeasurementBuffer, MeasurementBuffer.Length);
                                else
                                    retLen = DoDevCmd(cmd, ref MeasurementBuffer, MeasurementBuffer.Length);

                                dumpWriteThread1ST("Thread1ST_Fun retLen=" + retLen);
                                // A zero-length reply ends the passes without publishing anything.
                                // The worker then measures again on the next cycle, unless the
                                // check at 771 finds an error state.
                                if (retLen == 0)
                                    break;
                                if (retLen > 0)
                                {

                                    // Each pass decodes into a fresh result, so nothing decoded on
                                    // the first pass carries into the second.
                                    MeasurementResult result = new MeasurementResult();
                                    DecodeMeasurement(MeasurementBuffer, retLen, measurementCmdInx, ref result, measurementIES);
                                    dumpWriteThread1ST("Thread1ST_Fun result" + dumpMakeResultStr(result));

                                    // USO and IANW publish their result once it is worked out below
                                    if (!IANW_fct && !(USO_fct && result.rState == MeasurementValueState.MVAL_OK) && !setThread1ST_mResult(result))
                                        break;

                                    // Pulse handling applies only to the RSL_Auto variants with
                                    // last1STopt_Schutz10A, which are the only cases that set
                                    // measurementPulseRpeInx.
                                    if (measurementPulseRpeInx >= 0)
                                    {
                                        // The pulse fires only on an OK first-pass reading
                                        // strictly between 0.3 and 4, and only at least 2000 ms
                                        // after the previous pulse. Example: a reading of 1.5 at
                                        // tick 10000 with the last pulse at 7500 fires it, while a
                                        // reading of 4.0, or a last pulse at 9000, does not.
                                        if (result.rState == MeasurementValueState.MVAL_OK && result.vMomentary.vValue > 0.3 && result.vMomentary.vValue < 4
                                                && (count == 0) && System.Environment.TickCount - Thread1ST_timePulseRpe >= 2000
                                                )
                                        {
                                            MyFunCmdStr_STR cmdinxr2 = MyFunCmdStr[measurementPulseRpeInx];
                                            string cmd2 = cmdinxr2.cmd;
                                            retLen = DoDevCmd(cmd2, ref MeasurementBuffer, MeasurementBuffer.Length);
                                            Thread1ST_timePulseRpe = System.Environment.TickCount;

                                            // If the pulse fails, the main command is sent again
                                            // and the pulse timer restarts, so the next pulse
                                            // waits another 2000 ms. MVAL_RSLAutoImpulseErr is
                                            // reported.
                                            if (retLen < 0)
                                            {
                                                dumpWriteThread1ST("Thread1ST_Fun (pulse " + cmd2 + ") err device not responding");

                                                DoDevCmd(cmdinxr.cmd, ref MeasurementBuffer, MeasurementBuffer.Length);
                                                Thread1ST_timePulseRpe = System.Environment.TickCount;

                                                if (!setThread1ST_mResult(MeasurementValueState.MVAL_RSLAutoImpulseErr))
                                                    break;
                                            }
                                            else
                                            {
                                                // After a successful pulse the worker waits at least
                                                // 350 ms in 50 ms sleeps, then continue runs pass 1
                                                // with the same main command. The pulse cannot fire
                                                // again on that pass, because it needs count == 0.
                                                int t1 = System.Environment.TickCount;
                                                while (System.Environment.TickCount - t1 < 350)
                                                {
                                                    System.Threading.Thread.Sleep(50);
                                                }
                                                continue;
                                            }
                                        }
                                    }
                                    else if (USO_fct == true)
                                    {
                                        // For USO_fct, a non-OK reading on either pass ends the
                                        // passes; that reading was already published at 702.
                                        if (result.rState != MeasurementValueState.MVAL_OK)
                                            break;
                                        // The first pass only stores a copy of the USO reading and
                                        // moves on to the USD command.
                                        if (count == 0)
                                        {
                                            vResultUSO = new MeasurementResult(result);
                                            continue;
                                        }
                                        // The difference is USO minus USD and is re-encoded with
                                        // the USD command index, so that entry's fac1st applies.
                                        // Example: USO 230.0 and USD 0.4 give 229.6.
                                        double dif = vResultUSO.vMomentary.vValue - result.vMomentary.vValue;
                                        result = Thread1ST_makeCalculatedMessResult(measurementCmdInx, dif);
                                        dumpWriteThread1ST("Thread1ST_Fun USO-USD" + dumpMakeResultStr(result));
                                    }
                                    if (IANW_fct == true)
                                    {
                                        // The IANW maximum is replaced when the stored one is not
                                        // OK or the new OK reading is larger. A non-OK reading
                                        // leaves it unchanged.
                                        if (result.rState == MeasurementValueState.MVAL_OK)
                                        {
                                            if (Thread1ST_maxResultIANW.rState != MeasurementValueState.MVAL_OK
                                                || result.vMomentary.vValue > Thread1ST_maxResultIANW.vMomentary.vValue
                                                )
                                                Thread1ST_maxResultIANW = new MeasurementResult(result);
                                        }
                                        // For IANW the published value is a copy of the stored
                                        // maximum, not the reading just taken.
                                        result = new MeasurementResult(Thread1ST_maxResultIANW);
                                    }
                                    // Final publish for every first-pass path that gets here,
                                    // after which the passes end.
                                    if (!setThread1ST_mResult(result))
                                        break;
                                    break;
                                }
                                else
                                {
                                    dumpWriteThread1ST("Thread1ST_Fun err device not responding");
                                    setThread1ST_mResult(MeasurementValueState.MVAL_MeasuringError);
                                    break;
                                }
                            }
                            // Checked after the passes. If the published state counts as an error
                            // per isMeasStateError, the worker loop ends.
                            if (isMeasStateError(getThread1ST_mResult()))
                                break;
                        }


                    }
                }
                catch (Exception thex)
                {
                    // Any exception in a cycle logs its message, publishes MVAL_MeasuringError and
                    // ends the worker loop.
                    dumpWriteThread1ST("Thread1ST_Fun loop err Exception: " + thex.Message);
                    setThread1ST_mResult(MeasurementValueState.MVAL_MeasuringError);
                    break;
                }
            }
            // Reached on every way out of the loop. It marks the worker stopped and drops the
            // stored reference to its thread.
            Thread1ST_Stop = true;
            Thread1ST_Thread = null;
        }


        /// <summary>
        /// Builds the log suffix " state=&lt;rState&gt; val=&lt;vString&gt;", showing "---" as the
        /// value whenever the state is not MVAL_OK.
        /// </summary>
        private string dumpMakeResultStr(MeasurementResult mResult)
        {
            return " state=" + mResult.rState + " val="
                + (mResult.rState == MeasurementValueState.MVAL_OK ? mResult.vMomentary.vString : "---");
        }


        /// <summary>
        /// Converts a computed value back into the two-byte raw form and runs it through
        /// DecodeMeasurement. A calculated result therefore gets the same scaling, state and text
        /// as a device reply for that command index.
        /// </summary>
        private MeasurementResult Thread1ST_makeCalculatedMessResult(int inxFunCmdStr, double fval)
        {
            byte[] msg = new byte[100];

            Int32 val;
            fval /= MyFunCmdStr[inxFunCmdStr].fac1st; // value to raw, as DecodeMeasurement reads it
            // Scaled values below 0 or above 30000 are replaced by raw 0x3FFF. The rest are
            // rounded with Math.Round, which rounds halves to even, so 2.5 becomes 2.
            if (fval < 0 || fval > 30000)
                val = 0x3FFF;
            else
                val = (Int32)Math.Round(fval);

            MeasurementResult result = new MeasurementResult();
            // The raw value is stored low byte first. Example: with a fac1st of 0.1, 229.6 scales
            // to 2296 = 0x08F8, stored as 0xF8 then 0x08.
            msg[0] = (byte)(val & 0xFF);
            msg[1] = (byte)((val >> 8) & 0xFF);
            DecodeMeasurement(msg, 2, inxFunCmdStr, ref result, false);
            return result;
        }

        /// <summary>
        /// Returns true once per entry into stepINIT, because it moves Thread1ST_RCD_Step to
        /// stepMES1. Further calls return false until the step is set back to stepINIT.
        /// </summary>
        private bool Thread1ST_inINIT()
        {
            if (Thread1ST_RCD_Step == stepRCD.stepINIT)
            {
                Thread1ST_RCD_Step = stepRCD.stepMES1;
                return true;
            }
            return false;
        }


        /// <summary>
        /// Sends stringPOL1stON or stringPOL1stOFF and reports success when DoDevCmd returns 0 or
        /// more. It is called only during setup, where false makes the worker publish
        /// MVAL_MeasuringError and stop.
        /// </summary>
        private bool Thread1ST_Polarity(bool polOn)
        {
            dumpWriteThread1ST("Thread1ST_Polarity " + polOn);

            byte[] buf = new byte[100];
            bool ret = (DoDevCmd(polOn ? stringPOL1stON : stringPOL1stOFF, ref buf, buf.Length) >= 0);
            if (!ret)
                dumpWriteThread1ST("Thread1ST_Polarity cmd ERR");
                
            // Sleeps REMINTERVAL_READ_ms whether or not the command succeeded, so every polarity
            // change delays the setup chain by that interval.
            System.Threading.Thread.Sleep(REMINTERVAL_READ_ms);
            return ret;
        }
    }
}
