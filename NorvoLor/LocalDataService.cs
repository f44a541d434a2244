/*
 * Persists device readings and log readings in a local SQLite file behind IDataService, and opens
 * the connection lazily. Every public method apart from the constructor, InitializeDataStore and
 * Vacuum first checks _isInitialized and App.DatabaseWasReplaced. When either calls for it, the
 * method runs InitializeDataStore, which connects to the platform's DatabasePath and creates both
 * tables. Saves give each device reading the hive name already stored for its Address, and
 * UpdateDevice renames every row of one Address. Deletes remove matching rows one at a time by
 * ReadingId while a progress dialog is shown, and log rows are matched to a device by comparing
 * their UUID with its Address. Queries return newest-per-device views or full lists, and saveTag
 * inserts a note row cloned from an existing log row with converted times.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using Plugin.Settings.Abstractions;
using SQLite;
using System.Reactive.Linq;
using Xamarin.Forms;
using Plugin.Settings;
using Newtonsoft.Json;
using Acr.UserDialogs;
using System.Runtime.CompilerServices;

// One shared instance serves every DependencyService.Get<IDataService>() call.
[assembly: Xamarin.Forms.Dependency(typeof(NorvoLor.LocalDataService))]
namespace NorvoLor
{
        /// <summary>
        /// SQLite-backed store for device readings (NorvoLorReading, one row per sample with the
        /// hive name) and log readings (NorvoLorLogReading). Most methods catch every exception and
        /// return an empty result or do nothing.
        /// </summary>
        public class LocalDataService : IDataService
        {
            /// <summary>
            /// Set only after both tables have been created. Together with App.DatabaseWasReplaced,
            /// it decides whether a method must call InitializeDataStore before touching
            /// _sqliteConn.
            /// </summary>
            bool _isInitialized;
            /// <summary>
            /// Null until the first InitializeDataStore call, and replaced by a new connection each
            /// time the store is re-initialised, so no method should keep its own reference to it.
            /// </summary>
            SQLiteAsyncConnection _sqliteConn;

            /// <summary>
            /// Does no work; the database is opened by the first data method called, so creating
            /// the shared instance never touches the file.
            /// </summary>
            public LocalDataService()
            {
                
            }

            /// <summary>
            /// Empties the log table and compacts the file, leaving device readings untouched. Any
            /// failure, including one from initialisation, is caught and discarded, so callers
            /// cannot tell whether rows were removed.
            /// </summary>
            public async Task DeleteLogData()
            {

                try
                {
                    if (!_isInitialized || App.DatabaseWasReplaced)
                        await InitializeDataStore();

                    // ConfigureAwait(false) lets the rest of the method resume on a pool thread;
                    // nothing after it touches the UI.
                    await _sqliteConn.DeleteAllAsync<NorvoLorLogReading>().ConfigureAwait(false);
                    // VACUUM rebuilds the SQLite file so that the space freed by the deleted rows
                    // is given back instead of being kept as free pages.
                    await _sqliteConn.ExecuteAsync("VACUUM");

                }
                catch (Exception e)
                {
                }
            }

            /// <summary>
            /// Clears every cached Akavache LocalMachine entry, then deletes all device readings,
            /// compacts the file and re-runs InitializeDataStore. The log table keeps its rows.
            /// </summary>
            public async Task DeleteData()
            {

                try
                {
                    if (!_isInitialized || App.DatabaseWasReplaced)
                        await InitializeDataStore();

                    // The cache is invalidated before the rows go, so if the delete fails
                    // afterwards the cache is already empty while the table still holds data.
                    await Akavache.BlobCache.LocalMachine.InvalidateAll();

                    await _sqliteConn.DeleteAllAsync<NorvoLorReading>().ConfigureAwait(false);
                    await _sqliteConn.ExecuteAsync("VACUUM");
                    // Re-initialising opens a new connection and creates any missing table; the
                    // previous connection object is simply replaced in _sqliteConn.
                    await InitializeDataStore();

                }
                catch (Exception e)
                {
                }
            }

            /// <summary>
            /// Deletes the log rows of one device, matching each row's UUID against the reading's
            /// Address, while a progress dialog reports how far the loop has got. The dialog is
            /// disposed on success and on failure.
            /// </summary>
            public async Task DeleteSomeLogData(NorvoLorReading DeviceToDelete)
            {
    
                IProgressDialog dlg = null;
                try
                {
                    if (!_isInitialized || App.DatabaseWasReplaced)
                        await InitializeDataStore();
                    // The dialog appears before the query runs, so the user already sees it while
                    // the matching rows are being loaded.
                    dlg = UserDialogs.Instance.Progress("Updating database.\nThis may take several minutes for large datasets.", null, null, true, null);

                    System.Diagnostics.Debug.WriteLine("DeleteSomeData");

                    System.Console.WriteLine("DeleteSomeData");
                // The whole matching set is loaded into memory first, so its Count is known when
                // the percentage is computed.
                var readingsToDelete = await _sqliteConn.Table<NorvoLorLogReading>().Where(d => d.UUID == DeviceToDelete.Address).ToListAsync();

                int i = 0;
                    foreach(var lr in readingsToDelete)
                    {
                        // Each row is removed by its own statement keyed on ReadingId. If one
                        // fails partway, the earlier rows stay deleted and the rest remain.
                        await _sqliteConn.DeleteAsync<NorvoLorLogReading>(lr.ReadingId);
                        // Integer arithmetic computed before i is incremented. With 4 rows the
                        // dialog shows 0, 25, 50 and 75, never 100. An empty list skips the loop,
                        // so Count is never zero here.
                        var fractionComplete = ((100 * i) / (readingsToDelete.Count));
                        dlg.PercentComplete = fractionComplete;
                        i++;
                    }

                    await _sqliteConn.ExecuteAsync("VACUUM");
                // Disposing closes the dialog. dlg is then set to null so the catch block does not
                // dispose it a second time if a later line throws.
                dlg.Dispose();
                dlg = null;
                System.Diagnostics.Debug.WriteLine("DeleteSomeDataComplete");
                System.Console.WriteLine("DeleteSomeDataComplete");

            }
                catch (Exception e)
                {
                    dlg?.Dispose();
                }
            }

            /// <summary>
            /// Same steps as the overload above, but the UUID to match is passed in directly
            /// instead of being taken from a reading's Address.
            /// </summary>
            public async Task DeleteSomeLogData(string DeviceToDelete)
            {

                IProgressDialog dlg = null;
                try
                {
                    if (!_isInitialized || App.DatabaseWasReplaced)
                        await InitializeDataStore();

                    dlg = UserDialogs.Instance.Progress("Updating database.\nThis may take several minutes for large datasets.", null, null, true, null);

                    System.Diagnostics.Debug.WriteLine("DeleteSomeData");

                    System.Console.WriteLine("DeleteSomeData");
                    var readingsToDelete = await _sqliteConn.Table<NorvoLorLogReading>().Where(d => d.UUID == DeviceToDelete).ToListAsync();
                    int i = 0;
                    foreach (var lr in readingsToDelete)
                    {
                        await _sqliteConn.DeleteAsync<NorvoLorLogReading>(lr.ReadingId);
                        var fractionComplete = ((100 * i) / (readingsToDelete.Count));
                        dlg.PercentComplete = fractionComplete;
                        i++;
                    }

                    await _sqliteConn.ExecuteAsync("VACUUM");
                    dlg.Dispose();
                    dlg = null;
                    System.Diagnostics.Debug.WriteLine("DeleteSomeDataComplete");
                System.Console.WriteLine("DeleteSomeDataComplete");

            }
                catch (Exception e)
                {
                    // Only the dialog is cleaned up; rows deleted before the failure stay deleted
                    // and no VACUUM runs.
                    dlg?.Dispose();
                }
        }

        //Delete Readings AND Device information.
        public async Task DeleteSomeLogDataAndSomeDevice(NorvoLorReading DeviceToDelete)
            {

                // Runs in two phases that share one 0–100 progress scale. Log rows matching the
                // Address fill 0–49, then device readings with the same Address fill 50–99, each
                // phase in its own dialog.
                IProgressDialog dlg = null;
                try
                {
                    if (!_isInitialized || App.DatabaseWasReplaced)
                        await InitializeDataStore();

                    dlg = UserDialogs.Instance.Progress("Updating database.\nThis may take several minutes for large datasets.", null, null, true, null);
                    System.Diagnostics.Debug.WriteLine("DeleteSomeData");

                    System.Console.WriteLine("DeleteSomeData");
                    var readingsToDelete = await _sqliteConn.Table<NorvoLorLogReading>().Where(d => d.UUID == DeviceToDelete.Address).ToListAsync();
                    int i = 0;
                    foreach (var lr in readingsToDelete)
                    {
                        await _sqliteConn.DeleteAsync<NorvoLorLogReading>(lr.ReadingId);
                        var fractionComplete = ((100 * i) / (readingsToDelete.Count));
                        // Halving maps this phase onto the lower half of the scale: with 10 rows,
                        // i = 9 gives 90, which is shown as 45.
                        dlg.PercentComplete = fractionComplete/2;
                        i++;
                    }

                    // VACUUM runs only after the log phase, so the device-reading deletes that
                    // follow are not compacted by this method.
                    await _sqliteConn.ExecuteAsync("VACUUM");
                    dlg.Dispose();
                    dlg = null;
                    System.Diagnostics.Debug.WriteLine("DeleteSomeDataComplete");
                System.Console.WriteLine("DeleteSomeLogDataComplete");

                try
                {


                        // Removes the Akavache LocalMachine entry keyed by the device Address. Any
                        // error here is ignored by the empty catch, so the reading deletes still
                        // go ahead.
                        await Akavache.BlobCache.LocalMachine.Invalidate(DeviceToDelete.Address);
                    }
                    catch { }
                    // A second dialog, replacing the first one disposed above, tracks the
                    // device-reading phase.
                    dlg = UserDialogs.Instance.Progress("Updating database.\nThis may take several minutes for large datasets.", null, null, true, null);
                    System.Diagnostics.Debug.WriteLine("DeleteSomeTransactionData");

                    System.Console.WriteLine("DeleteSomeTransactionData");
                    var readings2 = await _sqliteConn.Table<NorvoLorReading>().Where(d => d.Address == DeviceToDelete.Address).ToListAsync();

                    i = 0;
                    foreach (var lr in readings2)
                    {
                        await _sqliteConn.DeleteAsync<NorvoLorReading>(lr.ReadingId);
                        var fractionComplete = ((100 * i) / (readings2.Count));
                        // Offset by 50 so this phase continues where the log phase stopped: with 4
                        // rows the dialog shows 50, 62, 75 and 87.
                        dlg.PercentComplete = 50+fractionComplete/2;
                        i++;
                    }

                    dlg.Dispose();
                    dlg = null;

                    try
                    {
                        // The same cache key is invalidated again after the rows are gone, and any
                        // failure is again ignored.
                        await Akavache.BlobCache.LocalMachine.Invalidate(DeviceToDelete.Address);
                    }
                    catch { }

                    System.Diagnostics.Debug.WriteLine("DeleteSomeTransactionDataComplete");
                    System.Console.WriteLine("DeleteSomeTransactionDataComplete");
            }
                catch (Exception e)
                {
                    // A failure in either phase ends the method. Rows deleted so far stay deleted,
                    // and a phase not yet reached does not run.
                    dlg?.Dispose();
                }
            }

        //Delete Readings AND Device information.
        public async Task DeleteSomeLogDataAndSomeDevice(string Address)
        {

            // String overload of the two-phase delete with the same progress split. It makes no
            // Akavache call, so cached entries for the Address remain.
            IProgressDialog dlg = null;
            try
            {
                if (!_isInitialized || App.DatabaseWasReplaced)
                    await InitializeDataStore();

                dlg = UserDialogs.Instance.Progress("Updating database.\nThis may take several minutes for large datasets.", null, null, true, null);

                System.Diagnostics.Debug.WriteLine("DeleteSomeData");

                System.Console.WriteLine("DeleteSomeData");
                var readingsToDelete = await _sqliteConn.Table<NorvoLorLogReading>().Where(d => d.UUID == Address).ToListAsync();
                int i = 0;
                foreach (var lr in readingsToDelete)
                {
                    await _sqliteConn.DeleteAsync<NorvoLorLogReading>(lr.ReadingId);
                    var fractionComplete = ((100 * i) / (readingsToDelete.Count));
                    dlg.PercentComplete = fractionComplete / 2;
                    i++;
                }

                await _sqliteConn.ExecuteAsync("VACUUM");
                dlg.Dispose();
                dlg = null;
                System.Diagnostics.Debug.WriteLine("DeleteSomeDataComplete");
                System.Console.WriteLine("DeleteSomeLogDataComplete");
               

                dlg = UserDialogs.Instance.Progress("Updating database.\nThis may take several minutes for large datasets.", null, null, true, null);
                System.Diagnostics.Debug.WriteLine("DeleteSomeTransactionData");

                System.Console.WriteLine("DeleteSomeTransactionData");
                // Device readings are matched on Address, while the log rows above were matched on
                // UUID, both against the same string.
                var readings2 = await _sqliteConn.Table<NorvoLorReading>().Where(d => d.Address == Address).ToListAsync();

                i = 0;
                foreach (var lr in readings2)
                {
                    await _sqliteConn.DeleteAsync<NorvoLorReading>(lr.ReadingId);
                    var fractionComplete = ((100 * i) / (readings2.Count));
                    dlg.PercentComplete = 50 + fractionComplete / 2;
                    i++;
                }

                dlg.Dispose();
                dlg = null;

                System.Diagnostics.Debug.WriteLine("DeleteSomeTransactionDataComplete");
                System.Console.WriteLine("DeleteSomeTransactionDataComplete");
            }
            catch (Exception e)
                {
                    dlg?.Dispose();
                }
            }
            /// <summary>
            /// Has no try block of its own, so a failure opening the file or creating a table
            /// propagates to the calling method's catch. A failed call leaves _isInitialized at its
            /// previous value.
            /// </summary>
            public async Task InitializeDataStore()
            {
                // The store counts as initialised only once both tables exist, so a call that
                // arrives while they are still being created initialises it too.
                App.DatabaseWasReplaced = false;

                // The platform-specific file path comes from the IPlatform implementation
                // registered with DependencyService.
                var dataPlatform = DependencyService.Get<IPlatform>();


                // Each re-initialisation, including after App.DatabaseWasReplaced is set, connects
                // to the current DatabasePath, DateTimes kept as ticks.
                _sqliteConn = new SQLiteAsyncConnection(dataPlatform.DatabasePath, true);


                // CreateTableAsync creates a missing table and otherwise adds any newly mapped
                // columns, so calling it on every re-initialisation keeps existing rows.
                await _sqliteConn.CreateTableAsync<NorvoLorReading>()
              .ConfigureAwait(false);
                await _sqliteConn.CreateTableAsync<NorvoLorLogReading>()
              .ConfigureAwait(false);
                _isInitialized = true;
            }

            /// <summary>
            /// Inserts one log row exactly as given, with no hive-name lookup; failures are caught
            /// and discarded.
            /// </summary>
            public async Task SaveLogReading(NorvoLorLogReading reading)
            {
                try
                {
                    if (!_isInitialized || App.DatabaseWasReplaced)
                        await InitializeDataStore();

                    Console.WriteLine("*");

                    await _sqliteConn.InsertAsync(reading)
                           .ConfigureAwait(false);
                
                }
                catch (Exception e)
                {
                }
            }


            /// <summary>
            /// Inserts one device reading after overwriting its HiveName, which changes the
            /// caller's object. The name comes from the first stored row with the same Address, or
            /// is the Address itself when none exists.
            /// </summary>
            public async Task SaveReading(NorvoLorReading reading)
            {
            
            try
                {
                    if (!_isInitialized || App.DatabaseWasReplaced)
                        await InitializeDataStore();

                    // If the lookup fails, the error is ignored and the reading is still inserted
                    // with whatever HiveName it arrived with.
                    try
                    {
                        // Example: if rows for Address A already carry HiveName "Hive 1", the new
                        // reading is saved as "Hive 1" too, so a name set by UpdateDevice carries
                        // over to later samples.
                        var existingReader = await _sqliteConn.Table<NorvoLorReading>().Where(d => d.Address == reading.Address).FirstOrDefaultAsync();

                        if (existingReader != null)
                        {
                            reading.HiveName = existingReader.HiveName;
                        }
                        else
                            reading.HiveName = reading.Address;
                    }
                    catch { }


                    System.Console.WriteLine("before DB write");     

                    await _sqliteConn.InsertAsync(reading)
                           .ConfigureAwait(false);

                    System.Console.WriteLine("after DB write");     

            }
                catch (Exception e)
                {
                // This save method reports its failure on the console, printing the exception text
                // after this marker line.
                System.Console.WriteLine("Exception on DB write");
                System.Console.WriteLine(e);
                System.Console.WriteLine("Ouch");
            }
            }

        /// <summary>
        /// Inserts copies of the given log rows, not the caller's objects, in a single
        /// InsertAllAsync call. An empty list inserts nothing, and failures are caught and
        /// discarded.
        /// </summary>
        public async Task SaveMultipleLogReadings(List<NorvoLorLogReading> readings)
        {
            try
            {
                if (!_isInitialized || App.DatabaseWasReplaced)
                    await InitializeDataStore();

                List<NorvoLorLogReading> newReadings = new List<NorvoLorLogReading>();

                foreach (var reading in readings)
                {

                    // Copy is the reading type's own method. The copies, not the originals, are
                    // what the connection receives.
                    var nreading = reading.Copy();

                    newReadings.Add(nreading);
                }


                await _sqliteConn.InsertAllAsync(newReadings)
                       .ConfigureAwait(false);
            
            }
            catch (Exception e)
            {
            }
        }

        /// <summary>
        /// Batch form of SaveReading. Each copy gets its HiveName from the table before anything is
        /// inserted, then all copies go in with one InsertAllAsync call.
        /// </summary>
        public async Task SaveMultipleReadings(List<NorvoLorReading> readings)
        {
            try
            {

                if (!_isInitialized || App.DatabaseWasReplaced)
                    await InitializeDataStore();

                List<NorvoLorReading> newReadings = new List<NorvoLorReading>();

                foreach (var readingToSave in readings)
                {
                    var reading = readingToSave.Copy();

                    // One query per reading, run only against rows already in the table. Two
                    // readings for a new Address in the same batch both get that Address as their
                    // HiveName.
                    var existingReader = await _sqliteConn.Table<NorvoLorReading>().Where(d => d.Address == reading.Address).FirstOrDefaultAsync();

                    if (existingReader != null)
                    {
                        reading.HiveName = existingReader.HiveName;
                    }
                    else
                        reading.HiveName = readingToSave.Address;

                    newReadings.Add(reading);
                }


                await _sqliteConn.InsertAllAsync(newReadings)
                       .ConfigureAwait(false);
            
            }
            catch (Exception e)
            {
            }
        }

        /// <summary>
        /// Returns one device reading per Address, the one with the latest ReadDate, ordered newest
        /// first; an error yields an empty list.
        /// </summary>
        public async Task<IEnumerable<NorvoLorReading>> GetLatestReadings()
            {

                try
                {
                    if (!_isInitialized || App.DatabaseWasReplaced)
                        await InitializeDataStore();

                    // Loads the whole table, newest first, and filters in memory.
                    var readings = await _sqliteConn.Table<NorvoLorReading>().OrderByDescending(m => m.ReadDate).ToListAsync();

                    //  now we need to filter the data since we only wish to return a single record for each UUID.

                    List<NorvoLorReading> latestReadings = new List<NorvoLorReading>();

                    foreach (NorvoLorReading item in readings)
                    {

                        // Rows arrive newest first, so the first row seen for an Address is its
                        // latest and later ones are skipped. Example: rows A@10:00, B@09:00,
                        // A@08:00 give [A@10:00, B@09:00]. Exists scans the result list for every
                        // row.
                        if (latestReadings.Exists((lr) => lr.Address == item.Address) == false)
                        {
                            latestReadings.Add(item);
                        }
                    }

                    return latestReadings;
                }
                catch (Exception e)
                {
                    return new List<NorvoLorReading>();
                }
            }

        /// <summary>
        /// Log-table counterpart of GetLatestReadings. It keeps the row with the highest Unix_Time
        /// for each UUID, and on error writes the exception to the console before returning an
        /// empty list.
        /// </summary>
        public async Task<IEnumerable<NorvoLorLogReading>> GetLatestLogReadings()
        {

            try
            {
                if (!_isInitialized || App.DatabaseWasReplaced)
                    await InitializeDataStore();

                var readings = await _sqliteConn.Table<NorvoLorLogReading>().OrderByDescending(m => m.Unix_Time).ToListAsync();

                //  now we need to filter the data since we only wish to return a single record for each UUID.

                List<NorvoLorLogReading> latestReadings = new List<NorvoLorLogReading>();

                foreach (NorvoLorLogReading item in readings)
                {

                    if (latestReadings.Exists((lr) => lr.UUID == item.UUID) == false)
                    {
                        latestReadings.Add(item);
                    }
                }

                return latestReadings;
            }
            catch (Exception e)
            {
                Console.WriteLine(e);
                return new List<NorvoLorLogReading>();
            }
        }

        /// <summary>
        /// Returns the first stored reading for the Address, null when no row matches, or a new
        /// empty NorvoLorReading when the query throws. Callers therefore meet both null and empty
        /// objects.
        /// </summary>
        public async Task<NorvoLorReading> GetDeviceInfo(string deviceId)
            {
                NorvoLorReading latestReadings = new NorvoLorReading();
                try
                {

                    if (!_isInitialized || App.DatabaseWasReplaced)
                        await InitializeDataStore();

                    // No ordering is applied, so which matching row comes back is left to SQLite.
                    latestReadings = await _sqliteConn.Table<NorvoLorReading>().Where(d => d.Address == deviceId).FirstOrDefaultAsync();

                    return latestReadings;

                }
                catch (Exception e)
                {
                    return new NorvoLorReading();
                }
            }

            /// <summary>
            /// Renames a device by writing deviceName into HiveName on every stored reading with
            /// that Address. SaveReading then copies this name onto later samples.
            /// </summary>
            public async Task UpdateDevice(string deviceId, string deviceName)
            {

            try
            {

                if (!_isInitialized || App.DatabaseWasReplaced)
                    await InitializeDataStore();

                var latestReadings = await _sqliteConn.Table<NorvoLorReading>().Where(d => d.Address == deviceId).ToListAsync();

                latestReadings.ForEach(d => d.HiveName = deviceName);

                await _sqliteConn.UpdateAllAsync(latestReadings);
                    // Raised once UpdateAllAsync returns without throwing, even when no rows
                    // matched and nothing changed.
                    App.ListNeedsUpdating = true;
                
            }
            catch (Exception e)
            {

            }

        }

        /// <summary>
        /// Returns every log row in whatever order SQLite yields, or an empty list on error.
        /// </summary>
        public async Task<IEnumerable<NorvoLorLogReading>> GetAllLogReadings()
        {
            try
            {
                if (!_isInitialized || App.DatabaseWasReplaced)
                    await InitializeDataStore();

                return await _sqliteConn.Table<NorvoLorLogReading>().ToListAsync();
            
        }
        catch (Exception e)
            {
            return new List<NorvoLorLogReading>();
        }
            }

        /// <summary>
        /// Returns all log rows whose UUID equals the argument, in no set order, or an empty list
        /// on error.
        /// </summary>
        public async Task<IEnumerable<NorvoLorLogReading>> GetAllLogReadingsUUID(string UUID)
        {
            try
            {
                if (!_isInitialized || App.DatabaseWasReplaced)
                    await InitializeDataStore();

                var allReadings = await _sqliteConn.Table<NorvoLorLogReading>().Where(d => d.UUID == UUID).ToListAsync();
                return allReadings;
            }
            catch (Exception e)
            {
                return new List<NorvoLorLogReading>();
            }
        }

        /// <summary>
        /// Returns every device reading with the newest ReadDate first, or an empty list on error.
        /// </summary>
        public async Task<IEnumerable<NorvoLorReading>> GetAllReadings()
            {
                try
                {
                    if (!_isInitialized || App.DatabaseWasReplaced)
                        await InitializeDataStore();

                    return await _sqliteConn.Table<NorvoLorReading>().OrderByDescending(m => m.ReadDate).ToListAsync();
                
            }
            catch (Exception e)
                {
                    return new List<NorvoLorReading>();
                }
            }

        /// <summary>
        /// Inserts a Note row for a device. It clones the measurement fields of the last row
        /// returned for that UUID, replaces the times with ones derived from logTime and puts Tag
        /// in Notes, then adds the row to App.UUIDSpecificLogReadings.
        /// </summary>
        public async Task saveTag(string UUID, DateTime logTime, string Tag)
        {
            Console.WriteLine(logTime.ToString() + Tag);
            try
            {
                if (!_isInitialized || App.DatabaseWasReplaced)
                    await InitializeDataStore();

                var allReadings = await _sqliteConn.Table<NorvoLorLogReading>().Where(d => d.UUID == UUID).ToListAsync();

                // With no rows for the UUID this is -1, so the indexing below throws and the catch
                // prints its marker without inserting anything.
                int lastReading = allReadings.Count - 1;
                NorvoLorLogReading tagReading = new NorvoLorLogReading();


                tagReading.ApplicationVersion = allReadings[lastReading].ApplicationVersion;
                tagReading.Battery = allReadings[lastReading].Battery;
                tagReading.DownloadTimeStamp = allReadings[lastReading].DownloadTimeStamp;
                tagReading.Humidity = allReadings[lastReading].Humidity;
                tagReading.loggingPeriod = allReadings[lastReading].loggingPeriod;
                tagReading.Metric = allReadings[lastReading].Metric;
                tagReading.Model = allReadings[lastReading].Model;
                // ReadingId is copied along with the measurements; the RecordType copied here is
                // replaced by "Note" further down.
                tagReading.ReadingId = allReadings[lastReading].ReadingId;
                tagReading.RecordType = allReadings[lastReading].RecordType;
                tagReading.Sample = allReadings[lastReading].Sample;
                tagReading.ScaledWeight = allReadings[lastReading].ScaledWeight;
                tagReading.secondsDownloaded = allReadings[lastReading].secondsDownloaded;
                tagReading.Signal = allReadings[lastReading].Signal;
                tagReading.Temperature = allReadings[lastReading].Temperature;
                tagReading.UUID = allReadings[lastReading].UUID;
                tagReading.Weight = allReadings[lastReading].Weight;
                tagReading.WeightL = allReadings[lastReading].WeightL;
                tagReading.WeightLRaw = allReadings[lastReading].WeightLRaw;
                tagReading.WeightR = allReadings[lastReading].WeightR;
                tagReading.WeightRRaw = allReadings[lastReading].WeightRRaw;
                tagReading.WeightScaleFactor = allReadings[lastReading].WeightScaleFactor;

                // offset is UTC minus local time, so adding it reads logTime as a local clock
                // value and moves it to the same instant on the UTC clock. In a zone at UTC+2,
                // logTime 10:00 becomes syncTime 08:00.
                DateTime localReadTime = DateTime.Now.ToLocalTime();
                TimeSpan offset = DateTime.Now.ToUniversalTime() - localReadTime;
                DateTime syncTime = logTime.Add(offset);

                // ConvertDateTime2Unix ignores DateTimeKind, so unixTime counts seconds up to
                // 08:00 read as UTC. Converting back and then to local time yields 10:00 again as
                // readDate in that zone.
                int unixTime = ConvertDateTime2Unix(syncTime);
                DateTime unixTime2 = ConvertUnix2DateTime(unixTime);
                DateTime readDate = unixTime2.ToLocalTime();

                // This second conversion reads the local 10:00 as though it were UTC, so
                // Excel_Time follows the local wall clock. Seconds become days by dividing by
                // 86400, then the fixed 25569 is added; for example, 43200 seconds gives 25569.5.
                int ExcelTimeFromAdjustedTime = ConvertDateTime2Unix(readDate);
                tagReading.Excel_Time = (ExcelTimeFromAdjustedTime / 86400.0) + 25569;
                // readDate is already local, so ToLocalTime leaves it unchanged. The stamp is
                // month/day/two-digit year plus 24-hour time, with separators taken from the
                // current culture.
                tagReading.TimeStamp = readDate.ToLocalTime().ToString("MM/dd/yy HH:mm:ss");
                tagReading.Unix_Time = unixTime;
                tagReading.RecordType = "Note";
                tagReading.Notes = Tag;

                Console.WriteLine("*Tag");
                await _sqliteConn.InsertAsync(tagReading)
                    .ConfigureAwait(false);

                // Reached only after the insert succeeds, so the in-memory list gains only tags
                // that were actually stored.
                App.UUIDSpecificLogReadings.Add(tagReading);

            }
            catch (Exception e)
            {
                Console.WriteLine("error SaveTag");

            }

        }

        /// <summary>
        /// Seconds from the Unix epoch, taken from the clock values alone because DateTime
        /// subtraction ignores Kind. Convert.ToInt32 rounds fractional seconds to the nearest whole
        /// number and throws OverflowException outside the int range.
        /// </summary>
        private int ConvertDateTime2Unix(DateTime DotNetTime)
        {
            return Convert.ToInt32((DotNetTime.Subtract(new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc))).TotalSeconds);
        }

        /// <summary>
        /// Inverse direction: adds the seconds to the UTC epoch and returns local time, so 0 gives
        /// the epoch's midnight UTC expressed in the device's zone.
        /// </summary>
        private DateTime ConvertUnix2DateTime(int UnixTime)
        {
            return new DateTime(1970, 1, 1, 0, 0, 0, 0, System.DateTimeKind.Utc).AddSeconds(UnixTime).ToLocalTime();
        }

        /// <summary>
        /// Does not initialise the store itself, so it needs an earlier call that opened
        /// _sqliteConn. Before that the field is null and the call throws to its caller.
        /// </summary>
        public async Task Vacuum()
        {
            await _sqliteConn.ExecuteAsync("VACUUM");

        }

        /// <summary>
        /// Ensures the store is initialised, then queries device readings whose Address equals a
        /// fixed literal. Errors are caught and discarded.
        /// </summary>
        public async Task BuyTime()
        {
            try
            {

                if (!_isInitialized || App.DatabaseWasReplaced)
                    await InitializeDataStore();

                var allReadings = await _sqliteConn.Table<NorvoLorReading>().Where(d => d.Address == "12:34:56").ToListAsync();


            }
            catch (Exception e)
            {

            }
        }
        
    }
}
