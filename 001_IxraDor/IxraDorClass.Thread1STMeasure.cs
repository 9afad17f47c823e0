/*
 * Drives one measurement device over a command interface (DoDevCmd) from a worker thread, with one
 * method per measurement step, and publishes each outcome through setThread1ST_mResult. The mains,
 * polarity and power methods finish in one call. The RCD methods are step machines: each call does
 * one step, keyed by the shared fields Thread1ST_RCD_Step and Thread1ST_RCD_t0, so the caller must
 * set the step to stepSTART and then call the same method over and over until the step reaches
 * stepSTOP. Thread1ST_mResultRCD carries the interim or final RCD state from call to call and is
 * published at the end of every call. Replies are decoded through the MyFunCmdStr table, looked up
 * with getInxMyFunCmdStr, and DecodeMeasurement.
 */
using System;
using System.Diagnostics.Contracts;
using System.IO.Ports;
using System.Resources;
using System.Threading;
using System.Windows.Forms;

namespace IxraDor
{
  public partial class IxraDorClass
  {

      /// <summary>
      /// Sends two commands in order: first the device command stored in the MyFunCmdStr entry at
      /// inxFunCmdStr, then the polarity on or off command, with a REMINTERVAL_READ_ms pause after
      /// each. Returns true only if the second command gets a non-negative reply.
      /// </summary>
      private bool Thread1ST_RPE_Polarity(bool polOn, int inxFunCmdStr)
      {
          dumpWriteThread1ST("Thread1ST_RPE_Polarity " + polOn);

          byte[] buffer = new byte[100];

          // inxFunCmdStr must be a valid index into MyFunCmdStr; the entry's cmd string is sent
          // unchanged.
          MyFunCmdStr_STR fun_cmdStr=MyFunCmdStr[inxFunCmdStr];

          // A failure here is only logged, because ret is overwritten by the second command, so
          // the caller cannot see it in the returned value.
          bool ret = DoDevCmd(fun_cmdStr.cmd, ref buffer, buffer.Length) >= 0;
          if (ret == false)
          {
              dumpWriteThread1ST("Thread1ST_RPE_Polarity cmd ERR");
          }

          // Pause so the device has time to act on the command before the next one is sent.
          Thread.Sleep(REMINTERVAL_READ_ms);

          /*(full_cmd in Versionen mit Feinmessbereich nötig,indem wir den evtl. letzten LIMIL/LIML wieder ausschalten)*/
          ret = DoDevCmd(polOn ? stringRPE_POL1stON : stringRPE_POL1stOFF,ref buffer, buffer.Length) >= 0;
          if (ret == false)
          {
              dumpWriteThread1ST("Thread1ST_RPE_Polarity cmd ERR");
          }

          Thread.Sleep(REMINTERVAL_READ_ms);

          // Reflects the polarity command only.
          return ret;
      }

      /// <summary>
      /// Switches mains on or off with the stringMON or stringMOF command, waits
      /// REMINTERVAL_READ_ms and returns whether the reply length was non-negative.
      /// </summary>
      private bool Thread1ST_Mains(bool mainsOn)
      {
        dumpWriteThread1ST("Thread1ST_Mains " + mainsOn);

          byte[] buffer = new byte[100];

          bool ret = DoDevCmd(mainsOn?stringMON:stringMOF, ref buffer, buffer.Length) >= 0;
          if (ret == false)
          {
              dumpWriteThread1ST("Thread1ST_Mains cmd ERR");
          }

          Thread.Sleep(REMINTERVAL_READ_ms);

          return ret;
      }


