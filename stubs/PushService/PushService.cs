// A stand-in for the push service, for running and testing this client on one machine.
// It keeps everything in memory and delivers to no real device.
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using System.Web;
namespace ValraTix.Stubs
{
    public class PushService
    {
        private JsonObject data;

        private List<JsonObject> messages = new List<JsonObject>();

        private List<JsonObject> rows = new List<JsonObject>();

        private int lastId = 0;

        private static readonly Dictionary<string, string> PLATFORM_FLAGS = new Dictionary<string, string>
        {
            { "iOS", "SendIOS" }, { "Android", "SendAndroid" }, { "BB", "SendBB" }, { "WP", "SendWP" }
        };

        public static void Main(string[] args)
        {
            string baseUrl = args.Length > 0 ? args[0].TrimEnd('/') + "/" : "http://127.0.0.1:5080/";

            Start(baseUrl);

            Console.WriteLine("API_URL: " + baseUrl + "ServiceAPIAuth/ValraTix.svc/");

            Thread.Sleep(Timeout.Infinite);
        }

        /// <summary>
        /// Loads data.json from beside the program and serves it on baseUrl (ending in "/") until
        /// the returned listener is stopped. Requests are answered one at a time.
        /// </summary>
        public static HttpListener Start(string baseUrl)
        {
            var service = new PushService();
            service.data = JsonNode.Parse(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "data.json"))).AsObject();

            var listener = new HttpListener();
            listener.Prefixes.Add(baseUrl);
            listener.Start();

            Task.Run(async () =>
            {
                while (listener.IsListening)
                    service.Handle(await listener.GetContextAsync());
            });

