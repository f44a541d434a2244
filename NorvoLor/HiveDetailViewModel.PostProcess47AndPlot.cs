/*
 * Turns a freshly read device log into timestamped readings and draws them. PostProcess47Data
 * rebuilds each row's time from marker rows and copies every row into App.UUIDSpecificLogReadings.
 * It then saves the log and a device summary, calls PlotData, and clears NorvoLorLog. PlotData
 * reads the whole App.UUIDSpecificLogReadings list, recomputes scaled weights through
 * CorrectedWeight, fills the temperature, humidity and weight series, and sets axis ranges from
 * the model prefix and a weight average. It may also save the device again with a later retrieved
 * time, and both methods rely on the two Unix-seconds conversion helpers.
 */
using OxyPlot;
using OxyPlot.Annotations;
using OxyPlot.Axes;
using OxyPlot.Series;
using System;
using System.Linq;
using System.Threading;
using Xamarin.Forms;

namespace NorvoLor
{
    public partial class HiveDetailViewModel : BaseViewModel
    {
        /// <summary>
        /// Rebuilds timestamps for the freshly read NorvoLorLog in three passes, then saves, plots
        /// and clears it. The forward pass runs a clock from marker records and sample periods. The
        /// backward pass turns device-relative times into absolute ones. The last pass adds
        /// local-time formats. NorvoLorLog must be non-empty, because index 0 is read before any
        /// loop.
        /// </summary>
        private void PostProcess47Data()
        {
            // Times below this value are treated as device-relative counts and times at or above
            // it as absolute; the value is used only as that threshold.
            var defaultUnixTime = 1577836800;
            // Download time in true Unix seconds: ToUniversalTime gives a Utc value, so the
            // subtraction in ConvertDateTime2Unix needs no offset. It fills rows that have no time
            // and is stored on every row.
            var DownloadDateTimeUnix = ConvertDateTime2Unix(DateTime.Now.ToUniversalTime());
            int LastSamplePeriod = 0;
            // lastDocumentedUnixTime keeps the largest relative time, firstUnixTimeInDatabase the
            // smallest absolute one (0 means none yet), and secondUnixTimeInDatabase an absolute
            // time that pass 2 later reuses as its look-ahead time.
            int lastDocumentedUnixTime = 0;
            int firstUnixTimeInDatabase = 0;
            int secondUnixTimeInDatabase = 0;
            // Counts Logged_Data rows since the last Time_Stamp or W2_Status row, so the first
            // sample after a marker can get the short step.
            int quickPassedStarted = 0;
            int loggedDataCount = 0;
            // Running clock in seconds. Each row takes its value before the row's own record is
            // applied, so a sample's step first shows on the next row.
            int lastTimeStamp = 0;

            if (consoleOutput) Console.WriteLine("Post Process - Going forward");

            // Until a Sample_Period or W2_Status row is read, a log whose first row has Sample 0
            // steps 3600 seconds per sample; otherwise the step stays 0.
            if (NorvoLorLog[0].Sample == 0)
            {
                LastSamplePeriod = 3600;
            }
            for (int i = 0; i < NorvoLorLog.Count; i++)
            {
                NorvoLorLog[i].Unix_Time = lastTimeStamp;
                NorvoLorLog[i].loggingPeriod = LastSamplePeriod;

                // The record-type checks are separate ifs, so a RecordType containing several of
                // these names runs each matching block in this order. The text after the first
                // colon must parse as an Int32, or the exception leaves this method.
                if (NorvoLorLog[i].RecordType.Contains("Time_Stamp"))
                {
                    var colon = NorvoLorLog[i].Notes.IndexOf(":");
                    lastTimeStamp = Convert.ToInt32(NorvoLorLog[i].Notes.Substring(colon + 1));
                    NorvoLorLog[i].Unix_Time = lastTimeStamp;
                    quickPassedStarted = 0;
                }
                if (NorvoLorLog[i].RecordType.Contains("W2_Status"))
                {
                    try
                    {
                        var colon = NorvoLorLog[i].Notes.IndexOf(":");
                        // colon + 2 skips the colon and one character after it. The period ends at the
                        // next space. A missing space gives IndexOf -1, so Substring throws and
                        // the catch below handles it.
                        var periodText = NorvoLorLog[i].Notes.Substring(colon + 2);
                        var periodEnd = periodText.IndexOf(" ");
                        LastSamplePeriod = Convert.ToInt16(periodText.Substring(0, periodEnd));
                        // Rows 0 and 1 keep the running clock; later rows take the previous row's
                        // time, which the parse below replaces when it succeeds. A period parsed
                        // above stays in force even if the Time_Stamp parse then fails.
                        if (i > 1)
                        {
                            NorvoLorLog[i].Unix_Time = NorvoLorLog[i - 1].Unix_Time;
                        }
                        var stampIndex = NorvoLorLog[i].Notes.IndexOf("Time_Stamp:");
                        // stampIndex + 12 skips the 11 characters of "Time_Stamp:" plus one more. The value
                        // ends at the next space.
                        var stampText = NorvoLorLog[i].Notes.Substring(stampIndex + 12);
                        var stampEnd = stampText.IndexOf(" ");
                        lastTimeStamp = Convert.ToInt32(stampText.Substring(0, stampEnd));
                        NorvoLorLog[i].Unix_Time = lastTimeStamp;
                    }
                    catch
                    {
                        if (consoleOutput) Console.WriteLine("Failed TimeStamp " + NorvoLorLog[i].Notes);
                    }
                    // The quick-step counter resets even when parsing failed.
                    quickPassedStarted = 0;
                }
                if (NorvoLorLog[i].RecordType.Contains("Sample_Period"))
                {
                    var colon = NorvoLorLog[i].Notes.IndexOf(":");
                    // Convert.ToInt16 throws for values outside -32768..32767, and this block has
                    // no catch, so such a value ends the method.
                    LastSamplePeriod = Convert.ToInt16(NorvoLorLog[i].Notes.Substring(colon + 1));
                    if (i > 1)
                    {
                        NorvoLorLog[i].Unix_Time = NorvoLorLog[i - 1].Unix_Time;
                    }
                }
                
                if (NorvoLorLog[i].RecordType.Contains("Logged_Data"))
                {
                    quickPassedStarted++;
                    // A sample steps the clock 5 seconds when it is the first Logged_Data after a
                    // marker, or when its Sample is below 5 and the model's first two characters
                    // are a listed prefix. Any other sample steps by LastSamplePeriod.
                    // Substring(0, 2) needs a model of at least two characters. With
                    // Time_Stamp:100 and period 600, three samples get 100, 105 and 705.
                    if (quickPassedStarted == 1 | (NorvoLorLog[i].Sample < 5 & (App.currentlyConnectedNorvoLor.DeviceModel.Substring(0, 2).Contains("47") | App.currentlyConnectedNorvoLor.DeviceModel.Substring(0, 2).Contains("49") |
                    App.currentlyConnectedNorvoLor.DeviceModel.Substring(0, 2).Contains("52") | App.currentlyConnectedNorvoLor.DeviceModel.Substring(0, 2).Contains("56") | 
                    App.currentlyConnectedNorvoLor.DeviceModel.Substring(0, 2).Contains("57") | App.currentlyConnectedNorvoLor.DeviceModel.Substring(0, 2).Contains("58"))))
                    {
                        lastTimeStamp += 5;

                    }
                    else
                    {
                        lastTimeStamp += LastSamplePeriod;
                    }
                }

                // Relative times only raise lastDocumentedUnixTime; absolute times only feed the
                // other two trackers.
                if (NorvoLorLog[i].Unix_Time < defaultUnixTime)
                {
                    if (NorvoLorLog[i].Unix_Time > lastDocumentedUnixTime) lastDocumentedUnixTime = NorvoLorLog[i].Unix_Time;
                } else
                {
                    if (firstUnixTimeInDatabase == 0 || NorvoLorLog[i].Unix_Time < firstUnixTimeInDatabase) firstUnixTimeInDatabase = NorvoLorLog[i].Unix_Time;
                    // Every absolute time is above any value lastDocumentedUnixTime can hold, so
                    // this test always passes and secondUnixTimeInDatabase ends as the last
                    // absolute time in list order.
                    if (NorvoLorLog[i].Unix_Time > lastDocumentedUnixTime) secondUnixTimeInDatabase = NorvoLorLog[i].Unix_Time;
                }
                if (consoleOutput) Console.WriteLine("Post Process Pass 1C " + i.ToString() + " : " + NorvoLorLog[i].Temperature.ToString("000.00") + " : " + NorvoLorLog[i].RecordType + "   Sample Period:" + NorvoLorLog[i].loggingPeriod.ToString() + " Timestamp:" + NorvoLorLog[i].Unix_Time.ToString());
            }

            if (consoleOutput) Console.WriteLine("Post Process - Going Backward");

            // The offset maps the largest relative time onto the smallest absolute time. With no
            // absolute row, secondUnixTimeInDatabase is still 0, so the offset maps it onto the
            // download time instead: a row 1000 seconds before the largest relative time lands
            // 1000 seconds before the download.
            var unixTimestampCorrectionFactor = firstUnixTimeInDatabase - lastDocumentedUnixTime;
            if (secondUnixTimeInDatabase < defaultUnixTime)
            {
                unixTimestampCorrectionFactor = DownloadDateTimeUnix - lastDocumentedUnixTime;
            }
            if (consoleOutput) Console.WriteLine("unixTimestampCorrectionFactor: " + unixTimestampCorrectionFactor.ToString());
            // Time handed backwards to rows that have no time; it starts at the download time and
            // follows each timed row.
            int savedUnixTime = DownloadDateTimeUnix;

            // Walking from the newest row lets each absolute row set the offset used for the
            // relative rows before it.
            for (int i = NorvoLorLog.Count-1; i >=0 ; i--)
            {

                // A time of 0 means no clock was set yet. Such a row takes savedUnixTime, and each
                // further untimed row steps 3600 seconds earlier: three untimed last rows get D,
                // D-3600 and D-7200 for download time D.
                if (NorvoLorLog[i].Unix_Time == 0)
                {
                    NorvoLorLog[i].Unix_Time = savedUnixTime;
                    savedUnixTime -= 3600;
                }
                else if (NorvoLorLog[i].Unix_Time < defaultUnixTime)
                {
                    NorvoLorLog[i].Unix_Time = NorvoLorLog[i].Unix_Time + unixTimestampCorrectionFactor;
                    savedUnixTime = NorvoLorLog[i].Unix_Time;
                }
                else
                {
                    // An absolute row resets the offset so that lastDocumentedUnixTime maps onto
                    // this row's time for the rows before it.
                    unixTimestampCorrectionFactor = NorvoLorLog[i].Unix_Time - lastDocumentedUnixTime;
                    savedUnixTime = NorvoLorLog[i].Unix_Time;
                }
                // Every row except the last is given the next row's time, and its readings are
                // copied from the next row, when it is not Logged_Data or is later than that next
                // row. Each pass ends by setting secondUnixTimeInDatabase, so it holds the time
                // of row i+1.
                if (i<NorvoLorLog.Count-1& (NorvoLorLog[i].Unix_Time> secondUnixTimeInDatabase | !NorvoLorLog[i].RecordType.Contains("Logged_Data")))
                {
                    NorvoLorLog[i].Unix_Time = secondUnixTimeInDatabase;
                    NorvoLorLog[i].Battery = NorvoLorLog[i + 1].Battery;
                    NorvoLorLog[i].Temperature = NorvoLorLog[i + 1].Temperature;
                    NorvoLorLog[i].Humidity = NorvoLorLog[i + 1].Humidity;
                    NorvoLorLog[i].Weight = NorvoLorLog[i + 1].Weight;
                    NorvoLorLog[i].WeightL = NorvoLorLog[i + 1].WeightL;
                    NorvoLorLog[i].WeightLRaw = NorvoLorLog[i + 1].WeightLRaw;
                    NorvoLorLog[i].WeightR = NorvoLorLog[i + 1].WeightR;
                    NorvoLorLog[i].WeightRRaw = NorvoLorLog[i + 1].WeightRRaw;
                    NorvoLorLog[i].WeightL2 = NorvoLorLog[i + 1].WeightL2;
                    NorvoLorLog[i].WeightR2 = NorvoLorLog[i + 1].WeightR2;
                    NorvoLorLog[i].ScaledWeight = NorvoLorLog[i + 1].ScaledWeight;
                    NorvoLorLog[i].WeightScaleFactor = NorvoLorLog[i + 1].WeightScaleFactor;

                }
                secondUnixTimeInDatabase = NorvoLorLog[i].Unix_Time;
                if (consoleOutput) Console.WriteLine("Post Process Pass 2 " + i.ToString() + " : " + NorvoLorLog[i].Temperature.ToString("000.00") + " : " + NorvoLorLog[i].RecordType + "      Sample Period:" + NorvoLorLog[i].loggingPeriod.ToString() + " Timestamp:" + NorvoLorLog[i].Unix_Time.ToString());
            }
            if (consoleOutput) Console.WriteLine("Post Process - Add alternate timestamps");
            for (int i = 0; i < NorvoLorLog.Count; i++)
            {
                // ConvertUnix2DateTime already returns local time, so the extra ToLocalTime calls
                // here leave the value as is. ConvertDateTime2Unix ignores the kind, so
                // TimeStampUnix counts local wall-clock seconds: at UTC+2, Unix 0 gives 7200.
                var TimeStampDateTime = ConvertUnix2DateTime(NorvoLorLog[i].Unix_Time).ToLocalTime();

                var TimeStampUnix = ConvertDateTime2Unix(TimeStampDateTime);
                // Seconds become days, and 25569 is added: TimeStampUnix 86400 gives 25570.
                NorvoLorLog[i].Excel_Time = (TimeStampUnix / 86400.0) + 25569;
                NorvoLorLog[i].TimeStamp = TimeStampDateTime.ToLocalTime().ToString("MM/dd/yy HH:mm:ss");
                NorvoLorLog[i].DownloadTimeStamp = DownloadDateTimeUnix;
                // Rows are appended to the shared list that PlotData reads, so this must happen
                // before PlotData runs.
                App.UUIDSpecificLogReadings.Add(NorvoLorLog[i]);
                if (consoleOutput) Console.WriteLine("#:" + NorvoLorLog[i].Sample.ToString() + " SP:" + NorvoLorLog[i].loggingPeriod.ToString() + " TS:" + NorvoLorLog[i].TimeStamp);
            }

            // The log is saved before the clear at the end of this method.
            SaveLogReadingCmd.Execute(NorvoLorLog);

			// The device summary comes from the last row of the log, which the non-empty
			// precondition guarantees exists.
			App.currentDeviceBeingReviewed.Retrieved = NorvoLorLog[NorvoLorLog.Count - 1].Unix_Time;
			App.currentDeviceBeingReviewed.Battery = NorvoLorLog[NorvoLorLog.Count - 1].Battery;
			App.currentDeviceBeingReviewed.Elapsed = NorvoLorLog[NorvoLorLog.Count - 1].Sample;
			App.currentDeviceBeingReviewed.Temperature = (int)Math.Round(NorvoLorLog[NorvoLorLog.Count - 1].Temperature, 0);
			App.currentDeviceBeingReviewed.Humidity = NorvoLorLog[NorvoLorLog.Count - 1].Humidity;
			App.currentDeviceBeingReviewed.Weight = NorvoLorLog[NorvoLorLog.Count - 1].Weight;
			App.currentDeviceBeingReviewed.WeightScaleFactor = NorvoLorLog[NorvoLorLog.Count - 1].WeightScaleFactor;
			App.currentDeviceBeingReviewed.ScaledWeight = NorvoLorLog[NorvoLorLog.Count - 1].ScaledWeight;
			// A zero scaled weight falls back to raw weight times scale factor, e.g. 50 × 2 gives
			// 100.
			if (App.currentDeviceBeingReviewed.ScaledWeight == 0) App.currentDeviceBeingReviewed.ScaledWeight = App.currentDeviceBeingReviewed.Weight* App.currentDeviceBeingReviewed.WeightScaleFactor;
			App.currentDeviceBeingReviewed.SamplePeriod = NorvoLorLog[NorvoLorLog.Count - 1].loggingPeriod;
			App.currentDeviceBeingReviewed.ReadDate = DateTime.Now;
			App.currentDeviceBeingReviewed.Note = "Sync " + NorvoLorLog.Count.ToString() + " samples";

            if (consoleOutput) Console.WriteLine("Post Process - Plot");

            // PlotData replaces ScaledWeight on all readings, including the rows just added, and
            // may set Retrieved and save the device itself before the save below.
            PlotData();

			SaveReadingCmd.Execute(App.currentDeviceBeingReviewed);
            // Clearing the log list does not remove the rows already added to
            // App.UUIDSpecificLogReadings.
            NorvoLorLog.Clear();
            if (consoleOutput) Console.WriteLine("Post Process - Done");
        }