      /// <summary>
      /// Reads voltage, current and active power in a single "MNS" reply and publishes P, S or Q
      /// depending on idFun. S is computed as U times I, and Q as the square root of S squared
      /// minus P squared.
      /// </summary>
      private void Thread1ST_Measure_Leistung(MeasurementFunction idFun)
      {
          byte[] buffer = new byte[100];

          // ret is the reply length in bytes; a negative value means the device did not answer.
          int ret = DoDevCmd("MNS", ref buffer, buffer.Length); 

          dumpWriteThread1ST("Thread1ST_Measure_Leistung retLen=" + ret);

          if (ret < 0)
          {
              dumpWriteThread1ST("Thread1ST_Measure_Leistung err device not responding");
              setThread1ST_mResult( MeasurementValueState.MVAL_MeasuringError);
              return;
          }

          // A short reply of 0 to 4 bytes, or a decoded value that is not MVAL_OK further down,
          // ends the call without publishing anything, so the result published on an earlier call
          // stays in place.
          if (ret < 5)/*V,I,P sind minimal nötig*/
          { 
              return;
          }

          int inx;
          MeasurementResult resultU = new MeasurementResult();
          inx=getInxMyFunCmdStr(MeasurementFunction.MFUN_UL1);
          // The same buffer is decoded three times, each time with the table entry of a different
          // function (UL1, IL1, PL1), which picks out that value from the shared reply.
          DecodeMeasurement(buffer, ret,inx, ref resultU,false);

          dumpWriteThread1ST("Thread1ST_Measure_Leistung resultU"+dumpMakeResultStr(resultU));


          if (resultU.rState != MeasurementValueState.MVAL_OK)
          { 
              return;
          }

        
          MeasurementResult resultI = new MeasurementResult();
          inx=getInxMyFunCmdStr(MeasurementFunction.MFUN_IL1);
          DecodeMeasurement(buffer, ret,inx, ref resultI,false);

          dumpWriteThread1ST("Thread1ST_Measure_Leistung resultI" + dumpMakeResultStr(resultI));


          if (resultI.rState != MeasurementValueState.MVAL_OK)
          { 
              return;
          }


          MeasurementResult resultP = new MeasurementResult();
          inx=getInxMyFunCmdStr(MeasurementFunction.MFUN_PL1);
          DecodeMeasurement(buffer, ret,inx, ref resultP,false);

          dumpWriteThread1ST("Thread1ST_Measure_Leistung resultP" + dumpMakeResultStr(resultP));

          if (resultP.rState != MeasurementValueState.MVAL_OK)
          { 
              return;
          }

          // If idFun is none of MFUN_MEB_P, MFUN_MEB_S or MFUN_MEB_Q, this default result is what
          // gets published.
          MeasurementResult result = new MeasurementResult();
          if (idFun == MeasurementFunction.MFUN_MEB_P)
          {
              // P is taken directly from the device, as a copy of the decoded power result.
              result = new MeasurementResult(resultP);
          }
          else if (idFun == MeasurementFunction.MFUN_MEB_S)
          {
              // Apparent power from the momentary values, e.g. U = 230 and I = 2 give S = 460; it
              // is wrapped with the SL1 table entry so that it gets that function's unit and
              // status handling.
              double S = resultU.vMomentary.vValue * resultI.vMomentary.vValue;

              inx=getInxMyFunCmdStr(MeasurementFunction.MFUN_SL1);

              result = Thread1ST_makeCalculatedMessResult(inx,S);

              dumpWriteThread1ST("Thread1ST_Measure_Leistung resultS" + dumpMakeResultStr(result));

          }
          else if (idFun == MeasurementFunction.MFUN_MEB_Q)
          {
              double S = resultU.vMomentary.vValue * resultI.vMomentary.vValue;
              double P = resultP.vMomentary.vValue;
              // Example: S = 460 and P = 400 give Q2 = 211600 - 160000 = 51600, so Q is about
              // 227.2.
              double Q2 = S * S - P * P;
              double Q;
              // When P is larger than S in magnitude, Q2 is negative and has no real root, so -1.0
              // is published as the reactive value in place of a square root.
              if (Q2 < (0.0))
              {
                  Q = -1.0;
              }
              else
              {
                  Q=Math.Sqrt(Q2);
              }

              inx=getInxMyFunCmdStr(MeasurementFunction.MFUN_QL1);

              result = Thread1ST_makeCalculatedMessResult(inx,Q);

              dumpWriteThread1ST("Thread1ST_Measure_Leistung resultQ" + dumpMakeResultStr(result));
          }

          // Reached only when all three decodes were MVAL_OK.
          setThread1ST_mResult( result);
      }

      /// <summary>
      /// Ends an RCD sequence: sets the step to stepSTOP and sends stringSTP. None of the RCD
      /// methods in this file has a branch for stepSTOP, so later calls only republish the last
      /// Thread1ST_mResultRCD.
      /// </summary>
      private void Thread1ST_RCD_STOP()
      {
        Thread1ST_RCD_Step = stepRCD.stepSTOP;

        DoDevCmd(stringSTP);
    }


