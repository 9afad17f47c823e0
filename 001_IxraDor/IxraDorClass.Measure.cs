/*
 * Runs one measurement request against the connected device and manages a background worker thread
 * used with 1ST devices. _DoMeasurement first checks the device state. It then resolves the
 * requested function to a row of MyFunCmdStr, or to SPEC_inxFunCmdStr_MEB for functions from
 * MFUN_MEB_BEG upward, and calls CheckDST, MeasuringOn and RunMeasurement in that order, stopping
 * at the first non-OK state. The worker shares Thread1ST_Stop, Thread1ST_Pause, Thread1ST_Wake and
 * Thread1ST_mResult with the calling thread; results go through Thread1ST_mResult_Locker and pause
 * flags through Thread1ST_pause_Locker, each taken with a 300 ms TryEnter.
 */
using FTD2XX_NET;
using System;
using System.IO.Ports;
using System.Runtime.CompilerServices;
using System.Runtime.Versioning;
using System.Threading;
using System.Windows.Forms;


namespace IxraDor
{
	/// <summary>
	/// C# class with the same methods as S1N.dll
	/// </summary>
	public partial class IxraDorClass
	{
		/// <summary>
		/// Every early exit returns a MeasurementResult built from a state alone;
		/// measurementDurationSeconds is used only by the final RunMeasurement call.
		/// </summary>
		private MeasurementResult _DoMeasurement(MeasurementFunction mFun, int measurementDurationSeconds)
		{
			//////////////////////////////////////
			//check if device was found
			if (full_stop_for_broken_device)
			{
				dumpWrite("DoMeasurement err - full_stop_for_broken_device");
				return new MeasurementResult(MeasurementValueState.MVAL_DeviceMalfunction);
			}

			string tmps;
			// select Measurement-Function + check if function is possible with the connected device
			if (LastDeviceType == S3DEV_DEVTYPE.S3DEV_NONE)
			{
				tmps = "DoMeasurement err - device not detected";
				dumpWrite(tmps);
				LastErrStr = tmps;
				return new MeasurementResult(MeasurementValueState.MVAL_NotDeviceMeasurement);
			}

			// iFoundInx records the last row that matched mFun but was rejected; it only chooses
			// which error message is logged when no row is accepted.
			var iFoundInx = -1;	//variables for choice of measurement & compatibility
			int i;
			// Functions from MFUN_MEB_BEG upward skip the table search and use the fixed MEB
			// index.
			if ((int)mFun < MFUN_MEB_BEG)		//no internal measurement
			{
				//////////////////////////////////////////////////////
				//find measurement in table MyFunCmdStr
				for (i = 0; i < MyFunCmdStr.GetLength(0); i++)
				{
					if (MyFunCmdStr[i].mfun == mFun)
					{
						MyFunCmdStr_STR tmp_MyFunCmdStr = MyFunCmdStr[i];
						// Rows flagged INTERNAL are never accepted here; they are remembered as a
						// match and the search continues with later rows.
						if ((tmp_MyFunCmdStr.onlyDev & S3DEV_DEVTYPE.INTERNAL) != 0)
						{
							iFoundInx = i;
						}
						else if ((tmp_MyFunCmdStr.onlyDev & LastDeviceType) == 0)
						{
							// The row's onlyDev shares no bit with the connected device type, so
							// it is rejected and the search goes on.
							iFoundInx = i;
						}
						else
						{
							// When isLastDevice1ST is false, a matching device type is enough and
							// the loop stops with i at this row.
							if (!isLastDevice1ST())
								break;

							// A 1ST device must also have each option the row requires; for
							// example, a row carrying OPT1ST_Clamp is accepted only when
							// last1STopt_Clamp is true, otherwise it is recorded as rejected and
							// later rows are tried.
							var opt1st = tmp_MyFunCmdStr.onlyDev;
							//check options
							if (
								((opt1st & S3DEV_DEVTYPE.OPT1ST_RCD) == 0 || last1STopt_RCD) &&
								((opt1st & S3DEV_DEVTYPE.OPT1ST_RCD500) == 0 || last1STopt_RCD500) &&
								((opt1st & S3DEV_DEVTYPE.OPT1ST_Schutz10A) == 0 || last1STopt_Schutz10A) &&
								((opt1st & S3DEV_DEVTYPE.OPT1ST_Clamp) == 0 || last1STopt_Clamp)
								)
								break;

							iFoundInx = i;
						}
					}
				}
				// The loop reaches the table length only when no row was accepted, because each
				// acceptance leaves through break.
				if (i >= MyFunCmdStr.GetLength(0))
				{
					tmps = String.Empty;
					// A rejected match gives the device-incompatibility message, no match at all
					// gives the invalid-measurement message with the numeric code; both return
					// MVAL_NotDeviceMeasurement.
					if (iFoundInx >= 0)
					{
						tmps = String.Format("Selected measurement doesn't work with connected device ({0})", mFun);
					}
					else
					{
						tmps = String.Format("DoMeasurement err - Invalid measurement selected = #{0}", (int)mFun);
					}
					dumpWrite(tmps);
					LastErrStr = tmps;
					return new MeasurementResult(MeasurementValueState.MVAL_NotDeviceMeasurement);
				}
				dumpWrite(String.Format("DoMeasurement {0} (#{1})", mFun, i));
			}
			else
				i = SPEC_inxFunCmdStr_MEB;

			// On a 1ST device, moving from an MEB measurement to a table measurement first ends
			// the MEB session before DST checking.
			if (isLastDevice1ST() && wasLastMeasurementMEB &&  i != SPEC_inxFunCmdStr_MEB)
			{
				//exit from MEB if MEB was before
				EndMeasurementsFun();
			}

			//////////////////////////////////////////////////
			//DST part
			MeasurementValueState mvs = CheckDST();
			// A non-OK DST state is returned as is, before the device is asked to start measuring.
			if (mvs != MeasurementValueState.MVAL_OK)
			{
				return new MeasurementResult(mvs);
			}

			////////////
			// start measurement
			mvs = MeasuringOn(i);

			if (mvs != MeasurementValueState.MVAL_OK)
			{
				//Cannot initialize selected measurement
				dumpWrite("Cannot initialize selected measurement.");
				return new MeasurementResult(mvs);
			}
			//////////////////////////////////////////////////////////////////
			//IDZcalPre -> do not want to do measurement for ST710 & 1ST

			if (i != SPEC_inxFunCmdStr_MEB)
			{
				// For MFUN_IDZcalPre, and for MFUN_IDZcal on a 1ST device, a successful
				// MeasuringOn is the whole operation. The MEB index is excluded first because it
				// is not a row looked up here.
				if (MyFunCmdStr[i].mfun == MeasurementFunction.MFUN_IDZcalPre || (MyFunCmdStr[i].mfun == MeasurementFunction.MFUN_IDZcal && isLastDevice1ST()))
					return new MeasurementResult(MeasurementValueState.MVAL_OK);
			}
			//////////////////////////////////////////////////////////////////
			//measurement
			return RunMeasurement(i, measurementDurationSeconds, mFun);
		}



