 /*
  * Passes calls for devices, device data, apiaries, hives, users, log entries and notes straight
  * to an injected IRestService. Every public method hands its arguments on unchanged and in the
  * same order, and returns the service's Task<string> without awaiting it. The caller therefore
  * gets the service's own result or fault. The only state is the service reference, set once in
  * the constructor.
  */
 using System;
  using System.Net.Http;
  using System.Net.Http.Headers;
  using System.Threading.Tasks;
  using System.Collections.Generic;

  namespace NorvoLor
  {
  	public class BIOItemManager
  	{
  		/// <summary>
  		/// Shared by every method and never reassigned after construction.
  		/// </summary>
  		IRestService restService;

  		/// <summary>
  		/// The instance given here serves all calls made through this manager, so swapping in a
  		/// different IRestService changes where every request goes.
  		/// </summary>
  		public BIOItemManager (IRestService service)
  		{
  			restService = service;
  		}

		public Task<string> GetBIODeviceAsync (string UUID)
  		{
  			 return restService.GetBIODeviceAsync (UUID);
  		}

		/// <summary>
		/// The start and end values are int Unix times. No check is made that start precedes end
		/// before they reach the service.
		/// </summary>
		public Task<string> GetBIODeviceDataAsync (string Bio_DestinationDeviceUuid, int Start_Unix_TOD, int End_Unix_TOD)
		{
			return restService.GetBIODeviceDataAsync (Bio_DestinationDeviceUuid, Start_Unix_TOD, End_Unix_TOD);
		}

		/// <summary>
		/// Same as GetBIODeviceDataAsync, plus Start_Record and Maximum_Record, which are forwarded
		/// as given with no bounds check.
		/// </summary>
		public Task<string> GetBIODeviceDataAsyncPartial (string Bio_DestinationDeviceUuid, int Start_Unix_TOD, int End_Unix_TOD, int Start_Record, int Maximum_Record)
		{
			return restService.GetBIODeviceDataAsyncPartial (Bio_DestinationDeviceUuid, Start_Unix_TOD, End_Unix_TOD, Start_Record, Maximum_Record);
		}

		public Task<string> GetBIOApiaryAsync (string UserEmail)
		{
			return restService.GetBIOApiaryAsync (UserEmail);
		}

		public Task<string> GetBIOHiveAsync (string UserEmail)
		{
			return restService.GetBIOHiveAsync (UserEmail);
		}

		/// <summary>
		/// Email and password are forwarded as plain strings; nothing is hashed or stored in this
		/// class.
		/// </summary>
		public Task<string> GetBIOUserAsync (string UserEmail, string UserPassword)
		{
			return restService.GetBIOUserAsync (UserEmail,UserPassword);
		}

  		/// <summary>
  		/// The list reference is handed over as is; no copy is made in this method.
  		/// </summary>
  		public Task<string> PostBIOAsync (List<NorvoLorLogReading> LogEmailReading, string Bio_DestinationDeviceUuid, string deviceName)
  		{
  			 return restService.PostBIOAsync (LogEmailReading, Bio_DestinationDeviceUuid, deviceName);
  		}

		public Task<string> PokeBioDataAsync (NorvoLorReading dataReading)
		{
			return restService.PokeBioDataAsync (dataReading);
		}

		public Task<string> CreateBioUser(string UserEmail, string UserPassword)
		{
			return restService.CreateBioUser(UserEmail, UserPassword);
		}

		public Task<string> CreateBioApiary(string UserUUID, string Apiary, string ApiaryZip, string countryCode)
		{
			return restService.CreateBioApiary(UserUUID, Apiary, ApiaryZip, countryCode);
		}

		public Task<string> CreateBioHive(string UserEmail, string UserPassword, string Apiary, string Hive)
		{

			return restService.CreateBioHive(UserEmail, UserPassword, Apiary, Hive);
		}

		public Task<string> CreateBioDevice(string UserEmail, string UserPassword, string Apiary, string Hive, string UUID, string model, string hivePositionID)
		{
			return restService.CreateBioDevice(UserEmail, UserPassword, Apiary, Hive, UUID, model, hivePositionID);
		}

		/// <summary>
		/// Task&lt;String&gt; is the same type as Task&lt;string&gt;; the keyword and the System
		/// type name are aliases.
		/// </summary>
		public Task<String> ReassignBioDevice(string UUID, string ApiaryUuid, string HiveUuid)
		{
			return restService.ReassignBioDevice (UUID, ApiaryUuid, HiveUuid);
		}

		public Task<string> DeleteBioApiary(string UserEmail, string UserPassword, string Apiary)
		{
			return restService.DeleteBioApiary(UserEmail, UserPassword, Apiary);
		}

		public Task<string> DeleteBioHive(string UserEmail, string UserPassword, string Hive)
		{
			return restService.DeleteBioHive(UserEmail, UserPassword, Hive);
		}

		public Task<string> DeleteBioDevice(string UserEmail, string UserPassword, string Device)
		{
			return restService.DeleteBioDevice(UserEmail, UserPassword, Device);
		}

		public Task<string> PostLogEntryAsync (string LogEntry, string version)
		{
			return restService.PostLogEntryAsync (LogEntry, version);
		}

		public Task<string> PostNoteEntryAsync(string UserName, string DeviceID, int NoteTimestamp, string Note)
		{
			return restService.PostNoteEntryAsync(UserName, DeviceID, NoteTimestamp, Note);
		}


  	}
  }
