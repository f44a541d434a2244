/*
 * Shows a list of hive-monitoring devices as NorvoLorReading rows bound to a HiveListViewModel,
 * and keeps that list fed from Bluetooth scans, the local database and a web lookup by device ID.
 * A repeating two-second timer restarts scanning when needed. Discovered devices become readings
 * that are appended to whichever of two App queues is currently being written. No more often than
 * every NorvolorInterval seconds, the timer either reloads from the database (when
 * App.ListNeedsUpdating is set) or swaps the queues and runs the view model's ProcessQueueCommand.
 * Toolbar buttons and MessagingCenter subscriptions handle navigation, adding a device by ID,
 * opening a graph for a tapped row, reloading on resume, and importing a CSV or gzip-compressed
 * database file. OnAppearing starts the timer and OnDisappearing stops it along with the scanner.
 */
using System;
using System.Linq;
using Xamarin.Forms;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Reactive.Linq;

using NorvoLor.Views;

using OxyPlot;
using OxyPlot.Axes;
using OxyPlot.Series;
using OxyPlot.Xamarin.Forms;
using OxyPlot.Xamarin.Forms.Platform.Android;
using NorvoLor;
using System.Threading;
using System.Windows.Input;
using Newtonsoft.Json;
using PCLStorage;
using Plugin.Permissions;
using Plugin.Permissions.Abstractions;
using Plugin.CurrentActivity;
using Acr.UserDialogs;
using Akavache;


namespace NorvoLor
{
        /// <summary>
        /// Page that owns the device list; most of the state it works with lives in static App
        /// members (queues, flags, scanner), so other code can change what this page does between
        /// timer ticks.
        /// </summary>
        public class HiveList : ContentPage
        {
            /// <summary>
            /// Shape of the JSON returned by App.BIOManager.GetBIODeviceAsync. Newtonsoft matches
            /// member names to JSON keys, so these lower-case names must stay as they are. Of the
            /// payload, only api_id, zipcode, name and model are read here.
            /// </summary>
            class DeviceJson
            {
                public string code { get; set; }
                public string message { get; set; }
                public string output_format { get; set; }
                public DeviceData payload { get; set; }
            }
            /// <summary>
            /// Every field is a string, so timestamps and sample counts arrive as text and are
            /// never parsed on this page.
            /// </summary>
            class DeviceData
            {
                public string uuid { get; set; }
                public string created { get; set; }
                public string name { get; set; }
                public string vendor { get; set; }
                public string model { get; set; }
                public string api_id { get; set; }
                public string data_last_received { get; set; } 
                public string data_last_upload_timestamp { get; set; } 
                public string max_sample { get; set; }
                public string hive_uuid { get; set; }
                public string hive_name { get; set; }
                public string apiary_uuid { get; set; }
                public string apiary_name { get; set; }
                public string zipcode { get; set; }
                public string country_code { get; set; }
            }

            /// <summary>
            /// Created with a reference to this page and also used as the BindingContext; its
            /// Readings collection feeds the ListView and is searched when a row is tapped.
            /// </summary>
            HiveListViewModel _viewModel;

            /// <summary>
            /// Kept as a field so RefreshBLE can call EndRefresh on it after a pull-to-refresh.
            /// </summary>
            ListView listOfReadings;
            /// <summary>
            /// Only ever set to false, here, in the constructor and in DisplayData.
            /// </summary>
            bool _newReadingOfKnownDevice = false;
            /// <summary>
            /// System.Timers.Timer raises Elapsed on a thread-pool thread and repeats by default,
            /// so TimerElapsed runs off the UI thread about every two seconds while the timer is
            /// started.
            /// </summary>
            System.Timers.Timer _uiUpdateTimer;
            /// <summary>
            /// The tick interval in milliseconds. It only controls how often the checks run. The
            /// refresh rate is limited by NorvolorInterval.
            /// </summary>
            double uiUpdateTimerInterval = 2000;  // fires every 2 seconds to update screen
            /// <summary>
            /// Measured in seconds and compared against LastScreenUpdate; OnAppearing and
            /// TimerElapsed both set it back to 5.
            /// </summary>
            double NorvolorInterval = 5;  // Max time between screen updates
            /// <summary>
            /// Starts 10 seconds in the past so that the first timer tick already passes the
            /// NorvolorInterval check.
            /// </summary>
            DateTime LastScreenUpdate = DateTime.Now.AddSeconds(-10);
            /// <summary>
            /// Set by DisplayData: true after a full database reload, false after a display of only
            /// the latest readings.
            /// </summary>
            bool MostRecentIncludesDatabase = false;
            bool DisplayDatabaseValues = true;
            string displayState = "All";
            /// <summary>
            /// Guards navigation to GraphPage. It is set before the push, so a second tap during
            /// the transition is ignored, and OnAppearing clears it when this page shows again.
            /// </summary>
            bool OntheWay = false;

