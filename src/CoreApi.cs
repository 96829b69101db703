using System;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Threading.Tasks;
using System.Net.Http;
using System.Collections.Generic;
using System.Text;
namespace ValraTix
{
    public class CoreApi
    {
        public string AppId = "";

        public Credentials credentials = null;

        public CoreApi(string AppId, Credentials credentials)
        {
            this.AppId = AppId;

            this.credentials = credentials;
        }


        private static readonly string USER_AGENT = "elvarex-dotnet-1.2.5";

        // One client for every call, so its connections are pooled and reused.
        private static readonly HttpClient mClient = new HttpClient();




        /// <summary>
        /// Checks the client's settings before any network traffic. A blank or whitespace-only
        /// AppId, or null credentials, throws before the request is built.
        /// </summary>
        private Task<JObject> graph(String method, Dictionary<string, object> param)
        {

            if (string.IsNullOrWhiteSpace(AppId))
            {
                throw new Exception("AppId cannot be null.");
            }
            if (credentials == null)
            {

                throw new Exception("Credentials cannot be null.");
            }


            return sendPosthttp(method, param);
        }

        public static string API_URL = "https://push-service.example/ServiceAPIAuth/ValraTix.svc/";


        /// <summary>
        /// Send request with POST method 
        /// </summary>
        /// <param name="method">Method name</param>
        /// <param name="param">parameter list</param>
        /// <returns>Result follow by JObject</returns>
        public async Task<JObject> sendPosthttp(string method, Dictionary<string, object> param)
        {

                // The method name carries its own "?$format=json" query, which is appended
                // directly to the base URL.
                string url = API_URL + method;

                using var request = new HttpRequestMessage(HttpMethod.Post, url);

                var postData = new List<KeyValuePair<string, string>>();
                // AppId is always the first field. If a caller also passes an "AppId" key, both
                // fields are sent.
                postData.Add(new KeyValuePair<string, string>("AppId", this.AppId));


                // Each value becomes one form field. A string sequence is written as a JSON array
                // text, a string-to-string dictionary as a JSON object text, and anything else
                // through ToString(). A plain string also implements IEnumerable<char>, not
                // IEnumerable<string>, so it falls through to ToString(). A null value throws
                // NullReferenceException here.
                foreach (var p in param)
                {


                    string value = String.Empty;

                    // A string[] or List<string> matches here. A sequence of any other element
                    // type, such as int[], does not match and is sent as its ToString() text.
                    var strings = p.Value as IEnumerable<string>;

                    var dictionary = p.Value as Dictionary<string, string>;

                    if (strings != null)
                    {

                        value = new JArray(strings).ToString();

                    }
                    else if (dictionary != null)
                    {

                        value = JsonConvert.SerializeObject(dictionary);
                    }
                    else
                    {

                        value = p.Value.ToString();
                    }

                    postData.Add(new KeyValuePair<string, string>(p.Key, value));


                }


                request.Content = new FormUrlEncodedContent(postData);

                // The basic-auth header is built from "user:pass" encoded as UTF-8 and then
                // Base64. For example, user "a" and password "b" give "Basic YTpi".
                String auth_string = this.credentials.Username + ":" + this.credentials.Password;
                string authHeader = "Basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes(auth_string));

                request.Headers.Add("Authorization", authHeader);

                // The User-Agent is added through Headers.Add, which parses the value. A value
                // with characters that are not valid in a product token would throw
                // FormatException.
                request.Headers.Add("User-Agent", USER_AGENT);

                // The HTTP status is not checked. An error reply whose body is not JSON makes
                // JObject.Parse throw, and a JSON error body is returned like a normal reply.
                using var res = await mClient.SendAsync(request);


                var resStr = await res.Content.ReadAsStringAsync();

                // Throws JsonReaderException if the body is empty or not a JSON object, for
                // example when the body is a top-level array.
                return JObject.Parse(resStr);

        }
        /// <summary>
        /// Fetch account device list
        /// </summary>
        /// <returns>Account's device list</returns>
        public async Task<JArray> GetDevices()
        {


            // A fresh dictionary, so only the paging defaults and AppId are sent.
            Dictionary<string, object> param = new Dictionary<string, object>();

            param = this.FixLimitOffSet(param);

            var jObj = await graph("GetDevicesPost?$format=json", param);

            JArray arrResult = null;

            // A reply without "d" gives a null result rather than an empty array. The cast throws
            // if "d" is present but is not an array.
            if (jObj.GetValue("d") != null)
                arrResult = (JArray)jObj.GetValue("d");

            return arrResult;

        }

