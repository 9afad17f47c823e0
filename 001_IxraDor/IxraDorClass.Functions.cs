/*
 * Runs measurements and device commands for MEB-type and 1ST-type devices over DoDevCmd.
 * StartMeasurementMEB picks a function from ParamsFunctionMEB and records it in
 * currentInxFunctionMEB and lastInxFunctionMEB. For a 1ST device it hands the work to the
 * Thread1ST worker; otherwise it sends a MES start command, which GetMeasurementMEB later polls
 * and parses. GetMeasurementMEB reads the index that StartMeasurementMEB stored, so the start must
 * come first. The public entry points take CallLockCheck(true) against reentry and release it with
 * CallLockCheck(false) on each return after that. All methods share the flags WasErrDST,
 * WasCmdErr1ST and updateData.inReload, which can turn any call into an immediate error result.
 */
using System;
using System.Linq;
using System.Threading;

namespace IxraDor
{
    public partial class IxraDorClass
    {
        #region device functions command execution
        #region measurements
        /// <summary>
        /// Starts a measurement of a measuring function
        /// a thread is automaticly
        /// getting up status information of the measurement
        /// </summary>
        /// <param name="mesFun">measurement function</param>
        /// <returns>MeasurementValueState in MeasurementValueState</returns>
        private MeasurementValueState StartMeasurementMEB(MeasurementFunction mesFun)
        {
            dumpWrite( string.Format( "StartMeasurementMEB(mFun=#{0})", (int)mesFun ) );
            // LastErrStr is cleared at entry, so any text left in it after the call comes from
            // this call.
            LastErrStr = string.Empty;
            // Each early exit below sets currentInxFunctionMEB to 0, so after a refused start no
            // function counts as active. A later start of the same function is then sent to the
            // device again instead of taking the repeat shortcut.
            if( updateData.inReload )
            {
                currentInxFunctionMEB = 0;
                LastErrStr = "Function blocked in reload mode !";
                dumpWrite( LastErrStr );
                return MeasurementValueState.MVAL_BlockedInUpdateReload;
            }

            // WasErrDST is a one-shot flag. It is cleared as it is reported, so only the first
            // call after it was set returns MVAL_IDiffError, and the next call carries on
            // normally.
            if( WasErrDST ) // dirty but we dont know a better way, we need to message this
            {
                currentInxFunctionMEB = 0;
                WasErrDST = false;
                dumpWrite( "recall last MVAL_IDiffError" );
                LastErrStr = "Differential current too high!";
                return MeasurementValueState.MVAL_IDiffError;
            }

            if( !communicationInitialized )
            {
                currentInxFunctionMEB = 0;
                string s = "Error - communication not initialized";
                LastErrStr = s;
                dumpWrite( s );
                return MeasurementValueState.MVAL_CommunicationError;
            }

            // err after last measurement
            if( WasCmdErr1ST > 0 )
            {
                // WasCmdErr1ST works in two stages. A value of 1 returns MVAL_IDiffError once and
                // is moved to 2. From then on, each call returns MVAL_MeasuringError until
                // EndMeasurementsFun sets it back to 0. For example, 1 gives IDiffError, and the
                // next two calls give MeasuringError twice.
                dumpWrite( "err after WasCmdErr1ST=" + WasCmdErr1ST.ToString() );
                // dont call CallLockCheck(false) after this:
                LastErrStr = "Cannot measure, device reports an error!";
                this.CallLockCheck( false );
                int _wasErr = WasCmdErr1ST;
                if( WasCmdErr1ST == 1 ) WasCmdErr1ST = 2; // WasCmdErr1ST = 1 for display, 2 for reseted
                switch( _wasErr )
                {
                    case 1:
                        return MeasurementValueState.MVAL_IDiffError;
                    default:
                        return MeasurementValueState.MVAL_MeasuringError;
                }
            }

            // Only MEB/1ST devices may run these functions, and the 1LT variant is refused even
            // though it counts as MEB/1ST.
            if( !this.isLastDeviceMEB_1ST() || this.isLastDevice1ST_1LT() )
            {
                currentInxFunctionMEB = 0;
                string s = "StartMeasurementMEB err - no MEB device connected";
                dumpWrite( s );
                LastErrStr = s;
                return MeasurementValueState.MVAL_NotDeviceMeasurement;
            }
            // The search starts at index 1, so entry 0 is never chosen. An index of 0 in
            // currentInxFunctionMEB therefore means that no function is running.
            int fixInx = 0;
            for( fixInx = 1; fixInx < ParamsFunctionMEB.Length; fixInx++ )
                if( ParamsFunctionMEB[fixInx].idFun == mesFun )
                    break;
            // fixInx reaches ParamsFunctionMEB.Length when no entry has the requested idFun. An
            // entry can also be refused when the device is MEB and the entry is not flagged
            // forDeviceMEB.
            if( fixInx >= ParamsFunctionMEB.Length || ( isLastDeviceMEB() && !ParamsFunctionMEB[fixInx].forDeviceMEB ) )
            {
                currentInxFunctionMEB = 0;
                string s = "StartMeasurementMEB err - Invalid measurement selected";
                dumpWrite( s );
                LastErrStr = s;
                return MeasurementValueState.MVAL_NotDeviceMeasurement;
            }
            // Asking again for the function that is already running returns MVAL_OK without
            // sending anything to the device.
            if( fixInx == currentInxFunctionMEB )
            {
                dumpWrite( string.Format( "StartMeasurementMEB() = repeat {0} OK", ParamsFunctionMEB[currentInxFunctionMEB].idFun ) );
                return MeasurementValueState.MVAL_OK;
            }

            // Clearing the stored maximum makes GetProbeButtonDepressTime begin a fresh maximum
            // for the new function.
            maxProbeButtonDepressTime = 0;
            // must do LOC before, if different function
            // there is in work, important for 1ST (modification of "REM1")
            if( wasLastMeasurementMEB && lastInxFunctionMEB != fixInx )
            {
                // Only a change away from a RISO or RCD function needs the switch-off step.
                // Changing between other functions goes straight on to the start below.
                if( ParamsFunctionMEB[lastInxFunctionMEB].isRISO || ParamsFunctionMEB[lastInxFunctionMEB].isRCD )
                {
                    this.StopThread1ST(); // will be end both RISO and RCD
                    // Clearing this flag makes the check further down send REM again before the
                    // next 1ST measurement.
                    this.DeviceMEBsentREMon = false; // so we send REM1 again is necessary
                    if( this.isLastDevice1ST() )
                    {
                        // if a relay was switched on (contact is open after test start!), turn it off again
                        this.DoDevCmd( stringSTP );
                        this.setLast1ST_MON( false ); // the flag is off again (iso/rcd no longer risky)
                        this.setLast1ST_POL( false );
                    }
                    else
                        this.DoDevCmd( stringLOC );

                    // This sleep blocks the calling thread for 1.5 s after the switch-off command.
                    Thread.Sleep( 1500 ); // relay switch noise delay
                }
            }

            // A 1ST device must have REM sent before measuring. If sending it fails, the start
            // stops here with MVAL_MeasuringError.
            if( !this.DeviceMEBsentREMon && this.isLastDevice1ST() )
                if( !this.SendRem1ST() )
                    return MeasurementValueState.MVAL_MeasuringError;

            // The index is zeroed before the start is tried. It is set again only at the two
            // success points, so a failed or throwing start leaves no function marked as running.
            currentInxFunctionMEB = 0;
            dumpWrite( string.Format( "StartMeasurementMEB mesFun={0}", ParamsFunctionMEB[fixInx].idFun ) );
            // On a 1ST device no MES command is sent. The worker thread is restarted and its
            // shared state is reset, and GetMeasurementMEB later reads the result that thread
            // produces.
            if( this.isLastDevice1ST() )
            {
                // note: (1.1.7) 1ST: All tests (not RCD!) are handled here
                this.StopThread1ST();
                this.StartThread1ST();
                this.wasLastMeasurementMEB = true; // ensures parsing directly after start for some functions
                currentInxFunctionMEB = fixInx;
                lastInxFunctionMEB = currentInxFunctionMEB;
                //
                this.Thread1ST_mResult = new MeasurementResult();
                this.Thread1ST_mResultRCD = new MeasurementResult();
                this.Thread1ST_RCD_Step = stepRCD.stepINIT;
                this.Thread1ST_timePulseRpe = 0;
                this.Thread1ST_timeLastIANW = 0;
                this.Thread1ST_maxResultIANW = new MeasurementResult(); // dummy, not used here
                // Thread1ST_Measure is assigned after all the result and step fields have been
                // reset.
                this.Thread1ST_Measure = true;
                dumpWrite( "StartMeasurementMEB(1ST) = OK" );
                return MeasurementValueState.MVAL_OK;
            }
            //
            string sComm = string.Empty, stringST = string.Empty;
            try
            {
                // This pre-check runs only for MEB/1ST devices other than 1LT and TG1.
                if( this.isLastDeviceMEB_1ST() && ( !this.isLastDevice1ST_1LT() && !this.isLastDevice1ST_TG1() ) )
                {
                    byte[] rValue = new byte[2];
                    rValue[0] = 1; // isn't used for 1ST other as bug-indicator set, always MON !
                    byte[] vBuffer = new byte[1000];
                    if( this.isLastDevice1ST() )
                    {
                        int bEnd = -1;
                        if( this.pauseThread1ST( true ) )
                        {
                            bEnd = this.DoDevCmd( stringBTN, rValue, ref vBuffer, vBuffer.Length );
                            this.pauseThread1ST( false );
                        }
                        if( bEnd != 2 )
                        {
                            string r = "Error - no proper answer for command BTN";
                            this.LastErrStr = r;
                            dumpWrite( r );
                            return MeasurementValueState.MVAL_CommunicationError;
                        }
                    }
                    else
                    {
                        // The MOD answer must be exactly 3 bytes with 106 as the first byte. Any
                        // other reply ends the start with MVAL_CommunicationError before MES is
                        // sent.
                        if( this.DoDevCmd( stringMOD, rValue, ref vBuffer, vBuffer.Length ) != 3
                                || vBuffer[0] != 106 ) // 0x6A
                        {
                            string r = "Error - no proper answer for command MOD";
                            this.LastErrStr = r;
                            dumpWrite( r );
                            return MeasurementValueState.MVAL_CommunicationError;
                        }
                    }
                }
                sComm = string.Empty;
                // The function's inxMEB is appended as two digits after stringMesTimeout and
                // "MES". For example, inxMEB 5 gives a command ending in "MES05".
                stringST = string.Format( stringMesTimeout + "MES{0:D2}", ParamsFunctionMEB[fixInx].inxMEB );
                // The flag is set before the command is sent, so it is already true even if the
                // start fails below.
                this.wasLastMeasurementMEB = true; // ensures parsing directly after start for some functions
                // A return value below 1 from DoDevCmd counts as no answer.
                if( this.DoDevCmd( stringST, ref sComm ) < 1 )
                {
                    dumpWrite( "StartMeasurementMEB cannot do " + stringST );
                    return MeasurementValueState.MVAL_CommunicationError;
                }
                string s = string.Empty;
                int u = 0;
                // The leading digits of the reply are collected into s, and u stops at the first
                // non-digit. For example, "05OK" gives s = "05" and u = 2.
                for( u = 0; u < sComm.Length; u++ )
                {
                    if( sComm[u] < '0' || sComm[u] > '9' )
                        break;
                    s = s + sComm[u];
                }
                int x = 0;
                // The start succeeds only if the digits parse, equal the requested inxMEB, and are
                // followed by exactly "OK". "05OK" passes for inxMEB 5, while "05OK0", "06OK" or
                // "05" alone fail.
                if( s == string.Empty || !IntTryParse( s, out x )
                        || x != ParamsFunctionMEB[fixInx].inxMEB // note it may be i.e. OK0 at the end...
                        || u >= sComm.Length || sComm.Substring( u ) != "OK" )
                {
                    dumpWrite( "StartMeasurementMEB cannot do " + stringST );
                    return MeasurementValueState.MVAL_CommunicationError;
                }
                // Both indexes are set only after the device has confirmed the start.
                // lastInxFunctionMEB is what the next start compares against when deciding whether
                // a switch-off is needed.
                currentInxFunctionMEB = fixInx;
                lastInxFunctionMEB = currentInxFunctionMEB;
                dumpWrite( "StartMeasurementMEB() = OK" );
                return MeasurementValueState.MVAL_OK;
            }
            catch( System.Exception e )
            {
                // The exception message is logged first and then replaced by a generic text, so
                // LastErrStr shows only the generic message while the log holds both.
                LastErrStr = e.Message;
                dumpWrite( LastErrStr );
                string s = "Error - communication not successful";
                this.LastErrStr = s;
                dumpWrite( s );
                return MeasurementValueState.MVAL_CommunicationError;
            }
        }

