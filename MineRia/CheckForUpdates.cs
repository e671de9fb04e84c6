/*
 * Queries a product-info web service for a product's published version, installer link and
 * release-notes link, and compares a caller's version with it. Each static helper makes its own
 * blocking request through GetDownloadString and parses the reply on every call. CreateAsync
 * instead builds an instance that fetches once through DownloadDataAsync and keeps the three
 * values in properties. Every public path swallows network, parse and cast errors and reports them
 * as false or empty strings, and a reply is used only when its ProductName equals the requested
 * name exactly, case included.
 */
using System;
using System.IO;
using System.Net;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Threading.Tasks;
using System.Threading;

namespace MineRia {
    /// <summary>
    /// This class is responsible for all calls to see if there are updates to a give product
    /// and their version. The primary interface is to call CreateAsync with the product and
    /// version strings and options to build the response class, and query its results.
    /// This class does not throw exceptions, so be prepared to gracefully handle unexpected
    /// results rather than trying to catch a potential exceptions.
    /// </summary>
    public sealed class CheckForUpdates
    {
        /// <summary>
        /// API Uri. Adding {0} in the string makes it positional arguments in a format string.
        /// param {0} product: Name of product up to caller to make sure they got case correct
        /// </summary>
        public static string URL = "https://api.updates.example/productinfo/{0}";

        /// <summary>
        /// Do the webrequest to get the json response. Exceptions are passed on to the caller.
        /// </summary>
        /// <param name="product">the name of the product to request information on</param>
        /// <returns>string containing the Json response</returns>
        private static string GetDownloadString(string product) {
            // The product name is escaped before it fills the {0} slot of URL, so spaces or
            // slashes in a name stay inside one path segment; a URL without {0} would ignore the
            // product.
            var myWebRequest = WebRequest.Create(string.Format(URL, Uri.EscapeDataString(product)));
            // Eight seconds, in milliseconds, for this blocking GetResponse call; the asynchronous
            // path uses its own ten-second limit.
            myWebRequest.Timeout = 8000;
            using (var myWebResponse = myWebRequest.GetResponse())
            using (var stream = myWebResponse.GetResponseStream())
            using (var reader = new StreamReader(stream, Encoding.UTF8)) {
                // The whole body is read as UTF-8 text whatever charset the response declares;
                // callers parse it as JSON.
                return reader.ReadToEnd();
            }
        }

        /// <summary>
        /// Returns true if version given is equal to version available. If the request for json response fails
        /// it returns false. it does not throw exceptions since this is called by user applications, so it
        /// needs to eat exceptions.
        /// </summary>
        /// <param name="product">the name of the product</param>
        /// <param name="version">the version to check</param>
        /// <returns>true if up to date, false if not or unable to check</returns>
        public static bool IsUpToDate(string product, string version) {
            // Any failure in the request, the JSON parse or the casts lands in the empty catch and
            // falls through to false.
            try {
                string jsonResponse = GetDownloadString(product);
                var j = JObject.Parse(jsonResponse);
                // A reply for another product name, or one with no ProductName, counts as a
                // failure. The version test is plain ordinal equality, so "1.2" and "1.2.0"
                // differ.
                if ((string)j["ProductName"] == product) {
                    return version == (string)j["Version"];
                }
            }
            catch { }
            return false;
        }

        /// <summary>
        /// Gets the currently available version of the software
        /// </summary>
        /// <param name="product">the name of the product</param>
        /// <returns>a string containing the current version or empty string if error</returns>
        public static string GetCurrentVersion(string product) {
            // Same request, parse and name check as IsUpToDate, with a new request on each call;
            // if the reply has no Version, the cast yields null rather than the empty string.
            try {
                string jsonResponse = GetDownloadString(product);
                var j = JObject.Parse(jsonResponse);
                if ((string)j["ProductName"] == product) {
                    return (string)j["Version"];
                }
            }
            catch { }
            return string.Empty;
        }

        /// <summary>
        /// Gets the product install URL
        /// </summary>
        /// <returns>A string containing the installer Uri. or empty string if error</returns>
        public static string GetInstallerURL(string product) {
            // Reads ProductInstallUri from a fresh request; a name mismatch or any error gives the
            // empty string.
            try {
                string jsonResponse = GetDownloadString(product);
                var j = JObject.Parse(jsonResponse);
                if ((string)j["ProductName"] == product) {
                    return (string)j["ProductInstallUri"];
                }
            }
            catch { }
            return string.Empty;
        }

        /// <summary>
        /// Gets the product release notes URL
        /// </summary>
        /// <returns> a string containing the Uri to the release notes or empty string if error</returns>
        public static string GetReleaseNotesURL(string product) {
            // Reads ReleaseNotesUri from a fresh request; a name mismatch or any error gives the
            // empty string.
            try {
                string jsonResponse = GetDownloadString(product);
                var j = JObject.Parse(jsonResponse);
                if ((string)j["ProductName"] == product) {
                    return (string)j["ReleaseNotesUri"];
                }
            }
            catch { }
            return string.Empty;
        }

