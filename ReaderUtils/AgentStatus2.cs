using System;
using System.Data;
using System.Threading.Tasks;
using MySqlConnector;

namespace ReaderUtils
{
    /// <summary>
    /// Async-capable status reporter. Errors are stored in LastException and are never thrown to
    /// the caller, except for the argument checks in the constructor.
    /// </summary>
    public class AgentStatus2
    {
        private readonly MySqlDbHelper db;

        /// <summary>
        /// Only CheckIfSupportedAsync sets this. Until it has returned true, UpdateStatusAsync does
        /// nothing.
        /// </summary>
        private bool IsTableAvailable;

        /// <summary>
        /// Indicate if you want to enable the database reporting setup by the constructor. If you want to disable database reporting after initialization, simple set this to false.
        /// This property is initialized to "True" by default.
        /// </summary>
        public bool IsDbEnabled = true;

        /// <summary>
        /// Create an AgentStatus2 object to report the health of your application.
        /// </summary>
        /// <param name="dbHelper">A configured Database Helper to use for connecting and comunicating with the database.</param>
        /// <param name="getSecondsToNextRunTime">A function that when invoked, provides the amount of time you plan to wait before checking on the app's status again</param>
        /// <param name="targetModuleName">Identify the module name that is reported on the reported row for this app's health</param>
        /// <exception cref="ArgumentNullException"></exception>
        /// <exception cref="ArgumentException"></exception>
        public AgentStatus2(MySqlDbHelper dbHelper, Func<int> getSecondsToNextRunTime, string targetModuleName = "Super Ticker")
        {
            if (dbHelper == null)
                throw new ArgumentNullException(nameof(dbHelper), "A database connection helper must be available to the Agent Status to function.");
            // This check runs only at construction. The async update still returns early if
            // ConnectionString is null later.
            if (String.IsNullOrWhiteSpace(dbHelper.ConnectionString))
                throw new ArgumentException("Connection string is missing. Did you create the db helper using complete connection parameters?", "dbHelper.ConnectionString");
            if (getSecondsToNextRunTime == null)
                throw new ArgumentNullException(nameof(getSecondsToNextRunTime), "A function to get the number of seconds to the next run time must be provided.");
            
            ModuleName = targetModuleName;
            GetCurrentInterval = getSecondsToNextRunTime;

            db = dbHelper;
            ProductName = ReaderHelper.AppName;
            ProductVersion = ReaderHelper.AppVersion;
            // Identity values are captured once, at construction. An IP address change after that
            // is not reported.
            MyIpAddress = ReaderHelper.GetFirstIPaddress();
            MyMachineName = System.Environment.MachineName;
        }
        /// <summary>
        /// For future nonsupportive calls we might want to return status about other modules
        /// </summary>
        public string ModuleName { get; set; }
        /// <summary>
        /// The value is read as seconds. It is called on every update that sets NextRunTime, and
        /// always in UpdateStatusAsync.
        /// </summary>
        public Func<int> GetCurrentInterval { get; set; }
                
        public string ProductName { get; private set; }
        public string ProductVersion { get; private set; }
        public string MyIpAddress { get; private set; }
        public string MyMachineName { get; private set; }
        public Exception LastException { get; private set; }
        public bool HasError { get { return LastException != null; } }
        public void ClearException()
        {
            LastException = null;
        }

