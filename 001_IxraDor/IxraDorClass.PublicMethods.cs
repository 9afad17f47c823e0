/*
 * Public entry points of a partial class that drives a measuring device over either a serial port
 * or an FTDI device: they open and close the link, identify the device, reload its firmware, query
 * its status and run measurements. Most public methods follow one pattern. They log entry, clear
 * LastErrStr and take a reentry guard with CallLockCheck(true). They return early in reload mode
 * or when a differential-current error is pending. Around device traffic they pause the background
 * 1ST thread with pauseThread1ST, then release the guard and log the result. Failures come back as
 * null, false or a MeasurementValueState, with the message left in LastErrStr for GetLastErrStr.
 * Closing goes through CloseCommunicationFun, which stops the 1ST thread first, and
 * _InitializeCommunication closes any open link before it reopens one.
 */
using System;
using System.IO;
using System.IO.Ports;
using System.Threading;
using System.Windows.Forms;

namespace IxraDor
{
    public partial class IxraDorClass
    {
        /// <summary>
        /// Finalizer: routes object collection through CloseLib, so the link is closed and the
        /// buffered dump is flushed even when the caller never called CloseLib.
        /// </summary>
        ~IxraDorClass()
        {
            dumpWrite(">>> ~IxraDorClass()");
            CloseLib();
            dumpWrite("<<< ~IxraDorClass()");
        }

        /// <summary>
        /// Closes communication and ignores any failure, then stops dump buffering under DumpLocker
        /// and flushes it. The exit log line is written after buffering stops and before the final
        /// flush.
        /// </summary>
        public void CloseLib()
        {
            dumpWrite(">>> CloseLib()");
            // The exception is swallowed so that the dump shutdown below still runs when closing
            // the ports fails.
            try
            {
                CloseCommunicationFun();
            }
            catch (System.Exception)
            {
            }
            // Taking DumpLocker keeps the buffering switch from interleaving with other code that
            // writes the dump under the same lock.
            lock (DumpLocker)
            {
                dumpStopBuffering(); // l'ultima dump 
            }
            dumpWrite("<<< CloseLib()");
            dumpFlushBuffering(); // l'ultima dump
        }

        #region ================  PUBLIC FUNCTIONS  ================

        /// <summary>
        /// Trims the path and drops one trailing backslash, then resolves it against
        /// ApplicationPath with GetSpecPath. If that directory exists it becomes
        /// ApplicationDataPath, followed by dump and firmware-update initialization in that order.
        /// Returns false at the first step that fails. A null argument throws at Trim.
        /// </summary>
        public bool SetDataPath(string iniPath)
        {
            // Only one trailing backslash is removed, and a lone "\" (length 1) is left alone. For
            // example, " C:\Data\ " becomes "C:\Data" and "C:\" becomes "C:".
            iniPath = iniPath.Trim();
            if (iniPath.Length > 1 && iniPath[iniPath.Length - 1] == '\\')
            {
                iniPath = iniPath.Substring(0, iniPath.Length - 1);
                iniPath = iniPath.Trim();
            }

            // A blank or whitespace-only input fails here without changing any state.
            if (iniPath == "")
            {
                return false;
            }

            iniPath = GetSpecPath(this.ApplicationPath, iniPath);
            if (!System.IO.Directory.Exists(iniPath))
            {
                return false;
            }

            // Stored before the two initializers run, so it stays set even if InitializeDump or
            // InitUpdateFirmware then fails.
            this.ApplicationDataPath = iniPath;

            if (!InitializeDump())
            {
                return false;
            }

            if (!InitUpdateFirmware())
            {
                return false;
            }
            
            return true;
        }


        /// <summary>
        /// True when either transport reports open. It sends nothing to the device and does not
        /// look at communicationInitialized.
        /// </summary>
        public bool IsDeviceConnected()
        {
            return (this.serialPort1.IsOpen || this.ftdiDevice1.IsOpen);
        }


        /// <summary>
        /// Port -1 only reports the cached LastDeviceIDN when a link is open, or empty when none
        /// is, without taking the guard. Otherwise, with a link already open, it re-reads the IDN
        /// from the device with the 1ST thread paused. With no link open, it opens the given port
        /// with _InitializeCommunication, keeps the returned identification and closes the link
        /// again. Null means reentry, an exception or a failed close, with details in LastErrStr.
        /// </summary>
        public string CheckDeviceVersion(Int32 portNumber)
        {
            dumpWrite(string.Format(">>> CheckDeviceVersion({0})", portNumber));
            LastErrStr = string.Empty;

            if (portNumber == -1)
            {
                if (this.serialPort1.IsOpen || this.ftdiDevice1.IsOpen)
                {
                    dumpWrite(string.Format("<<< CheckDeviceVersion1() = {0}", LastDeviceIDN));
                    return LastDeviceIDN;
                }
                else
                {
                    dumpWrite("<<< CheckDeviceVersion() = NOT CONNECTED");
                    return string.Empty;
                }
            }


            // If another public call holds the guard, this returns null without releasing a guard
            // it never took.
            if (!CallLockCheck(true))
                return null;

            // Device traffic is blocked during a firmware reload, so the cached IDN is returned
            // instead of a fresh one.
            if (updateData.inReload)
            {
                LastErrStr = "Function blocked in reload mode !";
                dumpWrite(LastErrStr);
                CallLockCheck(false);
                dumpWrite(string.Format("<<< CheckDeviceVersion2() = {0}", LastDeviceIDN));
                return LastDeviceIDN;
            }

            try
            {
                if (this.serialPort1.IsOpen || this.ftdiDevice1.IsOpen)
                {
                    // "???" stays as the result when the 1ST thread could not be paused, so the
                    // caller gets a non-null placeholder rather than a device reply.
                    string res = "???";
                    if (pauseThread1ST(true))
                    {
                        res = readDevIDN();
                        pauseThread1ST(false);
                    }

                    dumpWrite(string.Format("<<< CheckDeviceVersion3() = {0}", res));

                    CallLockCheck(false);
                    return res;
                }
            }
            catch (System.Exception e)
            {
                // The pause is released here as well, because readDevIDN may have thrown while the
                // thread was paused.
                pauseThread1ST(false);

                LastErrStr = e.Message;
                dumpWrite(LastErrStr);

                CallLockCheck(false);
                dumpWrite(string.Format("<<< CheckDeviceVersion() ERR1"));

                return null;
            }

            // Reached only when no link was open. A temporary connection is made purely to
            // identify the device.
            string res2 = string.Empty;
            try
            {
                res2 = _InitializeCommunication(portNumber);
            }
            catch (System.Exception e)
            {
                LastErrStr = e.Message;
                dumpWrite(LastErrStr);

                CallLockCheck(false);
                dumpWrite(string.Format("<<< CheckDeviceVersion() ERR2"));

                return null;
            }

            // The temporary link is closed again. If closing fails, the whole call returns null
            // even though res2 was already read.
            bool resCCF = CloseCommunicationFun();

            CallLockCheck(false);

            if (resCCF)
            {
                dumpWrite(string.Format("<<< CheckDeviceVersion4() = {0}", res2));
                return res2;
            }
            else
            {
                dumpWrite(string.Format("<<< CheckDeviceVersion() ERR CloseCommunicationFun"));
                return null;
            }
        }

