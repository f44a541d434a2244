/*
 * Wraps a beekeeping web API behind one shared HttpClient. GET methods fetch users, apiaries,
 * hives, devices and device readings, and POST, PUT and DELETE methods create, reassign and remove
 * those entities. Two methods upload logged readings and notes as JSON built by hand. Every
 * request joins a relative path onto the base from apiAddress and carries the header set in the
 * constructor, so the constructor must run before any call. Non-success statuses and caught
 * exceptions come back as strings: reads return an empty string, and writes return the response
 * body, an empty string or a fixed status text.
 */
using System;
using NorvoLor;

using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using System.Threading.Tasks;
using System.Net.Http;
using System.Text;

namespace NorvoLor
{
    public class RestService : IRestService
    {
        /// <summary>
        /// Created once in the constructor and reused by every method, so the default header added
        /// there goes out with every request.
        /// </summary>
        HttpClient client;
        public List<BIOItem> Items { get; private set; }

        /// <summary>
        /// Evaluated on every access, so a change to NORVOLOR_API takes effect on the next call;
        /// when the variable is unset the fixed default base is used. Paths such as
        /// "hives?username=" are appended directly, so any override must end with a slash.
        /// </summary>
        string apiAddress => Environment.GetEnvironmentVariable("NORVOLOR_API") ?? "https://app.beekeeping.io/api_v2/";


        public RestService()
        {
            client = new HttpClient();
            // Added to DefaultRequestHeaders rather than to each request, so every GET, POST, PUT
            // and DELETE below carries it without further code.
            client.DefaultRequestHeaders.Add("license_key", "LICENSE_KEY_PLACEHOLDER");
            // Responses larger than this many bytes fail while being buffered; the exception lands
            // in each method's catch, so reads return an empty string.
            client.MaxResponseContentBufferSize = 999999;
        }

        /// <summary>
        /// Looks a device up by its api_id and returns the raw response body, or an empty string on
        /// a non-success status or a caught exception, so callers cannot tell the two apart.
        /// </summary>
        public async Task<string> GetBIODeviceAsync(string UUID)
        {
            string content = "";

            // A null UUID is sent as an empty api_id. EscapeDataString percent-encodes reserved
            // characters, braces included, so string.Format, which has no placeholder here,
            // returns the text unchanged.
            Uri uri = new Uri(string.Format(apiAddress + "devices?api_id=" + Uri.EscapeDataString(UUID ?? ""), string.Empty));
            try
            {
                HttpResponseMessage response = await client.GetAsync(uri);
                // A non-success status leaves content empty instead of throwing.
                if (response.IsSuccessStatusCode)
                {
                    content = await response.Content.ReadAsStringAsync();
                }
            }
            catch (Exception ex)
            {
            }
            return content;
        }


        /// <summary>
        /// Fetches readings for one device between two Unix-second bounds, both always sent even
        /// when zero, and returns the raw body or an empty string.
        /// </summary>
        public async Task<string> GetBIODeviceDataAsync(string Bio_DestinationDeviceUuid, int Start_Unix_TOD, int End_Unix_TOD)
        {
            string content = "";
            StringBuilder sb = new StringBuilder();
            sb.Append(apiAddress + @"device_inputs?device_uuid=" + Uri.EscapeDataString(Bio_DestinationDeviceUuid ?? ""));
            sb.Append(@"&min_timestamp=" + Start_Unix_TOD.ToString());
            sb.Append(@"&max_timestamp=" + End_Unix_TOD.ToString());
            // The text has no format placeholder, so Format passes it through unchanged.
            Uri uri = new Uri(string.Format(sb.ToString(), string.Empty));
            try
            {
                HttpResponseMessage response = await client.GetAsync(uri);
                if (response.IsSuccessStatusCode)
                {
                    content = await response.Content.ReadAsStringAsync();

                }
            }
            catch (Exception ex)
            {
            }
            return content;
        }

        //device_uuid::<device_uuid> (required)
        //min_timestamp:: <unix_timestamp> (optional)
        //max_timestamp:: <unix_timestamp> (optional)
        //offset::(optional)
        //limit::(optional)

        public async Task<string> GetBIODeviceDataAsyncPartial(string Bio_DestinationDeviceUuid, int Start_Unix_TOD, int End_Unix_TOD, int Start_Record, int Maximum_Record)
        {
            string content = "";
            StringBuilder sb = new StringBuilder();
            sb.Append(apiAddress + @"device_inputs?device_uuid=" + Uri.EscapeDataString(Bio_DestinationDeviceUuid ?? ""));
            sb.Append(@"&min_timestamp=" + Start_Unix_TOD.ToString());
            sb.Append(@"&max_timestamp=" + End_Unix_TOD.ToString());
            // Offset is always sent, so 0 asks for records from the first one.
            sb.Append(@"&offset=" + Start_Record.ToString());
            // A limit of 0 leaves the parameter out and the server's own default applies; any
            // other value, e.g. 50, adds "&limit=50".
            if (Maximum_Record != 0) { sb.Append(@"&limit=" + Maximum_Record.ToString()); }
            Uri uri = new Uri(string.Format(sb.ToString(), string.Empty));
            try
            {
                HttpResponseMessage response = await client.GetAsync(uri);
                if (response.IsSuccessStatusCode)
                {
                    content = await response.Content.ReadAsStringAsync();

                }
            }
            catch (Exception ex)
            {
            }
            return content;
        }

