using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Text;
using System.Threading.Tasks;
using System.Windows.Input;
using System.Xml.Serialization;
using Xamarin.Forms;
using Acr.UserDialogs;

using Akavache;
using System.Reactive;
using System.Reactive.Linq;
using PCLStorage;

using NorvoLor;
using System.Runtime.CompilerServices;

namespace NorvoLor
{
    public class ImportCsvViewModel : BaseViewModel
    {
        private readonly IDataService _dataService;
        private List<NorvoLorLogReading> NorvoLorLog;
        private List<NorvoLorLogReading> NorvoLorLog2;
        public int numberOfRecords;

        private bool hasUUID = false;
        private bool hasModel = false;
        private bool hasRecordType = false;
        private bool hasUnixTime = false;
        private bool hasSample = false;
        private bool hasBattery = false;
        private bool hasMetric = false;
        private bool hasTemperature = false;
        private bool hasHumidity = false;
        private bool hasLoggingPeriod = false;
        private bool hasAppVersion = false;
        private bool f12 = false;


        // define setters and getters

        public string FWVer //Firmware Ver
        {
            get
            {
                return _FWVer;
            }

            set
            {
                _FWVer = value;
                RaisePropertyChanged("FWVer");
            }
        }

        public string MessageUser //local msg
        {
            get { return _MessageUser; }

            set { _MessageUser = value; OnPropertyChanged("MessageUser"); }
        }

        public string MessageUUID //local UUIDmsg
        {
            get { return _MessageUUID; }

            set { _MessageUUID = value; OnPropertyChanged("MessageUUID"); }
        }

        public string MessageSamples //local samples msg
        {
            get { return _MessageSamples; }

            set { _MessageSamples = value; OnPropertyChanged("MessageSamples"); }
        }

        string _FWVer = "UUID";
        string _MessageUser = "Reading CSV file\n";
        string _MessageUUID = "UUID: 12:34:56";
        string _MessageSamples = "Number of samples: 1234";

        public string localUUID = "";


        public ImportCsvViewModel()
        {

            _dataService = DependencyService.Get<IDataService>();
            MessageUUID = "00:00:00";
            MessageSamples = "0";

            NorvoLorLog = new List<NorvoLorLogReading>();
            NorvoLorLog2 = new List<NorvoLorLogReading>();

            // The file content is turned back into UTF-8 bytes so CsvParser can read it through a
            // StreamReader; readCSVdata parses the same content a second time, so numberOfRecords
            // counts every data row, including rows that later fail to import.
            using (StreamReader sr = new StreamReader(new MemoryStream(Encoding.UTF8.GetBytes(App._incomingFile.Content))))
            {
                // Fields are split on commas, with the double quote as the quote character; Item1
                // is the header row and Item2 holds the data rows.
                var headAndTail = CsvParser.ParseHeadAndTail(sr, ',', '\"');
                var header = headAndTail.Item1;
                var lines = headAndTail.Item2;
                int currentRecordNumber = 0;

                foreach (var line in lines)
                {
                    // A row shorter than the header is read as far as its fields go; readCSVdata
                    // reports it.
                    for (int i = 0; i < header.Count && i < line.Count; i++)
                    {
                        // Any column whose header contains "UUID" matches, and each row overwrites
                        // the previous value, so localUUID ends up as the last non-empty UUID in
                        // the file (for example, the UUID on row 500 of a 500-row file).
                        if (!string.IsNullOrEmpty(line[i]) && header[i].Contains("UUID")) //get the UUID for our logbook read
                        {
                            MessageUUID = "UUID: " + line[i];
                            localUUID = line[i];
                        }
                    }

                    currentRecordNumber++;
                }
                numberOfRecords = currentRecordNumber;
                MessageSamples = "Number of samples: " + numberOfRecords.ToString();
            }

            readCSVdata();
        }



