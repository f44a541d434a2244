using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reactive;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using OxyPlot.Series;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using StandIns;
using Xamarin.Forms;
using Xunit;

namespace NorvoLor.Tests
{
    /// <summary>
    /// The app against the local online service (stubs/OnlineService), started for each test on a
    /// free loopback port with its sample seed; NORVOLOR_API points the app at it (and, after the
    /// test, at a closed port). Each test is a new install: its own home and database.
    /// </summary>
    public class OnlineServiceTests : IDisposable
    {
        readonly string home = Directory.CreateTempSubdirectory("norvolor-online").FullName;
        readonly WebApplication server = OnlineService.Program.Start(Path.Combine(AppContext.BaseDirectory, "online-seed.json"), "http://127.0.0.1:0");
        readonly List<string> asked = new List<string>();
        GraphPage page;

        /// <summary>The graph page is left, so its timers and handlers stop before the next test.</summary>
        public void Dispose()
        {
            page?.SendDisappearing();
            server.StopAsync().GetAwaiter().GetResult();
            Environment.SetEnvironmentVariable("TZ", null);
            TimeZoneInfo.ClearCachedData();
        }

        bool Asked(string text) { lock (asked) return asked.Any(a => a.Contains(text)); }

        string Dialogs() { lock (asked) return string.Join("\n--\n", asked); }

        /// <summary>What the app asked, then the hive list's rows.</summary>
        string Shown(HiveListViewModel model) => Dialogs() + "\n-- rows: " + string.Join(", ", model.Readings.ToArray().Select(r => r.Address + " " + r.Model));

        /// <summary>Starts the app as Android does and shows the hive list; answer() answers its dialogs.</summary>
        HiveList Launch(string email, string password, Func<string, string> answer)
        {
            Environment.SetEnvironmentVariable("NORVOLOR_API", server.Urls.First() + "/api_v2/");
            // The shared data service opens this home's database, and no sensor has been heard yet.
            App.DatabaseWasReplaced = true;
            App.MostRecentBroodToothDevices.Clear();
            var list = TestApp.Launch(home, asked, answer);
            Settings.Cloud = "Ask";
            Settings.DefaultEmail = email;
            Settings.BioPassword = password;
            return list;
        }

        /// <summary>
        /// Waits until the hive list has heard the sample sensor over Bluetooth: its row turns green
        /// once the list scans and takes in new readings. Returns the list's model.
        /// </summary>
        HiveListViewModel Heard(HiveList list, string address = "1E:42:07")
        {
            var model = (HiveListViewModel)list.BindingContext;
            Assert.True(MainThread.RunUntil(() => model.Readings.ToArray().Any(r => r.Address == address && r.HiveNameColor == Color.FromHex("208020")), TimeSpan.FromSeconds(30)), Shown(model));
            return model;
        }

        /// <summary>The graph page of a sample sensor, once the hive list has heard it.</summary>
        HiveDetailViewModel Graph(HiveList list, string address)
        {
            var model = Heard(list, address);
            list.SendDisappearing();
            page = new GraphPage(model.Readings.ToArray().First(r => r.Address == address));
            page.SendAppearing();
            return (HiveDetailViewModel)page.BindingContext;
        }

        [Fact]
        public void AddDeviceByIdListsTheSeededDeviceAndRefusesAMalformedId()
        {
            var ids = new Queue<string>(new[] { "A1:B2:C3", "A1:B2-C3" });
            var list = Launch("", "", text => text.Contains("if you know it's ID") ? ids.Dequeue() : text.Contains("We found") ? "Add" : "");
            var plus = (IMenuItemController)list.ToolbarItems.Single(t => ((FileImageSource)t.IconImageSource).File == "plus4.png");
            var model = Heard(list);

            plus.Activate();
            Assert.True(MainThread.RunUntil(() => model.Readings.ToArray().Any(r => r.Address == "A1:B2:C3" && r.Model == "42-2v05"), TimeSpan.FromSeconds(20)), Shown(model));
            Assert.True(Asked("We found A1:B2:C3 in ZIP code 12345"), Shown(model));

            plus.Activate();
            Assert.True(MainThread.RunUntil(() => Asked("ID error"), TimeSpan.FromSeconds(5)), Shown(model));
            list.SendDisappearing();
        }