      /// <summary>
      /// Trip-time RCD test in three steps: stepSTART enables the RCD module, stepTESTON waits up
      /// to 30 s for the switch to be closed, and stepTESTOFF sends the AC or DC trip-time command
      /// with the test current and decodes the returned time.
      /// </summary>
      private void Thread1ST_Measure_RCD_ta(int current_mA, bool isDC)
      {
          byte[] buffer = new byte[100];
          int ret = 0;

          dumpWriteThread1ST("Thread1ST_Measure_RCD_ta mA=" + current_mA + " isDC=" + isDC 
              + " RCD-step=" + Thread1ST_RCD_Step);

          // Each call runs only one branch, so moving to the next step takes effect on the
          // following call.
          if(Thread1ST_RCD_Step==stepRCD.stepSTART)
          {
            ret = DoDevCmd("RCD", ref buffer, buffer.Length);
            if (ret < 0)
            {
                dumpWriteThread1ST("Thread1ST_Measure_RCD_ta RCD err");
                Thread1ST_RCD_STOP();
                Thread1ST_mResultRCD = new MeasurementResult(MeasurementValueState.MVAL_ErrModuleRCD);
            }
            else
            {
                dumpWriteThread1ST("Thread1ST_Measure_RCD_ta RCD -> stepTESTON");
                Thread1ST_RCD_Step = stepRCD.stepTESTON;
                // Starts the 30000 ms window for the switch check in stepTESTON.
                Thread1ST_RCD_t0 = Environment.TickCount; 
            }
          }
          else if (Thread1ST_RCD_Step == stepRCD.stepTESTON)
          {
            // Published while polling, so the caller can show that the test is waiting for the
            // switch.
            Thread1ST_mResultRCD = new MeasurementResult(MeasurementValueState.MVAL_RCDWaitForSwitch);

              ret = DoDevCmd("RCT", ref buffer, buffer.Length);
              if (ret < 0)
              {
                  dumpWriteThread1ST("Thread1ST_Measure_RCD_ta RCD err");
                  Thread1ST_RCD_STOP();
                  Thread1ST_mResultRCD = new MeasurementResult(MeasurementValueState.MVAL_ErrModuleRCD);
              }
              else if ((ret==2) && (buffer[0] == 1) && (buffer[1] == 1))
              {
                  // A two-byte reply of 1,1 to "RCT" is taken as the switch being closed. t0 is
                  // restarted so the 5000 ms trigger window in stepTESTOFF counts from this point.
                  dumpWriteThread1ST("Thread1ST_Measure_RCD_ta RCD -> stepTESTOFF");
                  Thread1ST_RCD_Step = stepRCD.stepTESTOFF;
                  Thread1ST_RCD_t0 = Environment.TickCount;
              }
              else if ((Environment.TickCount - Thread1ST_RCD_t0) > 30000)
              {
                  // Any other "RCT" reply keeps polling until more than 30000 ms have passed since
                  // the module was enabled, and then ends as MVAL_OpenRCD.
                  dumpWriteThread1ST("Thread1ST_Measure_RCD_ta RCD err MVAL_OpenRCD");
                  Thread1ST_RCD_STOP();
                  Thread1ST_mResultRCD = new MeasurementResult(MeasurementValueState.MVAL_OpenRCD);
              }
          }
          else if (Thread1ST_RCD_Step == stepRCD.stepTESTOFF)
          {
            // Interim state for every call in this step, which each resends the test command until
            // a valid time arrives or 5000 ms have passed.
            Thread1ST_mResultRCD = new MeasurementResult(MeasurementValueState.MVAL_RCDWaitForTrigger);

            // Test current as two bytes, low byte first, and only the low 16 bits are sent, e.g.
            // 30 mA gives {0x1E, 0x00} and 300 mA gives {0x2C, 0x01}.
            byte[] par = new byte[]{ (byte)(current_mA & 0xFF),(byte)((current_mA >> 8) & 0xFF) };

               ret = DoDevCmd(isDC?"DCT":"ACT",par, ref buffer, buffer.Length);
               if (ret < 0)
               {
                   dumpWriteThread1ST("Thread1ST_Measure_RCD_ta RCD err");
                   Thread1ST_RCD_STOP();
                   Thread1ST_mResultRCD = new MeasurementResult(MeasurementValueState.MVAL_ErrModuleRCD);
               }
               else
               {
                   // Stays -1, meaning no usable time, unless the reply is exactly two bytes and
                   // not flagged.
                   int tRCD = -1;
                   if (ret == 2)
                   {
                       // DecodeShort reads the 16-bit value at offset 0 of the reply.
                       tRCD = DecodeShort(buffer, 0);
                       /*Overflow und Unterlauf prüfen (siehe Protokoll-Spezifikation, Kapitel Fehler-Spezifikation Unified 
                           Functional
                           Tester Protocol*/
                       if ((tRCD & 0x3F00) == 0x3F00)
                       {
                           // Any value with all six bits of 0x3F00 set, e.g. 0x3F12, is treated
                           // like no reply, so polling goes on.
                           tRCD = -1;
                       }
                       dumpWriteThread1ST("Thread1ST_Measure_RCD_ta RCD tRCD=" + tRCD);
                   }
                   if (tRCD >= 0)
                   {
                       // A valid time ends the sequence before decoding, so stepSTOP is set even
                       // if decoding yields a non-OK state.
                       Thread1ST_RCD_STOP();
                       int inx;
                       /*die Auswertung wird auf die gesamte Funktion angewendet (MFUN_RCD_t), fürs spätere Daten-Log 
                      sollen ja alle Statusinformationen auch enthalten sein */
                       inx = getInxMyFunCmdStr(MeasurementFunction.MFUN_RCD_t);

                       // Decodes straight into the shared field, replacing the
                       // MVAL_RCDWaitForTrigger result set at the top of this step.
                       DecodeMeasurement(buffer, ret, inx, 
                           ref Thread1ST_mResultRCD, false);

                       dumpWriteThread1ST("Thread1ST_Measure_RCD_ta result" + dumpMakeResultStr(Thread1ST_mResultRCD));

                   }
                   else if ((Environment.TickCount - Thread1ST_RCD_t0) > 5000)
                   {
                       // No valid time within 5000 ms of the switch check ends the test as
                       // MVAL_AboveMaximum.
                       dumpWriteThread1ST("Thread1ST_Measure_RCD_ta RCD err MVAL_AboveMaximum");

                       Thread1ST_RCD_STOP();
                       Thread1ST_mResultRCD = new MeasurementResult(MeasurementValueState.MVAL_AboveMaximum);
                   }
               }
          }

          // Published on every call, whether it holds an interim wait state, an error or the final
          // value.
          setThread1ST_mResult( Thread1ST_mResultRCD);
      }


