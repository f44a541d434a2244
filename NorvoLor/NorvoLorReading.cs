using SQLite;       //this is used to define how the NorvoLorReading fields work in the database
using Xamarin.Forms;


namespace NorvoLor
{
    /* these are all the fields of a BroodTooth Advertisement */
   
    public class NorvoLorReading
    {
        public NorvoLorReading()
        {
        }

        /// <summary>
        /// Everything marked Ignore is worked out from stored columns or only kept in memory, so
        /// none of it is saved in SQLite.
        /// </summary>
        [IgnoreAttribute]
        public string CurrentConditions
        {
            get
            {
                // Only the first two characters of Model choose the format. One decimal is used
                // for lb, and the Celsius branch switches to two decimals for kg.
                var weightDisplay = ScaledWeightDisplay.ToString("0.0");

                // cellular connected T2
                if (Model != null && Model.Substring(0, 2).Contains("46"))
                {
                    // Wifi and cellular models show their link type instead of readings, whatever
                    // the unit setting.
                    return "WIFI";
                }
                if (Model != null && (Model.Substring(0, 2).Contains("44") || Model.Substring(0, 2).Contains("50")))
                {
                    return "CELL";
                }
                if (Settings.UseCelcius)
                {
                    weightDisplay = ScaledWeightDisplay.ToString("0.00");
                    if (Model == null)                              return $"{TemperatureDisplay}°";   //to avoid errors
                    else if (Model.Substring(0, 2).Contains("47"))  return $"{TemperatureDisplay}° T2-SM";
                    else if (Model.Substring(0, 2).Contains("43"))  return $"{TemperatureDisplay}°  {weightDisplay}kg";
                    else if (Model.Substring(0, 2).Contains("42"))  return $"{TemperatureDisplay}°  {Humidity}%RH";
                    else if (Model.Substring(0, 2).Contains("49"))  return $"{TemperatureDisplay}°  {weightDisplay}kg";
                    else if (Model.Substring(0, 2).Contains("52"))  return $"{TemperatureDisplay}°";
                    else if (Model.Substring(0, 2).Contains("56"))  return $"{TemperatureDisplay}°  {Humidity}%RH TH2-SM";
                    else if (Model.Substring(0, 2).Contains("57"))  return $"{TemperatureDisplay}°  {weightDisplay}kg";
                    else if (Model.Substring(0, 2).Contains("58"))  return $"{TemperatureDisplay}°  {weightDisplay}kg";  //base stations actually have scales, NorvoLor code #58
                    else return $"{TemperatureDisplay}°";
                }
                else
                {
                    if (Model == null)                              return $"{TemperatureDisplay}°";   //to avoid errors
                    else if (Model.Substring(0, 2).Contains("47"))  return $"{TemperatureDisplay}° T2-SM";
                    else if (Model.Substring(0, 2).Contains("43"))  return $"{TemperatureDisplay}°  {weightDisplay}lb";
                    else if (Model.Substring(0, 2).Contains("49"))  return $"{TemperatureDisplay}°  {weightDisplay}lb";
                    else if (Model.Substring(0, 2).Contains("52"))  return $"{TemperatureDisplay}°";
                    else if (Model.Substring(0, 2).Contains("42"))  return $"{TemperatureDisplay}°  {Humidity}%RH";
                    else if (Model.Substring(0, 2).Contains("56"))  return $"{TemperatureDisplay}°  {Humidity}%RH TH2-SM";
                    else if (Model.Substring(0, 2).Contains("57"))  return $"{TemperatureDisplay}°  {weightDisplay}lb";
                    else if (Model.Substring(0, 2).Contains("58"))  return $"{TemperatureDisplay}°  {weightDisplay}lb";   //base stations actually have scales, NorvoLor code #58
                    else return $"{TemperatureDisplay}°";
                }
            }
        }

        /// <summary>
        /// Maps RSSI in dBm onto a 0-based scale: -100 gives 0, -50 gives 100, -25 gives 150.
        /// </summary>
        [IgnoreAttribute]
        public int RSSIValue
        {
            get
            {
                return 2 * (RSSI + 100);   //if it is -50 a NorvoLor is very close
            }
        }

