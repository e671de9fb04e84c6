/*
 * Exercises CheckForUpdates, GeoCode, FlowConnect and ContentGroups against HTTP endpoints on
 * loopback ports 18080 and 18081, whose canned answers fix every expected value here. xUnit builds
 * a new instance for each test, so the constructor resets the static URLs and API key before every
 * test. The ContentGroups tests first add rows through TestDb, because credentials and groups are
 * read from the database that the Flow preferences name.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using MineRia;
using ReaderUtils;
using Xunit;

namespace Tests
{
    /// <summary>
    /// Against the stand-ins that run-tests.sh starts: stubs/Stubs.exe 18080 18081.
    /// </summary>
    public class ServiceTests
    {
        /// <summary>
        /// Base address that FlowConnect is expected to normalize a bare host to.
        /// </summary>
        const string Flow = "http://127.0.0.1:18081";

        public ServiceTests()
        {
            // The classes under test fill the placeholders: the product name here, and the
            // address, or latitude and longitude, plus the key in the GeoCode URLs.
            CheckForUpdates.URL = "http://127.0.0.1:18080/productinfo/{0}";
            GeoCode.GoogleGeoURL = "http://127.0.0.1:18080/geocode/json?address={0}&key={1}";
            GeoCode.GoogleGeoReverseURL = "http://127.0.0.1:18080/geocode/json?latlng={0},{1}&key={2}";
            GeoCode.ApiKey = "test-key";
        }

        [Fact]
        public async Task CheckForUpdatesReadsTheProductInfo()
        {
            // IsUpToDate is true for the version the product info reports and false for an older
            // one.
            Assert.True(CheckForUpdates.IsUpToDate("Backend Demo", "2.1.0"));
            Assert.False(CheckForUpdates.IsUpToDate("Backend Demo", "2.0.0"));
            Assert.Equal("2.1.0", CheckForUpdates.GetCurrentVersion("Backend Demo"));
            Assert.Equal("http://127.0.0.1:18080/downloads/backend-demo-2.1.0.msi", CheckForUpdates.GetInstallerURL("Backend Demo"));
            Assert.Equal("http://127.0.0.1:18080/downloads/backend-demo-2.1.0.html", CheckForUpdates.GetReleaseNotesURL("Backend Demo"));

            // CreateAsync bundles the same data into one object; starting from 5.0.0, the
            // available 5.0.3 makes IsLatestVersion false.
            var old = await CheckForUpdates.CreateAsync("Ticker", "5.0.0");
            Assert.False(old.IsLatestVersion);
            Assert.Equal("5.0.3", old.AvailableVersion);
            Assert.Equal("http://127.0.0.1:18080/downloads/ticker-5.0.3.msi", old.InstallerUri);
            Assert.True((await CheckForUpdates.CreateAsync("Ticker", "5.0.3")).IsLatestVersion);
        }

        [Fact]
        public async Task CheckForUpdatesGivesFalseOrEmptyForAnUnknownProduct()
        {
            // An unknown product gives false and empty strings rather than null or an exception.
            Assert.False(CheckForUpdates.IsUpToDate("Unknown", ""));
            Assert.Equal("", CheckForUpdates.GetCurrentVersion("Unknown"));
            Assert.Equal("", CheckForUpdates.GetInstallerURL("Unknown"));
            Assert.Equal("", CheckForUpdates.GetReleaseNotesURL("Unknown"));
            var unknown = await CheckForUpdates.CreateAsync("Unknown", "1.0");
            Assert.Equal("", unknown.AvailableVersion);
            Assert.Equal("", unknown.ReleaseNotesUri);
            Assert.False(unknown.IsLatestVersion);
        }

        [Fact]
        public async Task GeoCodeSearchFillsTheFieldsFromTheComponents()
        {
            // The first of the two results has its address components split into separate fields,
            // with long and short forms for state and country.
            var places = await GeoCode.Search("springfield");
            Assert.Equal(2, places.Count);
            var place = places[0];
            Assert.Equal("1600 Main Street, Springfield, IL 62701, USA", place.Address);
            Assert.Equal(new[] { "1600", "Main Street", "Downtown", "Springfield", "Sangamon County", "Illinois", "IL", "United States", "US", "62701" },
                new[] { place.StreetNumber, place.StreetName, place.Neighborhood, place.City, place.District, place.State, place.StateShort, place.Country, place.CountryShort, place.PostalCode });
            Assert.Equal(39.8017, place.Latitude);
            Assert.Equal(-89.6437, place.Location.Item2);
            // This result has no point-of-interest component, so the field stays null; the
            // Riverton query has one.
            Assert.Null(place.PointOfInterest);

            Assert.Equal("City Museum", (await GeoCode.Search("Lake Road, Riverton"))[0].PointOfInterest);
            // Blank input and a query with no matches both give an empty list, not null.
            Assert.Empty(await GeoCode.Search("  "));
            Assert.Empty(await GeoCode.Search("Atlantis"));
        }

        [Fact]
        public void GeoCodeReverseSearchFindsTheNearestPlace()
        {
            // Reverse lookup returns only the nearest place, with its coordinates joined as
            // "lat,long".
            var places = GeoCode.Search(43.3, -72.5);
            Assert.Single(places);
            Assert.Equal("Vermont", places[0].State);
            Assert.Equal("43.2984,-72.4823", places[0].LatLong);

            var culture = CultureInfo.CurrentCulture;
            // de-DE uses a comma as its decimal separator, so this shows that coordinate handling
            // does not depend on the current culture.
            CultureInfo.CurrentCulture = new CultureInfo("de-DE");
            try
            {
                Assert.Equal("Illinois", GeoCode.Search(39.8, -89.6).Single().State);
            }
            finally
            {
                CultureInfo.CurrentCulture = culture;
            }
        }

        [Fact]
        public void FlowConnectGetsThePreferencesFromABareHost()
        {
            // A host with no scheme and with a trailing slash is accepted and rewritten to the
            // Flow address.
            var flow = new FlowConnect("127.0.0.1:18081/");
            var prefs = flow.GetPreferences();
            Assert.Null(flow.GetPreferencesException);
            Assert.Equal(6, prefs.Count);
            Assert.Equal("backend_test", prefs.GetValue("DBName"));
            Assert.Equal("/srv/flow/pins", prefs.GetValue("path"));
            // GetValue gives an empty string, not null, for a key that is missing.
            Assert.Equal("", prefs.GetValue("missing"));
            Assert.Equal(Flow, flow.FlowServer);
        }

        [Fact]
        public void FlowConnectRecordsTheErrorOfAnUnreachableServer()
        {
            // Nothing listens on loopback port 1, so GetPreferences returns an empty collection
            // and keeps the exception instead of throwing it.
            var flow = new FlowConnect("http://127.0.0.1:1");
            Assert.Empty(flow.GetPreferences());
            Assert.NotNull(flow.GetPreferencesException);
        }

        [Fact]
        public void ContentGroupsReadTheDatabaseFromTheFlowPreferences()
        {
            TestDb.AddFlowUsers();
            string err;
            // err holds the reason for a failure and becomes the assertion message.
            Assert.True(ContentGroups.ValidateFlowCredentials(Flow, "hubuser", TestDb.FlowPassword, out err), err);
            Assert.False(ContentGroups.ValidateFlowCredentials(Flow, "hubuser", "wrong"));

            Dictionary<string, int> groups;
            Assert.True(ContentGroups.GetContentGroups(Flow, "hubuser", TestDb.FlowPassword, out groups));
            Assert.Equal(new[] { "East", "North" }, new List<string>(groups.Keys).ToArray());
        }

        [Fact]
        public void ContentGroupsUseTheDefaultPortWhenThePreferencesGiveNone()
        {
            TestDb.AddFlowUsers();
            string err;
            // The /noport path serves preferences with no port entry, so the default database port
            // is used; the global user then sees all four groups.
            Assert.True(ContentGroups.ValidateFlowCredentials(Flow + "/noport", "hubuser", TestDb.FlowPassword, out err), err);
            Dictionary<string, int> groups;
            Assert.True(ContentGroups.GetContentGroups(Flow + "/noport", "global", TestDb.FlowPassword, out groups));
            Assert.Equal(4, groups.Count);
        }
    }
}
