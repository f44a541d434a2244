/*
 * Merges freshly scanned readings from the App queues into App.MostRecentNorvoLorReadings and
 * saves each new or changed reading through IDataService. It then rebuilds the bound Readings
 * collection, sorted by SortName and with hidden devices filtered out.
 * DisplayLatestDatabaseReadings seeds the shared list from stored data and colors entries A0A0A0,
 * while ProcessQueue colors live ones 208020. That color doubles as the marker deciding whether a
 * repeat reading is saved. Each command property wraps its async task in a new Command on every
 * get.
 */
using System;
using System.Collections.Generic;
using Xamarin.Forms;

using System.Collections.ObjectModel;
using System.Net.Http;
using System.Linq;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Acr.UserDialogs;
using Plugin.SimpleAudioPlayer;

namespace NorvoLor
{
    /// <summary>
    /// Keeps the displayed list in step with App.MostRecentNorvoLorReadings, which holds one entry
    /// per device address, and writes new readings to the data service.
    /// </summary>
    public class HiveListViewModel
    {
        public List<string> KnownUUIDs;

        private readonly IDataService _dataService;

        private ContentPage _page;

        public ObservableCollection<NorvoLorReading> Readings { get; set; }

        public HiveListViewModel(ContentPage page)
        {
            _page = page;

            KnownUUIDs = new List<string>();

            // GlobalInstance makes every caller share one data service object.
            _dataService = DependencyService.Get<IDataService>(DependencyFetchTarget.GlobalInstance);

            Readings = new ObservableCollection<NorvoLorReading>();
        }

        public Command ProcessQueueCommand
        {
            get
            {
                return new Command(async () => await ProcessQueue());
            }
        }

        public Command DisplayLatestReadingsCommand
        {
            get
            {
                return new Command(async () => await DisplayLatestReadings());
            }
        }

        public Command DisplayLatestDatabaseReadingsCommand
        {
            get
            {
                return new Command(async () => await DisplayLatestDatabaseReadings());
            }
        }

        public Command ImportHbHDataCommand
        {
            get
            {
                return new Command(async () => await importHbHData());
            }
        }

        /// <summary>
        /// Copies whichever found-readings queue is not flagged for writing: Queue2 when
        /// writeToFoundNorvoLorReadingsQueue1 is true, otherwise Queue1. The merge below then
        /// iterates this local snapshot rather than the App queue itself.
        /// </summary>
        async Task ProcessQueue()
        {
            List<NorvoLorReading> peripheralDataList = new List<NorvoLorReading>();
            var duplicatedevice = false;

            App.queueHasNewDevice = false;
			if (App.writeToFoundNorvoLorReadingsQueue1)
			{
				foreach (var item in (App.FoundNorvoLorReadingsQueue2))
				{
					peripheralDataList.Add(item);
					Console.WriteLine("a:" + item.Address);
				}
			}
			else
			{
				foreach (var item in (App.FoundNorvoLorReadingsQueue1))
				{
					peripheralDataList.Add(item);
					Console.WriteLine("b:" + item.Address);
				}
			}

            if (peripheralDataList.Count > 0)
            {
                foreach (var item in peripheralDataList)
                {
                    duplicatedevice = false;
                    Console.WriteLine("c:" + item.Address);

                    // Matches by Address. The same Elapsed copies over only the real-time weight
                    // and temperature, while a different Elapsed replaces the whole entry and
                    // saves it as "Data". A device seen at Elapsed 120 and again at 120 is updated
                    // in place, and a later packet at 121 replaces it.
                    for (int i = 0; i < App.MostRecentNorvoLorReadings.Count; i++)
                    {
                        if (App.MostRecentNorvoLorReadings[i].Address == item.Address)
                        {
							duplicatedevice = true;
                            if (App.MostRecentNorvoLorReadings[i].Elapsed == item.Elapsed)
                            {
								App.MostRecentNorvoLorReadings[i].RealTimeWeight = item.RealTimeWeight;
                                App.MostRecentNorvoLorReadings[i].RealTimeTemperature = item.RealTimeTemperature;
								// Entries loaded from the database carry color A0A0A0, so the
								// first matching live packet saves one "Data Refresh" record. Once
								// the color is set to 208020 below, further packets with the same
								// Elapsed are not saved.
								if (App.MostRecentNorvoLorReadings[i].HiveNameColor != Color.FromHex("208020"))
								{
									item.Note = "Data Refresh";

                                    await _dataService.SaveReading(item);
								}
								App.MostRecentNorvoLorReadings[i].HiveNameColor = Color.FromHex("208020");

                            }
                            else
                            {
                                App.MostRecentNorvoLorReadings[i] = item;
                                App.MostRecentNorvoLorReadings[i].HiveNameColor = Color.FromHex("208020");
                                item.Note = "Data";
								await _dataService.SaveReading(item);
                            }

                        }
                    }

                    // Address not found: append the reading, color it 208020, set
                    // App.queueHasNewDevice and save it as the device's first record.
                    if (duplicatedevice == false)
                    {
						App.queueHasNewDevice = true;
                        App.MostRecentNorvoLorReadings.Add(item);
                        App.MostRecentNorvoLorReadings[App.MostRecentNorvoLorReadings.Count - 1].HiveNameColor = Color.FromHex("208020");
                        item.Note = "Data";

                    // save the initial record when the device is first introduced
                    await _dataService.SaveReading(item);


                    }


                    if (App.MostRecentNorvoLorReadings.Count == 0)
                    {
						App.MostRecentNorvoLorReadings.Add(item);
                        App.MostRecentNorvoLorReadings[0].HiveNameColor = Color.FromHex("208020");
                        item.Note = "Data";

                    // save the initial record when the device is first introduced
                    await _dataService.SaveReading(item);

                    }


                }
                // The view is refreshed only when the snapshot held at least one reading.
                await DisplayLatestReadings();

            }
            // This flag is set whether or not anything was processed.
            App.writeToFoundNorvoLorReadingsQueueCleared = true;
        }

