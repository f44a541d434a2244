/*
 * Declares the local store's asynchronous operations: reading devices' latest readings and log
 * readings, saving them, tagging and renaming devices, and deleting data broadly or per device.
 * Every method returns a Task for callers to await. DeleteSomeLogData comes in two forms, one
 * taking a reading and one a string.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace NorvoLor
{
    /// <summary>
    /// The local store as the view models reach it through DependencyService; LocalDataService
    /// is its one implementation.
    /// </summary>
    public interface IDataService
    {
        Task BuyTime();
        Task DeleteData();
        Task DeleteLogData();
        Task DeleteSomeLogData(NorvoLorReading DeviceToDelete);
        Task DeleteSomeLogData(string DeviceToDelete);
        Task DeleteSomeLogDataAndSomeDevice(NorvoLorReading DeviceToDelete);
        Task<IEnumerable<NorvoLorLogReading>> GetAllLogReadings();
        Task<IEnumerable<NorvoLorLogReading>> GetAllLogReadingsUUID(string UUID);
        Task<IEnumerable<NorvoLorReading>> GetAllReadings();
        Task<IEnumerable<NorvoLorReading>> GetLatestReadings();
        Task SaveMultipleLogReadings(List<NorvoLorLogReading> readings);
        Task SaveReading(NorvoLorReading reading);
        Task saveTag(string UUID, DateTime logTime, string Tag);
        Task UpdateDevice(string deviceId, string deviceName);
    }
}