        /// <summary>
        /// Fetch account device list with paramiter
        /// </summary>
        /// <param name="param">Key name | Data type | Description
        ///App_Name, String, Exact app name to querry
        ///App_ID, String, Exact app ID to querry
        ///Long, Accurate location for check
        ///Lat, Accurate location for check
        ///DeviceToken, String, For track specific device by Token
        ///Tag, String array, Device with specific Tag
        ///TagFilterName, String, Device with Tag filter name
        ///MinBadgeCount, int, Exact Badge number of device start from setting
        ///MaxBadgeCount, int, Maximum Exact Badge number of device start from setting
        ///MinDay, int, Last access day start from
        ///MaxDay, int, Maximum Last access day start from (For example: For query last access minimum 30 days with UTC+7 You need set Param.Add(“MinDay’, 30 + 7); For query maximum 30 days with UTC+7 You need set Param.Add(“MaxDay’, 30 + 7);
        ///Page, int, Paging: Limit is the max entry per paging
        ///Offset, int, Paging: Offset is the index to present
        /// </param>
        /// <returns>Account's device list by input parameter</returns>
        public async Task<JArray> GetDevices(Dictionary<string, object> param)
        {

            // Both helpers change the caller's dictionary. Reusing the same dictionary for a
            // second call keeps the defaults added here, and makes FixLatitude throw if the corner
            // keys are supplied again.
            param = this.FixLatitude(param);

            param = this.FixLimitOffSet(param);

            var jObj = await graph("GetDevicesPost?$format=json", param);

            JArray arrResult = null;

            if (jObj.GetValue("d") != null)
                arrResult = (JArray)jObj.GetValue("d");

            return arrResult;

        }

        /// <summary>
        /// Fetch account app list
        /// </summary>
        /// <param name="param">Key name | Data type | Description
        ///App_ID, String, Exact app ID to querry
        /// </param>
        /// <returns>Account's app list</returns>
        public async Task<JArray> GetApps(Dictionary<string, object> param)
        {


            var jObj = await graph("GetAppsPost?$format=json", param);

            JArray arrResult = null;

            if (jObj.GetValue("d") != null)
                arrResult = (JArray)jObj.GetValue("d");

            return arrResult;


        }


        /// <summary>
        /// Fetch account tag filter list
        /// </summary>
        /// <param name="param">Key name | Data type | Description
        ///App_ID, String, Exact app ID to querry
        /// </param>
        /// <returns>Account's tag filter list</returns>
        public async Task<JArray> GetAppTagFilters(Dictionary<string, object> param)
        {

            var jObj = await graph("GetAppTagFiltersPost?$format=json", param);

            JArray arrResult = null;

            if (jObj.GetValue("d") != null)
                arrResult = (JArray)jObj.GetValue("d");

            return arrResult;


        }