            /// <summary>
            /// Builds the list and toolbar, wires the scanner and message handlers, then requests a
            /// database display and location permission. The timer is created here but only started
            /// in OnAppearing.
            /// </summary>
            public HiveList()
            {
                // The title text is set only when App.ScreenWidth exceeds 400; at 400 or below it
                // is empty.
                if (App.ScreenWidth > 400)
                {
                    Title = "NORVOLOR";
                }
                else
                {
                    Title = "";
                }
                _newReadingOfKnownDevice = false;
                // Interval is uiUpdateTimerInterval (2000 ms); the handler is attached now but
                // nothing fires until Start is called.
                _uiUpdateTimer = new System.Timers.Timer(uiUpdateTimerInterval); // Set up the timer for 2 seconds
                _uiUpdateTimer.Elapsed += TimerElapsed;

                _viewModel = new HiveListViewModel(this);
                BindingContext = _viewModel;
                this.BackgroundColor = Color.White;
                // Each HiveListCell property is bound by name to a property of the NorvoLorReading
                // item. The names are strings resolved at runtime, so a renamed reading property
                // silently leaves that cell field blank.
                var cellTemplate = new DataTemplate(typeof(HiveListCell));
                cellTemplate.SetBinding(HiveListCell.HeadingTextProperty, "DisplayName");
                cellTemplate.SetBinding(HiveListCell.HeadingTextColorProperty, "HiveNameColor");
                cellTemplate.SetBinding(HiveListCell.MiddleTextProperty, "CurrentConditions");
                cellTemplate.SetBinding(HiveListCell.LowerTextProperty, "CurrentTime");
                cellTemplate.SetBinding(HiveListCell.BottomTextProperty, "AverageConditions");
                cellTemplate.SetBinding(HiveListCell.BottomUUIDProperty, "DisplayUUIDName");
                cellTemplate.SetBinding(HiveListCell.HiveAddressProperty, "Address");

                // Fixed 150-unit rows; with HasUnevenRows false every cell gets the same height
                // whatever its text.
                listOfReadings = new ListView
                {
                    HasUnevenRows = false,
                    RowHeight = 150,
                };
                // Resolves "Readings" against the page BindingContext, which is the view model set
                // above.
                listOfReadings.SetBinding(ItemsView<Cell>.ItemsSourceProperty, new Binding("Readings"));
                listOfReadings.ItemTemplate = cellTemplate;
                listOfReadings.BackgroundColor = Color.White;
                listOfReadings.IsPullToRefreshEnabled = true;
                // Pull-to-refresh only raises App.ListNeedsUpdating and hides the spinner at once.
                // The actual database reload happens on the next timer tick whose NorvolorInterval
                // check passes.
                listOfReadings.RefreshCommand = new Command(async () =>
                {
               RefreshBLE();
            });
                // Clearing SelectedItem right away lets the same row be selected again. Opening a
                // graph goes through the "HiveSelected" message from the cell, not through this
                // event.
                listOfReadings.ItemSelected += async (sender, e) =>
                {
                    ((ListView)sender).SelectedItem = null;
            };


                StackLayout layout = new StackLayout
                {
                    Children = { listOfReadings }
                };
                // One unit of bottom padding under the list; no other padding is set.
                layout.Padding = new Thickness(0, 0, 0, 1); 
                Content = layout;

                // Add toolbar buttons

                var gearImage = new ToolbarItem();
                // Gear icon opens SettingsPage with an animated push.
                gearImage.Icon = "gear.png";
                gearImage.Clicked += async (sender, e) =>
                {
                    await Navigation.PushAsync(new SettingsPage(), true);
                };

            // Plus icon lets the user add a device by ID; the device is looked up online and
            // queued like a scanned one.
            var plusImage = new ToolbarItem();
            plusImage.Icon = "plus4.png";
            plusImage.Clicked += async (sender, e) =>
            {
                    
                // The prompt text defaults to "00:00:00", showing the expected format.
                PromptResult result = await UserDialogs.Instance.PromptAsync("You can add a device from hivesite.example if you know it's ID.", null, null, null, "00:00:00", InputType.Default);
                // Cancel on the prompt ends the handler with no message.
                if (result.Ok == false)
                        return;

                    // Only lengths 8 and 11 with colons at index 2 and 5 are accepted. "AB:CD:EF"
                    // and "AB:CD:EF:G1" pass, while "ABCDEF12" or "AB-CD-EF" fall through to the
                    // ID error alert. No other characters are checked.
                    if ((result.Text.Length == 8) || (result.Text.Length == 11))
                    {
                        if (result.Text[2] == ':' && (result.Text[5] == ':'))
                        {
                            // Returns the raw JSON text; the status is checked by string scan
                            // before any deserialization.
                            var jsonString = await App.BIOManager.GetBIODeviceAsync(result.Text);
                            // parseVariable returns the quoted text after the first "code" label.
                            // Success means that text contains "200". A missing label yields "-1",
                            // which fails the check and leads to the not-found alert.
                            if (parseVariable(jsonString, "code").Contains("200") == true)  // API get success
                            {

                                // Deserialized only after a 200 code, so payload is expected to be
                                // present when its fields are read below.
                                DeviceJson BIODevice = JsonConvert.DeserializeObject<DeviceJson>(jsonString);
                                // ConfirmAsync resolves true only for the "Add" button; "Cancel"
                                // leaves the list unchanged with no message.
                                if (await UserDialogs.Instance.ConfirmAsync("We found " + BIODevice.payload.api_id + " in ZIP code " + BIODevice.payload.zipcode + ".\n Press 'Add' to place " + BIODevice.payload.name + " on your list.\n You can retrieve the data by pressing the 'Sync' button on the graphing page.", "Success", "Add", "Cancel") == true)
                                {
                                    // Builds a placeholder reading with no measurements: RSSI
                                    // -100, firmware 2.0, calibration temperature 72.0 and a 3600
                                    // s sample period. It reaches the list through the same queue
                                    // as scanned devices and is processed at the next queue swap.
                                    NorvoLorReading newNorvoLorReading = new NorvoLorReading();
                                    newNorvoLorReading.Address = BIODevice.payload.api_id;
                                    newNorvoLorReading.RSSI = -100;
                                    newNorvoLorReading.Model = BIODevice.payload.model;
                                    newNorvoLorReading.FWVersion = 2.0;
                                    newNorvoLorReading.Elapsed = 0;
                                    newNorvoLorReading.Battery = 0;
                                    newNorvoLorReading.Humidity = 0;
                                    newNorvoLorReading.Temperature = 0;
                                    newNorvoLorReading.ReadDate = DateTime.Now;
                                    // Uses the same model-based default scale as
                                    // CreateNewNorvoLorReadingForDisplay: 1.0 for 49 and 58, and
                                    // 2.0 otherwise.
                                    if (newNorvoLorReading.Model.Contains("49") | newNorvoLorReading.Model.Contains("58"))
                                        newNorvoLorReading.WeightScaleFactor = 1.0;
                                    else
                                        newNorvoLorReading.WeightScaleFactor = 2.0;
                                    newNorvoLorReading.WeightTempComp = 0.0;
                                    newNorvoLorReading.LeftB = 0;
                                    newNorvoLorReading.LeftM = 0;
                                    newNorvoLorReading.RightB = 0;
                                    newNorvoLorReading.RightM = 0;
                                    newNorvoLorReading.CalTemperature = 72.0;
                                    newNorvoLorReading.HideDevice = false;
                                    newNorvoLorReading.Retrieved = 0;
                                    newNorvoLorReading.SamplePeriod = 3600;
                                    double Weight = 0;
                                    newNorvoLorReading.Weight = Math.Round(Weight, 2);
                                    newNorvoLorReading.HiveName = "";
                                    // With Weight 0 the corrected value is 0 whatever the scale
                                    // factor. For example, 2.0 * (0 * 1) / 1 = 0, which rounds to
                                    // 0.00.
                                    newNorvoLorReading.ScaledWeight = Math.Round(CorrectedWeight(Weight, newNorvoLorReading.WeightScaleFactor, newNorvoLorReading.WeightTempComp, newNorvoLorReading.Temperature, 60.0), 2);
                                    // The reading goes into the queue currently being written;
                                    // TimerElapsed decides when that queue is swapped out and
                                    // processed.
                                    if (App.writeToFoundNorvoLorReadingsQueue1)
                                        App.FoundNorvoLorReadingsQueue1.Add(newNorvoLorReading);
                                    else
                                        App.FoundNorvoLorReadingsQueue2.Add(newNorvoLorReading);
                                }
                            }
                            else
                            {
                                await UserDialogs.Instance.AlertAsync("Could not find device " + result.Text + " at hivesite.example", "Error");
                            }

                            // Any well-formed ID ends here, whether it was added, cancelled or not
                            // found, so the ID error below is reached only for a malformed entry.
                            return;
                        }
                    }
                    // Shown for any length other than 8 or 11, or when index 2 or 5 is not a
                    // colon.
                    await DisplayAlert("ID error", "The ID must be of the form 00:00:00 or 00:00:00:G1", "cancel");
                    return;

               
                    };

                    // Mite icon opens WhackAMitePage.
                    var WhackImage = new ToolbarItem();
                    WhackImage.Icon = "WhiteMite2.png";
                    WhackImage.Clicked += async (sender, e) =>
                    {
                        await Navigation.PushAsync(new NorvoLor.Views.WhackAMitePage(), true);
                    };

                    // Every row that scrolls into view moves LastScreenUpdate forward, so
                    // scrolling postpones the next queue swap or reload by NorvolorInterval
                    // seconds.
                    listOfReadings.ItemAppearing += OnItemAppearing;

                    // add elements to the toolbar

                    var questionImage = new ToolbarItem();
                    // Question icon shows a usage summary. The "VIDEOS" button returns true and
                    // opens the resources web page through Device.OpenUri; "OK" just closes the
                    // dialog.
                    questionImage.Icon = "question5.png";
                    questionImage.Clicked += async (sender, e) =>
                    {
                        bool WhatToDo = await UserDialogs.Instance.ConfirmAsync("NorvoLors will be automatically added to this list\n\nTAP ID text to add hive name\n\nTAP hive image to add hive picture\n\nTAP black text to see graph.\n\nPULL DOWN on list, name will turn green when a local NorvoLor is found\n\nLONG PRESS to delete a device\n\nTAP + and you can add somebody else's NorvoLor\n\nPress the VIDEO button below to watch the installation videos.\n\nWe are constantly updating the videos and manuals so check at hivesite.example.\n\nThere is special help for stubborn Android devices.\n\nContact us at support@hivesite.example if you have further questions or suggestions.", "Quick Help", "VIDEOS", "OK");
                        if (WhatToDo == true)
                            Device.OpenUri(new Uri("https://hivesite.example/resources"));
                };

                    // Toolbar icons appear in the order they are added: mite, plus, gear,
                    // question.
                    ToolbarItems.Add(WhackImage);
                    ToolbarItems.Add(plusImage);
                    ToolbarItems.Add(gearImage);
                    ToolbarItems.Add(questionImage);

                    // Now lets deal with found NorvoLors sent by platform specific code

                    App.Scanner.DeviceDiscovered += (object sender, BroodToothDeviceDiscoveredEventArgs e) =>
                    {
                        // Is it a new device, not just seen already?
                        if (!(App.MostRecentBroodToothDevices.Any(item => item.UUID == e.Device.UUID)))
                        {
                            // A UUID is recorded in App.MostRecentBroodToothDevices only the first
                            // time it is seen. The reading below is queued for every
                            // advertisement, so one device can have several readings in a queue
                            // between swaps.
                            System.Console.WriteLine("add " + e.Device.UUID);
                            App.MostRecentBroodToothDevices.Add(e.Device);
                        }
                        // Add it to the list to display.
                        NorvoLorReading tempReading = CreateNewNorvoLorReadingForDisplay(e.Device);
                        // The same flag that TimerElapsed flips picks the target queue, so
                        // readings always land in the queue that is not being processed.
                        if (App.writeToFoundNorvoLorReadingsQueue1)
                        {
                            System.Console.WriteLine("add Q1 " + e.Device.UUID);
                            App.FoundNorvoLorReadingsQueue1.Add(tempReading);
                        }
                        else
                        {
                            System.Console.WriteLine("add Q2 " + e.Device.UUID);
                            App.FoundNorvoLorReadingsQueue2.Add(tempReading);
                        }
                    };
                    // A tapped cell sends its address string. If no reading in Readings has that
                    // Address, FirstOrDefault gives null and the tap does nothing.
                    MessagingCenter.Subscribe<HiveListCell, string>(this, "HiveSelected", async (hlc, addr) =>
                    {

                        NorvoLorReading CellNorvoLor = _viewModel.Readings.FirstOrDefault(r => r.Address.Equals(addr));
                        // OntheWay being true means a push to GraphPage is already under way, so
                        // further taps are dropped until OnAppearing clears it.
                        if ((CellNorvoLor != null) && (OntheWay == false))
                        {
                            // Models whose text contains "44", "46" or "50" only get an alert and
                            // never open a graph. Contains is a substring test, so a model string
                            // like "1446" also matches.
                            if ((CellNorvoLor.Model.Contains("44")) || (CellNorvoLor.Model.Contains("46")) || (CellNorvoLor.Model.Contains("50")))  //CELL
                            {
                            // NorvoLor-CELL devices do it all themselves
                            Console.WriteLine("Model 44/46/50");
                                await UserDialogs.Instance.AlertAsync("No graphing available on CELL.", "NorvoLor-CELL");
                            }
                            else
                            {
                                // For models containing 30, 49, 52 or 58, a "Waking up cell" alert
                                // appears while CellCurrentTime is not past CellNextTransmitTime.
                                // The alert is awaited, so navigation waits until it is dismissed,
                                // and then the graph opens anyway.
                                if (CellNorvoLor.Model.Contains("30") == true || CellNorvoLor.Model.Contains("49") == true || CellNorvoLor.Model.Contains("52") == true || CellNorvoLor.Model.Contains("58") == true)  //CELL
                                {
                                    if (CellNorvoLor.CellCurrentTime <= CellNorvoLor.CellNextTransmitTime + 0)
                                    {
                                        await UserDialogs.Instance.AlertAsync("Waking up cell.", "NorvoLor-CELL");
                                        Console.WriteLine("Cell Current Time:" + CellNorvoLor.CellCurrentTime.ToString() + "  Cell Next Transmit Time:" + CellNorvoLor.CellNextTransmitTime.ToString());
                                    }
                                }
                                Console.WriteLine("Going to open a page now: " + CellNorvoLor.Address);
                                // The reading object itself is handed to GraphPage. Scanning is
                                // stopped and OntheWay is set before the awaited push, so no
                                // second push can start during the transition.
                                GraphPage tempGraphPage = new GraphPage(CellNorvoLor);
                                OntheWay = true;
                                App.Scanner.StopScan();
                                await Navigation.PushAsync(tempGraphPage, true); // Go to graphing page.
                            }
                        }
                    });
                // On app resume the list is reloaded from the database, which also stops scanning
                // until the next timer tick restarts it.
                MessagingCenter.Subscribe<App>(this, "resume", (sender) =>
                {
                    DisplayData(true);
                });

                // App.ImportUnderway keeps a second "importFile" message from starting while one
                // is running. It is set back to false after the CSV push, after a database
                // restore, or after a caught failure.
                MessagingCenter.Subscribe<App>(this, "importFile", async (sender) =>
                {
                    if (App.ImportUnderway == false)
                    {
                        App.ImportUnderway = true;
                        try
                        {
                            // The name test is a substring check for ".csv" or ".CSV" only, so
                            // "data.Csv" goes down the database path. The flag is cleared once the
                            // CSV page has been pushed, not when the CSV import finishes.
                            if (App._incomingFile.Name.Contains(".csv") || App._incomingFile.Name.Contains(".CSV"))
                            {
                                await Navigation.PushAsync(new ImportCsvPage(), true);
                            }
                            else // not csv
                            {
                                // Any other file is treated as a gzip-compressed database and
                                // restored over the live database file.
                                var platform = Xamarin.Forms.DependencyService.Get<IPlatform>();
                                var filePath = platform.DatabasePath;
                                // Used only for the debug log line of the current database's
                                // creation time and size.
                                FileInfo fileToCompress = new FileInfo(filePath);

                                // A fresh install may have no database file yet.
                                System.Diagnostics.Debug.WriteLine("DB time:" + fileToCompress.CreationTime.ToString() + " Size:" + (fileToCompress.Exists ? fileToCompress.Length : 0).ToString(), this.ToString());
                                // Code for reading the data
                                IFolder folder;
                                // A failed folder creation is tried once more. If that also
                                // throws, the outer catch reports the import as failed.
                                // OpenIfExists reuses the folder when it already exists.
                                try
                                {
                                    folder = await FileSystem.Current.LocalStorage.CreateFolderAsync("NorvoLorDataDump", CreationCollisionOption.OpenIfExists);
                                }
                                catch
                                {
                                    folder = await FileSystem.Current.LocalStorage.CreateFolderAsync("NorvoLorDataDump", CreationCollisionOption.OpenIfExists);
                                }
                                Console.WriteLine("Doing it");
                                // The incoming file is only read here; its whole directory is
                                // emptied after a successful restore.
                                FileInfo filePath2 = new FileInfo(App._incomingFile.ImportFilePath);


                                // The zip file created here supplies only a directory path; the
                                // decompressed database is written beside it as Brood.db3.
                                IFile file = await folder.CreateFileAsync("NorvoLorTansactionLog.zip", CreationCollisionOption.ReplaceExisting);
                                FileInfo NewFileAndPath = new FileInfo(file.Path);
                                string newFileToDecompress;
                                newFileToDecompress = Path.Combine(NewFileAndPath.DirectoryName, "Brood.db3");
                                // Create the decompressed file. 
                                using (FileStream inFile = filePath2.OpenRead())
                                {
                                    // File.Create overwrites any Brood.db3 left in the dump folder
                                    // by an earlier import.
                                    using (FileStream outFile = File.Create(newFileToDecompress))
                                    {
                                        // Input that is not valid gzip throws during CopyTo. The
                                        // live database has not been touched yet at that point,
                                        // and the outer catch shows the error dialog.
                                        using (GZipStream Decompress = new GZipStream(inFile, CompressionMode.Decompress))
                                        {
                                            Decompress.CopyTo(outFile);

                                            Console.WriteLine("Decompressed: {0}", filePath2.Name);
                                        }
                                    }
                                }

                                // Clears every key in the Akavache LocalMachine cache before the
                                // swap, so no value cached from the old data survives the restore.
                                await BlobCache.LocalMachine.InvalidateAll();
                                FileInfo fNew = new FileInfo(newFileToDecompress);
                                // Replaces the live database in one step, and closes the store's
                                // connection, which still has the old file open, so that none of its
                                // writes lands on the restored one. ListNeedsUpdating makes the next
                                // timer tick reload the list from it.
                                fNew.MoveTo(platform.DatabasePath, true);
                                await new SQLite.SQLiteAsyncConnection(platform.DatabasePath, true).CloseAsync();
                                // Signals to other code that the database file was swapped
                                // underneath it.
                                App.DatabaseWasReplaced = true;
                                App.ListNeedsUpdating = true;
                                System.Console.WriteLine("We did it!");

                                //Delete the original zip file
                                foreach (FileInfo f in filePath2.Directory.GetFiles())
                                {
                                    // Every file in the incoming file's directory is deleted, not
                                    // only the imported one.
                                    System.Console.WriteLine(f.Name);
                                    f.Delete();
                                    System.Console.WriteLine("file deleted");
                                }
                            }
                        }
                        catch (Exception e)
                        {
                            // A file that can't be imported is reported, and a later file is still
                            // taken in.
                            Console.WriteLine(e);
                            // DialogService.ShowError is the only feedback the user gets; the
                            // details go to the console.
                            DialogService.ShowError("The file could not be imported");
                        }
                        // Reached after both the CSV and database paths and after a caught
                        // exception, so one failed import never blocks the next.
                        App.ImportUnderway = false;
                    }
                });
                // DisplayData only posts work to the main thread, so the database display runs
                // after the constructor has returned.
                DisplayData(true);
                // async void, so the constructor does not wait for the permission dialogs.
                requestPermissions();
            }
            /// <summary>
            /// Checks location permission, which Android needs for Bluetooth scanning, and asks for
            /// it when it is not granted. It shows a rationale alert first when the platform asks
            /// for one, and a denial alert when the final status is neither Granted nor Unknown.
            /// Scanning is not stopped here in either case.
            /// </summary>
            private async void requestPermissions()
            {
                try
                {
                    PermissionStatus status = await CrossPermissions.Current.CheckPermissionStatusAsync(Permission.Location);

                    System.Console.WriteLine("requestPermissions() Location Status: " + status.ToString());


                    if (status != PermissionStatus.Granted)
                    {
                        // The rationale alert appears only when the platform reports one should be
                        // shown, usually after an earlier refusal.
                        if (await CrossPermissions.Current.ShouldShowRequestPermissionRationaleAsync(Permission.Location))
                        {
                            await DisplayAlert("Bluetooth Scanning", "Location services are required for Bluetooth", "OK");
                        }

                        System.Console.WriteLine("requestPermissions() RequestPermission Here.");
                        Dictionary<Permission, PermissionStatus> results = await CrossPermissions.Current.RequestPermissionsAsync(Permission.Location);

                        System.Console.WriteLine("requestPermissions() Results: " + results);
                        // The checked status is replaced only when the result dictionary contains
                        // the location entry; otherwise the earlier status is kept.
                        if (results.ContainsKey(Permission.Location))
                            status = results[Permission.Location];
                    }

                    // Unknown counts as acceptable, so only other non-granted results such as
                    // Denied or Restricted show the alert.
                    if (status != PermissionStatus.Granted && status != PermissionStatus.Unknown)
                    {
                        await DisplayAlert("Location Denied", "You will be unable to scan for devices until you enable location services.", "OK");
                        return;
                    }

                }
                catch (Exception ex)
                {
                    // Any exception from the permission plugin is only logged; the page keeps
                    // working without a user message.
                    System.Console.WriteLine("Permissions exception: " + ex);
                }
            }
            /// <summary>
            /// Resets LastScreenUpdate each time a row appears, which delays the timer's next list
            /// refresh.
            /// </summary>
            async void OnItemAppearing(Object Sender, ItemVisibilityEventArgs e)
            {
                LastScreenUpdate = System.DateTime.Now;
            }

