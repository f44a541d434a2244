/*
 * Drives one hive's detail screen: it builds two OxyPlot charts whose time axes stay in step,
 * exposes the commands bound to the page's buttons, and runs Bluetooth sync and real-time display
 * as a state machine. Two integers carry that machine: BLESequence (one of the SEQ_ codes) picks
 * the job, and StateOfBLE tracks the link; StateOfBLE is set both here and by bleMessageQueue from
 * scanner messages. Methods that start a job set both values and then start a 3-second timer whose
 * Elapsed event calls TimerElapsed, while raw scanner packets go to ProcessDataPacket. Cloud sync
 * runs on the main thread, stores the device inputs missing locally and then runs the full
 * settings sync. The constructor attaches scanner handlers that unregisterEventHandlers must
 * detach.
 */
using System;
using System.Collections.Generic;
using System.Reactive.Linq;
using System.Windows.Input;
using PCLStorage;
using Xamarin.Forms;
using Acr.UserDialogs;

using OxyPlot;
using OxyPlot.Axes;
using OxyPlot.Series;
using OxyPlot.Annotations;
using OxyPlot.Xamarin.Forms;

using System.Threading.Tasks;
using System.Runtime.CompilerServices;
using System.Linq;
using Newtonsoft.Json;

namespace NorvoLor
{
    public partial class HiveDetailViewModel : BaseViewModel
    {
        /// <summary>
        /// When true, scanner messages and the progress of the device-list search are echoed
        /// through PasteMessageToTop instead of only changing state or MessageUser.
        /// </summary>
        bool verboseBLE = false;
        bool consoleViewXfer = false;
        bool consoleOutput = true;

        public string AppVersion = App.GlobalAppVersion;

        /// <summary>
        /// StateOfBLE starts as disconnected and changes in two ways: the methods below assign it
        /// directly, and bleMessageQueue overwrites it whenever a scanner message carries a known
        /// token.
        /// </summary>
        int PriorStateOf_BLE = 0;
        int StateOfBLE = App.BLE_NORVOLOR_DISCONNECTED;
        int PriorSequenceState = 0;
        /// <summary>
        /// Codes for BLESequence, which records which Bluetooth job is underway; SyncNorvoLor and
        /// RealTime branch on it to decide whether a tap restarts, is ignored or starts a new job.
        /// </summary>
        const int SEQ_IDLE = 0;
        const int SEQ_READ_NORVOLOR = 1;
        const int SEQ_SEARCH_FOR_NORVOLOR = 2;
        const int SEQ_REAL_TIME = 3;
        const int SEQ_SEARCH_FOR_NORVOLOR_REAL_TIME = 4;
        const int SEQ_CONNECT_TO_NORVOLOR = 5;
        int sequenceState = SEQ_IDLE;
        /// <summary>
        /// SyncNorvoLor only moves on to connecting or searching when this equals exactly 1. A
        /// second tap while one request is counted prints an error line instead of starting a
        /// parallel job.
        /// </summary>
        int SyncRequestsUnderway = 0;
        int connectionAttempts = 0;
        /// <summary>
        /// Counts user or timeout restarts, and the count is shown in the "Restarting search
        /// process" message.
        /// </summary>
        int restartSyncRequest = 0;
        int searchAttempts = 0;
        /// <summary>
        /// In the code shown, this and connectionTimeout are only read by SyncNorvoLor to choose
        /// which restart reason goes to the console.
        /// </summary>
        bool searchTimeout = false;
        int androidConnectionAttempts = 0;
        bool connectionTimeout = false;
        int readAttempts = 0;
        bool readTimeout = false;
        /// <summary>
        /// Set by CheckListForNorvoLor to the first scanned device whose UUID matches, and later
        /// published by ReadDataFromNorvoLor. RealTime declares its own local of the same name, so
        /// it never changes this field.
        /// </summary>
        BroodToothDevice localDevice;
        /// <summary>
        /// When set, RealTime skips the note prompt and reuses the previous RealTimeNote, and it
        /// goes ahead even if that note was "Cancel". RealTime clears the flag each time it uses
        /// it.
        /// </summary>
        bool RealTimeRetry = false;
        /// <summary>
        /// Either "RT-" plus the user's text or the literal "Cancel" when the prompt was dismissed.
        /// If a user types "Cancel", the value becomes "RT-Cancel" and is not read as a dismissal.
        /// </summary>
        string RealTimeNote = "";
        int LoggingPeriodBeforeRealTime;
        int NewestUnixTime;
        string fwVersion = "";
        bool bioSyncApproved = false;
        /// <summary>
        /// Once the user picks the search option in SyncNorvoLor's dialog, this stays true, and
        /// later taps search straight away without asking again.
        /// </summary>
        bool DeviceSearchApproved = false;
        int newDataStart;
        /// <summary>
        /// The "clear memory" question is asked at most once per view model, because
        /// askedAboutResetAfterSync is never set back to false in the code shown.
        /// </summary>
        bool resetAfterSync = false;
        bool askedAboutResetAfterSync = false;
        int UnixTODFirstHalf;
        double leftFront;
        double rightFront;
        double leftRear;
        double rightRear;
        /// <summary>
        /// Milliseconds between timer ticks while a Bluetooth job runs, so TimerElapsed fires about
        /// every 3 s.
        /// </summary>
        double BLETimerInterval = 3000;
        string messageUser = "";
        int humidity_prior = 0;
        double tstate_prior = 0;
        int logPeriod = 3600;
        int BLESequence = SEQ_IDLE;
        System.Timers.Timer _BLETimer;
        int ImpatienceCounter = 0;
        public string AbortMessageString;