        /// <summary>
        /// Ends any measurement and, when nothing is open and the upload file is a BSH one, opens a
        /// temporary USB link. It then runs _UpdateFirmware in a retry loop. A failed reload guides
        /// the user through reconnecting and reopens on updateData.infFilePort; a successful reopen
        /// repeats the upload, while cancelling disables the device for the session. Afterwards the
        /// temporary link is closed or the previous port is reopened, and the upload's LastErrStr
        /// is preserved across that step.
        /// </summary>
        public bool UpdateFirmware()
        {
            dumpWrite(">>> UpdateFirmware()");
            LastErrStr = string.Empty;

            // A busy guard makes this return true, so a true result alone does not prove that an
            // upload ran.
            if (!CallLockCheck(true))
                return true;  // nothing done

            EndMeasurementsFun();

            // Raised for the whole upload and retry sequence and cleared before the link is
            // restored at the end.
            inUpdateFirmware = true;

            bool communicationCloseRequired = false;
            if (!this.serialPort1.IsOpen && !ftdiDevice1.IsOpen)
            {
                // Only BSH upload files get a link opened here, on port 0 (USB). Otherwise, unless
                // the last device is MEB or 1ST, the open-port check in _UpdateFirmware fails with
                // "communication not initialized".
                if (iniUploadHex.Contains("BSH"))   // for now - only BSH reloader works without open port. Standard CPU needs a connection.
                {
                    _InitializeCommunication(0); // with USB cable - on no communication.
                    // Records that this call opened the link, so it is closed at the end instead
                    // of reopening usingPortNumber.
                    communicationCloseRequired = true;
                }
            }

            bool resUpdateFW = false;
            // True only for the first pass, so the "previous upload was broken" confirmation in
            // _UpdateFirmware appears at most once per call.
            bool firstReload = true;
            bool doRetry;
            bool disableDevice;
            do
            {
                doRetry = false;
                // Both flags are reset on each pass. A retry that succeeds therefore leaves
                // disableDevice false, and the device stays enabled.
                disableDevice = false;

                resUpdateFW = _UpdateFirmware(firstReload);
                firstReload = false;

                // Only failures in reload mode lead to the recovery dialog. An ordinary failure
                // leaves the loop with resUpdateFW false and the device enabled.
                if (updateData.inReload && !resUpdateFW)
                {
                    dumpWrite("_UpdateFirmware failed");

                    CloseCommunicationFun();

                    // Set in advance so that leaving the loop by user cancel, or by the break
                    // below, disables the device. Only a successful reopen avoids it, by setting
                    // doRetry.
                    disableDevice = true;

                    // If _UpdateFirmware already marked the device disabled (for example after an
                    // unreadable inf file), no reconnect instructions are offered.
                    if (updateData.deviceDisabled)
                    {
                        break;
                    }

                    string msg;
                    // curLng 0 selects the English texts; any other value selects German.
                    if (curLng == 0)
                    {
                        msg = "Device's firmware couldn't be loaded.\r\nPlease proceed carefully with following steps to reload it:\r\n\r\n";
                    }
                    else
                    {
                        msg = "Die Gerätefirmware konnte nicht übertragen werden.\r\nBitte führen Sie folgende Schritte sorgfältig durch:\r\n\r\n";
                    }

                    // infFilePort 0 is the USB case (port 0 goes to InitializeCommunicationUSB),
                    // so the cable steps are added. For a COM port only the mains step is shown.
                    if (updateData.infFilePort == 0)
                    {
                        if (curLng == 0)
                        {
                            msg += "- Disconnect the device from mains (IMPORTANT).\r\n";
                            msg += "- Disconnect the USB cable from the device.\r\n";
                        }
                        else
                        {
                            msg += "- Das Gerät vom Netz trennen (WICHTIG).\r\n";
                            msg += "- Das USB Kabel aus dem Gerät ausstecken.\r\n";
                        }

                        // BSH devices get an extra instruction to remove a gateway box and plug
                        // the USB cable directly into the device.
                        if (isLastDeviceBSH() == true)
                        {
                            if (curLng == 0)
                            {
                                msg += "- If a USB-gateway box is attached to the device then remove it.\r\n";
                                msg += "- Connect the USB cable directly to the device.\r\n";
                            }
                            else
                            {
                                msg += "- Wenn das USB Gateway angeschlossen ist, dieses entfernen.\r\n";
                                msg += "- Das USB Kabel direkt an das Gerät anstecken.\r\n";
                            }

                        }
                        else
                        {
                            if (curLng == 0)
                            {
                                msg += "- Connect the USB cable to the device.\r\n";
                            }
                            else
                            {
                                msg += "- Das USB Kabel an das Gerät anstecken.\r\n";
                            }
                        }
                    }
                    else
                    {
                        if (curLng == 0)
                        {
                            msg += "- Disconnect the device from mains.\r\n";
                        }
                        else
                        {
                            msg += "- Das Gerät vom Netz trennen.\r\n";
                        }
                    }

                    if (curLng == 0)
                        msg += "- DO NOT connect the device to mains yet and press OK";
                    else
                        msg += "- Das Gerät NOCH NICHT an das Netz anschließen, OK Schaltfläche betätigen";

                    // Repeats until the user presses Cancel or a link on infFilePort opens with a
                    // non-empty result. Each failed attempt shows an error and then the
                    // instructions again.
                    while (true)
                    {
                        if (System.Windows.Forms.MessageBox.Show(msg, ApplicationName, MessageBoxButtons.OKCancel, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button1) != System.Windows.Forms.DialogResult.OK)
                            break;

                        string res = string.Empty;
                        try
                        {
                            // Uses the port recorded in the inf file. _InitializeCommunication
                            // also forces that port itself while inReload is set.
                            res = _InitializeCommunication(updateData.infFilePort);
                        }
                        catch (System.Exception)
                        {
                            res = string.Empty;
                        }

                        // Null and empty both count as failure, and an exception from the open has
                        // already been mapped to empty above.
                        if (res != null && res != string.Empty)
                        {
                            doRetry = true;
                            break;
                        }

                        if (curLng == 0)
                        {
                            System.Windows.Forms.MessageBox.Show("Cannot communicate with the device", ApplicationName);
                        }
                        else
                        {
                            System.Windows.Forms.MessageBox.Show("Mit dem Gerät kann nicht kommuniziert werden", ApplicationName);
                        }
                    }

                    if (!doRetry)
                    {
                        dumpWrite("UpdateFirmware() retry cancelled by user");
                    }
                }

            } while(doRetry);

            // Clears reload mode and sets deviceDisabled, which makes every later
            // _InitializeCommunication return empty without opening. Then the link is closed and
            // the user is told.
            if (disableDevice)
            {
                updateData.inReload = false;

                updateData.deviceDisabled = true;

                CloseCommunicationFun();

                dumpWrite("UpdateFirmware() Device will be disabled - cant load");

                if (curLng == 0)
                {
                    System.Windows.Forms.MessageBox.Show("Opening of the device will be disabled in current session", ApplicationName, MessageBoxButtons.OK, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button1);
                }
                else
                {
                    System.Windows.Forms.MessageBox.Show("Das Gerät wird bis zum Schließen von Software nicht mehr angesprochen", ApplicationName, MessageBoxButtons.OK, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button1);
                }
            }

            inUpdateFirmware = false;

            // Closing or reopening resets LastErrStr, so the upload error is saved here and
            // restored afterwards for the caller.
            string sErrUpdate = LastErrStr; // closing and reopening the port clears it
            if (communicationCloseRequired)
            {
                CloseCommunicationFun();
            }
            else
            {
                // Reopens the port that was in use before. If the device was just disabled, this
                // returns empty without opening anything.
                _InitializeCommunication(this.usingPortNumber);
            }
            LastErrStr = sErrUpdate;

            CallLockCheck(false);
            if (resUpdateFW)
            {
                dumpWrite("<<< UpdateFirmware() OK");
            }
            else
            {
                dumpWrite(string.Format("<<< UpdateFirmware() ERR <{0}>", LastErrStr));
            }

            return resUpdateFW;
        }