		/// <summary>
		/// avoid duplicits for speed
		/// </summary>
		/// <param name="s"></param>
		private void dumpWriteThread1ST(string s)
		{
			var tTick = System.Environment.TickCount;
			// A string equal to the last logged one is dropped unless more than
			// S3N_DST_CMD_TIMEOUT ms have passed. For example, two identical messages 10 ms apart
			// log once when that timeout exceeds 10. The int subtraction wraps in the default
			// unchecked context, so the difference stays right across TickCount wraparound.
			if (dumpWriteThread1ST_lastStr != s || (tTick - dumpWriteThread1ST_lastT) > S3N_DST_CMD_TIMEOUT)
			{
				dumpWrite(s);
				dumpWriteThread1ST_lastStr = s;
				dumpWriteThread1ST_lastT = tTick;
			}
		}


		/// <summary>
		/// Resets all shared worker state before the thread exists, so the new thread sees no flags
		/// or results from an earlier run.
		/// </summary>
		private void StartThread1ST()
		{
			dumpWriteThread1ST("StartThread1ST");
			Thread1ST_Stop = false;
			Thread1ST_Pause = 0;
			Thread1ST_RCD_Step = stepRCD.stepINIT;
			Thread1ST_Measure = false;
			Thread1ST_mResult = new MeasurementResult();
			Thread1ST_mResultRCD = new MeasurementResult();
			// Wake is reset so the worker's first wait is not satisfied by a Set left over from
			// StopThread1ST or pauseThread1ST.
			Thread1ST_Wake.Reset();
			Thread1ST_Thread = new Thread(Thread1ST_Fun);
			Thread1ST_Thread.Start();
		}