        [IgnoreAttribute]
        public string CurrentTime
        {
            get
            {
                //show the date and the RSSI signal strength (assuming the NorvoLor is both known and current)
                string displayDate = ReadDate.ToLocalTime().ToString("g");
                // Values under 5 (RSSI below about -97) show all empty circles. Any device whose
                // name colour is not this green also shows all empty circles, whatever its signal.
                if ((RSSIValue < 5) || (HiveNameColor != Color.FromHex("208020")))  //handles non cellular devices
                {
                    return displayDate + " Signal:◎◎◎◎◎";
                }

                // Above 150 means RSSI is stronger than -25 dBm; that is shown as an error, not
                // full bars.
                if (RSSIValue > 150) return displayDate + " Signal:Error";
                if (RSSIValue > 80) return displayDate + " Signal:◉◉◉◉◉";
                if (RSSIValue > 60) return displayDate + " Signal:◉◉◉◉◎";
                if (RSSIValue > 40) return displayDate + " Signal:◉◉◉◎◎";
                if (RSSIValue > 20) return displayDate + " Signal:◉◉◎◎◎";
                return displayDate + " Signal:◉◎◎◎◎";
            }
        }

        /// <summary>
        /// Seconds since 1970 UTC as an int. The caller passes a UTC time.
        /// </summary>
        private int ConvertDateTime2Unix(  System.DateTime DotNetTime)
        {
            return System.Convert.ToInt32((DotNetTime - new System.DateTime(1970, 1, 1, 0, 0, 0, System.DateTimeKind.Utc)).TotalSeconds);
        }

        /// <summary>
        /// The base date has Unspecified kind, and ToLocalTime treats that as UTC, so the result is
        /// the local time of the Unix stamp.
        /// </summary>
        private System.DateTime ConvertUnix2DateTime(int UnixTime)
        {
            // Unix timestamp is seconds past epoch
            return new System.DateTime(1970, 1, 1, 0, 0, 0, 0).AddSeconds(UnixTime).ToLocalTime();
        }