        /// <summary>
        /// One upload attempt, with checks in this order. MEB and 1ST devices need no upload and
        /// succeed. An unreadable inf file disables the device, renames the file to ".err" and
        /// fails. No open link, or measuring in progress, fails. In reload mode the first pass asks
        /// the user to confirm. Then mains must be off, stringLOC is sent and updateFirmwareFun
        /// runs.
        /// </summary>
        private bool _UpdateFirmware(bool firstReload)
        {
            if (isLastDeviceMEB() || isLastDevice1ST())
            {
                dumpWrite("<<< UpdateFirmware() skipped for MEB/1ST");
                return true; // no SW upload required
            }

            dumpWrite(string.Format("_UpdateFirmware firstReload={0}", firstReload));
            LastErrStr = string.Empty;

            string msg;

            // isError is set by _InitializeCommunication when updateData.infFileCheck fails.
            if (updateData.isError)
            {
                updateData.deviceDisabled = true;
                CloseCommunicationFun();

                if (curLng == 0)
                {
                    System.Windows.Forms.MessageBox.Show("Previous firmware-upload was probably broken and the info file is incorrect and cannot be read: " + updateData.infFileName + "\r\n\r\nOpening of the device will be disabled in current session", ApplicationName);
                }
                else
                {
                    System.Windows.Forms.MessageBox.Show("Der vorige Firmware Update war wahrscheinlich inkorrekt und die Info Datei ist inkorrekt und kann nicht gelesen werden: " + updateData.infFileName + "\r\n\r\nDas Gerät wird bis zum Schließen von Software nicht mehr angesprochen", ApplicationName);
                }

                // Any older ".err" file is deleted first so that the move below does not collide
                // with it. A failed move is ignored.
                string sErrName = updateData.infFileName + ".err";
                FileSureDelete(sErrName, this);

                try
                {
                    System.IO.File.Move(updateData.infFileName, sErrName);
                }
                catch (System.Exception)
                {
                }

                return UpdateFirmwareERR("there was error reading inf file");
            }

            if (!this.serialPort1.IsOpen && !ftdiDevice1.IsOpen)
            {
                return UpdateFirmwareERR("communication not initialized.");
            }

            if (this.IsMeasuringOn)
            {
                return UpdateFirmwareERR("measuring is ON");
            }


            // Only the first pass in reload mode asks. Cancel clears reload mode and disables the
            // device for the session.
            if (updateData.inReload)
            {
                if (firstReload)
                {
                    if (curLng == 0)
                    {
                        msg = String.Format("Previous firmware-upload on {0} {1} was broken. The firmware must be reloaded to the device.", updateData.infFileDT.ToLongDateString(), updateData.infFileDT.ToShortTimeString());
                    }
                    else
                    {
                        msg = String.Format("Der vorige Firmware Update am {0} {1} wurde unterbrochen. Die Firmware muss erneut an das Gerät übertragen werden.", updateData.infFileDT.ToLongDateString(), updateData.infFileDT.ToShortTimeString());
                    }
                    if (System.Windows.Forms.MessageBox.Show(msg, ApplicationName, MessageBoxButtons.OKCancel, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button1) != System.Windows.Forms.DialogResult.OK)
                    {
                        updateData.inReload = false;
                        updateData.deviceDisabled = true;
                        CloseCommunicationFun();


                        if (curLng == 0)
                        {
                            System.Windows.Forms.MessageBox.Show("Opening of the device will be disabled in current session", ApplicationName, MessageBoxButtons.OK, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button1);
                        }
                        else
                        {
                            System.Windows.Forms.MessageBox.Show("Das Gerät wird bis zum Schließen von Software nicht mehr angesprochen", ApplicationName, MessageBoxButtons.OK, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button1);
                        }

                        return UpdateFirmwareERR("Device will be disabled - by user");
                    }
                }
            }


            System.Windows.Forms.Cursor.Current = System.Windows.Forms.Cursors.WaitCursor;

            // An exception is treated as MVAL_CommunicationError, which lets the upload go on.
            // Only a definite MVAL_OK, meaning mains is present, blocks it.
            IxraDorClass.MeasurementValueState rState = IxraDorClass.MeasurementValueState.MVAL_OK;
            try
            {
                rState = _GetMainsStatus();
            }
            catch (System.Exception e)
            {
                LastErrStr = e.Message;
                dumpWrite(LastErrStr);
                rState = IxraDorClass.MeasurementValueState.MVAL_CommunicationError;
            }

            // With mains detected the upload is refused and the user is asked to power-cycle the
            // device.
            if (rState == MeasurementValueState.MVAL_OK)
            {
                System.Windows.Forms.Cursor.Current = System.Windows.Forms.Cursors.Default;
                if (curLng == 0)
                {
                    System.Windows.Forms.MessageBox.Show("Cannot upload the firmware - mains is turned ON in the device. Please disconnect the device from mains and connect it again.", ApplicationName);
                }
                else
                {
                    System.Windows.Forms.MessageBox.Show("Die Firmware kann nicht übertragen werden, die Netzversorgung im Gerät ist vorhanden. Bitte das Gerät vom Netz trennen und es wieder anschließen.", ApplicationName);
                }
                return UpdateFirmwareERR("mains is ON");
            }

            try
            {
                // stringLOC is sent before the upload, and any failure to send it is ignored.
                DoDevCmd(stringLOC);
            }
            catch (System.Exception)
            {
            }

            System.Windows.Forms.Cursor.Current = System.Windows.Forms.Cursors.Default;

            // 0 means the upload finished. A positive value means the device must first answer
            // again. Any negative value falls through to false.
            int resupdf = updateFirmwareFun(firstReload);
            if (resupdf == 0)
            {
                return true;
            }

            if (resupdf > 0)
            {
                // wait update delay
                int updDelay = 6000;
                // Polls readDevIDN roughly every 500 ms plus the read time, stopping once more
                // than 6000 ms have passed since tstart. The int subtraction gives the correct
                // elapsed time even if TickCount wraps.
                int tstart = Environment.TickCount;
                while (true)
                {
                    string res = string.Empty;
                    try
                    {
                        res = readDevIDN();
                    }
                    catch (System.Exception)
                    {
                        res = string.Empty;
                    }

                    // A non-empty reply is accepted once getPartsOfIDN also succeeds. LastErrStr
                    // is then cleared and the reply is cached as LastDeviceIDN.
                    if ((res != string.Empty) && getPartsOfIDN(LastDeviceIDN))
                    {
                        LastErrStr = string.Empty;
                        LastDeviceIDN = res;
                        return true;
                    }

                    if (Environment.TickCount - tstart > updDelay)
                    {
                        break;
                    }

                    Thread.Sleep(500);
                }
            }

            return false;
        }