        /// <summary>
        /// reads the measured value of the measurement function,
        /// results are interpreted
        /// </summary>
        /// <param name="onlyStableVal">returns only sable value (TFTA)</param>
        /// <returns>measured value interpreted</returns>
        private MeasurementResult GetMeasurementMEB(Boolean onlyStableVal)
        {
            //
            //  note this dll call is called in other thread for 1ST (ReadMeasurement) to avoid locks
            //
            string sMes;
            // 1ST was already handled in the thread
            if( this.isLastDevice1ST() )
            {
                // On a 1ST device the device is not queried here. A missing or stopped worker
                // thread means no result can come, so MVAL_CommunicationError is returned.
                if( ( this.Thread1ST_Thread == null ) || this.Thread1ST_Stop )
                {
                    // 1ST was already handled in the thread
                    dumpWrite( "GetMeasurementMEB(1ST) ERR thread stopped" );
                    return new MeasurementResult( MeasurementValueState.MVAL_CommunicationError );
                }
                // err after last measurement
                if( WasCmdErr1ST > 0 )
                {
                    dumpWrite( "GetMeasurementMEB(1ST) err after WasCmdErr1ST=" + WasCmdErr1ST.ToString() );
                    LastErrStr = "Cannot measure, device reports an error!";
                    this.CallLockCheck( false ); // dont call CallLockCheck(false) after this    
                    // This is the same two-stage handling of WasCmdErr1ST as in
                    // StartMeasurementMEB. Because the flag is shared, a 1 is reported as
                    // IDiffError once, by whichever of the two methods sees it first.
                    int _wasErr = WasCmdErr1ST;
                    if( WasCmdErr1ST == 1 ) WasCmdErr1ST = 2; // WasCmdErr1ST = 1 for display, 2 for reseted
                    switch( _wasErr )
                    {
                        case 1:
                            return new MeasurementResult( MeasurementValueState.MVAL_IDiffError );
                        default:
                            return new MeasurementResult( MeasurementValueState.MVAL_MeasuringError );
                    }
                }
                // This returns whatever result the worker thread has stored, with no parsing done
                // here.
                MeasurementResult _dbg = this.getThread1ST_mResult();
                dumpWrite( string.Format( "GetMeasurementMEB(1ST) = {0}", _dbg.rState ) );
                return _dbg;
            }
            sMes = string.Empty;
            // The "MES" query must return at least 2 characters; anything shorter is treated as a
            // communication error.
            if( this.DoDevCmd( "MES", ref sMes ) < 2 )
            {
                dumpWrite( "GetMeasurementMEB err cannot do MES" );
                return new MeasurementResult( MeasurementValueState.MVAL_CommunicationError );
            }
            //
            // syntax of answer:
            // MES<NN>:<Status>;<Val1>;<Val2>
            // Val2 only if valid
            // OK-status False-status
            // Continuous in Mainspower-on mode with multimeter:
            //  0,> 334 MOhm;Max.: 505 MOhm;
            String[] pieces = sMes.Split( ';' );
            // The answer is split on ';' and must give 2 to 4 fields. For example, "5;4;12,3
            // MOhm;Max.: 50,5 MOhm" gives the index, the status, the momentary value and a max
            // value.
            if( pieces.Length < 2 || pieces.Length > 4 )
            {
                dumpWrite( "GetMeasurementMEB err no proper answer for MES" );
                return new MeasurementResult( MeasurementValueState.MVAL_IncorrectAnswer );
            }
            int i;
            // Each field is trimmed, so spaces around the separators do not break the number
            // parsing below.
            for( i = 0; i < pieces.Length; i++ )
                pieces[i] = pieces[i].Trim();
            int inx = 0;
            // The first field must be an integer, which is compared with the function's inxMEB.
            if( pieces[0] == string.Empty || !IntTryParse( pieces[0], out inx ) )
            {
                dumpWrite( "GetMeasurementMEB err no proper inx in MES" );
                return new MeasurementResult( MeasurementValueState.MVAL_IncorrectAnswer );
            }
            // A reply for a different function index is reported as MVAL_MeasuringStopped rather
            // than as a bad answer. The comparison uses currentInxFunctionMEB, so with no function
            // running it is made against entry 0.
            if( inx != ParamsFunctionMEB[currentInxFunctionMEB].inxMEB )
            {
                dumpWrite( "GetMeasurementMEB err different measurement inx in MES" );
                return new MeasurementResult( MeasurementValueState.MVAL_MeasuringStopped );
            }
            int stat = 0;
            // The second field must be an integer status, which selects the branch below.
            if( pieces[1] == string.Empty || !IntTryParse( pieces[1], out stat ) )
            {
                dumpWrite( "GetMeasurementMEB err no proper status in MES" );
                return new MeasurementResult( MeasurementValueState.MVAL_IncorrectAnswer );
            }
            // The statuses map as follows: 0 means stopped and 1 means running with no value yet.
            // Statuses 2 to 5 carry values, 6 and 7 are RCD waiting states, and 9 carries an error
            // code. Any other status, including 8, gives MVAL_IncorrectAnswer.
            switch( stat )
            {
                // cases need to be extended when new measurement functions are implemented...
                case 0: // off - never expected here for 0 -1 (continuous measurements), we have to say the user "measurement values has ended"
                    dumpWrite( string.Format( "GetMeasurementMEB err stat={0}: measurement not running", stat ) );
                    return new MeasurementResult( MeasurementValueState.MVAL_MeasuringStopped );
                case 1:
                    return new MeasurementResult( MeasurementValueState.MVAL_NoValue ); // measurement is running, value not yet valid
                case 2: // syntax OK...
                case 3: // syntax TFTA...
                case 4:
                case 5: // Nennfehlerstroeme
                    // When onlyStableVal is true, statuses 2, 3 and 5 return MVAL_NoValue, so only
                    // status 4 goes on to value parsing.
                    if( stat == 2 || stat == 3 || stat == 5 )
                        if( onlyStableVal )
                            return new MeasurementResult( MeasurementValueState.MVAL_NoValue );
                    //
                    MeasurementResult mr = new MeasurementResult();
                    // A value status needs a non-empty third field.
                    if( pieces.Length < 3 || pieces[2] == string.Empty )
                    {
                        dumpWrite( "GetMeasurementMEB err no proper val1 in MES" );
                        return new MeasurementResult( MeasurementValueState.MVAL_IncorrectAnswer );
                    }
                    // The word answers "OK" and "F" become a unitless result with value 1 or 0 and
                    // empty min/max. Nothing after the third field is read in that case.
                    if( pieces[2] == "OK" || pieces[2] == "F" )
                    {
                        mr.rState = MeasurementValueState.MVAL_OK;
                        mr.vUnit = string.Empty;
                        mr.vMomentary = new MeasurementResultValue();
                        mr.vMomentary.vState = MeasurementValueState.MVAL_OK;
                        mr.vMomentary.vValue = ( pieces[2] == "OK" ? 1 : 0 );
                        mr.vMomentary.vString = pieces[2];
                        mr.vMin = new MeasurementResultValue();
                        mr.vMax = new MeasurementResultValue();
                        dumpWrite( string.Format( "GetMeasurementMEB = val OK" ) );
                        return mr;
                    }
                    // Three fields give one value, the momentary one. Four fields give a second
                    // value, which must carry a "Max.:" or "Min.:" prefix.
                    for( i = 0; i < ( pieces.Length == 3 ? 1 : 2 ); i++ )
                    {
                        double vv = 0.0;
                        int outOfRange = 0;
                        int isMax = 0;
                        string valStr = string.Empty;
                        string valVal = string.Empty;
                        string valUnit = string.Empty;
                        string p = pieces[2 + i].Trim();
                        // The prefix is removed and isMax is set to 1 for a maximum or -1 for a
                        // minimum; it stays 0 for the momentary value.
                        if( p != string.Empty && p.IndexOf( "Max.:" ) == 0 )
                        {
                            p = p.Substring( "Max.:".Length ).Trim();
                            isMax = 1;
                        }
                        else if( p != string.Empty && p.IndexOf( "Min.:" ) == 0 )
                        {
                            p = p.Substring( "Min.:".Length ).Trim();
                            isMax = -1;
                        }
                        valStr = string.Empty;
                        int k = 0;
                        // Characters are gathered until the first ASCII letter, which starts the
                        // unit, and spaces are dropped. For example, "> 334 MOhm" gives valStr
                        // ">334" and k at the 'M', and the comma is then turned into a decimal
                        // point.
                        for( k = 0; k < p.Length; k++ )
                        {
                            char c = p[k];
                            if( ( c >= 'a' && c <= 'z' ) || ( c >= 'A' && c <= 'Z' ) )
                                break;
                            if( c != ' ' )
                                valStr += c;
                        }
                        // this will not be necessaary if TyH is used ! but ofr MB4 and
                        // located in another language context... 
                        valStr = valStr.Replace( ',', '.' );
                        valVal = valStr;
                        // A leading '>' or '<' marks the value as out of range, and the sign is
                        // removed before the number is parsed. ">334" becomes 334 with state
                        // MVAL_AboveMaximum, while vString keeps ">334 MOhm".
                        if( valStr != string.Empty && ( valStr[0] == '>' || valStr[0] == '<' ) )
                        {
                            outOfRange = ( valStr[0] == '>' ? 1 : -1 );
                            valVal = valVal.Substring( 1 ).Trim();
                        }
                        if( k < p.Length )
                            valUnit = p.Substring( k ).Trim();
                        else
                            valUnit = string.Empty;
                        // A value is accepted only with a number and a unit, with no prefix in the
                        // first position, and with a prefix in the second. A plain second value,
                        // or a "Max.:" first value, gives MVAL_IncorrectAnswer.
                        if( valStr != string.Empty && valUnit != string.Empty && DoubleTryParse( valVal, out vv )
                                && ( ( i == 0 && isMax == 0 ) || ( i > 0 && isMax != 0 ) ) )
                        {
                            MeasurementResultValue mrv = new MeasurementResultValue();
                            if( outOfRange > 0 )
                                mrv.vState = MeasurementValueState.MVAL_AboveMaximum;
                            else if( outOfRange < 0 )
                                mrv.vState = MeasurementValueState.MVAL_BelowMinumim;
                            else
                                mrv.vState = MeasurementValueState.MVAL_OK;
                            mrv.vValue = vv;
                            mrv.vString = valStr + " " + valUnit;
                            // The first value creates the result and empty min/max entries, and a
                            // second value then fills only vMax or vMin. For "5;4;12,3 MOhm;Max.:
                            // 50,5 MOhm" this gives a momentary 12.3 MOhm and a max of 50.5 MOhm.
                            if( i == 0 )
                            {
                                mr.rState = MeasurementValueState.MVAL_OK;
                                mr.vUnit = valUnit;
                                mr.vMomentary = new MeasurementResultValue( mrv );
                                mr.vMin = new MeasurementResultValue();
                                mr.vMax = new MeasurementResultValue();
                            }
                            else if( isMax == 1 )
                                mr.vMax = new MeasurementResultValue( mrv );
                            else
                                mr.vMin = new MeasurementResultValue( mrv );
                        }
                        else
                        {
                            dumpWrite( "GetMeasurementMEB err no proper value in MES" );
                            return new MeasurementResult( MeasurementValueState.MVAL_IncorrectAnswer );
                        }
                    }
                    dumpWrite( string.Format( "GetMeasurementMEB = val OK" ) );
                    return mr;
                // Statuses 6 and 7 return the RCD waiting states without reading any further
                // fields.
                case 6: // RCD waiting...
                    dumpWrite( string.Format( "GetMeasurementMEB RCD Warte aufs Einschalten" ) );
                    return new MeasurementResult( MeasurementValueState.MVAL_RCDWaitForSwitch );
                case 7:
                    dumpWrite( string.Format( "GetMeasurementMEB RCD Warte aufs Auslösen" ) );
                    return new MeasurementResult( MeasurementValueState.MVAL_RCDWaitForTrigger );
                case 9: // RCD Error
                    int errCode = 0;
                    // Status 9 needs an integer error code in the third field.
                    if( pieces.Length < 3 || pieces[2] == string.Empty || !IntTryParse( pieces[2], out errCode ) )
                    {
                        dumpWrite( "GetMeasurementMEB err no proper error code in MES" );
                        return new MeasurementResult( MeasurementValueState.MVAL_IncorrectAnswer );
                    }
                    // Codes 1, 2, 4, 5 and 6 map to their own error states. Code 3 becomes a value
                    // result, and any other code gives MVAL_IncorrectAnswer.
                    switch( errCode )
                    {
                        case 1:
                            dumpWrite( string.Format( "GetMeasurementMEB RCD error {0}", errCode ) );
                            return new MeasurementResult( MeasurementValueState.MVAL_ErrModuleRCD );
                        case 2:
                            dumpWrite( string.Format( "GetMeasurementMEB RCD error {0}", errCode ) );
                            return new MeasurementResult( MeasurementValueState.MVAL_OpenRCD );
                        case 3:
                            /* this respond correspond to a tripping time 
                             * with very low influence/false response current. 
                             * Result: tripping current(+/-)[mA], 
                             *         tripping time (+/-) or (400ms),
                             *         tripping time (coupling) - only general type A
                             * > 999 ms
                             * !!! this functionality is not clear in the official documentation !!! 
                             */
                            MeasurementResult mr1 = new MeasurementResult();
                            // Error code 3 is turned into a successful result with a fixed 999 ms
                            // marked MVAL_AboveMaximum and shown as ">999 ms".
                            mr1.rState = MeasurementValueState.MVAL_OK;
                            mr1.vUnit = "ms";
                            mr1.vMomentary = new MeasurementResultValue();
                            mr1.vMomentary.vState = MeasurementValueState.MVAL_AboveMaximum;
                            mr1.vMomentary.vValue = 999; // bad style....
                            mr1.vMomentary.vString = ">999 ms";
                            mr1.vMin = new MeasurementResultValue();
                            mr1.vMax = new MeasurementResultValue();
                            dumpWrite( string.Format( "GetMeasurementMEB RCD error (>999ms) {0}", errCode ) );
                            return mr1;
                        case 4:
                            dumpWrite( string.Format( "GetMeasurementMEB mains-off overload error {0}", errCode ) );
                            return new MeasurementResult( MeasurementValueState.MVAL_MainsOverload );
                        case 5:
                            dumpWrite( string.Format( "GetMeasurementMEB RSL Auto-Impulse error {0}", errCode ) );
                            return new MeasurementResult( MeasurementValueState.MVAL_RSLAutoImpulseErr );
                        case 6:
                            dumpWrite( string.Format( "GetMeasurementMEB Internal error {0}", errCode ) );
                            return new MeasurementResult( MeasurementValueState.MVAL_DevInternalErr );
                        default: // not well implemented...
                            dumpWrite( "GetMeasurementMEB ill err code in MES" );
                            return new MeasurementResult( MeasurementValueState.MVAL_IncorrectAnswer );
                    }
                // Any status not handled above, such as 8 or a negative number, gives
                // MVAL_IncorrectAnswer.
                default: // not well implemented...
                    dumpWrite( string.Format( "GetMeasurementMEB err stat={0}: illegal", stat ) );
                    return new MeasurementResult( MeasurementValueState.MVAL_IncorrectAnswer );
            }
        }