        /// <summary>
        /// Builds one NorvoLorLogReading per CSV row, reports missing or unparseable rows in
        /// MessageUser, then leaves NorvoLorLog sorted by Unix_Time.
        /// </summary>
        void readCSVdata()
        {
            // MessageUser is reset here, and every later line of this method appends to it: a "."
            // for each complete record or an error line naming the record number.
            MessageUser = "Importing Data\n";
            using (StreamReader sr = new StreamReader(new MemoryStream(Encoding.UTF8.GetBytes(App._incomingFile.Content))))
            {
                var headAndTail = CsvParser.ParseHeadAndTail(sr, ',', '\"');
                var header = headAndTail.Item1;
                var lines = headAndTail.Item2;
                int currentRecordNumber = 0;

                foreach (var line in lines)
                {
                    try
                    {
                        // Each row gets a fresh reading, so any column that is absent or empty
                        // keeps the reading's default value.
                        NorvoLorLogReading br = new NorvoLorLogReading();

                        // The loop runs to header.Count rather than line.Count, so a row shorter
                        // than the header throws on line[i]; the catch below then reports it as an
                        // import error.
                        for (int i = 0; i < header.Count; i++)
                        {
                            // Empty cells are skipped, so their flag stays false and the
                            // completeness check below reports the row as missing data.
                            if (!string.IsNullOrEmpty(line[i]))
                            {
                                Console.WriteLine("{0}={1}", header[i], line[i]);

                                // Header names are matched exactly and case-sensitively, so
                                // "unix_time" or "App Version" fall through to the default branch
                                // and that value is dropped.
                                switch (header[i])
                                {
                                    case "UUID":
                                        br.UUID = line[i];
                                        hasUUID = true;
                                        // Inside the switch, continue moves the for loop on to the
                                        // next column; it does not skip the rest of the row.
                                        continue;

                                    case "Model":
                                        // Surrounding quotes are stripped from Model, Record_Type,
                                        // App Ver and Notes, while UUID and TimeStamp are stored
                                        // as they appear in the file.
                                        br.Model = line[i].Replace(@"""", "");
                                        hasModel = true;
                                        continue;

                                    case "Record_Type":
                                        br.RecordType = line[i].Replace(@"""", "");
                                        hasRecordType = true;
                                        continue;

                                    case "DownloadTimeStamp":
                                        // Convert.ToInt32 throws on text such as "12.5" or on
                                        // values beyond the int range; the exception abandons the
                                        // whole row through the catch below.
                                        br.DownloadTimeStamp = Convert.ToInt32(line[i]);
                                        continue;

                                    case "TimeStamp":
                                        br.TimeStamp = line[i];
                                        continue;

                                    case "Local_Excel_Time":
                                        br.Excel_Time = Convert.ToDouble(line[i]);
                                        continue;

                                    case "Unix_Time":
                                        br.Unix_Time = Convert.ToInt32(line[i]);
                                        hasUnixTime = true;
                                        continue;

                                    case "Sample":
                                        br.Sample = Convert.ToInt32(line[i]);
                                        hasSample = true;
                                        continue;

                                    case "Battery":
                                        br.Battery = Convert.ToInt32(line[i]);
                                        hasBattery = true;
                                        continue;

                                    case "Metric":
                                        // Convert.ToBoolean accepts "True" or "false" in any
                                        // letter case, but text such as "1" or "yes" throws and
                                        // the row is rejected.
                                        br.Metric = Convert.ToBoolean(line[i]);
                                        hasMetric = true;
                                        continue;

                                    case "Temperature":
                                        br.Temperature = Convert.ToDouble(line[i]);
                                        hasTemperature = true;
                                        continue;

                                    case "Humidity":
                                        // Humidity is read as a double and then rounded to an int
                                        // with ties going to the even neighbour: "45.5" becomes
                                        // 46, and "44.5" becomes 44.
                                        double humidity = Convert.ToDouble(line[i]);
                                        br.Humidity = Convert.ToInt32(humidity);
                                        hasHumidity = true;
                                        continue;

                                    case "WeightLRaw":
                                        br.WeightLRaw = Convert.ToInt32(line[i]);
                                        continue;

                                    case "WeightRRaw":
                                        br.WeightRRaw = Convert.ToInt32(line[i]);
                                        continue;

                                    case "WeightL":
                                        br.WeightL = Convert.ToDouble(line[i]);
                                        continue;

                                    case "WeightR":
                                        br.WeightR = Convert.ToDouble(line[i]);
                                        continue;

                                    case "Weight":
                                        br.Weight = Convert.ToDouble(line[i]);
                                        continue;

                                    case "Weight_Scale_Factor":
                                        br.WeightScaleFactor = Convert.ToDouble(line[i]);
                                        continue;

                                    case "Scaled_Weight":
                                        br.ScaledWeight = Convert.ToDouble(line[i]);
                                        continue;

                                    case "Logging_Period":
                                        br.loggingPeriod = Convert.ToInt32(line[i]);
                                        hasLoggingPeriod = true;
                                        continue;

                                    case "App Ver":
                                        br.ApplicationVersion = line[i].Replace(@"""", ""); ;
                                        hasAppVersion = true;
                                        continue;

                                    case "Notes":
                                        br.Notes = line[i].Replace(@"""", "");
                                        continue;

                                    default:
                                        // An unrecognised header ends the switch with break, and
                                        // the for loop then moves on to the next column exactly as
                                        // it does after continue.
                                        Console.WriteLine("Did not find " + line[i]);
                                        break;
                                }
                            }
                        }
                        br.Signal = 0; //fill it in, otherwise we get a DB warning
                        // The reading is added before the completeness check, so rows with missing
                        // fields are still imported and saved; only rows that threw are left out
                        // of NorvoLorLog.
                        NorvoLorLog.Add(br);
                        currentRecordNumber++;
                        Console.WriteLine("------------- " + currentRecordNumber.ToString());
                        // Only these eleven columns are required; the weight columns, TimeStamp,
                        // Local_Excel_Time, DownloadTimeStamp and Notes may be empty without an
                        // error.
                        if (hasUUID && hasModel && hasRecordType && hasUnixTime && hasSample && hasBattery && hasMetric && hasTemperature && hasHumidity && hasLoggingPeriod && hasAppVersion)
                        {
                            MessageUser += ".";
                        }
                        else
                        {
                            MessageUser += "\nError - missing data in record # " + currentRecordNumber.ToString() + "\n";
                        }
                        // The flags are fields rather than locals, so they must be cleared after
                        // each row; otherwise one complete row would make every later row look
                        // complete.
                        hasUUID = false;
                        hasModel = false;
                        hasRecordType = false;
                        hasUnixTime = false;
                        hasSample = false;
                        hasBattery = false;
                        hasMetric = false;
                        hasTemperature = false;
                        hasHumidity = false;
                        hasLoggingPeriod = false;
                        hasAppVersion = false;
                        f12 = false;
                    }
                    catch
                    {
                        // The counter also advances on failure, so record numbers in the messages
                        // match each row's position after the header. For example, if the third
                        // row throws, the next success is reported as record 4.
                        currentRecordNumber++;
                        MessageUser += "\nError importing record # " + currentRecordNumber.ToString() + "\n";
                        hasUUID = hasModel = hasRecordType = hasUnixTime = hasSample = hasBattery = hasMetric = hasTemperature = hasHumidity = hasLoggingPeriod = hasAppVersion = f12 = false;
                    }
                }
                MessageUser += "\nCSV Import complete\n";
            }

            //we now have the list from the CSV file, but it is not sorted. sort it
            var sortedItems = from item in NorvoLorLog orderby item.Unix_Time select item;
            // The LINQ orderby is stable, so readings with the same Unix_Time keep their file
            // order. The sorted result is copied out and back so that NorvoLorLog itself ends up
            // in time order.
            NorvoLorLog2.Clear();
            foreach (var item in sortedItems)
            {
                NorvoLorLog2.Add(item);
            }

            NorvoLorLog.Clear();
            foreach (var item in NorvoLorLog2)
            {
                NorvoLorLog.Add(item);
            }
        }

        /// <summary>
        /// The signature matches EventHandler&lt;string&gt;, and the method forwards the message
        /// text straight to MessageUser so the page shows it.
        /// </summary>
        void dbMessageQueue(object sender, string e)
        {
            MessageUser = e;
        }

        /// <summary>
        /// Each read of the property builds a new Command whose lambda awaits addCSV, so the whole
        /// confirm, device-check and save sequence runs on every execution.
        /// </summary>
        public ICommand addCSVCommand
        {
            get
            {
                return new Command(async () =>
                {
                    await addCSV();
                });
            }
        }

        public ICommand ReplaceHbHDataCommand
        {
            get
            {
                // The lambda runs ReplaceHbHData, which needs the device to already be in
                // App.MostRecentNorvoLorReadings.
                return new Command(async () =>
                {
                    await ReplaceHbHData();
                });
            }
        }

        /// <summary>
        /// The command parameter is ignored; the whole sorted NorvoLorLog is saved.
        /// </summary>
        Command SaveLogReadingCmd
        {
            get
            {
                return new Command(async (obj) =>
                {
                    await SaveLogData(NorvoLorLog);
                });
            }
        }

        /// <summary>
        /// The command parameter is ignored; the localUUID field is passed to ReplaceLogData, even
        /// though ReplaceHbHData also hands it to Execute.
        /// </summary>
        Command ReplaceLogDataCmd
        {
            get
            {
                return new Command(async (obj) =>
                {
                    await ReplaceLogData(localUUID);
                });
            }
        }


        /// <summary>
        /// The user is asked to confirm the import, and a device record is created if the UUID is
        /// not yet known; after that every parsed reading is saved and MessageUser is set.
        /// </summary>
        private async Task addCSV()
        {
            var result = await UserDialogs.Instance.ConfirmAsync("Do you want to add additional data that is contained in this CSV file to the current data stored in the app?",
                "Add data", "Import", "Cancel");

            if (result == false)
            {
                return; //canceled
            }

            //we need to create a new "device" in our database, so the graphs will show up.
            //does this UUID exist in our list already?
            bool doesDeviceExist = false;
            // The loop has no break, so it scans every known reading; one matching Address is
            // enough to mark the device as existing.
            foreach (NorvoLorReading br in App.MostRecentNorvoLorReadings)
            {
                if (br.Address == localUUID)
                {
                    doesDeviceExist = true;
                }
            }

            if (doesDeviceExist == false)
            {
                // The new device record is seeded from an imported reading, so there must be one.
                if (NorvoLorLog.Count == 0)
                {
                    await UserDialogs.Instance.AlertAsync("No record of this CSV file could be imported.", "Error");
                    return;
                }
                var result1 = await UserDialogs.Instance.ConfirmAsync("This device is not in your list. Would you like to add it?",
                "Add device", "Add device", "Cancel");

                if (result1 == false)
                {
                    return; //canceled
                }

                // The new device record is seeded from the last reading, which after the sort is
                // the newest one.
                NorvoLorReading readingA = new NorvoLorReading();
                readingA.Address = localUUID;
                // RSSI, FWVersion, the calibration terms, CalTemperature and Retrieved are fixed
                // values here; only the model, elapsed sample, battery, humidity, temperature,
                // period and weights come from the file.
                readingA.RSSI = -100;
                readingA.Model = NorvoLorLog.Last().Model; ;
                readingA.FWVersion = 99;
                readingA.Elapsed = NorvoLorLog.Last().Sample;
                readingA.Battery = NorvoLorLog.Last().Battery;
                readingA.Humidity = NorvoLorLog.Last().Humidity;
                // The double temperature is rounded to an int with ties going to even: 71.5
                // becomes 72, and 72.5 also becomes 72.
                readingA.Temperature = Convert.ToInt32(NorvoLorLog.Last().Temperature);
                readingA.ReadDate = DateTime.Now;
                readingA.WeightScaleFactor = 2;  //this will get adjusted once they connect it to their account
                readingA.WeightTempComp = 0;
                readingA.LeftB = 0;
                readingA.LeftM = 0;
                readingA.RightB = 0;
                readingA.RightM = 0;
                readingA.CalTemperature = 72;
                readingA.HideDevice = false;
                readingA.Retrieved = 0;
                readingA.SamplePeriod = NorvoLorLog.Last().loggingPeriod;
                double temp = NorvoLorLog.Last().Weight;
                // Weight is rounded to two decimals, for example 12.3456 becomes 12.35, while
                // ScaledWeight is copied without rounding.
                readingA.Weight = Math.Round(temp, 2);
                readingA.ScaledWeight = NorvoLorLog.Last().ScaledWeight;
              
                //save the most current reading to the database
                await _dataService.SaveReading(readingA);
            }
            // The status message is set once the save has finished.
            await SaveLogData(NorvoLorLog);

            MessageUser = "Import complete";
        }


        /// <summary>
        /// The device must already be listed before its stored log data can be replaced, and two
        /// confirmations are needed before anything is deleted.
        /// </summary>
        private async Task ReplaceHbHData()
        {

            //does this UUID exist in our list already?
            bool doesDeviceExist = false;
            // The same UUID lookup as in addCSV, but here a missing device stops the operation
            // instead of creating a new device record.
            foreach (NorvoLorReading br in App.MostRecentNorvoLorReadings)
            {
                if (br.Address == localUUID)
                {
                    doesDeviceExist = true;
                }
            }

            if (doesDeviceExist == false)
            {
                await UserDialogs.Instance.AlertAsync("This device does not exist in your list. Please use the ADD ADDITIONAL HBH DATA instead.", "Error");
                return;
            }

            var result1 = await UserDialogs.Instance.ConfirmAsync("Do you want to DELETE the current app data in order to " +
                "REPLACE it with this CSV data?",
                 "Delete/replace Data", "Replace", "Cancel");

            if (result1 == false)
            {
                return; //canceled
            }

            var result2 = await UserDialogs.Instance.ConfirmAsync("Are you really sure? We are going to delete the data for UUID: " + localUUID +
                        ". \n\nAfter it is deleted, we will add in the CSV data.\n\nPlease wait for the IMPORT COMPLETE message",
                        "REALLY SURE?", "I'm sure!", "Cancel");

            if (result2 == false)
            {
                return; //canceled
            }

            // MessageUUID already starts with "UUID: " once the constructor has found a UUID, so
            // the text reads like "Deleting UUID: … HbH data".
            MessageUser = "Deleting " + MessageUUID + " HbH data\n";
            // The delete and the re-save both run inside ReplaceLogData, in that order.
            ReplaceLogDataCmd.Execute(localUUID);
        }

        /// <summary>
        /// The parameter hides the field of the same name; callers pass the sorted field list, and
        /// the whole list is handed to the data service in one call.
        /// </summary>
        public async Task SaveLogData(List<NorvoLorLogReading> NorvoLorLog)
        {
            await _dataService.SaveMultipleLogReadings(NorvoLorLog);
        }



        /// <summary>
        /// The parameter hides the localUUID field. The delete is awaited before the save begins,
        /// so the two never overlap, and "Import complete" appears only after both have finished.
        /// </summary>
        public async Task ReplaceLogData(string localUUID)
        {
            await _dataService.DeleteSomeLogData(localUUID);

            await SaveLogData(NorvoLorLog);

            MessageUser = "Import complete";
        }
    }
}