        /// <summary>
        /// A Bluetooth sync of a sample sensor on a fresh install, then the cloud sync it leads to: the
        /// credentials are asked first, the account is created with them and the log uploaded once;
        /// the graph page's Cloud button then logs in with them and finds nothing missing, and after
        /// a hive note is added it uploads the note, quotes and all.
        /// </summary>
        [Fact]
        public void CloudSyncAfterBluetoothSyncCreatesTheAccountUploadsAndThenFindsNothingMissing()
        {
            int uploads = 0;
            using var watch = ((DiagnosticListener)server.Services.GetService(typeof(DiagnosticListener))).Subscribe(Observer.Create<KeyValuePair<string, object>>(e =>
            {
                if (e.Key == "Microsoft.AspNetCore.Hosting.HttpRequestIn.Start" && e.Value is HttpContext c && c.Request.Method == "POST" && c.Request.Path == "/api_v2/devices" && !c.Request.HasFormContentType)
                    Interlocked.Increment(ref uploads);
            }));
            string[] yes = { "We will now sync with the cloud", "Do you want to fill in data missing", "Creating a new MyNorvoLor.com account", "Ready to upload" };
            var viewModel = Graph(Launch("", "", text => yes.Any(text.Contains) ? "1" : text.Contains("MyNorvoLor.com credentials") ? "new@example.com" : text == "password:" ? "pollen" : ""), "1E:42:07");

            viewModel.syncNorvoLorCommand.Execute(null);
            Assert.True(MainThread.RunUntil(() => Asked("The device was synchronized to MyNorvoLor.com") || Asked("Error"), TimeSpan.FromSeconds(60)), Dialogs());
            Assert.True(Asked("new user does exist") && Asked("The device was synchronized to MyNorvoLor.com"), Dialogs());
            Assert.Equal("pollen", Settings.BioPassword);
            Assert.Equal(1, uploads);
            string uploaded = Regex.Match(Dialogs(), @"Ready to upload (\d+) samples").Groups[1].Value;

            lock (asked)
                asked.Clear();
            viewModel.syncNorvoLorCommand3.Execute(null);
            Assert.True(MainThread.RunUntil(() => Asked("No new samples to transfer"), TimeSpan.FromSeconds(20)), Dialogs());
            Assert.True(Asked($"Data before sync:{uploaded} records"), Dialogs());

            // A note two days back, so no uploaded reading of the same sample stands for it.
            App.defaultTagDateTime = DateTime.Now.AddDays(-2);
            var tag = new TagPage();
            ((TagViewModel)tag.BindingContext).TagText = "Queen \"Bella\" seen \\ marked";
            tag.SendAppearing();
            tag.SendDisappearing();
            Assert.True(MainThread.RunUntil(() => DependencyService.Get<IDataService>().GetAllLogReadingsUUID("1E:42:07").Result.Any(r => r.RecordType == "Note"), TimeSpan.FromSeconds(10)));
            lock (asked)
                asked.Clear();
            viewModel.syncNorvoLorCommand3.Execute(null);
            Assert.True(MainThread.RunUntil(() => Asked("The device was synchronized to MyNorvoLor.com") || Asked("Error"), TimeSpan.FromSeconds(20)), Dialogs());
            Assert.True(Asked("Ready to upload 1 samples") && Asked("The device was synchronized to MyNorvoLor.com"), Dialogs());
        }