        /// <summary>
        /// reads the times the probe buttonw as depressed, only for MECH-1 and EVSE-1ST
        /// </summary>
        /// <returns>measured value interpreted</returns>
        public MeasurementResult GetProbeButtonDepressTime()
        {
            dumpWrite( ">>> GetProbeButtonDepressTime()" );
            LastErrStr = string.Empty;
            // If the lock cannot be taken, the call returns MVAL_FunctionReentry without releasing
            // it, since it was never held.
            if( !this.CallLockCheck( true ) )
                return new MeasurementResult( MeasurementValueState.MVAL_FunctionReentry );
            // Each guard below releases the lock with CallLockCheck(false) before returning its
            // error.
            if( updateData.inReload )
            {
                LastErrStr = "Function blocked in reload mode !";
                dumpWrite( LastErrStr );
                this.CallLockCheck( false );
                return new MeasurementResult( MeasurementValueState.MVAL_BlockedInUpdateReload );
            }

            if( WasErrDST ) // dirty but we dont know a better way, we need to message this
            {
                WasErrDST = false;
                dumpWrite( "recall last MVAL_IDiffError" );
                this.CallLockCheck( false );
                return new MeasurementResult( MeasurementValueState.MVAL_IDiffError );
            }

            if( !communicationInitialized )
            {
                string s = "Error - communication not initialized";
                LastErrStr = s;
                dumpWrite( s );
                this.CallLockCheck( false );
                return new MeasurementResult( MeasurementValueState.MVAL_CommunicationError );
            }
            //
            if( !this.isLastDeviceMEB_1ST() || this.isLastDevice1ST_1LT() || this.isLastDevice1ST_TG1() )
            {
                // Unlike SetRemoteMode, this also refuses the 1LT and TG1 variants.
                string s = "Error - command MOD not allowed for connected device";
                dumpWrite( s );
                LastErrStr = s;
                this.CallLockCheck( false );
                return new MeasurementResult( MeasurementValueState.MVAL_NotDeviceMeasurement );
            }
            // kill active memory func
            this.StopMemFunction( null, MeasurementValueState.MVAL_NoValue ); // kill it silently
            MeasurementResult mr;
            MeasurementResultValue mrv;
            try
            {
                mr = new MeasurementResult();
                mrv = new MeasurementResultValue();
                // get probe button depress time
                byte[] rValue = new byte[2];
                rValue[0] = 1;
                byte[] vBuffer = new byte[1000];
                int bEnd = -1;
                int depressTimeMs = 0;
                // A 1ST device answers BTN with a 2-byte count. Other devices answer MOD, with the
                // count in the third byte.
                if( this.isLastDevice1ST() )
                {
                    // Once BTN_disabled is set, the device is no longer asked, and the method
                    // keeps returning a time of 0.
                    if( !this.BTN_disabled ) // !!! see remarks at this definition !!!
                    {
                        // The worker thread is paused only around the BTN command. If the pause
                        // fails, bEnd stays -1 and the call ends with MVAL_CommunicationError.
                        if( this.pauseThread1ST( true ) )
                        {
                            bEnd = this.DoDevCmd( stringBTN, rValue, ref vBuffer, vBuffer.Length );
                            this.pauseThread1ST( false );
                        }
                        if( bEnd != 2 ) // int value 0-1000 in Ticks, first LSB
                        {
                            string s = "Error - no proper answer for command BTN";
                            dumpWrite( s );
                            LastErrStr = s;
                            this.CallLockCheck( false );
                            return new MeasurementResult( MeasurementValueState.MVAL_CommunicationError );
                        }
                        // The two bytes are combined low byte first and then multiplied by 50 to
                        // give milliseconds. For example, bytes 6,0 give 6 × 50 = 300 ms, and
                        // bytes 144,1 give (144 + 256) × 50 = 20000 ms.
                        depressTimeMs = ( vBuffer[0] + vBuffer[1] * 256 ) * 50;
                        // A time above 10000 ms is reported as 0, sets BTN_disabled so BTN is not
                        // sent again, and clears the stored maximum.
                        if( depressTimeMs > 10000 ) // note that >1000 is shown always as 0 (100-1000 in HELP), 
                        {
                            depressTimeMs = 0;
                            this.BTN_disabled = true; // so no more 999ms up and down...
                            this.maxProbeButtonDepressTime = 0;
                        }
                    }
                }
                else
                {
                    // The MOD reply is checked the same way as in StartMeasurementMEB: exactly 3
                    // bytes with 106 as the first byte.
                    bEnd = this.DoDevCmd( stringMOD, rValue, ref vBuffer, vBuffer.Length );
                    if( bEnd != 3
                        || vBuffer[0] != 106 ) // 0x6A
                    {
                        string s = "Error - no proper answer for command MOD";
                        dumpWrite( s );
                        LastErrStr = s;
                        this.CallLockCheck( false );
                        return new MeasurementResult( MeasurementValueState.MVAL_CommunicationError );
                    }
                    // Only one byte is read here. For example, 4 gives 4 × 50 = 200 ms.
                    depressTimeMs = vBuffer[2] * 50; // int value 0-20 in Ticks
                }
                mrv.vState = MeasurementValueState.MVAL_OK;
                // Times under 100 ms are reported as 0, so a single 50 ms tick shows as 0 ms.
                if( depressTimeMs < 100 ) depressTimeMs = 0;
                mrv.vValue = depressTimeMs;
                mrv.vString = depressTimeMs.ToString() + " ms";
                mr.rState = MeasurementValueState.MVAL_OK;
                mr.vUnit = "ms";
                mr.vMomentary = new MeasurementResultValue( mrv );
                // The stored maximum takes any non-zero reading that differs from it and is kept
                // when the reading is 0. For example, readings 300, 0, 150 leave it at 300, 300
                // and then 150.
                if( ( depressTimeMs > 0 && depressTimeMs < maxProbeButtonDepressTime ) || depressTimeMs > maxProbeButtonDepressTime )
                    maxProbeButtonDepressTime = depressTimeMs;
                mrv.vValue = maxProbeButtonDepressTime;
                mrv.vString = maxProbeButtonDepressTime.ToString() + " ms";
                mr.vMax = new MeasurementResultValue( mrv );
                mr.vMin = new MeasurementResultValue();
                // The lock is released only after both the momentary and the max entries are
                // filled.
                this.CallLockCheck( false );
                //
                dumpWrite( string.Format( "<<< GetProbeButtonDepressTime() = {0} : {1}", mr.vMomentary.vValue, mr.vMax.vValue ) );
                return mr;
            }
            catch( System.Exception e )
            {
                // The thread is resumed here as well, because the exception may have come from the
                // BTN command while the thread was paused.
                this.pauseThread1ST( false ); // re-enable thread, session is not stopped
                LastErrStr = e.Message;
                dumpWrite( LastErrStr );
                this.CallLockCheck( false );
                string s = "Error - communication not successful";
                LastErrStr = s;
                dumpWrite( s );
                return new MeasurementResult( MeasurementValueState.MVAL_CommunicationError );
            }
        }
        #endregion

