/*
 * Each test starts its own in-memory PushService on a free loopback port, then points the static
 * CoreApi.API_URL at it, so no messages carry over from one test to the next. The tests call
 * CoreApi with dictionaries built by Param and check the replies against the service's data.json:
 * 9 devices in all, 7 of them in the news app, and 3 apps. Dispose closes the listener after each
 * test.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using ValraTix.Stubs;
using Xunit;
namespace ValraTix.Tests
{
    /// <summary>
    /// Each test runs the client against a fresh stand-in of the push service on a free 127.0.0.1 port.
    /// </summary>
    public class CoreApiTests : IDisposable
    {
        private readonly HttpListener service;

        private readonly CoreApi api = new CoreApi("demo-app", new Credentials("demo", "secret"));

        public CoreApiTests()
        {
            // Binding to port 0 makes the OS pick an unused port, which is read back and then
            // released so PushService can bind to it.
            var free = new TcpListener(IPAddress.Loopback, 0);
            free.Start();
            string baseUrl = "http://127.0.0.1:" + ((IPEndPoint)free.LocalEndpoint).Port + "/";
            free.Stop();

            service = PushService.Start(baseUrl);
            // The service chooses its answer from the last URL segment, so any method name the
            // client appends to this base reaches Answer.
            CoreApi.API_URL = baseUrl + "ServiceAPIAuth/ValraTix.svc/";
        }

        public void Dispose()
        {
            service.Close();
        }

        /// <summary>
        /// ToDictionary throws on a repeated key. Values may be strings or string arrays, and the
        /// client sends arrays as JSON array text.
        /// </summary>
        private static Dictionary<string, object> Param(params (string Key, object Value)[] pairs)
        {
            return pairs.ToDictionary(p => p.Key, p => p.Value);
        }

        private static string[] Tokens(JArray rows)
        {
            // This keeps the reply order, so the array asserts also check the order of the rows.
            return rows.Select(r => (string)r["DeviceToken"]).ToArray();
        }

        [Fact]
        public async Task SettingsAreCheckedBeforeAnyTraffic()
        {
            // An empty AppId and an all-blank AppId are both refused with the same message.
            foreach (var appId in new[] { "", "   " })
            {
                var ex = await Assert.ThrowsAsync<Exception>(() => new CoreApi(appId, new Credentials("demo", "secret")).GetDevices());
                Assert.Equal("AppId cannot be null.", ex.Message);
            }

            var noCredentials = await Assert.ThrowsAsync<Exception>(() => new CoreApi("demo-app", null).GetDevices());
            Assert.Equal("Credentials cannot be null.", noCredentials.Message);
        }

        [Fact]
        public async Task GetDevicesPagesByFiveByDefault()
        {
            // The service returns every device when no Limit is sent, so getting 5 of the 9
            // devices shows that the client sends a limit of 5 by default.
            Assert.Equal(5, (await api.GetDevices()).Count);
        }

        [Fact]
        public async Task GetDevicesKeepsLimitAndFiltersByAreaAndTag()
        {
            // A Limit of 20 is more than the 9 devices, so Take returns all of them.
            Assert.Equal(9, (await api.GetDevices(Param(("Limit", "20")))).Count);

            // The service reads the box from ParamM1 and ParamM2 as "lat|lng", and only the two
            // Bangkok devices of the news app lie inside it.
            var bangkok = await api.GetDevices(Param(("App_ID", "news"), ("P1Latitude", "13.7"), ("P1Longitude", "100.4"), ("P2Latitude", "13.8"), ("P2Longitude", "100.6")));
            Assert.Equal(new[] { "news-ios-bkk", "news-android-bkk" }, Tokens(bangkok));

            // With P2Longitude missing, no box is applied, so all 7 news devices come back.
            var noArea = await api.GetDevices(Param(("App_ID", "news"), ("Limit", "20"), ("P1Latitude", "13.7"), ("P1Longitude", "100.4"), ("P2Latitude", "13.8")));
            Assert.Equal(7, noArea.Count);

            // The service keeps a device if any of its Tags is in the sent array.
            var business = await api.GetDevices(Param(("App_ID", "news"), ("Tag", new[] { "business" })));
            Assert.Equal(new[] { "news-ios-cnx", "news-android-cnx" }, Tokens(business));
        }

        [Fact]
        public async Task GetAppsAndTagFiltersByAppId()
        {
            var apps = await api.GetApps(Param(("App_ID", "shop")));
            Assert.Equal("Shop", (string)Assert.Single(apps)["App_Name"]);

            var filters = await api.GetAppTagFilters(Param(("App_ID", "news")));
            Assert.Equal(new[] { "Sports fans", "Readers" }, filters.Select(f => (string)f["TagFilterName"]));
        }

        [Fact]
        public async Task SendPushMessageReachesOnlyTheNamedPlatforms()
        {
            // The service leaves out only platforms whose flag is "False". Reaching 2 of the 7
            // news devices therefore means the unnamed flags are sent as False here, whereas
            // SendPushMessageByDevice below reaches all 7.
            var sent = await api.SendPushMessage(Param(("App_ID", "news"), ("Title", "Hi"), ("Text", "Hello"), ("SendIOS", "True")));
            Assert.True((bool)sent["Success"]);
            Assert.Equal(2, (int)sent["DeviceCount"]);

            var messages = await api.GetPushMessages(Param(("App_ID", "news")));
            Assert.Equal("Hi", (string)Assert.Single(messages)["Title"]);

            // With an empty Param no DEVICETOKEN filter is sent, so this returns every row, and
            // all of them come from the one message above.
            var rows = await api.GetPushMessagesByDevice(Param());
            Assert.Equal(new[] { "news-ios-bkk", "news-ios-cnx" }, Tokens(rows));
        }

        [Fact]
        public async Task SendPushMessageByDeviceReachesEveryPlatform()
        {
            var sent = await api.SendPushMessageByDevice(Param(("App_ID", "news"), ("Title", "All")));
            Assert.Equal(7, (int)sent["DeviceCount"]);
        }

        [Fact]
        public async Task DeletePushMessagesRemovesOnce()
        {
            // The id goes back in the Pushmessage_IDs array, and the service compares each id as
            // text.
            var id = (string)(await api.SendPushMessageByDevice(Param(("App_ID", "shop"))))["PushMessage_ID"];
            var delete = Param(("App_ID", "shop"), ("Pushmessage_IDs", new[] { id }));

            Assert.True((bool)(await api.DeletePushMessages(delete))["Success"]);
            Assert.Empty(await api.GetPushMessages(Param(("App_ID", "shop"))));
            // The message is already gone, so Count is 0 and Success is false.
            Assert.False((bool)(await api.DeletePushMessages(delete))["Success"]);
        }

        [Fact]
        public async Task SendPosthttpReturnsTheRawReply()
        {
            // sendPosthttp takes the method path, query included, and returns the whole reply, so
            // the 3 apps are still inside "d".
            var reply = await api.sendPosthttp("GetAppsPost?$format=json", Param());
            Assert.Equal(3, ((JArray)reply["d"]).Count);

            // Later calls reuse the one connection instead of each leaving a new one open.
            for (int i = 0; i < 4; i++)
            {
                await api.sendPosthttp("GetAppsPost?$format=json", Param());
            }
            int port = new Uri(CoreApi.API_URL).Port;
            Assert.Equal(1, IPGlobalProperties.GetIPGlobalProperties().GetActiveTcpConnections().Count(c => c.RemoteEndPoint.Port == port && c.State == TcpState.Established));
        }

        [Fact]
        public async Task WrongPasswordIsRefused()
        {
            var wrong = new CoreApi("demo-app", new Credentials("demo", "wrong"));
            // The service answers 401 to the wrong password, and the client returns null rather
            // than throwing.
            Assert.Null(await wrong.GetDevices());
        }
    }
}
