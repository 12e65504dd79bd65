/*
 * Turns a device's text log into a rewritten CSV copy and one or more FIT activity files built
 * with the Dynastream.Fit SDK. BuildFitFile reads the source line by line, and isParseStringValid
 * splits each line into a VALSANO_DATA using getUtcSeconds for its date. Lines that fail to parse
 * are copied to the CSV unchanged. Parsed lines are rewritten in local time and written as FIT
 * record messages. A change in session count closes the current FIT file through closeFitObject,
 * which writes session and activity messages, and opens the next one through
 * createOpenNewFitObject, which writes the file_id message. A change in lap count writes a lap
 * message.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Globalization;
using System.IO;
using Dynastream.Fit;
using DateTime = System.DateTime;
namespace _2000118_ValsaNoPC
{
    /// <summary>
    /// One parsed log line. UtcSeconds counts seconds from 1970-01-01, and SessionCt is 0 when the
    /// line has no seventh field.
    /// </summary>
    public class VALSANO_DATA
    {
        public double UtcSeconds;
        public int SmO2Lv;
        public int SmO2Av;
        public double Thb;
        public int Lap;
        public int SessionCt;
    }
    public class VALSANO_DEVICE_INFO
    {
        public int Sn;
        public int Id;
        public int Model;
    }
    class CFitFileWrite
    {
        /// <summary>
        /// Maximum fields per log line; lines with 6 or 7 fields (5 or 6 commas) are accepted.
        /// </summary>
        const uint VALSANO_FIELD_CT = 7;
        const int VALSANO_MFG_ID = 76;
        const int FIT_FILE_TYPE_ACTIVITY = 4;
        /// <summary>
        /// Gap limit in seconds: a lap boundary more than one day after the current lap start
        /// resets the lap and session start times.
        /// </summary>
        const uint SECONDS_PER_DAY = 86400;

        CultureInfo CULTURE_US = new CultureInfo("en-US");
        /// <summary>
        /// FIT timestamps count seconds from this epoch; it lies 631065600 seconds after dtEPOCH.
        /// </summary>
        DateTime dtANT_EPOCH = new DateTime(1989, 12, 31, 0, 0, 0);
        DateTime dtEPOCH = new DateTime(1970, 1, 1, 0, 0, 0);

        string strFIT_MFG_DATA = "Data,0,file_id,type,4,,manufacturer,31,,product,{0},,serial_number,{1},,time_created,{2:0.##},,";
        string strFIT_RECORD_DATA_FORMAT = "Data,0,record,timestamp,{0:0.##},s,saturated_hemoglobin_percent,{1},%,total_hemoglobin_conc,{2:0.00},g/dL,";

        string strFitHeaderCsv = "Type,Local Number,Message,Field,";
        string strFitMfgDefinitionCsv = "Definition,0,file_id,type,1,,manufacturer,1,,product,1,,serial_number,1,,time_created,1,,";
        string strFitMfgDataCsv = "Data,0,file_id,type,4,,manufacturer,31,,product,1000,,serial_number,1000,,time_created,780518934,,";
        string strFitRecordDefinitionCsv = "Definition,0,record,timestamp,1,,saturated_hemoglobin_percent,1,,total_hemoglobin_conc,1,,";
        string strFitRecordDataCsv = "Data,0,record,timestamp,{0},s,saturated_hemoglobin_percent,{1},%,total_hemoglobin_conc,11.96,g/dL,";

        VALSANO_DEVICE_INFO _DeviceInfo = new VALSANO_DEVICE_INFO();
        string _StrFitFileName = "fitFile.fit";
        string _StrCsvFileName = "csvFile.csv";
        public string FileName
        {
            get
            {
                return _StrFitFileName;
            }
        }
        public VALSANO_DEVICE_INFO Info
        {
            get
            {
                return _DeviceInfo;
            }
            set
            {
                _DeviceInfo = value;
            }
        }
        /// <summary>
        /// Builds "&lt;date&gt;-&lt;current year&gt; &lt;time&gt;" and parses it with US rules. For
        /// example, "3-15" and "14:02:05" become March 15 of this year at 14:02:05. If that month
        /// is later than the current month, the year is moved back one, so a December line read in
        /// January lands in the previous year. The parsed clock time is then counted in seconds
        /// from dtEPOCH with no time-zone conversion.
        /// </summary>
        double getUtcSeconds(string valsanoDate, string valsanoTime)
        {
            double dSec = 0.0;
            string dtStr = String.Format("{0}-{1} {2}", valsanoDate, DateTime.Now.Year, valsanoTime);
            DateTime dtNow = DateTime.Now;

            DateTime testDt = Convert.ToDateTime(dtStr, CULTURE_US);

            if (testDt.Month > dtNow.Month)
            {
                testDt = testDt.AddYears(-1);
            }

            dSec = (testDt - dtEPOCH).TotalSeconds;

            return dSec;
        }
        bool isParseStringValid(string srcStr, ref VALSANO_DATA data )
        {
            bool bBufferValid = false;
            int iCommaCt = 0;
            // A Convert failure inside the try yields false, but fields assigned before the
            // failure stay in data, which BuildFitFile reuses for every line.
            iCommaCt = srcStr.Count( (char ch) => ch == ',');
            
            if (iCommaCt == (VALSANO_FIELD_CT -2) || iCommaCt == (VALSANO_FIELD_CT -1) )
            {
                // Blanks are removed before splitting, so padded numbers still convert.
                srcStr = srcStr.Replace(" ", String.Empty); // strip blanks
                string[] dataFields = srcStr.Split(new char[] { ',' });
                try
                {
                    // Field layout: [0] date, [1] time, [2] SmO2 level, [3] SmO2 average, [4] Thb,
                    // [5] lap, and an optional [6] session count. For example,
                    // "3-15,14:02:05,62,60,12.1,1" has 5 commas, so SessionCt becomes 0.
                    if (dataFields.Count() >= VALSANO_FIELD_CT)
                    {
                        data.SessionCt = Convert.ToInt32(dataFields[6]);
                    }
                    else
                    {
                        data.SessionCt = 0;
                    }
                    data.SmO2Lv = Convert.ToInt32(dataFields[2]);  // SMO2 Level [2], 3 Average
                    data.SmO2Av = Convert.ToInt32(dataFields[3]);
                    data.Thb = Convert.ToDouble(dataFields[4], CULTURE_US); // Thb
                    data.Lap = Convert.ToInt32(dataFields[5]);   // lap counter

                    data.UtcSeconds = getUtcSeconds(dataFields[0], dataFields[1]);
                    bBufferValid = true;
                }
                catch
                {
                    bBufferValid = false;
                }
            }

            return bBufferValid;
        }
        public CFitFileWrite()
        {

        }
        public CFitFileWrite(VALSANO_DEVICE_INFO info, string fileName)
        {
            _StrFitFileName = fileName;
            _DeviceInfo = info;
        }
        /// <summary>
        /// destFile is used as-is for the CSV. With any ".csv" or ".fit" suffix removed, it is also
        /// the base name for the FIT files: "run.csv" gives the CSV "run.csv" and FIT files
        /// "run_1.fit", "run_2.fit", and so on, one per session. Returns true if writing a FIT
        /// message threw.
        /// </summary>
        public bool BuildFitFile(string srcFile, string destFile)
        {
            bool ioError = false;
            string lineInput;
            uint tsDiff = 0;
            int iPreviousLap = -1;
            int iPreviousSession = -1;
            int lapCounter = 0;
            int sessionCounter = 0;
            VALSANO_DATA data = new VALSANO_DATA();

            Dynastream.Fit.DateTime dtStartSession = new Dynastream.Fit.DateTime(0);
            Dynastream.Fit.DateTime dtLastRecord = new Dynastream.Fit.DateTime(0);
            DateTime dtNowUtc = DateTime.UtcNow;
            double dSec = (dtNowUtc - dtANT_EPOCH).TotalSeconds;
            FileIdMesg fileIdMesg;
            RecordMesg recordMesg;
            LapMesg lapMesg;
            EventMesg eventMesg;
            SessionMesg sessionMesg;
            ActivityMesg activityMesg;
            Encode encodeDest = null;
            FileStream fitDest = null;
            
            // Make an initial value for initial file	
            Dynastream.Fit.DateTime dtInitial = new Dynastream.Fit.DateTime((uint)dSec);
            fileIdMesg = new FileIdMesg();
            recordMesg = new RecordMesg();
            lapMesg = new LapMesg();
            eventMesg = new EventMesg();
            sessionMesg = new SessionMesg();
            activityMesg = new ActivityMesg();

            data = new VALSANO_DATA();
            encodeDest = null;
            fitDest = null;

            dtLastRecord = dtInitial;

            fileIdMesg.SetType(Dynastream.Fit.File.Activity);
            fileIdMesg.SetManufacturer(VALSANO_MFG_ID);
            fileIdMesg.SetProduct((ushort)_DeviceInfo.Model);
            fileIdMesg.SetSerialNumber((ushort)_DeviceInfo.Sn);
            fileIdMesg.SetTimeCreated(dtInitial);

            // The CSV path keeps the suffix, while the FIT base name drops it.
            _StrFitFileName = destFile;
            _StrCsvFileName = destFile;
            if (_StrFitFileName.EndsWith(".csv") || _StrFitFileName.EndsWith(".fit") )
            {
                _StrFitFileName = _StrFitFileName.Remove(_StrFitFileName.Length - 4);
            }
            using (StreamWriter writerDest = new StreamWriter(_StrCsvFileName))
            {
                using (StreamReader readerSrc = new StreamReader( srcFile ))
                {
                    while (readerSrc.Peek() > 0)
                    {
                        lineInput = readerSrc.ReadLine();
                        if (!isParseStringValid(lineInput, ref data))
                        {
                            writerDest.WriteLine(lineInput);
                        }
                        else
                        {
                        // After a FIT write has failed, parsed lines are neither written to the
                        // CSV nor encoded; unparsed lines are still copied.
                        if (ioError == false )
                        {
                            DateTime dt = dtEPOCH.AddSeconds(data.UtcSeconds);
                            // dt has Unspecified kind, which ToLocalTime treats as UTC.
                            DateTime localTime = dt.ToLocalTime();
                            lineInput = string.Format("{0}-{1},{2},{3},{4},{5},{6},{7}", localTime.Month, localTime.Day, localTime.TimeOfDay.ToString(), data.SmO2Lv.ToString(), data.SmO2Av.ToString(), data.Thb.ToString(CULTURE_US), data.Lap.ToString(), data.SessionCt.ToString());
                            writerDest.WriteLine(lineInput);

                            // Converts from the 1970 epoch to the FIT epoch by subtracting
                            // 631065600 seconds.
                            dSec = data.UtcSeconds - (dtANT_EPOCH - dtEPOCH).TotalSeconds;

                            // iPreviousSession starts at -1, so the first parsed line opens the
                            // first FIT file; closeFitObject does nothing while nothing is open.
                            if (data.SessionCt != iPreviousSession) // New Session
                            {
                                closeFitObject(ref fitDest, ref encodeDest, dtInitial, dtStartSession );
                                                    
                                    sessionCounter++;
                                    iPreviousSession = data.SessionCt;
                                createOpenNewFitObject(_StrFitFileName + "_" + sessionCounter.ToString() + ".fit", ref fitDest, ref encodeDest);
                                    dtInitial = new Dynastream.Fit.DateTime((uint)dSec);
                                dtLastRecord = dtInitial;
                                dtStartSession = dtInitial;
                                // Taking the current lap as the previous one means the first
                                // record writes no lap. Setting lapCounter to -1 gives the first
                                // lap message index 0.
                                iPreviousLap = data.Lap;
                                lapCounter = -1;
                            }
                            else
                            {
                                dtInitial = new Dynastream.Fit.DateTime((uint)dSec);
                            }

                            try
                            {
                                if (iPreviousLap != data.Lap  )  // Lap Data
                                {
                                    lapCounter++;
                                    // dtLastRecord is changed only at session start and at lap
                                    // boundaries, so it holds the start of the current lap.
                                    if (dtLastRecord.GetTimeStamp() > dtInitial.GetTimeStamp())
                                    {
                                        iPreviousLap = -1; // Force creation of new
                                    }
                                    else
                                    {
                                        tsDiff = dtInitial.GetTimeStamp() - dtLastRecord.GetTimeStamp();
                                        if (tsDiff > (SECONDS_PER_DAY) )
                                        {
                                            iPreviousLap = -1;  // too far off -- create new session
                                        }
                                    }
                                    
                                    // Force creation of lap
                                    if (iPreviousLap < 0)
                                    {
                                        // The lap then has zero elapsed time and the session start
                                        // moves to this record.
                                        dtLastRecord = dtInitial;
                                        dtStartSession = dtInitial;
                                    }

                                    lapMesg.SetTimestamp(dtInitial);
                                    lapMesg.SetMessageIndex((ushort)lapCounter);
                                    lapMesg.SetStartTime(dtLastRecord);
                                    // For example, a session starting at 1000 with the lap
                                    // changing at 1600 gives a lap starting at 1000 with 600
                                    // seconds elapsed.
                                    tsDiff = dtInitial.GetTimeStamp() - dtLastRecord.GetTimeStamp();
                                    try
                                    {
                                        lapMesg.SetTotalElapsedTime(tsDiff);
                                    }
                                    catch
                                    {
                                        lapMesg.SetTotalElapsedTime(0);
                                    }
                                    lapMesg.SetSport(Sport.Generic);
                                    encodeDest.Write(lapMesg);

                                    iPreviousLap = data.Lap;
                                    dtLastRecord = dtInitial;
                                }

                                recordMesg.SetTimestamp(dtInitial);
                                // The record carries the average SmO2, not the level, along with
                                // Thb as total hemoglobin concentration.
                                recordMesg.SetSaturatedHemoglobinPercent(data.SmO2Av);
                                recordMesg.SetTotalHemoglobinConc((float)data.Thb);
                                encodeDest.Write(recordMesg);
                            }
                            catch
                            {
                                ioError = true;
                            }
                        }
                        }
                    } // end while
                    // Closes the last open FIT file, stamped with the last record's time; if no
                    // line parsed, nothing is open and nothing is written.
                    closeFitObject(ref fitDest, ref encodeDest, dtInitial, dtStartSession);
                    readerSrc.Close();
                }
                writerDest.Close();
            }

            return ioError;
        }
        /// <summary>
        /// Finishes one FIT file with a single session, from dyStartTime to dyDt, and an activity
        /// stop event, then closes the encoder and the stream. The ref variables keep their closed
        /// objects until createOpenNewFitObject replaces them.
        /// </summary>
        private void closeFitObject(ref FileStream fitDest, ref Encode encodeDest, Dynastream.Fit.DateTime dyDt, Dynastream.Fit.DateTime dyStartTime)
        {
            SessionMesg sessionMesg = new SessionMesg();
            ActivityMesg activityMesg = new ActivityMesg();
            uint tsDiff = 0;

            if (encodeDest != null)  // close out last FIT file if open
            {
                sessionMesg.SetTimestamp(dyDt);
                sessionMesg.SetStartTime(dyStartTime);
                tsDiff = dyDt.GetTimeStamp() - dyStartTime.GetTimeStamp();
                sessionMesg.SetTotalElapsedTime(tsDiff);
                encodeDest.Write(sessionMesg);

                activityMesg.SetTimestamp(dyDt);
                activityMesg.SetNumSessions(1);
                activityMesg.SetEvent(Event.Activity);
                activityMesg.SetEventType(EventType.Stop);
                encodeDest.Write(activityMesg);

                encodeDest.Close();
            }
            if (fitDest != null)
            {
                fitDest.Close();
            }
        }
        /// <summary>
        /// FileMode.Create overwrites any existing file of that name. The file_id message's
        /// creation time is the current UTC time in FIT seconds, and the model and serial number
        /// are cast to ushort.
        /// </summary>
        private void createOpenNewFitObject(string fileName, ref FileStream fitDest, ref Encode encodeDest)
        {
            FileIdMesg fileIdMesg = new FileIdMesg();
            DateTime dtNowUtc = DateTime.UtcNow;
            double dtSec = (dtNowUtc - dtANT_EPOCH).TotalSeconds;
            Dynastream.Fit.DateTime dyTime = new Dynastream.Fit.DateTime((uint)dtSec);

            fileIdMesg.SetType(Dynastream.Fit.File.Activity);
            fileIdMesg.SetManufacturer(VALSANO_MFG_ID);
            fileIdMesg.SetProduct((ushort)_DeviceInfo.Model);
            fileIdMesg.SetSerialNumber((ushort)_DeviceInfo.Sn);
            fileIdMesg.SetTimeCreated(dyTime);

            // Make a file
            fitDest = new FileStream(fileName, FileMode.Create, FileAccess.ReadWrite, FileShare.Read);
            encodeDest = new Encode();

            encodeDest.Open(fitDest);
            encodeDest.Write(fileIdMesg);
        }
    }
}