        //given two sequential NorvoLor advertisements, compare the conditions and tell us what is going on
        [IgnoreAttribute]
        public string AverageConditions
        {
            // The second line of a list entry. Only sample periods of 3600, 900 and 300 seconds
            // get a label; any other value shows "??".
            get
            {
                if (Model == null)   //to avoid errors
                {
                    if (SamplePeriod == 3600) return $"B:{Battery}%   Rate:1 hr";
                    if (SamplePeriod == 900) return $"B:{Battery}%   Rate:15 min";
                    if (SamplePeriod == 300) return $"B:{Battery}%   Rate:5 min";
                    return $"B:{Battery}%   Rate:??";
                }

                if (Model.Substring(0, 2).Contains("49") || Model.Substring(0, 2).Contains("52"))   //a scale or thermo only T2-T
                {
                    // A device without a real name already shows its address on the first line, so
                    // the address is added here only when a hive name is set.
                    if (string.IsNullOrEmpty(HiveName) || HiveName.Equals(Address))
                    {
                        if (SamplePeriod == 3600) return $"B:{Battery}%   Rate:1 hr";  
                        if (SamplePeriod == 900) return $"B:{Battery}%   Rate:15 min";  
                        if (SamplePeriod == 300) return $"B:{Battery}%   Rate:5 min";  
                        return $"B:{Battery}%   Rate:??";     //unknown!
                    }
                    else
                    {
                        if (SamplePeriod == 3600) return $"{Address} - B:{Battery}%   Rate:1 hr";  //when the device is known, add the mac address to the second line
                        if (SamplePeriod == 900) return $"{Address} - B:{Battery}%   Rate:15 min";  
                        if (SamplePeriod == 300) return $"{Address} - B:{Battery}%   Rate:5 min";  
                        return $"{Address} - B:{Battery}%   Rate:?? sample";     //unknown!
                    }
                }

                if (Model.Substring(0, 2).Contains("47"))   //an SM-only T2-S
                {
                    if (string.IsNullOrEmpty(HiveName) || HiveName.Equals(Address))
                    {
                        if (SamplePeriod == 3600) return $"B:{Battery}%   Rate:1 hr";  
                        if (SamplePeriod == 900) return $"B:{Battery}%   Rate:15 min";  
                        if (SamplePeriod == 300) return $"B:{Battery}%   Rate:5 min";  
                        return $"B:{Battery}%   Rate:??";     //unknown!
                    }
                    else
                    {
                        if (SamplePeriod == 3600) return $"{Address} - B:{Battery}%   Rate:1 hr";  //when the device is known, add the mac address to the second line
                        if (SamplePeriod == 900) return $"{Address} - B:{Battery}%   Rate:15 min";  
                        if (SamplePeriod == 300) return $"{Address} - B:{Battery}%   Rate:5 min";  
                        return $"{Address} - B:{Battery}%   Rate:?? sample";     //unknown!
                    }
                }
         
                // cellular connected T2, from
                if (Model.Substring(0, 2).Contains("46"))
                {
                    // A cell time of 1000 or less is taken to mean the device has not reported, so
                    // the line is left blank.
                    if (CellCurrentTime > 1000) return $"{CellKnownDevices} NorvoLors found";
                    else return "";
                }
                if (Model.Substring(0, 2).Contains("44") || Model.Substring(0, 2).Contains("50"))
                {
                    if (CellCurrentTime > 1000) return $"{CellKnownDevices} NorvoLors found";
                    else return "";
                }

                if (Model.Substring(0, 2).Contains("43"))   //a scale only T2-I
                {
                    if (string.IsNullOrEmpty(HiveName) || HiveName.Equals(Address))
                    {
                        if (SamplePeriod == 3600) return $"B:{Battery}%   Rate:1 hr";
                        if (SamplePeriod == 900) return $"B:{Battery}%   Rate:15 min";
                        if (SamplePeriod == 300) return $"B:{Battery}%   Rate:5 min";
                        return $"B:{Battery}%   Rate:??";    //unknown!

                    }
                    else
                    {
                        if (SamplePeriod == 3600) return $"{Address} - B:{Battery}%   Rate:1 hr";  //when the device is known, add the mac address to the second line
                        if (SamplePeriod == 900) return $"{Address} - B:{Battery}%   Rate:15 min";   
                        if (SamplePeriod == 300) return $"{Address} - B:{Battery}%   Rate:5 min";   
                        return $"{Address} - B:{Battery}%   Rate:?? sample";     //unknown!
                    }
                }

                if (Model.Substring(0, 2).Contains("42"))   //a humidity only T2-H or T2-HM
                {
                    // Firmware below 1.5 shows only the battery level, with no rate.
                    if (FWVersion < 1.5) //gen 1 old command set
                    {
                        return $"B:{Battery}%";
                    }

                    if (string.IsNullOrEmpty(HiveName) || HiveName.Equals(Address))
                    {
                        if (SamplePeriod == 3600) return $"B:{Battery}%   Rate:1 hr";   
                        if (SamplePeriod == 900) return $"B:{Battery}%   Rate:15 min";   
                        if (SamplePeriod == 300) return $"B:{Battery}%   Rate:5 min";  
                        return $"B:{Battery}%   Rate:??";    //unknown!
                    }
                    else
                    {
                        if (SamplePeriod == 3600) return $"{Address} - B:{Battery}%   Rate:1 hr";    //when the device is known, add the mac address to the second line
                        if (SamplePeriod == 900) return $"{Address} - B:{Battery}%   Rate:15 min";   
                        if (SamplePeriod == 300) return $"{Address} - B:{Battery}%   Rate:5 min";  
                        return $"{Address} - B:{Battery}%   Rate:?? sample";     //unknown!
                    }
                }

                if (FWVersion < 1.5)   //old devices before new code
                {
                    return $"B:{Battery}%";
                }

                // Exact double comparison: only a value stored as exactly 2.76 adds the FW suffix.
                // Versions such as 2.75 or 2.77 fall through to the plain format.
                if (FWVersion == 2.76)   //more accurate reporting so group all FW versions together, the NorvoLor transmits the actual value
                {
                    if (string.IsNullOrEmpty(HiveName) || HiveName.Equals(Address))
                    {
                        if (SamplePeriod == 3600) return $"B:{Battery}%   Rate:1 hr  FW:{FWVersion}";      //all other model will fall into this
                        if (SamplePeriod == 900) return $"B:{Battery}%   Rate:15 min  FW:{FWVersion}";     
                        if (SamplePeriod == 300) return $"B:{Battery}%   Rate:5 min  FW:{FWVersion}";     
                        return $"B:{Battery}%   Rate:??  FW:{FWVersion}";    //unknown!
                    }
                    else
                    {
                        if (SamplePeriod == 3600) return $"{Address} - B:{Battery}%   Rate:1 hr  FW:{FWVersion}";          //when the device is known, add the mac address to the second line
                        if (SamplePeriod == 900) return $"{Address} - B:{Battery}%   Rate:15 min  FW:{FWVersion}";        
                        if (SamplePeriod == 300) return $"{Address} - B:{Battery}%   Rate:5 min  FW:{FWVersion}";        
                        return $"{Address} - B:{Battery}%   Rate:?? sample  FW:{FWVersion}";     //unknown!
                    }

                }
                if (string.IsNullOrEmpty(HiveName) || HiveName.Equals(Address))
                {
                    if (SamplePeriod == 3600) return $"B:{Battery}%   Rate:1 hr";         //no FW display for normal firmware
                    if (SamplePeriod == 900) return $"B:{Battery}%   Rate:15 min";        
                    if (SamplePeriod == 300) return $"B:{Battery}%   Rate:5 min";       
                    return $"B:{Battery}%   Rate:??";    //unknown!
                }
                else
                {
                    if (SamplePeriod == 3600) return $"{Address} - B:{Battery}%   Rate:1 hr";      //when the device is known, add the mac address to the second line
                    if (SamplePeriod == 900) return $"{Address} - B:{Battery}%   Rate:15 min";    
                    if (SamplePeriod == 300) return $"{Address} - B:{Battery}%   Rate:5 min";      
                    return $"{Address} - B:{Battery}%   Rate:?? sample";     //unknown!
                }
            }
        }

     
        [IgnoreAttribute]
        public string DisplayName
        {
            get
            {
                // An empty name, or a name that equals the address, counts as unnamed and shows
                // the address.
                if (string.IsNullOrEmpty(HiveName) || HiveName.Equals(Address))
                {
                    if (Model == null) return $"{Address}" ?? "";   //to avoid errors
                                                                    // if we are talking to a cellular device, 
                    if (Model.Substring(0, 2).Contains("44") || Model.Substring(0, 2).Contains("50"))
                    {
                        return $"{Address}" ?? "";
                    }

                    // cellular connected T2, from
                    if (Model.Substring(0, 2).Contains("46"))
                    {
                        return $"{Address}" ?? "";
                    }

                    // Only models 41 and 42 with firmware below 1.5 get the Gen1 mark.
                    if ((FWVersion < 1.5) && (Model.Substring(0, 2).Contains("41") || Model.Substring(0, 2).Contains("42")))      //add a marker to the MAC address that the device is a Gen 1 with old FW
                    {
                        return $"{Address} (Gen1)" ?? "";
                    }

                    return $"{Address}" ?? "";   //default value assuming new or updated FW
                }

                return $"{HiveName}" ?? "";
 
            }
        }