            /// <summary>
            /// Extracts a quoted value after the first occurrence of _label anywhere in the text,
            /// without a JSON parser. For {"code":"200"}: Pos1=2, the colon gives Pos2=7, the
            /// opening quote gives Pos3=9, the closing quote gives length Pos4=3, and the result is
            /// "200". Returns "-1" when the label does not occur.
            /// </summary>
            string parseVariable(string _jsonString, string _label)
            {
                string DataValue;

                if (_jsonString.Contains(_label) == true)
                {
                    int Pos1 = _jsonString.IndexOf(_label); //locate beginning of label
                    int Pos2 = _jsonString.Substring(Pos1).IndexOf(":") + Pos1; // locate the colon after the label
                    int Pos3 = _jsonString.Substring(Pos2).IndexOf("\"") + Pos2 + 1; // locate the quote after the colon
                    int Pos4 = _jsonString.Substring(Pos3).IndexOf("\"");// locate the quote after the value
                    DataValue = _jsonString.Substring(Pos3, Pos4);
                }
                else
                {
                    DataValue = "-1";
                }
                return DataValue;
            }
            /// <summary>
            /// Weight is scaled by CalTemp and Temperature, both relative to 60, with TempCo as
            /// percent per degree. With Weight 100, ScaleFactor 2, TempCo 1, Temperature 80 and
            /// CalTemp 60: 100 * 1 / 1.2 = 83.33, times 2 gives 166.67. With TempCo 0 the result is
            /// ScaleFactor * Weight.
            /// </summary>
            public double CorrectedWeight(double Weight, double ScaleFactor, double TempCo, double Temperature, double CalTemp)
            {
                // Compensate the raw weight by temperature coefficient
                Weight = ScaleFactor * (Weight * (1 + ((CalTemp - 60) * TempCo / 100.0)) / (1 + ((Temperature - 60) * TempCo / 100.0)));
                return Weight;
            }