      /// <summary>
      /// Same three-step sequence and timeouts as the trip-time test, but it sends "DCR" or "ACR"
      /// and decodes the reply with the MFUN_RCD_I table entry.
      /// </summary>
      private void Thread1ST_Measure_RCD_Ia(int current_mA, bool isDC)
      {
          byte[] buffer = new byte[100];
          int ret = 0;

          dumpWriteThread1ST("Thread1ST_Measure_RCD_Ia mA=" + current_mA + " isDC=" + isDC
              + " RCD-step=" + Thread1ST_RCD_Step);

          if(Thread1ST_RCD_Step==stepRCD.stepSTART)
          {
            ret = DoDevCmd("RCD", ref buffer, buffer.Length);
            if (ret < 0)
            {
                dumpWriteThread1ST("Thread1ST_Measure_RCD_Ia RCD err");
                Thread1ST_RCD_STOP();
                Thread1ST_mResultRCD = new MeasurementResult(MeasurementValueState.MVAL_ErrModuleRCD);
            }
            else
            {
                dumpWriteThread1ST("Thread1ST_Measure_RCD_Ia RCD -> stepTESTON");
                Thread1ST_RCD_Step = stepRCD.stepTESTON;
                Thread1ST_RCD_t0 = Environment.TickCount; 
            }
          }
          else if (Thread1ST_RCD_Step == stepRCD.stepTESTON)
          {
            Thread1ST_mResultRCD = new MeasurementResult(MeasurementValueState.MVAL_RCDWaitForSwitch);

              ret = DoDevCmd("RCT", ref buffer, buffer.Length);
              if (ret < 0)
              {
                  dumpWriteThread1ST("Thread1ST_Measure_RCD_Ia RCD err");
                  Thread1ST_RCD_STOP();
                  Thread1ST_mResultRCD = new MeasurementResult(MeasurementValueState.MVAL_ErrModuleRCD);
              }
              else if ((ret==2) && (buffer[0] == 1) && (buffer[1] == 1))
              {
                  dumpWriteThread1ST("Thread1ST_Measure_RCD_Ia RCD -> stepTESTOFF");
                  Thread1ST_RCD_Step = stepRCD.stepTESTOFF;
                  Thread1ST_RCD_t0 = Environment.TickCount;
              }
              else if ((Environment.TickCount - Thread1ST_RCD_t0) > 30000)
              {
                  dumpWriteThread1ST("Thread1ST_Measure_RCD_Ia RCD err MVAL_OpenRCD");
                  Thread1ST_RCD_STOP();
                  Thread1ST_mResultRCD = new MeasurementResult(MeasurementValueState.MVAL_OpenRCD);
              }
          }
          else if (Thread1ST_RCD_Step == stepRCD.stepTESTOFF)
          {
            Thread1ST_mResultRCD = new MeasurementResult(MeasurementValueState.MVAL_RCDWaitForTrigger);

            byte[] par = new byte[]{ (byte)(current_mA & 0xFF),(byte)((current_mA >> 8) & 0xFF) };


               // The current bytes in par use the same low-byte-first layout as in the trip-time
               // test.
               ret = DoDevCmd(isDC?"DCR":"ACR",par,ref buffer, buffer.Length);
               if (ret < 0)
               {
                   dumpWriteThread1ST("Thread1ST_Measure_RCD_Ia RCD err");
                   Thread1ST_RCD_STOP();
                   Thread1ST_mResultRCD = new MeasurementResult(MeasurementValueState.MVAL_ErrModuleRCD);
               }
               else
               {
                   int tRCD = -1;
                   if (ret == 2)
                   {
                       tRCD = DecodeShort(buffer, 0);
                       /*Overflow und Unterlauf prüfen (siehe Protokoll-Spezifikation, Kapitel Fehler-Spezifikation Unified 
                           Functional
                           Tester Protocol*/
                       if ((tRCD & 0x3F00) == 0x3F00)
                       {
                           tRCD = -1;
                       }
                       dumpWriteThread1ST("Thread1ST_Measure_RCD_Ia RCD tRCD=" + tRCD);
                   }
                   if (tRCD >= 0)
                   {
                       Thread1ST_RCD_STOP();

                       int inx;
                       /*die Auswertung wird auf die gesamte Funktion angewendet (MFUN_RCD_I), fürs spätere Daten-Log 
                      sollen ja alle Statusinformationen auch enthalten sein */
                       inx = getInxMyFunCmdStr(MeasurementFunction.MFUN_RCD_I);

                       // The two-byte value is decoded as a current through the MFUN_RCD_I entry
                       // and not as a time.
                       DecodeMeasurement(buffer, ret, inx, 
                           ref Thread1ST_mResultRCD, false);

                       dumpWriteThread1ST("Thread1ST_Measure_RCD_Ia result" + dumpMakeResultStr(Thread1ST_mResultRCD));

                   }
                   else if ((Environment.TickCount - Thread1ST_RCD_t0) > 5000)
                   {
                       dumpWriteThread1ST("Thread1ST_Measure_RCD_Ia RCD err MVAL_AboveMaximum");

                       Thread1ST_RCD_STOP();
                       Thread1ST_mResultRCD = new MeasurementResult(MeasurementValueState.MVAL_AboveMaximum);
                   }
               }
          }

          setThread1ST_mResult( Thread1ST_mResultRCD);
      }
      

