/*
 * Lists the online service's calls, each returning its response as a string for the caller to
 * parse. The calls fetch, create, reassign and delete users, apiaries, hives and devices, post log
 * readings, log entries and notes, and query a device's data between two times.
 */
using System.Collections.Generic;
using System.Threading.Tasks;

namespace NorvoLor
{
    /// <summary>
    /// The online service's calls, as RestService makes them; BIOItemManager forwards to it.
    /// </summary>
    public interface IRestService
    {
        Task<string> GetBIODeviceAsync(string UUID);
        /// <summary>
        /// The times are ints, so each is a whole number of seconds no larger than Int32.MaxValue.
        /// </summary>
        Task<string> GetBIODeviceDataAsync(string Bio_DestinationDeviceUuid, int Start_Unix_TOD, int End_Unix_TOD);
        /// <summary>
        /// The range is as in GetBIODeviceDataAsync, with Start_Record and Maximum_Record added to
        /// it.
        /// </summary>
        Task<string> GetBIODeviceDataAsyncPartial(string Bio_DestinationDeviceUuid, int Start_Unix_TOD, int End_Unix_TOD, int Start_Record, int Maximum_Record);
        Task<string> GetBIOApiaryAsync(string UserEmail);
        Task<string> GetBIOHiveAsync(string UserEmail);
        Task<string> GetBIOUserAsync(string UserEmail, string UserPassword);
        Task<string> PostBIOAsync(List<NorvoLorLogReading> LogEmailReading, string Bio_DestinationDeviceUuid, string deviceName);
        Task<string> PokeBioDataAsync(NorvoLorReading dataReading);
        Task<string> CreateBioUser(string UserEmail, string UserPassword);
        Task<string> CreateBioApiary(string UserUUID, string Apiary, string ApiaryZip, string countryCode);
        /// <summary>
        /// Hive and device creation take the user's email and password on each call, while apiary
        /// creation takes a user UUID.
        /// </summary>
        Task<string> CreateBioHive(string UserEmail, string UserPassword, string apiary_uuid, string Hive);
        Task<string> CreateBioDevice(string UserEmail, string UserPassword, string Apiary, string HiveUuid, string UUID, string model, string hivePositionID);
        Task<string> ReassignBioDevice(string UUID, string ApiaryUuid, string HiveUuid);
        Task<string> DeleteBioApiary(string UserEmail, string UserPassword, string Apiary);
        Task<string> DeleteBioHive(string UserEmail, string UserPassword, string Hive);
        Task<string> DeleteBioDevice(string UserEmail, string UserPassword, string Device);
        Task<string> PostLogEntryAsync(string LogEntry, string version);
        Task<string> PostNoteEntryAsync(string UserName, string DeviceID, int NoteTimestamp, string Note);
    }
}