            /// <summary>
            /// Pushes SettingsPage without awaiting the navigation.
            /// </summary>
            private void showNorvoLorSettings(object sender, bool e)
            {
                Navigation.PushAsync(new SettingsPage(), true);
            }

            /// <summary>
            /// Stops scanning, marks Bluetooth idle and stops the timer. A tick already running may
            /// still finish. When the page returns, the first tick sees the idle state and restarts
            /// scanning.
            /// </summary>
            protected override void OnDisappearing()        //override method
            {
                base.OnDisappearing();
                Console.WriteLine("Disappering and stopping scan");
                App.Scanner.StopScan();
                App.GlobalStateOfBLE = App.BLE_IDLE;
                _uiUpdateTimer.Stop();
            }
            protected override async void OnAppearing()        //override method
            {
                base.OnAppearing();
                App.dumpToMainList = false;
                App.appResumed = true;
                // Clears the navigation guard so a row tap can open a graph again after coming
                // back from GraphPage.
                OntheWay = false;
                // The refresh limit is set back to 5 seconds each time the page shows.
                NorvolorInterval = 5;
                if (App.appResumed == true)
                    // update the screen - reload flag = true.
                    DisplayData(true);
                else
                    DisplayData(false);
                // On first use only the welcome dialog appears. The version check below requires
                // FirstUse to be false, and FirstUse is set false only after both checks, so a
                // first launch never shows the update message.
                if (Settings.FirstUse)
                {
                    bool WhatToDo = await UserDialogs.Instance.ConfirmAsync("Hi there. This is NorvoLor-Lite for use with no internet. For the best experience, we recommend using our NorvoLor-Apiary app which " +
                        "is available in the app/play store." +
                        "The Apiary app will move device data directly to hivesite.example and also has improved Bluetooth connections.\n\n " +
                        "We will start looking for NorvoLors near you and display them automatically.\n\n " +
                        "After they are displayed, tap the black text and then the SYNC button to retrieve the hourly data.\n\n " +
                        "Press the ? in the upper left corner for installation help and visit \n" +
                        "https://hivesite.example for the latest written and video user guides.", "CONGRATULATIONS", "hivesite.example", "OK");
                    if (WhatToDo == true)
                        Device.OpenUri(new Uri("https://hivesite.example/resources"));
                }

                // Shown when the stored version differs from App.GlobalAppVersion. Storing the
                // current version below means it appears once per version change.
                if ((Settings.InstalledVersion != App.GlobalAppVersion) && (Settings.FirstUse == false))
                {
                    bool WhatToDo = await UserDialogs.Instance.ConfirmAsync("This is NorvoLor-Lite for use with no internet. For the best experience, we recommend using our NorvoLor-Apiary app along with the hivesite.example web site.\n" +
                        "The Apiary app will move device data directly to hivesite.example and also has improved Bluetooth connections.\n\n" +
                        "Please visit \nhttps://hivesite.example for the latest written and video user guides.", "Version Update", "hivesite.example", "OK");
                    if (WhatToDo == true)
                        Device.OpenUri(new Uri("https://hivesite.example/resources"));
                }
                Settings.FirstUse = false;
                Settings.InstalledVersion = App.GlobalAppVersion;
                // The dialogs above are awaited, so the timer, and with it scanning, starts only
                // after they are dismissed.
                _uiUpdateTimer.Start();
            }
            /// <summary>
            /// Called when display data.
            /// </summary>
            /// <param name="reloadFromDB">If set to <c>true</c> reload from db.</param>
            private void DisplayData(bool reloadFromDB)
            {
                Device.BeginInvokeOnMainThread(() =>  // this way access to BLE scanner can be done quickly
                {
                    if (reloadFromDB == true)  // need to reload from database
                    {
                        App.Scanner.StopScan();
                        App.GlobalStateOfBLE = App.BLE_IDLE;
                        // Reloads the list from the database through the view model; the queues
                        // are not read on this path.
                        _viewModel.DisplayLatestDatabaseReadingsCommand.Execute(null);
                        MostRecentIncludesDatabase = true;
                        // The Bluetooth-off alert appears at most once while App.BleOffNotified
                        // stays true. The alert is not awaited, so the update continues behind it.
                        if ((!(App.Scanner.checkBLE())) && (!App.BleOffNotified))
                        {
                            App.BleOffNotified = true;
                            UserDialogs.Instance.AlertAsync("Bluetooth is OFF", "Bluetooth must be turned on to see NorvoLors", "cancel");
                        }
                    }
                    else // Only use most recent data, no need to reload data base.
                    {
                        // Shows only the latest readings without touching the database.
                        _viewModel.DisplayLatestReadingsCommand.Execute(null);
                        MostRecentIncludesDatabase = false;
                    }
                    // Flag that we are done with the update from after a resume.
                    App.appResumed = false;

                    _newReadingOfKnownDevice = false;

                });
            }