        PlotModel upperPlot;
        PlotModel lowerPlot;
        NorvoLorReading _reading;
        /// <summary>
        /// Resolved once in the constructor through DependencyService and used by SyncMBM to read
        /// and save log readings.
        /// </summary>
        private readonly IDataService _dataService;


        /// <summary>
        /// Built in the constructor as Xamarin.Forms Commands. Each one calls the matching method
        /// without awaiting it, so exceptions from the async methods are not seen by the command.
        /// </summary>
        public ICommand syncNorvoLorCommand { get; private set; }
        public ICommand hiveNotesCommand { get; private set; }        
        public ICommand syncNorvoLorCommand3 { get; private set; }    //MBM
        public ICommand RealTimeCommand { get; private set; }
        public ICommand syncNorvoLorCommand5 { get; private set; }
        public ICommand syncNorvoLorCommand6 { get; private set; }

        public ICommand dayCommand { get; private set; }
        public ICommand weekCommand { get; private set; }
        public ICommand monthCommand { get; private set; }
        public ICommand allCommand { get; private set; }

        List<NorvoLorLogReading> NorvoLorLog;
        int secondsDownloaded = 0;
        int currentUnixSampleTime = 0;

        public int xferLength = 0;
        public int xferSoFar = 0;
        public int xferReported = 0;

        public bool weightTareNow = false;
        public int weightTareCount = 0;
        public double weightTare = 0;
        bool CreateBioDevice = false;

        /// <summary>
        /// Status text bound to the page. Many callers append with += instead of replacing it, so
        /// messages build up until something assigns a new string.
        /// </summary>
        public string MessageUser
        {
            get => messageUser;
            set
            {
                messageUser = value;
                OnPropertyChanged(nameof(MessageUser));
            }
        }

        /// <summary>
        /// Both plot setters raise PropertyChanged so the bound plot views pick up a replaced
        /// model. Changing axes or series inside the same model needs InvalidatePlot instead.
        /// </summary>
        public PlotModel UpperPlot
        {
            get => upperPlot;

            set
            {
                upperPlot = value;
                OnPropertyChanged(nameof(UpperPlot));
            }
        }
        public PlotModel LowerPlot
        {
            get => lowerPlot;

            set
            {
                lowerPlot = value;
                OnPropertyChanged(nameof(LowerPlot));
            }
        }
        readonly ContentPage _page;


        public bool beekeepingIOCheck = false;
        public bool NorvoLorIsConnectedBIO = false;