        /// <summary>
        /// Returns the apiaries listed for a username as the raw body, or an empty string on
        /// failure.
        /// </summary>
        public async Task<string> GetBIOApiaryAsync(string UserEmail)
        {
            string content = "";


            Uri uri = new Uri(string.Format(apiAddress + "apiaries?username=" + Uri.EscapeDataString(UserEmail ?? ""), string.Empty));
            try
            {
                HttpResponseMessage response = await client.GetAsync(uri);
                if (response.IsSuccessStatusCode)
                {
                    content = await response.Content.ReadAsStringAsync();

                }
            }
            catch (Exception ex)
            {
            }
            return content;
        }

        /// <summary>
        /// Returns the hives for a username as the raw body, or an empty string on failure.
        /// </summary>
        public async Task<string> GetBIOHiveAsync(string UserEmail)
        {
            string content = "";
            Uri uri = new Uri(string.Format(apiAddress + "hives?username=" + Uri.EscapeDataString(UserEmail ?? ""), string.Empty));
            List<string> HiveArray = new List<string>();

            try
            {
                HttpResponseMessage response = await client.GetAsync(uri);
                if (response.IsSuccessStatusCode)
                {
                    content = await response.Content.ReadAsStringAsync();

                }
            }
            catch (Exception ex)
            {
            }
            return content;
        }


        /// <summary>
        /// Queries a user by username, and by password too when one is given; returns the raw body
        /// or an empty string.
        /// </summary>
        public async Task<string> GetBIOUserAsync(string UserEmail, string UserPassword)
        {
            string content = "";
            string UserURL = "";

            // Only an exact empty string drops the password; a null password goes to the else
            // branch and is sent as an empty "&password=".
            if (UserPassword == "") { UserURL = "users?username=" + Uri.EscapeDataString(UserEmail ?? ""); }
            else
            {
                UserURL = "users?username=" + Uri.EscapeDataString(UserEmail ?? "") + "&password=" + Uri.EscapeDataString(UserPassword ?? "");
            }


            Uri uri = new Uri(string.Format(apiAddress + UserURL, string.Empty));
            try
            {
                HttpResponseMessage response = await client.GetAsync(uri);
                if (response.IsSuccessStatusCode)
                {
                    content = await response.Content.ReadAsStringAsync();

                }
            }
            catch (Exception ex)
            {
            }
            return content;
        }

