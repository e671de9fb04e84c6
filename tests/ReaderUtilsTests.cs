/*
 * Integration tests for ReaderUtils against a live MySQL database described by TestDb. They cover
 * status rows in utility_status through AgentStatus and AgentStatus2, Flow credentials and content
 * groups, MySqlDbHelper connection handling and config values, source registration in data_source,
 * and ReaderHelper's host details. Tests keep their rows apart with GUID-based module names, and
 * StatusRow reads those rows back directly to check what was written.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Threading.Tasks;
using MySqlConnector;
using ReaderUtils;
using Xunit;

namespace Tests
{
    public class ReaderUtilsTests
    {
        /// <summary>
        /// Points at the test database; the port and password can be overridden to test the
        /// helper's own checks.
        /// </summary>
        static MySqlDbHelper Helper(string port = "3306", string password = TestDb.Password)
        {
            return new MySqlDbHelper(TestDb.Server, port, TestDb.Name, TestDb.User, password);
        }

        static string[] StatusRow(string module)
        {
            // Grouping by all three columns gives one row only when every row of the module holds
            // the same values, and COUNT(*) = 1 then proves there is a single row. The third
            // column is 1 for a future NextRunTime, 0 for a past one, and NULL, read back as null,
            // when NextRunTime is NULL.
            using (var conn = new MySqlConnection(TestDb.ConnectionString))
            using (var cmd = new MySqlCommand("SELECT Status, StatusDetail, NextRunTime > CURRENT_TIMESTAMP, COUNT(*) FROM utility_status WHERE Module=@module GROUP BY Status, StatusDetail, NextRunTime", conn))
            {
                conn.Open();
                cmd.Parameters.AddWithValue("module", module);
                using (var rdr = cmd.ExecuteReader())
                {
                    // A module with no row gives null, which the async test uses to show that
                    // nothing was written.
                    if (!rdr.Read()) return null;
                    var row = new object[4];
                    rdr.GetValues(row);
                    Assert.False(rdr.Read(), "more than one row");
                    return Array.ConvertAll(row, v => v == DBNull.Value ? null : v.ToString());
                }
            }
        }

        [Fact]
        public void HeartBeatInsertsThenUpdatesOneRowAndDeletesDuplicates()
        {
            var module = "heartbeat-" + Guid.NewGuid().ToString("N");
            var status = new AgentStatus(TestDb.Server, TestDb.Port, TestDb.Name, TestDb.User, TestDb.Password) { ModuleName = module };
            // HeartBeat(true, ..., 5) gives status G with NextRunTime in the future; the call with
            // false and -5 below gives R with NextRunTime in the past.
            Assert.True(status.HeartBeat(true, "all good", 5), status.errMsg);
            Assert.Equal(new[] { "G", "all good", "1", "1" }, StatusRow(module));

            // Adds a second row for the same module and utility directly. Since StatusRow fails on
            // two groups, the next assert shows that HeartBeat removed the duplicate.
            TestDb.Exec("INSERT INTO utility_status (Module, UtilityName, Status) VALUES (@m, @u, 'G')", "m", module, "u", status.UtilityName);
            Assert.True(status.HeartBeat(false, "disk full", -5), status.errMsg);
            Assert.Equal(new[] { "R", "disk full", "0", "1" }, StatusRow(module));
        }

        [Fact]
        public void HeartBeatFailsWhenTheDatabaseCouldNotBeReached()
        {
            var status = new AgentStatus(TestDb.Server, TestDb.Port, TestDb.Name, TestDb.User, "wrong password");
            // The constructor does not throw on a failed login; it leaves the reason in errMsg,
            // and HeartBeat then fails with "Database not setup".
            Assert.StartsWith("Error connecting to the database", status.errMsg);
            Assert.False(status.HeartBeat(true, "x", 5));
            Assert.Equal("Database not setup", status.errMsg);
            Assert.False(new AgentStatus().HeartBeat(true, "x", 5));

            var proxy = Forward(TestDb.Port);
            // Pooling=false makes each HeartBeat open a new physical connection through the relay,
            // so stopping the relay is seen by the next call instead of being hidden behind a
            // pooled connection.
            var lost = new AgentStatus($"Server=127.0.0.1;Port={((IPEndPoint)proxy.LocalEndpoint).Port};Database={TestDb.Name};User ID={TestDb.User};Password={TestDb.Password};Pooling=false");
            Assert.Equal("", lost.errMsg);
            proxy.Stop();
            Assert.False(lost.HeartBeat(true, "x", 5));
            Assert.StartsWith("Error connecting to the database", lost.errMsg);
        }

        /// <summary>
        /// Forwards the connections made to the listener it returns to the given port until it is stopped.
        /// </summary>
        static TcpListener Forward(int toPort)
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            // Each accepted client is paired with a new connection to the target, and two copies
            // run unawaited, one per direction. Stop only ends accepting; pairs already running
            // stay open.
            Task.Run(async () =>
            {
                try
                {
                    while (true)
                    {
                        var a = await listener.AcceptTcpClientAsync();
                        var b = new TcpClient("127.0.0.1", toPort);
                        var up = a.GetStream().CopyToAsync(b.GetStream());
                        var down = b.GetStream().CopyToAsync(a.GetStream());
                    }
                }
                catch (Exception) { } // stopped
            });
            return listener;
        }

        [Fact]
        public void AgentStatus2UpdatesStatusWithAndWithoutNextRunTime()
        {
            var module = "status2-" + Guid.NewGuid().ToString("N");
            var status = new AgentStatus2(Helper(), () => 600, module);
            // With the default third argument, UpdateStatus sets NextRunTime ahead of now.
            status.UpdateStatus(true, "started");
            Assert.Null(status.LastException);
            Assert.Equal(new[] { "G", "started", "1", "1" }, StatusRow(module));

            TestDb.Exec("UPDATE utility_status SET NextRunTime = CURRENT_TIMESTAMP - INTERVAL 1 HOUR WHERE Module=@m", "m", module);
            // Passing false leaves NextRunTime as it is, so the hour-old value stays in the past,
            // and a new row keeps NULL.
            status.UpdateStatus(false, "stalled", false);
            Assert.Equal(new[] { "R", "stalled", "0", "1" }, StatusRow(module));

            var other = "status2-" + Guid.NewGuid().ToString("N");
            new AgentStatus2(Helper(), () => 600, other).UpdateStatus(true, "no next run", false);
            Assert.Equal(new[] { "G", "no next run", null, "1" }, StatusRow(other));
        }

        [Fact]
        public async Task AgentStatus2AsyncWaitsForCheckIfSupported()
        {
            var module = "status2async-" + Guid.NewGuid().ToString("N");
            var status = new AgentStatus2(Helper(), () => 300, module);
            // Until CheckIfSupportedAsync has returned true, UpdateStatusAsync writes nothing, as
            // the null row shows.
            await status.UpdateStatusAsync(true, "too early");
            Assert.Null(StatusRow(module));

            Assert.True(await status.CheckIfSupportedAsync());
            await status.UpdateStatusAsync(true, "running");
            Assert.Equal(new[] { "G", "running", "1", "1" }, StatusRow(module));
            // NextRunTime from the previous call is kept, so it is still ahead of now.
            await status.UpdateStatusAsync(false, "stopped", false);
            Assert.Equal(new[] { "R", "stopped", "1", "1" }, StatusRow(module));
            Assert.False(status.HasError);
        }

        [Fact]
        public void AgentStatus2KeepsErrorsInLastException()
        {
            // An exception from the delegate is caught and kept in LastException instead of
            // escaping UpdateStatus; ClearException resets HasError.
            var status = new AgentStatus2(Helper(), () => { throw new InvalidOperationException("no interval"); }, "status2-error");
            status.UpdateStatus(true, "x");
            Assert.Equal("no interval", status.LastException.Message);
            status.ClearException();
            Assert.False(status.HasError);
            // The lambda builds both the helper and the AgentStatus2, so the ArgumentException may
            // come from either constructor.
            Assert.Throws<ArgumentException>(() => new AgentStatus2(Helper(password: ""), () => 1));
        }

        [Fact]
        public void ValidateFlowCredentialsThroughEachOverload()
        {
            TestDb.AddFlowUsers();
            string err;
            Assert.True(ContentGroups.ValidateFlowCredentials(TestDb.Server, TestDb.Name, TestDb.Port, TestDb.User, TestDb.Password, "global", TestDb.FlowPassword));
            // This overload takes extra connection-string options after the Flow password. The
            // GetContentGroups overload below takes them before the Flow user.
            Assert.True(ContentGroups.ValidateFlowCredentials(TestDb.Server, TestDb.Name, TestDb.Port, TestDb.User, TestDb.Password, "hubuser", TestDb.FlowPassword, "Pooling=false", out err), err);
            Assert.True(ContentGroups.ValidateFlowCredentialsWithString(TestDb.ConnectionString, "global", TestDb.FlowPassword, out err), err);
            using (var conn = new MySqlConnection(TestDb.ConnectionString))
                Assert.True(ContentGroups.ValidateFlowCredentials(conn, "hubuser", TestDb.FlowPassword, out err), err);

            Assert.False(ContentGroups.ValidateFlowCredentials(TestDb.Server, TestDb.Name, TestDb.Port, TestDb.User, TestDb.Password, "global", "wrong"));
            // An unknown Flow user gives a plain false with an empty err, not an error message.
            Assert.False(ContentGroups.ValidateFlowCredentials(TestDb.Server, TestDb.Name, TestDb.Port, TestDb.User, TestDb.Password, "nobody", TestDb.FlowPassword, out err));
            Assert.Equal("", err);
            // A failed database login, like the malformed option "Pooling" with no value below,
            // reports the connection string in err with the password left out.
            Assert.False(ContentGroups.ValidateFlowCredentials(TestDb.Server, TestDb.Name, TestDb.Port, TestDb.User, "bad db password", "global", TestDb.FlowPassword, out err));
            Assert.Contains("ConnectionString used", err);
            Assert.DoesNotContain("bad db password", err);
            Assert.False(ContentGroups.ValidateFlowCredentials(TestDb.Server, TestDb.Name, TestDb.Port, TestDb.User, TestDb.Password, "global", TestDb.FlowPassword, "Pooling", out err));
            Assert.Contains("Server=127.0.0.1", err);
            Assert.DoesNotContain(TestDb.Password, err);
        }

        [Fact]
        public void ContentGroupsGiveGlobalUsersEveryHubAndOthersTheirGrants()
        {
            TestDb.AddFlowUsers();
            Dictionary<string, int> groups;
            Assert.True(ContentGroups.GetContentGroups(TestDb.Server, TestDb.Name, TestDb.Port, TestDb.User, TestDb.Password, "global", TestDb.FlowPassword, out groups));
            // A global user gets Global, mapped to 0, followed by every hub; other users get only
            // their granted hubs, each mapped to its sr_users_hub ID.
            Assert.Equal(new[] { "Global", "East", "North", "South" }, new List<string>(groups.Keys).ToArray());
            Assert.Equal(0, groups["Global"]);

            Assert.True(ContentGroups.GetContentGroups(TestDb.Server, TestDb.Name, TestDb.Port, TestDb.User, TestDb.Password, "Pooling=false", "hubuser", TestDb.FlowPassword, out groups));
            Assert.Equal(new[] { "East", "North" }, new List<string>(groups.Keys).ToArray());
            Assert.Equal(Convert.ToInt32(TestDb.Exec("SELECT ID FROM sr_users_hub WHERE hub_name='North'")), groups["North"]);

            Assert.False(ContentGroups.GetContentGroups(TestDb.Server, TestDb.Name, TestDb.Port, TestDb.User, TestDb.Password, "hubuser", "wrong", out groups));
            Assert.False(ContentGroups.GetContentGroups(TestDb.Server, TestDb.Name, TestDb.Port, TestDb.User, TestDb.Password, "nobody", TestDb.FlowPassword, out groups));
            // On failure, groups is still set, to an empty dictionary rather than null.
            Assert.Empty(groups);
        }

        [Fact]
        public async Task DbHelperOpensConnectionsAndReadsConfigValues()
        {
            var db = Helper();
            using (var conn = db.GetConnection())
                Assert.Equal(ConnectionState.Open, conn.State);
            // REPLACE keeps the test rerunnable when the key already exists; the default value
            // comes back only for a missing key.
            TestDb.Exec("REPLACE INTO smc_preferences (KeyName, KeyValue) VALUES ('poll_seconds', '45')");
            Assert.Equal("45", await db.GetConfigValueAsync("poll_seconds", "10"));
            Assert.Equal("10", await db.GetConfigValueAsync("no_such_key", "10"));
        }

        [Fact]
        public async Task DbHelperChecksItsSettingsAndGivesUpOnAClosedPort()
        {
            // An empty or non-numeric port throws at once, while a blank password or an empty
            // server gives a helper whose ConnectionString is null.
            Assert.Throws<ArgumentException>(() => Helper(port: ""));
            Assert.Throws<ArgumentException>(() => Helper(port: "33o6"));
            Assert.Null(Helper(password: " ").ConnectionString);
            Assert.Null(new MySqlDbHelper("", "3306", TestDb.Name, TestDb.User, TestDb.Password).ConnectionString);

            var closed = Helper(port: TcpTests.FreePort().ToString());
            var watch = Stopwatch.StartNew();
            // Nothing listens on the free port; the 900 ms lower bound shows that GetConnection(2,
            // 1) spends about a second or more before throwing, rather than failing at once.
            Assert.Throws<InvalidOperationException>(() => closed.GetConnection(2, 1));
            Assert.InRange(watch.ElapsedMilliseconds, 900, 20000);
            await Assert.ThrowsAsync<InvalidOperationException>(() => closed.GetConnectionAsync(1, 1));
        }

        [Fact]
        public async Task SourceTrackingRegistersSourcesOnceAndNarrowsByCustomId()
        {
            // Emptied so that the list below holds exactly the two sources made here.
            TestDb.Exec("DELETE FROM data_source");
            var tracking = new SourceTracking(Helper());
            int id = tracking.GetSourceId("National Weather", "NWS", SourceTracking.SourceType.Weather, "http://weather.test");
            // IsNew is true when the call inserted the source and false when it found an existing
            // one.
            Assert.True(tracking.IsNew);
            Assert.Equal(id, tracking.GetSourceId("National Weather", "NWS", SourceTracking.SourceType.Weather));
            Assert.False(tracking.IsNew);

            // The custom id keys a separate source; the async and sync calls with the same values
            // find the same row.
            int custom = await tracking.GetSourceIdAsync("Station 7", "S7", SourceTracking.SourceType.Weather, null, "station-7");
            Assert.True(tracking.IsNew);
            Assert.NotEqual(id, custom);
            Assert.Equal(custom, await tracking.GetSourceIdAsync("Station 7", "S7", SourceTracking.SourceType.Weather, null, "station-7"));
            Assert.False(tracking.IsNew);
            Assert.Equal(custom, tracking.GetSourceId("Station 7", "S7", SourceTracking.SourceType.Weather, null, "station-7"));

            var list = await tracking.GetSourceListAsync(SourceTracking.SourceType.Weather);
            Assert.Equal(2, list.Count);
            Assert.Contains(list, s => s.Id == id && s.Name == "National Weather" && s.ShortName == "NWS" && s.CustomId == "");
            Assert.Contains(list, s => s.Id == custom && s.CustomId == "station-7");
            Assert.Empty(await tracking.GetSourceListAsync(SourceTracking.SourceType.Traffic));
        }

        [Fact]
        public void ReaderHelperDescribesTheHostAndTheEntryAssembly()
        {
            var list = ReaderHelper.GetIPaddressList();
            // Only IPv4 addresses are listed, and GetFirstIPaddress gives the first of them, or ""
            // when there are none.
            Assert.All(list, ip => Assert.Equal(AddressFamily.InterNetwork, IPAddress.Parse(ip).AddressFamily));
            Assert.Equal(list.Count > 0 ? list[0] : "", ReaderHelper.GetFirstIPaddress());

            var entry = Assembly.GetEntryAssembly();
            // These values come from the entry assembly of the running process, so they are
            // compared with that same assembly rather than with fixed values.
            Assert.Equal(entry.GetName().Version.ToString(), ReaderHelper.AppVersion);
            Assert.Equal(((AssemblyProductAttribute)entry.GetCustomAttribute(typeof(AssemblyProductAttribute))).Product, ReaderHelper.AppName);
            Assert.NotNull(ReaderHelper.AppGuid);
            Assert.NotNull(ReaderHelper.AppDescription);
            Assert.NotNull(ReaderHelper.CompanyName);
        }
    }
}