		/// <summary>
		/// Builds the visible list from App.MostRecentNorvoLorReadings. A WeightScaleFactor of 0
		/// becomes 1 when the model text contains "49" or "58", else 2, and ScaledWeight is copied
		/// from Weight. Hidden devices are dropped unless Settings.ShowHiddenDevices is set, and
		/// the rest are sorted by SortName.
		/// </summary>
		async Task DisplayLatestReadings()
		{
			List<NorvoLorReading> tempreading = new List<NorvoLorReading>();
			List<NorvoLorReading> tempreading2 = new List<NorvoLorReading>();

			foreach (var rit in App.MostRecentNorvoLorReadings)
			{
				if (rit.WeightScaleFactor == 0)
				{
					if (rit.Model.Contains("49") | rit.Model.Contains("58"))
					{
						rit.WeightScaleFactor = 1;
					}
					else
					{
						rit.WeightScaleFactor = 2;
					}
					rit.ScaledWeight = rit.Weight;

				}

				if (Settings.ShowHiddenDevices || !rit.HideDevice)
				{
					tempreading.Add(rit);

				}

			}
			foreach (var s in tempreading.OrderBy(item => item.SortName))
			{
				tempreading2.Add(s);
			}

			try
			{
				// Readings is updated by index instead of being replaced, so the same
				// ObservableCollection stays bound. A shorter new list clears it first, since
				// index overwrites would leave stale trailing items. For example, 3 shown and 2
				// new gives Clear and then two Adds, while 2 shown and 3 new overwrites two and
				// adds one.
				if (Readings.Count > tempreading2.Count)
				{
					Readings.Clear();
				}

				for (int i = 0; i < tempreading2.Count; i++)
				{
					if (i < Readings.Count)
					{
						Readings[i] = tempreading2[i];
					}
					else
					{
						Readings.Add(tempreading2[i]);
					}
				}
			}
			catch (Exception)
			{

			}
		}

        /// <summary>
        /// Replaces the shared list with the stored latest readings sorted by SortName, coloring
        /// each A0A0A0 and applying the same WeightScaleFactor default as DisplayLatestReadings.
        /// Every reading goes into App.MostRecentNorvoLorReadings but only visible ones into
        /// Readings, so hidden devices still match live packets in ProcessQueue.
        /// </summary>
        async Task DisplayLatestDatabaseReadings()
        {
            DisplayLatestReadingsCommand.ChangeCanExecute();

            var ListReadings =  from item in (await _dataService.GetLatestReadings())
                                orderby item.SortName
                                select item;

			App.MostRecentNorvoLorReadings.Clear();

			Readings.Clear();
			foreach (NorvoLorReading reading in ListReadings)
            {
                reading.HiveNameColor = Color.FromHex("A0A0A0");

				if (reading.WeightScaleFactor == 0)
				{
					if (reading.Model.Contains("49") | reading.Model.Contains("58"))
					{
						reading.WeightScaleFactor = 1;
					}
					else
					{
						reading.WeightScaleFactor = 2;
					}
					reading.ScaledWeight = reading.Weight;
				}


				try
                {
                    App.MostRecentNorvoLorReadings.Add(reading);

					if (Settings.ShowHiddenDevices || !reading.HideDevice)
					{

						Readings.Add(reading);
					}

				}
				catch (Exception)
				{
					Console.WriteLine("bad transaction database entry");
				}


            }


            // Set only after every stored reading has been added.
            App.DatabaseFinishedLoading = true;

            DisplayLatestReadingsCommand.ChangeCanExecute();
        }

        /// <summary>
        /// Logs the incoming file content and asks for confirmation; a Yes answer only writes a
        /// line to the console.
        /// </summary>
        async Task importHbHData()
        {
            Console.WriteLine(App._incomingFile.Content);

var result1 = await UserDialogs.Instance.ConfirmAsync("It looks like you are importing a file", "Import", "Yes", "Cancel");
             if (result1)
            {
Console.WriteLine("MMmMMMMMMMMMM");

            }
        }


    }
}