        /// <summary>
        /// Serialises a list of readings into one JSON upload for a device and POSTs it to the
        /// devices path. The model code from the first reading chooses which measurement fields a
        /// logged-data record carries, and RecordType chooses among five record shapes. Returns the
        /// response body on success, an empty string on a non-success status, or a fixed exception
        /// text.
        /// </summary>
        public async Task<string> PostBIOAsync(List<NorvoLorLogReading> LogEmailReading, string Bio_DestinationDeviceUuid, string deviceName)
        {
            StringBuilder sb = new StringBuilder();
            string responseText = "";
            string response2Text = "";
            string responseOut = "Fail";

            // Default code used when no pattern below matches or the first reading cannot be read.
            string newModel = "41";
            try
            {
                // The checks run in sequence and are not else-linked, so the last matching pattern
                // wins. An empty list throws on [0], which the catch swallows, leaving the default
                // in place.
                if (LogEmailReading[0].Model.Contains("41-")) { newModel = "41"; }
                if (LogEmailReading[0].Model.Contains("42-")) { newModel = "42"; }
                if (LogEmailReading[0].Model.Contains("43-")) { newModel = "43"; }
                if (LogEmailReading[0].Model.Contains("47-")) { newModel = "47"; }
                if (LogEmailReading[0].Model.Contains("49-")) { newModel = "49"; }
                if (LogEmailReading[0].Model.Contains("52-")) { newModel = "52"; }
                if (LogEmailReading[0].Model.Contains("56-")) { newModel = "56"; }
                if (LogEmailReading[0].Model.Contains("57-")) { newModel = "57"; }
                if (LogEmailReading[0].Model.Contains("58-")) { newModel = "58"; }

            }
            catch { }

            // Builds the envelope by hand: the device uuid, then a "device_data" array with one
            // object per accepted reading.
            sb.AppendLine("{");
            sb.AppendLine("\"uuid\":\"" + Bio_DestinationDeviceUuid + "\",");
            sb.AppendLine("\"device_data\":");
            sb.AppendLine("  [");
            // First drives comma placement between objects; Records counts every item, including
            // skipped ones.
            bool First = true;
            int Records = 0;

            foreach (var item in LogEmailReading)
            {
                Records += 1;
                // Items from the 999999th onward are counted but not written, which caps the array
                // size. An empty list yields an empty array.
                if (Records < 999999)
                {
                    if (item.RecordType == "Logged_Data")
                    {
                        // Each object after the first is preceded by a comma on its own line, so
                        // no trailing comma appears after the last object.
                        if (First) { sb.AppendLine("  {"); First = false; }
                        else { sb.AppendLine(","); sb.AppendLine("  {"); }

                        sb.AppendLine("     \"device_id\":\"" + deviceName + "\",");
                        // The "00" format pads to at least two digits, e.g. 7 becomes "07", while
                        // larger values keep all their digits. Every value here is sent as a JSON
                        // string.
                        sb.AppendLine("     \"timestamp\":\"" + item.Unix_Time.ToString("00") + "\",");
                        sb.AppendLine("     \"model\":\"" + item.Model + "\",");
                        sb.AppendLine("     \"vendor\":\"NorvoLor\",");
                        sb.AppendLine("     \"Sample\":\"" + item.Sample.ToString("00") + "\",");

                        // A device name containing ":G1 " overrides the model code and sends only
                        // temperature and humidity.
                        if (deviceName.Contains(":G1 "))
                        {
                            // Temperature/Humidity Logger
                            sb.AppendLine("     \"temperature\":\"" + item.Temperature.ToString("00.00") + "\",");
                            sb.AppendLine("     \"humidity\":\"" + item.Humidity.ToString("00") + "\"");
                        }
                        else
                        {
                            // newModel holds a single two-digit code, so at most one of these
                            // branches fires. In each branch the last field has no trailing comma,
                            // which keeps the object well formed. Weights use three decimals and
                            // temperature uses two.
                            if (newModel.Contains("41")) { sb.AppendLine("     \"temperature\":\"" + item.Temperature.ToString("00.00") + "\","); sb.AppendLine("     \"battery_level\":\"" + item.Battery.ToString("00") + "\""); }
                            if (newModel.Contains("42")) { sb.AppendLine("     \"temperature\":\"" + item.Temperature.ToString("00.00") + "\","); sb.AppendLine("     \"humidity\":\"" + item.Humidity.ToString("00") + "\","); sb.AppendLine("     \"battery_level\":\"" + item.Battery.ToString("00") + "\""); }
                            if (newModel.Contains("43") || newModel.Contains("57")) { sb.AppendLine("     \"temperature\":\"" + item.Temperature.ToString("00.00") + "\","); sb.AppendLine("     \"humidity\":\"" + item.Humidity.ToString("00") + "\","); sb.AppendLine("     \"weight\":\"" + item.Weight.ToString("00.000") + "\","); sb.AppendLine("     \"weightL\":\"" + item.WeightL.ToString("00.000") + "\","); sb.AppendLine("     \"weightR\":\"" + item.WeightR.ToString("00.000") + "\","); sb.AppendLine("     \"weightScaleFactor\":\"" + item.WeightScaleFactor.ToString("00.000") + "\","); sb.AppendLine("     \"battery_level\":\"" + item.Battery.ToString("00") + "\""); }
                            // For code 56, Weight is sent under the t2sm_sampling_state key rather
                            // than as a weight.
                            if (newModel.Contains("56")) { sb.AppendLine("     \"temperature\":\"" + item.Temperature.ToString("00.00") + "\","); sb.AppendLine("     \"humidity\":\"" + item.Humidity.ToString("00") + "\","); sb.AppendLine("     \"t2sm_sampling_state\":\"" + item.Weight.ToString("00") + "\","); sb.AppendLine("     \"battery_level\":\"" + item.Battery.ToString("00") + "\""); }
                            // For code 47, Humidity is sent under the t2sm_sampling_state key.
                            if (newModel.Contains("47")) { sb.AppendLine("     \"temperature\":\"" + item.Temperature.ToString("00.00") + "\","); sb.AppendLine("     \"t2sm_sampling_state\":\"" + item.Humidity.ToString("00") + "\","); sb.AppendLine("     \"battery_level\":\"" + item.Battery.ToString("00") + "\""); }
                            if (newModel.Contains("49") || newModel.Contains("58")) { sb.AppendLine("     \"temperature\":\"" + item.Temperature.ToString("00.00") + "\","); sb.AppendLine("     \"humidity\":\"" + item.Humidity.ToString("00") + "\","); sb.AppendLine("     \"weight\":\"" + item.Weight.ToString("00.000") + "\","); sb.AppendLine("     \"weightL\":\"" + item.WeightL.ToString("00.000") + "\","); sb.AppendLine("     \"weightR\":\"" + item.WeightR.ToString("00.000") + "\","); sb.AppendLine("     \"weightL2\":\"" + item.WeightL2.ToString("00.000") + "\","); sb.AppendLine("     \"weightR2\":\"" + item.WeightR2.ToString("00.000") + "\","); sb.AppendLine("     \"weightScaleFactor\":\"" + item.WeightScaleFactor.ToString("00.000") + "\","); sb.AppendLine("     \"battery_level\":\"" + item.Battery.ToString("00") + "\""); }
                        }
                        // Append rather than AppendLine, so the comma written for the next object,
                        // or the closing bracket, follows on a new line.
                        sb.Append("  }");
                    }

                    else if (item.RecordType == "Note")
                    {
                        if (First) { sb.AppendLine("  {"); First = false; }
                        else { sb.AppendLine(","); sb.AppendLine("  {"); }
                        sb.AppendLine("     \"device_id\":\"" + deviceName + "\",");
                        sb.AppendLine("     \"timestamp\":\"" + item.Unix_Time.ToString("00") + "\",");
                        sb.AppendLine("     \"model\":\"" + item.Model + "\",");
                        sb.AppendLine("     \"vendor\":\"NorvoLor\",");
                        sb.AppendLine("     \"notes\": {");
                        // Notes use ":_" between a key and its value. Existing tildes become
                        // dashes so that only converted separators are tildes. Example:
                        // "abc:_val1def:_val2" becomes "abc~val1def~val2", with two separators.
                        string Fixed_Notes = item.Notes.Replace("~", "-").Replace(":_", "~");
                        int Notescount = Fixed_Notes.Count(f => f == '~');
                        int Notesstart = 0;
                        string ConvertKey = "";
                        string ConvertValue = "";
                        // With at least one separator, each pass emits one key/value pair, and
                        // only the last pair lacks a trailing comma.
                        if (Notescount > 0)
                        {
                            for (int i = 0; i < Notescount; i++)
                            {
                                // Finds the next separator from Notesstart. On the first pass,
                                // with Notesstart 0, dd is 3 and the key is "abc", so the first
                                // key can be any length.
                                int dd = Fixed_Notes.Substring(Notesstart).IndexOf('~') + Notesstart;
                                ConvertKey = Fixed_Notes.Substring(Notesstart, dd - Notesstart);
                                if (Notescount > i + 1)
                                {
                                    // IndexOf is relative to dd+1, so dd2 ends up one before the
                                    // next separator. In the example the next tilde is at 11, so
                                    // dd2 is 10 and the value length 10-3-3 is 4, giving "val1".
                                    int dd2 = Fixed_Notes.Substring(dd + 1).IndexOf('~') + dd;
                                    ConvertValue = Fixed_Notes.Substring(dd + 1, dd2 - dd - 3);
                                    // Moves the start three characters before the next separator,
                                    // 8 in the example, so the next key is "def". This relies on
                                    // every key after the first being exactly three characters
                                    // long and on each value before the last having at least three
                                    // characters.
                                    Notesstart = dd2 - 2;
                                    sb.AppendLine("          " + JsonConvert.ToString(ConvertKey) + ":" + JsonConvert.ToString(ConvertValue) + ",");
                                }
                                else
                                {
                                    // The last value runs to the end of the text, e.g. "val2".
                                    ConvertValue = Fixed_Notes.Substring(dd + 1);
                                    sb.AppendLine("          " + JsonConvert.ToString(ConvertKey) + ":" + JsonConvert.ToString(ConvertValue));
                                }
                            }
                        }
                        else
                        {
                            // Without any ":_", the whole original note is sent under "general",
                            // tildes included.
                            ConvertKey = "general";
                            sb.AppendLine("          " + JsonConvert.ToString(ConvertKey) + ":" + JsonConvert.ToString(item.Notes));
                        }

                        sb.AppendLine("       }");
                        sb.Append("  }");
                    }

                    else if (item.RecordType == "Sample_Period")
                    {
                        if (First) { sb.AppendLine("  {"); First = false; }
                        else { sb.AppendLine(","); sb.AppendLine("  {"); }
                        sb.AppendLine("     \"device_id\":\"" + deviceName + "\",");
                        sb.AppendLine("     \"timestamp\":\"" + item.Unix_Time.ToString("00") + "\",");
                        sb.AppendLine("     \"model\":\"" + item.Model + "\",");
                        sb.AppendLine("     \"vendor\":\"NorvoLor\",");
                        sb.AppendLine("     \"Sample\":\"" + item.Sample.ToString("00") + "\",");
                        // The embedded "\n" breaks the line inside the nested object; it does not
                        // affect the JSON.
                        sb.AppendLine("     \"internal_device_log_array\": {\n       \"sample_period\": \"" + item.loggingPeriod + "\"\n     }");
                        sb.Append("  }");
                    }
                    else if (item.RecordType == "Time_Stamp")
                    {
                        if (First) { sb.AppendLine("  {"); First = false; }
                        else { sb.AppendLine(","); sb.AppendLine("  {"); }
                        sb.AppendLine("     \"device_id\":\"" + deviceName + "\",");
                        sb.AppendLine("     \"timestamp\":\"" + item.Unix_Time.ToString("00") + "\",");
                        sb.AppendLine("     \"model\":\"" + item.Model + "\",");
                        sb.AppendLine("     \"vendor\":\"NorvoLor\",");
                        sb.AppendLine("     \"Sample\":\"" + item.Sample.ToString("00") + "\",");
                        // time_stamp repeats Unix_Time without the "00" padding.
                        sb.AppendLine("     \"internal_device_log_array\": {\n       \"time_stamp\": \"" + item.Unix_Time + "\"\n     }");
                        sb.Append("  }");
                    }
                    else
                    {
                        if (First) { sb.AppendLine("  {"); First = false; }
                        else { sb.AppendLine(","); sb.AppendLine("  {"); }
                        sb.AppendLine("     \"device_id\":\"" + deviceName + "\",");
                        sb.AppendLine("     \"timestamp\":\"" + item.Unix_Time.ToString("00") + "\",");
                        sb.AppendLine("     \"model\":\"" + item.Model + "\",");
                        sb.AppendLine("     \"vendor\":\"NorvoLor\",");
                        sb.AppendLine("     \"Sample\":\"" + item.Sample.ToString("00") + "\",");
                        // Any other record type sends its Notes as an escaped JSON string.
                        sb.AppendLine("     \"internal_device_log_string\":" + JsonConvert.ToString(item.Notes));
                        sb.Append("  }");
                    }
                }

            }
            // The leading "\n" ends the last object's line, which was written with Append.
            sb.AppendLine("\n  ]");
            sb.AppendLine("}");

            responseOut = "Could not POST to MyNorvoLor.com";
            // Sent as a UTF-8 body with a JSON content type.
            HttpContent dataContent = new StringContent(sb.ToString(), Encoding.UTF8, "application/json");
            Uri uri = new Uri(string.Format(apiAddress + "devices", string.Empty));
            try
            {
                HttpResponseMessage response = await client.PostAsync(uri, dataContent);
                // The body is parsed, and a body that is not JSON, or that parses to null, throws
                // into the catch. Otherwise the raw text is returned. On a non-success status the
                // method returns response2Text, which is still empty at that point.
                if (response.IsSuccessStatusCode)
                {
                    responseText = await response.Content.ReadAsStringAsync();
                    response2Text = JsonConvert.DeserializeObject(responseText).ToString();
                    responseOut = responseText;
                }
                else { responseOut = response2Text; }
            }
            catch (Exception ex)
            {
                // Any exception from sending, reading or parsing yields this fixed text.
                responseOut = "Exception: Could not POST to MyNorvoLor.com";
            }
            return responseOut;
        }