        /// <summary>
        /// Besides building the plots and commands, the constructor writes several App-wide values
        /// (the reviewed device, default tag times, desired sample period). Other pages and the
        /// sync code read these, so creating this view model changes shared state.
        /// </summary>
        public HiveDetailViewModel(NorvoLorReading reading, ContentPage page)
        {
            App.defaultTagDateTime = DateTime.Now;
            App.defaultEditDateTime = DateTime.Now;

            // SyncMBMThreadSafe and RealTime read the device through this global rather than
            // CurrentReading. Both point at the same reading passed in here.
            App.currentDeviceBeingReviewed = reading;
            CurrentReading = reading;
            _page = page;
            this._dataService = DependencyService.Get<IDataService>();
            NorvoLorLog = new List<NorvoLorLogReading>();

            // These four values are zeroed on whatever device object
            // App.currentlyConnectedNorvoLor holds at this moment, before this view model has
            // connected to anything.
            App.currentlyConnectedNorvoLor.LeftB = 0;
            App.currentlyConnectedNorvoLor.LeftM = 0;
            App.currentlyConnectedNorvoLor.RightB = 0;
            App.currentlyConnectedNorvoLor.RightM = 0;

            // Only the periods 300, 900 and 3600 are carried over to desiredSettings. Any other
            // value falls back to 3600; for example, a device reporting 600 is treated as 3600.
            if ((App.currentDeviceBeingReviewed.SamplePeriod == 3600) || (App.currentDeviceBeingReviewed.SamplePeriod == 300) || (App.currentDeviceBeingReviewed.SamplePeriod == 900))
            {
                App.desiredSettings.SamplePeriod = App.currentDeviceBeingReviewed.SamplePeriod;
            }
            else
            {
                App.desiredSettings.SamplePeriod = 3600;
            }

            App.RequestChangeOfLogPeriod = false;

            UpperPlot = new PlotModel {
                PlotAreaBorderColor = OxyColors.Black,
                LegendTitleFontWeight = 50
            };
            // Opens on the last 7 days, with one major gridline per day and a minor one every 0.25
            // day, which is 6 hours. Panning is bounded by a fixed start date and by the time this
            // constructor ran, so data logged later stays off the panning range until the page is
            // rebuilt.
            var xAxis = new DateTimeAxis
            {
                 Position = AxisPosition.Bottom,
                      MajorGridlineStyle = LineStyle.Solid,
                      MinorGridlineStyle = LineStyle.Dash, 
                      IntervalType = DateTimeIntervalType.Days,
                      MinorStep = 0.25, 
                      MajorStep = 1, 
                      Minimum = DateTimeAxis.ToDouble(DateTime.Now.AddDays(-7).ToLocalTime()),
                      Maximum = DateTimeAxis.ToDouble(DateTime.Now.ToLocalTime()), 
                      AbsoluteMinimum = DateTimeAxis.ToDouble(new DateTime(2015, 12, 1)) ,
AbsoluteMaximum = DateTimeAxis.ToDouble(DateTime.Now.ToLocalTime()), 
                      StringFormat = "MM/dd", 
                      AxislineColor = OxyColors.Black, 
                      TicklineColor = OxyColors.Black 
            };
        UpperPlot.Axes.Add(xAxis);

            // Celsius range: shows 0 to 45 at first and can be panned from -20 to 55.
            var yAxis = new LinearAxis
            {
                Position = AxisPosition.Left, 
                MajorGridlineStyle = LineStyle.Solid, 
                MajorStep = 10,
                AbsoluteMinimum = -20, 
                AbsoluteMaximum =  55,
                Maximum = 45, 
                Minimum = 00, 
                AxislineColor = OxyColors.Black, 
                TicklineColor = OxyColors.White
            };
            // For Fahrenheit, only the ranges differ (30 to 100 shown, -20 to 150 pannable). The
            // other assignments repeat the initializer's values.
            if (!Settings.UseCelcius) {
                    yAxis.Position = AxisPosition.Left;
                    yAxis.MajorGridlineStyle = LineStyle.Solid;
                    yAxis.MajorStep = 10;
                    yAxis.AbsoluteMinimum = -20;    
                    yAxis.AbsoluteMaximum = 150;    
                    yAxis.Maximum = 100;            
                    yAxis.Minimum = 30;             
                    yAxis.AxislineColor = OxyColors.Black;  
                    yAxis.TicklineColor = OxyColors.White;  
            }
            
            UpperPlot.Axes.Add(yAxis);

            UpperPlot.TextColor = OxyColors.Black;
            UpperPlot.Background = OxyColor.FromRgb(255, 255, 255);

            UpperPlot.LegendOrientation = LegendOrientation.Horizontal;
            UpperPlot.LegendPlacement = LegendPlacement.Outside;
            UpperPlot.LegendPosition = LegendPosition.TopRight;
            UpperPlot.LegendMargin = 0;
            UpperPlot.LegendPadding = 0;

            LowerPlot = new PlotModel {
                PlotAreaBorderColor = OxyColors.Black,
                LegendTitleFontWeight = 50
            };
            // Built like the upper time axis, so both charts start on the same 7-day window that
            // the AxisChanged handlers below keep matched.
            var xAxis2 = new DateTimeAxis
            {
                Position = AxisPosition.Bottom,
                      MajorGridlineStyle = LineStyle.Solid,
                      MinorGridlineStyle = LineStyle.Dash, 
                      IntervalType = DateTimeIntervalType.Days,
                      MinorStep = 0.25, 
                      MajorStep = 1, 
                      Minimum = DateTimeAxis.ToDouble(DateTime.Now.AddDays(-7).ToLocalTime()),
                      Maximum = DateTimeAxis.ToDouble(DateTime.Now.ToLocalTime()), 
                      AbsoluteMinimum = DateTimeAxis.ToDouble(new DateTime(2015, 12, 1)) ,
                      AbsoluteMaximum = DateTimeAxis.ToDouble(DateTime.Now.ToLocalTime()), 
                      StringFormat = "MM/dd", 
                      AxislineColor = OxyColors.Black, 
                      TicklineColor = OxyColors.Black 

            };
            LowerPlot.Axes.Add(xAxis2);

            // Value axis of the lower chart: shows 0 to 100 at first and can be panned from -100
            // to 400.
            var zAxis = new LinearAxis
            {
                Position = AxisPosition.Left, 
                MajorGridlineStyle = LineStyle.Solid, 
                MajorStep = 10,
                AbsoluteMinimum = -100, 
                AbsoluteMaximum = 400,
                Maximum = 100, 
                Minimum = 00, 
                AxislineColor = OxyColors.Black, 
                TicklineColor = OxyColors.White
            };
            LowerPlot.Axes.Add(zAxis);

            LowerPlot.TextColor = OxyColors.Black;
            LowerPlot.Background = OxyColor.FromRgb(255, 255, 255);
            LowerPlot.LegendOrientation = LegendOrientation.Horizontal;
            LowerPlot.LegendPlacement = LegendPlacement.Outside;
            LowerPlot.LegendPosition = LegendPosition.TopRight;
            LowerPlot.LegendMargin = 0;
            LowerPlot.LegendPadding = 0;

            // Both App-wide lists are emptied before this device's data is loaded, so readings
            // from a previously viewed device are not mixed in.
            App.UUIDSpecificLogReadings.Clear();
            App.UUIDSpecificReadings.Clear();

            LoadData(reading);
            LoadLogDataCommand.Execute(reading.Address);

            syncNorvoLorCommand = new Command(() =>
            {
                SyncNorvoLor();
            });
            hiveNotesCommand = new Command(() =>
            {
                hiveNotes();
            });

            syncNorvoLorCommand3 = new Command(() => //MBM
            {
                SyncMBMTask();
            });
            
            RealTimeCommand = new Command(() =>
            {
                RealTime();
            });

            dayCommand = new Command(() =>
            {
                dayGraph();
            });
            weekCommand = new Command(() =>
            {
                weekGraph();
            });
            monthCommand = new Command(() =>
            {
                monthGraph();
            });
            allCommand = new Command(() =>
            {
                allGraph();
            });

            // These subscriptions keep this view model reachable from App.Scanner, and its
            // handlers keep firing until unregisterEventHandlers removes them.
            App.Scanner.BLEMessage += bleMessageQueue;
            App.Scanner.BLEDataPacket += bleDataPacketQueue;

            // Guards against ping-pong: zooming the other chart's axis raises that axis's
            // AxisChanged, which would zoom this one back. For example, panning the upper chart
            // sets the flag, zooms the lower axis, the lower handler returns at once, and then the
            // flag is cleared.
            bool isInternalChange = false;
            upperPlot.Axes[0].AxisChanged += (s, e) =>
            {
                if (isInternalChange)
                    return;
                isInternalChange = true;
                lowerPlot.Axes[0].Zoom(upperPlot.Axes[0].ActualMinimum, upperPlot.Axes[0].ActualMaximum);
                try
                {
                    LowerPlot.InvalidatePlot(false);
                }
                catch
                {
                    Console.WriteLine("Crash during invalidate");
                    MessageUser = MessageUser + " Tap screen to refresh plot 1";
                }
                isInternalChange = false;
                // The default tag time becomes the middle of the visible window. For an axis
                // showing days 100.0 to 107.0 in OxyPlot units, that is 103.5, half a day past the
                // start of day 103.
                App.defaultTagDateTime = DateTimeAxis.ToDateTime((upperPlot.Axes[0].ActualMinimum + upperPlot.Axes[0].ActualMaximum) / 2);
            };
            lowerPlot.Axes[0].AxisChanged += (s, e) =>
            {
                if (isInternalChange)
                    return;
                isInternalChange = true;
                // Mirror of the handler above, for when the lower chart is the one the user pans
                // or zooms.
                upperPlot.Axes[0].Zoom(lowerPlot.Axes[0].ActualMinimum, lowerPlot.Axes[0].ActualMaximum);
                try
                {
                    UpperPlot.InvalidatePlot(false);
                }
                catch
                {
                    Console.WriteLine("Crash during invalidate");
                    MessageUser = MessageUser + " Tap screen to refresh plot 2";
                }
                isInternalChange = false;
                App.defaultTagDateTime = DateTimeAxis.ToDateTime((lowerPlot.Axes[0].ActualMinimum + lowerPlot.Axes[0].ActualMaximum) / 2);
            };

            // TagPage sends "RefreshPlot" with an address, which is ignored here: the whole plot
            // is redrawn from the current data.
            MessagingCenter.Subscribe<TagPage, string>(this, "RefreshPlot", async (hlc, addr) =>
            {
                PlotData();
            });

            // Created stopped. SearchForNorvoLor, ConnectToNorvoLor, ReadDataFromNorvoLor and
            // RealTime start it. As a System.Timers.Timer, its Elapsed handler runs on a
            // thread-pool thread, not the UI thread.
            _BLETimer = new System.Timers.Timer(BLETimerInterval);
            _BLETimer.Elapsed += TimerElapsed;
        }

