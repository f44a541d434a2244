using System;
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

        [Fact]
        public void SharedCsvIsReadByTheImportPage()
        {
            string csv = Path.Combine(home, "hive log.csv");
            File.WriteAllText(csv, "UUID,Sample,Temperature\n1E:42:07,1,20.5\n1E:42:07,2,21.0\n");

            Launcher.Launch(new[] { "--share", csv });

            Assert.True(MainThread.RunUntil(() => Launcher.OnScreen() is ImportCsvPage, TimeSpan.FromSeconds(10)));
            var model = (ImportCsvViewModel)Launcher.OnScreen().BindingContext;
            Assert.Equal("UUID: 1E:42:07", model.MessageUUID);
            Assert.Equal("Number of samples: 2", model.MessageSamples);
        }

        [Fact]
        public async Task SharedBackupReplacesTheOpenDatabase()
        {
            string db = Path.Combine(home, "backup.db3");
            // A backup from an earlier version of the app, whose readings table has fewer columns.
            using (var backup = new SQLite.SQLiteConnection(db, true))
            {
                backup.Execute("CREATE TABLE NorvoLorReading (ReadingId integer primary key autoincrement not null, Address varchar, Model varchar, HiveName varchar, ReadDate bigint)");
                backup.Execute("INSERT INTO NorvoLorReading (Address, Model, HiveName, ReadDate) VALUES (?, ?, ?, ?)", "9F:00:01", "42-2v05", "Restored", DateTime.Now.Ticks);
            }
            string gz = Path.Combine(home, "NorvoLorBackup.gz");
            using (var input = File.OpenRead(db))
            using (var output = new GZipStream(File.Create(gz), CompressionMode.Compress))
                input.CopyTo(output);

            Launcher.Launch(new string[0]);
            var data = DependencyService.Get<IDataService>();
            Assert.Empty(await data.GetLatestReadings());
            Launcher.Sleep();

            Launcher.Launch(new[] { "--share", gz });
            // The import ends with the list reloading from the restored database.
            Assert.True(MainThread.RunUntil(() => !App.ImportUnderway && !App.ListNeedsUpdating, TimeSpan.FromSeconds(10)));
            MainThread.RunUntil(() => false, TimeSpan.FromSeconds(1));

            // The store is reopened on the restored file, brought up to the app's tables, and keeps
            // what the app saves next.
            await data.SaveReading(new NorvoLorReading { Address = "1E:42:07", Model = "42-2v05", ReadDate = DateTime.Now });
            var readings = await data.GetLatestReadings();
            Assert.Contains(readings, r => r.Address == "9F:00:01" && r.HiveName == "Restored");
            Assert.Contains(readings, r => r.Address == "1E:42:07");
        }
    }
}