        /// <summary>
        /// Constructor is private so we can use async methods (in constuctor). This is what
        /// create produces when returning from the factory
        /// </summary>
        private CheckForUpdates(string product, string version) {
            // Only stores the inputs; the three fetched properties stay null until GetDataAsync
            // has run.
            GivenVersion = version;
            ProductName = product;
        }

        /// <summary>
        /// After we create an async constructor class, this completes the constrution to
        /// fill in the structure from the web request. If needed, ReleaseNotesUri and InstallerUri
        /// will be set to "" if the web request fails. This allows us to not have to catch exceptions
        /// and return a simple, reasonable state.
        /// </summary>
        /// <returns>the object that is the class</returns>
        private async Task<CheckForUpdates> InitializeAsync() {
            // Completes only after GetDataAsync has filled or blanked the properties, so the
            // instance CreateAsync hands back is already populated; ConfigureAwait(false) lets the
            // rest run without returning to the caller's synchronization context.
            await GetDataAsync().ConfigureAwait(false);
            return this;
        }

        /// <summary>
        /// Use this method to create an instance of CheckForUpdates. It's a factory
        /// class that initializes the response and returns it in the state of that request.
        /// </summary>
        /// <param name="product">the name of the product</param>
        /// <param name="version">the version to check</param>
        /// <returns>a class with all the fields filled in</returns>
        public static Task<CheckForUpdates> CreateAsync(string product, string version) {
            // The returned task does not fault on request errors because GetDataAsync catches
            // them; awaiting it gives the populated instance.
            CheckForUpdates c = new CheckForUpdates(product, version);
            return c.InitializeAsync();
        }

        /// <summary>
        /// Return the raw downloaded data from requst on product provided.
        /// Exceptions are passed on to the caller.
        /// </summary>
        /// <param name="product">name of product</param>
        /// <returns>Raw data that is in json format on successful request.</returns>
        private static async Task<string> DownloadDataAsync(string product) {
            WebRequest myWebRequest = WebRequest.Create(string.Format(URL, Uri.EscapeDataString(product)));
            // Ten seconds in milliseconds; it also serves below as the delay in the timeout race.
            myWebRequest.Timeout = 10000;
            // Timeout applies only to GetResponse, so the asynchronous request is aborted by hand.
            Task<WebResponse> responseTask = myWebRequest.GetResponseAsync();
            // Races the response against a delay of Timeout. If the delay wins, the request is
            // aborted, and the await on responseTask below then surfaces the request's failure,
            // which GetDataAsync catches.
            if (await Task.WhenAny(responseTask, Task.Delay(myWebRequest.Timeout)).ConfigureAwait(false) != responseTask)
                myWebRequest.Abort();
            // When the response arrived in time, this await returns at once with the completed
            // result.
            using (WebResponse myWebResponse = await responseTask.ConfigureAwait(false))
            using (var stream = myWebResponse.GetResponseStream())
            using (var reader = new StreamReader(stream, Encoding.UTF8)) {
                return reader.ReadToEnd();
            }
        }

        /// <summary>
        /// Do the request and update the class fields with any data retrieved. if there
        /// is an issue an exception will be cauth and the fields will be set to an empty string
        /// in that case.
        /// </summary>
        public async Task GetDataAsync() {
            // The properties are written only after the download and parse succeed and the echoed
            // ProductName matches. On a name mismatch they keep their earlier values, which are
            // null on a fresh instance, so IsLatestVersion is then true only if the given version
            // is null too.
            try {
                string data = await DownloadDataAsync(ProductName).ConfigureAwait(false);
                JObject j = JObject.Parse(data);
                if (GetString(j, "ProductName") == ProductName) {
                    ReleaseNotesUri = GetString(j, "ReleaseNotesUri");
                    InstallerUri = GetString(j, "ProductInstallUri");
                    AvailableVersion = GetString(j, "Version");
                }
            } catch {
                // Any exception, including a timeout abort or invalid JSON, blanks all three
                // values, so IsLatestVersion then compares the given version with "".
                ReleaseNotesUri = "";
                InstallerUri = "";
                AvailableVersion = "";
            }
        }

        /// <summary>
        /// handle exceptions in the JObject[] calls by returning an empty string
        /// </summary>
        /// <param name="json">the json object</param>
        /// <param name="property">the item to return</param>
        /// <returns>string conents of json object</returns>
        private static string GetString(JObject json, string property) {
            // A missing property casts to null and is returned as null. Only a failing cast, such
            // as a property holding an object or array, becomes the empty string.
            string s = null;
            try {
                s = (string)json[property];
            } catch {
                s = "";
            }
            return s;
        }

        // Fields to read with what we got from the web request
        public string ReleaseNotesUri { get; private set; }
        /// <summary>
        /// These three are written only by GetDataAsync and are null until it has run.
        /// </summary>
        public string InstallerUri { get; private set; }
        public string AvailableVersion { get; private set; }
        /// <summary>
        /// Computed on every read as an ordinal comparison, so calling GetDataAsync again can
        /// change the result.
        /// </summary>
        public bool IsLatestVersion { get { return GivenVersion == AvailableVersion; } }
        // Fields set from parameters on create
        public string GivenVersion { get; private set; }
        public string ProductName { get; private set; }
    }

} // end namespace