        #region device functions
        /// <summary>
        /// disables the manual operation of the device 
        /// so all inputs of physical buttons are no more valid,
        /// equal to hardware switch "BTN" (MEB-1)
        /// </summary>
        /// <param name="on">permit or forbit (disable it)</param>
        /// <returns>MeasurementValueState</returns>
        public MeasurementValueState SetRemoteMode(bool on)
        {
            dumpWrite( string.Format( ">>> SetRemoteMode({0})", on ) );
            LastErrStr = string.Empty;
            // Same guard order as GetProbeButtonDepressTime: lock, reload, pending DST error,
            // communication, then device type.
            if( !this.CallLockCheck( true ) )
                return MeasurementValueState.MVAL_FunctionReentry;
            if( updateData.inReload )
            {
                LastErrStr = "Function blocked in reload mode !";
                dumpWrite( LastErrStr );
                this.CallLockCheck( false );
                return MeasurementValueState.MVAL_BlockedInUpdateReload;
            }

            if( WasErrDST ) // dirty but we dont know a better way, we need to message this
            {
                WasErrDST = false;
                dumpWrite( "recall last MVAL_IDiffError" );
                this.CallLockCheck( false );
                return MeasurementValueState.MVAL_IDiffError;
            }

            if( !communicationInitialized )
            {
                string s = "Error - communication not initialized";
                LastErrStr = s;
                dumpWrite( s );
                this.CallLockCheck( false );
                return MeasurementValueState.MVAL_CommunicationError;
            }
            //
            if( !this.isLastDeviceMEB_1ST() )
            {
                string s = "Error - command MOD not allowed for connected device";
                dumpWrite( s );
                LastErrStr = s;
                this.CallLockCheck( false );
                return MeasurementValueState.MVAL_NotDeviceMeasurement;
            }
            // kill active memory func
            this.StopMemFunction( null, MeasurementValueState.MVAL_NoValue ); // kill it silently
            // The worker thread is paused before any command is sent, and every return from here
            // on resumes it.
            if( !pauseThread1ST( true ) )
            {
                string s = "Error - communication not successful in threads";
                LastErrStr = s;
                dumpWrite( s );
                this.CallLockCheck( false );
                return MeasurementValueState.MVAL_CommunicationError;
            }
            try
            {
                string s = string.Empty;
                string sCmd;
                if( this.isLastDevice1ST() )
                {
                    // On a 1ST device the worker thread is stopped for good, not just paused. The
                    // later pauseThread1ST(false) only lifts the pause.
                    this.StopThread1ST(); // 1ST does not allow REMO1 thread in meantime
                    // A 1ST device switches on with plain stringREM and switches off with
                    // stringSTP. Other devices get stringREM followed by "1" or "0".
                    sCmd = on ? stringREM : stringSTP;
                }
                else
                    sCmd = stringREM + ( on ? "1" : "0" );
                // Here only a negative return from DoDevCmd counts as a failure; an empty answer
                // is accepted.
                if( this.DoDevCmd( sCmd, ref s ) < 0 )
                {
                    pauseThread1ST( false );
                    string r = "Error - no answer for " + sCmd;
                    this.LastErrStr = r;
                    dumpWrite( r );
                    this.CallLockCheck( false );
                    return MeasurementValueState.MVAL_CommunicationError;
                }
                // Switching off a device that is not 1ST also sends LOC and then waits 1.5 s
                // before the call returns.
                if( !on && !this.isLastDevice1ST() )
                {
                    // timing is required (1.1.7.1c)
                    this.DoDevCmd( stringLOC );
                    System.Threading.Thread.Sleep( 1500 ); // relay switch noise delay
                }
                dumpWrite( "<<< SetRemoteMode() = OK" );
                // The pause is lifted before the lock is released, so another call that takes the
                // lock finds the thread running again.
                pauseThread1ST( false );
                this.CallLockCheck( false );
                return MeasurementValueState.MVAL_OK;
            }
            catch( System.Exception e )
            {
                pauseThread1ST( false );
                LastErrStr = e.Message;
                dumpWrite( LastErrStr );
                this.CallLockCheck( false );
                string s = "Error - communication not successful";
                LastErrStr = s;
                dumpWrite( s );
                return MeasurementValueState.MVAL_CommunicationError;
            }
        }