        /// <summary>
        /// Must be called when the page goes away. After the timer is disposed, any later Start on
        /// it throws ObjectDisposedException, so no sync may be started after this.
        /// </summary>
        public void unregisterEventHandlers()
        {
            App.Scanner.BLEMessage -= bleMessageQueue;
            App.Scanner.BLEDataPacket -= bleDataPacketQueue;
            _BLETimer.Dispose();
        }

        /// <summary>
        /// Maps scanner message text to link state by substring. The three checks are independent,
        /// so a message that holds several tokens ends on the last match, with "B42_Disconnected"
        /// winning. Messages without any token leave StateOfBLE unchanged.
        /// </summary>
        private void bleMessageQueue(object sender, string e)
        {
            if (verboseBLE)
            {
                PasteMessageToTop(e + "\n");
            }

            if(e.Contains("B42_Connecting"))
            {
                StateOfBLE = App.BLE_NORVOLOR_CONNECTING;
            }
            if (e.Contains("B42_Ready"))
            {
                StateOfBLE = App.BLE_NORVOLOR_CONNECTED;
            }
            if (e.Contains("B42_Disconnected"))
            {
                StateOfBLE = App.BLE_NORVOLOR_DISCONNECTED;
            }

        }

        /// <summary>
        /// Raw bytes from the scanner go to ProcessDataPacket unchanged, on whatever thread the
        /// scanner raises the event.
        /// </summary>
        private void bleDataPacketQueue(object sender, byte[] e)
        {
            ProcessDataPacket(e);
        }

