/*
 * Loads, cleans and saves hive sensor readings for one device address, using the shared App
 * collections as working storage. The commands wrap the load and save methods. LoadLogData fetches
 * the log for an address, sorts it by Unix_Time and fills App.UUIDSpecificLogReadings. It then
 * repairs temperature, humidity and weight outliers in place and calls PlotData. SaveData updates
 * the matching entry in App.MostRecentNorvoLorReadings before saving it. The helpers at the end
 * detect state changes against stored prior values and write progress text to MessageUser.
 */
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Acr.UserDialogs;
using Plugin.SimpleAudioPlayer;
using Xamarin.Forms.Platform.Android;

namespace NorvoLor
{
    public partial class HiveDetailViewModel : BaseViewModel
    {

        /// <summary>
        /// Raises a change notification on every set, even when the same reading is assigned again.
        /// </summary>
        public NorvoLorReading CurrentReading
        {
            get => _reading;
            set
            {
                _reading = value;
                OnPropertyChanged(nameof(CurrentReading));
            }
        }
        /// <summary>
        /// The name is written to the data service before the page is popped, so the user leaves
        /// the page only after the update finishes.
        /// </summary>
        public async Task SaveReadingName(string newName)
        {
            await _dataService.UpdateDevice(_reading.Address, newName);
            await _page.Navigation.PopAsync();
        }

        /// <summary>
        /// Each access builds a new Command that loads the log for the current reading's address.
        /// </summary>
        public Command LoadLogDataCommand
        {
            get
            {
                return new Command(async obj =>
                {
                    await LoadLogData(_reading.Address);

                });
            }
        }

        public Command LoadDataCommand
        {
            get
            {
                return new Command(async obj =>
                {
                    await LoadData(_reading);

                });
            }
        }

        private Command SaveLogReadingCmd
        {
            get
            {
                return new Command(async obj =>
                {
                    await SaveLogData(NorvoLorLog);

                });
            }
        }


        private Command SaveReadingCmd
        {
            get
            {
                return new Command(async obj =>
                {
                    await SaveData(App.currentDeviceBeingReviewed);

                });
            }
        }


        /// <summary>
        /// Clears App.UUIDSpecificReadings first, then refills it with every stored reading whose
        /// Address matches the given reading's address.
        /// </summary>
        public async Task LoadData(NorvoLorReading specificReading)
        {
            var NorvoLorReadings = await _dataService.GetAllReadings();
            App.UUIDSpecificReadings.Clear();
            foreach (var item in NorvoLorReadings)
            {
                if (item.Address == specificReading.Address )
                {
                    App.UUIDSpecificReadings.Add(item);
                }
            }
        }