        /// <summary>
        /// ends an ongoing measurement, connected with GetMeasurement() and ReadMeasurement()
        /// MEB:Yes, 1ST:Yes
        /// </summary>
        /// <returns>MeasurementValueState</returns>
        public MeasurementValueState EndMeasurements()
        {
            dumpWrite( ">>> EndMeasurements()" );
            LastErrStr = string.Empty;
            if( !this.CallLockCheck( true ) )
                return MeasurementValueState.MVAL_FunctionReentry;
            if( updateData.inReload )
            {
                LastErrStr = "Function blocked in reload mode !";
                dumpWrite( LastErrStr );
                this.CallLockCheck( false );
                // In reload mode the call reports MVAL_OK instead of a blocked state, and nothing
                // is sent to the device.
                return MeasurementValueState.MVAL_OK;
            }

            // EndMeasurementsFun runs while the lock is held, and the lock is released on both its
            // success and its error results.
            MeasurementValueState v = EndMeasurementsFun();
            this.CallLockCheck( false );
            dumpWrite( string.Format( "<<< EndMeasurements() = {0}", v ) );
            return v;
        }

        private MeasurementValueState EndMeasurementsFun()
        {
            LastErrStr = string.Empty;
            // Clearing WasCmdErr1ST ends the two-stage error reporting, so later starts and reads
            // are no longer turned away by a device error.
            WasCmdErr1ST = 0;
            MeasurementValueState ret = MeasurementValueState.MVAL_OK;
            try
            {
                // Any exception from MeasuringOff becomes MVAL_CommunicationError, with its
                // message left in LastErrStr.
                ret = this.MeasuringOff();
            }
            catch( System.Exception e )
            {
                LastErrStr = e.Message;
                dumpWrite( LastErrStr );
                ret = MeasurementValueState.MVAL_CommunicationError;
            }
            // The log buffer is flushed whether MeasuringOff succeeded or failed.
            dumpFlushBuffering();
            return ret;
        }