        [IgnoreAttribute]
        public string SortName
        {
            get
            {
                // The A and B prefixes sort all named hives before the unnamed ones, and each
                // group sorts by name or address.
                if (string.IsNullOrEmpty(HiveName) || HiveName.Equals(Address)) return "B" + Address;
                return "A" + HiveName;
                
            }
        }

        [IgnoreAttribute]
        public Color DisplayNameColor
        {
            get
            {
                return HiveNameColor;
            }
        }


        [IgnoreAttribute]
        public string DisplayUUIDName
        {
            get
            {
                // Retrieved values below 2015-01-01 UTC are treated as never synced. That includes
                // 0.
                int unknownDate = 1420070400;  //Jan 1 2015  //this value will be zero for unknown, but it is an error value we want to test against
                // Days in tenths using int math: 129600 s gives 1296000/86400 = 15, and 15/10.0 =
                // 1.5 days. Remainders are dropped, not rounded.
                double syncedInDays = ( (ConvertDateTime2Unix(System.DateTime.Now.ToUniversalTime() ) - Retrieved)*10/60/60/24)/10.0;  //this is approximate, but good to 10ths of a day
                if (string.IsNullOrEmpty(HiveName) || HiveName.Equals(Address))
                {
                    if (Model == null) return "";   

                    // cellular connected T2
                    if (Model.Substring(0, 2).Contains("46"))
                    {
                        if (CellCurrentTime > 1000)
                        {
                            // Next send time from the cellular device, shown in local time.
                            string time = ConvertUnix2DateTime(CellNextTransmitTime).ToString("g");
                            return $"{CellRecordsToTransfer} readings sending {time}";
                        }
                        else return "";
                    }

                    // cellular connected T2, from
                    if (Model.Substring(0, 2).Contains("44") || Model.Substring(0, 2).Contains("50"))
                    {
                        if (CellCurrentTime > 1000)
                        {
                            string time = ConvertUnix2DateTime(CellNextTransmitTime).ToString("g");
                            return $"{CellRecordsToTransfer} readings sending {time}";
                        }
                        else return "";
                    }

                    // Gen1 devices with stored averages hide the sync age. Firmware above 1.5, or
                    // both averages at 0, show it.
                    if ((TemperatureAverage   == 0 && HumidityAverage == 0)|| FWVersion > 1.5)
                    {
                        if  (Retrieved < unknownDate)
                        {
                            return "";
                        }
                        else return $"Synced {syncedInDays} days ago";     //this shows up in the second line when the device has not been connected
                    }
                    else
                    {
                        return "";
                    }
                }
                else
                {
                    //allows cellular T2s to show their current status
                    if (Model != null && (Model.Substring(0, 2).Contains("44") || Model.Substring(0, 2).Contains("50")))
                    {
                        return $"{Address}" ?? "";   //this is the pat 2 - used for name or used for mac address when name is not know, if both are there use Lower priority
                    }

                    if ((TemperatureAverage == 0 && HumidityAverage == 0) || FWVersion > 1.5)
                    {
                        if (Retrieved < unknownDate)
                        {
                            return "";
                        }
                        else return $"Synced {syncedInDays} days ago";     //this shows up in the second line when the device has not been connected
                    }
                    else
                    {
                        // The Gen1 mark shows here because the hive name already fills the first
                        // line.
                        return $"{Address} (Gen1)" ?? "";   //this is the path 2 - used for name or used for mac address when name is not know, if both are there use Lower priority
                    }
                }
            }
        }


