using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using Android.Bluetooth;
using OxyPlot;
using OxyPlot.Xamarin.Forms;
using StandIns;
using Xamarin.Forms;
using Xunit;

namespace NorvoLor.Tests
{
    /// <summary>
    /// The graph page's Sync and Real Time over the simulated sensors, where a sync ends, fails to
    /// connect or is not heard; the timer steps every 3 seconds.
    /// </summary>
    public class GraphSyncTests : IDisposable
    {
        static readonly string home = Directory.CreateTempSubdirectory("norvolor-graph").FullName;
        readonly List<string> asked = new List<string>();
        readonly List<string> messages = new List<string>();
        readonly Func<string, Task<string>> ask = Terminal.Ask;
        GraphPage page;

        public void Dispose()
        {
            page?.SendDisappearing();
            BluetoothAdapter.DefaultAdapter.Enable();
            Terminal.Ask = ask;
        }

        bool Asked(string text) { lock (asked) return asked.Any(a => a.Contains(text)); }

        bool Shown(string text) { lock (messages) return messages.Any(m => m != null && m.Contains(text)); }

        /// <summary>
        /// The graph page of a device, opened from the hive list once the list has heard it (or, for
        /// an address no sensor has, at once); dialogs are answered by answer.
        /// </summary>
        HiveDetailViewModel Graph(string address, Func<string, string> answer)
        {
            App.MostRecentBroodToothDevices.Clear();
            App.DatabaseWasReplaced = true;
            var list = TestApp.Launch(home, asked, answer);
            Settings.Cloud = "Never";
            bool heard = address.StartsWith("1E");
            Assert.True(MainThread.RunUntil(() => !heard || App.MostRecentBroodToothDevices.Any(d => d.UUID == address), TimeSpan.FromSeconds(30)));
            list.SendDisappearing();
            page = new GraphPage(new NorvoLorReading { Address = address, Model = "42-2v31", FWVersion = 2.31 });
            page.SendAppearing();
            var viewModel = (HiveDetailViewModel)page.BindingContext;
            viewModel.PropertyChanged += (s, e) =>
            {
                if (e.PropertyName == nameof(HiveDetailViewModel.MessageUser))
                    lock (messages)
                        messages.Add(viewModel.MessageUser);
            };
            return viewModel;
        }

        [Fact]
        public void SyncRunsAgainAfterASyncThatEnded()
        {
            var viewModel = Graph("1E:42:07", text => "");
            bool linkDown = false;
            App.Scanner.BLEMessage += (s, e) => linkDown |= e.Contains("B42_Disconnected");
            viewModel.syncNorvoLorCommand.Execute(null);
            Assert.True(MainThread.RunUntil(() => Shown("Transfer Complete!"), TimeSpan.FromSeconds(45)));
            // The second tap comes once the first sync has let the sensor go.
            Assert.True(MainThread.RunUntil(() => viewModel.MessageUser.StartsWith("Sample time set to") && linkDown, TimeSpan.FromSeconds(10)));
            messages.Clear();

            viewModel.syncNorvoLorCommand.Execute(null);
            Assert.True(MainThread.RunUntil(() => Shown("Transfer Complete!"), TimeSpan.FromSeconds(45)), string.Join("\n", messages));
        }

        [Fact]
        public void ConnectionThatKeepsFailingRestartsTheSyncAfterFiveTries()
        {
            var viewModel = Graph("1E:42:07", text => "");
            viewModel.syncNorvoLorCommand.Execute(null);
            BluetoothAdapter.DefaultAdapter.Disable();

            Assert.True(MainThread.RunUntil(() => Shown("Restarting search process"), TimeSpan.FromSeconds(40)), string.Join("\n", messages));
            Assert.True(MainThread.RunUntil(() => Asked("Bluetooth is OFF"), TimeSpan.FromSeconds(5)));
        }

        [Fact]
        public void SearchThatTimesOutTellsTheUserItStartsAgain()
        {
            // Not heard: the app asks whether to search or use the cloud; the answer is Search.
            var viewModel = Graph("9F:00:01", text => text.Contains(AppResources.AppResources.SYNC_SEARCH_TITLE) ? AppResources.AppResources.SYNC_SEARCH_CONFIRM : "");
            viewModel.syncNorvoLorCommand.Execute(null);
            Assert.True(MainThread.RunUntil(() => Shown("Searching for NorvoLor 1"), TimeSpan.FromSeconds(10)));

            // Thirty unanswered ticks of the search, without waiting 90 seconds for them.
            typeof(HiveDetailViewModel).GetField("ImpatienceCounter", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(viewModel, 30);
            Assert.True(MainThread.RunUntil(() => Shown("Starting search again"), TimeSpan.FromSeconds(10)), string.Join("\n", messages));
        }

        [Fact]
        public void RealTimeSearchAsksForTheNoteOnce()
        {
            var viewModel = Graph("9F:00:01", text => text.Contains("log note") ? "hive check" : "");
            viewModel.RealTimeCommand.Execute(null);
            Assert.True(MainThread.RunUntil(() => Shown("Searching for NorvoLor"), TimeSpan.FromSeconds(10)));

            MainThread.RunUntil(() => false, TimeSpan.FromSeconds(7));
            lock (asked)
                Assert.Single(asked, a => a.Contains("log note"));
        }

        [Fact]
        public void PlotsShowTheModelsTheViewModelSets()
        {
            var viewModel = Graph("9F:00:01", text => "");
            var plots = ((StackLayout)page.Content).Children.OfType<PlotView>().ToList();
            // The page's first load draws into the models it started with.
            MainThread.RunUntil(() => false, TimeSpan.FromSeconds(2));

            PlotModel upper = viewModel.UpperPlot, lower = viewModel.LowerPlot;
            try
            {
                viewModel.UpperPlot = new PlotModel { Title = "upper" };
                viewModel.LowerPlot = new PlotModel { Title = "lower" };
                MainThread.Pump();

                Assert.Same(viewModel.UpperPlot, plots[0].Model);
                Assert.Same(viewModel.LowerPlot, plots[1].Model);
            }
            finally
            {
                // The page stays subscribed to "RefreshPlot", which draws into the models' axes.
                viewModel.UpperPlot = upper;
                viewModel.LowerPlot = lower;
            }
        }
    }
}
