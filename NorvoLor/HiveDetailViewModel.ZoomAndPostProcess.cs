/*
 * Frames the hive plots on a chosen time window, reacts to text decoded from BLE data packets, and
 * turns a downloaded device log into timestamped records. Each zoom method moves the time axis,
 * Axes[0], of both plots to the same range and then redraws them. ProcessDataPacket moves
 * StateOfBLE through its status, calibration and log stages, and counts log packets to show a
 * progress percentage. Once the log has arrived, PostProcessData fills in NorvoLorLog's times in a
 * forward pass, a backward pass and a final pass. It then adds the records to
 * App.UUIDSpecificLogReadings, saves them, updates the current device summary, plots, and clears
 * NorvoLorLog.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reactive;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using System.Threading.Tasks;
using System.Timers;

using Xamarin.Forms;
using Plugin.SimpleAudioPlayer;
using Plugin.Settings;
using Plugin.Settings.Abstractions;
using Plugin.SimpleAudioPlayer.Abstractions;

using OxyPlot;
using OxyPlot.Axes;
using OxyPlot.Series;
using Acr.UserDialogs;

namespace NorvoLor
{
    public partial class HiveDetailViewModel : BaseViewModel
    {
        /// <summary>
        /// Zooms both plots to the last 24 hours, ending now. The lower-bound expressions differ in
        /// the order of AddDays and ToLocalTime, but both end one day before the same upper bound.
        /// </summary>
        public async Task dayGraph() {
            upperPlot.Axes[0].Zoom((DateTimeAxis.ToDouble(DateTime.Now.AddDays(-1).ToLocalTime())),
                                (DateTimeAxis.ToDouble(DateTime.Now.ToLocalTime())));
            lowerPlot.Axes[0].Zoom((DateTimeAxis.ToDouble(DateTime.Now.ToLocalTime().AddDays(-1))),
                                (DateTimeAxis.ToDouble(DateTime.Now.ToLocalTime())));
            // DateTimeAxis values are measured in days, so a MinorStep of 0.1 puts a minor tick
            // every 2.4 hours and a MajorStep of 1 puts a major tick every day.
            upperPlot.Axes[0].MinorStep = .1;
            upperPlot.Axes[0].MajorStep = 1;
            lowerPlot.Axes[0].MinorStep = .1;
            lowerPlot.Axes[0].MajorStep = 1;
            // Both plots must be invalidated with true so they redraw with the new axis range.
            try
            {
                this.UpperPlot.InvalidatePlot(true);
                this.LowerPlot.InvalidatePlot(true);
            }
            catch
            {
                // A failed redraw is not thrown to the caller. It appends a hint to MessageUser,
                // and each zoom method uses its own number in that hint.
                Console.WriteLine("Crash during invalidate");
                MessageUser = MessageUser + " Tap screen to refresh plot 4";
            }
        }

        /// <summary>
        /// Same steps as dayGraph over a 7-day window.
        /// </summary>
        public async Task weekGraph()
        {
            upperPlot.Axes[0].Zoom((DateTimeAxis.ToDouble(DateTime.Now.AddDays(-7).ToLocalTime())),
                                (DateTimeAxis.ToDouble(DateTime.Now.ToLocalTime())));
            lowerPlot.Axes[0].Zoom((DateTimeAxis.ToDouble(DateTime.Now.ToLocalTime().AddDays(-7))),
                                (DateTimeAxis.ToDouble(DateTime.Now.ToLocalTime())));
            // With day units, a minor tick falls every 6 hours and a major tick every day.
            upperPlot.Axes[0].MinorStep = .25;
            upperPlot.Axes[0].MajorStep = 1;
            lowerPlot.Axes[0].MinorStep = .25;
            lowerPlot.Axes[0].MajorStep = 1;
            try
            {
                this.UpperPlot.InvalidatePlot(true);
                this.LowerPlot.InvalidatePlot(true);
            }
            catch
            {
                Console.WriteLine("Crash during invalidate");
                MessageUser = MessageUser + " Tap screen to refresh plot 5";
            }
        }

        /// <summary>
        /// Same steps over one calendar month back from now. AddMonths clamps the day, so a call on
        /// 31 March starts at 28 or 29 February.
        /// </summary>
        public async Task monthGraph()
        {
            upperPlot.Axes[0].Zoom((DateTimeAxis.ToDouble(DateTime.Now.AddMonths(-1).ToLocalTime())),
                                (DateTimeAxis.ToDouble(DateTime.Now.ToLocalTime())));
            lowerPlot.Axes[0].Zoom((DateTimeAxis.ToDouble(DateTime.Now.ToLocalTime().AddMonths(-1))),
                                (DateTimeAxis.ToDouble(DateTime.Now.ToLocalTime())));
            // Minor ticks fall daily and major ticks weekly.
            upperPlot.Axes[0].MinorStep = 1;
            upperPlot.Axes[0].MajorStep = 7;
            lowerPlot.Axes[0].MinorStep = 1;
            lowerPlot.Axes[0].MajorStep = 7;
            try
            {
                this.UpperPlot.InvalidatePlot(true);
                this.LowerPlot.InvalidatePlot(true);
            }
            catch
            {
                Console.WriteLine("Crash during invalidate");
                MessageUser = MessageUser + " Tap screen to refresh plot 6";
            }
        }

        /// <summary>
        /// Zooms both plots from the time of the first stored reading up to now.
        /// </summary>
        public async Task allGraph()
        {
            // With no stored history there is no first reading to start from, so the else branch
            // uses a fixed start date instead.
            if (App.UUIDSpecificLogReadings.Count > 0)
            {
                upperPlot.Axes[0].Zoom((DateTimeAxis.ToDouble(ConvertUnix2DateTime(App.UUIDSpecificLogReadings[0].Unix_Time))),
                                        (DateTimeAxis.ToDouble(DateTime.Now.ToLocalTime())));
                lowerPlot.Axes[0].Zoom((DateTimeAxis.ToDouble(ConvertUnix2DateTime(App.UUIDSpecificLogReadings[0].Unix_Time))),
                                        (DateTimeAxis.ToDouble(DateTime.Now.ToLocalTime())));
            }
            else
            {
                upperPlot.Axes[0].Zoom((DateTimeAxis.ToDouble(new DateTime(2015, 12, 01))), (DateTimeAxis.ToDouble(DateTime.Now.ToLocalTime())));
                lowerPlot.Axes[0].Zoom((DateTimeAxis.ToDouble(new DateTime(2015, 12, 01))), (DateTimeAxis.ToDouble(DateTime.Now.ToLocalTime())));
            }
            // Minor ticks fall every 7 days and major ticks every 30 days.
            upperPlot.Axes[0].MinorStep = 7;
            upperPlot.Axes[0].MajorStep = 30;
            lowerPlot.Axes[0].MinorStep = 7;
            lowerPlot.Axes[0].MajorStep = 30;
            
            try
            {
                this.UpperPlot.InvalidatePlot(true);
                this.LowerPlot.InvalidatePlot(true);
            }
            catch
            {
                Console.WriteLine("Crash during invalidate");
                MessageUser = MessageUser + " Tap screen to refresh plot 7";
            }
        }


        /// <summary>
        /// Decodes the packet to text and tests it against several markers in turn. The tests are
        /// not chained with else, so one packet can trigger more than one branch.
        /// </summary>
        async Task ProcessDataPacket(byte[] data)
        {
            string reading = "";
            
            /////////////////
            /// DataPacket Packet
            /////////////

			reading = ConvertDataPacket2String(data);
			// A status packet advances StateOfBLE only while status is being fetched and the
			// sequence is a read or real-time sequence. In any other state it is at most echoed.
			if (reading.Contains("DataPacket Status"))
            {
                if (verboseBLE) PasteMessageToTop(reading); 
                if (StateOfBLE == App.BLE_NORVOLOR_GETTING_STATUS)
                {
                    if (BLESequence == SEQ_READ_NORVOLOR || BLESequence == SEQ_REAL_TIME)
                    StateOfBLE = App.BLE_NORVOLOR_HAS_STATUS;
                }
                
            }

            /////////////////
            /// DataPacket Packet
            /////////////
            if (reading.Contains("DataPacket Cal"))
            {
                if (verboseBLE) PasteMessageToTop(reading);
                if (StateOfBLE == App.BLE_NORVOLOR_GETTING_CAL)
                {
                    if (BLESequence == SEQ_READ_NORVOLOR || BLESequence == SEQ_REAL_TIME)
                       StateOfBLE = App.BLE_NORVOLOR_HAS_CAL;
                }
            }
            // Live readings marked with "#:" are shown only while in real-time connected state.
            if (reading.Contains("#:") && StateOfBLE == App.BLE_REAL_TIME_CONNECTED)
            {

                // The single & evaluates both sides, so DeviceModel is read and must have at least
                // two characters even when weightTareNow is false.
                if (weightTareNow & App.currentlyConnectedNorvoLor.DeviceModel.Substring(0, 2).Contains("43"))
                {
                    PasteMessageToTop("Measuring tare\n");
                }
                else
                {
                    PasteMessageToTop(reading + "\n");
                }
            }
            

            /////////////////
            /// Log Status
            /////////////
            if (reading.Contains("Log Data"))
            {
				if (BLESequence == SEQ_READ_NORVOLOR || BLESequence == SEQ_REAL_TIME)
				{
					// Every "Log Data" packet puts the state back to GETTING_LOG, and xferSoFar
					// counts the packets received.
					StateOfBLE = App.BLE_NORVOLOR_GETTING_LOG;
                    xferSoFar++;
                    int el = xferLength/5;
                    int pct = 0;
                    // A guard against an unknown length. el can still be 0 if xferLength is below
                    // its divisor, for example 3 / 5, so it counts as at least 1.
                    if (xferLength > 0)
                    {
                        // The | operators evaluate every Contains call, so CurrentReading.Model
                        // must be non-null whenever xferLength is positive. If neither condition
                        // holds, el keeps the xferLength/5 value from above.
                        if (App.currentlyConnectedNorvoLor.FirmwareVersion >= 2 | (CurrentReading.Model.Contains("49-") | CurrentReading.Model.Contains("52-")
                                | CurrentReading.Model.Contains("56-") | CurrentReading.Model.Contains("57-") | CurrentReading.Model.Contains("58-")))
                        {
                            if (App.currentlyConnectedNorvoLor.DeviceModel.Substring(0, 2).Contains("47") | App.currentlyConnectedNorvoLor.DeviceModel.Substring(0, 2).Contains("56"))
                            {
                                el = xferLength / 4;
                            } else if (App.currentlyConnectedNorvoLor.DeviceModel.Substring(0, 2).Contains("49") | App.currentlyConnectedNorvoLor.DeviceModel.Substring(0, 2).Contains("52") |
                                App.currentlyConnectedNorvoLor.DeviceModel.Substring(0, 2).Contains("57") | App.currentlyConnectedNorvoLor.DeviceModel.Substring(0, 2).Contains("58"))
                            {
                                el = xferLength;
                            }
                            else
                            {
                                el = xferLength / 2;
                            }
                        }



                        // For example, with xferLength 200 and a "56" model, el is 50, so 10
                        // packets give pct 20. A "49" model gives el 200 and pct 5. Other
                        // qualifying models give el 100 and pct 10.
                        pct = xferSoFar * 100 / Math.Max(el, 1);
                        // xferReported keeps the last percentage shown, so the message changes
                        // only when pct rises. 100 is never shown here; "End of Log" reports
                        // completion instead.
                        if (pct > xferReported && pct < 100)
                        {
                            if (verboseBLE) PasteMessageToTop("\n" + pct.ToString() + "% ");
                            else
                            {
                                if (xferLength > 0)
                                {
                                    MessageUser = "Retrieving data " + pct.ToString() + "% complete of " + xferLength.ToString() + " samples";
                                    
                                }
                                else
                                {
                                    MessageUser = "Retrieving data";
                                }
                            }
                            xferReported = pct;
                        }
                        else if (verboseBLE) PasteMessageToTop(".");
                    }
                    else
                    {
                        if (verboseBLE) PasteMessageToTop(".");
                    }
				}
			}

			// End of log moves the state to HAS_LOG, which marks the download as finished for the
			// read and real-time sequences.
			if (reading.Contains("End of Log"))
			{
				if (BLESequence == SEQ_READ_NORVOLOR || BLESequence == SEQ_REAL_TIME)
				{
                    if (verboseBLE) PasteMessageToTop("Data retrieval 100% complete");
                    StateOfBLE = App.BLE_NORVOLOR_HAS_LOG;
                }
            }
        }

		private void PostProcessData()
		{
            // process timestamps and time to convert sample reading into time stamp
            // TimeStamps are not exact, they are sent with a couple of seconds lag.  We need to process them
            // and extrapolate normalized timestamps.  We start at the top and work down to the bottom.
            // The bottom is either the last reading on the device or the device has no readings (first time).
            // if the first group is sample 1 then the first timestamp will be 0 and needs a fixup.  = replace 0 with time of restore
            // and sample period is 3.
            // if not sample 1, we start at current time.  all other data are "last seen" data.
            int distanceFakedBack = 0;
			// Each entry is (index in NorvoLorLog, anchor unix time, count of Logged_Data records
			// since the previous anchor). The segment pass divides the time gap between two
			// anchors by that count to get a per-sample period.
			List<Tuple<int, int, int>> TimeStampSpan = new List<Tuple<int, int, int>>();
            // NeedsPositive holds the anchors actually used by the segment pass. For a first group
            // it is TimeStampSpan with a computed starting anchor at index 0 put in front.
            List<Tuple<int, int, int>> NeedsPositive = new List<Tuple<int, int, int>>();
            // bottom starts as the current UTC time in unix seconds. It becomes the closing
            // anchor, and in the case with no anchors it is the cursor walked backwards.
            int bottom = ConvertDateTime2Unix(DateTime.Now.ToUniversalTime());
			// LastTime keeps that same "now" as the upper limit for every final timestamp and as
			// each record's DownloadTimeStamp.
			int LastTime = bottom;

            // 3600 seconds is the default period until a Sample_Period or W2_Status record, or the
            // stored history, supplies one.
            int recordingPeriod = 3600;
            // Timestamp holds the most recently parsed anchor time. Records that match no other
            // branch below copy it.
            int Timestamp = 0;
            // POSITIVETIMESSEEN is reused in the segment pass as a per-segment flag marking the
            // first Logged_Data record.
            bool POSITIVETIMESSEEN = false;
            // Stays true only when this download starts a new group, meaning there is no stored
            // history or the first record's Sample is 0.
            bool firstGroupSample = true;

            if (consoleOutput) Console.WriteLine("Post Process - Entry");

            // When history exists and the log does not start at sample 0, the download continues
            // the stored series, so the last stored reading becomes the first anchor.
            if (App.UUIDSpecificLogReadings.Count > 0 && NorvoLorLog[0].Sample != 0)
            {
                firstGroupSample = false; // this is the top of the first group
                // we are not top group, drop starting unix date to end of previous unix/overall/etc
                int lastStoredIndex = App.UUIDSpecificLogReadings.Count - 1;
                // Checks ten times and steps back past at most ten trailing records whose
                // RecordType contains "Note", so the anchor comes from a real reading.
                for (int i = 0; i < 10; i++)
                {
                    if (App.UUIDSpecificLogReadings[lastStoredIndex].RecordType.Contains("Note"))
                    {
                        lastStoredIndex--;
                    }
                    
                }

                Timestamp = App.UUIDSpecificLogReadings[lastStoredIndex].Unix_Time;
                // The seed anchor sits at index 0 with a count of 0, so the first segment's period
                // comes from the Logged_Data count at the next anchor.
                TimeStampSpan.Add(new Tuple<int, int, int>(0, Timestamp, 0));
                recordingPeriod = App.UUIDSpecificLogReadings[lastStoredIndex].loggingPeriod;
                // A leading record that is not Logged_Data takes on the stored reading's values
                // and the next Sample number, so the series carries on without a gap.
                if (!NorvoLorLog[0].RecordType.Contains("Logged_Data"))
                {
                    NorvoLorLog[0].Unix_Time = App.UUIDSpecificLogReadings[lastStoredIndex].Unix_Time;
                    NorvoLorLog[0].Sample = App.UUIDSpecificLogReadings[lastStoredIndex].Sample + 1;
                    NorvoLorLog[0].Battery = App.UUIDSpecificLogReadings[lastStoredIndex].Battery;
                    NorvoLorLog[0].Temperature = App.UUIDSpecificLogReadings[lastStoredIndex].Temperature;
                    NorvoLorLog[0].Humidity = App.UUIDSpecificLogReadings[lastStoredIndex].Humidity;
                    NorvoLorLog[0].Weight = App.UUIDSpecificLogReadings[lastStoredIndex].Weight;
                    NorvoLorLog[0].WeightL = App.UUIDSpecificLogReadings[lastStoredIndex].WeightL;
                    NorvoLorLog[0].WeightLRaw = App.UUIDSpecificLogReadings[lastStoredIndex].WeightLRaw;
                    NorvoLorLog[0].WeightR = App.UUIDSpecificLogReadings[lastStoredIndex].WeightR;
                    NorvoLorLog[0].WeightRRaw = App.UUIDSpecificLogReadings[lastStoredIndex].WeightRRaw;
                    NorvoLorLog[0].WeightL2 = App.UUIDSpecificLogReadings[lastStoredIndex].WeightL2;
                    NorvoLorLog[0].WeightR2 = App.UUIDSpecificLogReadings[lastStoredIndex].WeightR2;
                }
            }
            if (consoleOutput) Console.WriteLine("Post Process - Going forward");
            // going forward through history;
            for (int i = 0; i < NorvoLorLog.Count; i++)
			{
                if (consoleOutput)
                {
                    Console.WriteLine("Post Process - Going forward " + i.ToString() + " : " + NorvoLorLog[i].RecordType);
                    if (i>416)
                    {
                        Console.WriteLine("Stop");

                    }
                }
                // Each record first gets the period in force; the branches below may replace it.
                NorvoLorLog[i].loggingPeriod = recordingPeriod;
                if (NorvoLorLog[i].RecordType.Contains("Sample_Period"))
				{
                    try {
                        int colon = NorvoLorLog[i].Notes.IndexOf(":");
                        // The text after the first colon is the period. For example, a note ending
                        // ":600" gives 600. Convert.ToInt16 throws above 32767 or on non-numeric
                        // text, and then the catch runs.
                        recordingPeriod = Convert.ToInt16(NorvoLorLog[i].Notes.Substring(colon + 1));
                        NorvoLorLog[i].loggingPeriod = recordingPeriod;
                        // Non-measurement records take the previous record's readings, so they
                        // carry those values instead of their own.
                        if (i > 0)
                        {
                            NorvoLorLog[i].Battery = NorvoLorLog[i - 1].Battery;
                            NorvoLorLog[i].Temperature = NorvoLorLog[i - 1].Temperature;
                            NorvoLorLog[i].Humidity = NorvoLorLog[i - 1].Humidity;
                            NorvoLorLog[i].Weight = NorvoLorLog[i - 1].Weight;
                            NorvoLorLog[i].WeightL = NorvoLorLog[i - 1].WeightL;
                            NorvoLorLog[i].WeightLRaw = NorvoLorLog[i - 1].WeightLRaw;
                            NorvoLorLog[i].WeightR = NorvoLorLog[i - 1].WeightR;
                            NorvoLorLog[i].WeightRRaw = NorvoLorLog[i - 1].WeightRRaw;
                            NorvoLorLog[i].WeightL2 = NorvoLorLog[i - 1].WeightL2;
                            NorvoLorLog[i].WeightR2 = NorvoLorLog[i - 1].WeightR2;
                            NorvoLorLog[i].ScaledWeight = NorvoLorLog[i - 1].ScaledWeight;
                            NorvoLorLog[i].WeightScaleFactor = NorvoLorLog[i - 1].WeightScaleFactor;
                        }
                        if (consoleOutput) Console.WriteLine("Post Process - Going forward Sample_period" + i.ToString() + " : " + NorvoLorLog[i].RecordType + " Sample Period: " + NorvoLorLog[i].loggingPeriod.ToString());
                    }
                    catch {
                        if (consoleOutput) Console.WriteLine("Post Process - Going forward Sample_period" + i.ToString() + "FAIL - CATCH");
                        // On failure only this record gets 3600; recordingPeriod keeps its earlier
                        // value for later records.
                        NorvoLorLog[i].loggingPeriod = 3600;
                    }
				}
				else if (NorvoLorLog[i].RecordType.Contains("Time_Stamp"))
				{
                    // find the timestamp, the point that has its real time stamp instead of time_last_seen.
                    // this is where we will anchor our past history.  use note field to get unix timestamp.
                    int colon = NorvoLorLog[i].Notes.IndexOf(":");
                    // This parse is not inside a try, so the text after the colon must be an
                    // integer. Timestamp is updated even when the value then fails the threshold
                    // test.
                    Timestamp = Convert.ToInt32(NorvoLorLog[i].Notes.Substring(colon + 1));
                    // Only values above 1000000000 become anchors. Smaller values are left as
                    // plain Timestamp values for the records that follow.
                    if (Timestamp > 1000000000)
                    {
                        POSITIVETIMESSEEN = true;
                        // The anchor records how many Logged_Data records came since the previous
                        // anchor; the counter then restarts from zero.
                        TimeStampSpan.Add(new Tuple<int, int, int>(i, Timestamp, distanceFakedBack));
                        NorvoLorLog[i].Unix_Time = Timestamp; // definate time, use it.
                        NorvoLorLog[i].loggingPeriod = recordingPeriod;
                        distanceFakedBack = 0;
                        if (i > 0)
                        {
                            NorvoLorLog[i].Battery = NorvoLorLog[i - 1].Battery;
                            NorvoLorLog[i].Temperature = NorvoLorLog[i - 1].Temperature;
                            NorvoLorLog[i].Humidity = NorvoLorLog[i - 1].Humidity;
                            NorvoLorLog[i].Weight = NorvoLorLog[i - 1].Weight;
                            NorvoLorLog[i].WeightL = NorvoLorLog[i - 1].WeightL;
                            NorvoLorLog[i].WeightLRaw = NorvoLorLog[i - 1].WeightLRaw;
                            NorvoLorLog[i].WeightR = NorvoLorLog[i - 1].WeightR;
                            NorvoLorLog[i].WeightRRaw = NorvoLorLog[i - 1].WeightRRaw;
                            NorvoLorLog[i].WeightL2 = NorvoLorLog[i - 1].WeightL2;
                            NorvoLorLog[i].WeightR2 = NorvoLorLog[i - 1].WeightR2;
                            NorvoLorLog[i].ScaledWeight = NorvoLorLog[i - 1].ScaledWeight;
                            NorvoLorLog[i].WeightScaleFactor = NorvoLorLog[i - 1].WeightScaleFactor;
                        }
                        if (consoleOutput) Console.WriteLine("Post Process - Going forward TimeStamp" + i.ToString() + " : " + NorvoLorLog[i].RecordType + " Sample Period: " + NorvoLorLog[i].loggingPeriod.ToString());
                    }
                    else if (consoleOutput) Console.WriteLine("Post Process - Going forward TimeStamp was not set");
                }
                
                // This test starts a new if chain. Sample_Period and Time_Stamp records therefore
                // also reach the final else below, which sets their Unix_Time to Timestamp and
                // copies the previous readings.
                if (NorvoLorLog[i].RecordType.Contains("W2_Status"))
                {
                    try
                    {
                        int colon = NorvoLorLog[i].Notes.IndexOf(":");
                        string msg = NorvoLorLog[i].Notes.Substring(colon + 1);
                        int tcolon = msg.IndexOf("T");
                        // Example: for a note "x:300 T:1700000000 A…", the text after the first
                        // colon is "300 T:1700000000 A…". The character just before T is dropped,
                        // which leaves "300".
                        recordingPeriod = Convert.ToInt16(msg.Substring(0, tcolon - 1));
                        NorvoLorLog[i].loggingPeriod = recordingPeriod;

                        colon = NorvoLorLog[i].Notes.IndexOf(":");
                        string msg2 = NorvoLorLog[i].Notes.Substring(colon + 1);

                        colon = msg2.IndexOf(":");
                        string msg3 = msg2.Substring(colon + 1);

                        int acolon = msg3.IndexOf("A");
                        // The text after the next colon, up to the character before A, is the
                        // anchor time; in the example it is 1700000000. Unlike Time_Stamp, no
                        // threshold is applied.
                        Timestamp = Convert.ToInt32(msg3.Substring(0, acolon-1));
                        POSITIVETIMESSEEN = true;
                        TimeStampSpan.Add(new Tuple<int, int, int>(i, Timestamp, distanceFakedBack));
                        NorvoLorLog[i].Unix_Time = Timestamp; // definate time, use it.
                        distanceFakedBack = 0;
                        if (i > 0)
                        {
                            NorvoLorLog[i].Battery = NorvoLorLog[i - 1].Battery;
                            NorvoLorLog[i].Temperature = NorvoLorLog[i - 1].Temperature;
                            NorvoLorLog[i].Humidity = NorvoLorLog[i - 1].Humidity;
                            NorvoLorLog[i].Weight = NorvoLorLog[i - 1].Weight;
                            NorvoLorLog[i].WeightL = NorvoLorLog[i - 1].WeightL;
                            NorvoLorLog[i].WeightLRaw = NorvoLorLog[i - 1].WeightLRaw;
                            NorvoLorLog[i].WeightR = NorvoLorLog[i - 1].WeightR;
                            NorvoLorLog[i].WeightRRaw = NorvoLorLog[i - 1].WeightRRaw;
                            NorvoLorLog[i].WeightL2 = NorvoLorLog[i - 1].WeightL2;
                            NorvoLorLog[i].WeightR2 = NorvoLorLog[i - 1].WeightR2;
                            NorvoLorLog[i].ScaledWeight = NorvoLorLog[i - 1].ScaledWeight;
                            NorvoLorLog[i].WeightScaleFactor = NorvoLorLog[i - 1].WeightScaleFactor;
                        }
                        if (consoleOutput) Console.WriteLine("Post Process - Going forward Sample_period" + i.ToString() + " : " + NorvoLorLog[i].RecordType + " Sample Period: " + NorvoLorLog[i].loggingPeriod.ToString());
                    }
                    catch
                    {
                        if (consoleOutput) Console.WriteLine("Post Process - Going forward Sample_period" + i.ToString() + "FAIL - CATCH");
                        // If the timestamp parse fails after the period was parsed,
                        // recordingPeriod keeps the new value and no anchor is added.
                        NorvoLorLog[i].loggingPeriod = 3600;
                    }
                }
                else if (NorvoLorLog[i].RecordType.Contains("Logged_Data"))
                {
                    // logged data, set period
                    if (firstGroupSample && i<2)
                    {
                        // In a new group, the records at index 0 and 1 get a period of 3.
                        NorvoLorLog[i].loggingPeriod = 3;
                    } else
                    {
                        NorvoLorLog[i].loggingPeriod = recordingPeriod;
                    }
                    // Counts the Logged_Data records since the last anchor; the next anchor stores
                    // this count.
                    distanceFakedBack++;
                }
                else
                {
                    // This branch is reached by every record that is neither W2_Status nor
                    // Logged_Data.
                    NorvoLorLog[i].Unix_Time = Timestamp;
                    NorvoLorLog[i].loggingPeriod = recordingPeriod;
                    if (i > 0)
                    {
                        NorvoLorLog[i].Battery = NorvoLorLog[i - 1].Battery;
                        NorvoLorLog[i].Temperature = NorvoLorLog[i - 1].Temperature;
                        NorvoLorLog[i].Humidity = NorvoLorLog[i - 1].Humidity;
                        NorvoLorLog[i].Weight = NorvoLorLog[i - 1].Weight;
                        NorvoLorLog[i].WeightL = NorvoLorLog[i - 1].WeightL;
                        NorvoLorLog[i].WeightLRaw = NorvoLorLog[i - 1].WeightLRaw;
                        NorvoLorLog[i].WeightR = NorvoLorLog[i - 1].WeightR;
                        NorvoLorLog[i].WeightRRaw = NorvoLorLog[i - 1].WeightRRaw;
                        NorvoLorLog[i].WeightL2 = NorvoLorLog[i - 1].WeightL2;
                        NorvoLorLog[i].WeightR2 = NorvoLorLog[i - 1].WeightR2;
                        NorvoLorLog[i].ScaledWeight = NorvoLorLog[i - 1].ScaledWeight;
                        NorvoLorLog[i].WeightScaleFactor = NorvoLorLog[i - 1].WeightScaleFactor;
                    }
                    if (consoleOutput) Console.WriteLine("Post Process - Going forward Unknown" + i.ToString() + " : " + NorvoLorLog[i].RecordType + " Sample Period: " + NorvoLorLog[i].loggingPeriod.ToString());
                }
            }

            // that should init edges, now close last entry, fill to bottom
            TimeStampSpan.Add(new Tuple<int, int, int>(NorvoLorLog.Count, bottom, distanceFakedBack));

            // TimeStampSpan holds only the closing entry when no anchor was found, which can
            // happen only for a first group. Times are then built backwards from now.
            if (consoleOutput) Console.WriteLine("Post Process - Going Backward");
            // now going backward through history;
            if (TimeStampSpan.Count == 1)
            {
                // special case, there are NO (zero) positive timestamps in this dataset, human must set something, other than 2 hours ago. Normalize to recording period.
                for (int i = NorvoLorLog.Count - 1; i >= 0; i--)
                {
                    // Walks from the newest record down to the oldest. A record that already has a
                    // time resets the cursor, and each record without one takes the cursor after
                    // any step back.
                    if (NorvoLorLog[i].Unix_Time == 0)
                    {
                        if (NorvoLorLog[i].RecordType.Contains("Logged_Data"))
                        {
                            if (App.currentlyConnectedNorvoLor.DeviceModel.Substring(0, 2).Contains("47") |
                                App.currentlyConnectedNorvoLor.DeviceModel.Substring(0, 2).Contains("49") | App.currentlyConnectedNorvoLor.DeviceModel.Substring(0, 2).Contains("52") |
                                App.currentlyConnectedNorvoLor.DeviceModel.Substring(0, 2).Contains("56") | App.currentlyConnectedNorvoLor.DeviceModel.Substring(0, 2).Contains("57") |
                                App.currentlyConnectedNorvoLor.DeviceModel.Substring(0, 2).Contains("58"))
                            {
                                // For example, with "47" models and three trailing Logged_Data
                                // records with period 600, the records get now−600, now−1200 and
                                // now−1800. The newest record also sits one period before now.
                                bottom -= NorvoLorLog[i].loggingPeriod;
                            }
                            else{
                                if (App.currentlyConnectedNorvoLor.FirmwareVersion < 2.31)
                                {
                                    bottom -= 3585;
                                }
                                else
                                {
                                    bottom -= 3480;
                                }
                            }
                        }
                        NorvoLorLog[i].Unix_Time = bottom;
                    }
                    else
                    {
                        // A record that already has a time, such as an anchor, becomes the new
                        // point to step back from.
                        bottom = NorvoLorLog[i].Unix_Time;
                    }
                }
            } else
            {
                // there are positive timestamps, normalize backwards
                int offset = 0;
                // For a first group the start is found by taking the first anchor's time and
                // subtracting each earlier Logged_Data period. For example, an anchor at T after
                // periods 3, 3, 600 and 600 gives T−1206.
                if (firstGroupSample)
                {
                    // this is the first timestamp found, typically 3585, 0 it out to call it the zero point
                    offset = TimeStampSpan[0].Item2; 
                    for (int i = TimeStampSpan[0].Item1; i >= 0; i--)
                    {
                        // go backwards to zero point
                        if (NorvoLorLog[i].RecordType.Contains("Logged_Data"))
                        {
                            int use = NorvoLorLog[i].loggingPeriod;
                            if (App.currentlyConnectedNorvoLor.DeviceModel.Substring(0, 2).Contains("47") |
                                App.currentlyConnectedNorvoLor.DeviceModel.Substring(0, 2).Contains("49") | App.currentlyConnectedNorvoLor.DeviceModel.Substring(0, 2).Contains("52") |
                                App.currentlyConnectedNorvoLor.DeviceModel.Substring(0, 2).Contains("56") | App.currentlyConnectedNorvoLor.DeviceModel.Substring(0, 2).Contains("57") |
                                App.currentlyConnectedNorvoLor.DeviceModel.Substring(0, 2).Contains("58"))
                            {
                                use = NorvoLorLog[i].loggingPeriod;
                            } else
                            {
                                // This if governs the whole if/else beneath it, so only a period
                                // of exactly 3600 is replaced, and the firmware version picks the
                                // replacement.
                                if (use == 3600)
                                if (App.currentlyConnectedNorvoLor.FirmwareVersion < 2.31)
                                {
                                    use = 3585;
                                }
                                else 
                                {
                                    use = 3480;
                                }
                            }
                            offset -= use;
                        }
                    }
                }

                // The computed start becomes an anchor at index 0 with count 0, and the first real
                // anchor's count then spreads the gap over the records before it.
                if (firstGroupSample)  NeedsPositive.Add(new Tuple<int, int, int>(0, offset, 0));
                for (int i = 0; i < TimeStampSpan.Count; i++) {
                    NeedsPositive.Add(new Tuple<int, int, int>(TimeStampSpan[i].Item1, TimeStampSpan[i].Item2, TimeStampSpan[i].Item3));
                }
                for (int i=0;i<NeedsPositive.Count-1;i++)
                {
                    if (consoleOutput) Console.WriteLine("TimeStampSpan:" + i.ToString() + " " + NeedsPositive[i].Item1.ToString() + " " + NeedsPositive[i].Item2.ToString() + " " + NeedsPositive[i].Item3.ToString());
                }

                if (consoleOutput) Console.WriteLine("Post Process - Segments");
                // for segments of fixed time lengths
                for (int i = 0; i < NeedsPositive.Count - 1; i++)
                {
                    // Each segment's period is the time between two anchors divided by the number
                    // of Logged_Data records before the later one. With no Logged_Data between
                    // them, the period falls back to 1 second.
                    if (NeedsPositive[i + 1].Item3 > 0)
                    {
                        // For example, anchors at 1700000000 and 1700036000 with 12 records
                        // between them give 3000. With 9 records the result is 4000, which the
                        // next step caps at 3600.
                        recordingPeriod = (NeedsPositive[i + 1].Item2 - NeedsPositive[i].Item2) / NeedsPositive[i + 1].Item3;
                        if (recordingPeriod > 3600) recordingPeriod = 3600;

                    }
                    else recordingPeriod = 1;
                    // Resetting the flag per segment means the first Logged_Data record keeps the
                    // anchor time, and each later one adds one period.
                    POSITIVETIMESSEEN = true;
                    int offsetseconds = 0;
                    int start = NeedsPositive[i].Item1;
                    int check = NeedsPositive[i + 1].Item1;
                    Timestamp = NeedsPositive[i].Item2;
                    if (consoleOutput) Console.WriteLine(i.ToString() + " " + start.ToString() + " " + check.ToString() + " " + recordingPeriod.ToString() + " " + NeedsPositive[i + 1].Item3.ToString());
                    // Fills the records from this anchor up to, but not including, the next
                    // anchor. Non-Logged_Data records take the current offset without adding to
                    // it.
                    for (int j = start; j < check; j++)
                    {
                        if (NorvoLorLog[j].RecordType.Contains("Logged_Data"))
                        {
                            // For example, for an anchor T followed by three Logged_Data records
                            // with a period of 600, the records get T, T, T+600 and T+1200.
                            if (!POSITIVETIMESSEEN)
                            {
                                offsetseconds += recordingPeriod;
                            } else POSITIVETIMESSEEN = false;  // indicate "done with first period" = this is how we know whether to restart offset
                        }
                        NorvoLorLog[j].Unix_Time = Timestamp + offsetseconds;
                        // secondsDownloaded keeps each record's offset from its segment's anchor.
                        NorvoLorLog[j].secondsDownloaded = offsetseconds;
                    }

                }
            }

            if (consoleOutput) Console.WriteLine("Post Process - Add alternate timestamps");
            // create double version of timestamps as well as local times in a string
            for (int i = 0; i < NorvoLorLog.Count; i++)
            {
                // No time may be later than the moment processing started.
                if (NorvoLorLog[i].Unix_Time > LastTime)  NorvoLorLog[i].Unix_Time = LastTime;
                
                // if download is begn performed a second time, and we know the prior download, backup.
                if (App.UUIDSpecificLogReadings.Count > 0)
                {
                    // Each time is raised to at least that of the newest stored reading, so times
                    // never go backwards across the history.
                    if (NorvoLorLog[i].Unix_Time < App.UUIDSpecificLogReadings[App.UUIDSpecificLogReadings.Count-1].Unix_Time) 
                        NorvoLorLog[i].Unix_Time = App.UUIDSpecificLogReadings[App.UUIDSpecificLogReadings.Count - 1].Unix_Time;
                }

                DateTime used = ConvertUnix2DateTime(NorvoLorLog[i].Unix_Time).ToLocalTime();
                int localUnixTime = ConvertDateTime2Unix(used);
                // Dividing the local seconds by 86400 gives days. Adding 25569 gives the
                // spreadsheet serial date, so 86400 seconds becomes 25570.0.
                NorvoLorLog[i].Excel_Time = localUnixTime / 86400.0 + 25569.0;
                NorvoLorLog[i].TimeStamp = used.ToLocalTime().ToString("MM/dd/yy HH:mm:ss");
                // Every record from this run carries the same DownloadTimeStamp.
                NorvoLorLog[i].DownloadTimeStamp = LastTime;
                // New records are added to the in-memory history before saving. Because of this,
                // the clamp above compares later records in this same download against earlier
                // ones as well as against the stored history.
                App.UUIDSpecificLogReadings.Add(NorvoLorLog[i]);
                if (consoleOutput) Console.WriteLine("#:" + NorvoLorLog[i].Sample.ToString() + " SP:" + NorvoLorLog[i].loggingPeriod.ToString() + " TS:" + NorvoLorLog[i].TimeStamp);
            }
            // Saving follows the loop, so every record has its final time and has been added to
            // the in-memory history first.
            SaveLogReadingCmd.Execute(NorvoLorLog);

            // The device summary takes its values from the last, newest record. An empty
            // NorvoLorLog would throw here, so this method assumes at least one record was
            // downloaded.
            App.currentDeviceBeingReviewed.Retrieved = NorvoLorLog[NorvoLorLog.Count - 1].Unix_Time;
			App.currentDeviceBeingReviewed.Battery = NorvoLorLog[NorvoLorLog.Count - 1].Battery;
			App.currentDeviceBeingReviewed.Elapsed = NorvoLorLog[NorvoLorLog.Count - 1].Sample;
			App.currentDeviceBeingReviewed.Temperature = (int)Math.Round(NorvoLorLog[NorvoLorLog.Count - 1].Temperature, 0);
			App.currentDeviceBeingReviewed.Humidity = NorvoLorLog[NorvoLorLog.Count - 1].Humidity;
			App.currentDeviceBeingReviewed.Weight = NorvoLorLog[NorvoLorLog.Count - 1].Weight;
            App.currentDeviceBeingReviewed.WeightScaleFactor = NorvoLorLog[NorvoLorLog.Count - 1].WeightScaleFactor;
            App.currentDeviceBeingReviewed.ScaledWeight = NorvoLorLog[NorvoLorLog.Count - 1].ScaledWeight;
            if (App.currentDeviceBeingReviewed.ScaledWeight == 0)
            {
                // When the newest record has no scaled weight, the weight is multiplied by the
                // factor instead; for example, 40 × 2.5 gives 100.
                App.currentDeviceBeingReviewed.ScaledWeight = (App.currentDeviceBeingReviewed.Weight * App.currentDeviceBeingReviewed.WeightScaleFactor);
            }
            App.currentDeviceBeingReviewed.SamplePeriod = NorvoLorLog[NorvoLorLog.Count - 1].loggingPeriod;
			App.currentDeviceBeingReviewed.ReadDate = DateTime.Now;
            App.currentDeviceBeingReviewed.Note = "Sync " + NorvoLorLog.Count.ToString() + " samples";

            if (consoleOutput) Console.WriteLine("Post Process - Plot");
            // The summary is complete before plotting and saving the device. NorvoLorLog is
            // cleared last because PlotData, both save commands and the summary all read from it.
            PlotData();
            SaveReadingCmd.Execute(App.currentDeviceBeingReviewed);
            NorvoLorLog.Clear();
            if (consoleOutput) Console.WriteLine("Post Process - Done");
        }
    }
}