        /// <summary>
        /// Prefixes and logs the reason, then returns false so that callers can return the call
        /// directly.
        /// </summary>
        private bool UpdateFirmwareERR(string sErr)
        {
            LastErrStr = "UpdateFirmware ERR - " + sErr;
            dumpWrite(LastErrStr);
            return false;
        }


        /// <summary>
        /// Funzione GetLastErrStr - ritorna l'ultimo messaggio di errore.
        /// </summary>
        /// <returns>ultimo messaggio di errore</returns>
        public string GetLastErrStr()
        {
            // Reading clears the message, so a second call returns empty until a new error is
            // recorded.
            string lesString = LastErrStr;
            LastErrStr = string.Empty;
            return lesString;
        }

        #endregion



        //=================================================  MEB1NF FUNCTIONS

        #region MEB1NF only


        private bool SendRem1ST()
        {
            // Sends stringREM up to three times and stops at the first success. Once
            // DeviceMEBsentREMon is set, no command is sent at all. Only a failure on the third
            // try (i == 2) returns false. That flag is cleared by _InitializeCommunication and by
            // communication errors in DoMeasurement.
            for (int i = 0; i < 3 && !this.DeviceMEBsentREMon; i++)
            {
                int serr;
                string resStr1 = string.Empty;
                serr = DoDevCmd(stringREM, ref resStr1);
                if (serr < 0)
                {
                    if (i >= 2)
                    {
                        string serrstr = "Err - cannot set MEB device to remote mode";
                        dumpWrite(serrstr);
                        LastErrStr = serrstr;
                        return false;
                    }
                }
                else
                {
                    DeviceMEBsentREMon = true;
                }
            }
            // The wait and purgeDev run on every successful return, including when remote mode was
            // already on and nothing was sent.
            System.Threading.Thread.Sleep(REMINTERVAL_READ_ms);
            purgeDev();
            return true;
        }

        #endregion



        //==========================  Actual MEASUREMENT FUNCTION  ==========================