		#region BIO - Poke BIO Function to Offload

		/// <summary>
		/// Uploads a single live reading as query parameters of a GET and returns the body or an
		/// empty string. The model string selects how many measurements are included.
		/// </summary>
		public async Task<string> PokeBioDataAsync(NorvoLorReading dataReading)
		{
			string content = "";

			
			string tempUrl = "";

			// Checked in order with Contains, so a model containing "41" takes this branch even if
			// it also contains "42". Values are appended as their ToString output.
			if (dataReading.Model.Contains("41"))
			{
				tempUrl = "norvolor_hub_upload?license_key=HUB_LICENSE_KEY_PLACEHOLDER&id=" + dataReading.Address +
					"&s=" + dataReading.RSSIValue.ToString() + "&m=" + dataReading.Model + "&v=" + dataReading.FWVersion.ToString() + "&e=" + dataReading.Elapsed.ToString() +
					"&b=" + dataReading.Battery.ToString() + "&t=" + dataReading.Temperature.ToString();
			}
			else if (dataReading.Model.Contains("42"))
			{
				tempUrl = "norvolor_hub_upload?license_key=HUB_LICENSE_KEY_PLACEHOLDER&id=" + dataReading.Address +
					"&s=" + dataReading.RSSIValue.ToString() + "&m=" + dataReading.Model + "&v=" + dataReading.FWVersion.ToString() + "&e=" + dataReading.Elapsed.ToString() +
					"&b=" + dataReading.Battery.ToString() + "&t=" + dataReading.Temperature.ToString() + "&h=" + dataReading.Humidity.ToString();
			}
			else
			{
				// Any model matching neither code also sends humidity and the left and right
				// weights.
				tempUrl = "norvolor_hub_upload?license_key=HUB_LICENSE_KEY_PLACEHOLDER&id=" + dataReading.Address +
					"&s=" + dataReading.RSSIValue.ToString() + "&m=" + dataReading.Model + "&v=" + dataReading.FWVersion.ToString() + "&e=" + dataReading.Elapsed.ToString() +
					"&b=" + dataReading.Battery.ToString() + "&t=" + dataReading.Temperature.ToString() + "&h=" + dataReading.Humidity.ToString() + "&l=" + dataReading.WeightL.ToString() + "&r=" + dataReading.WeightR.ToString();
			}
			// The full query is appended to the base, so the request goes to the base plus
			// "norvolor_hub_upload".
			Uri uri = new Uri(string.Format(apiAddress + tempUrl, string.Empty));
			try
			{
				HttpResponseMessage response = await client.GetAsync(uri);
				if (response.IsSuccessStatusCode)
				{
					content = await response.Content.ReadAsStringAsync();

				}
			}
			catch (Exception ex)
			{
			}
			return content;
		}