            /// <summary>
            /// This subroutine creates a reading structure for the display.
            /// </summary>
            /// <returns>The new broodto tooth reading for display.</returns>
            /// <param name="device">Device.</param>
            private NorvoLorReading CreateNewNorvoLorReadingForDisplay(BroodToothDevice device)
            {
                NorvoLorReading reading = new NorvoLorReading();

                string address = device.UUID.Trim();
                Console.WriteLine("---------------------------- " + address + " " + device.UUID2);
                // For addresses starting with "52" whose UUID2 differs, both are shown. UUID
                // "52:11:22" with UUID2 "AA:BB:CC" becomes "AA:BB:CC (52:11:22)".
                if ((address.Substring(0, 2) == "52") & (device.UUID2 != address))
                {
                    reading.Address = device.UUID2 + " (" + address + ")";
                }
                else
                {
                    reading.Address = address;
                }
                Console.WriteLine(reading.Address + " " + address + " " + device.UUID2);
                // Readings that fail this test are still returned and queued, carrying only
                // Address with every other field at its default.
                if (reading.Address.Substring(2, 1) == ":")  // verify this is a NorvoLor device and not somebody else's iBeacon
                {
                Console.WriteLine(reading.Address + " " + address + " " + device.UUID2);
                reading.RSSI = device.RSSI;
                    reading.Model = device.DeviceModel;
                    reading.FWVersion = device.FirmwareVersion;
                    reading.Elapsed = device.Elapsed;
                    reading.Battery = device.Battery;
                    reading.Humidity = device.Humidity;
                reading.HumidityAverage = device.HumidityAvg;
                reading.HumidityHigh = device.HumidityHigh;
                reading.HumidityLow = device.HumidityLow;

                    // Math.Round uses banker's rounding by default, so 72.5 becomes 72 and 73.5
                    // becomes 74 before the cast to int.
                    reading.Temperature = (int)Math.Round(device.Temperature, 0);
                reading.TemperatureAverage = (int)Math.Round(device.TemperatureAvg, 0);
                reading.TemperatureHigh = (int)Math.Round(device.TemperatureHigh, 0);
                reading.TemperatureLow = (int)Math.Round(device.TemperatureLow, 0);

                reading.CellKnownDevices = device.CellKnownDevices;
                reading.CellCurrentTime = device.CellCurrentTime;
                reading.CellNextTransmitTime = device.CellNextTransmitTime;
                reading.CellRecordsToTransfer = device.CellRecordsToTransfer;
                reading.CellJumpTo = device.CellJumpTo;

                reading.ReadDate = DateTime.Now;

                    // We also need to update these variables that we don't get from the device for display on screen.
                    // Check to see if this hive is already known, and lets get some parameters from it.
                    if (App.MostRecentNorvoLorReadings.Exists(index => index.Address == reading.Address) == true)
                    {
                        {
                            //found
                            reading.HiveName = App.MostRecentNorvoLorReadings.Find(index => index.Address == reading.Address).DisplayName;
                            // Settings the user or database set are copied from the first known
                            // reading with the same Address: scale factor, temperature
                            // compensation, the LeftB/LeftM/RightB/RightM values, hide flag,
                            // Retrieved and SamplePeriod. Each Find repeats the same search.
                            reading.WeightScaleFactor = App.MostRecentNorvoLorReadings.Find(index => index.Address == reading.Address).WeightScaleFactor;
                            reading.WeightTempComp = App.MostRecentNorvoLorReadings.Find(index => index.Address == reading.Address).WeightTempComp;
                            reading.LeftB = App.MostRecentNorvoLorReadings.Find(index => index.Address == reading.Address).LeftB;
                            reading.LeftM = App.MostRecentNorvoLorReadings.Find(index => index.Address == reading.Address).LeftM;
                            reading.RightB = App.MostRecentNorvoLorReadings.Find(index => index.Address == reading.Address).RightB;
                            reading.RightM = App.MostRecentNorvoLorReadings.Find(index => index.Address == reading.Address).RightM;
                            reading.HideDevice = App.MostRecentNorvoLorReadings.Find(index => index.Address == reading.Address).HideDevice;
                            reading.Retrieved = App.MostRecentNorvoLorReadings.Find(index => index.Address == reading.Address).Retrieved;
                            reading.SamplePeriod = App.MostRecentNorvoLorReadings.Find(index => index.Address == reading.Address).SamplePeriod;
                        }
                    }
                    else // default values
                    {
                        // New devices get an empty name and a scale of 1.0 for models containing
                        // 49 or 58, otherwise 2.0. SamplePeriod stays 0 here and is defaulted
                        // below.
                        reading.HiveName = string.Empty;
                        if ((reading.Model.Contains("49")) | ((reading.Model.Contains("58"))))
                            reading.WeightScaleFactor = 1.0;
                        else
                            reading.WeightScaleFactor = 2.0;
                        reading.HideDevice = false;
                    }

                    // Models containing 49, 58 or 52 report four load cells. ScaledWeight is the
                    // plain rounded sum, with no scale factor or temperature correction applied.
                    if (reading.Model.Contains("49") || reading.Model.Contains("58") || reading.Model.Contains("52"))
                    {
                        // A zero scale copied from a known reading is replaced by 1.0, and a zero
                        // sample period by 3600, so both always hold usable values afterwards.
                        if (reading.WeightScaleFactor == 0)
                        {
                            reading.WeightScaleFactor = 1.0;
                        }
                        if (reading.SamplePeriod == 0)
                        {
                            reading.SamplePeriod = 3600;
                        }
                        reading.WeightL = device.WeightLeft;
                        reading.WeightR = device.WeightRight;
                        reading.WeightL2 = device.WeightLeft2;
                        reading.WeightR2 = device.WeightRight2;

                        // We also need to update these variables that we don't get from the device for display on screen.

                        double tempWeight = device.WeightLeft + device.WeightRight + device.WeightLeft2 + device.WeightRight2;

                        // For example, 10.123 + 10.2 + 9.9 + 10.0 = 40.223, which rounds to 40.22.
                        reading.Weight = Math.Round(tempWeight, 2);
                        reading.ScaledWeight = reading.Weight;

                    // Real-time weight and temperature are copied only for these four-cell models;
                    // other models keep the defaults.
                    reading.RealTimeWeight = device.RealTimeWeight;
                    reading.RealTimeTemperature = (int)Math.Round(device.RealTimeTemperature, 0);
                        Console.WriteLine("*****************************************************" + reading.RealTimeWeight.ToString());
                        Console.WriteLine("*****************************************************");
                        Console.WriteLine("*****************************************************");
                        Console.WriteLine("*****************************************************");

                    }
                    else
                    {
                        // Other models use two load cells and default a zero scale to 2.0. With
                        // left 20 and right 25, scale 2.0 and no compensation, ScaledWeight is
                        // 90.0. With TempComp 1 at 80 degrees it is 45 / 1.2 * 2 = 75.0.
                        if (reading.WeightScaleFactor == 0)
                        {
                            reading.WeightScaleFactor = 2.0;
                        }
                        if (reading.SamplePeriod == 0)
                        {
                            reading.SamplePeriod = 3600;
                        }

                        reading.WeightL = device.WeightLeft;
                        reading.WeightR = device.WeightRight;

                        // We also need to update these variables that we don't get from the device for display on screen.

                        double tempWeight = device.WeightLeft + device.WeightRight;

                        reading.Weight = Math.Round(tempWeight, 2);
                        reading.ScaledWeight = Math.Round(CorrectedWeight(tempWeight, reading.WeightScaleFactor, reading.WeightTempComp, reading.Temperature, 60.0), 2);
                    }
                    // Every accepted reading starts with a grey heading color.
                    reading.HiveNameColor = Color.FromHex("808080");
                }


                return reading;
            }