        #region actual measurements public functions

        public string InitializeCommunication(Int32 portNumber)
        {
            // Takes the guard, ends any running measurement and opens through
            // _InitializeCommunication. Returns the identification string, empty when the device
            // is disabled, or null on reentry or an exception.
            dumpWrite(string.Format(">>> InitializeCommunication({0})", portNumber));
            LastErrStr = string.Empty;

            if (!CallLockCheck(true))
                return null;

            EndMeasurementsFun();

            try
            {
                string res = _InitializeCommunication(portNumber);

                dumpWrite(string.Format("<<< InitializeCommunication() = {0}", res));

                // For a 1ST device that answered, the source voltage is switched off with
                // stringSTP. The cached MON and POL flags are then cleared to match, followed by a
                // 500 ms wait.
                if (isLastDevice1ST() && res != string.Empty)
                {
                    // deactivate source voltage
			        DoDevCmd(stringSTP);
                    setLast1ST_MON(false);
                    setLast1ST_POL(false);
                    System.Threading.Thread.Sleep(500);
                }

                // Reset after every open that does not throw, including one that returned empty.
                wasSentSCD = false;
                CallLockCheck(false);
                return res;

            }
            catch (System.Exception e)
            {
                LastErrStr = e.Message;
                dumpWrite(LastErrStr);
                CallLockCheck(false);

                dumpWrite(string.Format("<<< InitializeCommunication() ERR"));
                return null;
            }
        }


        /// <summary>
        /// Unguarded open used by the public methods. It closes the current link first, then
        /// returns empty if the device is disabled, or a placeholder with isError set if the inf
        /// file fails its check. Otherwise it resets per-connection state and opens USB for port 0
        /// or the given COM port. In reload mode the inf file's port overrides the argument.
        /// </summary>
        private string _InitializeCommunication(Int32 portNumber)
        {
            if (serialPort1 == null || ftdiDevice1 == null)
            {
                string sErr = "Internal error 1.";
                dumpWrite("_InitializeCommunication " + sErr);
                // Both transport objects must exist, even though only one of them is opened.
                throw new System.InvalidOperationException(sErr);
            }

            CloseCommunicationFun();

            if (updateData.deviceDisabled)
            {
                dumpWrite("_InitializeCommunication Firmware reloading was disabled.");
                // Empty means "not opened", and callers such as the retry loop in UpdateFirmware
                // treat it as failure.
                return string.Empty; // charging was cancelled - unsafe operation
            }

            if (!updateData.infFileCheck())
            {
                updateData.isError = true; // reupload will be required
                dumpWrite("_InitializeCommunication cannot use reloading inf file.");
                // Returns a non-empty placeholder without opening anything, so callers that test
                // for non-empty carry on. With isError set, the next _UpdateFirmware disables the
                // device and renames the inf file.
                return "S1N reload emul";
            }

            if (updateData.inReload)
            {
                portNumber = updateData.infFilePort;
            }

            // Per-connection flags are cleared so that remote mode and the probe-button state
            // start fresh on the new link.
            this.DeviceMEBsentREMon = false;
            maxProbeButtonDepressTime = 0;	// needed for PASW 6
            BTN_disabled = false;

            if (portNumber == 0)
            {
                return InitializeCommunicationUSB(false);
            }
            else
            {
                return InitializeCommunicationCOM(portNumber);
            }
        }

        /// <summary>
        /// Guarded public wrapper around CloseCommunicationFun. Returns false on reentry or when
        /// closing throws.
        /// </summary>
        public bool CloseCommunication()
        {
            dumpWrite(">>> CloseCommunication()");
            LastErrStr = string.Empty;

            if (!CallLockCheck(true))
                return false;

            bool res = CloseCommunicationFun();

            CallLockCheck(false);

            dumpWrite(string.Format("<<< CloseCommunication() = {0}", res));
            return res;
        }

        /// <summary>
        /// Stops the 1ST thread before touching the ports. It clears LastErrStr on entry, which is
        /// why UpdateFirmware saves its error around closing. An exception from closing is logged
        /// and turned into false.
        /// </summary>
        private bool CloseCommunicationFun()
        {
            dumpWriteThread1ST("CloseCommunicationFun start");

            StopThread1ST();

            LastErrStr = string.Empty;
            try
            {
                _CloseCommunication();
                return true;
            }
            catch (System.Exception e)
            {
                LastErrStr = e.Message;
                dumpWrite(LastErrStr);

                return false;
            }
        }

        /// <summary>
        /// Ends measurements and runs CheckNST. Then it discards both serial buffers, closes the
        /// serial port, closes the FTDI device, and resets the per-connection state. Exceptions
        /// propagate to CloseCommunicationFun.
        /// </summary>
        private void _CloseCommunication()
        {
            dumpWrite("CloseCommunication -> EndMeasurementsFun");
            EndMeasurementsFun();

            CheckNST();

            // Chiusura effettiva della comunicazione
            dumpWriteThread1ST("_CloseCommunication close ports");
            if (this.serialPort1 != null)
            {
                if (this.serialPort1.IsOpen)
                {
                    this.serialPort1.DiscardInBuffer();
                    this.serialPort1.DiscardOutBuffer();
                    this.serialPort1.Close();
                }
            }
            if (this.ftdiDevice1 != null)
            {
                if (this.ftdiDevice1.IsOpen)
                {
                    this.ftdiDevice1.Close();
                }
            }

            // These resets run only when nothing above threw. After them communicationInitialized
            // is false, which makes GetTesterInfo, GetStatusLNPE and DoMeasurement refuse to work.
            full_stop_for_broken_device = false;
            lastNST_mode = -1;
            lastTime_NST_OPEN = 0;
            currentInxFunctionMEB = 0;
            LastDeviceType = S3DEV_DEVTYPE.S3DEV_NONE;
            communicationInitialized = false;
        }