        /// <summary>
        /// Call to update the current status of the utility.
        /// </summary>
        /// <param name="isOk">True to report an 'okay' or green status. False to send a 'warning' or red status.</param>
        /// <param name="statusDetail">Add extra detail for display on the website to assist with debugging and additional status description</param>
        /// <param name="setNextRunTime">True to update our expected interval to the new current interval. Default is true.</param>
        public void UpdateStatus(bool isOk, string statusDetail, bool setNextRunTime = true)
        {
            // UpdateStatus does not depend on CheckIfSupportedAsync, because it checks for the
            // table itself on each call.
            if (!IsDbEnabled) return;
            if (db == null) return;

            string sqlFindTable = string.Format("SELECT count(*) FROM information_schema.tables WHERE table_schema = '{0}' AND table_name = 'utility_status'", MySqlConnector.MySqlHelper.EscapeString(db.MySQLDbName));

            string sqlFindMyRecord = "SELECT `ID` FROM utility_status WHERE `UtilityName` = @utilityName AND `Module` = @module";

            try
            {
                // The two numbers are passed straight to GetConnection. The using block disposes
                // the connection when the method exits.
                using (var conn = db.GetConnection(5, 10))
                {
                    using (var cmd = new MySqlCommand(sqlFindTable, conn))
                    {
                        int isUtilityStatusTableAvailable = Convert.ToInt32(cmd.ExecuteScalar());
                        // A missing table is not an error here: the method returns without setting
                        // LastException.
                        if (isUtilityStatusTableAvailable == 0) return;

                        string sqlUpdate = "";
                        cmd.CommandText = sqlFindMyRecord;
                        cmd.Parameters.AddWithValue("utilityName", ProductName);
                        cmd.Parameters.AddWithValue("module", ModuleName);

                        using (var rdr = cmd.ExecuteReader())
                        {
                            if (rdr.HasRows)
                            {
                                rdr.Read();

                                // Extra parameters such as id are ignored by statements that do
                                // not reference them, so one parameter set serves the UPDATE and
                                // the INSERT.
                                cmd.Parameters.AddWithValue("id", rdr.GetInt32(0));
                                // With several matching rows, only the first row returned is
                                // updated. The others are left untouched.
                                if (setNextRunTime)
                                    sqlUpdate = "UPDATE utility_status SET `StatusDetail`=@statusDetail, Status=@status, Version=@ver, SystemIP=@sysIP, SystemName=@sysName, NextRunTime=CURRENT_TIMESTAMP + INTERVAL @interval SECOND WHERE id=@id";
                                else
                                    sqlUpdate = "UPDATE utility_status SET `StatusDetail`=@statusDetail, Status=@status, Version=@ver, SystemIP=@sysIP, SystemName=@sysName WHERE id=@id";
                            }
                            else if (setNextRunTime)
                                sqlUpdate = "INSERT INTO utility_status (`Module`, `UtilityName`, `Status`, `StatusDetail`, `Version`, `SystemIP`, `SystemName`, `NextRunTime`) VALUES (@module, @utilityName, @status, @statusDetail, @ver, @sysIP, @sysName, CURRENT_TIMESTAMP+INTERVAL @interval SECOND);";
                            else
                                sqlUpdate = "INSERT INTO utility_status (`Module`, `UtilityName`, `Status`, `StatusDetail`, `Version`, `SystemIP`, `SystemName`)                VALUES (@module, @utilityName, @status, @statusDetail, @ver, @sysIP, @sysName);";
                        }

                        if (setNextRunTime)
                        {
                            // This is called only after the row lookup, so an exception from the
                            // delegate is caught and stored like a database error.
                            int secondsToNextPoll = GetCurrentInterval();
                            cmd.Parameters.AddWithValue("interval", secondsToNextPoll);
                        }
                        cmd.Parameters.AddWithValue("status", isOk ? "G" : "R");
                        cmd.Parameters.AddWithValue("statusDetail", statusDetail);
                        cmd.Parameters.AddWithValue("ver", ProductVersion);
                        cmd.Parameters.AddWithValue("sysIP", MyIpAddress);
                        cmd.Parameters.AddWithValue("sysName", MyMachineName);

                        if (!string.IsNullOrEmpty(sqlUpdate))
                        {
                            cmd.CommandText = sqlUpdate;
                            cmd.ExecuteNonQuery();
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                LastException = ex;
            }
        }

        /// <summary>
        /// Must be called and return true before UpdateStatusAsync does anything. It reports true
        /// only if exactly one utility_status table is found.
        /// </summary>
        public async Task<bool> CheckIfSupportedAsync()
        {
            // The query is built before the null check, so a null db throws here, outside the try
            // block.
            string sqlFindTable = string.Format("SELECT count(*) FROM information_schema.tables WHERE table_schema = '{0}' AND table_name = 'utility_status'", MySqlConnector.MySqlHelper.EscapeString(db.MySQLDbName));
            try
            {
                IsTableAvailable = false;
                if (db == null) return false;
                using (var conn = await db.GetConnectionAsync(5, 10).ConfigureAwait(false))
                {
                    using (var cmd = new MySqlCommand(sqlFindTable, conn))
                    {
                        int utilityStatusCount = Convert.ToInt32(await cmd.ExecuteScalarAsync().ConfigureAwait(false));
                        IsTableAvailable = utilityStatusCount == 1;
                    }
                }
            }
            catch (Exception ex)
            {
                LastException = ex;
                IsTableAvailable = false;
            }
            return IsTableAvailable;
        }
        /// <summary>
        /// Call to update the current status of the utility.
        /// </summary>
        /// <param name="isOk">True to report an 'okay' or green status. False to send a 'warning' or red status.</param>
        /// <param name="statusDetail">Add extra detail for display on the website to assist with debugging and additional status description</param>
        /// <param name="setNextRunTime">True to update our expected interval to the new current interval. Default is true.</param>
        public async Task UpdateStatusAsync(bool isOk, string statusDetail, bool setNextRunTime = true)
        {
            // Because IsTableAvailable defaults to false, async updates are skipped until
            // CheckIfSupportedAsync succeeds.
            if (!IsDbEnabled || !IsTableAvailable) return;
            if (db?.ConnectionString == null) return;

            string sqlFindMyRecord = "SELECT `ID` FROM utility_status WHERE `UtilityName` = @utilityName AND `Module` = @module";

            try
            {
                int id=0;
                // The interval delegate is invoked even when setNextRunTime is false. The id
                // starts at 0 and is replaced by the found row's id.
                MySqlParameter[] sqlParams = new[] { new MySqlParameter("id", id), new MySqlParameter("utilityName", ProductName), new MySqlParameter("module", ModuleName), new MySqlParameter("status", isOk ? "G" : "R"), new MySqlParameter("statusDetail", statusDetail), new MySqlParameter("ver", ProductVersion), new MySqlParameter("sysIP", MyIpAddress), new MySqlParameter("sysName", MyMachineName), new MySqlParameter("interval", GetCurrentInterval()) };

                using (var conn = await db.GetConnectionAsync(5, 10).ConfigureAwait(false))
                {
                    using (var cmd = new MySqlCommand(sqlFindMyRecord, conn))
                    {
                        string sqlUpdate = "";

                        for (int i = 0; i < sqlParams.Length; i++)
                        {
                            if (sqlParams[i] != null)
                                cmd.Parameters.Add(sqlParams[i]);
                        }
                        using (var rdr = await cmd.ExecuteReaderAsync().ConfigureAwait(false))
                        {
                            if (rdr.HasRows)
                            {
                                await rdr.ReadAsync().ConfigureAwait(false);
                                // The lookup command and the update command share these parameter
                                // objects, so setting the value here also sets @id for the UPDATE.
                                sqlParams[0].Value = rdr.GetInt32(0);
                                if (setNextRunTime)
                                    sqlUpdate = "UPDATE utility_status SET `StatusDetail`=@statusDetail, Status=@status, Version=@ver, SystemIP=@sysIP, SystemName=@sysName, NextRunTime=CURRENT_TIMESTAMP + INTERVAL @interval SECOND WHERE id=@id";
                                else
                                    sqlUpdate = "UPDATE utility_status SET `StatusDetail`=@statusDetail, Status=@status, Version=@ver, SystemIP=@sysIP, SystemName=@sysName WHERE id=@id";
                            }
                            else if (setNextRunTime)
                                sqlUpdate = "INSERT INTO utility_status (`Module`, `UtilityName`, `Status`, `StatusDetail`, `Version`, `SystemIP`, `SystemName`, `NextRunTime`) VALUES (@module, @utilityName, @status, @statusDetail, @ver, @sysIP, @sysName, CURRENT_TIMESTAMP+INTERVAL @interval SECOND);";
                            else
                                sqlUpdate = "INSERT INTO utility_status (`Module`, `UtilityName`, `Status`, `StatusDetail`, `Version`, `SystemIP`, `SystemName`)                VALUES (@module, @utilityName, @status, @statusDetail, @ver, @sysIP, @sysName);";
                        }


                        if (!string.IsNullOrEmpty(sqlUpdate))
                        {
                            // A separate command is used because the lookup command's reader has
                            // been disposed by this point and its parameters are already attached.
                            using (var cmdUpdate = new MySqlCommand(sqlUpdate, conn))
                            {
                                for (int i = 0; i < sqlParams.Length; i++)
                                {
                                    if (sqlParams[i] != null)
                                        cmdUpdate.Parameters.Add(sqlParams[i]);
                                }
                                await cmdUpdate.ExecuteNonQueryAsync().ConfigureAwait(false);
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                LastException = ex;
            }
        }
    }
}