		private void StopThread1ST()
		{
			dumpWriteThread1ST("StopThread1ST start");
			Thread1ST_Stop = true;
			// Setting Wake breaks any wait the worker is in, so it can notice Thread1ST_Stop.
			Thread1ST_Wake.Set();
			int tStop = Environment.TickCount;
			// Polls every 50 ms for at most 2000 ms until Thread1ST_Thread becomes null; this
			// method does not clear it while waiting.
			while (Thread1ST_Thread != null && (Environment.TickCount - tStop) < 2000)
			{
				Thread.Sleep(50);
			}

			dumpWriteThread1ST("StopThread1ST after wait");
			if (Thread1ST_Thread != null)
			{
				//thread is probably stuck at calling-DLL. Abort.
				dumpWriteThread1ST("StopThread1ST Abort");
				Thread1ST_Thread.Abort();
			}
			// The field is cleared in both outcomes, so later calls treat the worker as absent.
			Thread1ST_Thread = null;
			dumpWriteThread1ST("StopThread1ST Thread1ST_Thread = null");
		}

		/// <summary>
		/// </summary>
		/// <param name="mFun"></param>
		/// <returns>table index of found measurement</returns>
		private int getInxMyFunCmdStr(MeasurementFunction mFun)
		{
			for (int i = 0; i < MyFunCmdStr.GetLength(0); i++)
			{
				// Tests only the function and a shared device bit, not the INTERNAL flag or 1ST
				// options that _DoMeasurement checks.
				if (MyFunCmdStr[i].mfun == mFun && (MyFunCmdStr[i].onlyDev & LastDeviceType) != 0)
				{
					return i;
				}
			}
			// With no match the result is 0, the same as a match in the first row, so callers
			// cannot tell the two apart.
			return 0;
		}

		#region Thread1ST_mResult

		private bool setThread1ST_mResult()
		{
			return setThread1ST_mResult(null);
		}

		/// <summary>
		/// Thread1ST_mResult
		/// </summary>
		/// <param name="mResult"></param>
		/// <returns></returns>
		private bool setThread1ST_mResult(MeasurementResult mResult)
		{
			// A null argument stores a fresh default result, otherwise a new object built from
			// mResult, so the shared field never holds the caller's instance.
			if (Monitor.TryEnter(Thread1ST_mResult_Locker, 300))
			{
				if(mResult==null)
					{
					Thread1ST_mResult = new MeasurementResult();
				}
				else
				{
					Thread1ST_mResult = new MeasurementResult(mResult);
				}

				Monitor.Exit(Thread1ST_mResult_Locker);
				return true;
			}
			// Failing to get the lock within 300 ms asks the worker to stop and reports false.
			Thread1ST_Stop = true;
			dumpWriteThread1ST("Thread1ST_Fun setThread1ST_mResult err couldn't get in");
			return false;
		}

		/// <summary>
		/// Thread1ST_mResult
		/// </summary>
		/// <param name="mState"></param>
		/// <returns></returns>
		private bool setThread1ST_mResult(MeasurementValueState mState)
		{
			// Same locking and failure handling as the overload above, storing a result that
			// carries only mState.
			if (Monitor.TryEnter(Thread1ST_mResult_Locker, 300))
			{
				Thread1ST_mResult = new MeasurementResult(mState);
				Monitor.Exit(Thread1ST_mResult_Locker);
				return true;
			}
			Thread1ST_Stop = true;
			dumpWriteThread1ST("Thread1ST_Fun setThread1ST_mResult err couldn't get in");
			return false;
		}

		private MeasurementResult getThread1ST_mResult()
		{
			if (Monitor.TryEnter(Thread1ST_mResult_Locker, 300))
			{
				// The caller gets a new object built from the shared result, not the instance the
				// worker keeps replacing.
				MeasurementResult tmp = new MeasurementResult(Thread1ST_mResult);
				Monitor.Exit(Thread1ST_mResult_Locker);
				return tmp;
			}
			else
			{
				// A lock timeout also stops the worker and reports MVAL_MeasuringError in place of
				// a result.
				Thread1ST_Stop = true;
				dumpWriteThread1ST("Thread1ST_Fun getThread1ST_mResult err couldn't get in");
				return new MeasurementResult(MeasurementValueState.MVAL_MeasuringError);
			}
		}

		#endregion Thread1ST_mResult

		/// <summary>
		/// decide if thread1ST should be stopping
		/// </summary>
		private bool stoppingThread1ST()
		{
			// False whenever no worker thread exists, even if Thread1ST_Stop is still set.
			return (Thread1ST_Thread != null && Thread1ST_Stop == true);
		}