        /// <summary>
        /// Returns whole seconds since the Unix epoch for the wall-clock value. Subtract ignores
        /// DateTimeKind, so a local input gives local seconds. Convert.ToInt32 rounds to the
        /// nearest second and throws OverflowException outside the Int32 range.
        /// </summary>
        private int ConvertDateTime2Unix(DateTime DotNetTime)
        {
            return Convert.ToInt32(DotNetTime.Subtract(new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalSeconds);
        }
        /// <summary>
        /// The epoch value has Unspecified kind, which ToLocalTime treats as UTC, so the result is
        /// the local time for the given Unix seconds.
        /// </summary>
        private DateTime ConvertUnix2DateTime(int UnixTime)
        {
            return new DateTime(1970, 1, 1, 0, 0, 0, 0).AddSeconds(UnixTime).ToLocalTime();

        }

        /// <summary>
        /// Draws every reading in App.UUIDSpecificLogReadings onto the upper and lower plots,
        /// tracking the newest plotted time in NewestUnixTime.
        /// </summary>
        public void PlotData()
        {
            var tSeries = new LineSeries();
            var hSeries = new LineSeries();
            var wSeries = new LineSeries();
            // Annotations and NewestUnixTime are reset because the loops below rebuild them from
            // the whole list.
            upperPlot.Annotations.Clear();
            lowerPlot.Annotations.Clear();
            NewestUnixTime = 0;

            if (consoleOutput) Console.WriteLine("Post Process - Plot");

            for(int x=0;x<App.UUIDSpecificLogReadings.Count;x++)
            {
                // Every stored ScaledWeight is recomputed with the device's current scale factor
                // and temperature compensation, overwriting the values set during post processing.
                App.UUIDSpecificLogReadings[x].ScaledWeight = CorrectedWeight(App.UUIDSpecificLogReadings[x].Weight, App.currentDeviceBeingReviewed.WeightScaleFactor, App.currentDeviceBeingReviewed.WeightTempComp, App.UUIDSpecificLogReadings[x].Temperature, 60.0);
                App.UUIDSpecificLogReadings[x].WeightScaleFactor = App.currentDeviceBeingReviewed.WeightScaleFactor;
            }

            int PointCount = 0;
            double WeightAvg = 0;
            int PointSkip = 0;
            int PointSkipCount = 3;
            // Readings newer than this cutoff are all plotted; older ones are thinned.
            int Plot2monthsUnix = ConvertDateTime2Unix(DateTime.Now.AddMonths(-2).ToLocalTime());

            foreach (var h in App.UUIDSpecificLogReadings)
            {

                // Note rows become vertical lines on both plots and do not touch the thinning
                // counter.
                if (h.RecordType.Contains("Note"))
                {
                    var TruncText = "";
                    // On phones the label keeps only each colon with the two characters before it:
                    // "Open 12:30" gives "12:". A colon at index 0 or 1 is skipped.
                    if (Device.Idiom == TargetIdiom.Phone)
                    {
                        var loc = 0;
                        foreach (var q in h.Notes)
                        {
                            if (q == ':' && loc > 1)
                            {
                                TruncText += h.Notes.Substring(loc - 2, 3);
                            }
                            loc++;
                        }
                    }
                    else
                    {
                        TruncText = h.Notes;
                    }
                    upperPlot.Annotations.Add(new LineAnnotation()
                    {
                        Type = LineAnnotationType.Vertical,
                        X = DateTimeAxis.ToDouble(ConvertUnix2DateTime(h.Unix_Time).ToLocalTime()),
                        Color = OxyColors.Black,
                    }
                    );
                    // Only the lower line carries the label, placed at the bottom left of the
                    // line.
                    lowerPlot.Annotations.Add(new LineAnnotation()
                    {
                        Type = LineAnnotationType.Vertical,
                        X = DateTimeAxis.ToDouble(ConvertUnix2DateTime(h.Unix_Time).ToLocalTime()),
                        Color = OxyColors.Black,
                        TextLinePosition = 0.03,
                        Text = TruncText,
                        TextVerticalAlignment = OxyPlot.VerticalAlignment.Bottom,
                        TextHorizontalAlignment = OxyPlot.HorizontalAlignment.Left,

                    }
                    );
                }
                else
                {
                    PointSkip++;
                    // Old points are kept one in four, because PointSkip passes 3 on every fourth
                    // non-note row. A row newer than the cutoff is always kept and restarts the
                    // count. Rows other than Logged_Data still move the counter but add no point.
                    if (PointSkip > PointSkipCount | h.Unix_Time > Plot2monthsUnix)
                    {
                        PointSkip = 0;
                        if (h.RecordType.Contains("Logged_Data"))
                        {
                            if (Settings.UseCelcius)
                            {
                                // Celsius mode converts the stored temperature with (F - 32) × 5 /
                                // 9 and divides the weight by 2.2. The average uses the same
                                // divided weight.
                                tSeries.Points.Add(new OxyPlot.DataPoint(DateTimeAxis.ToDouble(ConvertUnix2DateTime(h.Unix_Time).ToLocalTime()), (h.Temperature - 32) * 5 / 9));
                                hSeries.Points.Add(new OxyPlot.DataPoint(DateTimeAxis.ToDouble(ConvertUnix2DateTime(h.Unix_Time).ToLocalTime()), h.Humidity));
                                wSeries.Points.Add(new OxyPlot.DataPoint(DateTimeAxis.ToDouble(ConvertUnix2DateTime(h.Unix_Time).ToLocalTime()), h.ScaledWeight / 2.2));
                                WeightAvg += h.ScaledWeight / 2.2;
                                if (h.Unix_Time > NewestUnixTime) NewestUnixTime = h.Unix_Time;
                            }
                            else
                            {
                                tSeries.Points.Add(new OxyPlot.DataPoint(DateTimeAxis.ToDouble(ConvertUnix2DateTime(h.Unix_Time).ToLocalTime()), h.Temperature));
                                hSeries.Points.Add(new OxyPlot.DataPoint(DateTimeAxis.ToDouble(ConvertUnix2DateTime(h.Unix_Time).ToLocalTime()), h.Humidity));
                                wSeries.Points.Add(new OxyPlot.DataPoint(DateTimeAxis.ToDouble(ConvertUnix2DateTime(h.Unix_Time).ToLocalTime()), h.ScaledWeight));
                                WeightAvg += h.ScaledWeight;
                                if (h.Unix_Time > NewestUnixTime) NewestUnixTime = h.Unix_Time;
                            }

                        }
                    }

                }
                // PointCount counts every row, notes included, so it ends equal to the list's
                // Count.
                PointCount++;
            }
            if (wSeries.Points.Count > 0)
            {
                // The average of the plotted weights is rounded down to tens, then 10 is added.
                // Example: 137.4 gives 140.
                WeightAvg = (int)(WeightAvg / wSeries.Points.Count) / 10 * 10 + 10;
            }
            // With more than 168 rows, the average is recomputed from the last 168 rows by index,
            // with notes and other record types included. Their weights are corrected afresh
            // rather than read from ScaledWeight.
            if (PointCount > (24 * 7))
            {
                WeightAvg = 0;
                for (int i = PointCount - (24 * 7); i < PointCount; i++)
                {
                    if (Settings.UseCelcius)
                    {

                        WeightAvg += CorrectedWeight(App.UUIDSpecificLogReadings[i].Weight, App.currentDeviceBeingReviewed.WeightScaleFactor, App.currentDeviceBeingReviewed.WeightTempComp, App.UUIDSpecificLogReadings[i].Temperature, 60.0) / 2.2;
                    }
                    else
                    {
                        WeightAvg += CorrectedWeight(App.UUIDSpecificLogReadings[i].Weight, App.currentDeviceBeingReviewed.WeightScaleFactor, App.currentDeviceBeingReviewed.WeightTempComp, App.UUIDSpecificLogReadings[i].Temperature, 60.0);

                    }
                }
                // The sum is divided by 168 and then rounded as above.
                WeightAvg = (int)(WeightAvg / (24 * 7)) / 10 * 10 + 10;

            }

            // Clamps the weight centre to 10..100 in Celsius mode and to 30..200 otherwise.
            if (Settings.UseCelcius)
            {
                if (WeightAvg < 10) WeightAvg = 10;
                if (WeightAvg > 100) WeightAvg = 100;
            }
            else
            {
                if (WeightAvg < 30) WeightAvg = 30;
                if (WeightAvg > 200) WeightAvg = 200;
            }

            // With more than 24 readings, the axes cannot scroll before the first reading. If that
            // reading is over 7 days (604800 seconds) before NewestUnixTime, the view opens on the
            // last 7 days.
            if (App.UUIDSpecificLogReadings.Count > 24)
            {
                upperPlot.Axes[0].AbsoluteMinimum = DateTimeAxis.ToDouble(ConvertUnix2DateTime(App.UUIDSpecificLogReadings[0].Unix_Time));
                lowerPlot.Axes[0].AbsoluteMinimum = DateTimeAxis.ToDouble(ConvertUnix2DateTime(App.UUIDSpecificLogReadings[0].Unix_Time));

                if (App.UUIDSpecificLogReadings[0].Unix_Time < NewestUnixTime - (7 * 24 * 60 * 60))
                {
                    upperPlot.Axes[0].Minimum = DateTimeAxis.ToDouble(ConvertUnix2DateTime(NewestUnixTime - (7 * 24 * 60 * 60)));
                    upperPlot.Axes[0].Maximum = DateTimeAxis.ToDouble(ConvertUnix2DateTime(NewestUnixTime));

                    lowerPlot.Axes[0].Minimum = DateTimeAxis.ToDouble(ConvertUnix2DateTime(NewestUnixTime - (7 * 24 * 60 * 60)));
                    lowerPlot.Axes[0].Maximum = DateTimeAxis.ToDouble(ConvertUnix2DateTime(NewestUnixTime));
                }
            }
            else
            {
                // With 24 or fewer readings, the scroll limit is one day before now.
                upperPlot.Axes[0].AbsoluteMinimum = DateTimeAxis.ToDouble(DateTime.Now.AddDays(-1.0).ToLocalTime());
                lowerPlot.Axes[0].AbsoluteMinimum = DateTimeAxis.ToDouble(DateTime.Now.AddDays(-1.0).ToLocalTime());
            }
            // Both app limits follow the lower plot's scroll minimum set just above.
            App.MinTagDateTime = DateTimeAxis.ToDateTime(lowerPlot.Axes[0].AbsoluteMinimum);
            App.MinEditDateTime = DateTimeAxis.ToDateTime(lowerPlot.Axes[0].AbsoluteMinimum);
            if (consoleOutput) Console.WriteLine("Post Process - Assign axis");

            if (App.UUIDSpecificLogReadings.Count > 0)
            {
                // With an empty model name the model number is inferred: 41 by default, 42 if the
                // humidity sum is above 0, and 43 if the weight sum is above 0, which wins. Only
                // the value 43 is tested later.
                var DeviceModel = 41;
                if (App.UUIDSpecificLogReadings[0].Model == "")
                {
                    double w = 0;
                    int h = 0;
                    foreach(var m in App.UUIDSpecificLogReadings)
                    {
                        h += m.Humidity;
                        w += m.Weight;
                    }
                    if (h > 0) DeviceModel = 42;
                    if (w > 0) DeviceModel = 43;
                }

                UpperPlot.Series.Clear();
                LowerPlot.Series.Clear();
                // The braced block after this if is not its body; it runs for every non-empty
                // list.
                if (App.UUIDSpecificLogReadings[0].Model.Contains("56-")) DeviceModel = 0;
                {
                    string st = App.UUIDSpecificLogReadings[0].Model;
                    // A two-character model gets a hyphen so it matches patterns like "43-".
                    if (App.UUIDSpecificLogReadings[0].Model.Length == 2) st += "-";
                    // Weight models put temperature on the upper plot and weight on the lower one;
                    // the humidity series is not added.
                    if (st.Contains("43-") | st.Contains("49-") | st.Contains("57-") | st.Contains("58-") | DeviceModel == 43)
                    {
                        tSeries.Color = OxyColor.FromRgb(29, 113, 0);
                        hSeries.Color = OxyColors.DeepSkyBlue;
                        wSeries.Color = OxyColor.FromRgb(29, 113, 0);
                        tSeries.Title = "Temperature";
                        hSeries.Title = "Humidity";
                        wSeries.Title = "Scaled Weight (SF=" + App.currentDeviceBeingReviewed.WeightScaleFactor.ToString("0.00") + ")";
                        UpperPlot.Series.Add(tSeries);
                        LowerPlot.Series.Add(wSeries);

                        // The weight axis runs from the rounded average plus 5 down to the average
                        // minus 10 or 20 in Celsius mode, and minus 20 or 40 otherwise. A
                        // Fahrenheit average of 140 gives 100..145.
                        if (Settings.UseCelcius)
                        {
                            lowerPlot.Axes[1].AbsoluteMaximum = 450;
                            lowerPlot.Axes[1].Maximum = (int)WeightAvg + 5;
                            if (WeightAvg < 500)
                            {
                                lowerPlot.Axes[1].Minimum = (int)WeightAvg - 10;
                            }
                            else
                            {
                                lowerPlot.Axes[1].Minimum = (int)WeightAvg - 20;
                            }
                        }
                        else
                        {
                            lowerPlot.Axes[1].AbsoluteMaximum = 1000;
                            lowerPlot.Axes[1].Maximum = (int)WeightAvg + 5;
                            if (WeightAvg < 100)
                            {
                                lowerPlot.Axes[1].Minimum = (int)WeightAvg - 20;
                            }
                            else
                            {
                                lowerPlot.Axes[1].Minimum = (int)WeightAvg - 40;
                            }
                        }
                    }
                    else if (st.Contains("41-") || st.Contains("52-"))
                    {
                        // Models 41 and 52 show temperature above and the untitled humidity series
                        // below, on a fixed 0..100 axis.
                        tSeries.Color = OxyColor.FromRgb(29, 113, 0);
                        hSeries.Color = OxyColor.FromRgb(29, 113, 0);
                        tSeries.Title = "Temperature";
                        hSeries.Title = "";
                        UpperPlot.Series.Add(tSeries);
                        LowerPlot.Series.Add(hSeries);


                        if (Settings.UseCelcius)
                        {
                            upperPlot.Axes[1].AbsoluteMaximum = 45;
                            upperPlot.Axes[1].Maximum = 45;
                            upperPlot.Axes[1].Minimum = 0;
                        }
                        else
                        {
                            upperPlot.Axes[1].AbsoluteMaximum = 120;
                            upperPlot.Axes[1].Maximum = 100;
                            upperPlot.Axes[1].Minimum = 0;
                        }
                        lowerPlot.Axes[1].AbsoluteMaximum = 100;
                        lowerPlot.Axes[1].Maximum = 100;
                        lowerPlot.Axes[1].Minimum = 0;

                    }
                    else if (st.Contains("47-"))
                    {
                        // Model 47 plots the humidity field below under the title Temperature
                        // Event State.
                        tSeries.Color = OxyColor.FromRgb(29, 113, 0);
                        hSeries.Color = OxyColor.FromRgb(29, 113, 0);
                        tSeries.Title = "Temperature";
                        hSeries.Title = "Temperature Event State";
                        UpperPlot.Series.Add(tSeries);
                        LowerPlot.Series.Add(hSeries);

                        if (Settings.UseCelcius)
                        {
                            upperPlot.Axes[1].AbsoluteMaximum = 45;
                            upperPlot.Axes[1].Maximum = 45;
                            upperPlot.Axes[1].Minimum = 0;
                        }
                        else
                        {
                            upperPlot.Axes[1].AbsoluteMaximum = 120;
                            upperPlot.Axes[1].Maximum = 100;
                            upperPlot.Axes[1].Minimum = 0;
                        }
                        lowerPlot.Axes[1].AbsoluteMaximum = 100;
                        lowerPlot.Axes[1].Maximum = 100;
                        lowerPlot.Axes[1].Minimum = 0;

                    }
                    else
                    {
                        // Any other model shows temperature above and humidity below with the same
                        // fixed ranges.
                        tSeries.Color = OxyColor.FromRgb(29, 113, 0);
                        hSeries.Color = OxyColor.FromRgb(29, 113, 0);
                        tSeries.Title = "Temperature";
                        hSeries.Title = "Humidity";
                        UpperPlot.Series.Add(tSeries);
                        LowerPlot.Series.Add(hSeries);
                        if (Settings.UseCelcius)
                        {
                            upperPlot.Axes[1].AbsoluteMaximum = 45;
                            upperPlot.Axes[1].Maximum = 45;
                            upperPlot.Axes[1].Minimum = 0;

                        }
                        else
                        {
                            upperPlot.Axes[1].AbsoluteMaximum = 120;
                            upperPlot.Axes[1].Maximum = 100;
                            upperPlot.Axes[1].Minimum = 0;
                        }
                        lowerPlot.Axes[1].AbsoluteMaximum = 100;
                        lowerPlot.Axes[1].Maximum = 100;
                        lowerPlot.Axes[1].Minimum = 0;
                    }
                }
            }
            else
            {
                // With no readings, both plots are left empty.
                UpperPlot.Series.Clear();
                LowerPlot.Series.Clear();
            }
            try
            {
                // InvalidatePlot(true) makes OxyPlot redraw with the updated series data; a
                // failure is only logged.
                UpperPlot.InvalidatePlot(true);
                LowerPlot.InvalidatePlot(true);
            }
            catch
            {
                System.Console.WriteLine("Crash during invalidate 8");
            }
            // Blocks the calling thread for one second before the retrieved-time check.
            Thread.Sleep(1000);
            // If the plot holds a sample newer than the stored retrieved time, the device record
            // is updated and saved again.
            if (App.currentDeviceBeingReviewed.Retrieved < NewestUnixTime)
            {
                App.currentDeviceBeingReviewed.Retrieved = NewestUnixTime;
                App.currentDeviceBeingReviewed.Note = "Update retrieved time";
                SaveReadingCmd.Execute(App.currentDeviceBeingReviewed);

            }
            if (consoleOutput) Console.WriteLine("Update Plot - Update Plot - going out");
        }
        /// <summary>
        /// Scales a raw weight by ScaleFactor after temperature compensation of TempCo / 100 per
        /// degree away from 60. With CalTemp 60, as every call here passes, the numerator is 1.
        /// Weight 100, TempCo 0.5, Temperature 80 and ScaleFactor 2 give 100 / 1.1 × 2 ≈ 181.8. A
        /// zero denominator yields infinity rather than an exception.
        /// </summary>
        public double CorrectedWeight(double Weight, double ScaleFactor, double TempCo, double Temperature, double CalTemp)
        {
            double tempCorrection = Weight * (1.0 + (CalTemp - 60.0) * TempCo / 100.0) / (1.0 + (Temperature - 60.0) * TempCo / 100.0);
            double scaleCorrection = ScaleFactor * tempCorrection;

            return (scaleCorrection);
        }
    }
}