        /// <summary>
        /// Funzione GetTesterInfo - ritorna info dello strumento tramite ReadDevIDN.
        /// </summary>
        /// <returns>ritorna info dello strumento, null=err</returns>
        public IxraDorClass.TesterInfo GetTesterInfo()
        {
            // Returns the IDN name, version and serial number cached when the link was opened,
            // without any device traffic. Returns null when the guard is busy or the link is not
            // initialized. Option flags are copied only for a 1ST device; otherwise
            // bOptionsPresent keeps the value TesterInfo was created with.
            dumpWrite(">>> GetTesterInfo()");
            LastErrStr = string.Empty;

            if (!CallLockCheck(true))
                return null;

            if (!communicationInitialized)
            {
                string sErr = "GetTesterInfo Err - communication not initialized";
                LastErrStr = sErr;
                dumpWrite("<<< " + sErr);
                CallLockCheck(false);
                return null;
            }

            IxraDorClass.TesterInfo res = new IxraDorClass.TesterInfo();

            res.sName = this.sDevIDNname;
            res.sVer = this.sDevIDNver;
            res.sSN = this.sDevIDNsn;

            if (isLastDevice1ST())
            {
                res.bOptionsPresent = true;

                res.bOption_RCD = this.last1STopt_RCD;
                res.bOption_VDE544 = this.last1STopt_VDE544;
                res.bOption_EN62353 = this.last1STopt_EN62353;
                res.bOption_ACImpedanz = this.last1STopt_ACImpedanz;
                res.bOption_Standby = this.last1STopt_Standby;

                res.bOption_RCD500 = this.last1STopt_RCD500;
                res.bOption_Taste = this.last1STopt_Taste;
                res.bOption_Schutz10A = this.last1STopt_Schutz10A;

                res.bOption_Bluetooth = this.last1STopt_Bluetooth;
                res.bOption_Uiso1500V = this.last1STopt_Uiso1500V;

                res.bOption_Clamp = this.last1STopt_Clamp;
            }

            // Builds the exit log line, appending each option flag only when options are present.
            string sres = "<<< GetTesterInfo: <" + res.sName + "> <" + res.sVer + "> <" + res.sSN + "> Opt=" + res.bOptionsPresent;
            if (res.bOptionsPresent)
            {
                sres += " RCD=" + res.bOption_RCD;
                sres += " VDE544=" + res.bOption_VDE544;
                sres += " EN62353=" + res.bOption_EN62353;
                sres += " ACImpedanz=" + res.bOption_ACImpedanz;
                sres += " Standby=" + res.bOption_Standby;

                sres += " RCD500=" + res.bOption_RCD500;
                sres += " Taste=" + res.bOption_Taste;
                sres += " Schutz10A=" + res.bOption_Schutz10A;

                sres += " Bluetooth=" + res.bOption_Bluetooth;
                sres += " Uiso1500V=" + res.bOption_Uiso1500V;

                sres += " Clamp=" + res.bOption_Clamp;
            }

            dumpWrite(sres);

            CallLockCheck(false);
            return res;
        }

        
        /// <summary>
        /// Funzione GetDeviceStatus - verifica che il device sia in stato pronto per i pollRESPONSE.
        /// </summary>
        /// <returns>ritorna DeviceStatus</returns>
        public IxraDorClass.MeasurementValueState GetDeviceStatus()
        {
            // In reload mode returns MVAL_OK without traffic. A pending WasErrDST is reported once
            // as MVAL_IDiffError. Otherwise StopMemFunction runs and _GetDeviceStatus(true) is
            // queried with the 1ST thread paused. Returns MVAL_FunctionReentry when the guard is
            // busy.
            dumpWrite(">>> GetDeviceStatus()");
            LastErrStr = string.Empty;

            if (!CallLockCheck(true))
                return MeasurementValueState.MVAL_FunctionReentry;

            if (updateData.inReload)
            {
                LastErrStr = "Function blocked in reload mode !";
                dumpWrite(LastErrStr);
                CallLockCheck(false);
                return IxraDorClass.MeasurementValueState.MVAL_OK;
            }

            // A differential-current error recorded earlier is handed to the next status or
            // measurement call, then cleared so that it is reported only once.
            if (WasErrDST)
            {
                WasErrDST = false;
                CallLockCheck(false);
                dumpWrite("recall last MVAL_IDiffError");
                return IxraDorClass.MeasurementValueState.MVAL_IDiffError;
            }

            StopMemFunction(null, MeasurementValueState.MVAL_NoValue);

            // This default is kept when pauseThread1ST(true) fails, so a failed pause reads as a
            // communication error.
            IxraDorClass.MeasurementValueState res = IxraDorClass.MeasurementValueState.MVAL_CommunicationError;
            try
            {
                if (pauseThread1ST(true))
                {
                    res = _GetDeviceStatus(true);
                }
            }
            catch (System.Exception e)
            {
                LastErrStr = e.Message;
                dumpWrite(LastErrStr);
                res = IxraDorClass.MeasurementValueState.MVAL_CommunicationError;
            }
            // Released unconditionally, including after an exception or a pause that did not
            // succeed.
            pauseThread1ST(false);

            CallLockCheck(false);

            dumpWrite(string.Format("<<< GetDeviceStatus() = {0}", res));
            // Cleared on exit whatever the result, so no differential-current flag outlives this
            // call.
            WasErrDST = false;
            return res;
        }