        /// <summary>
        /// A device added by ID is not heard: Sync -> Cloud, and later the Cloud button, store its
        /// cloud inputs once, as retrieved records the graph shows.
        /// </summary>
        [Fact]
        public async Task CloudSyncRetrievesTheDevicesCloudInputsOnce()
        {
            // A phone whose zone is not UTC; Dispose puts the zone back.
            Environment.SetEnvironmentVariable("TZ", "Europe/Berlin");
            TimeZoneInfo.ClearCachedData();
            Launch("", "", text => text.Contains(AppResources.AppResources.SYNC_SEARCH_TITLE) ? AppResources.AppResources.SYNC_SEARCH_CANCEL : text.Contains("We will now sync") ? "1" : "").SendDisappearing();
            var reading = new NorvoLorReading { Address = "A1:B2:C3", Model = "42-2v05", FWVersion = 2.0, ReadDate = DateTime.Now, SamplePeriod = 3600, WeightScaleFactor = 2 };
            await DependencyService.Get<IDataService>().SaveReading(reading);
            page = new GraphPage(reading);
            page.SendAppearing();
            var viewModel = (HiveDetailViewModel)page.BindingContext;

            foreach (var sync in new[] { viewModel.syncNorvoLorCommand, viewModel.syncNorvoLorCommand3 })
            {
                lock (asked)
                    asked.Clear();
                sync.Execute(null);
                Assert.True(MainThread.RunUntil(() => Asked("Do you want to fill in data missing"), TimeSpan.FromSeconds(20)), Dialogs());
                var stored = (await DependencyService.Get<IDataService>().GetAllLogReadingsUUID("A1:B2:C3")).Where(r => r.Notes == "retrieved_BIO");
                Assert.Equal(new[] { 94.1, 94.55, 95.0, 93.65 }, stored.Select(r => r.Temperature));
                // Stamped with the Unix time of the retrieval.
                Assert.All(stored, r => Assert.InRange(r.DownloadTimeStamp, DateTimeOffset.UtcNow.ToUnixTimeSeconds() - 300, DateTimeOffset.UtcNow.ToUnixTimeSeconds()));
                // Readings older than two months are plotted one in four: the newest of the four.
                Assert.Equal(93.65, ((LineSeries)viewModel.UpperPlot.Series[0]).Points.Single().Y);
            }
        }

        [Fact]
        public async Task DeleteCallsRemoveTheApiaryHiveAndDeviceTheyName()
        {
            Environment.SetEnvironmentVariable("NORVOLOR_API", server.Urls.First() + "/api_v2/");
            var bio = new BIOItemManager(new RestService());
            await bio.DeleteBioDevice("keeper@example.com", "honey", "5d0c3a6e-0004-4c1a-9a55-000000000001");
            await bio.DeleteBioHive("keeper@example.com", "honey", "5d0c3a6e-0003-4c1a-9a55-000000000001");
            Assert.DoesNotContain("A1:B2:C3", await bio.GetBIODeviceAsync("A1:B2:C3"));
            Assert.DoesNotContain("Hive 1", await bio.GetBIOHiveAsync("keeper@example.com"));
            Assert.Contains("Orchard", await bio.GetBIOApiaryAsync("keeper@example.com"));
            await bio.DeleteBioApiary("keeper@example.com", "honey", "5d0c3a6e-0002-4c1a-9a55-000000000001");
            Assert.DoesNotContain("Orchard", await bio.GetBIOApiaryAsync("keeper@example.com"));
        }

        [Fact]
        public async Task NoteWithQuotesIsPostedToTheDevice()
        {
            Environment.SetEnvironmentVariable("NORVOLOR_API", server.Urls.First() + "/api_v2/");
            var bio = new BIOItemManager(new RestService());
            Assert.Contains("\"code\":\"200\"", await bio.PostNoteEntryAsync("keeper@example.com", "A1:B2:C3", 1714560000, "Queen:_\"Bella\" seen"));
        }

        [Fact]
        public void CloudSyncRefusesAWrongPassword()
        {
            var viewModel = Graph(Launch("keeper@example.com", "wasp", text => text.Contains("Do you want to fill in data missing") ? "1" : ""), "1E:42:07");

            viewModel.syncNorvoLorCommand3.Execute(null);
            Assert.True(MainThread.RunUntil(() => Asked("That is not the correct password for this user."), TimeSpan.FromSeconds(10)), Dialogs());
            Assert.Equal("", Settings.BioPassword);
        }
    }
}