		#endregion

		#region User Created Entities


		/// <summary>
		/// Registers a user with a form-encoded POST. It returns the body on success, an empty
		/// string on a non-success status (PostID is still empty there), or a fixed exception text.
		/// </summary>
		public async Task<string> CreateBioUser(string UserEmail, string UserPassword)
		{

			string PostID = "";
			
			string Response = "Fail";

			// The name fields are sent as fixed values; only the username and password come from
			// the caller.
			var values = new List<KeyValuePair<string, string>>
			{
				   new KeyValuePair<string, string>("username", UserEmail),
				   new KeyValuePair<string, string>("password", UserPassword),
				   new KeyValuePair<string, string>("first_name", "1"),
				   new KeyValuePair<string, string>("last_name", "A")
			 };

			Response = "Could not POST to MyNorvoLor.com";

			Uri uri = new Uri(string.Format(apiAddress + "users", string.Empty));

			HttpContent dataContent = new FormUrlEncodedContent(values);
			try
			{
				HttpResponseMessage response = await client.PostAsync(uri, dataContent);
				if (response.IsSuccessStatusCode)
				{
					var content = await response.Content.ReadAsStringAsync();

					// The parse checks that the body is JSON; its result is not returned.
					PostID = JsonConvert.DeserializeObject(content).ToString();

					Response = content;
				}
				else
				{
					Response = PostID;
				}
			}
			catch (Exception ex)
			{
				Response = "Exception: Could not POST to MyNorvoLor.com";
			}
			return Response;
		}