      /// <summary>
      /// Turns the shared RCD result into a pass/fail result: state MVAL_OK, empty unit, momentary
      /// value 1 with "OK" or 0 with "F", and fresh min and max values. It changes the existing
      /// object in place, so Thread1ST_mResultRCD must not be null when this is called.
      /// </summary>
      private void setThread1ST_mResultRCD(bool isOK)
      {
          Thread1ST_mResultRCD.rState = MeasurementValueState.MVAL_OK;
          Thread1ST_mResultRCD.vUnit = String.Empty;
          Thread1ST_mResultRCD.vMomentary = new MeasurementResultValue();
          Thread1ST_mResultRCD.vMomentary.vState = MeasurementValueState.MVAL_OK;
          Thread1ST_mResultRCD.vMomentary.vValue = isOK ? 1 : 0;
          Thread1ST_mResultRCD.vMomentary.vString = isOK ? "OK" : "F";

          /*min und max ignorieren wir hier mal ....*/
          Thread1ST_mResultRCD.vMin = new MeasurementResultValue();
          Thread1ST_mResultRCD.vMax = new MeasurementResultValue();
      }

      /// <summary>
      /// Trip test with four steps: enable the module, wait for the switch to be closed, send the
      /// trigger chosen by trType, and then poll until the switch opens. An open switch within the
      /// time limit passes and a timeout fails.
      /// </summary>
      private void Thread1ST_Measure_RCD_Trigger( RCD_TrigType trType)
      {
          byte[] buffer = new byte[100];
          int ret = 0;

          dumpWriteThread1ST("Thread1ST_Measure_RCD_Trigger trType=" + trType + " RCD-step=" + Thread1ST_RCD_Step);

          if (Thread1ST_RCD_Step == stepRCD.stepSTART)
          {
              ret = DoDevCmd("RCD", ref buffer, buffer.Length); 
              if (ret < 0)
              {
                  dumpWriteThread1ST("Thread1ST_Measure_RCD_Trigger RCD err");
                  Thread1ST_RCD_STOP();
                  Thread1ST_mResultRCD = new MeasurementResult(MeasurementValueState.MVAL_ErrModuleRCD);
              }
              else
              {
                  dumpWriteThread1ST("Thread1ST_Measure_RCD_Trigger RCD -> stepTESTON");
                  Thread1ST_RCD_Step = stepRCD.stepTESTON;
                  Thread1ST_RCD_t0 = Environment.TickCount;
              }
          }
          else if (Thread1ST_RCD_Step == stepRCD.stepTESTON)
          {
              Thread1ST_mResultRCD = new MeasurementResult(MeasurementValueState.MVAL_RCDWaitForSwitch);

              ret = DoDevCmd("RCT", ref buffer, buffer.Length);
              if (ret < 0)
              {
                  dumpWriteThread1ST("Thread1ST_Measure_RCD_Trigger RCD err");
                  Thread1ST_RCD_STOP();
                  Thread1ST_mResultRCD = new MeasurementResult(MeasurementValueState.MVAL_ErrModuleRCD);
              }
              else if ((ret == 2) && (buffer[0] == 1) && (buffer[1] == 1))
              {
                  dumpWriteThread1ST("Thread1ST_Measure_RCD_Trigger RCD -> stepTESTOFF");
                  // Closing the switch leads to stepBREAK here, without a restart of t0; t0 is
                  // restarted only once the trigger command has been accepted.
                  Thread1ST_RCD_Step = stepRCD.stepBREAK;
              }
              else if ((Environment.TickCount - Thread1ST_RCD_t0) > 30000)
              {
                  dumpWriteThread1ST("Thread1ST_Measure_RCD_Trigger RCD err MVAL_OpenRCD");
                  Thread1ST_RCD_STOP();
                  Thread1ST_mResultRCD = new MeasurementResult(MeasurementValueState.MVAL_OpenRCD);
              }
          }
          else if (Thread1ST_RCD_Step == stepRCD.stepBREAK)
          {
              Thread1ST_mResultRCD = new MeasurementResult(MeasurementValueState.MVAL_RCDWaitForTrigger);

              /*Der Trigger zur Auslösung des FI erfolgt in Abhängigkeit von der im Hauptprogramm des TechCards 
     * angewählten Auslöseart*/
              if (trType == RCD_TrigType.RCD_TR_SL) 
              {
                  // Each trigger type maps to one device command; RCD_TR_Taste sends "RIS" with
                  // the IsoU_500V parameter.
                  ret = DoDevCmd("RCP", ref buffer, buffer.Length);
              }
              else if (trType == RCD_TrigType.RCD_TR_LN)
              {
                  ret = DoDevCmd("RCN", ref buffer, buffer.Length);
              }
              else if (trType == RCD_TrigType.RCD_TR_Taste)
              {
                  ret = DoDevCmd("RIS", IsoU_500V, ref buffer, buffer.Length);
              }
              else
              {
                  dumpWriteThread1ST("Thread1ST_Measure_RCD_Trigger cmd err");
                  // An unknown trigger type is handled as a device error and stops the sequence on
                  // this call.
                  ret = -1;
              }
              if (ret < 0)
              {
                  dumpWriteThread1ST("Thread1ST_Measure_RCD_Trigger RCD err");
                  Thread1ST_RCD_STOP();
                  Thread1ST_mResultRCD = new MeasurementResult(MeasurementValueState.MVAL_ErrModuleRCD);
              }
              else
              {
                  dumpWriteThread1ST("Thread1ST_Measure_RCD_Trigger RCD -> stepTESTOFF");
                  Thread1ST_RCD_Step = stepRCD.stepTESTOFF;
                  // Starts the window in which stepTESTOFF waits for the RCD to trip.
                  Thread1ST_RCD_t0 = Environment.TickCount;
              }
          }
          else if (Thread1ST_RCD_Step == stepRCD.stepTESTOFF)
          {
              /*Ansonsten wird bei einer Schalterauslösung aber auch bei ISO-Test im Kommando-Modus ausgewertet 
               * (d.h. wenn der IF-Device wieder wirklich gesteckt ist : Pin: 4=HIGH) */

              int k = 1000;/*default*/
              if (trType == RCD_TrigType.RCD_TR_Taste)
              {
                  // For RCD_TR_Taste the window is 60000 ms; for the other types it is 1000 ms.
                  k = 60000;/*bei der Prüfung ohne Taste 1min Zeit, um z.B. Ia zu testen!*/
              }
              Thread1ST_mResultRCD = new MeasurementResult(MeasurementValueState.MVAL_RCDWaitForTrigger);

              ret = DoDevCmd("RCT", ref buffer, buffer.Length);
              if (ret < 0)
              {
                  dumpWriteThread1ST("Thread1ST_Measure_RCD_Trigger RCD err");
                  Thread1ST_RCD_STOP();
                  Thread1ST_mResultRCD = new MeasurementResult(MeasurementValueState.MVAL_ErrModuleRCD);
              }
              else if ((ret == 2) && (buffer[0] == 0) && (buffer[1] == 0))
              {
                  // A reply of 0,0 to "RCT", after it read 1,1 while the switch was closed, is
                  // taken as the RCD having tripped, so the test passes.
                  Thread1ST_RCD_STOP();
                  /*RCD fired*/
                  setThread1ST_mResultRCD( true);

                  dumpWriteThread1ST("Thread1ST_Measure_RCD_Trigger result" + dumpMakeResultStr(Thread1ST_mResultRCD));

              }
              else if ((Environment.TickCount - Thread1ST_RCD_t0) > k)
              {
                  Thread1ST_RCD_STOP();
                  // No trip within k ms since the trigger gives a fail result with value 0 and
                  // "F".
                  setThread1ST_mResultRCD(false);
              }
          }

          setThread1ST_mResult( Thread1ST_mResultRCD);
      }

