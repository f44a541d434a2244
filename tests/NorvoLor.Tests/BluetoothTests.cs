/*
 * Each test launches the app into a shared temporary home and waits for the hive list to hear the
 * wanted sensors. It then opens a graph page on a row and drives its commands. Results are polled
 * on the main thread's pump: messages, dialog texts collected in asked, stored rows or plot
 * points. A test's answer function replies to the app's dialogs. Sensors a test adds are put into
 * the shared sensor list on the Bluetooth thread and removed again by Dispose, so later tests hear
 * only the sample ones.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using Android.Bluetooth;
using NorvoLor.Droid;
using OxyPlot.Series;
using StandIns;
using Xamarin.Forms;
using Xunit;

namespace NorvoLor.Tests
{
    /// <summary>
    /// The sample sensors of stubs/sensors.json (and a test's own) heard, synced and watched through
    /// the app's hive list and graph page, with DroidTooth over the simulated sensors. Syncs wait on
    /// the app's 3-second Bluetooth timer.
    /// </summary>
    public class BluetoothTests : IDisposable
    {
        /// <summary>
        /// Static, so every test of the class launches into the same folder.
        /// </summary>
        static readonly string home = Directory.CreateTempSubdirectory("norvolor-bluetooth").FullName;
        /// <summary>
        /// Every dialog text the app raised, filled through TestApp.Launch; a test clears it before
        /// waiting for a dialog of its own.
        /// </summary>
        readonly List<string> asked = new List<string>();
        /// <summary>
        /// Sensors this test added; Dispose removes exactly these from the shared list and leaves
        /// the sample sensors in place.
        /// </summary>
        readonly List<SimulatedSensor> added = new List<SimulatedSensor>();

        /// <summary>
        /// Removal runs on the radio thread, as the additions did; All is cast to List because
        /// RemoveAll needs the concrete list.
        /// </summary>
        public void Dispose() => OnRadio(() => ((List<SimulatedSensor>)SimulatedSensors.All).RemoveAll(added.Contains));

        /// <summary>Changes the sensors heard on the Bluetooth thread, where they advertise.</summary>
        static void OnRadio(Action change)
        {
            // Blocks the test thread until the posted change has run, so the sensor is in or out
            // of the list once OnRadio returns.
            var done = new ManualResetEventSlim();
            Radio.Post(() => { change(); done.Set(); });
            done.Wait();
        }

        /// <summary>A sensor of the test's own, heard beside the sample ones until the test ends.</summary>
        SimulatedSensor Added(string address, int model, string firmware, double[][] readings)
        {
            // Only temperature and humidity columns, so Column gives zeros for any weight column
            // of such a sensor.
            var sensor = new SimulatedSensor { Address = address, Model = model, Firmware = firmware, Rssi = -60, Battery = 80, Period = 3600, AdvertisingRate = 8000, Columns = new[] { "tempC", "humidity" }, Readings = readings };
            // Start is not public, so it is invoked by reflection with the current Unix time in
            // seconds, before the sensor joins the heard list.
            typeof(SimulatedSensor).GetMethod("Start", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(sensor, new object[] { DateTimeOffset.UtcNow.ToUnixTimeSeconds() });
            added.Add(sensor);
            // Recorded in added first, so Dispose removes it even if a later step of the test
            // throws.
            OnRadio(() => ((List<SimulatedSensor>)SimulatedSensors.All).Add(sensor));
            return sensor;
        }

        /// <summary>
        /// Celsius to Fahrenheit: 30 °C gives 30 * 9 / 5 + 32 = 86, the 86° expected for the added
        /// sensors.
        /// </summary>
        static double Fahrenheit(double c) => c * 9 / 5 + 32;

        static double[] Column(SimulatedSensor sensor, string name)
        {
            int i = Array.IndexOf(sensor.Columns, name);
            // A missing column gives an index of -1, and every reading then maps to 0 instead of
            // throwing.
            return sensor.Readings.Select(r => i < 0 ? 0 : r[i]).ToArray();
        }

        /// <summary>
        /// The last eight characters: "D4:36:39:4A:42:02" gives "4A:42:02", the form compared with
        /// a row's Address and a device's UUID.
        /// </summary>
        static string Uuid(SimulatedSensor sensor) => sensor.Address.Substring(sensor.Address.Length - 8);

        /// <summary>Starts the app as Android does and shows the hive list; a dialog is cancelled (or answered by answer), a real-time note prompt answered.</summary>
        HiveList Launch(Func<string, string> answer = null)
        {
            // Emptied so a device heard in an earlier test cannot satisfy Heard before this launch
            // has scanned.
            App.MostRecentBroodToothDevices.Clear();
            // By default a "log note" prompt gets "hive check" and every other dialog an empty
            // answer.
            var list = TestApp.Launch(home, asked, answer ?? (text => text.Contains("log note") ? "hive check" : ""));
            Settings.Cloud = "Never";
            return list;
        }

        /// <summary>
        /// Waits until the hive list has heard the sensors (their rows turn green), then leaves it for
        /// a graph page, as a tap on a row does (the list stops scanning); returns each sensor's row.
        /// </summary>
        static NorvoLorReading[] Heard(HiveList list, params SimulatedSensor[] sensors)
        {
            var model = (HiveListViewModel)list.BindingContext;
            // A row counts only when its address matches, its hive name colour is 208020, and the
            // app's device list also holds that address.
            NorvoLorReading Row(SimulatedSensor s) => model.Readings.FirstOrDefault(r => r.Address == Uuid(s) && r.HiveNameColor == Color.FromHex("208020")
                && App.MostRecentBroodToothDevices.Any(d => d.UUID == r.Address));
            Assert.True(MainThread.RunUntil(() => sensors.All(s => Row(s) != null), TimeSpan.FromSeconds(30)));
            // Rows come back in the order of the sensors passed, which lets the sync test pair
            // rows[n] with SimulatedSensors.All[n].
            var rows = sensors.Select(Row).ToArray();
            list.SendDisappearing();
            return rows;
        }

        static HiveDetailViewModel Graph(NorvoLorReading row, out GraphPage page)
        {
            page = new GraphPage(row);
            page.SendAppearing();
            return (HiveDetailViewModel)page.BindingContext;
        }

        [Fact]
        public void DiscoveryListsTheSampleSensorsWithTheirConditions()
        {
            var list = Launch();
            string Expected(SimulatedSensor s)
            {
                var r = s.Readings.Length - 1;
                // Rounded to one decimal, then to a whole degree: 34.5 °C gives 94.1 °F, shown as
                // 94.
                int temperature = (int)Math.Round(Math.Round(Fahrenheit(Column(s, "tempC")[r]), 1), 0);
                // Model 43 doubles the sum of left and right; other models add four weight
                // columns, absent ones counting as zero.
                double weight = s.Model == 43 ? 2 * (Column(s, "left")[r] + Column(s, "right")[r])
                    : Column(s, "left")[r] + Column(s, "right")[r] + Column(s, "left2")[r] + Column(s, "right2")[r];
                // Model 42 shows humidity instead of weight, two spaces after the degree sign: 94
                // and 63 give "94°  63%RH".
                return s.Model == 42 ? $"{temperature}°  {Column(s, "humidity")[r]}%RH" : $"{temperature}°  {weight:0.0}lb";
            }

            var rows = Heard(list, SimulatedSensors.All.ToArray());
            Assert.Equal(SimulatedSensors.All.Select(Expected), rows.Select(r => r.CurrentConditions));
            // Also pins one sample sensor's row to a literal, which the computed expectation above
            // must match as well.
            Assert.Contains(rows, r => r.Address == "1E:42:07" && r.CurrentConditions == "94°  63%RH");
        }

        [Fact]
        public void SyncStoresAndPlotsEachSensorsLog()
        {
            var rows = Heard(Launch(), SimulatedSensors.All.ToArray());
            var data = DependencyService.Get<IDataService>();
            for (int n = 0; n < rows.Length; n++)
            {
                var sensor = SimulatedSensors.All[n];
                var viewModel = Graph(rows[n], out var page);
                // Execute returns before the transfer ends, so stored rows are polled below.
                viewModel.syncNorvoLorCommand.Execute(null);
                // Only Logged_Data records count, ordered by Sample to line up with the sensor's
                // readings.
                List<NorvoLorLogReading> Stored() => data.GetAllLogReadingsUUID(Uuid(sensor)).Result
                    .Where(r => r.RecordType == "Logged_Data").OrderBy(r => r.Sample).ToList();
                // Waits up to 45 s for one stored row per simulated reading.
                Assert.True(MainThread.RunUntil(() => Stored().Count == sensor.Readings.Length, TimeSpan.FromSeconds(45)));
                page.SendDisappearing();

                double[] temperatures = Column(sensor, "tempC").Select(Fahrenheit).ToArray();
                // The lower plot is humidity for model 42 and otherwise the weight sum, doubled
                // for model 43.
                double[] lower = sensor.Model == 42 ? Column(sensor, "humidity")
                    : Enumerable.Range(0, sensor.Readings.Length).Select(i => (sensor.Model == 43 ? 2 : 1)
                        * (Column(sensor, "left")[i] + Column(sensor, "right")[i] + Column(sensor, "left2")[i] + Column(sensor, "right2")[i])).ToArray();
                // Tolerances absorb rounding: 0.01 for temperatures, 0.001 for the lower series.
                Assert.Equal(temperatures, Stored().Select(r => r.Temperature), (a, b) => Math.Abs(a - b) < 0.01);
                Assert.Equal(temperatures, ((LineSeries)viewModel.UpperPlot.Series[0]).Points.Select(p => p.Y), (a, b) => Math.Abs(a - b) < 0.01);
                Assert.Equal(lower, ((LineSeries)viewModel.LowerPlot.Series[0]).Points.Select(p => p.Y), (a, b) => Math.Abs(a - b) < 0.001);
            }
        }

        [Fact]
        public void RealTimeShowsALiveLine()
        {
            var sensor = SimulatedSensors.All.First(s => s.Model == 42);
            var viewModel = Graph(Heard(Launch(), sensor)[0], out var page);
            int r = sensor.Readings.Length - 1;
            // Each value is formatted with at least two digits, rounding to whole numbers: battery
            // 80, 30 °C and 55 give "B:80 T:86 H:55".
            string line = $"B:{sensor.Battery:00} T:{Fahrenheit(Column(sensor, "tempC")[r]):00} H:{Column(sensor, "humidity")[r]:00}";

            viewModel.RealTimeCommand.Execute(null);
            Assert.True(MainThread.RunUntil(() => viewModel.MessageUser.Contains("#:") && viewModel.MessageUser.Contains(line), TimeSpan.FromSeconds(40)));
            // A second tap stops real time; the wait then looks for the message beginning with
            // "Sample time set to".
            viewModel.RealTimeCommand.Execute(null);
            Assert.True(MainThread.RunUntil(() => viewModel.MessageUser.StartsWith("Sample time set to"), TimeSpan.FromSeconds(10)));
            page.SendDisappearing();
        }

        [Fact]
        public void SyncWithBluetoothOffShowsTheAlert()
        {
            var viewModel = Graph(Heard(Launch(), SimulatedSensors.All[0])[0], out var page);
            // Turned off only after the row is heard; the finally block turns it on again so later
            // tests can scan.
            BluetoothAdapter.DefaultAdapter.Disable();
            try
            {
                // Cleared so only a dialog raised by this sync can end the wait.
                asked.Clear();
                viewModel.syncNorvoLorCommand.Execute(null);
                Assert.True(MainThread.RunUntil(() => asked.Any(a => a.Contains("Bluetooth is OFF")), TimeSpan.FromSeconds(5)));
            }
            finally
            {
                BluetoothAdapter.DefaultAdapter.Enable();
                page.SendDisappearing();
            }
        }

        [Fact]
        public void Model41AndFirmwareBelow2ShowTheirNewestTemperatureOnTheListAndGraph()
        {
            // Two readings; the newest, 30.0 °C and 55 %RH, is 86 °F, the value both rows and
            // plots must show.
            double[][] readings = { new[] { 28.5, 50 }, new[] { 30.0, 55 } };
            // A model-41 sensor with firmware 2.60 and a model-42 sensor with firmware 1.90; only
            // the model-41 row shows temperature alone.
            var sensors = new[] { Added("D4:36:39:51:41:01", 41, "2.60", readings), Added("D4:36:39:4A:42:02", 42, "1.90", readings) };
            var rows = Heard(Launch(), sensors);
            Assert.Equal(new[] { "86°", "86°  55%RH" }, rows.Select(r => r.CurrentConditions));
            foreach (var row in rows)
            {
                var viewModel = Graph(row, out var page);
                viewModel.syncNorvoLorCommand.Execute(null);
                Assert.True(MainThread.RunUntil(() => viewModel.MessageUser.StartsWith("Sample time set to"), TimeSpan.FromSeconds(45)));
                page.SendDisappearing();
                // The last plotted point must be the newest reading.
                Assert.Equal(Fahrenheit(30.0), ((LineSeries)viewModel.UpperPlot.Series[0]).Points.Last().Y, 0.01);
                Assert.StartsWith("86°", App.currentDeviceBeingReviewed.CurrentConditions);
            }
        }

        [Fact]
        public void SyncAfterChoosingMoreInformationOnTheFirmwareMessageConnects()
        {
            var sensor = Added("D4:36:39:51:41:09", 41, "2.76", new[] { new[] { 28.5, 50.0 }, new[] { 30.0, 55.0 } });
            int shown = 0;
            // The && means shown counts only firmware messages, and only the first of them is
            // answered "More Information"; every other dialog gets an empty answer.
            var row = Heard(Launch(text => text.StartsWith("Firmware Update Message") && shown++ == 0 ? "More Information" : ""), sensor)[0];
            var viewModel = Graph(row, out var page);
            viewModel.syncNorvoLorCommand.Execute(null);
            Assert.True(MainThread.RunUntil(() => shown == 1, TimeSpan.FromSeconds(10)));

            // A second tap must connect and finish; the current message is reported if the wait
            // fails.
            viewModel.syncNorvoLorCommand.Execute(null);
            Assert.True(MainThread.RunUntil(() => viewModel.MessageUser.StartsWith("Sample time set to"), TimeSpan.FromSeconds(45)), viewModel.MessageUser);
            page.SendDisappearing();
        }

        /// <summary>A stored device whose address holds the sensor's, as a model-52 display address does.</summary>
        [Fact]
        public async Task SensorIsListedBesideAStoredAddressThatContainsIt()
        {
            // Its own home, so the stored device is not written into the class's shared home.
            string own = TestApp.NewHome();
            // Set before the data service is used, as in the other tests that switch homes.
            App.DatabaseWasReplaced = true;
            // The sample address "1E:42:07" appears inside the parentheses of this stored address.
            await DependencyService.Get<IDataService>().SaveReading(new NorvoLorReading { Address = "0A:0B:0C (1E:42:07)", Model = "52-2v05", ReadDate = DateTime.Now });
            App.MostRecentBroodToothDevices.Clear();
            var list = TestApp.Launch(own, asked, text => "");
            Settings.Cloud = "Never";
            Assert.True(MainThread.RunUntil(() => App.MostRecentNorvoLorReadings.Any(r => r.Address == "0A:0B:0C (1E:42:07)"), TimeSpan.FromSeconds(10)));
            // Cleared again so Heard needs the sample sensor freshly heard beside the stored
            // entry.
            App.MostRecentBroodToothDevices.Clear();
            Heard(list, SimulatedSensors.All[0]);
        }

        [Fact]
        public void SyncAfterClearingTheMemoryEndsAndKeepsTheGraph()
        {
            // 7000 readings with temperature cycling from 33.0 to 34.8 °C in 0.2 steps and
            // humidity fixed at 55.
            var sensor = Added("D4:36:39:4B:42:03", 42, "2.31", Enumerable.Range(0, 7000).Select(i => new[] { 33 + i % 10 * 0.2, 55 }).ToArray());
            var row = Heard(Launch(text => text.Contains("Clear device memory") ? "Clear" : ""), sensor)[0];
            var viewModel = Graph(row, out var page);
            List<(double, double)> points = null;
            for (int sync = 0; sync < 2; sync++)
            {
                // Cleared so a message left by the previous sync cannot end the wait.
                viewModel.MessageUser = "";
                viewModel.syncNorvoLorCommand.Execute(null);
                Assert.True(MainThread.RunUntil(() => viewModel.MessageUser.StartsWith("Transfer Complete!") || viewModel.MessageUser.StartsWith("No new data"), TimeSpan.FromSeconds(45)));
                var shown = ((LineSeries)viewModel.UpperPlot.Series[0]).Points.Select(p => (p.X, p.Y)).ToList();
                // On the first pass points is null, so the plot is compared with itself; the
                // second sync must leave exactly the same points.
                Assert.Equal(points ?? shown, shown);
                points = shown;
            }
            page.SendDisappearing();
        }

        [Fact]
        public void ResetAndroidBluetoothInSettingsTurnsItOffAndOnAndScansAgain()
        {
            var sensor = SimulatedSensors.All[0];
            // The "\n" after Bluetooth keeps prompts such as "Bluetooth is OFF" from being
            // answered with the reset choice.
            Heard(Launch(text => text.StartsWith("Bluetooth\n") ? "Reset Android Bluetooth" : text.StartsWith("Reset BLE") ? "Reset" : ""), sensor);
            // Cleared so the later wait needs a discovery after the reset.
            App.MostRecentBroodToothDevices.Clear();

            new SettingsViewModel().BluetoothConfigCommand.Execute(null);
            // The adapter must be off within 5 s, then on again within 15 s with the sensor heard
            // anew.
            Assert.True(MainThread.RunUntil(() => !BluetoothAdapter.DefaultAdapter.IsEnabled, TimeSpan.FromSeconds(5)));
            Assert.True(MainThread.RunUntil(() => BluetoothAdapter.DefaultAdapter.IsEnabled && App.MostRecentBroodToothDevices.Any(d => d.UUID == Uuid(sensor)), TimeSpan.FromSeconds(15)));
            // Scanning is stopped before the test ends.
            App.Scanner.StopScan();
        }
    }
}