		/// <summary>
		/// Creates an apiary with a form-encoded POST. It returns early, without a request, when
		/// the name, zip or user uuid is an empty string.
		/// </summary>
		public async Task<string> CreateBioApiary(string UserUUID, string Apiary, string ApiaryZip, string countryCode)
		{

			string PostID = "";

			string Response = "Fail";

			var values = new List<KeyValuePair<string, string>>
			{
				   new KeyValuePair<string, string>("name", Apiary),
				   new KeyValuePair<string, string>("zipcode", ApiaryZip),
				   new KeyValuePair<string, string>("country_code", countryCode),
				   new KeyValuePair<string, string>("user_uuid", UserUUID)
			 };

			// Only empty strings are rejected: null values and a blank country code pass through
			// to the request.
			if (Apiary == "" || ApiaryZip == "" || UserUUID == "") { return "A critical field was blank"; }

			Response = "Could not POST to MyNorvoLor.com";

			Uri uri = new Uri(string.Format(apiAddress + "apiaries", string.Empty));

			// FormUrlEncodedContent encodes each key and value, so no manual escaping is needed.
			HttpContent dataContent = new FormUrlEncodedContent(values);
			try
			{
				HttpResponseMessage response = await client.PostAsync(uri, dataContent);
				if (response.IsSuccessStatusCode)
				{
					var content = await response.Content.ReadAsStringAsync();
					
					PostID = JsonConvert.DeserializeObject(content).ToString();

					Response = content;
				}
				else
				{
					Response = PostID;
				}
			}
			catch (Exception ex)
			{
				Response = "Exception: Could not POST to MyNorvoLor.com";
			}
			return Response;

		}


		/// <summary>
		/// Creates a hive under an apiary by form POST. Only the hive name and apiary uuid are
		/// sent; the email and password parameters are not.
		/// </summary>
		public async Task<string> CreateBioHive(string UserEmail, string UserPassword, string apiary_uuid, string Hive)
		{

			string PostID = "";

			string Response = "Fail";

			var values = new List<KeyValuePair<string, string>>
			{
				   new KeyValuePair<string, string>("name", Hive),
				   new KeyValuePair<string, string>("apiary_uuid", apiary_uuid)
			 };

			// An empty name or apiary uuid returns this text before any request is made.
			if (Hive == "" || apiary_uuid == "") { return "A critical field was blank"; }

			Response = "Could not POST to MyNorvoLor.com";

			Uri uri = new Uri(string.Format(apiAddress + "hives", string.Empty));

			HttpContent dataContent = new FormUrlEncodedContent(values);
			try
			{
				HttpResponseMessage response = await client.PostAsync(uri, dataContent);
				if (response.IsSuccessStatusCode)
				{
					var content = await response.Content.ReadAsStringAsync();

					PostID = JsonConvert.DeserializeObject(content).ToString();

					Response = content;
					
				}
				else
				{
					Response = PostID;
				}
			}
			catch (Exception ex)
			{
				Response = "Exception: Could not POST to MyNorvoLor.com";
			}
			return Response;
		}


		/// <summary>
		/// Registers a device under a hive with a form POST. The UUID is used both as the name and
		/// as the api_id. The email, password and apiary parameters are not sent.
		/// </summary>
		public async Task<string> CreateBioDevice(string UserEmail, string UserPassword, string Apiary, string HiveUuid, string UUID, string model, string hivePositionID)
		{

			string PostID = "";

			string Response = "Fail";

			// The vendor is a constant. position_id is passed through as given, and it is not
			// among the fields checked below.
			var values = new List<KeyValuePair<string, string>>
			{
				   new KeyValuePair<string, string>("name", UUID),
				   new KeyValuePair<string, string>("api_id", UUID),
				   new KeyValuePair<string, string>("hive_uuid", HiveUuid),
				   new KeyValuePair<string, string>("vendor", "NorvoLor"),
				   new KeyValuePair<string, string>("model", model),
				   new KeyValuePair<string, string>("position_id", hivePositionID)


			 };

			// An empty UUID, hive uuid or model stops the call before any request.
			if (UUID == "" || HiveUuid == "" || model == "") { return "A critical field was blank"; }

			// Writes each pair to the console in KeyValuePair's "[key, value]" form before
			// sending.
			foreach (var item in values)
			{
				Console.WriteLine(item.ToString());
			}


			Response = "Could not POST to MyNorvoLor.com";

			Uri uri = new Uri(string.Format(apiAddress + "devices", string.Empty));

			HttpContent dataContent = new FormUrlEncodedContent(values);
			try
			{
				HttpResponseMessage response2 = await client.PostAsync(uri, dataContent);
				if (response2.IsSuccessStatusCode)
				{
					string content = "";

					// If reading the body throws, content receives a marker text, which then goes
					// through the same JSON parse below.
					try
					{ 
						content = await response2.Content.ReadAsStringAsync();
					}
					catch
					{
						content = "Crash during ReadAsStringAsync";
					}

					// Text that is not JSON throws here into the outer catch, which sets the
					// exception message.
					PostID = JsonConvert.DeserializeObject(content).ToString();

					Response = content;

				}
				else
				{
					Response = PostID;
				}
			}
			catch (Exception ex)
			{
				Response = "Exception: Could not POST to MyNorvoLor.com";
			}
			return Response;
		}