		#region pause

		/// <summary>
		/// </summary>
		/// <param name="pause"></param>
		/// <returns></returns>
		private bool pauseThread1ST(bool pause)
		{
			//if there is no thread - there is nothing to pause --> return true
			if (Thread1ST_Thread == null)
				return true;

			// Pausing is a handshake: set the PAUSE bit, wake the worker, then check every 100 ms
			// for up to 13 s until the worker sets SLEEPING. Each failure calls
			// pauseThread1ST(false) to clear PAUSE and returns false.
			dumpWriteThread1ST("pauseThread1ST(" + (pause ? "true)" : "false)"));

			//true -> pause
			if (pause)
			{
				//set Thread1ST_Pause = PAUSE
				if (Monitor.TryEnter(Thread1ST_pause_Locker, 300))
				{
					//check if paused
					if ((Thread1ST_Pause & Thread1ST_Pause_PAUSE) != 0)
					{
						dumpWriteThread1ST("pauseThread1ST OK - already paused");
						Monitor.Exit(Thread1ST_pause_Locker);
						return true;
					}
					else
					{
						//set -> PAUSE
						Thread1ST_Pause |= Thread1ST_Pause_PAUSE;
					}
					Monitor.Exit(Thread1ST_pause_Locker);
				}
				else
				{
					dumpWriteThread1ST("pauseThread1ST err - can't get in");
					this.pauseThread1ST(false);
					return false;
				}

				//prepare to break waiting in thread
				Thread1ST_Wake.Set();

				int tStart = Environment.TickCount;
				while (Environment.TickCount - tStart < 13000)	//max 13 seconds
				{
					if (Thread1ST_Thread == null)
					{
						dumpWriteThread1ST("pauseThread1ST OK - thread stopped in meantime");
						return true;
					}
					//try to go into pause-variables
					if (Monitor.TryEnter(Thread1ST_pause_Locker, 300))
					{
						if ((Thread1ST_Pause & Thread1ST_Pause_SLEEPING) != 0)
						{
							//thread is sleeping - there is nothing to side-measure
							dumpWriteThread1ST("pauseThread1ST OK");
							Monitor.Exit(Thread1ST_pause_Locker);
							return true;
						}
						else
						{
							Monitor.Exit(Thread1ST_pause_Locker);
						}
					}
					else
					{
						//bad luck - TryEnter unsuccesfull
						if (Thread1ST_Thread == null)
						{
							dumpWriteThread1ST("pauseThread1ST OK - thread stopped in meantime");
							return true;
						}
						dumpWriteThread1ST("pauseThread1ST err - can't get in");
						this.pauseThread1ST(false);
						return false;
					}
					// Sleeps outside the lock so the worker can take Thread1ST_pause_Locker to set
					// SLEEPING.
					Thread.Sleep(100);
				}
				//not sleeping for 13 seconds
				dumpWriteThread1ST("pauseThread1ST err - can't reach sleeping in 12s");
				this.pauseThread1ST(false);
				return false;
			}
			//false -> unpause
			if (Monitor.TryEnter(Thread1ST_pause_Locker, 300))
			{
				//check if paused
				if ((Thread1ST_Pause & Thread1ST_Pause_PAUSE) == 0)
				{
					// When PAUSE is set, the mask 0xffff ^ PAUSE below clears that bit and any
					// bits above the low 16, leaving other low flags such as SLEEPING unchanged.
					dumpWriteThread1ST("pauseThread1ST OK - was not paused");
					Monitor.Exit(Thread1ST_pause_Locker);
					return true;
				}
				//set pause to 0
				Thread1ST_Pause &= 0xffff ^ Thread1ST_Pause_PAUSE;
				//device should start measurement after some small computer-time (user can't notice)

				dumpWriteThread1ST("pauseThread1ST OK");
				Monitor.Exit(Thread1ST_pause_Locker);
			}
			else
			{
				if (Thread1ST_Thread == null)
				{
					dumpWriteThread1ST("pauseThread1ST OK - thread stopped in meantime");
				}
				else
				{
					//forced pause-off
					dumpWriteThread1ST("pauseThread1ST err can't get in - forced pause-off");
					// Without the lock, every flag is zeroed, dropping SLEEPING as well as PAUSE;
					// the unpause path returns true in every case.
					Thread1ST_Pause = 0;
				}
			}
			return true;
		}

		#endregion pause
	}
}