      /// <summary>
      /// Insulation test combined with an RCD trip: it enables the module, waits for the switch to
      /// close, triggers with "RCN", waits up to 1000 ms for the trip, and then in stepMES1
      /// measures insulation resistance at IsoU_500V. The result is pass only if the value is above
      /// 1.0.
      /// </summary>
      private void Thread1ST_Measure_RCD_RISO()
      {
          byte[] buffer = new byte[100];

          int ret = 0;

          dumpWriteThread1ST("Thread1ST_Measure_RCD_RISO  RCD-step=" + Thread1ST_RCD_Step);

          if (Thread1ST_RCD_Step == stepRCD.stepSTART)
          {
              /*Der Testspannungswechsel auf 500V erfolgt über Tasterauslösung*/
              ret = DoDevCmd("RCD", ref buffer, buffer.Length);
              // A failed enable stops the sequence, and the module error is published at the end
              // of the call.
              if (ret < 0)
              {
                  dumpWriteThread1ST("Thread1ST_Measure_RCD_RISO RCD err");
                  Thread1ST_RCD_STOP();
                  Thread1ST_mResultRCD = new MeasurementResult(MeasurementValueState.MVAL_ErrModuleRCD);
              }
              else
              {
                  dumpWriteThread1ST("Thread1ST_Measure_RCD_RISO RCD -> stepTESTON");
                  Thread1ST_RCD_Step = stepRCD.stepTESTON;
                  Thread1ST_RCD_t0 = Environment.TickCount;
              }
          }
          else if (Thread1ST_RCD_Step == stepRCD.stepTESTON)
          {
              Thread1ST_mResultRCD = new MeasurementResult(MeasurementValueState.MVAL_RCDWaitForSwitch);

              /*RISO-Tester wird als Schalter benutzt*/
              ret = DoDevCmd("RCT", ref buffer, buffer.Length);
              if (ret < 0)
              {
                  dumpWriteThread1ST("Thread1ST_Measure_RCD_RISO RCD err");
                  Thread1ST_RCD_STOP();
                  Thread1ST_mResultRCD = new MeasurementResult(MeasurementValueState.MVAL_ErrModuleRCD);
              }
              else if ((ret == 2) && (buffer[0] == 1) && (buffer[1] == 1))
              {
                  dumpWriteThread1ST("Thread1ST_Measure_RCD_RISO RCD -> stepTESTOFF");
                  // Goes to stepBREAK without restarting t0, in the same way as the trip test.
                  Thread1ST_RCD_Step = stepRCD.stepBREAK;
              }
              else if ((Environment.TickCount - Thread1ST_RCD_t0) > 30000)
              {
                  dumpWriteThread1ST("Thread1ST_Measure_RCD_RISO RCD err MVAL_OpenRCD");
                  Thread1ST_RCD_STOP();
                  Thread1ST_mResultRCD = new MeasurementResult(MeasurementValueState.MVAL_OpenRCD);
              }
          }
          else if (Thread1ST_RCD_Step == stepRCD.stepBREAK)
          {
              Thread1ST_mResultRCD = new MeasurementResult(MeasurementValueState.MVAL_RCDWaitForTrigger);
              // The trigger here is always "RCN", whatever trigger type the caller chose in the
              // other methods.
              ret = DoDevCmd("RCN", ref buffer, buffer.Length);
              if (ret < 0)
              {
                  dumpWriteThread1ST("Thread1ST_Measure_RCD_RISO RCD err");
                  Thread1ST_RCD_STOP();
                  Thread1ST_mResultRCD = new MeasurementResult(MeasurementValueState.MVAL_ErrModuleRCD);
              }
              else
              {
                  dumpWriteThread1ST("Thread1ST_Measure_RCD_RISO RCD -> stepTESTOFF");
                  Thread1ST_RCD_Step = stepRCD.stepTESTOFF;
                  Thread1ST_RCD_t0 = Environment.TickCount;
              }
          }
          else if (Thread1ST_RCD_Step == stepRCD.stepTESTOFF)
          {
              Thread1ST_mResultRCD = new MeasurementResult(MeasurementValueState.MVAL_RCDWaitForTrigger);
              ret = DoDevCmd("RCT", ref buffer, buffer.Length);
              if (ret < 0)
              {
                  dumpWriteThread1ST("Thread1ST_Measure_RCD_RISO RCD err");
                  Thread1ST_RCD_STOP();
                  Thread1ST_mResultRCD = new MeasurementResult(MeasurementValueState.MVAL_ErrModuleRCD);
              }
              else if ((ret == 2) && (buffer[0] == 0) && (buffer[1] == 0))
              {
                  // Tripping does not end the sequence: it clears the shared result and goes to
                  // the insulation measurement on the next call.
                  Thread1ST_mResultRCD = new MeasurementResult();
                  Thread1ST_RCD_Step = stepRCD.stepMES1;

              }
              else if ((Environment.TickCount - Thread1ST_RCD_t0) > 1000)
              {
                  // No trip within 1000 ms ends the test as fail, and the insulation step is not
                  // reached.
                  Thread1ST_RCD_STOP();
                  setThread1ST_mResultRCD (false);
              }
          }
          else if (Thread1ST_RCD_Step == stepRCD.stepMES1)
          {
              // The command string for the insulation measurement comes from the MFUN_RIX table
              // entry, and the same index is used to decode the reply.
              int inx;
              inx = getInxMyFunCmdStr(MeasurementFunction.MFUN_RIX);
              MyFunCmdStr_STR fun_cmdStr = MyFunCmdStr[inx];

              // ret is the reply length; 0 leaves the step at stepMES1 with an empty result, so
              // the measurement is sent again on the next call.
              ret = DoDevCmd(fun_cmdStr.cmd, IsoU_500V,ref buffer, buffer.Length);
              //parUinMB = 500V scharf

              dumpWriteThread1ST("Thread1ST_Measure_RCD_RISO retLen=" + ret);

              if (ret != 0)
              {
                  // A reply is decoded into a local result, so the shared field holds only the
                  // pass/fail outcome and not the resistance value.
                  if (ret > 0)
                  {

                      /*keine RCD-Status-Infos, da wir hier alle Funktionen nutzen
                       * (RCD-FUN properties ignorieren)*/
                      Thread1ST_mResultRCD = new MeasurementResult();

                      MeasurementResult result = new MeasurementResult();
                      DecodeMeasurement(buffer, ret, inx, ref result,false);

                      dumpWriteThread1ST("Thread1ST_Measure_RCD_RISO val-result" + dumpMakeResultStr(result));

                      if (result.rState == MeasurementValueState.MVAL_OK)/*min 1MOhm ist OK*/
                      {
                          // Example: a decoded value of 1.5 gives pass with value 1 and "OK"; 1.0
                          // or less gives fail with value 0 and "F". If the decoded state is not
                          // MVAL_OK, the empty result set just before is published.
                          setThread1ST_mResultRCD ((result.vMomentary.vValue > 1.0));

                          dumpWriteThread1ST("Thread1ST_Measure_RCD_RISO OK/F-result" + dumpMakeResultStr(Thread1ST_mResultRCD));

                      }
                  }
                  else
                  {
                      // A negative reply length stops the sequence with a module error.
                      dumpWriteThread1ST("Thread1ST_Measure_RCD_RISO err device not responding");
                      Thread1ST_RCD_STOP();
                      Thread1ST_mResultRCD = new MeasurementResult(MeasurementValueState.MVAL_ErrModuleRCD);
                  }
              }
          }
          // Published after each step, as in the other RCD methods.
          setThread1ST_mResult( Thread1ST_mResultRCD);
      }
  }
   //!IxraDorClass

 }/*net namespace*/