        /// <summary>
        /// Fetch account push message list
        /// </summary>
        /// <param name="param">Key name | Data type | Description
        ///App_Name, String, Exact app name to querry
        ///App_ID, String, Exact app ID to querry
        ///Title, String, Exact push message title
        ///Text, String, Exact push message text
        ///Long, Accurate location for check
        ///Lat, Accurate location for check
        ///MinDate, Date format ‘YYYY-MM-DD’, Push message after this date
        ///MaxDate, Date format ‘YYYY-MM-DD’, Push message before this date
        ///StartTime, String time format = “h:00:am”, Push message start from this time
        ///EndTime, String time format = “h:00:pm”, Push message start before this time
        ///DateType, String array, Active day of week (sun, mon, tue, wen, thu, fri, sat)
        ///ScheduleType, STRING, One of each ‘OFFLINE’, ‘SCHEDULE’, ‘NORMAL’. For specific push message type
        ///Timezone, Number, TimeZone must use when using StartTime and EndTime. Timezone value is ‘-12 | -11 | -10 | -9 | -8 | -7 | -6 | -5 | -4 | -3 | -2 | -1 | 0 | 1 | 2 | 3 | 4 | 5 | 6 | 7 | 8 | 9 | 10 | 11 | 12’
        ///SendIOS, Boolean, Apple push notification Gateway will sent at current time
        ///SendAndroid, Boolean, Android GCM Gateway will sent at current time
        ///SendBB, Boolean, Blackberry push notification Gateway will sent at current time
        ///SendWP, Boolean, Windows phone push notification Gateway will sent at current time
        ///Page, int, Paging: Limit is the max entry per paging
        ///Offset, int, Paging: Offset is the index to present
        /// </param>
        /// <returns>Account's push message list by input parameter</returns>
        public async Task<JArray> GetPushMessages(Dictionary<string, object> param)
        {


            param = this.FixLatitude(param);

            param = this.FixLimitOffSet(param);

            var jObj = await graph("GetPushMessagesPost?$format=json", param);

            JArray arrResult = null;

            if (jObj.GetValue("d") != null)
                arrResult = (JArray)jObj.GetValue("d");

            return arrResult;

        }



        /// <summary>
        /// Fetch account push message by device list
        /// </summary>
        /// <param name="param">Key name | Data type | Description
        ///STARTTIMEBEFORE, Date format ‘YYYY-MM-DD-HH’, Push to device start before this time ( Begin time is first message for device)
        ///STARTTIMEAFTER, Date format ‘YYYY-MM-DD-HH’, Push to device start after this time ( Begin time is first message for device)
        ///ENDTIMEBEFORE, Date format ‘YYYY-MM-DD-HH’, Push to device end before this time ( Begin time is first message for device)
        ///ENDTIMEAFTER, Date format ‘YYYY-MM-DD-HH’, Push to device end after this time ( Begin time is first message for device)
        ///PAGE, Number = INDEX for Paging, main use for paging, sorting
        ///BYOPEN, Binary = 1 or 0, at 1 is clicked push message, sorting
        ///BYSENT, Binary = 1 or 0, at 1 is message sent to device, sorting
        ///ORDER, String = difference of PAGE use to order / keyword ADESC, DESC (Descending/Ascending)
        ///APPNAME, String array
        ///APPID, String array (unique), Exact app ID to querry
        ///PUSHMESSAGEID, String array (unique), Push message id
        ///MESSAGEBODY, String array, Message string
        ///DEVICETOKEN, String array (unique), Device Token string
        ///DEVICELATITUDE, String ‘00.0000’ format, Device location
        ///DEVICELONGITUDE, String ‘00.0000’ format, Device location
        ///STARTTIMEMIN, String time format = “hh:00”, Push message accross time from min specific range (range format define at timezone)
        ///STARTTIMEMAX, String time format = “hh:00”, Push message accross time to max specific range (range format define at timezone)
        ///ENDTIMEMIN, String time format = “hh:00”, Push message accross time from min specific range (range format define at timezone)
        ///ENDTIMEMAX, String time format = “hh:00”, Push message accross time to max specific range (range format define at timezone)
        ///TIMEZONE, Number = -12-12, Define of timezone use to range message by time
        ///DATETYPE, sun/mon/tue = String array, Active day
        ///SCHEDULETYPE, Scheduletype = STRING, One of each ‘OFFLINE’, ‘SCHEDULE’, ‘NORMAL’. For specific push message type
        ///ACTIVESTARTMIN, String date format = ‘YYYY-MM-DD’, from date active time message
        ///ACTIVESTARTMAX, String date format = ‘YYYY-MM-DD’, to date active time message
        ///MESSAGEPUSHMIN, String date format = ‘YYYY-MM-DD’, from date active time message
        ///MESSAGEPUSHMAX, String date format = ‘YYYY-MM-DD’, to date active time message
        ///LIMIT, int, Paging: Limit is the max entry per paging
        ///OFFSET, int, Paging: Offset is the index to present
        /// </param>
        /// <returns>Account's push message list by device</returns>
        public async Task<JArray> GetPushMessagesByDevice(Dictionary<string, object> param)
        {

            // The documented keys for this call are uppercase, but the defaults added here are
            // "Limit" and "Offset". A caller's "LIMIT" is therefore sent alongside "Limit"="5".
            param = this.FixLimitOffSet(param);

            var jObj = await graph("GetPushMessagesByDevicePost?$format=json", param);

            JArray arrResult = null;

            if (jObj.GetValue("d") != null)
                arrResult = (JArray)jObj.GetValue("d");

            return arrResult;


        }



