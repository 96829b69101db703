using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
namespace ValraTix.Example
{
    /// <summary>
    /// Runs one call of the library from the command line and prints the reply as JSON:
    /// dotnet run --project example -- api-url AppId username password Method [params as a JSON object]
    /// </summary>
    public class Program
    {
        public static async Task<int> Main(string[] args)
        {
            if (args.Length < 5)
            {
                Console.Error.WriteLine("usage: dotnet run --project example -- <api-url> <AppId> <username> <password> <Method> [params as a JSON object]");
                return 2;
            }

            CoreApi.API_URL = args[0];

            CoreApi api = new CoreApi(args[1], new Credentials(args[2], args[3]));

            // A JSON array becomes a string array, which the client sends as JSON array text;
            // any other value is sent as its text.
            Dictionary<string, object> param = new Dictionary<string, object>();
            if (args.Length > 5)
                foreach (var p in JObject.Parse(args[5]).Properties())
                    param.Add(p.Name, p.Value is JArray arr ? arr.Select(v => v.ToString()).ToArray() : (object)p.Value.ToString());

            JToken reply;
            switch (args[4])
            {
                case "GetDevices":
                    reply = args.Length > 5 ? await api.GetDevices(param) : await api.GetDevices();
                    break;
                case "GetApps":
                    reply = await api.GetApps(param);
                    break;
                case "GetAppTagFilters":
                    reply = await api.GetAppTagFilters(param);
                    break;
                case "GetPushMessages":
                    reply = await api.GetPushMessages(param);
                    break;
                case "GetPushMessagesByDevice":
                    reply = await api.GetPushMessagesByDevice(param);
                    break;
                case "DeletePushMessages":
                    reply = await api.DeletePushMessages(param);
                    break;
                case "SendPushMessage":
                    reply = await api.SendPushMessage(param);
                    break;
                case "SendPushMessageByDevice":
                    reply = await api.SendPushMessageByDevice(param);
                    break;
                default:
                    reply = await api.sendPosthttp(args[4], param);
                    break;
            }

            Console.WriteLine(reply == null ? "null" : reply.ToString());
            return 0;
        }
    }
}