        [IgnoreAttribute]
        public int TemperatureDisplay
        {
            get
            {
                var value = Temperature;

                // This is where the RealTime pank resides on T2s
                if(!(Address.Contains("(52:")) && Model != null && (Model.Substring(0, 2).Contains("49")))  
                {
                    value = RealTimeTemperature;
                }

                // The stored value is in Fahrenheit; only what is shown changes with the setting.
                if (Settings.UseCelcius)
                {
                    return ToCelsius(value);
                }
                else
                {
                    return value;
                }
            }
        }

        [IgnoreAttribute]
        public double WeightDisplay
        {
            get
            {
                if (Settings.UseCelcius)
                {
                    return ToKG(Weight);
                }
                else
                {
                    return Weight;
                }
            }
        }

        /// <summary>
        /// Not marked Ignore, so SQLite treats it as a column even though it is worked out from
        /// other fields.
        /// </summary>
        public double ScaledWeightDisplay
        {
            get
            {
                var value = ScaledWeight;

                // This is where the RealTime pank resides on T2s
                if (!(Address.Contains("(52:")) && Model != null && (Model.Substring(0, 2).Contains("49")))
                {
                    value = RealTimeWeight;
                }

                if (Settings.UseCelcius)
                {
                    return ToKG(value);
                }
                else
                {
                    return value;
                }
            }
        }