		/// <summary>
		/// Moves a device to another hive with a form-encoded PUT to the devices path. Only
		/// device_uuid and hive_uuid are sent; ApiaryUuid is not.
		/// </summary>
		public async Task<string> ReassignBioDevice(string UUID, string ApiaryUuid, string HiveUuid)
		{

			string PostID = "";

			string Response = "Fail";

			var values = new List<KeyValuePair<string, string>>
			{
				   new KeyValuePair<string, string>("device_uuid", UUID),
				   new KeyValuePair<string, string>("hive_uuid", HiveUuid)
			};
			Response = "Could not Put to MyNorvoLor.com";

			Uri uri = new Uri(string.Format(apiAddress + "devices", string.Empty));

			HttpContent dataContent = new FormUrlEncodedContent(values);
			try
			{
				// PUT rather than POST, so the server treats this as an update of the existing
				// device.
				HttpResponseMessage response = await client.PutAsync(uri, dataContent);
				if (response.IsSuccessStatusCode)
				{
					var content = await response.Content.ReadAsStringAsync();

					PostID = JsonConvert.DeserializeObject(content).ToString();

					Response = content;
					

				}
				else
				{
					Response = PostID;
				}
			}
			catch (Exception ex)
			{
				Response = "Exception: Could not POST to MyNorvoLor.com";
			}
			return Response;
		}


		#endregion

		#region Delete MyNorvoLor.com entities

		/// <summary>
		/// Deletes an apiary by uuid query parameter. Only the uuid is sent. Success returns the
		/// fixed "Upload successful" text instead of the body, and a non-success status returns an
		/// empty string.
		/// </summary>
		public async Task<string> DeleteBioApiary(string UserEmail, string UserPassword, string Apiary)
		{

			string PostID = "";

			string Response = "Fail";
		

			Response = "Could not POST to MyNorvoLor.com";

			// A null apiary uuid becomes an empty "uuid=" parameter.
			Uri uri = new Uri(string.Format(apiAddress + "apiaries?uuid=" + Uri.EscapeDataString(Apiary ?? ""), string.Empty));
			
			try
			{
				HttpResponseMessage response = await client.DeleteAsync(uri);
				if (response.IsSuccessStatusCode)
				{
					var content = await response.Content.ReadAsStringAsync();

					// The body is parsed only to confirm that it is JSON; a non-JSON body sends
					// the flow to the catch even after a success status.
					PostID = JsonConvert.DeserializeObject(content).ToString();

					Response = "Upload successful";

				}
				else
				{
					Response = PostID;
				}
			}
			catch (Exception ex)
			{
				Response = "Exception: Could not POST to MyNorvoLor.com";
			}
			return Response;
		}


		/// <summary>
		/// Deletes a hive by uuid in the same way as the apiary delete above, with the same return
		/// texts.
		/// </summary>
		public async Task<string> DeleteBioHive(string UserEmail, string UserPassword, string Hive)
		{

			string PostID = "";

			string Response = "Fail";


			Response = "Could not POST to MyNorvoLor.com";

			Uri uri = new Uri(string.Format(apiAddress + "hives?uuid=" + Uri.EscapeDataString(Hive ?? ""), string.Empty));

			try
			{
				HttpResponseMessage response = await client.DeleteAsync(uri);
				if (response.IsSuccessStatusCode)
				{
					var content = await response.Content.ReadAsStringAsync();

					PostID = JsonConvert.DeserializeObject(content).ToString();

					Response = "Upload successful";

				}
				else
				{
					Response = PostID;
				}
			}
			catch (Exception ex)
			{
				Response = "Exception: Could not POST to MyNorvoLor.com";
			}
			return Response;
		}

		/// <summary>
		/// Deletes a device by uuid with the same pattern: fixed success text, empty string on a
		/// non-success status, and a fixed exception text.
		/// </summary>
		public async Task<string> DeleteBioDevice(string UserEmail, string UserPassword, string Device)
		{

			string PostID = "";

			string Response = "Fail";


			Response = "Could not POST to MyNorvoLor.com";

			Uri uri = new Uri(string.Format(apiAddress + "devices?uuid=" + Uri.EscapeDataString(Device ?? ""), string.Empty));

			try
			{
				HttpResponseMessage response = await client.DeleteAsync(uri);
				if (response.IsSuccessStatusCode)
				{
					var content = await response.Content.ReadAsStringAsync();

					PostID = JsonConvert.DeserializeObject(content).ToString();

					Response = "Upload successful";

				}
				else
				{
					Response = PostID;
				}
			}
			catch (Exception ex)
			{
				Response = "Exception: Could not POST to MyNorvoLor.com";
			}
			return Response;
		}

		#endregion