        public async Task LoadLogData(string UUID)
        {

            using (UserDialogs.Instance.Loading("Loading data"))
            {
                Console.WriteLine("Enter LoadLogData");
                var localLog = new List<NorvoLorLogReading>();
                var NorvoLorLogReadings = await _dataService.GetAllLogReadingsUUID(UUID);
                App.UUIDSpecificLogReadings.Clear();
                // Sorting by Unix_Time makes the neighbours at i-1 and i+1 adjacent in time, which
                // the outlier checks below rely on.
                var NorvoLorLogReadingsOrdered = NorvoLorLogReadings.OrderBy(item => item.Unix_Time);
                foreach (var item in NorvoLorLogReadingsOrdered)
                {
                    App.UUIDSpecificLogReadings.Add(item);
                    localLog.Add(item);
                }

                // The index runs from 1 to Count-2, so the first and last entries are never
                // corrected. With fewer than three entries, no correction happens.
                for (int i = 1; i < (App.UUIDSpecificLogReadings.Count - 1); i++)
                {

                    //correct temperature outliers
                    if (localLog[i].Temperature < -39)
                    {
                        // The original value is appended to Notes before it is overwritten, for
                        // example "T:-45", so the raw reading stays recorded.
                        App.UUIDSpecificLogReadings[i].Notes += "T:" + App.UUIDSpecificLogReadings[i].Temperature.ToString();
                        App.UUIDSpecificLogReadings[i].Temperature = localLog[i-1].Temperature; //invalid Temperature
                        App.UUIDSpecificLogReadings[i].Notes += "H:" + App.UUIDSpecificLogReadings[i].Humidity.ToString();
                        App.UUIDSpecificLogReadings[i].Humidity = localLog[i - 1].Humidity;//invalid Humidity
                    }

                    // A value is treated as a single spike when it differs by more than 20 from
                    // both neighbours. For temperatures 10, 45, 12, the 45 becomes (10+12)/2 = 11,
                    // and humidity is averaged the same way.
                    if ((Math.Abs((localLog[i].Temperature - localLog[i - 1].Temperature)) > 20) &&
                         (Math.Abs((localLog[i].Temperature - localLog[i + 1].Temperature)) > 20))
                    {
                        App.UUIDSpecificLogReadings[i].Notes += "T:" + App.UUIDSpecificLogReadings[i].Temperature.ToString();
                        App.UUIDSpecificLogReadings[i].Temperature = (localLog[i - 1].Temperature + localLog[i + 1].Temperature) / 2;
                        App.UUIDSpecificLogReadings[i].Notes += "H:" + App.UUIDSpecificLogReadings[i].Humidity.ToString();
                        App.UUIDSpecificLogReadings[i].Humidity = (localLog[i - 1].Humidity + localLog[i + 1].Humidity) / 2;
                    }
                }

                for (int i = 1; i < (App.UUIDSpecificLogReadings.Count - 1); i++)
                {
                    // When the next weight is itself outside -5..300, it can't be used as a
                    // neighbour, so only the jump from the previous weight is checked.
                    if ((localLog[i + 1].Weight < -5) || localLog[i + 1].Weight > 300)
                        {
                        if ((Math.Abs((localLog[i].Weight - localLog[i - 1].Weight)) > 20))
                        {//correting for single errors
                            App.UUIDSpecificLogReadings[i].Notes += "W:" + App.UUIDSpecificLogReadings[i].Weight.ToString();
                            App.UUIDSpecificLogReadings[i].Weight = localLog[i - 1].Weight;
                        }
                    }
                    else
                    {
                        // The previous weight is read from the App list, which this loop may
                        // already have corrected. For weights 50, 80, 52, the 80 becomes (50+52)/2
                        // = 51.
                        if ((Math.Abs((localLog[i].Weight - App.UUIDSpecificLogReadings[i - 1].Weight)) > 20) &&
                            (Math.Abs((localLog[i].Weight - localLog[i + 1].Weight)) > 20))
                        {
                            App.UUIDSpecificLogReadings[i].Notes += "W:" + App.UUIDSpecificLogReadings[i].Weight.ToString();
                            App.UUIDSpecificLogReadings[i].Weight = (App.UUIDSpecificLogReadings[i - 1].Weight + localLog[i + 1].Weight) / 2;
                        }
                    }
                }
                Console.WriteLine("Before PlotData");
                // Plotting runs only after both correction passes, so the plot shows the repaired
                // values.
                PlotData();
                Console.WriteLine("Exit LoadLogData");
            }
        }

        public async Task SaveLogData(List<NorvoLorLogReading> NorvoLorLog)
        {
            await _dataService.SaveMultipleLogReadings(NorvoLorLog);
        }

        public async Task SaveData(NorvoLorReading NorvoLorReading)
        {
            // Every entry with a matching address is replaced, given the colour and saved. If the
            // address appears twice, the reading is saved twice.
            for (int i = 0; i < App.MostRecentNorvoLorReadings.Count; i++)
            {
                if (App.MostRecentNorvoLorReadings[i].Address == NorvoLorReading.Address)
                {
                    App.MostRecentNorvoLorReadings[i] = NorvoLorReading;
                    App.MostRecentNorvoLorReadings[i].HiveNameColor = Xamarin.Forms.Color.FromHex("208020");
                    // A ScaledWeight of zero is taken as not yet computed. Weight 40 with scale
                    // factor 0.5 gives 20.
                    if (NorvoLorReading.ScaledWeight == 0)
                    {
                        NorvoLorReading.ScaledWeight = NorvoLorReading.Weight * NorvoLorReading.WeightScaleFactor;
                    }
                    await _dataService.SaveReading(NorvoLorReading);
                }
            }
        }



        void PasteMessageToTop(string message)
        {
            // The new text is prepended without a separator, so the newest message appears first.
            MessageUser = message + MessageUser;
        }


        /// <summary>
        /// Records the new state when it differs. Two calls with no change in between return true
        /// and then false.
        /// </summary>
        bool sequenceStateChanged()
        {
            if (PriorSequenceState != sequenceState)
            {
                PriorSequenceState = sequenceState;
                return true;
            }
            else
                return false;
        }



        /// <summary>
        /// Works like sequenceStateChanged, but for the BLE state.
        /// </summary>
        bool StateOfBLEChanged()
        {
            if (PriorStateOf_BLE != StateOfBLE)
            {
                PriorStateOf_BLE = StateOfBLE;
                return true;
            }
            else
                return false;
        }

        void stateDebugMessage(string messageString)
        {
            if (consoleOutput)
                Console.Write(messageString);
            // In verbose mode, debug text also goes to the user message area.
            if (verboseBLE)
                PasteMessageToTop(messageString);
        }

        void impatienceMessage(string messageString)
        {
            // The message shows the counter before it is incremented, so the first call shows its
            // starting value.
            MessageUser = messageString + ImpatienceCounter.ToString();
            if (consoleOutput)
                Console.Write("." + ImpatienceCounter.ToString());
            ImpatienceCounter += 1;
        }
    }
}