        [IgnoreAttribute]
        public int TemperatureAverageDisplay
        {
            get
            {
                if (Settings.UseCelcius)
                {
                    return ToCelsius(TemperatureAverage);
                }
                else
                {
                    return TemperatureAverage;
                }
            }
        }


        [IgnoreAttribute]
        public int TemperatureHighDisplay
        {
            get
            {
                if (Settings.UseCelcius)
                {
                    return ToCelsius(TemperatureHigh);
                }
                else
                {
                    return TemperatureHigh;
                }
            }
        }


        [IgnoreAttribute]
        public int TemperatureLowDisplay
        {
            get
            {
                if (Settings.UseCelcius)
                {
                    return ToCelsius(TemperatureLow);
                }
                else
                {
                    return TemperatureLow;
                }
            }
        }


        /// <summary>
        /// Rounds to the nearest whole degree: 100 °F gives 68/1.8 = 37.78, which shows as 38.
        /// </summary>
        private int ToCelsius(int fahrenheit)
        {
            return (int)System.Math.Round(((fahrenheit - 32)/1.8),0);
        }

        /// <summary>
        /// Uses 2.2 lb per kg, rounded to 2 places: 110 lb gives 50.00 kg.
        /// </summary>
        private double ToKG(double weight)
        {
            return System.Math.Round((weight / 2.2), 2);
        }

        [PrimaryKey, AutoIncrement]
        public int ReadingId { get; set; }			// index number for SQLite database

        /// <summary>
        /// Indexed because readings are looked up by device address.
        /// </summary>
        [Indexed]
        public string Address { get; set; }         //everywhere else this is Mac, because it does not have a colon in the string

        public bool HideDevice { get; set; }			//don't show this in the list

        public string Model { get; set; }			//the type of NorvoLor 4x=T2, 41=T1

        public double FWVersion { get; set; }		//the firmware version 2.76

        public int RSSI { get; set; }			//the signal strength

        public int Elapsed { get; set; }         //used to account for time differences when the microsec counter rolls over

        
        /// <summary>
        /// Unix seconds, compared against the 2015 cut-off in DisplayUUIDName.
        /// </summary>
        public int Retrieved { get; set; }		//timestamp when first found this device  (this is when retrieved from the NorvoLor via connection)

        public string HiveName { get; set; }  		//what folks call the hive  (say Top-Bar Tall A)

        [IgnoreAttribute]
        public Color HiveNameColor { get; set; }

        /// <summary>
        /// Indexed so readings can be found and ordered by time. It is shown through ToLocalTime.
        /// </summary>
        [Indexed]
        public System.DateTime ReadDate { get; set; }		// the timestamp on the hand held device

        public int Battery { get; set; }		//a number between 0 and 100  ,unless T1 then readmin 2.5-3.3 map to 0 - 100
        /// <summary>
        /// Stored in Fahrenheit; the *Display properties convert for Celsius.
        /// </summary>
        public int Temperature { get; set; }		//the raw temperature
        public int TemperatureAverage { get; set; }	//the average since last sync
        public int TemperatureHigh { get; set; }	//the highest since last sync
        public int TemperatureLow { get; set; }	//the lowest since last sync

        public int Humidity { get; set; }		//the %rH reading
        public int HumidityAverage { get; set; }	//the %rH average
        public int HumidityHigh { get; set; }	//the %rH high
        public int HumidityLow { get; set; }  	//the %rH Low