            /// <summary>
            /// Runs on a timer thread every two seconds. It does nothing until the database has
            /// loaded. It restarts scanning when the state is not searching, and no more often than
            /// every NorvolorInterval seconds it either reloads from the database or swaps the
            /// queues and processes the readings collected so far.
            /// </summary>
            protected void TimerElapsed(object sender, System.Timers.ElapsedEventArgs e)
            {
                if (App.DatabaseFinishedLoading == true)  // don't try to do this until the database is loaded
                {
                    // Any state other than searching, such as idle after DisplayData,
                    // OnDisappearing or a graph visit, triggers a restart. Both queues are emptied
                    // first, so readings not yet processed are dropped.
                    if (App.GlobalStateOfBLE != App.BLE_SEARCHING_FOR_NORVOLOR)
                    {
                        App.FoundNorvoLorReadingsQueue1.Clear();  // Reset queues
                        App.FoundNorvoLorReadingsQueue2.Clear();  // Reset queues
                        App.Scanner.ScanForDevices(true);
                        App.GlobalStateOfBLE = App.BLE_SEARCHING_FOR_NORVOLOR;  // reset state to scanning just in case BLE scan was restarted in platform code.
                        // Pushing LastScreenUpdate forward delays the next queue swap by at least
                        // NorvolorInterval seconds after a restart.
                        LastScreenUpdate = System.DateTime.Now;
                    }
                // The list refreshes at most once every NorvolorInterval seconds (5). Ticks come
                // every 2 seconds, so refreshes happen about every 6 seconds.
                if (System.DateTime.Now > (LastScreenUpdate.AddSeconds(NorvolorInterval)))
                {
                    // Sets the refresh limit back to 5 seconds whenever a refresh window opens.
                    NorvolorInterval = 5;
                    // Received Async message from background thread to reload database due to a delete
                    if (App.ListNeedsUpdating == true)
                    {
                        // update the screen - reload flag = true.
                        DisplayData(true);
                        // The flag is cleared right after DisplayData is posted, and before the
                        // main thread runs it, so a refresh requested in between is absorbed into
                        // this one.
                        App.ListNeedsUpdating = false;
                    }
                    else
                    {
                        // The swap only happens once writeToFoundNorvoLorReadingsQueueCleared has
                        // been set true by code outside this page. Until then, readings keep going
                        // into the same queue.
                        if (App.writeToFoundNorvoLorReadingsQueueCleared == true)
                        {
                            // If Q1 was receiving, Q2 is emptied and becomes the write target, and
                            // the reverse otherwise. The queue that was filling stays intact while
                            // ProcessQueueCommand runs. Clearing the Cleared flag holds off the
                            // next swap until outside code sets it again.
                            if (App.writeToFoundNorvoLorReadingsQueue1)
                            {
                                App.FoundNorvoLorReadingsQueue2.Clear();
                                App.writeToFoundNorvoLorReadingsQueue1 = false;  // Switch data queue
                                App.writeToFoundNorvoLorReadingsQueueCleared = false;
                            }
                            else
                            {
                                App.FoundNorvoLorReadingsQueue1.Clear();
                                App.writeToFoundNorvoLorReadingsQueue1 = true;  // Switch data queue
                                App.writeToFoundNorvoLorReadingsQueueCleared = false;
                            }
     
                            // Executed directly on the timer thread rather than through
                            // BeginInvokeOnMainThread.
                            _viewModel.ProcessQueueCommand.Execute(null);
                            // Restarts the refresh window, so the next swap comes no sooner than
                            // NorvolorInterval seconds from now.
                            LastScreenUpdate = System.DateTime.Now;
                        }
                    }
                }
                }
            }

