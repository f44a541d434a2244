/*
 * Advances the device Bluetooth workflow one step per timer tick: BLESequence picks the flow
 * (search, connect, log read, real-time search or real-time display) and StateOfBLE picks the step
 * inside it. Steps that only wait, such as GETTING_STATUS, do nothing here but log, so leaving
 * them depends on StateOfBLE being changed outside this method. PriorStateOf_BLE makes entry
 * actions such as sending a command run only on the first tick after a state change. Longer steps
 * stop _BLETimer before handing off to ConnectToNorvoLor, ReadDataFromNorvoLor, SyncNorvoLor or
 * RealTime. Two confirm dialogs let the user fall back to a one-hour logging period.
 */
using System;

using Xamarin.Forms;
using Acr.UserDialogs;


using System.Timers;



namespace NorvoLor
{
	public partial class HiveDetailViewModel : BaseViewModel
	{
		/// <summary>
		/// Runs on each _BLETimer tick. The sequence blocks below are separate ifs rather than
		/// else-ifs, so a call that changes BLESequence can let a later block run in the same tick.
		/// </summary>
		protected async void TimerElapsed(object sender, ElapsedEventArgs e)
		{
		
			//time_to_search_for_norvolor

			if (BLESequence == SEQ_IDLE)
			{
                System.Console.Write("IDLE..\n");
			}

			// Search flow: start a scan, then count ticks until CheckListForNorvoLor finds the
			// device in CurrentReading or the counter passes 30.
			if (BLESequence == SEQ_SEARCH_FOR_NORVOLOR)// while synchronizing the NorvoLor Data
			{
				switch(StateOfBLE)
				{
				
				// Starting from idle and from a dropped link are handled the same way: reset the
				// tick counter, scan, count the attempt and move to searching.
				case App.BLE_IDLE:

					ImpatienceCounter = 0;
                        App.Scanner.ScanForDevices(true);
					searchAttempts++;
					StateOfBLE = App.BLE_SEARCHING_FOR_NORVOLOR;
					break;

				case App.BLE_NORVOLOR_DISCONNECTED:

						ImpatienceCounter = 0;

                        App.Scanner.ScanForDevices(true);
						searchAttempts++;
						StateOfBLE = App.BLE_SEARCHING_FOR_NORVOLOR;
						


					break;

				




				case App.BLE_SEARCHING_FOR_NORVOLOR:

						{
							// The counter goes up once per tick, so the limit of 30 below is
							// measured in timer ticks. For example, the 31st searching tick brings
							// the counter to 31 and restarts the sync.
							ImpatienceCounter++;
                            
                            MessageUser = "Searching for NorvoLor " + ImpatienceCounter.ToString();


                            // On a match, the scan and the timer stop before ConnectToNorvoLor, so
                            // no further tick runs this search step while the connection is set
                            // up.
                            if (CheckListForNorvoLor(CurrentReading) == true)
                            {
                               
                           
								StateOfBLE = App.BLE_DEVICE_FOUND;
                                   App.Scanner.StopScan();
								_BLETimer.Stop();
								ConnectToNorvoLor();
								
								
							}

							// This check does not depend on the one above and runs even on the
							// tick that found the device. searchTimeout records the timeout, and
							// the timer stops before SyncNorvoLor starts over.
							if (ImpatienceCounter > 30)
							{
								searchTimeout = true;
								_BLETimer.Stop();

								MessageUser = "Starting search again";

								SyncNorvoLor();
							}
						}

					break;

				default:

					// States not listed here are only reported, and only when verbose output is
					// on.
					if (verboseBLE == true) 						PasteMessageToTop("UNKNOWN_STATE: " + StateOfBLE.ToString() + "\n");				
					break;	
				}			
			}//if (BLESequence == SEQ_SEARCH_FOR_NORVOLOR)// while synchronizing the NorvoLor Data



			//time_to_connect_to_norvolor

			if (BLESequence == SEQ_CONNECT_TO_NORVOLOR)// Connect to NorvoLor
			{
				// Connect flow: IDLE sends the connect, CONNECTING counts ticks, CONNECTED hands
				// off to ReadDataFromNorvoLor, and DISCONNECTED retries in place.
				switch(StateOfBLE)
				{
				
				case App.BLE_IDLE:

                        // Both counters are reset here, so a fresh connect gets the full 30-tick
                        // wait and all five in-place retries from the DISCONNECTED case.
                        App.Scanner.connectNorvoLorDevice(localDevice, true);
					connectionAttempts++;
						androidConnectionAttempts = 0;
						ImpatienceCounter = 0;
					StateOfBLE = App.BLE_NORVOLOR_CONNECTING;
					break;




				case App.BLE_NORVOLOR_CONNECTING:

						ImpatienceCounter++;

					if (verboseBLE == true) 
						PasteMessageToTop(ImpatienceCounter.ToString());

					// This guard runs the block once per entry to the state. Later ticks skip it
					// until StateOfBLE changes again.
					if (PriorStateOf_BLE != StateOfBLE)
						{
						if (consoleOutput == true) 									System.Console.Write("\nBLE_NORVOLOR_CONNECTING\n");

							PriorStateOf_BLE = StateOfBLE;

						if (verboseBLE == true) 		PasteMessageToTop("\nBLE_NORVOLOR_CONNECTING\n");
						}

					// In verbose mode only a progress dot is added. Otherwise the status line
					// shows the tick count and the signal value.
					if (verboseBLE == true) 		PasteMessageToTop(".");
							else
					{
							string signalQuality = "100";
							// Values of 100 or more show as "100", and lower values are shown as
							// they are. For example, an RSSIValue of -70 gives "Signal: -70%".
							if (CurrentReading.RSSIValue<100)  signalQuality=CurrentReading.RSSIValue.ToString();

							MessageUser = "Trying to connect " + ImpatienceCounter.ToString() + " Signal: " + signalQuality + "%\n";
								
								if (consoleOutput == true) 									System.Console.Write("." + ImpatienceCounter.ToString());
							}
					
					// After more than 30 ticks in CONNECTING, the counter is reset and the whole
					// sync restarts through SyncNorvoLor. The timer stops first, so this case does
					// not fire again in the meantime.
					if (ImpatienceCounter > 30)
					{
						connectionTimeout = true;
						ImpatienceCounter = 0;

							

							if (verboseBLE == true) 						PasteMessageToTop("\nLet's try again\n");

							_BLETimer.Stop();
							SyncNorvoLor();
					}
							
							 
					break;


        			




				// The body runs once per entry. It clears the in-place retry count so a later drop
				// gets five fresh retries, stops the timer and starts the read through
				// ReadDataFromNorvoLor.
				case App.BLE_NORVOLOR_CONNECTED:
				
						if (PriorStateOf_BLE != StateOfBLE)
					{
							androidConnectionAttempts = 0;
							PriorStateOf_BLE = StateOfBLE;
                            if (consoleOutput == true)				                System.Console.Write("BLE_NORVOLOR_CONNECTED\n");

						if (verboseBLE == true) 						PasteMessageToTop("BLE_NORVOLOR_CONNECTED\n");
							else
							{
							MessageUser = "Connected, now retrieving data.";
							}

							_BLETimer.Stop();

							ReadDataFromNorvoLor();

					}
					
					break;



				case App.BLE_NORVOLOR_DISCONNECTED:

						// Up to five reconnects are tried in place before the sync starts over.
						if (androidConnectionAttempts < 5)
						{
							// Each retry moves the state back to CONNECTING without resetting
							// ImpatienceCounter. The ticks spent before the drop therefore still
							// count toward the 30-tick limit.
							androidConnectionAttempts++;
							PasteMessageToTop("Android try again " + androidConnectionAttempts.ToString() + "\n");

                                App.Scanner.connectNorvoLorDevice(localDevice, true);
							StateOfBLE = App.BLE_NORVOLOR_CONNECTING;

							
						}
						else
						{
			
					
					// Once the five retries are used up, this once-per-entry block stops the timer
					// and restarts the whole sync.
					if (PriorStateOf_BLE != StateOfBLE)
					{
						PriorStateOf_BLE = StateOfBLE;
						if (verboseBLE == true) 							PasteMessageToTop("BLE_NORVOLOR_DISCONNECTED\n");

						if (verboseBLE == true) 							PasteMessageToTop("TRY AGAIN\n");

						_BLETimer.Stop();
						SyncNorvoLor();

					}
						}//		if (androidConnectionAttempts<5)
					break;





				default:						
					if (verboseBLE == true) 		PasteMessageToTop("UNKNOWN_STATE: " + StateOfBLE.ToString() + "\n");				
					break;	
				}			
			}//if (BLESequence == SEQ_CONNECT_TO_NORVOLOR)// Connect to NorvoLor



			// Read flow: status, then calibration for some models, then the download window, then
			// wrap-up in HAS_LOG. GETTING_STATUS, GETTING_CAL and GETTING_LOG only log their entry
			// and wait for StateOfBLE to be moved on.
			if (BLESequence == SEQ_READ_NORVOLOR)// while synchronizing the NorvoLor Data
			{
				switch(StateOfBLE)
				{
				
				case App.BLE_NORVOLOR_READY_4_COMMAND:
					
						// This counts every tick spent in the state, not only the first one.
						readAttempts++;

						
						
						if (PriorStateOf_BLE != StateOfBLE)
				{
						PriorStateOf_BLE = StateOfBLE;
                        if (consoleOutput == true)				            System.Console.Write("BLE_NORVOLOR_READY_4_COMMAND\n");

						if (verboseBLE == true) 						PasteMessageToTop("BLE_NORVOLOR_READY_4_COMMAND\n");

						// GETTING_STATUS is set before readStatus goes out, so a reply that sets
						// HAS_STATUS is not overwritten by this line.
						StateOfBLE = App.BLE_NORVOLOR_GETTING_STATUS;

						if (verboseBLE == true) 						PasteMessageToTop("COMMAND readStatus\n\n");

						// A setting of 1 selects 8000 for the advertising rate, and every other
						// value selects 1600.
						if (Settings.AdvertisingRate == 1)
                            App.Scanner.setAdvertisingRate(8000);
						else
                            App.Scanner.setAdvertisingRate(1600);

                            App.Scanner.readStatus();
				}

					break;

				case App.BLE_NORVOLOR_GETTING_STATUS:
						
						if (PriorStateOf_BLE != StateOfBLE)
					{
							PriorStateOf_BLE = StateOfBLE;
                            if (consoleOutput == true)					            System.Console.Write("BLE_NORVOLOR_GETTING_STATUS\n");

						if (verboseBLE == true) PasteMessageToTop("BLE_NORVOLOR_GETTING_STATUS\n");
					}
						
					break;

				case App.BLE_NORVOLOR_HAS_STATUS:

						if (PriorStateOf_BLE != StateOfBLE)
						{
							PriorStateOf_BLE = StateOfBLE;
                            if (consoleOutput == true)					            System.Console.Write("BLE_NORVOLOR_HAS_STATUS\n");

							if (verboseBLE == true) PasteMessageToTop("BLE_NORVOLOR_HAS_STATUS\n");

							// DeviceModel needs at least two characters, or Substring throws. On a
							// two-character prefix, Contains("43") matches only "43" itself. Those
							// models fetch calibration; the rest jump to HAS_CAL, which the next
							// tick handles because a switch runs one case per call.
							if ((App.currentlyConnectedNorvoLor.DeviceModel.Substring(0, 2).Contains("43")))
							{
								StateOfBLE = App.BLE_NORVOLOR_GETTING_CAL;

								if (verboseBLE == true) PasteMessageToTop("COMMAND readCal\n\n");

                                App.Scanner.readCal();
								
							}
							else
								StateOfBLE = App.BLE_NORVOLOR_HAS_CAL;
						
						}
						break;

				case App.BLE_NORVOLOR_GETTING_CAL:

						if (PriorStateOf_BLE != StateOfBLE)
					{
							PriorStateOf_BLE = StateOfBLE;
                            if (consoleOutput == true)					            System.Console.Write("BLE_NORVOLOR_GETTING_CAL\n");

						if (verboseBLE == true) PasteMessageToTop("BLE_NORVOLOR_GETTING_CAL\n");
					}
						
					break;

				case App.BLE_NORVOLOR_HAS_CAL:
						
						if (PriorStateOf_BLE != StateOfBLE)
							{
							PriorStateOf_BLE = StateOfBLE;
                            if (consoleOutput == true)					            System.Console.Write("BLE_NORVOLOR_HAS_CAL\n");

						if (verboseBLE == true) PasteMessageToTop("BLE_NORVOLOR_HAS_CAL\n");

							// Setup Download time
						int start = 0;
							// The download window: start is the first sample index to request and
							// length is how many to request. xferLength starts as the full count
							// on the device (RefreshedElapsed) and feeds the progress text.
							int length = 0;
							xferLength = App.currentlyConnectedNorvoLor.RefreshedElapsed;

							// With no stored readings, the defaults stand: start 0, length 0 and
							// xferLength RefreshedElapsed.
							if (App.UUIDSpecificLogReadings.Count > 0)
							{
							// Sample is taken modulo 100000, so only its low five decimal digits
							// set the resume point. For example, Sample 100480 resumes after 480.
							int lastDataSample = App.UUIDSpecificLogReadings[App.UUIDSpecificLogReadings.Count - 1].Sample % 100000;
							// Both sides subtract a sample count times 3480 from a Unix time, and
							// the stored side gets 86400 seconds of slack. Example: now =
							// 1,000,000 with RefreshedElapsed 100 gives 652,000. A last reading
							// with Unix_Time 900,000 at Sample 50 gives 726,000, plus 86,400 =
							// 812,400, so the test fails and start becomes 51.
							int currentTimeInSamples = ConvertDateTime2Unix(DateTime.Now.ToUniversalTime()) - (App.currentlyConnectedNorvoLor.RefreshedElapsed * 3480);
							int timestampOfLastData = App.UUIDSpecificLogReadings[App.UUIDSpecificLogReadings.Count - 1].Unix_Time - (App.UUIDSpecificLogReadings[App.UUIDSpecificLogReadings.Count - 1].Sample * 3480);

							timestampOfLastData = timestampOfLastData + (24 * 60 * 60);  // Allow logging and reading from phone to be out of sync by 24 hours
							
							
								System.Console.WriteLine("RefreshedElapsed: " + App.currentlyConnectedNorvoLor.RefreshedElapsed.ToString());

								// A full read from sample 0 happens only when the logging period
								// is 3600 and the device timeline has moved past the stored one
								// plus the slack. Otherwise reading resumes just after the last
								// stored sample.
								if ((currentTimeInSamples > timestampOfLastData) && (App.currentlyConnectedNorvoLor.LoggingPeriod == 3600))
									start = 0;
								else
									start = lastDataSample  + 1;

								// Example: RefreshedElapsed 500 and a last stored sample of 480
								// give start 481 and length 19.
								length = App.currentlyConnectedNorvoLor.RefreshedElapsed - start;
								xferLength = length;
								// A negative length means the stored data claims more samples than
								// the device holds. A shortfall beyond 24 (last stored 600 against
								// 500 gives -101) requests start 0, length 0 and shows the full
								// count. A shortfall up to 24 (for example -11) is treated as no
								// new data.
								if (length < 0)
								{
									if (length < -24)
									{
										start = 0;
										length = 0;
										xferLength = App.currentlyConnectedNorvoLor.RefreshedElapsed;
									}
									else
									{
										// Nothing is downloaded: the state jumps straight to
										// HAS_LOG and the sampling duration is sent again, using
										// the requested period when a change is pending.
										PasteMessageToTop("No new data\n");
										StateOfBLE = App.BLE_NORVOLOR_HAS_LOG;
										if (App.RequestChangeOfLogPeriod == true)
										{
											App.Scanner.setSamplingDuration(App.desiredSettings.SamplePeriod);
											App.currentlyConnectedNorvoLor.LoggingPeriod = App.desiredSettings.SamplePeriod;
										}
										else
											App.Scanner.setSamplingDuration(App.currentlyConnectedNorvoLor.LoggingPeriod);
										// This break leaves the switch, which skips the
										// GETTING_LOG transition and readData below.
										break;
									}
								}
							}


						StateOfBLE = App.BLE_NORVOLOR_GETTING_LOG;

						newDataStart = start;

						if (verboseBLE == true) 
							PasteMessageToTop("Retrieving data 0% complete of " + xferLength.ToString() + " samples\n");
						else
							if (xferLength>0)
							MessageUser = "Retrieving data 0% complete of " + xferLength.ToString() + " samples";
							else
							MessageUser = "Retrieving data";


						// NorvoLorLog is emptied before readData is sent, so samples from an
						// earlier transfer are gone before new ones can arrive.
						NorvoLorLog.Clear();

							// The model prefix picks the last readData argument: 47 for "47" and
							// "56", and 49 for "49", "52", "57" and "58". Other models use 1 when
							// the firmware is 2 or later or CurrentReading.Model contains "49",
							// and 0 otherwise. The single | evaluates both sides.
							if (App.currentlyConnectedNorvoLor.DeviceModel.Substring(0, 2).Contains("47") | App.currentlyConnectedNorvoLor.DeviceModel.Substring(0, 2).Contains("56"))
							{
								App.Scanner.readData(start, length, 47);

								if (consoleOutput == true)								    System.Console.Write("\nCOMMAND readData-32bit(" + start.ToString() + ", " + length.ToString() + " ,47)\n\n");

							if (verboseBLE == true) 							PasteMessageToTop("\nCOMMAND readData-32bit(" + start.ToString() + ", " + length.ToString() + " ,47)\n\n");

							


							}
							else if 	((App.currentlyConnectedNorvoLor.DeviceModel.Substring(0, 2).Contains("49")) ||  (App.currentlyConnectedNorvoLor.DeviceModel.Substring(0, 2).Contains("52")) 
							       | 	(App.currentlyConnectedNorvoLor.DeviceModel.Substring(0, 2).Contains("57"))	||  (App.currentlyConnectedNorvoLor.DeviceModel.Substring(0, 2).Contains("58")))
							{
							App.Scanner.readData(start, length, 49);

								if (consoleOutput == true)							    System.Console.Write("\nCOMMAND readData-32bit(" + start.ToString() + ", " + length.ToString() + " ,49)\n\n");

							if (verboseBLE == true) 							PasteMessageToTop("\nCOMMAND readData-32bit(" + start.ToString() + ", " + length.ToString() + " ,49)\n\n");
							



							}
							else
						if (App.currentlyConnectedNorvoLor.FirmwareVersion>=2 | CurrentReading.Model.Contains("49"))
						{
								// On the argument-1 path, start is capped at 8100 and the excess
								// is added to length, so the requested range still ends at the
								// same index. For example, start 8200 with length 30 becomes start
								// 8100 with length 130.
								if (start>(8100))
								{
									System.Console.WriteLine("Before adjustment Start: " + start.ToString() + " Len:" + length.ToString());

									int extra = (start-8100);

									start = 8100;
									length = length + extra;
									System.Console.WriteLine("After adjustment  Start: " + start.ToString() + " Len:" + length.ToString());
								}


								App.Scanner.readData(start, length, 1);

								if (consoleOutput == true)							    System.Console.Write("\nCOMMAND readData(" + start.ToString() + ", " + length.ToString() + " ,1)\n\n");
						
							if (verboseBLE == true) 							PasteMessageToTop("\nCOMMAND readData(" + start.ToString() + ", " + length.ToString() + " ,1)\n\n");
							



							}
							else
							{

							App.Scanner.readData(start, length, 0);

								if (consoleOutput == true)							    System.Console.Write("\nCOMMAND readData(" + start.ToString() + ", " + length.ToString() + " ,0)\n\n");

							if (verboseBLE == true) 							PasteMessageToTop("\nCOMMAND readData(" + start.ToString() + ", " + length.ToString() + " ,0)\n\n");
							


							}

					}
						
					break;

				case App.BLE_NORVOLOR_GETTING_LOG:

						if (PriorStateOf_BLE != StateOfBLE)
					{
							PriorStateOf_BLE = StateOfBLE;
                            if (consoleOutput == true)					            System.Console.Write("BLE_NORVOLOR_GETTING_LOG\n");

						if (verboseBLE == true) PasteMessageToTop("\nBLE_NORVOLOR_GETTING_LOG\n");
					}
						
						
					break;

				case App.BLE_NORVOLOR_HAS_LOG:
						
						if (PriorStateOf_BLE != StateOfBLE)
					{
							PriorStateOf_BLE = StateOfBLE;
                            if (consoleOutput == true)					            System.Console.Write("BLE_NORVOLOR_HAS_LOG\n");

						if (verboseBLE == true) 						PasteMessageToTop("BLE_NORVOLOR_HAS_LOG\n");
							else
							{
							MessageUser = "Transfer Complete!";
							}
					}

							// This part runs on every tick in HAS_LOG, but it sets BLESequence to
							// SEQ_IDLE straight away, so it runs once per sync.
							BLESequence = SEQ_IDLE;
							_BLETimer.Stop();
							SyncRequestsUnderway = 0;

							

								// With resetAfterSync, the erase is sent and the break skips the
								// sampling setup, the disconnect and the cloud sync below, leaving
								// StateOfBLE at HAS_LOG.
								if (resetAfterSync==true)
							{
								System.Console.WriteLine("Reset the norvolor memory");
                                    App.Scanner.OTAErase1();
									break;
							}

							// A desired period of 100000 is the shut-down request: the device is
							// turned off instead of being given a new sampling duration.
							if (App.desiredSettings.SamplePeriod == 100000)
							{
								MessageUser = "NorvoLor Shut Down";
                                    App.Scanner.turnOffT2();
							}
							else
							{
 
								if (App.RequestChangeOfLogPeriod == true)
								{
									App.currentlyConnectedNorvoLor.LoggingPeriod = App.desiredSettings.SamplePeriod;
								}

								//Can't be lower than 5 minutes
								if (App.currentlyConnectedNorvoLor.LoggingPeriod < 300) App.currentlyConnectedNorvoLor.LoggingPeriod = 3600;
                                    // The floor above replaces a period such as 60 with 3600
                                    // rather than 300. The resulting period is then sent to the
                                    // device and echoed in the log.
                                    App.Scanner.setSamplingDuration(App.currentlyConnectedNorvoLor.LoggingPeriod);

								if (App.currentlyConnectedNorvoLor.LoggingPeriod == 3600)                                PasteMessageToTop("Sample time set to 1 hour\n");
								else if (App.currentlyConnectedNorvoLor.LoggingPeriod == 900)                            PasteMessageToTop("Sample time set to 15 minutes\n");
								else if (App.currentlyConnectedNorvoLor.LoggingPeriod == 300)                            PasteMessageToTop("Sample time set to 5 minutes\n");
								else
									PasteMessageToTop("Sample time set to " + App.currentlyConnectedNorvoLor.LoggingPeriod.ToString() + " seconds\n");

								System.Console.WriteLine("App.currentlyConnectedNorvoLor.LoggingPeriod = " + App.currentlyConnectedNorvoLor.LoggingPeriod.ToString());
							}
                                // The disconnect runs on both the shut-down path and the normal
                                // path. StateOfBLE then becomes DISCONNECTED, and with BLESequence
                                // idle the next tick does nothing.
                                App.Scanner.disconnectNorvoLorDevice();



							StateOfBLE = App.BLE_NORVOLOR_DISCONNECTED;
							BLESequence = SEQ_IDLE;
							_BLETimer.Stop();
							

									// The cloud sync is posted to the main thread because this
									// handler runs on the timer's thread. It is skipped only when
									// Settings.Cloud is exactly "Never".
									if (Settings.Cloud != "Never")
									Xamarin.Forms.Device.BeginInvokeOnMainThread(SyncWithBIO);

						break;

				// A drop during the read ends the sync with no retry: the sequence goes idle, the
				// request count is cleared and the timer stops. The braces around the message form
				// a plain block, so it always runs.
				case App.BLE_NORVOLOR_DISCONNECTED:


								PasteMessageToTop("The NorvoLor disconnected.\n");
								BLESequence = SEQ_IDLE;
								
							{
									MessageUser = "The NorvoLor disconnected before finishing sync.\n";

									SyncRequestsUnderway = 0;
							}

								_BLETimer.Stop();
						break;

				default:						
					if (PriorStateOf_BLE != StateOfBLE)
					{
						PriorStateOf_BLE = StateOfBLE;
							if (verboseBLE == true) 						PasteMessageToTop("UNKNOWN_STATE: " + StateOfBLE.ToString() + "\n");				
					}
					break;	
					}
					
					
			}//if (BLESequence == SEQ_READ_NORVOLOR)// while synchronizing the NorvoLor Data


			// Real-time search: while searching, each tick sets RealTimeRetry and calls RealTime
			// again. Any other state is only reported, in verbose mode.
			if (BLESequence == SEQ_SEARCH_FOR_NORVOLOR_REAL_TIME)// Real Time
			{              

                if (StateOfBLE==App.BLE_SEARCHING_FOR_NORVOLOR)
                {
                    ImpatienceCounter++;
                    if (PriorStateOf_BLE != StateOfBLE)
                    {
                        PriorStateOf_BLE = StateOfBLE;
                        if (verboseBLE == true)                         PasteMessageToTop("Searching\n");
                        else
						{
						MessageUser = "Searching for NorvoLor";
						}
					}

					RealTimeRetry = true;
					RealTime();
                }


			   else if (verboseBLE == true)						PasteMessageToTop("UNKNOWN_STATE: " + StateOfBLE.ToString() + "\n");		
			} // if (BLESequence == SEQ_SEARCH_FOR_NORVOLOR_REAL_TIME)// Real Time






			// The real-time flow follows the read flow up to calibration. It then sets the device
			// to a sampling duration of 5 and waits in REAL_TIME_CONNECTED until a freeze restores
			// the logging period.
			if (BLESequence == SEQ_REAL_TIME)// Real Time Connection Sequence
			{

				switch(StateOfBLE)
				{

				// IDLE and DEVICE_FOUND only log their entry. Nothing in this flow moves out of
				// them.
				case App.BLE_IDLE:
						
						if (PriorStateOf_BLE != StateOfBLE)
					{
							PriorStateOf_BLE = StateOfBLE;
                            if (consoleOutput == true)					            System.Console.Write("BLE_IDLE\n");

						if (verboseBLE == true) PasteMessageToTop("BLE_IDLE\n");
					}
						
					break;

				case App.BLE_DEVICE_FOUND:
						
						if (PriorStateOf_BLE != StateOfBLE)
					{
							if (consoleOutput == true)					            System.Console.Write("BLE_DEVICE_FOUND\n");

							PriorStateOf_BLE = StateOfBLE;
						
						if (verboseBLE == true) PasteMessageToTop("BLE_DEVICE_FOUND\n");
					}
						break;

				case App.BLE_NORVOLOR_CONNECTING:
					
						// Unlike the sync flow, the entry block resets the counter after this
						// increment, so the first tick shows 0. The retry fires 46 ticks later,
						// once the counter passes 45.
						ImpatienceCounter++;

					if (verboseBLE == true) 
						PasteMessageToTop(ImpatienceCounter.ToString());

						if (PriorStateOf_BLE != StateOfBLE)
						{
                        
							if (consoleOutput == true)								System.Console.Write("\nBLE_NORVOLOR_CONNECTING\n");
							
								PriorStateOf_BLE = StateOfBLE;
						
							ImpatienceCounter = 0;

							if (verboseBLE == true) 								PasteMessageToTop("\nBLE_NORVOLOR_CONNECTING\n");

						}

					if (verboseBLE == true) 				PasteMessageToTop(".");
						else // Quiet and invisible mode
							{
							MessageUser = "Trying to connect " + ImpatienceCounter.ToString()+ "\n";
							
							if (consoleOutput == true)								System.Console.Write("." + ImpatienceCounter.ToString());
							
							}
						
						// On timeout, RealTime restarts the attempt. The timer is not stopped
						// here.
						if (ImpatienceCounter > 45)	// Certain smartpho connect faster than others		
						{
							ImpatienceCounter = 0;

							
							if (verboseBLE == true) PasteMessageToTop("\nLet's try again\n");
								
							
									RealTimeRetry = true;
									RealTime();

									

						}			
					break;




				// On entry the state moves straight to READY_4_COMMAND, which the next tick
				// handles.
				case App.BLE_NORVOLOR_CONNECTED:
				
						if (PriorStateOf_BLE != StateOfBLE)
					{
							PriorStateOf_BLE = StateOfBLE;
							if (consoleOutput == true)					            System.Console.Write("BLE_NORVOLOR_CONNECTED\n");

						if (verboseBLE == true) 						PasteMessageToTop("BLE_NORVOLOR_CONNECTED\n");
						else
							{
							MessageUser = "Connected, starting real time display." ;
							}

							StateOfBLE = App.BLE_NORVOLOR_READY_4_COMMAND;
					}
						break;

				case App.BLE_NORVOLOR_READY_4_COMMAND:
						
						if (PriorStateOf_BLE != StateOfBLE)
					{
							PriorStateOf_BLE = StateOfBLE;
							if (consoleOutput == true)					            System.Console.Write("BLE_NORVOLOR_READY_4_COMMAND\n");

						if (verboseBLE == true) 						PasteMessageToTop("BLE_NORVOLOR_READY_4_COMMAND\n");


							// As in the read flow, GETTING_STATUS is set before readStatus goes
							// out.
							StateOfBLE = App.BLE_NORVOLOR_GETTING_STATUS;

						if (verboseBLE == true) 						PasteMessageToTop("COMMAND readStatus\n\n");

                        App.Scanner.readStatus();
					}
						break;

				case App.BLE_NORVOLOR_GETTING_STATUS:
						
						if (PriorStateOf_BLE != StateOfBLE)
					{
							PriorStateOf_BLE = StateOfBLE;
							if (consoleOutput == true)					            System.Console.Write("BLE_NORVOLOR_GETTING_STATUS\n");

						if (verboseBLE == true) PasteMessageToTop("BLE_NORVOLOR_GETTING_STATUS\n");
					}
						break;

				case App.BLE_NORVOLOR_HAS_STATUS:
						
						if (PriorStateOf_BLE != StateOfBLE)
						{
							PriorStateOf_BLE = StateOfBLE;
							// The logging period in use before real time is saved once here. It is
							// restored at freeze unless a new period was requested.
							LoggingPeriodBeforeRealTime = App.currentlyConnectedNorvoLor.LoggingPeriod;
							if (consoleOutput == true)					            System.Console.Write("BLE_NORVOLOR_HAS_STATUS\n");

							if (verboseBLE == true) PasteMessageToTop("BLE_NORVOLOR_HAS_STATUS\n");

							if ((App.currentlyConnectedNorvoLor.DeviceModel.Substring(0, 2).Contains("43")))
							{
								StateOfBLE = App.BLE_NORVOLOR_GETTING_CAL;

								if (verboseBLE == true) PasteMessageToTop("COMMAND readCal\n\n");

                                App.Scanner.readCal();
								
							}
							else
								StateOfBLE = App.BLE_NORVOLOR_HAS_CAL;
						
						}
						break;

				case App.BLE_NORVOLOR_GETTING_CAL:

						if (PriorStateOf_BLE != StateOfBLE)
					{
							PriorStateOf_BLE = StateOfBLE;
							if (consoleOutput == true)					            System.Console.Write("BLE_NORVOLOR_GETTING_CAL\n");

						if (verboseBLE == true) PasteMessageToTop("BLE_NORVOLOR_GETTING_CAL\n");
					}
						break;

				case App.BLE_NORVOLOR_HAS_CAL:
						
						if (PriorStateOf_BLE != StateOfBLE)
					{
							PriorStateOf_BLE = StateOfBLE;
							if (consoleOutput == true)					            System.Console.Write("BLE_NORVOLOR_HAS_CAL\n");

						if (verboseBLE == true) PasteMessageToTop("BLE_NORVOLOR_HAS_CAL\n");



						// Only devices with firmware 2 or later, or a model containing "49" or
						// "52", enter real time. Others stay in HAS_CAL with just a log note,
						// because the entry block does not run again.
						if (App.currentlyConnectedNorvoLor.FirmwareVersion>=2 | CurrentReading.Model.Contains("49")| CurrentReading.Model.Contains("52"))
						{
							StateOfBLE = App.BLE_REAL_TIME_CONNECTED;

								App.Scanner.setSamplingDuration(5);

							
							if (consoleOutput == true)								System.Console.Write("\nReady for Real Time\n\n");

							if (verboseBLE == true) PasteMessageToTop("\nReady for Real Time\n\n");
							
						}
						else
						{
							if (consoleOutput == true)								System.Console.Write("\nNo go with version 1 device\n");

							if (verboseBLE == true) PasteMessageToTop("\nNo go with version 1 device\n");
						

						}
									
					}
						break;

					case App.BLE_REAL_TIME_CONNECTED:

						if (PriorStateOf_BLE != StateOfBLE)
						{
							PriorStateOf_BLE = StateOfBLE;
							if (consoleOutput == true)					            System.Console.Write("BLE_REAL_TIME_CONNECTED\n");

							if (verboseBLE == true) PasteMessageToTop("BLE_REAL_TIME_CONNECTED\n");
						}
						break;

					case App.BLE_REAL_TIME_FREEZE:
 
						// The freeze body after this entry block runs once, because it sets
						// BLESequence to SEQ_IDLE. The timer is not stopped here.
						if (PriorStateOf_BLE != StateOfBLE)
					{
							PriorStateOf_BLE = StateOfBLE;
							System.Console.Write("Stop Real Time\n");

							if (verboseBLE == true) 
								PasteMessageToTop("BLE_REAL_TIME_FREEZE\n");
							else
							{
							MessageUser = "Stoping Real Time";
							}
						}

							BLESequence = SEQ_IDLE;

							if (App.RequestChangeOfLogPeriod == true)
							{
								App.currentlyConnectedNorvoLor.LoggingPeriod = App.desiredSettings.SamplePeriod;
							}
							else
							{
								App.currentlyConnectedNorvoLor.LoggingPeriod = LoggingPeriodBeforeRealTime;
							}

							// A restored value of 5 is the real-time duration itself, so it falls
							// back to 3600 rather than leaving the device at that rate.
							if (App.currentlyConnectedNorvoLor.LoggingPeriod == 5)
							{
								App.currentlyConnectedNorvoLor.LoggingPeriod = 3600;
								System.Console.WriteLine("App.currentlyConnectedNorvoLor.LoggingPeriod = 3600 - ERROR reset");
							}

                            App.Scanner.setSamplingDuration(App.currentlyConnectedNorvoLor.LoggingPeriod);

							if (App.currentlyConnectedNorvoLor.LoggingPeriod == 3600)                                PasteMessageToTop("Sample time set to 1 hour\n");
							else if (App.currentlyConnectedNorvoLor.LoggingPeriod == 900)                            PasteMessageToTop("Sample time set to 15 minutes\n");
							else if (App.currentlyConnectedNorvoLor.LoggingPeriod == 300)                            PasteMessageToTop("Sample time set to 5 minutes\n");
							else
								PasteMessageToTop("Sample time set to " + App.currentlyConnectedNorvoLor.LoggingPeriod.ToString() + " seconds\n");
						
						break;

				// Once per entry, the real-time attempt restarts through RealTime.
				case App.BLE_NORVOLOR_DISCONNECTED:

						if (PriorStateOf_BLE != StateOfBLE)
					{
							PriorStateOf_BLE = StateOfBLE;
							if (verboseBLE == true) 						PasteMessageToTop("BLE_NORVOLOR_DISCONNECTED\n");

						if (verboseBLE == true) 						PasteMessageToTop("TRY AGAIN\n");

							RealTimeRetry = true;
						RealTime();
					}
						break;





				default:						

					if (PriorStateOf_BLE != StateOfBLE)
					{
						PriorStateOf_BLE = StateOfBLE;
						if (verboseBLE == true) 						PasteMessageToTop("UNKNOWN_STATE: " + StateOfBLE.ToString() + "\n");				
					}
					break;	
				}// Real Time Connection sequence


		}//if (BLESequence == SEQ_REAL_TIME)// Real Time Connection sequence

		}



		/// <summary>
		/// "1 hour" is the confirm button: choosing it sets LoggingPeriod to 3600, while choosing
		/// "5 min" leaves the period as it was.
		/// </summary>
		async void CheckSample5()
		{

			
			if(await UserDialogs.Instance.ConfirmAsync("Sample time will be set to 5 minutes. This will negatively affect battery life."
				,"Set Sample Time","1 hour","5 min"))
			{
				App.currentlyConnectedNorvoLor.LoggingPeriod = 3600;
			}
			

		}

		/// <summary>
		/// Same dialog for the 15-minute choice: "1 hour" sets LoggingPeriod to 3600, and "15 min"
		/// keeps it.
		/// </summary>
		async void CheckSample15()
		{

			
			if(await UserDialogs.Instance.ConfirmAsync("Sample time will be set to 15 minutes. This will negatively affect battery life."
			,"Set Sample Time","1 hour","15 min"))
			{
				
						App.currentlyConnectedNorvoLor.LoggingPeriod = 3600;
					}

		}



	}//end of class HiveDetailViewModel
}//eof namespace