        /// <summary>
        /// Stored in lb; the display properties convert to kg when UseCelcius is set.
        /// </summary>
        public double Weight { get; set; }    		//just the raw weight value
        public double ScaledWeight { get; set; }  	//the raw value -(the minimum) * scalefactor
        public double WeightScaleFactor { get; set; } 	//normally 1, this is used to account for angle of repose offsets
        public double WeightTempComp { get; set; }		//the calculated temperature compensation offset
        /// <summary>
        /// Only 3600, 900 and 300 get a text label in AverageConditions.
        /// </summary>
        public int SamplePeriod { get; set; }                //the sample period in seconds

        public string Note { get; set; }		//a textual note if so desired

        public double WeightL { get; set; }  		//The weight of the left cell
        public double WeightR { get; set; }  		//The weight of the right cell

        public int LeftB { get; set; }			//the Left scale foot's "B" calibration value
        public int LeftM { get; set; }			//the left scale foot's "M" calibration value
        public int RightB { get; set; }		//the right scale foot's "B" calibration value
        public int RightM { get; set; }		//the right scale foot's "M" calibration value
        public double CalTemperature { get; set; }	//the calibration "A" temperature value
        public int RealTimeTemperature { get; set; }	//the raw real time temperature

        public double RealTimeWeight { get; set; }  	//real time raw weight value for T2-S

        public double WeightL2 { get; set; }  		//this compiles as a double
        public double WeightR2 { get; set; }  		//this compiles as a double
        public int LeftB2 { get; set; }    		//Second Channel Cal
        public int LeftM2 { get; set; }    		//Second Channel Cal
        public int RightB2 { get; set; }   		//Second Channel Cal
        public int RightM2 { get; set; }   		//Second Channel Cal

        /// <summary>
        /// Cellular status fields are kept in memory only, so they read 0 or null when a reading is
        /// loaded from the database.
        /// </summary>
        [IgnoreAttribute]
        public int CellCurrentTime { get; set; }

        [IgnoreAttribute]
        public int CellNextTransmitTime { get; set; }

        [IgnoreAttribute]
        public int CellKnownDevices { get; set; }

        [IgnoreAttribute]
        public int CellRecordsToTransfer { get; set; }

        [IgnoreAttribute]
        public string CellJumpTo { get; set; }

        /// <summary>
        /// ReadingId and the Cell* fields are not copied, so the copy gets a fresh database key
        /// when it is inserted and its cell status starts at zero.
        /// </summary>
        public NorvoLorReading Copy()
        {
            return new NorvoLorReading()
            {
                Address = Address,
                HideDevice = HideDevice,   
                Model = Model,			
                FWVersion = FWVersion,		
                RSSI = RSSI,			
                Elapsed = Elapsed,        
                Retrieved = Retrieved,	
                HiveName = HiveName,  
                HiveNameColor = HiveNameColor, 
                Battery = Battery,		
                Temperature = Temperature,	
                TemperatureAverage = TemperatureAverage,	
                TemperatureHigh = TemperatureHigh,	
                TemperatureLow = TemperatureLow,	
                Humidity = Humidity,		
                HumidityAverage = HumidityAverage,
                HumidityHigh = HumidityHigh,	
                HumidityLow = HumidityLow, 	
                WeightL = WeightL, 		
                WeightR = WeightR,  		
                Weight = Weight,    		
                ScaledWeight = ScaledWeight,  		
                WeightScaleFactor = WeightScaleFactor, 
                WeightTempComp = WeightTempComp,
                LeftB = LeftB,			
                LeftM = LeftM,			
                RightB = RightB,		
                RightM = RightM,		
                CalTemperature = CalTemperature,	
                ReadDate = ReadDate,		
                SamplePeriod = SamplePeriod,
                Note = Note,			
                RealTimeTemperature = RealTimeTemperature,	
                RealTimeWeight = RealTimeWeight,  
                WeightL2 = WeightL2, 		
                WeightR2 = WeightR2, 		
                LeftB2 = LeftB2,    		
                LeftM2 = LeftM2,    		
                RightB2 = RightB2,   		
                RightM2 = RightM2,   		
            };
        }
    }
}
