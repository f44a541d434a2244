/*
 * Nested classes shaped like JSON responses, for Newtonsoft.Json to deserialize into. Each
 * response class wraps the same envelope of code, message and output_format around a payload that
 * is a single object or a list. Property names are lowercase with underscores so they match the
 * JSON keys directly, and most numeric or flag values are kept as strings. parseVariable reads one
 * quoted value out of raw JSON text by string search, without deserializing.
 */
using System.Net.Http;
using Newtonsoft.Json;
using System;
using System.Net.Http.Headers;
using OxyPlot;
using OxyPlot.Series;
using OxyPlot.Axes;
using System.Collections.Generic;
using Xamarin.Forms;
using Plugin.SimpleAudioPlayer;

namespace NorvoLor
{
    public partial class HiveDetailViewModel : BaseViewModel
    {
        /// <summary>
        /// Envelope whose payload is a single user record.
        /// </summary>
        public class UserJson
        {
            public string code { get; set; }
            public string message { get; set; }
            public string output_format { get; set; }
            public UserData payload { get; set; }
        }

        public class UserData
        {
            public string id { get; set; }
            public string uuid { get; set; }
            public string username { get; set; }
            public string first_name { get; set; }
            public string last_name { get; set; }
        }

        /// <summary>
        /// Envelope whose payload is a single device, with its readings nested inside.
        /// </summary>
        public class DeviceInputsJson
        {
            public string code { get; set; }
            public string message { get; set; }
            public string output_format { get; set; }
            public DeviceInfo payload { get; set; }

        }

        public class DeviceInfo
        {
            public string device_uuid { get; set; }
            public string api_id { get; set; }
            public string vendor { get; set; }
            public string firmware { get; set; }
            public string total_timestamps { get; set; }

            /// <summary>
            /// Holds one entry per reading taken by the device; each entry is a DeviceInputsData.
            /// </summary>
            public IList<DeviceInputsData> device_data { get; set; }

        }

        /// <summary>
        /// A single device reading. Only timestamp is typed as int; the sensor values arrive as
        /// strings and must be parsed before any arithmetic or plotting.
        /// </summary>
        public class DeviceInputsData
        {
            public int timestamp { get; set; }
            public string sample { get; set; }
            public string battery_charge { get; set; }
            public string temperature { get; set; }
            public string humidity { get; set; }
            public string weight { get; set; }
            public string weightlraw { get; set; }
            public string weightrraw { get; set; }
        }




        /// <summary>
        /// Unlike UserJson, the payload here is a list, so an array of apiaries maps to it.
        /// </summary>
        public class ApiaryJson
        {
            public string code { get; set; }
            public string message { get; set; }
            public string output_format { get; set; }
            public IList<ApiaryData> payload { get; set; }
        }

        public class ApiaryData
        {
            public string id { get; set; }
            public string created { get; set; }
            public string uuid { get; set; }
            public string name { get; set; }
            public string zipcode { get; set; }
            public string country_code { get; set; }
            public string latitude { get; set; }
            public string longitude { get; set; }
            public string is_read_public { get; set; }
            public string data_last_received { get; set; }
            public string data_last_uploaded { get; set; }
            public string privilege { get; set; }

        }

        /// <summary>
        /// The payload is a list of hives, each carrying the uuid and name of its apiary.
        /// </summary>
        public class HiveJson
        {
            public string code { get; set; }
            public string message { get; set; }
            public string output_format { get; set; }
            public IList<HiveData> payload { get; set; }
        }


        public class HiveData
        {
            public string id { get; set; }
            public string created { get; set; }
            public string uuid { get; set; }
            public string apiary_uuid { get; set; }
            public string name { get; set; }
            public string description { get; set; }
            public string data_last_received { get; set; }
            public string data_last_uploaded { get; set; }
            public string apiary_name { get; set; }
            public string zipcode { get; set; }
            public string privilege { get; set; }

        }