        /// <summary>
        /// Delete account push message list by id
        /// </summary>
        /// <param name="param">Key name | Data type | Description
        ///App_ID, String, Exact app ID to querry
        ///Pushmessage_IDs, String array, Push message id
        /// </param>
        /// <returns>Success true | false</returns>
        public async Task<JObject> DeletePushMessages(Dictionary<string, object> param)
        {

            var jObj = await graph("DeletePushMessagesPost?$format=json", param);


            if (jObj != null)
            {
                // Unlike SendPushMessageByDevice, there is no check that "d" exists. A reply
                // without "d" throws NullReferenceException. If "d" lacks the inner key, the
                // result is null.
                jObj = (JObject)((JObject)jObj.GetValue("d")).GetValue("DeletePushMessagesPost");
            }


            return jObj;


        }



        /// <summary>
        /// Send push message
        /// </summary>
        /// <param name="param">Key name | Data type | Description
        ///App_Name, String, Exact app name to querry
        ///App_ID, String, Exact app ID to querry
        ///Title, String, Exact push message title
        ///Text, String, Exact push message text
        ///Long, Accurate location for check
        ///Lat, Accurate location for check
        ///MinDate, Date format ‘YYYY-MM-DD’, Push message after this date
        ///MaxDate, Date format ‘YYYY-MM-DD’, Push message before this date
        ///StartTime, String time format = “h:00:am”, Push message start from this time
        ///EndTime, String time format = “h:00:pm”, Push message start before this time
        ///DateType, String array, Active day of week (sun, mon, tue, wen, thu, fri, sat)
        ///ScheduleType, STRING, One of each ‘OFFLINE’, ‘SCHEDULE’, ‘NORMAL’. For specific push message type
        ///Timezone, Number, TimeZone must use when using StartTime and EndTime. Timezone value is ‘-12 | -11 | -10 | -9 | -8 | -7 | -6 | -5 | -4 | -3 | -2 | -1 | 0 | 1 | 2 | 3 | 4 | 5 | 6 | 7 | 8 | 9 | 10 | 11 | 12’
        ///SendIOS, Boolean, Apple push notification Gateway will sent at current time
        ///SendAndroid, Boolean, Android GCM Gateway will sent at current time
        ///SendBB, Boolean, Blackberry push notification Gateway will sent at current time
        ///SendWP, Boolean, Windows phone push notification Gateway will sent at current time
        /// </param>
        /// <returns>Success true | false</returns>
        public async Task<JObject> SendPushMessage(Dictionary<string, object> param)
        {

            // Latitude folding runs before the platform defaults. Neither step touches the other's
            // keys, so their order has no effect on what is sent.
            param = this.FixLatitude(param);

            param = this.FixPlatform(param);

            var jObj = await graph("SendPushMessagePost?$format=json", param);

            if (jObj != null)
            {
                // A reply without "d" throws NullReferenceException here, as in
                // DeletePushMessages.
                jObj = (JObject)((JObject)jObj.GetValue("d")).GetValue("SendPushMessagePost");
            }


            return jObj;
        }



