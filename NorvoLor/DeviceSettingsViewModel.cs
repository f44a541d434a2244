/*
 * Backs a device settings screen. It copies the reviewed device's hide flag and weight calibration
 * into App.desiredSettings and exposes commands bound to buttons. Those commands open action
 * sheets, export the device's log readings as an emailed CSV, rebuild the stored log history, and
 * push local records the server lacks. It shares state through App.currentDeviceBeingReviewed,
 * App.desiredSettings and App.UUIDSpecificLogReadings, and it reuses four list fields as scratch
 * buffers in RebuildDatabase and FullBioSync. Both of those long methods run their stages in a
 * fixed order and report their steps in a text log that is emailed at the end. Nested classes at
 * the bottom give the shapes that Json.NET fills from server replies.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.Diagnostics;
using System.Windows.Input;
using Xamarin.Forms;
using Acr.UserDialogs;
using Plugin.Messaging;
using PCLStorage;
using Newtonsoft.Json;
using System.Net.Http;

namespace NorvoLor
{
           
    /// <summary>
    /// Setting changes are staged in App.desiredSettings, not applied to the device object. Of the
    /// methods shown, only UpdateNorvoLorDevice copies a staged value, the hide flag, back onto
    /// App.currentDeviceBeingReviewed.
    /// </summary>
    public class DeviceSettingsViewModel : BaseViewModel
    {
      
        /// <summary>
        /// Resolved once in the constructor. It serves single reading saves, loading all log
        /// readings for an address, deleting a device's log data and bulk saves.
        /// </summary>
        readonly IDataService _dataService;

        /// <summary>
        /// Filled only by FullBioSync, with records converted from the server's paged data.
        /// RebuildDatabase never touches it.
        /// </summary>
        private System.Collections.Generic.List<NorvoLorLogReading> NorvoLorRebuildLogBIO;
        /// <summary>
        /// Working list of local records, minus those whose Notes mark them as retrieved from the
        /// server. Each rebuild stage rewrites it by clearing it and copying back the survivors
        /// held in NorvoLorRebuildLog1.
        /// </summary>
        private System.Collections.Generic.List<NorvoLorLogReading> NorvoLorRebuildLogBRM;
        /// <summary>
        /// Scratch list. Each rebuild stage collects the records it keeps here before they are
        /// copied back into NorvoLorRebuildLogBRM.
        /// </summary>
        private System.Collections.Generic.List<NorvoLorLogReading> NorvoLorRebuildLog1;
        /// <summary>
        /// Used only by FullBioSync. It holds the local records with no match among the server
        /// records, which is the set offered for upload.
        /// </summary>
        private System.Collections.Generic.List<NorvoLorLogReading> NorvoLorRebuildLog2;

        private string hideDeviceLabel = "";
       
        /// <summary>
        /// Text shown for the hide setting. The setter raises the change notification on every
        /// assignment, even when the value is unchanged.
        /// </summary>
        public string HideDeviceLabel
        {
           
            get { return hideDeviceLabel; }
            set
            {
                hideDeviceLabel = value;
                RaisePropertyChanged("HideDeviceLabel");
            }
        }

        private string sampleDurationLabel = "";
       
        /// <summary>
        /// Text shown for the sample rate. It is set in the constructor and by
        /// SampleDurationButton, which may reset it after a declined confirmation.
        /// </summary>
        public string SampleDurationLabel
        {
            
            get { return sampleDurationLabel; }
            set
            {
                sampleDurationLabel = value;
                RaisePropertyChanged("SampleDurationLabel");
            }
        }
      
        /// <summary>
        /// Seeds the staged settings from the reviewed device, so edits start from its current
        /// values. SamplePeriod is not copied from the device: the value already in
        /// App.desiredSettings is used, and it is only normalised.
        /// </summary>
        public DeviceSettingsViewModel()
        {
            // The data service implementation comes from the Xamarin.Forms DependencyService
            // registry, so one must be registered before this view model is built.
            _dataService = DependencyService.Get<IDataService>();
            // The hide flag is copied before the label is chosen, so the label reflects the
            // device's own state, not an earlier staged value.
            App.desiredSettings.HideDevice = App.currentDeviceBeingReviewed.HideDevice;
            if (App.desiredSettings.HideDevice)
            {
                HideDeviceLabel = "Show/Hide Device: Hide";
            }
            else
            {
                HideDeviceLabel = "Show/Hide Device: Show";
            }
            // Any period other than 300 or 900, including the power-off value 100000, is reset to
            // 3600 here.
            if (App.desiredSettings.SamplePeriod == 300 )
            {
                SampleDurationLabel = "Sample Rate: 5 minutes";
            }
            else if (App.desiredSettings.SamplePeriod == 900)
            {
                SampleDurationLabel = "Sample Rate: 15 minutes";
            } else
            {
                App.desiredSettings.SamplePeriod = 3600;
                SampleDurationLabel = "Sample Rate: 1 hour";
            }
            // These calibration values are copied unchanged. Nothing else in this class edits
            // them, so they pass through to whatever reads App.desiredSettings.
            App.desiredSettings.WeightScaleFactor = App.currentDeviceBeingReviewed.WeightScaleFactor;
            App.desiredSettings.WeightTempComp = App.currentDeviceBeingReviewed.WeightTempComp;
            App.desiredSettings.LeftB = App.currentDeviceBeingReviewed.LeftB;
            App.desiredSettings.RightB = App.currentDeviceBeingReviewed.RightB;
            App.desiredSettings.LeftM = App.currentDeviceBeingReviewed.LeftM;
            App.desiredSettings.RightM = App.currentDeviceBeingReviewed.RightM;
            
        }

        /// <summary>
        /// The caller supplies the reading object that becomes the log entry. The device's hide
        /// flag changes only in memory here, and the only save call is for the reading.
        /// </summary>
        public async Task UpdateNorvoLorDevice(NorvoLorReading _reading)
        {
            // The reading is saved only when the hide flag changed, and its Note is overwritten.
            if (App.desiredSettings.HideDevice != App.currentDeviceBeingReviewed.HideDevice)
            {
                // The device flag is updated before the save, so a second call with the same
                // staged value finds the two flags equal and writes nothing.
                App.currentDeviceBeingReviewed.HideDevice = App.desiredSettings.HideDevice;
              
                // The note is emptied first, so exactly one status sentence ends up in it.
                _reading.Note = "";
                if (App.currentDeviceBeingReviewed.HideDevice)
                {
                    _reading.Note = _reading.Note + "Device changed to hidden. ";
                }
                else
                {
                    _reading.Note = _reading.Note + "Device changed to shown. ";
                }
                // Stamped now, so the change is the device's newest reading.
                _reading.ReadDate = DateTime.Now;
                // Awaited, so the caller's await finishes only after the save task has finished.
                await _dataService.SaveReading(_reading);
            }
        }
        /// <summary>
        /// Each get builds a new Command.
        /// </summary>
        public ICommand hideDeviceCommand
        {
            get 
            {
                return new Command(async () =>
                {
                    await HideDeviceButton();
                });
            }
        }
        /// <summary>
        /// Runs SampleDurationButton, which may show up to two confirmation prompts after the rate
        /// action sheet.
        /// </summary>
        public ICommand sampleDurationCommand
        {
            get
            {
                return new Command(async () =>
                {
                    await SampleDurationButton();
                });
            }
        }
        /// <summary>
        /// Runs EditData, which only broadcasts a message for a subscriber elsewhere to act on.
        /// </summary>
        public ICommand editDataCommand
        {
            get
            {
                return new Command(async () =>
                {
                    await EditData();
                });
            }
        }
        /// <summary>
        /// Runs EmailHbHDataLog, which writes the CSV export and opens an email with it attached.
        /// </summary>
        public ICommand emailThisDatabaseCommand
        {
            get
            {
                return new Command(async () =>
                {
                    await EmailHbHDataLog();
                });
            }
        }
        /// <summary>
        /// Runs RebuildDatabase, which reloads, cleans, retimes and optionally re-saves this
        /// device's log readings.
        /// </summary>
        public ICommand RebuildDatabaseCommand
        {
            get
            {
                return new Command(async () =>
                {
                    await RebuildDatabase();
                });
            }
        }
        /// <summary>
        /// Calls FullBioSync with no argument, so the address defaults to
        /// App.currentDeviceBeingReviewed.Address.
        /// </summary>
        public ICommand FullBioSyncCommand
        {
            get
            {
              
                return new Command(async () =>
                {

                    await FullBioSync();
                 


                });
              
            }
        }

        /// <summary>
        /// Despite its name, this command runs Diagnostics, which sends the "Diagnostics" message.
        /// </summary>
        public ICommand calibrateScaleCommand
        {
            get
            {
                return new Command(async () =>
                {
                    await Diagnostics();
                });
            }
        }

        /// <summary>
        /// The CSV is written only after email support is confirmed. The subject gets a model
        /// prefix, the device address, and the hive name when the two differ, and the message goes
        /// to Settings.DefaultEmail.
        /// </summary>
        async Task EmailHbHDataLog()
        {
           
            string NorvoLorWord = "";
            // The email messenger comes from Plugin.Messaging. CanSendEmail gates everything
            // below, so on devices without email no file is written.
            var emailMessenger = CrossMessaging.Current.EmailMessenger;
            if (emailMessenger.CanSendEmail)
            {

                // The dump is awaited before the message is built, because its returned path
                // becomes the attachment.
                string dumpPath = await HbHDataDump();

                var emailMessageBuilder = new EmailMessageBuilder();
                emailMessageBuilder.BodyAsHtml("<h1>NorvoLor Data Dump</h1>");
                // The first matching model number decides the prefix, and anything unmatched is
                // labelled W2.
                if (App.currentDeviceBeingReviewed.Model.Contains("43"))
                {
                    NorvoLorWord = "NorvoLor-W ";
                }else if (App.currentDeviceBeingReviewed.Model.Contains("42"))
                {
                    NorvoLorWord = "NorvoLor-TH ";
                }
                else if (App.currentDeviceBeingReviewed.Model.Contains("41"))
                {
                    NorvoLorWord = "NorvoLor-T ";
                }
                else if (App.currentDeviceBeingReviewed.Model.Contains("47"))
                {
                    NorvoLorWord = "NorvoLor-T2 ";
                }
                else if (App.currentDeviceBeingReviewed.Model.Contains("56"))
                {
                    NorvoLorWord = "NorvoLor-TH2 ";
                }
                else if (App.currentDeviceBeingReviewed.Model.Contains("57"))
                {
                    NorvoLorWord = "NorvoLor-WPLUS ";
                }
                else if (App.currentDeviceBeingReviewed.Model.Contains("57"))
                {
                    NorvoLorWord = "NorvoLor-DIY ";
                }
                else
                {
                    NorvoLorWord = "NorvoLor-W2 ";
                }
                // The hive name goes in the subject only when it differs from the address.
                if (App.currentDeviceBeingReviewed.HiveName != App.currentDeviceBeingReviewed.Address)
                {
                    emailMessageBuilder.Subject(NorvoLorWord + App.currentDeviceBeingReviewed.Address + " " + App.currentDeviceBeingReviewed.HiveName);
                }
                else
                {
                    emailMessageBuilder.Subject(NorvoLorWord + App.currentDeviceBeingReviewed.Address);
                }
                // The recipient is Settings.DefaultEmail, the same address that FullBioSync uses
                // as the server login.
                emailMessageBuilder.To(Settings.DefaultEmail);
                System.Text.StringBuilder allLogOutputString = new System.Text.StringBuilder();
                allLogOutputString.AppendLine("Here is your NorvoLor Hour by Hour data.");
                emailMessageBuilder.BodyAsHtml(allLogOutputString.ToString());
                // Attaches the file written by HbHDataDump, with "csv" as the type argument.
                emailMessageBuilder.WithAttachment(dumpPath, "csv");

                emailMessenger.SendEmail(emailMessageBuilder.Build());
            }
            else
            {
                // In this branch no dump is created and the user sees an error instead.
                DialogService.ShowError("Sending email not supported on this device");
            }
        }
        /// <summary>
        /// Writes every record in App.UUIDSpecificLogReadings to a CSV and returns the file path.
        /// Each model family has its own column layout. The calibration variables below carry state
        /// from one row to the next.
        /// </summary>
        async Task<string> HbHDataDump()
        {
            // These fitted values are shared by all rows. The 49/58 layout prints them too, so
            // they show 0 unless an earlier 43/57 row fitted them.
            double _leftb = 0;
            double _leftm = 0;
            double _rightb = 0;
            double _rightm = 0;
            // The previous written row's left and right weights and raw readings, kept for the
            // two-point fit in the 43/57 branch.
            double wL1 = 0;
            double wR1 = 0;
            double rawL1 = 0;
            double rawR1 = 0;

            // The file goes to the external storage root and is overwritten on each export.
            IFolder rootFolder = await FileSystem.Current.GetFolderFromPathAsync(Android.OS.Environment.ExternalStorageDirectory.AbsolutePath);
            // ReplaceExisting means each export overwrites the previous NorvoLorHbHData.csv in the
            // same folder.
            IFile dumpFile = await rootFolder.CreateFileAsync("NorvoLorHbHData.csv", CreationCollisionOption.ReplaceExisting);

            // The whole file is built in memory and written once after the loop.
            System.Text.StringBuilder allLogOutputString = new System.Text.StringBuilder();
            // Counts every record that reaches a layout branch, whatever its battery value, so a
            // header is written before the first record only.
            int count = 0;

            // Rows follow the list's current order. Nothing is sorted here, so after a rebuild the
            // rows come out in the rebuilt order.
            foreach (NorvoLorLogReading _item in App.UUIDSpecificLogReadings)
            {
                // The column header is chosen from the first record's model only, and later rows
                // follow their own model's layout.
                if (_item.Model.Length > 1)
                {
                    // Branches are tried in order and the first match wins. A model containing
                    // both "41" and "56-" is written in the 41/47 layout, and one containing both
                    // "42" and "43" in the 42 layout.
                    if (_item.Model.Contains("41") | _item.Model.Contains("47"))
                    {
                        if (count == 0)
                        {
                            allLogOutputString.AppendLine("App Ver, UUID, Model, Record_Type, DownloadTimeStamp, TimeStamp, Local_Excel_Time, Unix_Time, Logging_Period, Sample, Metric, Battery, Temperature, Hive_Name, Notes");
                        }
                        count++;
                        // Only records with Battery below 230 are written.
                        if (_item.Battery < 230 & count >= 1)
                        {
                            // Hive_Name and Notes are wrapped in double quotes so commas inside
                            // them stay in one column. Temperature is written with six decimals
                            // and Battery with at least two digits.
                            allLogOutputString.AppendLine(_item.ApplicationVersion + "," + _item.UUID + ", " + _item.Model + ", " + _item.RecordType + ", " + _item.DownloadTimeStamp.ToString() + "," + _item.TimeStamp + "," + _item.Excel_Time.ToString("0000.0000") + ", " + _item.Unix_Time.ToString() + ", " + _item.loggingPeriod.ToString() + ", " + _item.Sample.ToString() + ", " + _item.Metric.ToString() + ", " + _item.Battery.ToString("00") + ", " + _item.Temperature.ToString("00.000000") + ", \"" + App.currentDeviceBeingReviewed.HiveName + "\", \"" + _item.Notes + "\"");
                        }
                    }
                    else if (_item.Model.Contains("56-"))
                    {
                        if (count == 0)
                        {
                            // In the data rows, the TemperatureState column is filled from Weight
                            // formatted with three integer digits.
                            allLogOutputString.AppendLine("App Ver, UUID, Model, Record_Type, DownloadTimeStamp, TimeStamp, Local_Excel_Time, Unix_Time, Logging_Period, Sample, Metric, Battery, Temperature, Humidity, TemperatureState, Hive_Name, Notes");
                        }
                        count++;
                        if (_item.Battery < 230 & count >= 1)
                        {
                            allLogOutputString.AppendLine(_item.ApplicationVersion + "," + _item.UUID + ", " + _item.Model + ", " + _item.RecordType + ", " + _item.DownloadTimeStamp.ToString() + "," + _item.TimeStamp + "," + _item.Excel_Time.ToString("0000.0000") + ", " + _item.Unix_Time.ToString() + ", " + _item.loggingPeriod.ToString() + ", " + _item.Sample.ToString() + ", " + _item.Metric.ToString() + ", " + _item.Battery.ToString("00") + ", " + _item.Temperature.ToString("00.000000") + ", " + _item.Humidity.ToString() + ", " + _item.Weight.ToString("000") + ", \"" + App.currentDeviceBeingReviewed.HiveName + "\", \"" + _item.Notes + "\"");
                        }
                    }
                    else if (_item.Model.Contains("42"))
                    {
                        if (count == 0)
                        {
                            // This layout has the 41/47 columns plus Humidity, with no weight
                            // columns.
                            allLogOutputString.AppendLine("App Ver, UUID, Model, Record_Type, DownloadTimeStamp, TimeStamp, Local_Excel_Time, Unix_Time, Logging_Period, Sample, Metric, Battery, Temperature, Humidity, Hive_Name, Notes");
                        }
                        count++;
                        if (_item.Battery < 230 & count >= 1)
                        {
                            allLogOutputString.AppendLine(_item.ApplicationVersion + "," + _item.UUID + ", " + _item.Model + ", " + _item.RecordType + ", " + _item.DownloadTimeStamp.ToString() + "," + _item.TimeStamp + "," + _item.Excel_Time.ToString("0000.0000") + ", " + _item.Unix_Time.ToString() + ", " + _item.loggingPeriod.ToString() + ", " + _item.Sample.ToString() + ", " + _item.Metric.ToString() + ", " + _item.Battery.ToString("00") + ", " + _item.Temperature.ToString("00.000000") + ", " + _item.Humidity.ToString() + ", \"" + App.currentDeviceBeingReviewed.HiveName + "\", \"" + _item.Notes + "\"");
                        }
                    }
                    else if (_item.Model.Contains("43") | _item.Model.Contains("57"))
                    {
                        if (count == 0)
                        {
                            // The last four columns hold the fitted slopes and intercepts, which
                            // change only when a new fit succeeds.
                            allLogOutputString.AppendLine("App Ver, UUID, Model, Record_Type, DownloadTimeStamp, TimeStamp, Local_Excel_Time, Unix_Time, Logging_Period, Sample, Metric, Battery, Temperature, Humidity, Scaled_Weight, Weight_Scale_Factor, Weight, WeightL, WeightLRaw, WeightR, WeightRRaw, Hive_Name, Notes, LeftM, LeftB, RightM, RightB");
                        }
                        count++;
                      
                        if (_item.Battery < 230 & count >= 1)
                        {
                            // Slope and intercept are fitted from two consecutive rows, only when
                            // both raw values changed and from the fourth counted row on. Example:
                            // weight 10 then 12, raw 1000 then 2000 gives m = 20000 and b = 4000.
                            // The results carry forward to later rows until refitted.
                            if (rawL1 != _item.WeightLRaw && rawR1 != _item.WeightRRaw && count > 3)
                            {
                                _leftm = (wL1 - _item.WeightL) / (rawL1 - _item.WeightLRaw) * (10*1000*1000);
                                _rightm = (wR1 - _item.WeightR) / (rawR1 - _item.WeightRRaw)* (10 * 1000 * 1000);
                                _leftb = (wL1 * (10 * 1000 * 1000) - rawL1 * _leftm) / _leftm;
                                _rightb = (wR1 * (10 * 1000 * 1000) - rawR1 * _rightm) / _rightm;
                               
                              
                            }
                            // The previous values are updated for each written row, whether or not
                            // a fit ran, so every fit pairs a row with the row written just before
                            // it. Rows filtered out by battery do not update them.
                            wL1 = _item.WeightL;
                            wR1 = _item.WeightR;
                            rawL1 = _item.WeightLRaw;
                            rawR1 = _item.WeightRRaw;



                            // The fitted values use the "00" format, which rounds them to whole
                            // numbers.
                            allLogOutputString.AppendLine(_item.ApplicationVersion + "," + _item.UUID + ", " + _item.Model + ", " + _item.RecordType + ", " + _item.DownloadTimeStamp.ToString() + "," + _item.TimeStamp + "," + _item.Excel_Time.ToString("0000.0000") + ", " + _item.Unix_Time.ToString() + ", " + _item.loggingPeriod.ToString() + ", " + _item.Sample.ToString() + ", " + _item.Metric.ToString() + ", " + _item.Battery.ToString("00") + ", " + _item.Temperature.ToString("00.000000") + ", " + _item.Humidity.ToString() + ", " + _item.ScaledWeight.ToString("00.000") + ", " + _item.WeightScaleFactor.ToString("00.00") + ", "  + _item.Weight.ToString("00.000") + ", " + _item.WeightL.ToString("00.000") + ", " + _item.WeightLRaw.ToString("00") + ", " + _item.WeightR.ToString("00.000") + ", " + _item.WeightRRaw.ToString("00") + ", \"" + App.currentDeviceBeingReviewed.HiveName + "\", \"" + _item.Notes + "\"," + _leftm.ToString("00") + ", " + _leftb.ToString("00") + ", " + _rightm.ToString("00") + ", " + _rightb.ToString("00"));
                        }
                    }
                    else if (_item.Model.Contains("49") | _item.Model.Contains("58"))
                    {
                        if (count == 0)
                        {
                            // This layout replaces the raw columns with WeightL2 and WeightR2. Its
                            // fit columns only repeat values left by earlier 43/57 rows.
                            allLogOutputString.AppendLine("App Ver, UUID, Model, Record_Type, DownloadTimeStamp, TimeStamp, Local_Excel_Time, Unix_Time, Logging_Period, Sample, Metric, Battery, Temperature, Humidity, Scaled_Weight, Weight_Scale_Factor, Weight, WeightL, WeightR, WeightL2, WeightR2, Hive_Name, Notes, LeftM, LeftB, RightM, RightB");
                        }
                        count++;
                        if (_item.Battery < 230 & count >= 1)
                        {
                            allLogOutputString.AppendLine(_item.ApplicationVersion + "," + _item.UUID + ", " + _item.Model + ", " + _item.RecordType + ", " + _item.DownloadTimeStamp.ToString() + "," + _item.TimeStamp + "," + _item.Excel_Time.ToString("0000.0000") + ", " + _item.Unix_Time.ToString() + ", " + _item.loggingPeriod.ToString() + ", " + _item.Sample.ToString() + ", " + _item.Metric.ToString() + ", " + _item.Battery.ToString("00") + ", " + _item.Temperature.ToString("00.000000") + ", " + _item.Humidity.ToString() + ", " + _item.ScaledWeight.ToString("00.000") + ", " + _item.WeightScaleFactor.ToString("00.00") + ", " + _item.Weight.ToString("00.000") + ", " + _item.WeightL.ToString("00.000") + ", " + _item.WeightR.ToString("00.000") + ", " + _item.WeightL2.ToString("00.000") + ", " + _item.WeightR2.ToString("00.000") + ", \"" + App.currentDeviceBeingReviewed.HiveName + "\", \"" + _item.Notes + "\"," + _leftm.ToString("00") + ", " + _leftb.ToString("00") + ", " + _rightm.ToString("00") + ", " + _rightb.ToString("00"));
                        }
                    }
                    else
                    {
                        if (count == 0)
                        {
                            // This is the fallback for any model string longer than one character
                            // that matched none of the listed numbers.
                            allLogOutputString.AppendLine("App Ver, UUID, Model, Record_Type, DownloadTimeStamp, TimeStamp, Local_Excel_Time, Unix_Time, Logging_Period, Sample, Metric, Battery, Temperature, Humidity, Scaled_Weight, Weight_Scale_Factor, Weight, WeightL, WeightLRaw, WeightR, WeightRRaw, Hive_Name, Notes");
                        }
                        count++;
                        if (_item.Battery < 230 & count >= 1)
                        {
                            // Temperature here has one decimal, unlike the six used by the
                            // branches above.
                            allLogOutputString.AppendLine(_item.ApplicationVersion + "," + _item.UUID + ", " + _item.Model + ", " + _item.RecordType + ", " + _item.DownloadTimeStamp.ToString() + "," + _item.TimeStamp + "," + _item.Excel_Time.ToString("0000.0000") + ", " + _item.Unix_Time.ToString() + ", " + _item.loggingPeriod.ToString() + ", " + _item.Sample.ToString() + ", " + _item.Metric.ToString() + ", " + _item.Battery.ToString("00") + ", " + _item.Temperature.ToString("00.0") + ", " + _item.Humidity.ToString() + ", " + _item.ScaledWeight.ToString("00.000") + ", " + _item.WeightScaleFactor.ToString("00.00")  + ", " + _item.Weight.ToString("00.000") + ", " + _item.WeightL.ToString("00.000") + ", " + _item.WeightLRaw.ToString("00") + ", " + _item.WeightR.ToString("00.000") + ", " + _item.WeightRRaw.ToString("00") + ", \"" + App.currentDeviceBeingReviewed.HiveName + "\", \"" + _item.Notes + "\"");
                        }
                    }
                    
                }
                else
                {
                    // Records whose Model is empty or a single character are written in the
                    // fallback column layout.
                    if (count == 0)
                    {
                        allLogOutputString.AppendLine("App Ver, UUID, Model, Record_Type, DownloadTimeStamp, TimeStamp, Local_Excel_Time, Unix_Time, Logging_Period, Sample, Metric, Battery, Temperature, Humidity, Scaled_Weight, Weight_Scale_Factor, Weight, WeightL, WeightLRaw, WeightR, WeightRRaw, Hive_Name, Notes");
                    }
                    count++;
                    // In this branch count > 1 leaves out the first record.
                    if (_item.Battery < 230 & count > 1)
                    {
                        allLogOutputString.AppendLine(_item.ApplicationVersion + "," + _item.UUID + ", " + _item.Model + ", " + _item.RecordType + ", " + _item.DownloadTimeStamp.ToString() + "," + _item.TimeStamp + "," + _item.Excel_Time.ToString("0000.0000") + ", " + _item.Unix_Time.ToString() + ", " + _item.loggingPeriod.ToString() + ", " + _item.Sample.ToString() + ", " + _item.Metric.ToString() + ", " + _item.Battery.ToString("00") + ", " + _item.Temperature.ToString("00.0") + ", " + _item.Humidity.ToString() + ", " + _item.ScaledWeight.ToString("00.000") + ", " + _item.WeightScaleFactor.ToString("00.00") + ", " + _item.Weight.ToString("00.000") + ", " + _item.WeightL.ToString("00.000") + ", " + _item.WeightLRaw.ToString("00") + ", " + _item.WeightR.ToString("00.000") + ", " + _item.WeightRRaw.ToString("00") + ", \"" + App.currentDeviceBeingReviewed.HiveName + "\", \"" + _item.Notes + "\"");
                    }
                }
            }

            // The file is written once, after every record has been processed.
            await dumpFile.WriteAllTextAsync(allLogOutputString.ToString());




            // The caller uses this path as the email attachment.
            return dumpFile.Path;

        }
        
        /// <summary>
        /// Shows a two-option sheet and stages the choice in App.desiredSettings.HideDevice. The
        /// label is refreshed afterwards in every case, so a cancel simply shows the existing
        /// staged value again.
        /// </summary>
        async Task HideDeviceButton()
        {
            var cfg = new List<string>();
           
            
                cfg.Add("Hide Device");
                cfg.Add("Show Device");
            
            

            // Acr.UserDialogs returns the text of the tapped button, with "Hide" as the title and
            // no destructive button.
            string selected = await UserDialogs.Instance.ActionSheetAsync("Hide", "Cancel", null, null, cfg.ToArray());
            // Cancel is detected by the returned button text.
            if (!selected.Contains("Cancel"))
            {
                 
              
                    // Only "Hide Device" and "Show Device" can reach this point, so anything other
                    // than "Hide Device" means show.
                    if (selected == "Hide Device")
                    {
                        App.desiredSettings.HideDevice = true;
                    }
                    else
                    {
                        App.desiredSettings.HideDevice = false;
                    }
                
            }
            // The label is rebuilt from the staged flag whether or not it changed, keeping the
            // display in step with App.desiredSettings.
            if (App.desiredSettings.HideDevice)
            {
                HideDeviceLabel = "Show/Hide Device: Hide";
            }
            else
            {
                HideDeviceLabel = "Show/Hide Device: Show";
            }
        }
        /// <summary>
        /// Offers the sample rates and stages the chosen period in
        /// App.desiredSettings.SamplePeriod. Two confirmations follow: one for power-off and one
        /// for short periods. Declining either resets the period to 3600.
        /// </summary>
        async Task SampleDurationButton()
        {
            var cfg = new List<string>();
            cfg.Add("1 hour samples");
            cfg.Add("15 minute samples");
            cfg.Add("5 minute samples"); 
            // Power Off is offered only for models containing "41-" with firmware above 2.5.
            if (App.currentDeviceBeingReviewed.Model.Contains("41-") && App.currentDeviceBeingReviewed.FWVersion > 2.5)
            {
                cfg.Add("Power Off");
            }

            // The returned string is the chosen option's text, and the branches below compare it
            // exactly.
            string selected = await Acr.UserDialogs.UserDialogs.Instance.ActionSheetAsync("Select Rate", "Cancel", null, null, cfg.ToArray());
            if (!selected.Contains("Cancel"))
            {
                // A change is requested for any non-cancel choice, even when the period is
                // unchanged.
                App.RequestChangeOfLogPeriod = true;
                // Label and period are set together, so they always change as a pair.
                if (selected == "1 hour samples")
                {
                    SampleDurationLabel = "Sample Rate: 1 hour";
                    App.desiredSettings.SamplePeriod = 3600;
                }
                else if (selected == "15 minute samples")
                {
                    SampleDurationLabel = "Sample Rate: 15 minutes";
                    App.desiredSettings.SamplePeriod = 900;
                }
                else if (selected == "5 minute samples")
                {
                    SampleDurationLabel = "Sample Rate: 5 minutes";
                    App.desiredSettings.SamplePeriod = 300;
                }
                else
                {
                    // Only "Power Off" reaches this branch, since every other option is matched
                    // above.
                    SampleDurationLabel = "Power Off Device" ;
                    // 100000 is the power-off period value.
                    App.desiredSettings.SamplePeriod = 100000;
                }
                
            }
            // This runs after the selection whether or not the period changed here, so a period
            // already set to power-off is confirmed again.
            if (App.desiredSettings.SamplePeriod == 100000) {
                if (!await Acr.UserDialogs.UserDialogs.Instance.ConfirmAsync("Note:This will power down your NorvoLor after data is retrieved (You must do a 'SYNC'). You must push the buttonin order to restart the device. Are you sure?", "Are you sure?", "Yes", "No"))
                {
                    // Declining resets only the period and label. App.RequestChangeOfLogPeriod
                    // stays true if it was set above.
                    SampleDurationLabel = "Sample Rate: 1 hour";
                    App.desiredSettings.SamplePeriod = 3600;
                }
            }
            // Any period below 3600 asks for confirmation, even when it was not changed here, and
            // declining resets it to 1 hour.
            if (App.desiredSettings.SamplePeriod < 3600)
            {
                // After the power-off check the period is either 3600 or 100000 when power-off was
                // involved, so this second prompt then never appears. Only 300 and 900 trigger it.
                if (!await Acr.UserDialogs.UserDialogs.Instance.ConfirmAsync("Note:This will slow the data display and shorten battery life. Are you sure?", "Are you sure?", "Yes", "No"))
                {
                    SampleDurationLabel = "Sample Rate: 1 hour";
                    App.desiredSettings.SamplePeriod = 3600;
                }
            }
            
        }

        /// <summary>
        /// Broadcasts "EditData" with the payload "hello" through MessagingCenter. A subscriber
        /// elsewhere does the work, and nothing here waits for it.
        /// </summary>
        async Task EditData()
        {
            MessagingCenter.Send<DeviceSettingsViewModel, string>(this, "EditData", "hello");
        }
        /// <summary>
        /// Sends "Diagnostics" in the same way as EditData, with the same fixed payload.
        /// </summary>
        async Task Diagnostics()
        {
            MessagingCenter.Send<DeviceSettingsViewModel, string>(this, "Diagnostics", "hello");
        }
        /// <summary>
        /// Reloads this device's readings, then runs fixed stages in order: drop server-sourced
        /// records, remove duplicates, join sample blocks, read timestamps from notes, renumber
        /// across resets, retime, and drop out-of-range values and spikes. The result replaces the
        /// in-memory list. It is saved only if the user agrees, and the step log is emailed
        /// afterwards.
        /// </summary>
        async Task RebuildDatabase()
        {
            // Models 47- and 56- are refused before any data is read.
            if ((App.currentDeviceBeingReviewed.Model.Contains("47-")) | (App.currentDeviceBeingReviewed.Model.Contains("56-")))
            {

                // This refusal happens before any confirmation, so these models never reach the
                // loading stages.
                await Acr.UserDialogs.UserDialogs.Instance.AlertAsync("Currently rebuild graph data is not available for T2-SwarmMinder devices.","Rebuild not available", "OK");
                return;
            }
            // Answering No returns before any data is read, so neither the in-memory list nor the
            // database changes.
            if (!await Acr.UserDialogs.UserDialogs.Instance.ConfirmAsync("Do you want to rebuild the database?\nNOTE: You can run the process and not change the database.\n           You will be given the choice after processing to update or not.\nThis may take several minutes for large datasets\n   and you screen updates may be slow.\n\nPlease note that the rebuild only uses data retrieved directly from the device. \n  Data retrieved from MyNorvoLor.com will be removed.\n\n We recommend doing a full backup using \n\"Email SQLite File\" \nprior to rebuild", "Rebuild data", "Yes", "No"))
            {
                return;
            }

            // Always true, so the per-record lines for resets, out-of-range values and humidity
            // spikes are written to the log.
            bool fullLog = true;
            System.Text.StringBuilder allLogOutputString = new System.Text.StringBuilder();
            // recordsApp and recordsBefore are the counts before and after the server-sourced
            // filter, and recordsAfterApp is the final count. The other four count the records
            // removed by each stage.
            int recordsApp = 0;
            int recordsBefore = 0;
            int recordsAfterApp = 0;
            int bioRemoved = 0;
            int redundant = 0;
            int ridiculous = 0;
            int discontinuous = 0;
            // Firmware picks the per-sample step: 3585 below 2.31, 3471 above 10, and 3480
            // otherwise.
            int sampleRate = 3480;  // firmware 2.31 +

            if (App.currentDeviceBeingReviewed.FWVersion < 2.31)
            {
                sampleRate = 3585;
            }
            if (App.currentDeviceBeingReviewed.FWVersion > 10)
            {
                sampleRate = 3471;
            }
            // This scale turns a nominal period into elapsed device time. At firmware 2.31 and
            // later it is 3480/3600 ≈ 0.9667, so a loggingPeriod of 3600 advances 3480 seconds.
            double sampleRateScale = Convert.ToDouble(sampleRate) / 3600;
            // The working lists are recreated for each run. NorvoLorRebuildLogBIO is not touched,
            // so it keeps whatever an earlier sync left in it.
            NorvoLorRebuildLogBRM = new System.Collections.Generic.List<NorvoLorLogReading>();
            NorvoLorRebuildLog1 = new System.Collections.Generic.List<NorvoLorLogReading>();
            NorvoLorRebuildLog2 = new System.Collections.Generic.List<NorvoLorLogReading>();
            // resetTimestamps receives the corrected Unix time of each reset record.
            // TimestampIndex receives the list positions of records whose Notes contain
            // "Time_Stamp".
            List<int> resetTimestamps = new List<int>();
            List<int> TimestampIndex = new List<int>();
            // The log starts with the device address and the current local date and time.
            allLogOutputString.AppendLine("Device: " + App.currentDeviceBeingReviewed.Address);
            Console.WriteLine(" Start rebuild device: " + App.currentDeviceBeingReviewed.Address);
            allLogOutputString.AppendLine("Date: " + System.DateTime.Now.ToLongDateString() + " " + System.DateTime.Now.ToLongTimeString());
            allLogOutputString.AppendLine();


            //Remove all BIOSync data
            //Remove redundant entries
            //Clean up entries out of sequence
            //Remove ridiculous values
            //Remove discontinuous data

            using (UserDialogs.Instance.Loading("Initializing rebuild", null, null, true, null))
            {
                await _dataService.BuyTime();

                // The data is reloaded from the data service, not taken from the in-memory list,
                // so the rebuild starts from what is stored. The in-memory list is then refilled
                // to match it.
                IEnumerable<NorvoLorLogReading> _items = await _dataService.GetAllLogReadingsUUID(App.currentDeviceBeingReviewed.Address);
                App.UUIDSpecificLogReadings.Clear();
                foreach (NorvoLorLogReading bItem in _items)
                {
                    App.UUIDSpecificLogReadings.Add(bItem);
                }
                Console.WriteLine("App.UUIDSpecificLogReadings refreshed");

                // Each record whose Notes do not contain "retrieved_BIO" is kept, in the order the
                // data service returned them.
                for (int j = 0; j < App.UUIDSpecificLogReadings.Count; j++)
                {
                    if (!App.UUIDSpecificLogReadings[j].Notes.Contains("retrieved_BIO"))
                    {
                        NorvoLorRebuildLogBRM.Add(App.UUIDSpecificLogReadings[j]);
                        // The modulo strips any reset offset left by an earlier rebuild, so
                        // renumbering later starts from raw device counters. For example, 200123
                        // becomes 123. It writes into the shared record object, so
                        // App.UUIDSpecificLogReadings sees the change too.
                        NorvoLorRebuildLogBRM[NorvoLorRebuildLogBRM.Count - 1].Sample = App.UUIDSpecificLogReadings[j].Sample % 100000;
                    }
                }
                // The three totals are taken at this point for the final summary. bioRemoved is
                // the number of records the filter dropped.
                recordsApp = App.UUIDSpecificLogReadings.Count;
                recordsBefore = NorvoLorRebuildLogBRM.Count;
                bioRemoved = App.UUIDSpecificLogReadings.Count - NorvoLorRebuildLogBRM.Count;
                allLogOutputString.AppendLine("** BIO data removed, " + bioRemoved.ToString());
                Console.WriteLine("** BIO data removed, " + bioRemoved.ToString());

                // The method stops here when nothing is left after removing server-sourced
                // records, so the later [0] indexing always has a record. No result dialog or log
                // email follows.
                if (NorvoLorRebuildLogBRM.Count == 0)
                {

                    return;
                }

            }


            // Duplicate removal. Order matters: after this stage the working list is in
            // download-time order, which the block scan below depends on.
            using (UserDialogs.Instance.Loading("Removing redundant data", null, null, true, null))
            {
                await _dataService.BuyTime();

                // Records are sorted by download time, so the earliest download of a duplicate is
                // the one kept.
                var dateSortedList = NorvoLorRebuildLogBRM.OrderBy(item => item.DownloadTimeStamp);
                // NorvoLorRebuildLog1 starts empty and collects the first copy of each distinct
                // record, in download-time order.
                NorvoLorRebuildLog1.Clear();
                int recordIndex = 0;
                foreach (NorvoLorLogReading _item in dateSortedList)
                {
                    double fudge = .00001;
                    bool hit = false;
                    // A temperature already rounded to one decimal widens the match tolerance from
                    // 0.00001 to 0.1, so a rounded copy still matches its full-precision twin.
                    if (Math.Abs(Math.Round(_item.Temperature, 1) - _item.Temperature) < .001)
                    {
                        fudge = .1;
                    }

                    // fudge is reset only when the next item starts. Once any kept record with a
                    // rounded temperature widens it to 0.1, it stays 0.1 for the rest of this
                    // item's comparisons.
                    for (int i = 0; i < NorvoLorRebuildLog1.Count; i++)
                    {
                        if (Math.Abs(Math.Round(NorvoLorRebuildLog1[i].Temperature, 1) - NorvoLorRebuildLog1[i].Temperature) < .001)
                        {
                            fudge = .1;
                        }
                        // Note records are never treated as duplicates.
                        if (_item.RecordType != "Note")
                        {
                            // A duplicate needs the same record type, sample, humidity, and
                            // temperature within the tolerance. Every kept record is checked, so
                            // the pass is quadratic in record count.
                            if ((_item.RecordType == NorvoLorRebuildLog1[i].RecordType) &&
                                _item.Sample == NorvoLorRebuildLog1[i].Sample &&
                                Math.Abs(_item.Temperature - NorvoLorRebuildLog1[i].Temperature) < fudge
                                && _item.Humidity == NorvoLorRebuildLog1[i].Humidity)
                            {
                                hit = true;
                                // Setting i to Count ends the scan at the first match.
                                i = NorvoLorRebuildLog1.Count;
                            }
                        }


                    }
                    // A record with no earlier match is kept. A later duplicate with a newer
                    // download time is dropped.
                    if (!hit)
                    {
                        
                        NorvoLorRebuildLog1.Add(_item);



                    }
                    recordIndex++;
                }
                // The difference between the list before and after this stage counts the
                // duplicates removed.
                redundant = NorvoLorRebuildLogBRM.Count - NorvoLorRebuildLog1.Count;
                allLogOutputString.AppendLine("** Ater redundant removal: " + NorvoLorRebuildLog1.Count.ToString() + " records");
                // The deduplicated records are copied back, so the working list now holds only
                // unique records in download-time order.
                NorvoLorRebuildLogBRM.Clear();
                foreach (NorvoLorLogReading _item in NorvoLorRebuildLog1)
                {
                    NorvoLorRebuildLogBRM.Add(_item);
                }
                Console.WriteLine("** Ater redundant removal: " + NorvoLorRebuildLog1.Count.ToString() + " records");




            }


            // Block joining, timestamp correction, reset renumbering, retiming and value filtering
            // all run inside this one loading dialog.
            using (UserDialogs.Instance.Loading("Cleaning data", null, null, true, null))
            {
                await _dataService.BuyTime();
                List<Contiguous> contiguousStructure = new List<Contiguous>();
               
            
                // Index 0 exists because the first stage returned when no records were left.
                int indexContiguous = 0;
                int beginContiguous = NorvoLorRebuildLogBRM[0].Sample;
                int endContiguous = NorvoLorRebuildLogBRM[0].Sample;
                // Compares each record with the next one. Samples 5, 6, 7, 10, 11 at positions 0
                // to 4 give the blocks (index 0, 5 to 7) and (index 3, 10 to 11).
                for (int j = 0; j < (NorvoLorRebuildLogBRM.Count - 1); j++)
                {
                    
                    // Blocks are runs of consecutive sample numbers in the current list order. Any
                    // gap or step backwards starts a new block.
                    if (((NorvoLorRebuildLogBRM[j].Sample + 1) == NorvoLorRebuildLogBRM[j + 1].Sample))
                    {
                        endContiguous = NorvoLorRebuildLogBRM[j + 1].Sample;
                    }
                    else
                    {
                        // The last argument of Contiguous is ignored by its constructor.
                        contiguousStructure.Add(new Contiguous(indexContiguous, beginContiguous, endContiguous, false));

                        allLogOutputString.AppendLine("** From " + beginContiguous.ToString() + " to " + endContiguous.ToString() + " is contiguous");
                        Console.WriteLine("** From " + beginContiguous.ToString() + " to " + endContiguous.ToString() + " is contiguous");

                        // The new block starts at the list position of the record after the break.
                        // The gap-repair copy below uses this position.
                        indexContiguous = j + 1;
                        beginContiguous = NorvoLorRebuildLogBRM[j + 1].Sample;
                        endContiguous = NorvoLorRebuildLogBRM[j + 1].Sample;
                    }

                }
                // The last open block is closed here, because the loop only closes a block when it
                // meets a break.
                contiguousStructure.Add(new Contiguous(indexContiguous, beginContiguous, endContiguous, false));
                allLogOutputString.AppendLine("** From " + beginContiguous.ToString() + " to " + endContiguous.ToString() + " is contiguous");
                Console.WriteLine("** From " + beginContiguous.ToString() + " to " + endContiguous.ToString() + " is contiguous");

                // Fill in missing data between contiguous blocks
                List<int> structureIndex = new List<int>();
                
                // Gap repair runs only with three or more blocks. It keeps block i and any later
                // block whose range exactly fills the gap between block i and block i+1. Blocks in
                // neither group are dropped, except that the last block is always kept.
                if (contiguousStructure.Count > 2)
                {
                    // Example: blocks A (1 to 5), B (10 to 12) and C (6 to 9) give the order [0,
                    // 2, 1]. C exactly fills the gap after A, so records are copied as A, C, B, in
                    // sample order.
                    for (int i = 0; i < contiguousStructure.Count - 1; i++)
                    {
                        // Every index below the last is added here unless a gap match already
                        // added it, and the last index is added after the loop. So no block is
                        // left out, and this pass only changes the order.
                        if (!structureIndex.Contains(i))
                        {
                                    structureIndex.Add(i);
                            // The gap between block i and the next block in list order runs from
                            // one past block i's end to one before the next block's begin.
                            int iterStart = contiguousStructure[i].EndContiguous + 1;
                            int iterEnd = contiguousStructure[i + 1].BeginContiguous - 1;


                            for (int j = i + 1; j < contiguousStructure.Count; j++)

                            {

                                if ((contiguousStructure[j].BeginContiguous == iterStart) &&
                                    (contiguousStructure[j].EndContiguous == iterEnd))
                                {


                                    Console.WriteLine("fill " + iterStart.ToString() + " to " + iterEnd.ToString());
                                   structureIndex.Add(j);

                                }
                            }
                               
                        }
                    }

                    if (!structureIndex.Contains(contiguousStructure.Count - 1))
                    {
                        structureIndex.Add(contiguousStructure.Count - 1);
                    }

                    // NorvoLorRebuildLog1 is rebuilt in the order of structureIndex, block by
                    // block.
                    NorvoLorRebuildLog1.Clear(); 

                    foreach (int _item in structureIndex)
                    {
                        int tempIndexContiguous = contiguousStructure[_item].IndexContiguous; ;
                        // A block's list index range is its start index plus its sample span. A
                        // block at index 10 covering samples 50 to 54 copies records 10 through
                        // 14. This holds because samples inside a block are consecutive.
                        int tempIndexContiguousEnd = tempIndexContiguous + (contiguousStructure[_item].EndContiguous - contiguousStructure[_item].BeginContiguous) + 1;
                        
                        for (int kk = tempIndexContiguous; kk < tempIndexContiguousEnd; kk++)
                        {
                            NorvoLorRebuildLog1.Add(NorvoLorRebuildLogBRM[kk]);
                        }
                    }
                    
                    // The reordered records replace the working list. With one or two blocks this
                    // whole branch is skipped and the order stays unchanged.
                    NorvoLorRebuildLogBRM.Clear();
                    foreach(NorvoLorLogReading _item in NorvoLorRebuildLog1)
                    {
                        NorvoLorRebuildLogBRM.Add(_item);
                    }

                }
                Console.WriteLine("** Missing records done");



                // Look for timestamps around the network in the data

                for (int j = 0; j < NorvoLorRebuildLogBRM.Count; j++)
                {
                    if (NorvoLorRebuildLogBRM[j].Notes.Contains("Time_Stamp"))
                    {
                        TimestampIndex.Add(j);
                    }
                }
                allLogOutputString.AppendLine("** Found all timestamps : " + TimestampIndex.Count.ToString() + " records");

                //correct timestamps

                int lastSample = 1000000;
                foreach (int _item in TimestampIndex)

                {
                    // This is the first colon anywhere in the note. Any colon before the time
                    // value would change what is parsed.
                    int timeIndexLocation = NorvoLorRebuildLogBRM[_item].Notes.IndexOf(":");
                    // The Unix time is the integer after the first colon in the note.
                    // Convert.ToInt32 throws if the text after it is not a plain integer.
                    int timeStampValue = Convert.ToInt32(NorvoLorRebuildLogBRM[_item].Notes.Substring(timeIndexLocation + 1));
                    // The time read from the note replaces the record's stored Unix_Time before
                    // any other use.
                    NorvoLorRebuildLogBRM[_item].Unix_Time = timeStampValue;

                    DateTime downloadTime;
                    // Excel_Time is computed from the value after this round trip through
                    // TimeConverters, not from Unix_Time directly.
                    downloadTime = TimeConverters.ConvertUnix2DateTime(NorvoLorRebuildLogBRM[_item].Unix_Time).ToLocalTime();
                    int downLoadUnixTime = (TimeConverters.ConvertDateTime2Unix(downloadTime.ToLocalTime()));
                    // Excel serial day = unix seconds / 86400 + 25569, since 25569 is the serial
                    // of 1970-01-01. Unix time 86400 gives 25570.0.
                    NorvoLorRebuildLogBRM[_item].Excel_Time = downLoadUnixTime / 86400.0 + 25569.0;

                    Console.WriteLine(_item + ", " + NorvoLorRebuildLogBRM[_item].Sample + ", " + lastSample + ", " + NorvoLorRebuildLogBRM[_item].TimeStamp + "," + NorvoLorRebuildLogBRM[_item].Notes);
                    // A sample number lower than the previous timestamp record's means the device
                    // counter restarted. lastSample starts at 1000000, so the first timestamp
                    // record is always counted as a reset. That is why resetCount later subtracts
                    // one.
                    if (NorvoLorRebuildLogBRM[_item].Sample < lastSample)
                    {
                        // The stored reset time is the Unix time just read from the note. The
                        // renumbering loop below compares download times against it.
                        resetTimestamps.Add(NorvoLorRebuildLogBRM[_item].Unix_Time);

                        if (fullLog)
                        {
                            allLogOutputString.AppendLine("   Device reset record: " + NorvoLorRebuildLogBRM[_item].TimeStamp + ", Unix Time: " + NorvoLorRebuildLogBRM[_item].Unix_Time + ", Download Time: " + NorvoLorRebuildLogBRM[_item].DownloadTimeStamp + ", Sample: " + NorvoLorRebuildLogBRM[_item].Sample);

                        }
                    }
                    // lastSample is updated for each timestamp record, so each one is compared
                    // only with the previous timestamp record and not with the samples in between.
                    lastSample = NorvoLorRebuildLogBRM[_item].Sample;
                }
                // The logged count includes the entry produced by the starting value of
                // lastSample.
                allLogOutputString.AppendLine("** Found device resets: " + resetTimestamps.Count.ToString() + " records");
                //resolve samples

                for (int i = 0; i < NorvoLorRebuildLogBRM.Count; i++)
                {
                    for (int j = 0; j < resetTimestamps.Count; j++)
                    {
                        // This compares the record's download time with the reset record's
                        // corrected device time. Records downloaded before a reset keep their raw
                        // sample number.
                        if (NorvoLorRebuildLogBRM[i].DownloadTimeStamp > resetTimestamps[j])
                        {
                            // Each reset time the record was downloaded after adds another 100000,
                            // so samples stay unique across counter restarts. A record downloaded
                            // after both of two resets ends up with sample + 200000.
                            NorvoLorRebuildLogBRM[i].Sample += 100000;
                        }
                    }
                }
                allLogOutputString.AppendLine("** Renumbered samples adding 100,000 after each reset: " + NorvoLorRebuildLog1.Count.ToString() + " records");
                //correct data samples

                int startSection = 0;

                double fractionalPeriod = 0;

                int integerPeriod = 0;

                // The first timestamp record back-fills the records before it. Each later one
                // retimes the section that runs from the previous timestamp record up to just
                // before itself.
                foreach (int _item in TimestampIndex)

                {

                    // This test is true before the first timestamp record is handled, and again on
                    // the next pass if that record sat at position 0.
                    if (startSection == 0)
                    {
                        // This back-computes the start time from the first timestamp record at
                        // index _item, stepping back (_item - 1) sample periods and 3 more
                        // seconds. Example: _item = 5, Unix_Time 1000000, sampleRate 3480 gives
                        // 1000000 - 4*3480 - 3 = 986077. Record 1 is then 986080 and record 4 is
                        // 996520.
                        int startingUnixTime = NorvoLorRebuildLogBRM[_item].Unix_Time - (_item - 1) * sampleRate - 3;
                        NorvoLorRebuildLogBRM[startSection].Unix_Time = startingUnixTime;
                        NorvoLorRebuildLogBRM[startSection + 1].Unix_Time =  startingUnixTime + 3;
                        // This loop starts at 2 because records 0 and 1 were set just above. It
                        // stops before _item, so the timestamp record keeps the time read from its
                        // note. Records 0 and 1 keep their old Excel_Time.
                        for (int i = 2; i < _item; i++)
                        {
                            // At i = _item this formula gives exactly the timestamp record's own
                            // time, so the back-filled times join it without a jump.
                            NorvoLorRebuildLogBRM[i].Unix_Time = startingUnixTime + 3 + (sampleRate * (i - 1));

                            DateTime downloadTime;
                            downloadTime = TimeConverters.ConvertUnix2DateTime(NorvoLorRebuildLogBRM[i].Unix_Time).ToLocalTime();
                            int downLoadUnixTime = (TimeConverters.ConvertDateTime2Unix(downloadTime.ToLocalTime()));
                            NorvoLorRebuildLogBRM[i].Excel_Time = downLoadUnixTime / 86400.0 + 25569.0;
                        }
                    }
                    else
                    {
                        // The running offset starts again at zero for each section. Its times are
                        // measured from the section's first record.
                        fractionalPeriod = 0;
                        // Example: with a loggingPeriod of 3600 at scale 0.9667, three Logged_Data
                        // records in a row take the offset to 3480, 6960 and 10440 seconds.
                        for (int i = startSection; i < _item; i++)
                        {

                            if (NorvoLorRebuildLogBRM[i].RecordType == "Logged_Data")
                            {
                                // Only Logged_Data records move time forward. Notes and other
                                // record types take the running offset without adding to it.
                                fractionalPeriod = fractionalPeriod + (NorvoLorRebuildLogBRM[i].loggingPeriod * sampleRateScale);
                            }
                            // The guard i > 1 keeps i - 1 at 1 or above, so the period-change
                            // check never looks back to record 0.
                            if (i > 1)
                            {
                                // When the period switches from another value to 60, 1800 is taken
                                // back off the offset. The preceding 1800/previousPeriod records,
                                // counting record i, are marked Ignore. With a previous period of
                                // 300, records i through i-5 are marked. Record 0 is never marked.
                                if (((NorvoLorRebuildLogBRM[i-1].loggingPeriod) != 60) && (NorvoLorRebuildLogBRM[i].loggingPeriod == 60))
                                {
                                    fractionalPeriod = fractionalPeriod - 1800;
                                    // Integer division gives the number of earlier samples that
                                    // make up 1800 seconds. A previous period of 600 marks 3
                                    // records.
                                    int repairIndecies = 1800 / (NorvoLorRebuildLogBRM[i-1].loggingPeriod);
                                    for (int j = 0; j < repairIndecies;j++)
                                    {
                                        int k = i - j;
                                        // Record 0 is skipped, so the first record keeps its type.
                                        if (k > 0)
                                        {
                                            NorvoLorRebuildLogBRM[k].RecordType = "Ignore";
                                        }
                                    }
                                }
                            }
                            // The old time is kept only for the console line that shows how far
                            // each record moved.
                            int oldUnixTime = NorvoLorRebuildLogBRM[i].Unix_Time;
                            integerPeriod = Convert.ToInt32(fractionalPeriod);
                            // Times in a section are set from the section's starting timestamp
                            // record plus the rounded running offset. Convert.ToInt32 rounds
                            // halves to even, so 2.5 becomes 2.
                            NorvoLorRebuildLogBRM[i].Unix_Time = NorvoLorRebuildLogBRM[startSection].Unix_Time + integerPeriod;
                            DateTime downloadTime;
                            downloadTime = TimeConverters.ConvertUnix2DateTime(NorvoLorRebuildLogBRM[i].Unix_Time).ToLocalTime();
                            int downLoadUnixTime = (TimeConverters.ConvertDateTime2Unix(downloadTime.ToLocalTime()));
                            NorvoLorRebuildLogBRM[i].Excel_Time = downLoadUnixTime / 86400.0 + 25569.0;

                            Console.WriteLine(NorvoLorRebuildLogBRM[i].Sample + ", " + NorvoLorRebuildLogBRM[i].loggingPeriod + ", " + "Temperature, " + NorvoLorRebuildLogBRM[i].Temperature + ", " + "Old_Timestamp, " + oldUnixTime + ", " + "New_Timestamp, " + NorvoLorRebuildLogBRM[i].Unix_Time + ", " + "Diff, " + (oldUnixTime - NorvoLorRebuildLogBRM[i].Unix_Time));
                        }
                    }
                    // The current timestamp record becomes the base of the next section.
                    startSection = _item;
                }


                //rest of thenew data set

                fractionalPeriod = 0;
                // Records after the last timestamp record are timed from it in the same way. With
                // no timestamp records at all, startSection stays 0 and every record after the
                // first is timed from record 0.
                int lastSection = NorvoLorRebuildLogBRM[startSection].Unix_Time;
                for (int i = startSection + 1; i < NorvoLorRebuildLogBRM.Count; i++)
                {
                    // This loop tests with Contains where the section loop uses equality, so a
                    // record type that only contains "Logged_Data" also moves time forward here.
                    if (NorvoLorRebuildLogBRM[i].RecordType.Contains("Logged_Data"))
                    {
                        fractionalPeriod = fractionalPeriod + (NorvoLorRebuildLogBRM[i].loggingPeriod * sampleRateScale);
                    }
                    if (i > 1)
                    {
                        // The same 60-second switch rule as in the sections applies: subtract 1800
                        // and mark the preceding records Ignore.
                        if (((NorvoLorRebuildLogBRM[i - 1].loggingPeriod) != 60) && (NorvoLorRebuildLogBRM[i].loggingPeriod == 60))
                        {
                            fractionalPeriod = fractionalPeriod - 1800;
                            int repairIndecies = 1800 / (NorvoLorRebuildLogBRM[i - 1].loggingPeriod);
                            for (int j = 0; j < repairIndecies; j++)
                            {
                                int k = i - j;
                                if (k > 0)
                                {
                                    NorvoLorRebuildLogBRM[k].RecordType = "Ignore";
                                }
                            }
                        }
                    }
                    int oldUnixTime = NorvoLorRebuildLogBRM[i].Unix_Time;
                    integerPeriod = Convert.ToInt32(fractionalPeriod);
                    // Every record after the last section's base gets that base time plus the
                    // rounded running offset.
                    NorvoLorRebuildLogBRM[i].Unix_Time = lastSection + integerPeriod;
                    DateTime downloadTime;
                    downloadTime = TimeConverters.ConvertUnix2DateTime(NorvoLorRebuildLogBRM[i].Unix_Time).ToLocalTime();
                    int downLoadUnixTime = (TimeConverters.ConvertDateTime2Unix(downloadTime.ToLocalTime()));
                    NorvoLorRebuildLogBRM[i].Excel_Time = downLoadUnixTime / 86400.0 + 25569.0;
                    Console.WriteLine(NorvoLorRebuildLogBRM[i].Sample + ", " + NorvoLorRebuildLogBRM[i].loggingPeriod + ", " + "Temperature, " + NorvoLorRebuildLogBRM[i].Temperature + ", " + "Old_Timestamp, " + oldUnixTime + ", " + "New_Timestamp, " + NorvoLorRebuildLogBRM[i].Unix_Time + ", " + "Diff, " + (oldUnixTime - NorvoLorRebuildLogBRM[i].Unix_Time) + " last_section");
                }

                // remove ridiculous numbers

                NorvoLorRebuildLog1.Clear();
                foreach (NorvoLorLogReading _item in NorvoLorRebuildLogBRM)
                {
                    // The kept range is humidity 0 to 100 and temperature -30 to 125, both
                    // inclusive.
                    if ((_item.Humidity >= 0 && (_item.Humidity <= 100) && _item.Temperature >= -30 && _item.Temperature <= 125))
                    {
                        NorvoLorRebuildLog1.Add(_item);
                    }
                    else
                    {
                        if (fullLog)
                        {
                            allLogOutputString.AppendLine("   Remove ridiculous sample:" + _item.Sample + ", T:" + _item.Temperature + ", RH: " + _item.Humidity);
                        }
                    }
                }
                // The difference counts the records rejected by the range filter.
                ridiculous = NorvoLorRebuildLogBRM.Count - NorvoLorRebuildLog1.Count;
                allLogOutputString.AppendLine("** Ater ridiculous removal: " + NorvoLorRebuildLog1.Count.ToString() + " records");
                NorvoLorRebuildLogBRM.Clear();
                foreach (NorvoLorLogReading _item in NorvoLorRebuildLog1)
                {
                    NorvoLorRebuildLogBRM.Add(_item);
                }




                NorvoLorRebuildLog1.Clear();
                // The first record is always kept, since the slope test only judges middle
                // records.
                NorvoLorRebuildLog1.Add(NorvoLorRebuildLogBRM[0]);
                // A middle record is dropped when both neighbouring steps exceed 10 and differ by
                // more than 20. Temperatures 20, 35, 20 give steps -15 and 15, so 35 is dropped.
                // Temperature is checked first, then humidity.
                for (int i = 0; i < NorvoLorRebuildLogBRM.Count - 2; i++)
                {

                    // The tests compare the original neighbours in the working list, not the kept
                    // list, so a dropped spike still acts as a neighbour for the next test.
                    double tempTestSlopeA = NorvoLorRebuildLogBRM[i].Temperature - NorvoLorRebuildLogBRM[i + 1].Temperature;
                    double tempTestSlopeB = NorvoLorRebuildLogBRM[i + 1].Temperature - NorvoLorRebuildLogBRM[i + 2].Temperature;
                    double tempTestSlopeC = Math.Abs(tempTestSlopeA - tempTestSlopeB);
                    double tempTestSlopeAbs = Math.Abs(tempTestSlopeA * 2);
                    double tempTestSlopeCbs = Math.Abs(tempTestSlopeB * 2);
                    if ((tempTestSlopeC > 20) && (tempTestSlopeAbs > 20) && tempTestSlopeCbs > 20)
                    {
                        allLogOutputString.AppendLine("   Remove discontinuous temperature sample:" + NorvoLorRebuildLogBRM[i + 1].Sample + ", " + "T[-1]:" + NorvoLorRebuildLogBRM[i].Temperature.ToString("##.##") + ", " + "T[removed]:" + NorvoLorRebuildLogBRM[i + 1].Temperature.ToString("##.##") + ", " + "T[1]:" + NorvoLorRebuildLogBRM[i + 2].Temperature.ToString("##.##"));
                    }
                    else
                    {
                        // Humidity is checked only for records that passed the temperature test.
                        // RH values 50, 70, 50 give steps -20 and 20, so the 70 is dropped.
                        double rhTestSlopeA = NorvoLorRebuildLogBRM[i].Humidity - NorvoLorRebuildLogBRM[i + 1].Humidity;
                        tempTestSlopeB = NorvoLorRebuildLogBRM[i + 1].Humidity - NorvoLorRebuildLogBRM[i + 2].Humidity;
                        tempTestSlopeC = Math.Abs(rhTestSlopeA - tempTestSlopeB);
                        tempTestSlopeAbs = Math.Abs(rhTestSlopeA * 2);
                        tempTestSlopeCbs = Math.Abs(tempTestSlopeB * 2);
                        if ((tempTestSlopeC > 20) && (tempTestSlopeAbs > 20) && tempTestSlopeCbs > 20)
                        {
                            if (fullLog)
                            {
                                allLogOutputString.AppendLine("   Remove discontinuous RH sample:" + NorvoLorRebuildLogBRM[i + 1].Sample + ", " + "RH[-1]:" + NorvoLorRebuildLogBRM[i].Humidity.ToString("##.##") + ", " + "RH[removed]:" + NorvoLorRebuildLogBRM[i + 1].Humidity.ToString("##.##") + ", " + "RH[1]:" + NorvoLorRebuildLogBRM[i + 2].Humidity.ToString("##.##"));
                            }
                        }
                        else
                        {
                            NorvoLorRebuildLog1.Add(NorvoLorRebuildLogBRM[i + 1]);                      
                        }

                    }


                }

                




                allLogOutputString.AppendLine("** Ater discontinuous removal: " + NorvoLorRebuildLog1.Count.ToString() + " records");
                // The last record is always kept. The count logged just above is taken before it
                // is added.
                NorvoLorRebuildLog1.Add(NorvoLorRebuildLogBRM[NorvoLorRebuildLogBRM.Count - 1]);

                // The difference counts the middle records removed by both slope tests.
                discontinuous = NorvoLorRebuildLogBRM.Count - NorvoLorRebuildLog1.Count;
                NorvoLorRebuildLogBRM.Clear();
                foreach (NorvoLorLogReading _item in NorvoLorRebuildLog1)
                {
                    NorvoLorRebuildLogBRM.Add(_item);
                }




                // The rebuilt list replaces the in-memory readings even when the database update
                // is later declined, so the screens show the processed data.
                App.UUIDSpecificLogReadings.Clear();
                foreach (NorvoLorLogReading _item in NorvoLorRebuildLogBRM)
                {
                    App.UUIDSpecificLogReadings.Add(_item);
                }

                // Taken after the in-memory list is replaced, so it matches the final summary's
                // "after" count.
                recordsAfterApp = App.UUIDSpecificLogReadings.Count;
            }


            // The first reset entry always comes from the lastSample start value of 1000000, not
            // from a real restart, so one is subtracted. Zero is the floor.
            int resetCount = resetTimestamps.Count - 1;
            if (resetCount < 0)
            {
                resetCount = 0;
            }

            // The same summary goes into the emailed log and into the confirmation prompt below.
            allLogOutputString.AppendLine("\n** Rebuild complete. **\n" +
                "App data before:" + recordsApp.ToString() +
                "\nMyNorvoLor.com data removed:" + bioRemoved.ToString() +
                "\nNative data before:" + recordsBefore.ToString() +
                "\nDevice resets (battery replacements):" + resetCount.ToString() +
                "\nRedundant data eliminated:" + redundant.ToString() +
                "\nRidiculous data eliminated:" + ridiculous.ToString() +
                "\nDiscontinuous data eliminated:" + discontinuous.ToString() +
                "\nApp data after:" + recordsAfterApp.ToString());

            // Answering Yes replaces the stored data for this device with the rebuilt list.
            // Answering No leaves storage unchanged.
            if (await Acr.UserDialogs.UserDialogs.Instance.ConfirmAsync
                ("Rebuild complete.\nApp data before:" + recordsApp.ToString() +
                "\nMyNorvoLor.com data removed:" + bioRemoved.ToString() +
                "\nNative data before:" + recordsBefore.ToString() +
                "\nDevice resets (battery replacements):" + resetCount.ToString() +
                "\nRedundant data eliminated:" + redundant.ToString() +
                "\nRidiculous data eliminated:" + ridiculous.ToString() +
                "\nDiscontinuous data eliminated:" + discontinuous.ToString() +
                "\nApp data after:" + recordsAfterApp.ToString() +
                "\n\nWould you like to update the database? \nIt make take several minutes.", "Update database?", "Yes", "No"))
            {
                // Existing device data is deleted before the rebuilt list is saved, so the save
                // must follow the delete.
                await _dataService.DeleteSomeLogData(App.currentDeviceBeingReviewed);

                // Saves the list that was just placed in App.UUIDSpecificLogReadings, so the
                // stored records are exactly the rebuilt ones.
                await _dataService.SaveMultipleLogReadings(App.UUIDSpecificLogReadings);
                await Acr.UserDialogs.UserDialogs.Instance.AlertAsync("Rebuild complete.");
            }
            else
            {
                // The in-memory list already holds the processed data, which is why the message
                // says to return to reload the originals.
                await Acr.UserDialogs.UserDialogs.Instance.AlertAsync("Database NOT updated however, processed data will be displayed. Return to main list page to reload original data.");
            }


            // write a log file in e-mail

            await eMailService.sendEmail("Rebuild database log " + App.currentDeviceBeingReviewed.Address + "  " + System.DateTime.Now.ToString(), "Here is the log of the database rebuild.", allLogOutputString.ToString(), "RebuildLog-" + App.currentDeviceBeingReviewed.Address + ".csv");


        }
        /// <summary>
        /// This records one run of consecutive samples: where it starts in the list, and its first
        /// and last sample numbers. The allocated argument is not stored.
        /// </summary>
        public struct Contiguous
        {
            public Contiguous(int indexContiguous, int beginContiguous, int endContiguous, bool allocated)
            {
                IndexContiguous = indexContiguous;
                BeginContiguous = beginContiguous;
                EndContiguous = endContiguous;
            }

            /// <summary>
            /// Set only by the constructor, so a block's values never change after it is added.
            /// </summary>
            public int IndexContiguous { get; private set; }
            public int BeginContiguous { get; private set; }
            public int EndContiguous { get; private set; }
        }
        /// <summary>
        /// Confirms, makes sure credentials exist, collects local records not sourced from the
        /// server, then validates or creates the account. It then checks device ownership by name,
        /// pages in server data, finds local records the server lacks and uploads them after a
        /// prompt. The address argument changes only the server lookups: records still come from
        /// App.UUIDSpecificLogReadings and take the reviewed device's address as UUID.
        /// </summary>
        public async Task FullBioSync(string address = null)
        {

            if (!await Acr.UserDialogs.UserDialogs.Instance.ConfirmAsync("Do you want to fill in data missing in MyNorvoLor.com?\nBETA NOTE: You can run the process and not change the data in BIO.\n           You will be given the choice after processing to update or not.\n\nThis may take several minutes for large datasets\n\nNOTE: We suggest that you \n\"Rebuild Graph Data\" \nfirst to correct any database issues.", "Full MyNorvoLor.com Sync", "Yes", "No"))
            {
                return;
            }
                       

            // Create log buffer
            System.Text.StringBuilder allLogOutputString = new System.Text.StringBuilder();


            // includeBIO is always true, so the download block always runs. debugBio is false, so
            // the debug alerts never appear.
            bool includeBIO = true;
            bool debugBio = false;

            // The destination names and uuids stay empty unless the server's device record
            // supplies them. Empty names still appear in the log and the upload prompt.
            string Bio_DestinationApiary = "";
            string Bio_DestinationHive = "";
            // A caller-supplied address wins, and without one the reviewed device's address is
            // used.
            string Bio_DestinationDevice = address ?? App.currentDeviceBeingReviewed.Address;
            string Bio_DestinationApiaryUuid = "";
            string Bio_DestinationHiveUuid = ""; ;
            string Bio_DestinationDeviceUuid = "";
            List<string> ApiaryNames = new List<string>();
            HiveJson hiveList = new HiveJson();
            List<string> HiveNames = new List<string>();
            ApiaryJson apiaryList = new ApiaryJson();
            NorvoLorRebuildLogBIO = new System.Collections.Generic.List<NorvoLorLogReading>();
            NorvoLorRebuildLogBRM = new System.Collections.Generic.List<NorvoLorLogReading>();
            NorvoLorRebuildLog1 = new System.Collections.Generic.List<NorvoLorLogReading>();
            NorvoLorRebuildLog2 = new System.Collections.Generic.List<NorvoLorLogReading>();
            DeviceJson BIODevice = new DeviceJson();
            DeviceInputsJson BIODeviceInfo = new DeviceInputsJson();

            // These are set when the server's device record names an apiary or a hive, and they
            // decide whether the ownership checks run.
            bool DeviceIsAssignedToApiary = false;
            bool DeviceIsAssignedToHive = false;



                //Validate BIO account for this user

              

                if (!(Settings.DefaultEmail.Contains("@")) || Settings.BioPassword == "")
                {

                    // The prompt appears only when the stored email lacks "@" or no password is
                    // stored. Values entered here are saved in Settings and reused by later runs.
                    var result = await UserDialogs.Instance.LoginAsync(new LoginConfig
                    {
                        Title = "MyNorvoLor.com credentials",
                        Message = "If an account does not exist we will create one for you.",

                        LoginValue = Settings.DefaultEmail,
                        LoginPlaceholder = "e-mail address"


                    });
                    if (result.Ok)
                    {
                        // An address without "@" or an empty password stops the sync, and the
                        // stored settings are left as they were.
                        if (result.LoginText.Contains("@") && result.Password != "")
                        {
                            Settings.DefaultEmail = result.LoginText;
                            Settings.BioPassword = result.Password;
                        }
                        else
                        {
                            await UserDialogs.Instance.AlertAsync("Please enter both user e-mail and password", "Error");
                            return;
                        }
                    }
                    else
                    {
                        await UserDialogs.Instance.AlertAsync("Upload to MyNorvoLor.com cancelled", "Cancelled");
                        return;
                    }


                }

            using (UserDialogs.Instance.Loading("Retrieving device information", null, null, true, null))
            {
            await _dataService.BuyTime();
            // The source is the in-memory list, not the database, so a rebuild result is compared
            // here even when it was not saved.
            for (int iter = 0; iter < App.UUIDSpecificLogReadings.Count; iter++)
            {
                Console.WriteLine(iter);
                // These checks only write markers to the console and do not change the flow.
                if (iter == 396)
                {
                    Console.WriteLine("error after 398");
                }
                if (iter == 3996)
                {
                    Console.WriteLine("error after 3996");
                }
                try
                {
                    // Records whose Notes came from the server are left out, so only
                    // device-downloaded data is compared. An exception here, such as a null Notes,
                    // skips just that record.
                    if (!App.UUIDSpecificLogReadings[iter].Notes.Contains("retrieved_BIO"))
                    {
                        NorvoLorRebuildLogBRM.Add(App.UUIDSpecificLogReadings[iter]);
                        // Unlike the rebuild, the sample keeps any reset offset here. The matching
                        // loop strips it with a modulo instead.
                        NorvoLorRebuildLogBRM[NorvoLorRebuildLogBRM.Count - 1].Sample = App.UUIDSpecificLogReadings[iter].Sample;
                    }
                }
                catch
                {
                    Console.WriteLine("Catch null " + iter.ToString());
                }
            }

            int recordsToSync = NorvoLorRebuildLogBRM.Count;


            try
            {
                // The reply is deserialized and turned back into text for parseVariable to search.
                // A reply that is not JSON throws and lands in the catch at the end of this block.
                string output = await App.BIOManager.GetBIOUserAsync(Settings.DefaultEmail, "");
                
                var jsonresponse = JsonConvert.DeserializeObject(output);
                string temp = jsonresponse.ToString();

                string badList = "";
                // These characters are rejected before any authenticated request, and the sync
                // stops if any are found.
                if (Settings.BioPassword.Contains("\""))
                {
                    badList = badList + "(double quote) ";
                }
                if (Settings.BioPassword.Contains("\\"))
                {
                    badList = badList + "\\ ";
                }
                if (Settings.BioPassword.Contains(" "))
                {
                    badList = badList + "(blank space) ";
                }
                if (Settings.BioPassword.Contains("<"))
                {
                    badList = badList + "< ";
                }
                if (Settings.BioPassword.Contains(">"))
                {
                    badList = badList + "> ";
                }
                if (Settings.BioPassword.Contains("#"))
                {
                    badList = badList + "# ";
                }
                if (Settings.BioPassword.Contains("%"))
                {
                    badList = badList + "% ";
                }
                if (Settings.BioPassword.Contains("{"))
                {
                    badList = badList + "{ ";
                }
                if (Settings.BioPassword.Contains("}"))
                {
                    badList = badList + "} ";
                }
                if (Settings.BioPassword.Contains("|"))
                {
                    badList = badList + "| ";
                }
                if (Settings.BioPassword.Contains("^"))
                {
                    badList = badList + "^ ";
                }
                if (Settings.BioPassword.Contains("~"))
                {
                    badList = badList + "~ ";
                }
                if (Settings.BioPassword.Contains("["))
                {
                    badList = badList + "[ ";
                }
                if (Settings.BioPassword.Contains("]"))
                {
                    badList = badList + "] ";
                }
                if (Settings.BioPassword.Contains("'"))
                {
                    badList = badList + "\' ";
                }


                // Any rejected character stops the sync before the password is sent in a request.
                if (badList.Length > 0)
                {
                    await UserDialogs.Instance.AlertAsync("Please do not use " + badList + " in your password", "Cancelled");
                    return;
                }


                // The user is first looked up with an empty password to check existence, then
                // checked with the stored password.
                if (parseVariable(temp, "code").Contains("200"))
                {
                    // The uuid is read and discarded. A missing payload throws here and ends in
                    // the catch below.
                    _ = (JsonConvert.DeserializeObject<UserJson>(output)).payload.uuid;


                    // Second lookup with the stored password. Only a 200 code lets the sync
                    // continue.
                    output = await App.BIOManager.GetBIOUserAsync(Settings.DefaultEmail, Settings.BioPassword);
                    jsonresponse = JsonConvert.DeserializeObject(output);
                    temp = jsonresponse.ToString();
                    if (parseVariable(temp, "code").Contains("200"))
                    {
                        if (debugBio)
                        {
                            await UserDialogs.Instance.AlertAsync("Credentials are correct", "Debug Success");
                        }
                    }
                    else
                    {
                        await UserDialogs.Instance.AlertAsync("That is not the correct password for this user.", "Abort");
                        // Clearing the password means the next run sees an empty password and asks
                        // for credentials again.
                        Settings.BioPassword = "";
                        return;
                    }
                }
                else
                {
                    

                    // The account-creation path runs only when the lookup did not return 200.
                    if (await UserDialogs.Instance.ConfirmAsync("Data you send to MyNorvoLor.com becomes public domain. This only includes sensor data and Apiary ZIP code. Please read the full agreement at MyNorvoLor.com/docs/eula", "Creating a new MyNorvoLor.com account", "OK", "Cancel"))
                    {
                        // The existence check is repeated after consent. A 200 here ends the sync
                        // and clears the password.
                        output = await App.BIOManager.GetBIOUserAsync(Settings.DefaultEmail, "");
                        jsonresponse = JsonConvert.DeserializeObject(output);
                        temp = jsonresponse.ToString();
                        if (parseVariable(temp, "code").Contains("200"))
                        {
                            Settings.BioPassword = "";
                            await UserDialogs.Instance.AlertAsync("Sorry, this e-mail is already in use.", "Cancelled");
                            return;
                        }
                        else
                        {
                            //Create new BIO user
                            output = await App.BIOManager.CreateBioUser(Settings.DefaultEmail, Settings.BioPassword);
                            jsonresponse = JsonConvert.DeserializeObject(output);
                            temp = jsonresponse.ToString();
                            if (parseVariable(temp, "code").Contains("200"))
                            {

                                output = await App.BIOManager.GetBIOUserAsync(Settings.DefaultEmail, Settings.BioPassword);
                                jsonresponse = JsonConvert.DeserializeObject(output);
                                temp = jsonresponse.ToString();
                                if (parseVariable(temp, "code").Contains("200"))
                                {
                                    output = await App.BIOManager.GetBIOUserAsync(Settings.DefaultEmail, "");
                                    jsonresponse = JsonConvert.DeserializeObject(output);
                                    temp = jsonresponse.ToString();
                                    if (parseVariable(temp, "code").Contains("200"))
                                    {
                                        _ = (JsonConvert.DeserializeObject<UserJson>(output)).payload.uuid;

                                    }
                                    else
                                    {
                                        await UserDialogs.Instance.AlertAsync("Something went wrong, could not find new user.", "fail");
                                    }

                                    await UserDialogs.Instance.AlertAsync("new user does exist", "Success");
                                }
                                else
                                {
                                    // Creation was reported as done, but the password lookup did
                                    // not return 200, so the sync stops.
                                    await UserDialogs.Instance.AlertAsync("Could not validate user", "Error");
                                    return;
                                }


                            }
                            else
                            {
                                await UserDialogs.Instance.AlertAsync("Could not create user", "Error");
                                return;
                            }

                        }
                    }
                    else
                    {
                        await UserDialogs.Instance.AlertAsync("Upload to MyNorvoLor.com cancelled", "Cancelled");
                        return;
                    }


                }

            }
            catch
            {

                await UserDialogs.Instance.AlertAsync("Sorry, something went wrong in validating the user. Make sure you have internet access.", "Error 1");
                return;
            }

            }


            // Reused below to hold the device lookup reply.
            string ApiaryList;
            using (UserDialogs.Instance.Loading("Retrieving device inventory \nfrom \nMyNorvoLor.com", null, null, true, null))
            {
            await _dataService.BuyTime();
            // Now that we have the user established, see what apiaries, hives, and devices they own
            System.Console.Error.WriteLine("// Now that we have the user established, see what apiaries, hives, and devices they own /////////////////////////////////////////////////////////");
            // Apiary names are collected only on a 200 reply. Otherwise the list stays empty, and
            // any device assigned to an apiary then fails the ownership check.
            ApiaryList = await App.BIOManager.GetBIOApiaryAsync(Settings.DefaultEmail);
            if (parseVariable(ApiaryList, "code").Contains("200"))
            {
                foreach (var usr in (JsonConvert.DeserializeObject<ApiaryJson>(ApiaryList).payload))
                {
                    ApiaryNames.Add(usr.name);
                }


            }

            //Append HiveNames with list of hives the user owns

            string HiveList = await App.BIOManager.GetBIOHiveAsync(Settings.DefaultEmail);
            // On a missing or non-200 reply, HiveNames stays empty, so any device assigned to a
            // hive fails the ownership check.
            if (HiveList != null && parseVariable(HiveList, "code").Contains("200"))
            {
                hiveList = JsonConvert.DeserializeObject<HiveJson>(HiveList);

                foreach (var usr in hiveList.payload)
                {
                    HiveNames.Add(usr.name);
                }
            }

            }

            //check to see if the device is owned by someone else
            try
            {
                System.Console.Error.WriteLine("// Let's see if the device exists and who owns it.");
                // When this reply is not 200, no ownership check applies and the destination names
                // and uuids stay empty.
                ApiaryList = await App.BIOManager.GetBIODeviceAsync(Bio_DestinationDevice);

                if (parseVariable(ApiaryList, "code").Contains("200"))
                {
                    BIODevice = JsonConvert.DeserializeObject<DeviceJson>(ApiaryList);

                    Bio_DestinationDeviceUuid = BIODevice.payload.uuid;
                    if (BIODevice.payload.apiary_uuid != null)
                    {
                        DeviceIsAssignedToApiary = true;
                        Bio_DestinationApiary = BIODevice.payload.apiary_name;
                        Bio_DestinationApiaryUuid = BIODevice.payload.apiary_uuid;
                    }
                    if (BIODevice.payload.hive_uuid != null)
                    {
                        DeviceIsAssignedToHive = true;
                        Bio_DestinationHive = BIODevice.payload.hive_name;
                        Bio_DestinationHiveUuid = BIODevice.payload.hive_uuid;
                    }
                    // Ownership is judged by name. The device's apiary or hive name must appear
                    // among the user's own names.
                    if (DeviceIsAssignedToApiary && ((!ApiaryNames.Contains(Bio_DestinationApiary))))
                    {
                        if (debugBio)
                        {
                            await UserDialogs.Instance.AlertAsync(ApiaryList, "Debug DeviceDetails");
                        }
                        await UserDialogs.Instance.AlertAsync(Settings.DefaultEmail + " must own the device to update it. " + BIODevice.payload.name + " has already been assigned to an apiary in zip code: " + BIODevice.payload.zipcode, "Cancelled");
                        return;
                    }
                    if (DeviceIsAssignedToHive && ((!HiveNames.Contains(Bio_DestinationHive))))
                    {
                        await UserDialogs.Instance.AlertAsync("You must own the device to update it. This NorvoLor has already been assigned to a hive.", "Cancelled");
                        if (debugBio)
                        {
                            await UserDialogs.Instance.AlertAsync(ApiaryList, "Debug DeviceDetails");
                        }
                        return;
                    }



                }
            }
            catch
            {

                // A failed request or unreadable reply during the ownership check stops the sync
                // before any data is downloaded.
                await UserDialogs.Instance.AlertAsync("Sorry, something went wrong in validating ownership. Make sure you have internet access.", "Error 0");
                return;
            }



            if (includeBIO)
            {

                

                //BIO download device data

                try
                {

                    // The progress dialog shows 2 percent before the first request and is closed
                    // when the using block ends.
                    using (var dialog = UserDialogs.Instance.Progress("Retrieving data \nfrom \nMyNorvoLor.com", null,null,true,null))
                    {
                        dialog.PercentComplete = 2;
                        System.Console.Error.WriteLine("// Let's see if the device exists and who owns it. /////////////////////////////////////////////////////////");
                        // The device is fetched again so this block has its own copy of the uuid
                        // and upload time.
                        string dataList = await App.BIOManager.GetBIODeviceAsync(Bio_DestinationDevice);

                        if (parseVariable(dataList, "code").Contains("200"))
                        {
                            BIODevice = JsonConvert.DeserializeObject<DeviceJson>(dataList);

                            Bio_DestinationDeviceUuid = BIODevice.payload.uuid;

                            // Convert.ToInt32 returns 0 for a null string. A zero or missing
                            // last-upload time skips the download, so every local record later
                            // counts as missing.
                            int lastBIOUpload = Convert.ToInt32(BIODevice.payload.data_last_upload_timestamp);
                            if (lastBIOUpload > 0)
                            {
                                int totalRecords = 0;
                                // This first request, with a page size of 10, only reads
                                // total_timestamps. All data up to the last upload time is then
                                // paged in 1000 at a time.
                                string BIODataList = await App.BIOManager.GetBIODeviceDataAsyncPartial(Bio_DestinationDeviceUuid, 0, lastBIOUpload,0,10);
                                // If this first request fails, totalRecords stays 0 and the
                                // do-while below still runs once.
                                if (parseVariable(BIODataList, "code").Contains("200"))
                                {
                                    BIODeviceInfo = JsonConvert.DeserializeObject<DeviceInputsJson>(BIODataList);
                                    totalRecords = Convert.ToInt32(BIODeviceInfo.payload.total_timestamps);
                                }
                                int offset = 0;
                                int xferSize = 1000;
                                NorvoLorRebuildLogBIO.Clear();

                                // The loop asks for 1000 records from each offset until the offset
                                // reaches the total from the first request.
                                do
                                    {
                                        BIODataList = await App.BIOManager.GetBIODeviceDataAsyncPartial(Bio_DestinationDeviceUuid, 0, lastBIOUpload, offset, xferSize);

                                        if (parseVariable(BIODataList, "code").Contains("200"))
                                        {
                                            BIODeviceInfo = JsonConvert.DeserializeObject<DeviceInputsJson>(BIODataList);
                                            foreach (DeviceInputsData dItem in BIODeviceInfo.payload.device_data)
                                            {
                                                try
                                                {
                                                    // A record that fails to convert is skipped
                                                    // silently.
                                                    NorvoLorLogReading _item = new NorvoLorLogReading();

                                                    // The UUID comes from the reviewed device, not from
                                                    // the address argument, so these records line up
                                                    // with the local ones.
                                                    _item.UUID = App.currentDeviceBeingReviewed.Address;
                                                    _item.Model = BIODevice.payload.model;
                                                    _item.RecordType = "Logged_Data";
                                                    _item.secondsDownloaded = 0;

                                                    // Server values arrive as strings and are converted
                                                    // one by one. A failure on any field drops the whole
                                                    // record through the empty catch.
                                                    _item.Sample = Convert.ToInt32(dItem.sample);
                                                    _item.Unix_Time = dItem.timestamp;
                                                    DateTime downloadTime;
                                                    downloadTime = TimeConverters.ConvertUnix2DateTime(dItem.timestamp).ToLocalTime();
                                                    // This Excel time is built straight from the
                                                    // server's timestamp, with no local-time round trip
                                                    // as in the rebuild.
                                                    _item.Excel_Time = dItem.timestamp / 86400.0 + 25569.0;
                                                    // The readable time is formatted from the local time
                                                    // as month/day/year and 24-hour time.
                                                    _item.TimeStamp = downloadTime.ToLocalTime().ToString("MM/dd/yy HH:mm:ss");
                                                    // The download time is set to now, so all server
                                                    // records from one sync share nearly the same value.
                                                    _item.DownloadTimeStamp = TimeConverters.ConvertDateTime2Unix(DateTime.Now.ToUniversalTime());
                                                    _item.Signal = 0;
                                                    double _battery = Convert.ToDouble(dItem.battery_charge);
                                                    // Battery and humidity go through double before the
                                                    // Int16 conversion, which rounds fractional strings.
                                                    _item.Battery = Convert.ToInt16(_battery);
                                                    _item.Metric = false;
                                                    _item.Temperature = Convert.ToDouble(dItem.temperature);
                                                    double _humidity = Convert.ToDouble(dItem.humidity);
                                                    _item.Humidity = Convert.ToInt16(_humidity);
                                                    _item.WeightLRaw = Convert.ToDouble(dItem.weightlraw);
                                                    _item.WeightRRaw = Convert.ToDouble(dItem.weightrraw);
                                                    // Per-side weights are set to zero because the reply
                                                    // gives only the raw sides and the total.
                                                    _item.WeightL = 0;
                                                    _item.WeightR = 0;
                                                    _item.Weight = Convert.ToDouble(dItem.weight);
                                                    // Model 49 records get a scale factor of 1 and all
                                                    // others 2.
                                                    if (_item.Model.Contains("49"))
                                                    {
                                                        _item.WeightScaleFactor = 1;
                                                    }
                                                    else
                                                    {
                                                        _item.WeightScaleFactor = 2;
                                                    }
                                                    _item.ScaledWeight = Convert.ToDouble(dItem.weight);
                                                    // The "BIO" note marks the record as coming from the
                                                    // server.
                                                    _item.Notes = "BIO"; // identify this later as new addition from BIO
                                                  

                                                    NorvoLorRebuildLogBIO.Add(_item);


                                                }
                                                catch
                                                {
                                                }
                                            }
                                        }
                                        // The offset grows by the page size, whatever the number
                                        // of records the page actually returned.
                                        offset = offset + xferSize;
                                        // Progress is the share of offset to total. Offset 2000 of
                                        // 5000 shows 40.
                                        dialog.PercentComplete = totalRecords > 0 ? offset * 100 / totalRecords : 100;
                                    } while (offset < totalRecords);

                                    // Each server record is written to the console and to the log,
                                    // before the device and date header lines below.
                                    dialog.PercentComplete = 100;
                                    for (int jk = 0; jk < NorvoLorRebuildLogBIO.Count; jk++)
                                    {
                                    Console.WriteLine("BIOidx: " + jk + " UXTime: " + NorvoLorRebuildLogBIO[jk].Unix_Time + "                      S:" + NorvoLorRebuildLogBIO[jk].Sample + ":   T:" + NorvoLorRebuildLogBIO[jk].Temperature.ToString("##.#"));
                                    allLogOutputString.AppendLine("BIOidx: " + jk + " UXTime: " + NorvoLorRebuildLogBIO[jk].Unix_Time + "                      S:" + NorvoLorRebuildLogBIO[jk].Sample + ":   T:" + NorvoLorRebuildLogBIO[jk].Temperature.ToString("##.#"));
                                }
                            }
                        }

                    }



                }
                catch
                {

                    // Any failure while downloading stops the sync before comparison or upload.
                    await UserDialogs.Instance.AlertAsync("You must have internet access to use MyNorvoLor.com", "Error 1");
                    return;
                }

            }

            // These header lines follow the per-record server lines already in the log.
            allLogOutputString.AppendLine("Device: " + App.currentDeviceBeingReviewed.Address);
            allLogOutputString.AppendLine("Date: " + System.DateTime.Now.ToLongDateString() + " " + System.DateTime.Now.ToLongTimeString());
            allLogOutputString.AppendLine("Apiary: " + Bio_DestinationApiary);
            allLogOutputString.AppendLine("Hive: " + Bio_DestinationHive);
            allLogOutputString.AppendLine();
            allLogOutputString.AppendLine();
            // diffRecord keeps the last match index across records, so an "added" line shows
            // whatever index the most recent earlier match left.
            int diffRecord = 0;
            NorvoLorRebuildLog2.Clear();
            // The first-record date in the summary comes from the first downloaded server record,
            // or from the first local record when the server holds none yet (the first upload).
            DateTime minTime = TimeConverters.ConvertUnix2DateTime(NorvoLorRebuildLogBIO.Concat(NorvoLorRebuildLogBRM).Select(r => r.Unix_Time).FirstOrDefault()).ToLocalTime();
            // find all the minder data not in BIO.
            for (int iTemp = 0; iTemp < NorvoLorRebuildLogBRM.Count; iTemp++)

            {
                bool found = false;
                for (int j = 0; j < NorvoLorRebuildLogBIO.Count; j++)
                {
                    
                    // A local record counts as already on the server when the server has the same
                    // sample number within one day (86400 s) of it. The modulo strips the
                    // 100000-per-reset offset that a rebuild adds, because server samples carry no
                    // offset. For example, local sample 200123 matches server sample 123.
                    if ((NorvoLorRebuildLogBIO[j].Sample == (NorvoLorRebuildLogBRM[iTemp].Sample % 100000)) && Math.Abs( NorvoLorRebuildLogBIO[j].Unix_Time - NorvoLorRebuildLogBRM[iTemp].Unix_Time) < 86400)
                    {
                        found = true;
                        diffRecord = j;
                    }
                }
                
                // Unmatched local records are collected for upload in their original list order.
                if (!found)
                {
                    NorvoLorRebuildLog2.Add(NorvoLorRebuildLogBRM[iTemp]);
                    Console.WriteLine("added: " + iTemp + ":" + diffRecord + " BRM: " + NorvoLorRebuildLogBRM[iTemp].Unix_Time + "                      S:" + NorvoLorRebuildLogBRM[iTemp].Sample + ":   T:" + NorvoLorRebuildLogBRM[iTemp].Temperature.ToString("##.#") + "      N:" + NorvoLorRebuildLogBRM[iTemp].Notes);
                    allLogOutputString.AppendLine("added: " + iTemp + ":" + diffRecord + " BRM: " + NorvoLorRebuildLogBRM[iTemp].Unix_Time + "                      S:" + NorvoLorRebuildLogBRM[iTemp].Sample + ":   T:" + NorvoLorRebuildLogBRM[iTemp].Temperature.ToString("##.#") + "      N:" + NorvoLorRebuildLogBRM[iTemp].Notes);
                }
                else
                {
                    Console.WriteLine("found Idx: " + iTemp + ":" + diffRecord + " BRM: " + NorvoLorRebuildLogBRM[iTemp].Unix_Time + " BIO: " + NorvoLorRebuildLogBIO[diffRecord].Unix_Time  + " S:" + NorvoLorRebuildLogBRM[iTemp].Sample + ":" + NorvoLorRebuildLogBIO[diffRecord].Sample + " T:" + NorvoLorRebuildLogBRM[iTemp].Temperature.ToString("##.#") + ":" + NorvoLorRebuildLogBIO[diffRecord].Temperature + " N:" + NorvoLorRebuildLogBRM[iTemp].Notes);
                   allLogOutputString.AppendLine("found Idx: " + iTemp + ":" + diffRecord + " BRM: " + NorvoLorRebuildLogBRM[iTemp].Unix_Time + " BIO: " + NorvoLorRebuildLogBIO[diffRecord].Unix_Time + " S:" + NorvoLorRebuildLogBRM[iTemp].Sample + ":" + NorvoLorRebuildLogBIO[diffRecord].Sample + " T:" + NorvoLorRebuildLogBRM[iTemp].Temperature.ToString("##.#") + ":" + NorvoLorRebuildLogBIO[diffRecord].Temperature + " N:" + NorvoLorRebuildLogBRM[iTemp].Notes);
                }

             }
            // "Before" is the server's record count, and "after" adds the local records still
            // missing from it.
            allLogOutputString.AppendLine("Rebuild complete.\nMyNorvoLor.com statistics\nDate of first record: " + minTime.ToLocalTime().ToString("MM/dd/yy") + "\nData before sync:" + NorvoLorRebuildLogBIO.Count + " records\nData after sync:" + (NorvoLorRebuildLogBIO.Count + NorvoLorRebuildLog2.Count) + " records");
            await UserDialogs.Instance.AlertAsync("Rebuild complete.\nMyNorvoLor.com statistics\nDate of first record: " + minTime.ToLocalTime().ToString("MM/dd/yy") + "\nData before sync:" + NorvoLorRebuildLogBIO.Count + " records\nData after sync:" + (NorvoLorRebuildLogBIO.Count + NorvoLorRebuildLog2.Count) + " records");


                // ok now we have any missing data. Send that up.
                try
                    {
                    // With nothing missing, the user is told so and no request is sent.
                    if (NorvoLorRebuildLog2.Count > 0)
                    {
                       
                    Console.WriteLine("\n**** Ready to upload " + NorvoLorRebuildLog2.Count + " samples to Apiary: " + Bio_DestinationApiaryUuid + "  Hive: " + Bio_DestinationHiveUuid + "  Device: " + Bio_DestinationDeviceUuid, "Upload to MyNorvoLor.com");

                        if (await UserDialogs.Instance.ConfirmAsync("Ready to upload " + NorvoLorRebuildLog2.Count + " samples to " + "\nApiary: " + Bio_DestinationApiary + "\nHive: " + Bio_DestinationHive + "\nDevice: " + Bio_DestinationDevice, "Upload to MyNorvoLor.com", null, null))
                        {

                        int responseCode = 0;
                        string postResult;
                        string parsedPostResult;

                        string tempPost;

                        using (UserDialogs.Instance.Loading("Sending data to MyNorvoLor.com", null, null, true, null))
                        {
                            

                            // The missing records are posted with the device uuid and address. The
                            // reply code is parsed inside the loading block, so the dialog closes
                            // before the result alert.
                            tempPost = await App.BIOManager.PostBIOAsync(NorvoLorRebuildLog2, Bio_DestinationDeviceUuid, Bio_DestinationDevice);
                            parsedPostResult = parseVariable(tempPost, "code");
                        }

                        try
                        {
                            // A reply without a code gives "-1", which converts to -1 and falls
                            // into the error branch. Text that cannot be converted becomes 999.
                            responseCode = Convert.ToInt16(parsedPostResult);
                        }
                        catch
                        {
                            responseCode = 999;
                        }

                        // Only 200 is full success. Other 2xx codes are reported as delayed
                        // processing.
                        if (responseCode == 200)
                        {
                            await UserDialogs.Instance.AlertAsync("The device was synchronized to MyNorvoLor.com", "Success");
                        }
                        else if ((responseCode > 200) && (responseCode < 300))
                        {
                            await UserDialogs.Instance.AlertAsync("The device was synchronized to MyNorvoLor.com but processing will be delayed", "Success");
                        }
                        else
                        {
                            await UserDialogs.Instance.AlertAsync("The data could not be added", "Error");
                            // A failed upload returns here, so no log email is offered.
                            return;
                        }


                    }
                        else
                        {
                       
                            // Declining the upload still leads to the log email offer below.
                            await UserDialogs.Instance.AlertAsync("Cancelled", "Cancelled");
                        
                        }
                    }
                    else
                    {
                        await UserDialogs.Instance.AlertAsync("No new samples to transfer", "Cancelled");
                    }


                }
                catch
                {
                    await UserDialogs.Instance.AlertAsync("We're sorry, something went wrong while trying to upload the data.", "Error 3");
                    return;
                }



            // The log email is offered after a successful, declined or empty upload. Only the
            // early returns skip it.
            if (await UserDialogs.Instance.ConfirmAsync("Would you like a copy of the change log?", "E-mail Log?", "Yes", "No"))
            {
                await eMailService.sendEmail("BIO sync log " + System.DateTime.Now.ToString(), "Here is the log of the MyNorvoLor.com full sync.", allLogOutputString.ToString(), "BIOLog-" + App.currentDeviceBeingReviewed.Address + ".txt");
            }
        }



        /// <summary>
        /// This returns the quoted text after the first occurrence of the label and its next colon,
        /// or "-1" if the label is absent. For {"code":"200"} it returns 200. The label can match
        /// inside another key, and an unquoted value returns a later quoted string.
        /// </summary>
        public string parseVariable(string _jsonString, string _label)
        {

            // Contains and IndexOf use the same search, so startIdex is the first occurrence,
            // which the check has just shown to exist.
            if (_jsonString.Contains(_label))
            {
                int startIdex = _jsonString.IndexOf(_label);
                // Each search runs on the tail after the previous index and adds that index back,
                // turning relative positions into absolute ones.
                int labelIndex = _jsonString.Substring(startIdex).IndexOf(":") + startIdex;
                int variableStart = _jsonString.Substring(labelIndex).IndexOf("\"") + labelIndex + 1;
                // This is a length measured from variableStart, which is what the two-argument
                // Substring below expects.
                int variableEnd = _jsonString.Substring(variableStart).IndexOf("\"");
                

                return (_jsonString.Substring(variableStart, variableEnd));
            }
            else
            {
                // Callers test for "200", which "-1" never contains, so a missing code counts as
                // failure.
                return ("-1");
            }



        }
        #region Json Library


        /// <summary>
        /// The user lookup reply. FullBioSync reads only the code text and payload.uuid from it.
        /// </summary>
        public class UserJson
{
    public string code { get; set; }
    public string message { get; set; }
    public string output_format { get; set; }
    public UserData payload { get; set; }
}

public class UserData
{
    public string id { get; set; }
    public string uuid { get; set; }
    public string username { get; set; }
    public string first_name { get; set; }
    public string last_name { get; set; }
}

// Gets between dates
public class DeviceInputsJson
{
    /// <summary>
    /// A paged device-data reply. total_timestamps arrives as text and is converted to the number
    /// that ends the paging loop.
    /// </summary>
    public string code { get; set; }
    public string message { get; set; }
    public string output_format { get; set; }
    public DeviceInfo payload { get; set; }
}
public class DeviceInfo
{
        public string device_uuid { get; set; }
        public string api_id { get; set; }
        public string vendor { get; set; }
        public string firmware { get; set; }
          public string total_timestamps { get; set; }
        public IList<DeviceInputsData> device_data { get; set; }

}
/// <summary>
/// Values arrive as strings except timestamp, and FullBioSync converts each one with Convert.
/// </summary>
public class DeviceInputsData
{
    public string sql_timestamp { get; set; }
    public int timestamp { get; set; }
    public string sample { get; set; }
    public string battery_charge { get; set; }
    public string temperature { get; set; }
    public string humidity { get; set; }
        public string weight { get; set; }
        public string weightlraw { get; set; }
        public string weightrraw { get; set; }


    }

// Get Apiary List
public class ApiaryJson
{
    public string code { get; set; }
    public string message { get; set; }
    public string output_format { get; set; }
    /// <summary>
    /// FullBioSync reads only each apiary's name, for the ownership check.
    /// </summary>
    public IList<ApiaryData> payload { get; set; }
}
public class ApiaryData
{
    public string id { get; set; }
    public string created { get; set; }
    public string uuid { get; set; }
    public string name { get; set; }
    public string zipcode { get; set; }
    public string country_code { get; set; }
    public string latitude { get; set; }
    public string longitude { get; set; }
    public string is_read_public { get; set; }
    public string data_last_received { get; set; }
    public string data_last_uploaded { get; set; }
    public string privilege { get; set; }

}
// Get Hive List
public class HiveJson
{
    public string code { get; set; }
    public string message { get; set; }
    public string output_format { get; set; }
    /// <summary>
    /// FullBioSync reads only each hive's name, for the ownership check.
    /// </summary>
    public IList<HiveData> payload { get; set; }

}
public class HiveData
{
    public string id { get; set; }
    public string created { get; set; }
    public string uuid { get; set; }
    public string apiary_uuid { get; set; }
    public string name { get; set; }
    public string description { get; set; }
    public string data_last_received { get; set; }
    public string data_last_uploaded { get; set; }
    public string apiary_name { get; set; }
    public string zipcode { get; set; }
    public string privilege { get; set; }
}
// create apiary
public class CreateApiaryJson
{
    public string code { get; set; }
    public string message { get; set; }
    public string output_format { get; set; }
    public CreateApiaryData payload { get; set; }
}
public class CreateApiaryData
{
    public string apiary_uuid { get; set; }
    public string zipcode { get; set; }
    public string apiary_name { get; set; }
    public string latitude { get; set; }
    public string longitude { get; set; }
    public string is_read_public { get; set; }
    public string privilege { get; set; }

}
// Create Hive
public class CreateHiveJson
{
    public string code { get; set; }
    public string message { get; set; }
    public string output_format { get; set; }
    public CreateHiveData payload { get; set; }
}
public class CreateHiveData
{
    public string uuid { get; set; }
    public string name { get; set; }
    public string data_last_received { get; set; }
    public string apiary_uuid { get; set; }
    public string zipcode { get; set; }
    public string apiary_name { get; set; }
    public string privilege { get; set; }

}
// create device
public class CreateDeviceJson
{
    public string code { get; set; }
    public string message { get; set; }
    public string output_format { get; set; }
}
public class CreateDeviceData
{
    public string uuid { get; set; }
    public string name { get; set; }
    public string data_last_received { get; set; }
    public string apiary_uuid { get; set; }
    public string zipcode { get; set; }
    public string apiary_name { get; set; }
    public string privilege { get; set; }

}

// ListDevice
public class DeviceJson
{
    public string code { get; set; }
    public string message { get; set; }
    public string output_format { get; set; }
    /// <summary>
    /// The payload provides the device uuid, its apiary and hive links, the name, zip code and
    /// model shown in alerts, and the last upload time.
    /// </summary>
    public DeviceData payload { get; set; }
}
public class DeviceData
{
    public string uuid { get; set; }
    public string created { get; set; }
    public string name { get; set; }
    public string vendor { get; set; }
    public string model { get; set; }
    public string api_id { get; set; }
    public string data_last_received { get; set; }
    /// <summary>
    /// This holds Unix seconds as text. FullBioSync converts it with Convert.ToInt32 and uses it as
    /// the end of the data range.
    /// </summary>
    public string data_last_upload_timestamp { get; set; }
    public string max_sample { get; set; }
    public string hive_uuid { get; set; }
    public string hive_name { get; set; }
    public string apiary_uuid { get; set; }
    public string apiary_name { get; set; }
    public string zipcode { get; set; }
    public string country_code { get; set; }
}







#endregion
    }
}