        /// <summary>
        /// Envelope for the reply to creating an apiary; the payload echoes back the new apiary's
        /// fields.
        /// </summary>
        public class CreateApiaryJson
        {
            public string code { get; set; }
            public string message { get; set; }
            public string output_format { get; set; }
            public CreateApiaryData payload { get; set; }
        }


        public class CreateApiaryData
        {
            public string apiary_uuid { get; set; }
            public string zipcode { get; set; }
            public string apiary_name { get; set; }
            public string latitude { get; set; }
            public string longitude { get; set; }
            public string is_read_public { get; set; }
            public string privilege { get; set; }
        }

        public class CreateHiveJson
        {
            public string code { get; set; }
            public string message { get; set; }
            public string output_format { get; set; }
            public CreateHiveData payload { get; set; }
        }

        public class CreateHiveData
        {
            public string uuid { get; set; }
            public string name { get; set; }
            public string data_last_received { get; set; }
            public string apiary_uuid { get; set; }
            public string zipcode { get; set; }
            public string apiary_name { get; set; }
            public string privilege { get; set; }
        }

        /// <summary>
        /// Has only the envelope fields and no payload, so any data sent back in this reply is not
        /// captured.
        /// </summary>
        public class CreateDeviceJson
        {
            public string code { get; set; }
            public string message { get; set; }
            public string output_format { get; set; }
        }

        public class CreateDeviceData
        {
            public string uuid { get; set; }
            public string name { get; set; }
            public string data_last_received { get; set; }
            public string apiary_uuid { get; set; }
            public string zipcode { get; set; }
            public string apiary_name { get; set; }
            public string privilege { get; set; }
        }

        /// <summary>
        /// Envelope whose payload is one device, including the hive and apiary it belongs to.
        /// </summary>
        public class DeviceJson
        {
            public string code { get; set; }
            public string message { get; set; }
            public string output_format { get; set; }
            public DeviceData payload { get; set; }
        }

        public class DeviceData
        {
            public string uuid { get; set; }
            public string created { get; set; }
            public string name { get; set; }
            public string vendor { get; set; }
            public string model { get; set; }
            public string data_last_received { get; set; }
            public string data_last_upload_timestamp { get; set; }
            public string max_sample { get; set; }
            public string hive_uuid { get; set; }
            public string hive_name { get; set; }
            public string apiary_uuid { get; set; }
            public string apiary_name { get; set; }
            public string zipcode { get; set; }
            public string country_code { get; set; }

        }


        /// <summary>
        /// Returns the text between the first pair of double quotes that follows the first colon
        /// after the first occurrence of _label. For {"code":"200"} with label "code", the label is
        /// found at 2 and the colon at 7. The opening quote is at 8, so the value starts at 9, and
        /// the next quote is 3 characters on, which yields "200".
        /// </summary>
        public string parseVariable(string _jsonString, string _label)
        {


            // Returns the string "-1" when the label does not appear anywhere in the text, so
            // callers must check for that value rather than for null.
            if (_jsonString.Contains(_label))
            {
                int index = _jsonString.IndexOf(_label);
                // The colon is searched in the substring that starts at the label, and index is
                // added back to turn the result into a position in the full string.
                int subIndex = _jsonString.Substring(index).IndexOf(":")+index;
                // Adding 1 skips past the opening quote, so valueIndex points at the first
                // character of the value.
                int valueIndex = _jsonString.Substring(subIndex).IndexOf("\"") + subIndex + 1;
                // This is an offset from valueIndex, not an absolute position, which is why it
                // serves directly as the length in the Substring call below.
                int valueIndex2 = _jsonString.Substring(valueIndex).IndexOf("\"");
                // Reads the characters up to the closing quote; escaped quotes inside a value are
                // not treated specially.
                return _jsonString.Substring(valueIndex, valueIndex2);
            }
            return "-1";
        }


    }
}
