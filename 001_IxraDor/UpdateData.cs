/*
 * Writes and checks a small marker file during a firmware update so that a device which must be
 * reloaded can be recognised again. infFileStart writes five UTF-8 lines (header, write time,
 * cleaned *IDN? text, port, serial+firmware string) and sets inReload; infFileStop deletes the
 * file and clears the flag; infFileCheck reads the lines back in the same order, validates each
 * one and restores the fields from it. Callers fill infFileName, infFileSN, infFileIDN and
 * infFilePort before infFileStart. Logging and message texts go through the IxraDorClass instance
 * passed to the constructor.
 */
using System;
using System.Text;
using System.IO;
using System.Windows.Forms;

namespace IxraDor
{
    class UpdateData
    {
        private IxraDorClass _IxraDorClass;   // Referenz auf das Geraete Object
        
        // public
        public const int ProgArrayBase = 4096;
        public const int Sectors_NUM = 250;
        public int curLng;   // aktuelle Meldungssprache (0=Englisch, 1=Deutsch)
        public byte[] ProgArray = new byte[0x1F000];
        /// <summary>
        /// One flag per sector, Sectors_NUM (250) entries, all false after construction.
        /// </summary>
        public bool[] Sectors = new bool[Sectors_NUM];
        public string infoText = string.Empty;
        public string infFileName = string.Empty; // INF Datei mit gesuchten Geraeten (Firmwareupdate)
        public string infFileSN = string.Empty; // Seriennummer+Firmwarestand (Firmwareupdate)
        public int infFilePort = 0;
        public DateTime infFileDT = DateTime.Now; // Schreibzeit der aktuellen INF Datei (Firmwareupdate)
        public string infFileIDN = string.Empty; // *IDN? des Geraetes (Firmwareupdate)
        public bool deviceDisabled = false;   // USB Geraet ist deaktiviert (Firmwareupdate)
        /// <summary>
        /// Set after a successful write or a valid read; cleared by infFileStop and at the start of
        /// each unlatched infFileCheck.
        /// </summary>
        public bool inReload = false;   // Merker, das ein Geraet neu geladen werden muss (Firmwareupdate)
        public bool isError = false;   // Fehler bei Updateausgabe (SetProgress)
        private const string infFileHeader = "S1N UPDATE INF";
        public const string infFName = "FirmwareLoaderS1N.inf";
        /// <summary>
        /// Latch for infFileCheck: once set, later checks return true at once without reading the
        /// file again or touching inReload.
        /// </summary>
        private bool isChecked = false;   // infFile gelesen und gueltig


        // public methods -------------------------------------------------------
        public UpdateData(IxraDorClass _refIxraDorClass)
        {
            _IxraDorClass = _refIxraDorClass;
        }


        /// <summary>
        /// Schreibt INF Datei (Firmwareupdate)
        /// </summary>
        /// <returns>true=OK, kein Fehler</returns>
        public bool infFileStart()
        {
            // A file that was already written or accepted is not rewritten; repeated calls succeed
            // until inReload is cleared.
            if (inReload)
                return true;   // Merker ist bereits gesetzt
            _IxraDorClass.dumpWrite(string.Format(
                "infFileStart infFileName=<{0}> infFileSN=<{1}>",
                infFileName, infFileSN));
            // Both the file name and the serial string are required; without them nothing is
            // written and success is still reported.
            if (infFileName == string.Empty || infFileSN == string.Empty)
                return true;   // keine Datendatei
            // Datendatei ueberschreiben
            IxraDorClass.FileClearReadOnly(infFileName, _IxraDorClass, false);   // ReadOnly entfernen
            try
            {
                using (System.IO.TextWriter Writer = new System.IO.StreamWriter(
                    infFileName, false, System.Text.Encoding.UTF8))
                {
                    Writer.WriteLine(infFileHeader);    // Titelzeile - fuer Validierung
                    // The field keeps the same time that goes into the file; infFileCheck reads it
                    // back with DateTime.TryParse.
                    infFileDT = DateTime.Now;
                    Writer.WriteLine(infFileDT.ToLongDateString() + " " +
                        infFileDT.ToShortTimeString());   // Schreibzeit
                    ASCIIEncoding ascii = new ASCIIEncoding();
                    byte[] arr = ascii.GetBytes(infFileIDN);   // Konvertierung von Sonderzeichen und Test
                    // Cuts the IDN at the first control character, e.g. "S1N,1234\n" becomes
                    // "S1N,1234"; a control character at index 0 gives an empty string.
                    for (int i = 0; i < arr.Length; i++)
                    {   // IDN Text bis zu 0 bzw. Sonderzeichen verwenden
                        if (arr[i] < 32)
                        {
                            if (i == 0)
                                infFileIDN = string.Empty;
                            else
                                infFileIDN = infFileIDN.Substring(0, i);
                            break;
                        }
                    }
                    infFileIDN = infFileIDN.Trim();
                    Writer.WriteLine(infFileIDN);   // *IDN? des neuen Geraetes
                    // infFileCheck accepts only 0 to 255 here and reads the following serial line
                    // only when the port is 0.
                    Writer.WriteLine(infFilePort);   // Port Nummer - neue S1N haben Port=0
                    Writer.WriteLine(infFileSN);   // Update erkennen: hier steht Seriennummer+Firmwarestand (abweichend)
                    Writer.Close();
                    // Set only after every line was written; an exception skips it and leaves
                    // inReload false.
                    inReload = true;
                }
            }
            catch (Exception ex)
            {
                _IxraDorClass.dumpWrite("infFileStart ERR Can't write file: " + ex.Message);
                // The language comes from the owner object's curLng, not from this class's own
                // field.
                if (_IxraDorClass.curLng == 0)
                    MessageBox.Show("Cannot write a firmware-INF file: " + infFileName, _IxraDorClass.ApplicationName);
                else
                    MessageBox.Show("Die Firmware-INF Datei kann nicht geschrieben werden: " + infFileName, _IxraDorClass.ApplicationName);
                return false;
            }
            _IxraDorClass.dumpWrite("infFileStart OK");
            return true;
        }