        public async Task SyncNorvoLor()
		{
            // Each tap adds one to this counter. The restart branches step it back, and it goes
            // back to zero when the sync ends: finished, handed to the cloud or abandoned.
            SyncRequestsUnderway++;

            // A tap while a search is running counts as giving up on it. For example, the first
            // tap has the count at 1 and searching; a second tap raises it to 2, this branch steps
            // it back to 1 and clears the device list, the list check then fails, and since the
            // search was approved, SearchForNorvoLor runs again.
            if (BLESequence == SEQ_SEARCH_FOR_NORVOLOR)
            {
                if (searchTimeout) Console.WriteLine("\nSearch TIMEOUT and we are restarting the BLE process");
                else Console.WriteLine("\nThe user gave up and we are restarting the BLE process");
                restartSyncRequest++;
                App.Scanner.StopScan();
                App.Scanner.disconnectNorvoLorDevice();
                if (SyncRequestsUnderway > 0) SyncRequestsUnderway--;
                StateOfBLE = App.BLE_IDLE;
                App.MostRecentBroodToothDevices.Clear();
                MessageUser = "Restarting search process : " + restartSyncRequest.ToString() + "\n";
                MessageUser += "Looking for NorvoLor " + CurrentReading.Address.ToString() + "\n";
            }
            // This branch comes after the search branch on purpose: it switches BLESequence to
            // searching, and if it ran first, the search branch would also run and step the
            // counter back twice. Clearing the device list makes the check below fail, so the
            // request falls through to a fresh search.
            if (BLESequence == SEQ_CONNECT_TO_NORVOLOR)
            {
                if (connectionTimeout) Console.WriteLine("\nConnection TIMEOUT and we are restarting the BLE process");
                else Console.WriteLine("\nThe user gave up CONNECTING and we are restarting the BLE process");
                restartSyncRequest++;
                App.Scanner.StopScan();
                App.Scanner.disconnectNorvoLorDevice();
                if (SyncRequestsUnderway > 0) SyncRequestsUnderway--;
                BLESequence = SEQ_SEARCH_FOR_NORVOLOR;
                StateOfBLE = App.BLE_IDLE;
                App.MostRecentBroodToothDevices.Clear();
                MessageUser = "Restarting search process : " + restartSyncRequest.ToString() + "\n";
                MessageUser += "Looking for NorvoLor " + CurrentReading.Address.ToString() + "\n";
            }
            // While reading, a tap does nothing if the link is in any of the listed connected or
            // transfer states. In other states it falls through and is handled like a new request.
            if (BLESequence == SEQ_READ_NORVOLOR)
            {
                if ((StateOfBLE == App.BLE_NORVOLOR_CONNECTED) || (StateOfBLE == App.BLE_NORVOLOR_READY_4_COMMAND) || (StateOfBLE == App.BLE_NORVOLOR_GETTING_STATUS) || (StateOfBLE == App.BLE_NORVOLOR_HAS_STATUS) || (StateOfBLE == App.BLE_NORVOLOR_GETTING_CAL) || (StateOfBLE == App.BLE_NORVOLOR_HAS_CAL) || (StateOfBLE == App.BLE_NORVOLOR_GETTING_LOG) || (StateOfBLE == App.BLE_NORVOLOR_HAS_LOG))
                {
                    return;
                }
            }

            // A device already in the latest scan results is connected to directly, and only if
            // Bluetooth is on. Otherwise the user is asked whether to search or to sync with the
            // cloud.
            bool found = CheckListForNorvoLor(CurrentReading);
            if (found) 
            {
                if (App.Scanner.checkBLE())
                {
                    if (SyncRequestsUnderway == 1)
                    {
                        ConnectToNorvoLor();
                    }
                    else Console.WriteLine("ERROR MULTIPLE SYNC REQUEST ***********************************************************************");
                }
                else
                {
                    SyncRequestsUnderway = 0;
                    await UserDialogs.Instance.AlertAsync("Bluetooth is OFF", "Bluetooth must be turned on to see NorvoLors", "cancel");
                }
            }
            else
            {
                if (!DeviceSearchApproved)
                {
		            // When ConfirmAsync returns true (the first of the two button texts), the
		            // Bluetooth path is dropped. The counter is cleared, and unless Settings.Cloud
		            // is "Never", SyncWithBIO is queued on the main thread.
		            if (await UserDialogs.Instance.ConfirmAsync(AppResources.AppResources.SYNC_SEARCH_MESSAGE, AppResources.AppResources.SYNC_SEARCH_TITLE, AppResources.AppResources.SYNC_SEARCH_CANCEL , AppResources.AppResources.SYNC_SEARCH_CONFIRM) ) 
                    {
                        SyncRequestsUnderway = 0;
                        if (Settings.Cloud != "Never") { 
                            Device.BeginInvokeOnMainThread(() =>
                            {
                                SyncWithBIO();
                            });
                        }
                    }
                    else
                    {
                        if (App.Scanner.checkBLE())
                        {
                            if (SyncRequestsUnderway == 1)
                            {
                                SearchForNorvoLor();
                            }
                            else Console.WriteLine("ERROR MULTIPLE SYNC REQUEST ***********************************************************************");
                            // Set even when the search itself was refused because another request
                            // was counted, so the dialog is not shown again either way.
                            DeviceSearchApproved = true;
                        }
                        else
                        {
                            SyncRequestsUnderway = 0;
                            await UserDialogs.Instance.AlertAsync("Bluetooth is OFF", "Bluetooth must be turned on to see NorvoLors", "cancel");
                        }
                    }
                }
                else
                {
                    // This approved path starts the search without checking whether Bluetooth is
                    // on.
                    if (SyncRequestsUnderway == 1)
                    {
                        SearchForNorvoLor();
                    }
                    else Console.WriteLine("ERROR MULTIPLE SYNC REQUEST ***********************************************************************");
                }
            }
        }