        /// <summary>
        /// Starts a scan with the same argument the timer uses; the BLE state flag is not changed
        /// here.
        /// </summary>
        public async void scanBLE()
        {
            App.Scanner.ScanForDevices(true);
        }

        /// <summary>
        /// Only raises the reload flag and ends the pull-to-refresh spinner. It contains no await,
        /// so it finishes before returning its Task.
        /// </summary>
        private async Task RefreshBLE()
                {
                    App.ListNeedsUpdating = true;
                    listOfReadings.EndRefresh();
                }
                /// <summary>
                /// Calls RefreshBLE, so a reload happens on the next timer tick that passes the
                /// interval check.
                /// </summary>
                private async void RefreshButton_Clicked()
                {
                    RefreshBLE();
                }

        /// <summary>
        /// Opens SettingsPage, matching the gear toolbar item.
        /// </summary>
        private async void gear_Clicked(object sender, EventArgs e)
        {
            await Navigation.PushAsync(new SettingsPage(), true);
        }

        /// <summary>
        /// Same add-by-ID flow as the plus toolbar item: prompt, check the format, look up the
        /// device, confirm, then queue a placeholder reading.
        /// </summary>
        private async void plusImage_Clicked(object sender, EventArgs e)
        {
            PromptResult result = await UserDialogs.Instance.PromptAsync("You can add a device from hivesite.example if you know it's ID.", null, null, null, "00:00:00", InputType.Default);
            if (result.Ok == false)
                return;

            // For example, "00:00:00:G1" has length 11 with colons at index 2 and 5, so it passes;
            // "00:00:0" has length 7 and shows the ID error.
            if ((result.Text.Length == 8) || (result.Text.Length == 11))
            {
                if (result.Text[2] == ':' && (result.Text[5] == ':'))
                {
                    var jsonString = await App.BIOManager.GetBIODeviceAsync(result.Text);
                    // A response without a "code" label gives "-1" and the not-found alert.
                    if (parseVariable(jsonString, "code").Contains("200") == true)  // API get success
                    {

                        DeviceJson BIODevice = JsonConvert.DeserializeObject<DeviceJson>(jsonString);
                        if (await UserDialogs.Instance.ConfirmAsync("We found " + BIODevice.payload.api_id + " in ZIP code " + BIODevice.payload.zipcode + ".\n Press 'Add' to place " + BIODevice.payload.name + " on your list.\n You can retrieve the data by pressing the 'Sync' button on the graphing page.", "Success", "Add", "Cancel") == true)
                        {
                            NorvoLorReading newNorvoLorReading = new NorvoLorReading();
                            newNorvoLorReading.Address = BIODevice.payload.api_id;
                            newNorvoLorReading.RSSI = -100;
                            newNorvoLorReading.Model = BIODevice.payload.model;
                            newNorvoLorReading.FWVersion = 2.0;
                            newNorvoLorReading.Elapsed = 0;
                            newNorvoLorReading.Battery = 0;
                            newNorvoLorReading.Humidity = 0;
                            newNorvoLorReading.Temperature = 0;
                            newNorvoLorReading.ReadDate = DateTime.Now;
                            // Same model-based default scale: 1.0 when the model contains 49 or
                            // 58, otherwise 2.0.
                            if (newNorvoLorReading.Model.Contains("49") | newNorvoLorReading.Model.Contains("58"))
                                newNorvoLorReading.WeightScaleFactor = 1.0;
                            else
                                newNorvoLorReading.WeightScaleFactor = 2.0;
                            newNorvoLorReading.WeightTempComp = 0.0;
                            newNorvoLorReading.LeftB = 0;
                            newNorvoLorReading.LeftM = 0;
                            newNorvoLorReading.RightB = 0;
                            newNorvoLorReading.RightM = 0;
                            newNorvoLorReading.CalTemperature = 72.0;
                            newNorvoLorReading.HideDevice = false;
                            newNorvoLorReading.Retrieved = 0;
                            newNorvoLorReading.SamplePeriod = 3600;
                            double Weight = 0;
                            newNorvoLorReading.Weight = Math.Round(Weight, 2);
                            newNorvoLorReading.HiveName = "";
                            // Zero weight keeps ScaledWeight at 0.00 whatever the factors.
                            newNorvoLorReading.ScaledWeight = Math.Round(CorrectedWeight(Weight, newNorvoLorReading.WeightScaleFactor, newNorvoLorReading.WeightTempComp, newNorvoLorReading.Temperature, 60.0), 2);
                            // Queued into the current write queue and processed at the next swap
                            // in TimerElapsed.
                            if (App.writeToFoundNorvoLorReadingsQueue1)
                                App.FoundNorvoLorReadingsQueue1.Add(newNorvoLorReading);
                            else
                                App.FoundNorvoLorReadingsQueue2.Add(newNorvoLorReading);
                        }
                    }
                    else
                    {
                        await UserDialogs.Instance.AlertAsync("Could not find device " + result.Text + " at hivesite.example", "Error");
                    }
                    return;
                }
            }
            await DisplayAlert("ID error", "The ID must be of the form 00:00:00 or 00:00:00:G1", "cancel");
            return;
        }