		/// <summary>
		/// Posts a diagnostic log entry and the app version as form fields. It returns the body on
		/// success, an empty string on a non-success status, or a log-specific exception text.
		/// </summary>
		public async Task<string> PostLogEntryAsync(string LogEntry, string version)
		{
			string PostID = "";
			string Response = "Fail";			
						
			Response = "Could not POST to MyNorvoLor.com";

			Uri uri = new Uri(string.Format(apiAddress + "logs/mobile_app_diagnostic", string.Empty));

			try
			{
				// The form is built inside the try, so an exception while encoding the content is
				// also reported as the exception text.
				List<KeyValuePair<string, string>> KeyPair = new List<KeyValuePair<string, string>>();
				KeyPair.Add(new KeyValuePair<string, string>("description", LogEntry));
				KeyPair.Add(new KeyValuePair<string, string>("app_version", version));


				FormUrlEncodedContent content2 = new FormUrlEncodedContent(KeyPair);



				HttpResponseMessage response = await client.PostAsync(uri, content2);
				if (response.IsSuccessStatusCode)
				{
					var content = await response.Content.ReadAsStringAsync();

					PostID = JsonConvert.DeserializeObject(content).ToString();

					Response = content;
				}
				else
				{
					Response = PostID;
				}
			}
			catch (Exception ex)
			{
				Response = "Exception: Could not POST Log to MyNorvoLor.com";
			}
			return Response;
		}

		/// <summary>
		/// Posts one timestamped note for a device. The body is JSON built by hand, with the note
		/// text split into key/value pairs by the same ":_" rule PostBIOAsync uses. It returns the
		/// body, an empty string, or the exception text.
		/// </summary>
		public async Task<string> PostNoteEntryAsync(string UserName, string DeviceID, int NoteTimestamp, string Note)
		{

			string PostID = "";

						
			string Response = "Fail";

			
			StringBuilder sb = new StringBuilder();
			
			Response = "Could not POST to MyNorvoLor.com";
			Uri uri = new Uri(string.Format(apiAddress + "devices/notes", string.Empty));
			sb.AppendLine("{");
			// JsonConvert.ToString adds the quotes and escapes the value, so usernames and device
			// ids with quotes or backslashes stay valid JSON.
			sb.AppendLine("  \"username\" : " + JsonConvert.ToString(UserName) + ",");
			sb.AppendLine("  \"device_id\": " + JsonConvert.ToString(DeviceID) + ",");
			// notes is an array holding exactly one object, with the timestamp and the parsed
			// pairs.
			sb.AppendLine("  \"notes\" : [ {");
			// The integer timestamp is sent as a quoted string, matching how PostBIOAsync sends
			// its timestamps.
			sb.AppendLine("    \"timestamp\" : \"" + NoteTimestamp.ToString() + "\",");
			sb.AppendLine("     \"notes\": {");
			// The same conversion as in PostBIOAsync: "abc:_val1def:_val2" yields "abc":"val1" and
			// "def":"val2". This relies on keys after the first being three characters and on each
			// value before the last having at least three.
			string Fixed_Notes = Note.Replace("~", "-").Replace(":_", "~");
			int Notescount = Fixed_Notes.Count(f => f == '~');
			int Notesstart = 0;
			string ConvertKey = "";
			string ConvertValue = "";
			if (Notescount > 0)
			{
				for (int i = 0; i < Notescount; i++)
				{
					int dd = Fixed_Notes.Substring(Notesstart).IndexOf('~') + Notesstart;
					ConvertKey = Fixed_Notes.Substring(Notesstart, dd - Notesstart);
					if (Notescount > i + 1)
					{
						int dd2 = Fixed_Notes.Substring(dd + 1).IndexOf('~') + dd;
						ConvertValue = Fixed_Notes.Substring(dd + 1, dd2 - dd - 3);
						Notesstart = dd2 - 2;
						sb.AppendLine("          " + JsonConvert.ToString(ConvertKey) + ":" + JsonConvert.ToString(ConvertValue) + ",");
					}
					else
					{
						ConvertValue = Fixed_Notes.Substring(dd + 1);
						sb.AppendLine("          " + JsonConvert.ToString(ConvertKey) + ":" + JsonConvert.ToString(ConvertValue));
					}
				}
			}
			else
			{
				// With no ":_" in the note, the untouched text is sent under "general".
				ConvertKey = "general";
				sb.AppendLine("          " + JsonConvert.ToString(ConvertKey) + ":" + JsonConvert.ToString(Note));
			}
			sb.AppendLine("    }");
			sb.AppendLine("  } ]");
			sb.AppendLine("}");


			// The request is made only after the whole body is built, so a parse exception above
			// is thrown before any network call and outside the try.
			HttpContent dataContent = new StringContent(sb.ToString(), Encoding.UTF8, "application/json");
			try
			{
				HttpResponseMessage response = await client.PostAsync(uri, dataContent);
				if (response.IsSuccessStatusCode)
				{
					var content2 = await response.Content.ReadAsStringAsync();

					PostID = JsonConvert.DeserializeObject(content2).ToString();

					Response = content2;
				}
				else
				{
					Response = PostID;
				}
			}
			catch (Exception ex)
			{
				Response = "Exception: Could not POST to MyNorvoLor.com";
			}
			return Response;
		}


	}
}