        /// <summary>
        /// Funzione GetMainsStatus - ritorna stato di rilevazione tensione di rete.
        /// </summary>
        /// <returns>ritorna DeviceStatus</returns>
        public IxraDorClass.MeasurementValueState GetMainsStatus()
        {
            // Same flow as GetDeviceStatus but queries _GetMainsStatus. In reload mode it reports
            // MVAL_TestDevNotConnected instead of MVAL_OK.
            dumpWrite(">>> GetMainsStatus()");
            LastErrStr = string.Empty;

            if (!CallLockCheck(true))
                return MeasurementValueState.MVAL_FunctionReentry;

            if (updateData.inReload)
            {
                LastErrStr = "Function blocked in reload mode !";
                dumpWrite(LastErrStr);
                CallLockCheck(false);
                return IxraDorClass.MeasurementValueState.MVAL_TestDevNotConnected;
            }

            if (WasErrDST)
            {
                WasErrDST = false;
                CallLockCheck(false);
                dumpWrite("recall last MVAL_IDiffError");
                return IxraDorClass.MeasurementValueState.MVAL_IDiffError;
            }

            StopMemFunction(null, MeasurementValueState.MVAL_NoValue);

            IxraDorClass.MeasurementValueState res = IxraDorClass.MeasurementValueState.MVAL_CommunicationError;
            try
            {
                if (pauseThread1ST(true))
                {
                    res = _GetMainsStatus();
                }
            }
            catch (System.Exception e)
            {
                LastErrStr = e.Message;
                dumpWrite(LastErrStr);
                res = IxraDorClass.MeasurementValueState.MVAL_CommunicationError;
            }
            pauseThread1ST(false);

            CallLockCheck(false);

            dumpWrite(string.Format("<<< GetMainsStatus() = {0}", res));
            WasErrDST = false;
            return res;
        }


        /// <summary>
        /// Funzione GetMainsLoad - ritorna stato di rilevazione sovraccarico rete: res: stato - DST_ATL_OK/DST_Overload/...
        /// </summary>
        /// <returns>ritorna DeviceStatus</returns>
        public IxraDorClass.MeasurementValueState GetMainsLoad()
        {
            // Same flow as GetDeviceStatus but queries _GetDeviceStatus(false). In reload mode it
            // returns MVAL_OK.
            dumpWrite(">>> GetMainsLoad()");
            LastErrStr = string.Empty;

            if (!CallLockCheck(true))
                return MeasurementValueState.MVAL_FunctionReentry;

            if (updateData.inReload)
            {
                LastErrStr = "Function blocked in reload mode !";
                dumpWrite(LastErrStr);
                CallLockCheck(false);
                return IxraDorClass.MeasurementValueState.MVAL_OK;
            }

            if (WasErrDST)
            {
                WasErrDST = false;
                CallLockCheck(false);
                dumpWrite("recall last MVAL_IDiffError");
                return IxraDorClass.MeasurementValueState.MVAL_IDiffError;
            }

            StopMemFunction(null, MeasurementValueState.MVAL_NoValue);

            IxraDorClass.MeasurementValueState res = IxraDorClass.MeasurementValueState.MVAL_CommunicationError;
            try
            {
                if (pauseThread1ST(true))
                {
                    res = _GetDeviceStatus(false);
                }
            }
            catch (System.Exception e)
            {
                LastErrStr = e.Message;
                dumpWrite(LastErrStr);
                res = IxraDorClass.MeasurementValueState.MVAL_CommunicationError;
            }
            pauseThread1ST(false);

            WasErrDST = false;
            CallLockCheck(false);

            dumpWrite(string.Format("<<< GetMainsLoad() = {0}", res));
            return res;
        }

        //////////////////////////////////////////////////
        /// <summary>
        /// Funzione GetStatusLNPE - ritorna lo stato della tensione tra N e PE.
        /// </summary>
        /// <returns>Ritorna MVAL_OK, altrimenti se l'impedenza e' alta "DST_LNPE_HV" se e' bassa ritorna "DST_LNPE_REV"</returns>
        public IxraDorClass.MeasurementValueState GetStatusLNPE()
        {
            // Measures UNP through _DoMeasurement with duration -1 and the 1ST thread paused, then
            // sorts the momentary value into OK, reversed or high. Reentry, reload mode, a pending
            // WasErrDST and an uninitialized link return early with their own states.
            dumpWrite(">>> GetStatusLNPE()");
            LastErrStr = string.Empty;

            if (!CallLockCheck(true))
                return MeasurementValueState.MVAL_FunctionReentry;

            if (updateData.inReload)
            {
                LastErrStr = "Function blocked in reload mode !";
                dumpWrite(LastErrStr);
                CallLockCheck(false);
                return IxraDorClass.MeasurementValueState.MVAL_BlockedInUpdateReload;
            }

            if (WasErrDST)
            {
                WasErrDST = false;
                dumpWrite("recall last MVAL_IDiffError");
                CallLockCheck(false);
                return IxraDorClass.MeasurementValueState.MVAL_IDiffError;
            }

            StopMemFunction(null, MeasurementValueState.MVAL_NoValue);

            string sErr;
            if (communicationInitialized == false)
            {
                sErr = "Error - communication not initialized";
                LastErrStr = sErr;
                dumpWrite(sErr);
                CallLockCheck(false);
                return IxraDorClass.MeasurementValueState.MVAL_CommunicationError;
            }

            // Stays MVAL_CommunicationError when the thread cannot be paused, and is then returned
            // as "communication not successful".
            IxraDorClass.MeasurementResult rpar = new IxraDorClass.MeasurementResult(IxraDorClass.MeasurementValueState.MVAL_CommunicationError);
            try
            {
                if (pauseThread1ST(true))
                {
                    rpar = _DoMeasurement(MeasurementFunction.MFUN_UNP, -1);
                    pauseThread1ST(false);
                }

                WasErrDST = false;

                // The guard is released before classification, because the remaining steps only
                // look at rpar.
                CallLockCheck(false);

                if (rpar.rState == IxraDorClass.MeasurementValueState.MVAL_CommunicationError)
                {
                    sErr = "Error - communication not successful";
                    LastErrStr = sErr;
                    dumpWrite(sErr);
                    return rpar.rState;
                }

                // Any state other than OK, such as a device-side fault, is passed straight back
                // with its value in LastErrStr.
                if (rpar.rState != IxraDorClass.MeasurementValueState.MVAL_OK)
                {
                    sErr = string.Format("Error - cannon measure UNP = {0} {1}", rpar.rState, rpar.vMomentary.vString);
                    LastErrStr = sErr;
                    dumpWrite(sErr);

                    return rpar.rState;
                }

                IxraDorClass.MeasurementValueState states1;
                // Below 30 is OK. Strictly between 200 and 260 is LNPE_REV. Everything else is
                // LNPE_HV. For example, 12 gives OK, 230 gives REV, and 100, 200 or 260 give HV.
                if (rpar.vMomentary.vValue < 30)
                {
                    states1 = IxraDorClass.MeasurementValueState.MVAL_OK;
                }
                else if (rpar.vMomentary.vValue > 200 && rpar.vMomentary.vValue < 260)
                {
                    states1 = IxraDorClass.MeasurementValueState.MVAL_LNPE_REV;
                }
                else
                {
                    states1 = IxraDorClass.MeasurementValueState.MVAL_LNPE_HV;
                }

                dumpWrite(string.Format("<<< GetStatusLNPE() = {0}", states1));
                return states1;
            }
            catch (System.Exception e)
            {
                // Releases the pause, because the exception may have been thrown while the 1ST
                // thread was paused.
                pauseThread1ST(false);
                LastErrStr = e.Message;
                dumpWrite(LastErrStr);

                CallLockCheck(false);

                sErr = "Error - communication not successful";
                LastErrStr = sErr;
                dumpWrite(sErr);
                return IxraDorClass.MeasurementValueState.MVAL_CommunicationError;
            }
        }