        /// <summary>
        /// Opens WhackAMitePage.
        /// </summary>
        private async void WhackImage_Clicked(object sender, EventArgs e)
        {
            await Navigation.PushAsync(new NorvoLor.Views.WhackAMitePage(), true);
        }

        /// <summary>
        /// Handles a discovery event: it records an unseen UUID once, then queues a display reading
        /// for every advertisement into the current write queue.
        /// </summary>
        private void DeviceDiscovered(object sender, BroodToothDeviceDiscoveredEventArgs e)
        {
            // Is it a new device, not just seen already?
            if (!(App.MostRecentBroodToothDevices.Any(item => item.UUID == e.Device.UUID)))
                {
                    System.Console.WriteLine("add " + e.Device.UUID);
                    App.MostRecentBroodToothDevices.Add(e.Device);
                }
                // Add it to the list to display.
                NorvoLorReading tempReading = CreateNewNorvoLorReadingForDisplay(e.Device);
                if (App.writeToFoundNorvoLorReadingsQueue1)
                {
                    System.Console.WriteLine("add Q1 " + e.Device.UUID);
                    App.FoundNorvoLorReadingsQueue1.Add(tempReading);
                }
                else
                {
                    System.Console.WriteLine("add Q2 " + e.Device.UUID);
                    App.FoundNorvoLorReadingsQueue2.Add(tempReading);
                }
            }
            /// <summary>
            /// Handles a tapped row's address: an alert for 44/46/50 models, a wake-up alert for
            /// 30/49/52/58 models when due, then a push to GraphPage guarded by OntheWay.
            /// </summary>
            async void HiveSelected(HiveListCell hlc, string addr)
        {

            NorvoLorReading CellNorvoLor = _viewModel.Readings.FirstOrDefault(r => r.Address.Equals(addr));

            if ((CellNorvoLor != null) && (OntheWay == false))
            {
                if ((CellNorvoLor.Model.Contains("44")) || (CellNorvoLor.Model.Contains("46")) || (CellNorvoLor.Model.Contains("50")))  //CELL
                {
                    // NorvoLor-CELL devices do it all themselves
                    Console.WriteLine("Model 44/46/50");
                    await UserDialogs.Instance.AlertAsync("No graphing available on CELL.", "NorvoLor-CELL");
                }
                else
                {
                    if (CellNorvoLor.Model.Contains("30") == true || CellNorvoLor.Model.Contains("49") == true || CellNorvoLor.Model.Contains("52") == true || CellNorvoLor.Model.Contains("58") == true)  //CELL
                    {
                        // The alert shows while CellCurrentTime is at or before
                        // CellNextTransmitTime; the graph page opens in either case once it is
                        // dismissed.
                        if (CellNorvoLor.CellCurrentTime <= CellNorvoLor.CellNextTransmitTime + 0)
                        {
                            await UserDialogs.Instance.AlertAsync("Waking up cell.", "NorvoLor-CELL");
                            Console.WriteLine("Cell Current Time:" + CellNorvoLor.CellCurrentTime.ToString() + "  Cell Next Transmit Time:" + CellNorvoLor.CellNextTransmitTime.ToString());
                        }
                    }
                    Console.WriteLine("Going to open a page now: " + CellNorvoLor.Address);
                    GraphPage tempGraphPage = new GraphPage(CellNorvoLor);
                    // Set before the awaited push so that repeated taps during the transition do
                    // nothing.
                    OntheWay = true;
                    App.Scanner.StopScan();
                    await Navigation.PushAsync(tempGraphPage, true); // Go to graphing page.
                }
            }
        }
        /// <summary>
        /// Reloads the list from the database, as the "resume" subscription does.
        /// </summary>
        void ResumeHandled(App sender)
            {
                DisplayData(true);
            }
            /// <summary>
            /// Imports a CSV through ImportCsvPage or restores a gzip-compressed database. The
            /// decompressed file is copied over the database path with overwrite, so Brood.db3
            /// stays in the dump folder afterwards. Finally every file in the incoming file's
            /// directory is deleted.
            /// </summary>
            async void importFilePop(App sender)
            {
                if (App.ImportUnderway == false)
                {
                    App.ImportUnderway = true;
                    if (App._incomingFile.Name.Contains(".csv") || App._incomingFile.Name.Contains(".CSV"))
                    {
                        await Navigation.PushAsync(new ImportCsvPage(), true);
                    }
                    else // not csv
                    {
                        var platform = Xamarin.Forms.DependencyService.Get<IPlatform>();
                        var filePath = platform.DatabasePath;
                        FileInfo fileToCompress = new FileInfo(filePath);

                        System.Diagnostics.Debug.WriteLine("DB time:" + fileToCompress.CreationTime.ToString() + " Size:" + fileToCompress.Length.ToString(), this.ToString());
                        // Code for reading the data
                        IFolder folder;
                        try
                        {
                            folder = await FileSystem.Current.LocalStorage.CreateFolderAsync("NorvoLorDataDump", CreationCollisionOption.OpenIfExists);
                        }
                        catch
                        {
                            folder = await FileSystem.Current.LocalStorage.CreateFolderAsync("NorvoLorDataDump", CreationCollisionOption.OpenIfExists);
                        }
                        Console.WriteLine("Doing it");
                        FileInfo filePath2 = new FileInfo(App._incomingFile.ImportFilePath);


                        // The created zip file only supplies the folder path for Brood.db3.
                        IFile file = await folder.CreateFileAsync("NorvoLorTansactionLog.zip", CreationCollisionOption.ReplaceExisting);
                        FileInfo NewFileAndPath = new FileInfo(file.Path);
                        string newFileToDecompress;
                        newFileToDecompress = Path.Combine(NewFileAndPath.DirectoryName, "Brood.db3");
                        // Create the decompressed file. 
                        using (FileStream inFile = filePath2.OpenRead())
                        {
                            using (FileStream outFile = File.Create(newFileToDecompress))
                            {
                                using (GZipStream Decompress = new GZipStream(inFile, CompressionMode.Decompress))
                                {
                                    // The whole decompressed stream is written to Brood.db3 before
                                    // the live database is replaced.
                                    Decompress.CopyTo(outFile);

                                    Console.WriteLine("Decompressed: {0}", filePath2.Name);
                                }
                            }
                        }

                        await BlobCache.LocalMachine.InvalidateAll();
                        FileInfo fNew = new FileInfo(newFileToDecompress);
                        // The overwrite flag replaces an existing database file at the
                        // destination.
                        fNew.CopyTo(platform.DatabasePath, true);
                        App.DatabaseWasReplaced = true;
                        App.ListNeedsUpdating = true;
                        System.Console.WriteLine("We did it!");

                        //Delete the original zip file
                        foreach (FileInfo f in filePath2.Directory.GetFiles())
                        {
                            System.Console.WriteLine(f.Name);
                            f.Delete();
                            System.Console.WriteLine("file deleted");
                        }
                    }
                    // Cleared after either the CSV or the database path completes.
                    App.ImportUnderway = false;
                }
            }
    }
}