        /// <summary>
        /// should be called after every failure or wrong device connected and after EndMeasurements
        /// MEB:Yes, 1ST:Yes, TG1: No
        /// </summary>
        /// <returns>MeasurementValueState</returns>
        public MeasurementValueState SendResetCommand()
        {
            dumpWrite( ">>> SendResetCommand()" );
            LastErrStr = string.Empty;
            if( !this.CallLockCheck( true ) )
                return MeasurementValueState.MVAL_FunctionReentry;
            if( updateData.inReload )
            {
                LastErrStr = "SendResetCommand err: Function blocked in reload mode !";
                dumpWrite( "<<< " + LastErrStr );
                this.CallLockCheck( false );
                // In reload mode the call reports MVAL_OK without resetting anything.
                return MeasurementValueState.MVAL_OK; // avoid fault message
            }
            MeasurementValueState v = MeasurementValueState.MVAL_OK;
            try
            {
                // _SendResetCommand throws when no measurement is on. That exception is caught
                // here and becomes MVAL_CommunicationError, with its message in LastErrStr.
                v = this._SendResetCommand();
            }
            catch( System.Exception e )
            {
                LastErrStr = e.Message;
                dumpWrite( LastErrStr );
                v = MeasurementValueState.MVAL_CommunicationError;
            }
            this.CallLockCheck( false );
            dumpWrite( string.Format( "<<< SendResetCommand() = {0}", v ) );
            return v;
        }
        private MeasurementValueState _SendResetCommand()
        {
            if( this.IsMeasuringOn ) // as it is now, the check is needed because no return values... deice may be in remote mode...
            {
                // An MEB/1ST device with a function running is reset only in software, by zeroing
                // the index. No command is sent, so the next start of any function goes to the
                // device again.
                if( this.isLastDeviceMEB_1ST() && currentInxFunctionMEB > 0 ) // special CBE case
                {
                    currentInxFunctionMEB = 0; // soft reset instead of DoDevCmd(stringReset);
                    return MeasurementValueState.MVAL_OK;
                }
                else
                {
                    // The reset command is followed by a 500 ms wait even when it failed. Only a
                    // negative return is reported as an error.
                    int cmdRet = this.DoDevCmd( stringReset );
                    Thread.Sleep( 500 ); // needed for communication to work
                    if( cmdRet < 0 )
                    {
                        dumpWrite( "device not responding" );
                        return MeasurementValueState.MVAL_CommunicationError;
                    }
                    return MeasurementValueState.MVAL_OK;
                }
            }
            else
            {
                string sE = "No measurement was started yet.";
                dumpWrite( sE );
                // This exception is caught only by SendResetCommand. Any other caller of
                // _SendResetCommand has to handle it.
                throw new System.InvalidOperationException( sE );
            }
        }
        #endregion
        #endregion
        #region memory funcs
        /// <summary>
        /// starts the *SQL commit for a reading data from a reading file
        /// </summary>
        /// <param name="sSqlFileName">FQRN of the destination SQL file</param>
        /// <param name="sInputMemFileName">FQRN of the reading file (*.Reading)</param>
        /// <returns>discription in MeasurementResult.vTime</returns>
        public MeasurementResult ReadMemoryToSQL(
            string sSqlFileName,
            string sInputMemFileName )
        {
            // Both public entry points pass their arguments to ReadMemoryToSQL_fun and differ only
            // in the last flag: false here, true in ReadNotMeasuredToSQL.
            return ReadMemoryToSQL_fun( sSqlFileName, sInputMemFileName, false );
        }

        /// <summary>
        /// starts the *.SQL commit for a reading data from a AUSSTEHEND (not read) reading file
        /// </summary>
        /// <param name="sSqlFileName">FQRN of the destination SQL file</param>
        /// <param name="sInputMemFileName">FQRN of the aussteh. reading file (*.AReading)</param>
        /// <returns></returns>
        public MeasurementResult ReadNotMeasuredToSQL(
            string sSqlFileName,
            string sInputMemFileName )
        {
            // same as Measurement but it works for aussteh. files
            return ReadMemoryToSQL_fun( sSqlFileName, sInputMemFileName, true );
        }
        #endregion
    }
}
