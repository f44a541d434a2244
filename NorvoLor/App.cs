/*
 * Application entry object and global state store: static fields hold screen metrics, the platform
 * BLE scanner, shared reading and device lists, status flags and the current BLE state, so any
 * page can read or set them without passing references. The constructor builds the BIO item
 * manager over a RestService and shows HiveList inside a green navigation bar. Lifecycle overrides
 * reset the refresh flags, stop scanning on sleep, and announce resume and file imports through
 * MessagingCenter, which is how pages learn of these events.
 */
using System;
using System.Collections.Generic;

using Xamarin.Forms;

namespace NorvoLor
{
    public class App : Application
    {
        public static int ScreenWidth;
        public static int ScreenHeight;      //sometimes you just need to know these;
        public static IBroodToothScanner Scanner; //if you need the scanner its here.  

        /// <summary>
        /// These four stay DateTime.MinValue until other code assigns them, since nothing in App
        /// sets them.
        /// </summary>
        public static DateTime defaultTagDateTime;
        public static DateTime MinTagDateTime;
        public static DateTime defaultEditDateTime;
        public static DateTime MinEditDateTime;
        
        public static string GlobalAppVersion = "BMAPP03V42";
        public static double T2_CurrentFWVersion = 3.19;

        public static int ScreenDensity = 1;

        public static bool writeToFoundNorvoLorReadingsQueue1 = true;
        public static bool writeToFoundNorvoLorReadingsQueueCleared = true;

        /// <summary>
        /// readonly fixes only the references, so callers clear or edit these shared lists in
        /// place, and their contents can change at any time.
        /// </summary>
        public static readonly List<NorvoLorReading> FoundNorvoLorReadingsQueue1 = new List<NorvoLorReading>();
        public static readonly List<NorvoLorReading> FoundNorvoLorReadingsQueue2 = new List<NorvoLorReading>();
        public static bool queueHasNewDevice = false;

        public static readonly List<NorvoLorReading> MostRecentNorvoLorReadings = new List<NorvoLorReading>();    //this is the list of all found and known devices
        public static readonly List<NorvoLorReading> UUIDSpecificReadings = new List<NorvoLorReading>();
        public static readonly List<NorvoLorLogReading> UUIDSpecificLogReadings = new List<NorvoLorLogReading>();

        public static readonly List<BroodToothDevice> MostRecentBroodToothDevices = new List<BroodToothDevice>();

        public static NorvoLorReading currentDeviceBeingReviewed = new NorvoLorReading();      //first found, then the default id for report viewing
        public static BroodToothDevice currentlyConnectedNorvoLor = new BroodToothDevice();  //the device we are currently connecting to and communicating with
        public static NorvoLorReading desiredSettings = new NorvoLorReading();

        public static bool appResumed = false;
        public static bool dumpToMainList = false;   //used with BroodToothFoundDevice to notify the main list page to refresh
        public static bool firstTimeThroughPullToRefresh = true;     //the first time through pull to refresh, do a simple list refresh from memory

        public static bool ListNeedsUpdating = false;
        public static bool DatabaseFinishedLoading = false;   //used to signal that the database is valid
        public static bool DatabaseWasReplaced = false;
        public static bool ImportUnderway = false;

        public static bool BleOffNotified = false;
        public static bool RequestChangeOfLogPeriod = false;

        public static bool BLEMessagingEstablished = false;

        /// <summary>
        /// The BLE state is a plain int rather than an enum and starts at BLE_IDLE (0); any int
        /// compiles here, so only the constants below give it meaning.
        /// </summary>
        public static int GlobalStateOfBLE = BLE_IDLE;
        public const int BLE_IDLE = 0;
        public const int BLE_DEVICE_FOUND = 1;
        public const int BLE_NORVOLOR_CONNECTING = 2;
        public const int BLE_NORVOLOR_CONNECTED = 3;
        public const int BLE_NORVOLOR_READY_4_COMMAND = 4;
        public const int BLE_NORVOLOR_GETTING_STATUS = 5;
        public const int BLE_NORVOLOR_HAS_STATUS = 6;
        public const int BLE_NORVOLOR_GETTING_CAL = 7;
        public const int BLE_NORVOLOR_HAS_CAL = 8;
        public const int BLE_NORVOLOR_GETTING_LOG = 9;
        public const int BLE_NORVOLOR_HAS_LOG = 10;
        public const int BLE_NORVOLOR_DISCONNECTED = 11;
        public const int BLE_SEARCHING_FOR_NORVOLOR = 12;
        public const int BLE_REAL_TIME_CONNECTED = 13;
        public const int BLE_REAL_TIME_FREEZE = 14;

        /// <summary>
        /// Codes 15 to 18 name the four OTA firmware update steps in the order their names number
        /// them, followed by the completion codes 19 and 20.
        /// </summary>
        public const int BLE_OTA1_ERASE = 15;   //OTA Firmware update
        public const int BLE_OTA2_ERASE = 16;
        public const int BLE_OTA3_PROGRAM = 17;
        public const int BLE_OTA4_SETCAL = 18;
        public const int BLE_FW_UPDATE_COMPLETE = 19;
        public const int BLE_CALIBRATION_COMPLETE = 20;

        public static BIOItemManager BIOManager { get; private set; }

        /// <summary>
        /// This must run before the app first sleeps, because OnSleep calls Scanner.StopScan()
        /// directly and a null Scanner would throw there.
        /// </summary>
        public static void SetScanner(IBroodToothScanner platformScanner)
        {
            Scanner = platformScanner;
        }

        public App()
        {

            // BIOManager has a private setter, so within the shown code it is assigned only here,
            // and again on each App construction.
            BIOManager = new BIOItemManager(new RestService());

            HiveList HiveList = new HiveList();
            MainPage = new NavigationPage(HiveList)
            {
                BarBackgroundColor = Color.FromHex("208000"),
                BarTextColor = Color.White
            };
        }

        public static IncomingFile _incomingFile;

        /// <summary>
        /// Instance property backed by the static _incomingFile, so every App instance sees the
        /// same file; each assignment, even of null or the same file, sends "importFile" with App
        /// as the sender.
        /// </summary>
        public IncomingFile IncomingFile
        {
            get => _incomingFile;
            set
            {
                _incomingFile = value;
                MessagingCenter.Send(this, "importFile");
            }
        }
        /// <summary>
        /// Start and resume both set appResumed and reset firstTimeThroughPullToRefresh to true, so
        /// the next pull to refresh again takes its first-time path.
        /// </summary>
        protected override void OnStart()
        {
            appResumed = true;
            firstTimeThroughPullToRefresh = true;
        }

        protected override async void OnSleep()
        {
            Scanner.StopScan();
        }

        /// <summary>
        /// Resume also clears BleOffNotified, and the flags are all reset before "resume" is sent,
        /// so subscribers see the fresh values.
        /// </summary>
        protected override void OnResume()
        {
            appResumed = true;
            firstTimeThroughPullToRefresh = true;
            BleOffNotified = false;

            MessagingCenter.Send(this, "resume");
        }
    }
}