        /// <summary>
        /// Funzione DoMeasurement - esegue la misurazione specificata da MeasurementFunction mFun.
        /// </summary>
        /// <param name="mFun">GST, NST, MEM ...etc.</param>
        /// <param name="measurementDurationSeconds">durata misurazione prima del timeout</param>
        /// <returns>ritorna il risultato della misurazione o null</returns>
        public IxraDorClass.MeasurementResult DoMeasurement(IxraDorClass.MeasurementFunction mFun, Int32 measurementDurationSeconds)
        {
            // Early exits in order: reentry, reload mode, a pending WasErrDST and WasCmdErr1ST
            // return a result carrying that state, while an uninitialized link returns null.
            // Otherwise StopMemFunction runs and _DoMeasurement is returned, except that a
            // communication error or exception yields null with LastErrStr set.
            dumpWrite(string.Format(">>> DoMeasurement(mFun={0}, Duration={1})", mFun, measurementDurationSeconds));
            LastErrStr = string.Empty;

            IxraDorClass.MeasurementValueState nerr;
            if (!CallLockCheck(true))
            {
                nerr = MeasurementValueState.MVAL_FunctionReentry;
                dumpWrite(string.Format("<<< DoMeasurement() = {0}", nerr));
                return new IxraDorClass.MeasurementResult(nerr);
            }

            if (updateData.inReload)
            {
                LastErrStr = "Function blocked in reload mode !";
                dumpWrite(LastErrStr);
                nerr = MeasurementValueState.MVAL_BlockedInUpdateReload;
                dumpWrite(string.Format("<<< DoMeasurement() = {0}", nerr));
                CallLockCheck(false);
                return new IxraDorClass.MeasurementResult(nerr);
            }


            if (WasErrDST)
            {
                WasErrDST = false;
                dumpWrite("recall last MVAL_IDiffError");

                LastErrStr = "Differential current too high!";
                nerr = IxraDorClass.MeasurementValueState.MVAL_IDiffError;
                dumpWrite(string.Format("<<< DoMeasurement() = {0}", nerr));
                CallLockCheck(false);
                return new IxraDorClass.MeasurementResult(nerr);
            }

            // WasCmdErr1ST 1 gives MVAL_DeviceCommandError1 and is advanced to 2. Any other
            // positive value gives MVAL_DeviceCommandError8 and is kept. So the first call reports
            // Error1, and each later call reports Error8 until the value is reset elsewhere.
            if (WasCmdErr1ST > 0)
            {
                dumpWrite("err after WasCmdErr1ST=" + WasCmdErr1ST);
                LastErrStr = "Cannot measure, device reports an error!";
                nerr = (WasCmdErr1ST == 1) ? MeasurementValueState.MVAL_DeviceCommandError1 : MeasurementValueState.MVAL_DeviceCommandError8;
                if (WasCmdErr1ST == 1) WasCmdErr1ST = 2;
                dumpWrite(string.Format("<<< DoMeasurement() = {0}", nerr));
                CallLockCheck(false);
                return new IxraDorClass.MeasurementResult(nerr);
            }

            // Unlike the checks above, which return a result object carrying a state, this case
            // returns null.
            if (communicationInitialized == false)
            {
                string sErr = "Error - communication not initialized";
                LastErrStr = sErr;
                dumpWrite(string.Format("<<< DoMeasurement() = null, {0}", sErr));
                CallLockCheck(false);
                return null;
            }

            StopMemFunction(null, MeasurementValueState.MVAL_NoValue);

            IxraDorClass.MeasurementResult result;
            try
            {
                result = _DoMeasurement(mFun, measurementDurationSeconds);

                // Cleared after a completed measurement, so a differential-current flag set during
                // it is not reported to the next call.
                WasErrDST = false;

                if (result.rState == IxraDorClass.MeasurementValueState.MVAL_CommunicationError)
                {
                    // Clearing the flag makes SendRem1ST resend the remote command on the next MEB
                    // measurement, because the device may have lost remote mode.
                    this.DeviceMEBsentREMon = false;
                    string sErr = "Error - communication not successful";
                    LastErrStr = sErr;
                    dumpWrite(sErr);
                    dumpWrite(string.Format("<<< DoMeasurement() = null, {0}", sErr));
                    CallLockCheck(false);
                    return null;
                }

                dumpWrite(string.Format("<<< DoMeasurement() = {0} {1}", result.rState, result.vMomentary.vString));
                CallLockCheck(false);
                return result;
            }
            catch (System.Exception e)
            {
                // Same reset as in the communication-error branch, so an exception also forces
                // remote mode to be sent again.
                this.DeviceMEBsentREMon = false;

                LastErrStr = e.Message;
                dumpWrite(LastErrStr);

                string sErr = "Error - communication not successful";
                LastErrStr = sErr;
                dumpWrite(string.Format("<<< DoMeasurement() = null, {0}", sErr));
                CallLockCheck(false);
                return null;
            }
        }
 
        #endregion

    }
}