        /// <summary>
        /// INF Datei loeschen (Firmwareupdate)
        /// </summary>
        /// <returns>true=OK</returns>
        public bool infFileStop()
        {
            _IxraDorClass.dumpWrite("infFileStop()");
            // Cleared before deleting, so the flag is off even when the deletion fails.
            inReload = false;
            if (infFileName == string.Empty)
                return true;
            if (!IxraDorClass.FileSureDelete(infFileName, _IxraDorClass))
            {
                _IxraDorClass.dumpWrite("infFileStop() ERR can't delete file " + infFileName);
                return false;
            }
            return true;
        }


        /// <summary>
        /// INF Datei pruefen (Firmwareupdate)
        /// </summary>
        /// <returns>true=INF Daten gueltig oder keine Datei vorhanden, false=ungueltige Datei oder Zugriffsfehler</returns>
        public bool infFileCheck()
        {
            if (isChecked)
                return true;  // INF Datei wurde bereits als gueltig geprueft
            _IxraDorClass.dumpWrite(string.Format(
                "infFileCheck infFileName=<{0}>", infFileName));
            // Cleared first so that every failure path below leaves inReload false.
            inReload = false;
            if (infFileName == string.Empty)
                return false;   // kein Dateiname
            // Datendatei pruefen
            try
            {
                // A missing file counts as valid and latches isChecked, but inReload stays false
                // because there is no device to reload.
                if (!File.Exists(infFileName))
                {   // Datei fehlt
                    isChecked = true;
                    return true;
                }
                using (System.IO.TextReader Reader = new StreamReader(infFileName, Encoding.UTF8))
                {   // Inhalt pruefen
                    string fileStr;
                    fileStr = Reader.ReadLine();
                    // On an empty file ReadLine returns null, which fails this comparison.
                    if (fileStr != infFileHeader)
                    {
                        _IxraDorClass.dumpWrite(string.Format(
                            "infFileCheck ERR title=<{0}>", fileStr));
                        Reader.Close();
                        return false;
                    }
                    fileStr = Reader.ReadLine();
                    // Parsing overwrites infFileDT; a null or unparsable line rejects the file.
                    if (!DateTime.TryParse(fileStr, out infFileDT))
                    {
                        _IxraDorClass.dumpWrite(string.Format(
                            "infFileCheck ERR date=<{0}>", fileStr));
                        Reader.Close();
                        return false;   // kein Datum
                    }
                    infFileIDN = Reader.ReadLine();
                    // The IDN line is judged by the owner's getPartsOfIDN.
                    if (!_IxraDorClass.getPartsOfIDN(infFileIDN))
                    {
                        _IxraDorClass.dumpWrite(string.Format(
                            "infFileCheck ERR idn=<{0}>", infFileIDN));
                        Reader.Close();
                        return false;
                    }
                    fileStr = Reader.ReadLine();
                    // Rejects non-numeric text and ports outside 0 to 255, e.g. "300" or "-1".
                    if (!int.TryParse(fileStr, out infFilePort) ||
                        infFilePort < 0 || infFilePort > 255)
                    {
                        _IxraDorClass.dumpWrite(string.Format(
                            "infFileCheck ERR port=<{0}>", fileStr));
                        Reader.Close();
                        return false;
                    }
                    if (infFilePort == 0)
                    {   // bei neuen S1N (Port=0) wird noch ein Seriennummerstring gelesen
                        // If the file ends here, ReadLine returns null, Length throws, and the
                        // catch below returns false.
                        infFileSN = Reader.ReadLine();
                        if (infFileSN.Length < 1 || infFileSN.Length > 255)
                        {
                            _IxraDorClass.dumpWrite(string.Format(
                                "infFileCheck ERR sn=<{0}>", infFileSN));
                            Reader.Close();
                            return false;
                        }
                    }
                    Reader.Close();
                    // Only a file that passed every check marks the device for reload and latches
                    // the result.
                    inReload = true;
                    isChecked = true;
                    return true;
                }
            }
            catch (Exception ex)
            {
                // Any read or parse exception makes the check fail without a message box, unlike
                // the write path.
                _IxraDorClass.dumpWrite("infFileCheck ERR Can't read file: " + ex.Message);
                return false;
            }
        }
    }
}
