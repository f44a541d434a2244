/*
 * Launches the app through Launcher with a --share argument and follows what it shows and stores.
 * Each test gets its own temporary folder as NORVOLOR_HOME, a Terminal.Ask that answers empty, a
 * cleared main-thread queue and ImportUnderway reset. Dispose puts the app to sleep and restores
 * Ask, NORVOLOR_HOME and HOME. Backup writes a small SQLite file with a reduced readings table and
 * gzips it for the two restore tests.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Threading.Tasks;
using DroidHost;
using StandIns;
using Xamarin.Forms;
using Xunit;

namespace NorvoLor.Tests
{
    /// <summary>
    /// A file shared into the app (ACTION_SEND) as the launcher hands it to MainActivity: a CSV
    /// log opens the CSV import, a gzip backup replaces the database.
    /// </summary>
    public class ShareImportTests : IDisposable
    {
        /// <summary>
        /// The Guid makes a separate folder for each test instance.
        /// </summary>
        readonly string home = Path.Combine(Path.GetTempPath(), "norvolor-share-" + Guid.NewGuid().ToString("N"));
        readonly string previousHome = Environment.GetEnvironmentVariable("HOME");
        readonly Func<string, Task<string>> ask = Terminal.Ask;

        public ShareImportTests()
        {
            Directory.CreateDirectory(home);
            Environment.SetEnvironmentVariable("NORVOLOR_HOME", home);
            Terminal.Ask = text => Task.FromResult("");
            MainThread.Clear();
            App.ImportUnderway = false;
            App.DatabaseWasReplaced = true;
        }

        public void Dispose()
        {
            Launcher.Sleep();
            Terminal.Ask = ask;
            Environment.SetEnvironmentVariable("NORVOLOR_HOME", null);
            Environment.SetEnvironmentVariable("HOME", previousHome);
        }

        /// <summary>
        /// A CSV with no Model column and a short last row, for an address no simulated sensor
        /// broadcasts; its device, added through the import page, is listed without a model.
        /// </summary>
        [Fact]
        public void SharedCsvIsReadByTheImportPageAndItsDeviceListed()
        {
            string csv = Path.Combine(home, "hive log.csv");
            // Three data rows, the last holding only UUID and Sample. The sample count below is 3,
            // so the short row is still counted.
            File.WriteAllText(csv, "UUID,Sample,Temperature,Unix_Time\n5D:42:07,1,70.5,1714560000\n5D:42:07,2,71.0,1714563600\n5D:42:07,3\n");
            // Answers "Import" to prompts starting "Add data", "Add device" to prompts starting
            // "Add device", and empty to anything else.
            Terminal.Ask = text => Task.FromResult(text.StartsWith("Add data") ? "Import" : text.StartsWith("Add device") ? "Add device" : "");

            Launcher.Launch(new[] { "--share", csv });

            Assert.True(MainThread.RunUntil(() => Launcher.OnScreen() is ImportCsvPage, TimeSpan.FromSeconds(10)));
            var model = (ImportCsvViewModel)Launcher.OnScreen().BindingContext;
            Assert.Equal("UUID: 5D:42:07", model.MessageUUID);
            Assert.Equal("Number of samples: 3", model.MessageSamples);

            model.addCSVCommand.Execute(null);
            // The current MessageUser is the failure message if the import never reports
            // completion.
            Assert.True(MainThread.RunUntil(() => model.MessageUser == "Import complete", TimeSpan.FromSeconds(10)), model.MessageUser);
            Launcher.Back();
            var list = (HiveListViewModel)Launcher.OnScreen().BindingContext;
            // Searches a copy of Readings taken with ToArray on each poll, for up to 10 seconds.
            Assert.True(MainThread.RunUntil(() => list.Readings.ToArray().Any(r => r.Address == "5D:42:07"), TimeSpan.FromSeconds(10)));
            var row = list.Readings.ToArray().Single(r => r.Address == "5D:42:07");
            Assert.Null(row.Model);
            // Shows 71°, the second row's temperature, and not the first row's 70.5.
            Assert.Equal("71°", row.CurrentConditions);
            row.HiveName = "North";
            // After a hive name is set, DisplayUUIDName is an empty string.
            Assert.Equal("", row.DisplayUUIDName);
        }

        [Fact]
        public void CsvWithoutAnyReadableRecordAddsNoDevice()
        {
            string csv = Path.Combine(home, "hive log.csv");
            // The only record has "one" in its Sample column, which is not a number.
            File.WriteAllText(csv, "UUID,Sample,Temperature\n1E:42:07,one,70.5\n");
            var asked = new List<string>();
            Terminal.Ask = text => { asked.Add(text); return Task.FromResult(text.StartsWith("Add data") ? "Import" : text.StartsWith("Add device") ? "Add device" : ""); };

            Launcher.Launch(new[] { "--share", csv });
            Assert.True(MainThread.RunUntil(() => Launcher.OnScreen() is ImportCsvPage, TimeSpan.FromSeconds(10)));
            ((ImportCsvViewModel)Launcher.OnScreen().BindingContext).addCSVCommand.Execute(null);

            // Expects a dialog starting "Error", and every asked text, joined, is the failure
            // message.
            Assert.True(MainThread.RunUntil(() => asked.Any(a => a.StartsWith("Error")), TimeSpan.FromSeconds(10)), string.Join("\n--\n", asked));
            // Blocks on Result: no device may have been stored.
            Assert.Empty(DependencyService.Get<IDataService>().GetLatestReadings().Result);
        }

        /// <summary>A shared file that is no backup is reported, and the app still takes in the next one.</summary>
        [Fact]
        public void FileThatIsNoBackupIsReportedAndTheNextShareIsTakenIn()
        {
            var shown = new StringWriter();
            TextWriter terminal = Terminal.Out;
            // Toasts are written to Terminal.Out, so it is redirected into a StringWriter and
            // restored in the finally block.
            Terminal.Out = shown;
            try
            {
                string notes = Path.Combine(home, "notes.txt");
                File.WriteAllText(notes, "Queen seen");
                Launcher.Launch(new[] { "--share", notes });
                Assert.True(MainThread.RunUntil(() => shown.ToString().Contains("[toast] Error: The file could not be imported"), TimeSpan.FromSeconds(10)), shown.ToString());
                // The app sleeps before the next share is launched.
                Launcher.Sleep();
            }
            finally
            {
                Terminal.Out = terminal;
            }

            string csv = Path.Combine(home, "hive log.csv");
            File.WriteAllText(csv, "UUID,Sample,Temperature\n1E:42:07,1,20.5\n");
            Launcher.Launch(new[] { "--share", csv });
            // The second share must still reach the import page after the failed one.
            Assert.True(MainThread.RunUntil(() => Launcher.OnScreen() is ImportCsvPage, TimeSpan.FromSeconds(10)));
        }

        /// <summary>A gzip backup from an earlier version of the app, whose readings table has fewer columns.</summary>
        string Backup()
        {
            string db = Path.Combine(home, "backup.db3");
            // The second argument of sqlite-net's constructor stores DateTime values as ticks,
            // matching the bigint ReadDate filled with DateTime.Now.Ticks.
            using (var backup = new SQLite.SQLiteConnection(db, true))
            {
                backup.Execute("CREATE TABLE NorvoLorReading (ReadingId integer primary key autoincrement not null, Address varchar, Model varchar, HiveName varchar, ReadDate bigint)");
                backup.Execute("INSERT INTO NorvoLorReading (Address, Model, HiveName, ReadDate) VALUES (?, ?, ?, ?)", "9F:00:01", "42-2v05", "Restored", DateTime.Now.Ticks);
            }
            string gz = Path.Combine(home, "NorvoLorBackup.gz");
            // The raw database file is compressed whole into the .gz file.
            using (var input = File.OpenRead(db))
            using (var output = new GZipStream(File.Create(gz), CompressionMode.Compress))
                input.CopyTo(output);
            return gz;
        }

        [Fact]
        public async Task SharedBackupReplacesTheOpenDatabase()
        {
            string gz = Backup();
            // A plain launch first opens an empty store, which is checked and then put to sleep
            // before the backup is shared.
            Launcher.Launch(new string[0]);
            var data = DependencyService.Get<IDataService>();
            Assert.Empty(await data.GetLatestReadings());
            Launcher.Sleep();

            Launcher.Launch(new[] { "--share", gz });
            // The import ends with the list reloading from the restored database.
            Assert.True(MainThread.RunUntil(() => !App.ImportUnderway && !App.ListNeedsUpdating, TimeSpan.FromSeconds(10)));
            // The predicate never holds, so the main-thread queue is run one more second to let
            // remaining queued work finish.
            MainThread.RunUntil(() => false, TimeSpan.FromSeconds(1));

            // The store is reopened on the restored file, brought up to the app's tables, and keeps
            // what the app saves next.
            await data.SaveReading(new NorvoLorReading { Address = "1E:42:07", Model = "42-2v05", ReadDate = DateTime.Now });
            var readings = await data.GetLatestReadings();
            // This row comes from the backup.
            Assert.Contains(readings, r => r.Address == "9F:00:01" && r.HiveName == "Restored");
            // This row was saved after the restore.
            Assert.Contains(readings, r => r.Address == "1E:42:07");
        }

        [Fact]
        public async Task BackupSharedIntoAFreshInstallIsRestored()
        {
            // No earlier launch here, so the backup is the first share the app takes in.
            Launcher.Launch(new[] { "--share", Backup() });
            Assert.True(MainThread.RunUntil(() => !App.ImportUnderway && !App.ListNeedsUpdating, TimeSpan.FromSeconds(10)));
            Assert.Contains(await DependencyService.Get<IDataService>().GetLatestReadings(), r => r.Address == "9F:00:01" && r.HiveName == "Restored");
        }
    }
}
