// Stand-in for the three outside web services that the libraries call, for tests and tries on
// this machine only:
//  - the product updates service (CheckForUpdates): GET /productinfo/{product}, from data/products.json;
//  - the geocoding service (GeoCode): /geocode/json?address=TEXT or ?latlng=LAT,LNG, from data/places.json;
//  - the FlowCode app's RemotePreferences WCF service (FlowConnect), from data/preferences.json,
//    and under /noport the same preferences with no DBPort value.
// Usage: Stubs.exe HTTP_PORT WCF_PORT (both served on 127.0.0.1).
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.ServiceModel;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using ReaderUtils.FlowRemotePreferences;

namespace Stubs
{
    public class RemotePreferencesService : IRemotePreferences
    {
        public RemotePreferenceItem[] GetPreferenceKeys()
        {
            return JsonConvert.DeserializeObject<RemotePreferenceItem[]>(Program.ReadData("preferences.json"));
        }
    }

    public class RemotePreferencesWithoutPortService : IRemotePreferences
    {
        public RemotePreferenceItem[] GetPreferenceKeys()
        {
            var items = new RemotePreferencesService().GetPreferenceKeys();
            foreach (var item in items.Where(x => x.KeyName == "DBPort"))
                item.KeyValue = null;
            return items;
        }
    }

    public static class Program
    {
        public static string ReadData(string name)
        {
            return File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "data", name));
        }

        static void Main(string[] args)
        {
            int httpPort = int.Parse(args[0]);
            int wcfPort = int.Parse(args[1]);

            var host = new ServiceHost(typeof(RemotePreferencesService),
                new Uri($"http://127.0.0.1:{wcfPort}/FlowCode/Preferences/RemotePreferences.svc"));
            host.AddServiceEndpoint(typeof(IRemotePreferences), new BasicHttpBinding(), "");
            host.Open();
            var noPort = new ServiceHost(typeof(RemotePreferencesWithoutPortService),
                new Uri($"http://127.0.0.1:{wcfPort}/noport/FlowCode/Preferences/RemotePreferences.svc"));
            noPort.AddServiceEndpoint(typeof(IRemotePreferences), new BasicHttpBinding(), "");
            noPort.Open();

            var listener = new HttpListener();
            listener.Prefixes.Add($"http://127.0.0.1:{httpPort}/");
            listener.Start();
            Console.WriteLine($"Stand-ins ready: http://127.0.0.1:{httpPort}/ and {host.BaseAddresses[0]}");

            while (true)
            {
                var context = listener.GetContext();
                try
                {
                    Answer(context);
                }
                catch (Exception ex)
                {
                    Console.WriteLine(ex);
                    context.Response.StatusCode = 500;
                }
                context.Response.Close();
            }
        }

        static void Answer(HttpListenerContext context)
        {
            var request = context.Request;
            Console.WriteLine(request.HttpMethod + " " + request.Url);
            string path = request.Url.AbsolutePath;
            JToken answer = null;

            if (path.StartsWith("/productinfo/"))
            {
                string product = Uri.UnescapeDataString(path.Substring("/productinfo/".Length));
                answer = JArray.Parse(ReadData("products.json")).FirstOrDefault(p => (string)p["ProductName"] == product);
            }
            else if (path == "/geocode/json")
            {
                var places = JArray.Parse(ReadData("places.json"));
                string address = request.QueryString["address"];
                string latlng = request.QueryString["latlng"];
                // Any key or other query parameter is ignored, and a request with neither address
                // nor latlng gets ZERO_RESULTS here rather than an error status.
                var found = places.Where(p => address != null && ((string)p["formatted_address"]).IndexOf(address, StringComparison.OrdinalIgnoreCase) >= 0);
                if (latlng != null)
                {
                    var parts = latlng.Split(',').Select(x => double.Parse(x, CultureInfo.InvariantCulture)).ToArray();
                    // A latlng query always answers with the single nearest place in
                    // data/places.json, however far away, where a real reverse lookup can give
                    // several results or none.
                    found = places.OrderBy(p => Math.Pow((double)p["geometry"]["location"]["lat"] - parts[0], 2)
                                              + Math.Pow((double)p["geometry"]["location"]["lng"] - parts[1], 2)).Take(1);
                }
                var results = new JArray(found);
                answer = new JObject { ["results"] = results, ["status"] = results.Count > 0 ? "OK" : "ZERO_RESULTS" };
            }

            if (answer == null)
            {
                context.Response.StatusCode = 404;
                return;
            }
            byte[] body = Encoding.UTF8.GetBytes(answer.ToString());
            context.Response.ContentType = "application/json";
            context.Response.OutputStream.Write(body, 0, body.Length);
        }
    }
}