            return listener;
        }

        private void Handle(HttpListenerContext context)
        {
            int status = 200;
            JsonObject reply;

            try
            {
                var form = HttpUtility.ParseQueryString(new StreamReader(context.Request.InputStream).ReadToEnd());

                var account = data["Account"];
                string auth = "Basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes(account["Username"] + ":" + account["Password"]));

                // The client always sends its own AppId first; a caller's second "AppId" is ignored.
                if (form.GetValues("AppId")?[0] != (string)account["AppId"] || context.Request.Headers["Authorization"] != auth)
                {
                    status = 401;
                    reply = new JsonObject { ["Message"] = "Unknown AppId or wrong username or password." };
                }
                else
                {
                    reply = Answer(context.Request.Url.Segments.Last(), form);
                    if (reply == null)
                    {
                        status = 404;
                        reply = new JsonObject { ["Message"] = "Unknown method." };
                    }
                }
            }
            catch (Exception e)
            {
                status = 500;
                reply = new JsonObject { ["Message"] = e.Message };
            }

            byte[] body = Encoding.UTF8.GetBytes(reply.ToJsonString());
            context.Response.StatusCode = status;
            context.Response.ContentType = "application/json";
            context.Response.OutputStream.Write(body, 0, body.Length);
            context.Response.Close();
        }

        private JsonObject Answer(string method, NameValueCollection form)
        {
            switch (method)
            {
                case "GetAppsPost":
                    return Page(data["Apps"].AsArray().Where(a => Matches(a, form, "App_ID")), form);

                case "GetAppTagFiltersPost":
                    return Page(data["TagFilters"].AsArray().Where(f => Matches(f, form, "App_ID")), form);

                case "GetDevicesPost":
                    string[] tags = Strings(form, "Tag");
                    return Page(data["Devices"].AsArray().Where(d => Matches(d, form, "App_ID") && Inside(d, form)
                        && (tags == null || d["Tags"].AsArray().Any(t => tags.Contains((string)t)))), form);

                case "GetPushMessagesPost":
                    return Page(messages.Where(m => Matches(m, form, "App_ID")), form);

                case "GetPushMessagesByDevicePost":
                    string[] tokens = Strings(form, "DEVICETOKEN");
                    return Page(rows.Where(r => tokens == null || tokens.Contains((string)r["DeviceToken"])), form);

                case "SendPushMessagePost":
                case "SendPushMessageByDevicePost":
                    return Send(method, form);

                case "DeletePushMessagesPost":
                    string[] ids = Strings(form, "Pushmessage_IDs") ?? new string[0];
                    int count = messages.RemoveAll(m => (string)m["App_ID"] == form["App_ID"] && ids.Contains(m["PushMessage_ID"].ToString()));
                    rows.RemoveAll(r => !messages.Any(m => (int)m["PushMessage_ID"] == (int)r["PushMessage_ID"]));
                    return new JsonObject { ["d"] = new JsonObject { [method] = new JsonObject { ["Success"] = count > 0, ["Count"] = count } } };
            }

            return null;
        }

        /// <summary>
        /// Records a message as reaching the app's devices inside its area, leaving out each
        /// platform whose flag is "False".
        /// </summary>
        private JsonObject Send(string method, NameValueCollection form)
        {
            string appId = form["App_ID"];
            var result = new JsonObject { ["Success"] = false };

            if (data["Apps"].AsArray().Any(a => (string)a["App_ID"] == appId))
            {
                var reached = data["Devices"].AsArray().Where(d => (string)d["App_ID"] == appId && Inside(d, form)
                    && !"False".Equals(form[PLATFORM_FLAGS[(string)d["Platform"]]], StringComparison.OrdinalIgnoreCase)).ToList();

                int id = ++lastId;
                messages.Add(new JsonObject
                {
                    ["PushMessage_ID"] = id, ["App_ID"] = appId, ["Title"] = form["Title"], ["Text"] = form["Text"],
                    ["ParamM1"] = form["ParamM1"], ["ParamM2"] = form["ParamM2"]
                });

                foreach (var d in reached)
                    rows.Add(new JsonObject { ["PushMessage_ID"] = id, ["App_ID"] = appId, ["DeviceToken"] = (string)d["DeviceToken"], ["Platform"] = (string)d["Platform"] });

                result = new JsonObject { ["Success"] = true, ["PushMessage_ID"] = id, ["DeviceCount"] = reached.Count };
            }

            return new JsonObject { ["d"] = new JsonObject { [method] = result } };
        }

        /// <summary>
        /// Skips Offset items and keeps at most Limit (all when no Limit is sent).
        /// </summary>
        private static JsonObject Page(IEnumerable<JsonNode> items, NameValueCollection form)
        {
            items = items.Skip(int.Parse(form["Offset"] ?? "0"));
            if (form["Limit"] != null)
                items = items.Take(int.Parse(form["Limit"]));

            return new JsonObject { ["d"] = new JsonArray(items.Select(i => i.DeepClone()).ToArray()) };
        }

        private static bool Matches(JsonNode item, NameValueCollection form, string key)
        {
            return form[key] == null || (string)item[key] == form[key];
        }

        /// <summary>
        /// A form field that holds JSON array text, as the client writes a string array; null when absent.
        /// </summary>
        private static string[] Strings(NameValueCollection form, string key)
        {
            return form[key] == null ? null : JsonNode.Parse(form[key]).AsArray().Select(v => (string)v).ToArray();
        }

        /// <summary>
        /// Whether the device lies in the box whose corners ParamM1 and ParamM2 give as "lat|lng";
        /// with either corner absent, every device does.
        /// </summary>
        private static bool Inside(JsonNode device, NameValueCollection form)
        {
            if (form["ParamM1"] == null || form["ParamM2"] == null)
                return true;

            double[] p1 = form["ParamM1"].Split('|').Select(v => double.Parse(v, CultureInfo.InvariantCulture)).ToArray();
            double[] p2 = form["ParamM2"].Split('|').Select(v => double.Parse(v, CultureInfo.InvariantCulture)).ToArray();
            double lat = (double)device["Lat"], lng = (double)device["Long"];

            return lat >= Math.Min(p1[0], p2[0]) && lat <= Math.Max(p1[0], p2[0])
                && lng >= Math.Min(p1[1], p2[1]) && lng <= Math.Max(p1[1], p2[1]);
        }
    }
}
