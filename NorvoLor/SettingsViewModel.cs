/*
 * Backs a settings screen: five label properties show the stored settings, and each bound command
 * runs one async handler. The option handlers show a dialog, write the choice into Settings and
 * then rebuild their label from Settings, so a cancelled dialog still leaves the label matching
 * what is stored. The data commands go through the IDataService resolved in the constructor.
 * Rebuilding dumps the current readings to a CSV file, clears them, refills one reading per device
 * from the log table and e-mails the CSV. The backup command gzips the SQLite file and e-mails it.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text;
using System.Threading.Tasks;
using Xamarin.Forms;
using SQLite;
using Plugin.CurrentActivity;
using Plugin.Settings;
using Plugin.Permissions;
using Newtonsoft.Json;
using Acr.UserDialogs;
using PCLStorage;
using Plugin.Messaging;

using System.Windows.Input;

namespace NorvoLor
{
    public class SettingsViewModel : BaseViewModel
    {
        /// <summary>
        /// Resolved once in the constructor; the rebuild, delete and dump paths all call through
        /// it.
        /// </summary>
        readonly IDataService _dataService;

        /// <summary>
        /// Each label's starting text is replaced by the constructor, which derives all five labels
        /// from Settings.
        /// </summary>
        string emailLabel = "E-mail?";
        public string EmailLabel
        {
            get { return emailLabel; }
            set
            {
                emailLabel = value;
                // Each setter raises PropertyChanged with the property name as a literal string,
                // so renaming a property means renaming that string too, or bound views stop
                // updating.
                RaisePropertyChanged("EmailLabel");
            }
        }
        string unitsLabel = "Display Units?";
        public string UnitsLabel
        {
            get { return unitsLabel; }
            set
            {
                unitsLabel = value;
                RaisePropertyChanged("UnitsLabel");
            }
        }
        string displayHiddenDeviceLabel = "Display Hidden Devices?";
        public string DisplayHiddenDeviceLabel
        {
            get { return displayHiddenDeviceLabel; }
            set
            {
                displayHiddenDeviceLabel = value;
                RaisePropertyChanged("DisplayHiddenDeviceLabel");
            }
        }
        string cloudLabel = "Update to Cloud: Yes";
        public string CloudLabel
        {
            get { return cloudLabel; }
            set
            {
                cloudLabel = value;
                RaisePropertyChanged("CloudLabel");
            }
        }
        string bLELabel = "Bluetooth Config: Std.";
        public string BLELabel
        {
            get { return bLELabel; }
            set
            {
                bLELabel = value;
                RaisePropertyChanged("BLELabel");
            }
        }

  

        /// <summary>
        /// Every read of a command property builds a new Command wrapping an async lambda, and
        /// Execute does not wait for it to finish.
        /// </summary>
        public ICommand EmailAddressCommand
        {
            get
            {
                return new Command(async () => await setEmailAddress());
            }
        }

        public ICommand UnitsCommand
        {
            get
            {
                return new Command(async () => await setUnits());
            }
        }
        public ICommand DisplayHiddenDeviceCommand
        {
            get
            {
                return new Command(async () => await displayHiddenDevice());
            }
        }
        public ICommand CloudCommand
        {
            get
            {
                return new Command(async () => await updateToCloud());
            }
        }
        public ICommand RebuildTransactionCommand
        {
            get
            {
                return new Command(async () => await RebuildTransactionDatabase());
            }
        }
        public ICommand UserManualCommand
        {
            get
            {
                return new Command(async () => await UserManual());
            }
        }
        public ICommand DeleteDatabaseCommand
        {
            get
            {
                return new Command(async () => await DeleteDatabase());
            }
        }
        public ICommand BluetoothConfigCommand
        {
            get
            {
                return new Command(async () => await BluetoothConfig());
            }
        }

        public ICommand EmailSQLiteCommand
        {
            get
            {
                return new Command(async () => await EmailSQLite());
            }
        }
       
        /// <summary>
        /// Reads Settings once to set the labels; a setting changed elsewhere shows here only when
        /// a new instance is built or the matching handler runs.
        /// </summary>
        public SettingsViewModel()
        {
            _dataService = DependencyService.Get<IDataService>();

            EmailLabel = "e-mail: "+ Settings.DefaultEmail;
            if (Settings.UseCelcius)
                UnitsLabel = "Units: Metric";
            else
                UnitsLabel = "Units: Imperial";
            if (Settings.ShowHiddenDevices)
                DisplayHiddenDeviceLabel = "Hidden Devices: Show";
            else
                DisplayHiddenDeviceLabel = "Hidden Devices: Hide";

            // Any Cloud value other than Always or Ask shows as Never.
            if (Settings.Cloud == "Always")
                CloudLabel = "Update to Cloud: Always";
            else if (Settings.Cloud == "Ask")
                CloudLabel = "Update to Cloud: Ask";
            else
                CloudLabel = "Update to Cloud: Never";

            // Only rate 1 is labelled Std.; every other rate shows as Fast here.
            if (Settings.AdvertisingRate == 1)
                BLELabel = "Bluetooth Config: Std.";
            else
                BLELabel = "Bluetooth Config: Fast";

        }

      

        /// <summary>
        /// Prompts with the current address prefilled. Cancel changes nothing. An accepted text is
        /// stored only if it contains @ or is empty, and an empty text clears the address.
        /// </summary>
        private async Task setEmailAddress()
        {
            
            PromptResult EmailAddress = await UserDialogs.Instance.PromptAsync("Enter e-mail address", "e-mail", "OK", "cancel", Settings.DefaultEmail, InputType.Default, new System.Threading.CancellationToken());
            
            if (EmailAddress.Ok)
            {
                if (EmailAddress.Text.Contains("@") || EmailAddress.Text == "")
                { 
                    Settings.DefaultEmail = EmailAddress.Text;
                    // Every accepted address change also clears the stored BioPassword.
                    Settings.BioPassword = "";
                    EmailLabel = "e-mail: " + Settings.DefaultEmail;
                } else {
                    await UserDialogs.Instance.AlertAsync("Please enter a valid e-mail address", "Error");
                }

            }
            
        }

        private async Task setUnits()
        {
            List<string> units = new List<string>();
            units.Add("Imperial");     // 0
            units.Add("Metric");    // 1
           
            // ActionSheetAsync returns the chosen button text, which the checks below compare with
            // the exact option strings; a result containing Cancel leaves Settings untouched.
            string result = await UserDialogs.Instance.ActionSheetAsync("Units", "Cancel", null, null, (units).ToArray());
            if (!(result.Contains("Cancel")))
            {
                
                // Any accepted result other than Metric stores false.
                if(result == "Metric")
                    Settings.UseCelcius = true;
                else
                    Settings.UseCelcius = false;
            }
            // The label is rebuilt from Settings on every path, cancel included.
            if (Settings.UseCelcius)
                UnitsLabel = "Units: Metric";
            else
                UnitsLabel = "Units: Imperial";
        }
        private async Task displayHiddenDevice()
        {
            List<string> hide = new List<string>();
            hide.Add("Hide Devices");     // 0
            hide.Add("Show Devices");    // 1
            string result = await UserDialogs.Instance.ActionSheetAsync("Hide", "Cancel", null, null, (hide).ToArray());
            if (!(result.Contains("Cancel")))
            {

                // Only Show Devices stores true, and Hide Devices stores false.
                if (result == "Show Devices")
                    Settings.ShowHiddenDevices = true;
                else
                    Settings.ShowHiddenDevices = false;
            }
            if (Settings.ShowHiddenDevices)
                DisplayHiddenDeviceLabel = "Hidden Devices: Show";
            else
                DisplayHiddenDeviceLabel = "Hidden Devices: Hide";
        }

        private async Task updateToCloud()
        {
            List<string> update = new List<string>();
            update.Add("Always update to the cloud");     // 0
            update.Add("Ask before updating");    // 1
            update.Add("Never update to the cloud");    // 2
            string result = await UserDialogs.Instance.ActionSheetAsync("Cloud", "Cancel", null, null, (update).ToArray());
            if (!(result.Contains("Cancel")))
            {
                // Maps the three option texts to the stored values Never, Always and Ask; the Ask
                // option falls into the last branch.
                if (result == "Never update to the cloud")
                    Settings.Cloud = "Never";
                else if (result == "Always update to the cloud")
                    Settings.Cloud = "Always";
                else
                    Settings.Cloud = "Ask";
            }
            // The label follows the stored value, and anything but Never or Always shows as Ask.
            if (Settings.Cloud == "Never")
                CloudLabel = "Update to Cloud: Never";
            else if (Settings.Cloud == "Always")
                CloudLabel = "Update to Cloud: Always";
            else
                CloudLabel = "Update to Cloud: Ask";
        }

        /// <summary>
        /// Runs only after confirmation. Inside the loading dialog the order matters: DataDump
        /// writes the existing readings to CSV before DeleteData clears them, and
        /// FillTransactionDatabase then saves one reading per device from the log. The e-mailed CSV
        /// therefore holds the data from before the rebuild.
        /// </summary>
        private async Task RebuildTransactionDatabase()
        {
            if (await UserDialogs.Instance.ConfirmAsync("Are you sure? \nThis process will delete the current database, rebuild a new one from the HbH datalog, and then e-mail the former database for archiving.\n" , "Rebuild transaction database"))
            {
                string DumpFileLocation = "";
                // The loading overlay stays up until the using block disposes it, covering dump,
                // delete and refill but not the e-mail step.
                using (Acr.UserDialogs.UserDialogs.Instance.Loading("Updating database, this may take a minute or two for large databases.", null, null, true, null))
                {
                    DumpFileLocation = await DataDump();
                    await _dataService.DeleteData();
                    await FillTransactionDatabase();
                }
                // When e-mail is unavailable the rebuild has still happened, and the CSV stays at
                // the path DataDump returned.
                if (CrossMessaging.Current.EmailMessenger.CanSendEmail)
                {

                    var emailMessenger = CrossMessaging.Current.EmailMessenger;
                    // Addressed to the stored default address, which setEmailAddress allows to be
                    // empty.
                    var email = new EmailMessageBuilder()
                    .BodyAsHtml("<h1>You have created a new transaction database. This is the former transaction database.</h1>")
                    .Subject("Previous NORVOLOR Transaction Database [OLD, before rebuild]")
                    .To(Settings.DefaultEmail)
                    .WithAttachment(DumpFileLocation, "csv")
                    .Build();

                    emailMessenger.SendEmail(email);
                }
                else
                {
                    DialogService.ShowError("Sending email not supported on this device");
                }

                // Sets the shared App.appResumed flag once the data has changed; DeleteDatabase
                // does the same.
                App.appResumed = true;

            }
        }

        private async Task UserManual()
        {
            // Hands the guide's web address to Device.OpenUri. The method contains no await, so
            // its task is already complete when returned.
            Device.OpenUri(new Uri("https://www.norvolor.com/pages/videos"));
        }

        private async Task DeleteDatabase()
        {
            // Deletes both the reading data and the log data, with no dump or e-mail first, unlike
            // the rebuild.
            if (await UserDialogs.Instance.ConfirmAsync("Are you sure?", "Delete All data for ALL devices"))
            {
                await _dataService.DeleteData();
                await _dataService.DeleteLogData();
                App.appResumed = true;
            }
        }
        private async Task BluetoothConfig()
        {
            List<string> ble = new List<string>();
            ble.Add("Standard Config");     // 0
            ble.Add("Fast Connect \n(3 month battery life)");    // 1
            ble.Add("Reset Android Bluetooth");    // 2
            string result = await UserDialogs.Instance.ActionSheetAsync("Bluetooth", "Cancel", null, null, (ble).ToArray());
            if (!(result.Contains("Cancel")))
            {
                // Standard stores rate 1 and Fast Connect stores rate 2. The compared text must
                // match the option string exactly, embedded newline included.
                if (result == "Standard Config")
                    Settings.AdvertisingRate = 1;
                else if (result == "Fast Connect \n(3 month battery life)")
                    Settings.AdvertisingRate = 2;
                else
                {
                    // The reset option leaves AdvertisingRate unchanged and calls
                    // App.Scanner.resetBLE only after a second confirmation.
                    if (await UserDialogs.Instance.ConfirmAsync("Would you like to reset your Bluetooth connection?\nThis will take about 5 seconds and may improve operation on Android devices.\nIn rare cases, it may work to turn the phone off and back on.", "Reset BLE", "Reset", "Cancel"))
                    {
                        App.Scanner.resetBLE();
                    }
                }
            }
            // Rates other than 1 and 2 get the plain Bluetooth Config label.
            if (Settings.AdvertisingRate == 1)
                BLELabel = "Bluetooth Config: Std.";
            else if (Settings.AdvertisingRate == 2) 
                BLELabel = "Bluetooth Config: Fast";
            else
                BLELabel = "Bluetooth Config";


        }

        /// <summary>
        /// Copies the SQLite file at the platform's DatabasePath into a gzip file in the external
        /// storage root and e-mails it. Without e-mail support only an error is shown and no file
        /// is written.
        /// </summary>
        private async Task EmailSQLite()
        {
            
            if (CrossMessaging.Current.EmailMessenger.CanSendEmail)
            {
                var platform = DependencyService.Get<IPlatform>();

                var path = platform.DatabasePath;
                System.IO.FileInfo dbFileInfo = new System.IO.FileInfo(path);
                System.Console.WriteLine("DB time:" + dbFileInfo.CreationTime.ToString() + " Size:" + dbFileInfo.Length.ToString(), ToString());
                // Android.OS.Environment ties this path to Android external storage.
                IFolder rootFolder = await FileSystem.Current.GetFolderFromPathAsync(Android.OS.Environment.ExternalStorageDirectory.AbsolutePath);

                // Create an archive file and compress it
                IFile targetFile = await rootFolder.CreateFileAsync("NorvoLorTansactionLog.zip", CreationCollisionOption.ReplaceExisting);
                // The zip file just created is used only through targetInfo.DirectoryName, to find
                // the folder where the gzip archive is written.
                System.IO.FileInfo targetInfo = new System.IO.FileInfo((targetFile).Path);

                // Setup file name for the zipped version
                String outputFile = "NorvoLorBackup_";
                // "User_" never reaches the name. An empty address gives
                // NorvoLorBackup_YYYYMMDD_db3.gz.
                string emailAddress = "User_";
                if (Settings.DefaultEmail.Length > 0)
                {
                    emailAddress = Settings.DefaultEmail.Replace("@", "_");
                    emailAddress = emailAddress.Replace(".", "_");
                    outputFile = outputFile + emailAddress + "_";
                }
                // The 00 format zero-pads month and day, so with a four-digit year the date part
                // is always eight digits.
                outputFile = outputFile + System.DateTime.Now.Year.ToString() + System.DateTime.Now.Month.ToString("00") + System.DateTime.Now.Day.ToString("00") + "_db3.gz";
                var FilePath = Path.Combine(targetInfo.DirectoryName, outputFile);

                // Do the actual compression
                using (FileStream infile = dbFileInfo.OpenRead())
                using (FileStream outfile = File.Create(FilePath))
                using (GZipStream gzs = new GZipStream(outfile, CompressionMode.Compress))
                    infile.CopyTo(gzs);
                // The using chain disposes the GZipStream first and then both files, so the
                // archive is complete and closed before its length is read here.
                FileInfo compressedInfo = new FileInfo(FilePath);
                System.Console.WriteLine("Compressed {0} from {1} to {2} bytes.", dbFileInfo.Name, dbFileInfo.Length.ToString(), compressedInfo.Length.ToString());
                
                var emailMessenger = CrossMessaging.Current.EmailMessenger;
                var email = new EmailMessageBuilder()
                 .BodyAsHtml("<p>This is a backup of your NorvoLor data.</p> <p>Unzip the file with 7-zip and then you can read it with any open source SQLite reader such as DB Browser for SQLite (Windows) or SQLPro (Apple).</p><p>You can load it back into the app by emailing to your device and sending it to the NorvoLor app.</p><p>See the user guide for more information.</p><p>Note: You should replace the underscore before db3 with a dot if you want it to be recognized by a PC program as a SQLite file.We had to use underscore for iOS to allow the app to restore to work properly.</p>")
                .Subject(outputFile)
                .To(Settings.DefaultEmail)
                .WithAttachment(FilePath, "zip")
                .Build();
                
                // The attachment is the gzip file, and the subject is its file name.
                emailMessenger.SendEmail(email);

            }
            else
            {
                DialogService.ShowError("Sending email not supported on this device");
            }
        }

        /// <summary>
        /// Runs the same confirm-then-reset step as the third Bluetooth option, with a shorter
        /// message.
        /// </summary>
        private async Task ResetBluetooth()
        {
            if (await UserDialogs.Instance.ConfirmAsync("Would you like to reset your Bluetooth connection?\nThis will take about 5 seconds and may improve operation on Android devices.\n", "Reset BLE", "Reset", "Cancel"))
            {
                App.Scanner.resetBLE();
            }
        }
        
        
        /// <summary>
        /// Writes every stored reading to a CSV file in the external storage root, replacing any
        /// earlier file, and returns its path. With no readings the header is skipped too and the
        /// file is empty.
        /// </summary>
        private async Task<string> DataDump()
        {
            IFolder rootFolder = await FileSystem.Current.GetFolderFromPathAsync(Android.OS.Environment.ExternalStorageDirectory.AbsolutePath);
            IFile dumpFile = await rootFolder.CreateFileAsync("NorvoLorTansactionLog.csv", CreationCollisionOption.ReplaceExisting);
            IEnumerable<NorvoLorReading> AllReadings = await _dataService.GetAllReadings();
            System.Text.StringBuilder thisDataDump = new System.Text.StringBuilder();
            Int32 i = 0;

            foreach (NorvoLorReading thisDataPoint in AllReadings)
            {
                // Add header if first row
                if (i == 0)
                {
                    // The header is written inside the loop on the first row only, guarded by i.
                    thisDataDump.AppendLine("UUID, Model, TimeStamp, Unix_Time, Sample, Signal, Battery, Metric, Temperature, Humidity, Weight, Weight Scale Factor, Hidden, Name, Notes, SamplePeriod");
                    i++;
                }
                // Unix_Time is the number of seconds between ReadDate and the 1970 epoch,
                // truncated to int. The Metric column repeats the current unit setting on every
                // row. Name and note are wrapped in quotes so commas inside them stay within one
                // field.
                thisDataDump.AppendLine(thisDataPoint.Address + "," + thisDataPoint.Model + "," + thisDataPoint.ReadDate.ToLocalTime() + "," + (int)thisDataPoint.ReadDate.Subtract(new DateTime(1970, 1, 1)).TotalSeconds + "," + thisDataPoint.Elapsed + "," + thisDataPoint.RSSIValue + "," + thisDataPoint.Battery + "," + (Settings.UseCelcius ? "1" : "0") + "," + thisDataPoint.TemperatureDisplay + "," + thisDataPoint.Humidity + "," + thisDataPoint.ScaledWeight.ToString("0.00") + "," + thisDataPoint.WeightScaleFactor.ToString("0.00") + "," + thisDataPoint.HideDevice + ", \"" + thisDataPoint.HiveName + "\", \"" + thisDataPoint.Note + "\"," + thisDataPoint.SamplePeriod);
            }
            // The whole CSV is built in memory and then written in a single call.
            await dumpFile.WriteAllTextAsync(thisDataDump.ToString());
            return (dumpFile.Path);
        }

        /// <summary>
        /// Rebuilds the reading table from the log. Rows are sorted newest first, so the first log
        /// row for each UUID is its latest, and that one row per device becomes a new saved
        /// reading.
        /// </summary>
        private async Task FillTransactionDatabase()
        {
            // Order is the whole table in order of entry, the way it was loaded into the NorvoLorLog
            List<NorvoLorLogReading> OrderTable = new List<NorvoLorLogReading>();
            List<NorvoLorLogReading> ListToFill = new List<NorvoLorLogReading>();
            IEnumerable<NorvoLorLogReading> logReadings = await _dataService.GetAllLogReadings();

            // Order by descending so the most recent entry is first.  We will take the first instance for each device we find
            foreach (NorvoLorLogReading log in logReadings.OrderByDescending(item => item.Unix_Time))
            {
                // OrderTable holds every log row sorted by Unix_Time, newest first; rows with
                // equal times keep their original order.
                OrderTable.Add(log);
            }
                        
            // Grab one of each possible UUID
            var uuidList = OrderTable.Select(x => x.UUID).Distinct();
            
            // Pick the first one of the UUID type and add it to the log
            foreach (string thisUUID in uuidList)
            {
                // Scanning from the start stops at the newest row for this UUID. For example, rows
                // for one device at times 300 and 100 sort as 300 then 100, so the 300 row is
                // kept.
                for(int h = 0; h < OrderTable.Count; h++)
                {
                    if (OrderTable[h].UUID == thisUUID)
                    {
                        ListToFill.Add(OrderTable[h]);
                        break;
                    }
                }
            }

            // Once we have ordered and identified the most recent instance of each device, we can add the the new database
            foreach (NorvoLorLogReading thisLogEntry in ListToFill)
            {
                // Distinct keeps null as a UUID, so a row with no UUID can reach ListToFill. It is
                // skipped here and never saved.
                if(thisLogEntry.UUID != null)
                {
                    NorvoLorReading data = new NorvoLorReading();
                    data.Address = thisLogEntry.UUID;
                    // RSSI, FWVersion, CalTemperature and the zeroed calibration fields get fixed
                    // values; the log row does not supply them.
                    data.RSSI = -100;
                    data.Model = thisLogEntry.Model;
                    data.FWVersion = 99;
                    data.Elapsed = thisLogEntry.Sample;
                    data.Battery = thisLogEntry.Battery;
                    data.Humidity = thisLogEntry.Humidity;
                    data.Temperature = Convert.ToInt32(thisLogEntry.Temperature);
                    data.ReadDate = DateTime.Now;
                    data.WeightScaleFactor = thisLogEntry.WeightScaleFactor;
                    data.WeightTempComp = 0;
                    data.LeftB = 0;
                    data.LeftM = 0;
                    data.RightB = 0;
                    data.RightM = 0;
                    data.CalTemperature = 72;
                    data.HideDevice = false;
                    // ReadDate ends up as the log's DownloadTimeStamp converted to local time.
                    data.ReadDate = ConvertUnix2DateTime(thisLogEntry.DownloadTimeStamp);
                    data.SamplePeriod = thisLogEntry.loggingPeriod;
                    
                    double tempWeight = thisLogEntry.Weight;
                    // Weight is rounded to two decimals before scaling: 12.3456 becomes 12.35, and
                    // with a factor of 2 ScaledWeight is 24.7.
                    data.Weight = Math.Round(tempWeight,2);

                    data.ScaledWeight = thisLogEntry.WeightScaleFactor * data.Weight;
                    data.Retrieved = thisLogEntry.DownloadTimeStamp;
                    data.Note = "Transaction rebuild";
                    await _dataService.SaveReading(data);
                }

            }

        }
        /// <summary>
        /// Counts UnixTime as seconds after the 1970 epoch. ToLocalTime treats the Unspecified-kind
        /// result as UTC and shifts it to the device's zone, so 3600 gives one hour past the epoch
        /// in UTC, shown as local time.
        /// </summary>
        private DateTime ConvertUnix2DateTime(int UnixTime)
        {
            DateTime epoch = new DateTime(1970, 1, 1, 0, 0, 0, 0);
            return epoch.AddSeconds(UnixTime).ToLocalTime();

        }



    }
    


}