        /// <summary>
        /// Returns on the first device whose UUID equals the reading's Address and stores it in
        /// localDevice. An empty or non-matching list returns false and leaves localDevice as it
        /// was.
        /// </summary>
        public bool CheckListForNorvoLor(NorvoLorReading CheckListReading) 
        {
            foreach (BroodToothDevice d in App.MostRecentBroodToothDevices)
            {
                if (verboseBLE)
                {
                    PasteMessageToTop("searching, found: " + d.UUID + "\n");
                }

                if (d.UUID == CheckListReading.Address)
                {
                    localDevice = d;
                    if (verboseBLE)
                    {
                        PasteMessageToTop("Found it!\n");
                    }
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Clearing the device list first means only devices found after this point can match later
        /// checks. The timer is started with BLESequence set to searching.
        /// </summary>
        public void SearchForNorvoLor()
        {
            MessageUser = "Looking for " + CurrentReading.Address.ToString() + "\n";
            BLESequence = SEQ_SEARCH_FOR_NORVOLOR;
            StateOfBLE = App.BLE_IDLE;
            App.MostRecentBroodToothDevices.Clear(); 

            _BLETimer.Start();
        }

        public async Task ConnectToNorvoLor()
        {
            // Warns about model 41 on firmware 2.76. Choosing "More Information" opens the page
            // and returns without connecting, ending this sync request.
            if (CurrentReading.Model.Contains("41") && CurrentReading.FWVersion == 2.76 )
            {
                if (await UserDialogs.Instance.ConfirmAsync("Please update this device after syncing.\n\n" +
                                                            "The maximum recording temperature for this version is limited to 96F (36C). " +
                                                            "Version 2.77 removes this limit.\n" +
                                                            "\n" +
                                                            "Use the NorvoLor-Apiary app " +
                                                            "to update the firmware."
                                                            , "Firmware Update Message", "More Information", "OK"))
                {
                    Device.OpenUri(new System.Uri("https://www.vendor.example/pages/t2-version-2-77-firmware-update"));
                    SyncRequestsUnderway = 0;
                    return;
                }
            }

            // The generation 1 recall notice only informs; connecting continues after it is
            // dismissed.
            if (CurrentReading.FWVersion < 2 & CurrentReading.Model.Contains("41"))
            {
                await UserDialogs.Instance.AlertAsync("This generation 1 device contains a defective humidity sensor. \nPlease contact support@vendor.example for a free generation 2 device."
                    , "Recall Message");
            }

// Picks the Elapsed threshold by model: 12000 for "47" or "56", 70000 for "49", "52", "57" or
// "58", and 7000 otherwise. The first match wins, so a model string holding both "47" and "49"
// gets 12000. For example, with Elapsed at 8000, model "41" passes its threshold and "49" does
// not.
int minutes = 7000;
if (CurrentReading.Model.Contains("47") | CurrentReading.Model.Contains("56")) minutes = 12000;
else if (CurrentReading.Model.Contains("49") || CurrentReading.Model.Contains("52") | CurrentReading.Model.Contains("57") || CurrentReading.Model.Contains("58")) minutes = 70000;

            if (CurrentReading.Elapsed > minutes)
                    {
                        // Model 43 units below firmware 2.56 only get a battery reminder and are
                        // never offered the memory reset.
                        if (CurrentReading.Model.Contains("43") && CurrentReading.FWVersion < 2.56)
                        {
                            await UserDialogs.Instance.AlertAsync("After SYNC is complete,\nPlease replace the NorvoLor battery soon.\n"
                                , "Replace battery");
                            resetAfterSync = false;
                        }
                        // Okay to reset device within the app
                        else
                        {
                            if (!askedAboutResetAfterSync)
                            {
                                askedAboutResetAfterSync = true;
                                if (await UserDialogs.Instance.ConfirmAsync("Your NorvoLor memory is very full and will result long connect time." +
                                    "\nWould you like to clear the device memory after this SYNC to speed up transfers?\n"
                                    , "Clear device memory", "Clear", "Leave"))
                                {
                                    resetAfterSync = true;
                                }
                                else resetAfterSync = false;
                            }
                        }
                    }
                // No connect call is made here: the method only records the connect sequence and
                // starts the timer.
                MessageUser = "Connecting to " + CurrentReading.Address.ToString() + "\n";
                BLESequence = SEQ_CONNECT_TO_NORVOLOR;
                StateOfBLE = App.BLE_IDLE;

                _BLETimer.Start();
        }

        public async Task ReadDataFromNorvoLor()
        {
                // Publishes the device matched by the latest CheckListForNorvoLor call as the
                // App-wide connected device for the read.
                App.currentlyConnectedNorvoLor = localDevice;
                BLESequence = SEQ_READ_NORVOLOR;
                // Reading starts at state 4, past Ready (3), because ReadDataFromNorvoLor is
                // entered once the device is already connected.
                StateOfBLE = App.BLE_NORVOLOR_READY_4_COMMAND;
                _BLETimer.Start();
        }
        public async Task GoToIdle(bool GoingToChildPage)
        {
            // When leaving for a child page while real-time display (state 13) runs, the
            // connection is kept. In every other case the device is disconnected and the sequence
            // goes back to idle.
            if (StateOfBLE!=App.BLE_REAL_TIME_CONNECTED || !GoingToChildPage)
            {
                StateOfBLE = App.BLE_NORVOLOR_DISCONNECTED;
                BLESequence = SEQ_IDLE;
                SyncRequestsUnderway = 0;
                App.Scanner.disconnectNorvoLorDevice();
            }
        }

        /// <summary>
        /// Only the message name and the sender reach subscribers; the string argument is a
        /// constant.
        /// </summary>
        public async Task hiveNotes()
        {
            MessagingCenter.Send<HiveDetailViewModel, string>(this, "Tag", "hello");


        }

        /// <summary>
        /// As an async void method, any exception would escape to the synchronization context. The
        /// outer try writes it to the console instead.
        /// </summary>
        private async void SyncWithBIO()
        {
            try
            {
                // "Ask" prompts first, and declining shows a message and skips the upload. Any
                // other setting uploads without asking; the caller has already excluded "Never".
                if (Settings.Cloud == "Ask")
                {
                    if (await UserDialogs.Instance.ConfirmAsync("We will now sync with the cloud.", "Sync with mycloud.example", "OK", "Not now"))
                    {
                        bioSyncApproved = true;
                        await SyncMBMTask();
                    }
                    else
                    {
                        await UserDialogs.Instance.AlertAsync("Next time, please consider uploading your readings to our public domain website. Your anonymous data helps the entire beekeeping community.\n\nView the public data at publicdata.example");
                    }
                }
                else
                {
                    bioSyncApproved = true;
                    await SyncMBMTask();
                }
                // SyncMBMTask completes once the work is queued on the main thread, not when the
                // sync finishes. This redraw can therefore run before the downloaded readings are
                // loaded.
                try
                {
                    UpperPlot.InvalidatePlot(true);
                    LowerPlot.InvalidatePlot(true);
                }
                catch
                {
                    Console.WriteLine("Crash during invalidate");
                    MessageUser = MessageUser + " Tap screen to refresh plot 3";
                }
            }
            catch (Exception e)
            {
                Console.Write(e);
            }
        }



        /// <summary>
        /// Contains no await, so the returned task completes as soon as SyncMBMThreadSafe has been
        /// queued. The refresh command calls this directly, without the Settings.Cloud checks made
        /// in SyncNorvoLor.
        /// </summary>
        public async Task SyncMBMTask()
        {
            Device.BeginInvokeOnMainThread(() =>
            {
                SyncMBMThreadSafe();
            });
        }

        private async void SyncMBMThreadSafe()
        {
            // Generation 1 model 41 units are synced under a separate ID: the address gets ":G1"
            // appended, so "X" becomes "X:G1".
            string localAddress = App.currentDeviceBeingReviewed.Address;

            if (CurrentReading.FWVersion < 2 & CurrentReading.Model.Contains("41"))
            {
                localAddress = localAddress + ":G1";
                await UserDialogs.Instance.AlertAsync("This generation 1 device contains a defective humidity sensor. " +
                                                      "\nPlease contact support@vendor.example for a free replacement generation 2 device." +
                                                      "\n\nThe mycloud.example ID will be " + localAddress, "Recall Message");
            }
            await SyncMBM(localAddress);
        }

        // The cloud sync first stores the device's MyNorvoLor.com inputs that the phone does not hold
        // yet, marked "retrieved_BIO", and redraws the graph; then it runs the full sync of Device
        // Settings for this address, which leaves those records out of its upload.
        async Task SyncMBM(string address)
        {
            // The download step runs only when each response's "code" field contains "200".
            // Otherwise it skips straight to the full sync at the end.
            string deviceJson = await App.BIOManager.GetBIODeviceAsync(address);
            if (parseVariable(deviceJson, "code").Contains("200"))
            {
                DeviceJson BIODevice = JsonConvert.DeserializeObject<DeviceJson>(deviceJson);
                // Asks for the device's data over the whole timestamp range, from 0 to
                // int.MaxValue.
                string inputsJson = await App.BIOManager.GetBIODeviceDataAsync(BIODevice.payload.uuid, 0, int.MaxValue);
                if (parseVariable(inputsJson, "code").Contains("200"))
                {
                    // Unix times of the readings already stored for this address. Each downloaded
                    // entry is checked against this list, so a timestamp held locally is never
                    // stored twice.
                    var held = (await _dataService.GetAllLogReadingsUUID(_reading.Address)).Select(r => r.Unix_Time).ToList();
                    // Excel_Time counts days on the spreadsheet serial scale: Unix seconds divided
                    // by 86400, plus 25569 days for the Unix epoch. For example, timestamp 86400
                    // gives 25570. Battery and humidity are truncated by the int cast, so 55.9
                    // becomes 55.
                    var retrieved = JsonConvert.DeserializeObject<DeviceInputsJson>(inputsJson).payload.device_data.Where(d => !held.Contains(d.timestamp)).Select(d => new NorvoLorLogReading
                    {
                        UUID = _reading.Address,
                        Model = BIODevice.payload.model,
                        RecordType = "Logged_Data",
                        Sample = Convert.ToInt32(d.sample),
                        Unix_Time = d.timestamp,
                        Excel_Time = d.timestamp / 86400.0 + 25569.0,
                        TimeStamp = TimeConverters.ConvertUnix2DateTime(d.timestamp).ToLocalTime().ToString("MM/dd/yy HH:mm:ss"),
                        DownloadTimeStamp = TimeConverters.ConvertDateTime2Unix(DateTime.Now.ToUniversalTime()),
                        Battery = (int)Convert.ToDouble(d.battery_charge),
                        Temperature = Convert.ToDouble(d.temperature),
                        Humidity = (int)Convert.ToDouble(d.humidity),
                        Weight = Convert.ToDouble(d.weight),
                        WeightLRaw = Convert.ToDouble(d.weightlraw),
                        WeightRRaw = Convert.ToDouble(d.weightrraw),
                        Notes = "retrieved_BIO"
                    }).ToList();
                    // Saved before reloading, so LoadLogData sees the new "retrieved_BIO" rows.
                    await _dataService.SaveMultipleLogReadings(retrieved);
                    await LoadLogData(_reading.Address);
                }
            }
            // Runs whether or not the download above succeeded.
            await new DeviceSettingsViewModel().FullBioSync(address);
        }
   
        /// <summary>
        /// Acts as a toggle. When real-time display is running, it stops the display and saves the
        /// note; otherwise it prompts for a note, then connects to a device from the latest scan or
        /// starts a scan for it.
        /// </summary>
        public async Task RealTime()
        {
            if (App.currentDeviceBeingReviewed.FWVersion < 2 & CurrentReading.Model.Contains("41"))
            {
                await UserDialogs.Instance.AlertAsync("Real time is only available with Generation 2 devices.", "Upgrade Messege");
            }
            else
            {
                if (!App.Scanner.checkBLE())
                {
                    UserDialogs.Instance.AlertAsync("Bluetooth is OFF", "Bluetooth must be turned on to see NorvoLors", "cancel");
                }
                else
                {
                    // Turning off stores RealTimeNote on the reviewed device, saves it, and sets
                    // the freeze state. The timer is not stopped here.
                    if (StateOfBLE == App.BLE_REAL_TIME_CONNECTED)          // real-time display is running
                    {
                        MessageUser = "Turning off real-time display";
                        App.currentDeviceBeingReviewed.Note = RealTimeNote;
                        SaveReadingCmd.Execute(App.currentDeviceBeingReviewed);
                        StateOfBLE = App.BLE_REAL_TIME_FREEZE;
                    }
                    else
                    {

                        if (RealTimeRetry)
                        {
                            MessageUser = "Trying again, Switching to real-time display";
                        }
                        else
                        {
                            MessageUser = "Switching to real-time display";
                            // A confirmed prompt gives "RT-" plus the text; for example, "queen
                            // check" becomes "RT-queen check". Dismissing it stores the "Cancel"
                            // sentinel tested below.
                            var result = await UserDialogs.Instance.PromptAsync("Switching to real-time display. Enter a log note if you would like to.");
                            if (result.Ok)
                            {
                                RealTimeNote = "RT-" + result.Text;
                            }
                            else RealTimeNote = "Cancel";
                        }



                        if ((RealTimeNote != "Cancel") || RealTimeRetry)
                        {
                            NorvoLorReading r = CurrentReading;
                            BroodToothDevice localDevice = null;
                            RealTimeRetry = false;
                            // No break, so if several scanned devices share the UUID, the last one
                            // is used. CheckListForNorvoLor instead keeps the first.
                            foreach (BroodToothDevice d in App.MostRecentBroodToothDevices)
                            {
                                if (d.UUID == r.Address)
                                {
                                    localDevice = d;
                                }
                            }

                            if (localDevice != null)
                            {
								if (verboseBLE)
								{
									PasteMessageToTop("Connecting NorvoLor " + CurrentReading.Address.ToString() + " Signal: " + CurrentReading.RSSIValue.ToString() + "%\n");
								}
								else
								{
                                    MessageUser = "Connecting NorvoLor " + CurrentReading.Address.ToString() + "\n";
								}


                                // The state and timer are set before the connect call, so ticks
                                // and scanner messages raised during the connect already see the
                                // connecting state.
                                StateOfBLE = App.BLE_NORVOLOR_CONNECTING;
                                _BLETimer.Start();

								if (verboseBLE)
								{
									PasteMessageToTop("COMMAND connectNorvoLorDevice\n\n");
								}

								App.Scanner.connectNorvoLorDevice(localDevice, true);
								App.currentlyConnectedNorvoLor = localDevice;
								BLESequence = SEQ_REAL_TIME;

                            }
							else if (BLESequence != SEQ_SEARCH_FOR_NORVOLOR_REAL_TIME)
							{
                                MessageUser = "Looking for " + CurrentReading.Address.ToString() + "\n";
								BLESequence = SEQ_SEARCH_FOR_NORVOLOR_REAL_TIME;
								StateOfBLE = App.BLE_SEARCHING_FOR_NORVOLOR;

								// Unlike SearchForNorvoLor, this path starts the scan itself,
								// passing true, before starting the timer.
								App.Scanner.ScanForDevices(true);
								_BLETimer.Start();

							}
						}
						else
						{
							MessageUser = "Real-time display cancelled";
						}
					}
				}
			}
        }
    }
}
