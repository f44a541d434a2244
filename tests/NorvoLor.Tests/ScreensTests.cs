/*
 * Drives the app's Forms pages, cells and view models against a new home folder and the data
 * service, answering dialogs from a queue. The constructor gives each test a new home, an emptied
 * main-thread queue and a Terminal.Ask that dequeues the next queued answer, or returns an empty
 * string once the queue is empty. Dispose puts Ask and HOME back. Most tests first store one
 * device with StoreSensor, trigger a UI action, then wait with MainThread.RunUntil, under a time
 * limit, for the expected flag or stored state.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using StandIns;
using Xamarin.Forms;
using Xamarin.Forms.Internals;
using Xunit;

namespace NorvoLor.Tests
{
    public class ScreensTests : IDisposable
    {
        /// <summary>
        /// Used both as the reading's Address and as the log row's UUID, so readings and log rows
        /// for the device can be looked up by it.
        /// </summary>
        const string Address = "1E:42:07";
        /// <summary>
        /// Saved because TestApp.NewHome overwrites HOME, and Dispose restores it.
        /// </summary>
        readonly string home = Environment.GetEnvironmentVariable("HOME");
        readonly Func<string, Task<string>> ask = Terminal.Ask;
        /// <summary>
        /// Replies are handed out in order, one per dialog, so a test enqueues an answer before the
        /// action that opens the dialog.
        /// </summary>
        readonly Queue<string> answers = new Queue<string>();
        readonly IDataService data;

        // Collects what Forms logs about bindings that find no property.
        class BindingLog : LogListener
        {
            public readonly List<string> Warnings = new List<string>();
            /// <summary>
            /// Only warnings in the "Binding" category are kept, and the first test fails if any
            /// were kept.
            /// </summary>
            public override void Warning(string category, string message)
            {
                if (category == "Binding")
                    Warnings.Add(message);
            }
        }

        public ScreensTests()
        {
            // Sets HOME to a new temporary folder and starts Forms; the data service is fetched
            // only after this.
            TestApp.NewHome();
            MainThread.Clear();
            Terminal.Ask = text => Task.FromResult(answers.Count > 0 ? answers.Dequeue() : "");
            App.DatabaseWasReplaced = true;
            data = DependencyService.Get<IDataService>();
        }

        public void Dispose()
        {
            Terminal.Ask = ask;
            Environment.SetEnvironmentVariable("HOME", home);
        }

        async Task StoreSensor()
        {
            // SamplePeriod 3600 seconds and WeightScaleFactor 2 are what later appear as "Sample
            // Rate: 1 hour" on the device settings page and as the value 2 on the diagnostics
            // slider.
            await data.SaveReading(new NorvoLorReading { Address = Address, Model = "41-2v10", FWVersion = 2.1, ReadDate = DateTime.UtcNow, SamplePeriod = 3600, WeightScaleFactor = 2 });
            await data.SaveMultipleLogReadings(new List<NorvoLorLogReading> { new NorvoLorLogReading { UUID = Address, Model = "41-2v10", RecordType = "Logged_Data", Unix_Time = 1714560000, TimeStamp = "05/01/24 10:00:00" } });
        }

        /// <summary>
        /// Yields the element itself, then recurses depth-first through each logical child, so a
        /// whole page tree can be filtered with OfType.
        /// </summary>
        static IEnumerable<Element> Views(Element element) =>
            new[] { element }.Concat(((IElementController)element).LogicalChildren.SelectMany(Views));

        [Fact]
        public async Task EveryPageOpensWithItsViewModelAndItsBindingsResolve()
        {
            await StoreSensor();
            App.SetScanner(new Droid.DroidTooth());
            App._incomingFile = new IncomingFile { Name = "log.csv", Content = "UUID,Model\n" + Address + ",41-2v10\n" };
            App.UUIDSpecificLogReadings.Clear();
            var reading = (await data.GetAllReadings()).First();
            var log = new BindingLog();
            Log.Listeners.Add(log);
            try
            {
                var graph = new GraphPage(reading);
                // Waits up to 30 seconds until GraphPage has loaded the one log row stored for
                // this reading.
                Assert.True(MainThread.RunUntil(() => App.UUIDSpecificLogReadings.Count == 1, TimeSpan.FromSeconds(30)));
                // Order matters: index 3 is DeviceSettingsPage and index 5 is Diagnostics, as read
                // back below.
                var pages = new Page[] { graph, new SettingsPage(), new ImportCsvPage(), new DeviceSettingsPage(), new EditData(), new Diagnostics(), new TagPage(), new Views.WhackAMitePage() };
                foreach (var page in pages)
                {
                    // Every button on the page must have a command, and the page's type name is
                    // the failure message.
                    Assert.True(Views(page).OfType<Button>().All(b => b.Command != null), page.GetType().Name);
                    // Appearing and disappearing run each page's lifecycle handlers, so bindings
                    // made there are logged too.
                    page.SendAppearing();
                    page.SendDisappearing();
                }
                Assert.Empty(log.Warnings);
                Assert.Contains(Views(pages[3]).OfType<Button>(), b => b.Text == "Sample Rate: 1 hour");
                Assert.Equal(2, Views(pages[5]).OfType<Slider>().First().Value);
                // The graph's plot view must show the very object held as the view model's
                // UpperPlot, not a copy.
                Assert.Same(((HiveDetailViewModel)graph.BindingContext).UpperPlot, Views(graph).OfType<OxyPlot.Xamarin.Forms.PlotView>().First().Model);
            }
            finally
            {
                Log.Listeners.Remove(log);
            }
        }

        [Fact]
        public void WhackAMiteMovesItsMitesOnTheUiThread()
        {
            var page = new Views.WhackAMitePage();
            var changedOn = new List<bool>();
            ((System.ComponentModel.INotifyPropertyChanged)page.BindingContext).PropertyChanged += (s, e) => { lock (changedOn) changedOn.Add(MainThread.IsMainThread); };
            page.SendAppearing();
            // The predicate never holds, so the main-thread queue is run for the full 2 seconds
            // while the page is showing.
            MainThread.RunUntil(() => false, TimeSpan.FromSeconds(2));
            page.SendDisappearing();
            lock (changedOn)
            {
                Assert.NotEmpty(changedOn);
                Assert.All(changedOn, Assert.True);
            }
        }

        [Fact]
        public async Task HiveListCellRenamesAndDeletesTheStoredDevice()
        {
            await StoreSensor();
            var cell = new HiveListCell();
            cell.SetBinding(HiveListCell.HeadingTextProperty, "DisplayName");
            cell.SetBinding(HiveListCell.HiveAddressProperty, "Address");
            var reading = (await data.GetAllReadings()).First();
            cell.BindingContext = reading;
            // The label showing the address is located, and its parent view is the one carrying
            // the tap gesture for renaming.
            var id = (View)Views(cell.View).OfType<Label>().Single(l => l.Text == Address).Parent;
            // The list refills while the dialog is open, and the cell loses its binding context.
            Terminal.Ask = text => { cell.BindingContext = null; return Task.FromResult(answers.Dequeue()); };

            // Cleared so the wait below ends only on the update caused by this rename.
            App.ListNeedsUpdating = false;
            answers.Enqueue("North hive");
            id.GestureRecognizers.OfType<TapGestureRecognizer>().Single().SendTapped(id);
            Assert.True(MainThread.RunUntil(() => App.ListNeedsUpdating, TimeSpan.FromSeconds(30)));
            // Every stored reading takes the new name even though the cell lost its binding
            // context mid-dialog.
            Assert.All(await data.GetAllReadings(), r => Assert.Equal("North hive", r.HiveName));

            // Rebound because the rename dialog set the context to null.
            cell.BindingContext = reading;
            App.ListNeedsUpdating = false;
            answers.Enqueue("Delete");
            ((IMenuItemController)cell.ContextActions.Single(a => a.Text == "Delete")).Activate();
            Assert.True(MainThread.RunUntil(() => App.ListNeedsUpdating, TimeSpan.FromSeconds(30)));
            Assert.Empty(await data.GetAllReadings());
            // Deleting removes the device's log rows as well as its readings.
            Assert.Empty(await data.GetAllLogReadingsUUID(Address));
        }

        [Fact]
        public async Task HidingAndShowingADeviceIsStoredAsItsNewestReading()
        {
            await StoreSensor();
            App.currentDeviceBeingReviewed = (await data.GetLatestReadings()).Single();
            // Runs once hiding and once showing, so both directions of the flag are checked
            // against a newer row each time.
            foreach (bool hide in new[] { true, false })
            {
                // The list saves a newer "Data Refresh" row for the device while its settings are open.
                await data.SaveReading(new NorvoLorReading { Address = Address, Model = "41-2v10", ReadDate = DateTime.Now, Note = "Data Refresh" });
                var settings = new DeviceSettingsViewModel();
                App.desiredSettings.HideDevice = hide;
                await settings.UpdateNorvoLorDevice(App.currentDeviceBeingReviewed);
                // The newest reading must carry the flag, so the update has to be saved after the
                // "Data Refresh" row rather than onto the older reviewed one.
                Assert.Equal(hide, (await data.GetLatestReadings()).Single().HideDevice);
            }
        }

        [Fact]
        public async Task ScaleCalibrationIsStoredAsTheDeviceNewestReading()
        {
            await StoreSensor();
            App.currentDeviceBeingReviewed = (await data.GetLatestReadings()).Single();
            // The list saves a newer "Data Refresh" row for the device while its diagnostics are open.
            await data.SaveReading(new NorvoLorReading { Address = Address, Model = "41-2v10", ReadDate = DateTime.Now, WeightScaleFactor = 2, Note = "Data Refresh" });
            var diagnostics = new DiagnosticsViewModel();
            diagnostics.WeightScaleFactor = 1.5;
            await diagnostics.UpdateCalibration(App.currentDeviceBeingReviewed);
            // The newest row must hold 1.5 and not the "Data Refresh" row's 2.
            Assert.Equal(1.5, (await data.GetLatestReadings()).Single().WeightScaleFactor);
        }

        [Fact]
        public async Task NoteSavedThroughTagPageJoinsTheDeviceLog()
        {
            await StoreSensor();
            App.currentDeviceBeingReviewed = new NorvoLorReading { Address = Address };
            // This date and time become the note's stamp "05/01/24 12:30:00", written month, day,
            // then two-digit year.
            App.defaultTagDateTime = new DateTime(2024, 5, 1, 12, 30, 0);
            App.MinTagDateTime = new DateTime(2024, 4, 1);
            var page = new TagPage();
            var editor = Views(page).OfType<Editor>().Single();
            editor.Text = "Queen seen";
            // Completing the editor commits its text before the page is shown and hidden.
            editor.SendCompleted();

            bool refreshed = false;
            // Subscribed before the page disappears so the RefreshPlot message cannot be missed;
            // the finally block unsubscribes, so later tests do not run this handler.
            MessagingCenter.Subscribe<TagPage, string>(this, "RefreshPlot", (p, s) => refreshed = true);
            try
            {
                page.SendAppearing();
                page.SendDisappearing();
                Assert.True(MainThread.RunUntil(() => refreshed, TimeSpan.FromSeconds(30)));
            }
            finally
            {
                MessagingCenter.Unsubscribe<TagPage, string>(this, "RefreshPlot");
            }
            var note = (await data.GetAllLogReadingsUUID(Address)).Single(r => r.RecordType == "Note");
            Assert.Equal("Queen seen", note.Notes);
            Assert.Equal("05/01/24 12:30:00", note.TimeStamp);
        }
    }
}
