/*
 * Checks the CSV reader on quoted fields and blank lines, then feeds a file written by the app's
 * database export to the import view model and expects no errors.
 */
using System;
using System.IO;
using System.Linq;
using StandIns;
using Xunit;

namespace NorvoLor.Tests
{
    public class CsvParserTests
    {
        [Fact]
        public void QuotedFieldsKeepSeparatorsQuotesAndLineBreaks()
        {
            // Holds a comma inside quotes, doubled quotes, a line feed inside quotes, an empty
            // line and an empty last field.
            var csv = "UUID,Notes,Weight\r\nA1:B2:C3,\"hive, north\",12.5\r\n\r\nA1:B2:C3,\"said \"\"hi\"\"\nthen left\",\r\n";

            var headAndTail = CsvParser.ParseHeadAndTail(new StringReader(csv), ',', '"');
            var rows = headAndTail.Item2.ToList();

            Assert.Equal(new[] { "UUID", "Notes", "Weight" }, headAndTail.Item1);
            // The empty line yields no row, so two rows remain.
            Assert.Equal(2, rows.Count);
            Assert.Equal(new[] { "A1:B2:C3", "hive, north", "12.5" }, rows[0]);
            // Doubled quotes become one, the embedded line feed survives and the trailing comma
            // gives an empty third field.
            Assert.Equal(new[] { "A1:B2:C3", "said \"hi\"\nthen left", "" }, rows[1]);
        }

        [Fact]
        public void HbHDataExportedByTheAppImportsWithoutErrors()
        {
            string home = TestApp.NewHome();
            // A hive name with a comma, so a separator appears inside an exported field.
            App.currentDeviceBeingReviewed = new NorvoLorReading { Address = "1E:42:07", Model = "42-2v05", HiveName = "North, east" };
            App.UUIDSpecificLogReadings.Clear();
            App.UUIDSpecificLogReadings.Add(new NorvoLorLogReading { ApplicationVersion = "2.1", UUID = "1E:42:07", Model = "42-2v05", RecordType = "Logged_Data", Unix_Time = 1714560000, TimeStamp = "05/01/24 10:00:00", loggingPeriod = 3600, Sample = 1, Battery = 90, Temperature = 20.5, Humidity = 45, Notes = "Queen seen" });

            new DeviceSettingsViewModel().emailThisDatabaseCommand.Execute(null);
            // The export has finished once the outbox folder exists; the CSV copy is then read
            // from the sdcard folder.
            Assert.True(MainThread.RunUntil(() => Directory.Exists(Path.Combine(home, "outbox")), TimeSpan.FromSeconds(10)));
            App._incomingFile = new IncomingFile { Name = "NorvoLorHbHData.csv", Content = File.ReadAllText(Path.Combine(home, "sdcard", "NorvoLorHbHData.csv")) };
            var import = new ImportCsvViewModel();

            // The import runs while the view model is built: MessageUser is checked at once, with
            // no wait.
            Assert.Equal("Importing Data\n.\nCSV Import complete\n", import.MessageUser);
        }
    }
}