        /// <summary>
        /// Send push message accross devices
        /// </summary>
        /// <param name="param">Key name | Data type | Description
        ///App_Name, String, Exact app name to querry
        ///App_ID, String, Exact app ID to querry
        ///Title, String, Exact push message title
        ///Text, String, Exact push message text
        ///Long, Accurate location for check
        ///Lat, Accurate location for check
        ///MinDate, Date format ‘YYYY-MM-DD’, Push message after this date
        ///MaxDate, Date format ‘YYYY-MM-DD’, Push message before this date
        ///StartTime, String time format = “h:00:am”, Push message start from this time
        ///EndTime, String time format = “h:00:pm”, Push message start before this time
        ///DateType, String array, Active day of week (sun, mon, tue, wen, thu, fri, sat)
        ///ScheduleType, STRING, One of each ‘OFFLINE’, ‘SCHEDULE’, ‘NORMAL’. For specific push message type
        ///Timezone, Number, TimeZone must use when using StartTime and EndTime. Timezone value is ‘-12 | -11 | -10 | -9 | -8 | -7 | -6 | -5 | -4 | -3 | -2 | -1 | 0 | 1 | 2 | 3 | 4 | 5 | 6 | 7 | 8 | 9 | 10 | 11 | 12’
        ///SendIOS, Boolean, Apple push notification Gateway will sent at current time
        ///SendAndroid, Boolean, Android GCM Gateway will sent at current time
        ///SendBB, Boolean, Blackberry push notification Gateway will sent at current time
        ///SendWP, Boolean, Windows phone push notification Gateway will sent at current time
        /// </param>
        /// <returns>Send to device count</returns>
        public async Task<JObject> SendPushMessageByDevice(Dictionary<string, object> param)
        {
            var jObj = await graph("SendPushMessageByDevicePost?$format=json", param);

            if (jObj != null && jObj.GetValue("d") != null)
            {
                // When "d" is missing, the whole raw reply is returned unchanged rather than null.
                jObj = (JObject)((JObject)jObj.GetValue("d")).GetValue("SendPushMessageByDevicePost");
            }


            return jObj;
        }




        /// <summary>
        /// Fills in paging defaults only for keys the caller left out, so a caller's own Limit or
        /// Offset is never replaced. Keys are case-sensitive: "LIMIT" or "OFFSET" in the dictionary
        /// count as absent, and "Limit"/"Offset" are added next to them. The caller's dictionary is
        /// changed in place and also returned.
        /// </summary>
        private Dictionary<string, object> FixLimitOffSet(Dictionary<string, object> param)
        {

            if (!param.ContainsKey("Limit"))
                param.Add("Limit", "5");

            if (!param.ContainsKey("Offset"))
                param.Add("Offset", "0");

            return param;
        }

        /// <summary>
        /// Every platform flag the caller left out is sent as the string "False", so a message goes
        /// only to the platforms the caller names explicitly.
        /// </summary>
        private Dictionary<string, object> FixPlatform(Dictionary<string, object> param)
        {

            if (!param.ContainsKey("SendIOS"))
                param.Add("SendIOS", "False");

            if (!param.ContainsKey("SendAndroid"))
                param.Add("SendAndroid", "False");

            if (!param.ContainsKey("SendBB"))
                param.Add("SendBB", "False");

            if (!param.ContainsKey("SendWP"))
                param.Add("SendWP", "False");

            return param;
        }

        /// <summary>
        /// Only when all four corner keys are present (and non-null) are they folded into two
        /// "lat|lng" pairs and removed. If any one is missing, all four are sent as they are, under
        /// their own names. Calling this twice fails on the second call, because ParamM1 is already
        /// in the dictionary.
        /// </summary>
        private Dictionary<string, object> FixLatitude(Dictionary<string, object> param)
        {


            object p1Lat = null;
            if (param.ContainsKey("P1Latitude"))
                p1Lat = param["P1Latitude"];


            object p1Lng = null;
            if (param.ContainsKey("P1Longitude"))
                p1Lng = param["P1Longitude"];

            object p2Lat = null;
            if (param.ContainsKey("P2Latitude"))
                p2Lat = param["P2Latitude"];


            object p2Lng = null;
            if (param.ContainsKey("P2Longitude"))
                p2Lng = param["P2Longitude"];

            if (p1Lat != null && p1Lng != null && p2Lat != null && p2Lng != null)
            {
                // Object-to-string concatenation uses the current culture for doubles, so 13.75
                // may become "13,75" under some cultures. For example, P1Latitude 13.75 and
                // P1Longitude 100.5 give ParamM1 = "13.75|100.5".
                param.Add("ParamM1", p1Lat + "|" + p1Lng);
                param.Add("ParamM2", p2Lat + "|" + p2Lng);
                param.Remove("P1Latitude");
                param.Remove("P1Longitude");
                param.Remove("P2Latitude");
                param.Remove("P2Longitude");
            }

            return param;
        }

    }
}
