/*
 * Checks a user's password against a stored PBKDF2 hash and, for users who pass, loads the content
 * groups they may use, from a MySQL database with sr_users, sr_users_hub and sr_users_hub_access
 * tables. Connection details come from one of three places: a preferences list fetched through
 * FlowConnect for a URL, separate server, name, port and login values, or a MySqlConnection
 * already built. Each public overload turns its input into the next, more concrete form and ends
 * in the method that takes a MySqlConnection. Stored hashes are four semicolon-separated fields: a
 * version tag, an iteration count, a base64 salt and a base64 derived key.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using MySqlConnector;

namespace ReaderUtils
{
    public static class ContentGroups
    {
        /// <summary>
        /// New hashes use a 16-byte random salt and a 20-byte derived key; verification uses the
        /// key length found in the stored hash instead.
        /// </summary>
        public const int SaltByteSize = 16;
        public const int HashByteSize = 20;

        /// <summary>
        /// Number of PBKDF2 iterations used when generating new password hashes.
        /// </summary>
        public const int Pbkdf2Iterations = 10000;

        // Password Hash parts/groups
        public const int VersionIndex = 0;
        /// <summary>
        /// For a stored value "V01;10000;&lt;salt&gt;;&lt;key&gt;", index 0 holds "V01", 1 holds
        /// "10000", 2 the base64 salt and 3 the base64 key.
        /// </summary>
        public const int IterationIndex = 1;
        public const int SaltIndex = 2;
        public const int Pbkdf2Index = 3;

        /// <summary>
        /// Base64 text never contains ';', so splitting on it always yields the four fields in
        /// order.
        /// </summary>
        private const char delimiter = ';';

        /// <summary>
        /// Matches a leading version tag such as "V01;": a capital V, two digits, then the
        /// delimiter.
        /// </summary>
        public static string VersionPattern = "^V\\d\\d;";
        

        /// <summary>
        /// Generates a password hash with in a format that is consistent with the Flow Library. If the app verifies password via 'VerifyPasswordHash' then the two will
        /// stay in sync.
        /// </summary>
        /// <param name="password"></param>
        /// <returns></returns>
        private static string HashPassword(string password)
        {
            // The salt is filled from the cryptographic random generator on every call, so hashing
            // the same password twice gives two different strings.
            byte[] salt = new byte[SaltByteSize];
            using (RNGCryptoServiceProvider provider = new RNGCryptoServiceProvider())
            {
                provider.GetBytes(salt);
            }
            var pwd = PBKDF2(password, salt, Pbkdf2Iterations, HashByteSize);
            // The output is "V01;10000;" followed by the base64 salt (24 characters for 16 bytes),
            // a ';', and the base64 key (28 characters for 20 bytes).
            return "V01;" + Pbkdf2Iterations.ToString() + ";" + Convert.ToBase64String(salt) + ";" + Convert.ToBase64String(pwd);
        }
        private static bool ValidatePassword(string password, string correctHash)
        {
            bool ret = false;
            // A hash with fewer than four fields makes an index below throw; a non-numeric version
            // or count, or bad base64, throws as well.
            string[] strSplitHash = correctHash.Split(delimiter);

            // The "V" is dropped before parsing, so "V01" gives 1 and "V02" gives 2.
            int version = int.Parse(strSplitHash[VersionIndex].Substring(1));
            int iterations = int.Parse(strSplitHash[IterationIndex]);
            byte[] salt = Convert.FromBase64String(strSplitHash[SaltIndex]);
            byte[] expectedHash = Convert.FromBase64String(strSplitHash[Pbkdf2Index]);
            // Other versions are not supported
            if (version == 1)
            {
                // The key is derived again with the stored iteration count and stored key length,
                // so hashes made with other counts or sizes still verify.
                byte[] pwd = PBKDF2(password, salt, iterations, expectedHash.Length);
                ret = SlowEquals(expectedHash, pwd);
            }
            return ret;
        }
        private static bool SlowEquals(IList<byte> a, IList<byte> b)
        {
            // Different lengths set bits in diff straight away; after that every overlapping byte
            // pair is XORed in, with no early exit, so the loop's running time does not depend on
            // where the first mismatch is.
            uint diff = (uint)a.Count ^ (uint)b.Count;
            for (int i = 0; i < a.Count && i < b.Count; i++)
                diff |= (uint)a[i] ^ (uint)b[i];
            return diff == 0;
        }
        
        private static byte[] PBKDF2(string password, byte[] salt, int iterations, int outputBytes)
        {
            // Rfc2898DeriveBytes made from a password and salt uses HMAC-SHA1; the iteration count
            // has to be set before GetBytes is called to take effect.
            using (var myPBKDF2 = new Rfc2898DeriveBytes(password, salt))
            {
                myPBKDF2.IterationCount = iterations;
                return myPBKDF2.GetBytes(outputBytes);
            }
        }

        #region Flow Authoring App and other configuration apps that need to validate the user's instance of Flow from the Content.config file

        /// <summary>
        /// Same check as the overload below, with the error text thrown away.
        /// </summary>
        public static bool ValidateFlowCredentials(string url, string userid, string password)
        {
            string errMsg="";
            return ValidateFlowCredentials(url, userid, password, out errMsg);
        }


        public static bool ValidateFlowCredentials(string url, string userid, string password, out string errorMsg)
        {
            bool rtn = false;
            errorMsg = "";

            string dbServer=string.Empty, dbUser = string.Empty, dbPassword = string.Empty, dbName=string.Empty, dbPortStr=string.Empty;

            try
            {
                // Reads the database location, login, password, name and port from the preferences
                // that FlowConnect returns for the URL.
                var flowConnector = new FlowConnect(url);
                if (flowConnector != null)
                {
                    var prefList = flowConnector.GetPreferences();
                    var ex = flowConnector.GetPreferencesException;
                    if (ex != null)
                    {
                        errorMsg = ex.Message;
                    }

                    dbServer = prefList.GetValue("DBLocation");
                    dbUser = prefList.GetValue("DBLogin");
                    dbPassword = prefList.GetValue("DBPassword");
                    dbName = prefList.GetValue("DBName");
                    dbPortStr = prefList.GetValue("DBPort");

                    // A missing port becomes the default MySQL port, 3306.
                    var port = string.IsNullOrEmpty(dbPortStr) ? 3306 : Convert.ToInt32(dbPortStr);

                    // The inner call sets errorMsg again, replacing any text set just above.
                    return ValidateFlowCredentials(dbServer, dbName, port, dbUser, dbPassword, userid, password, out errorMsg);
                }
            }
            catch (Exception ex)
            {
                // The message names the server, database and database user, but not the database
                // password.
                errorMsg = ex.Message + " : [data source='" + dbServer + "', database='" + dbName + "', user id='" + dbUser + "']";
                return false;
            }

            return rtn;
        }

        /// <summary>
        /// Builds a MySQL connection string from the parts. Any dbParams text is appended after a
        /// ';', and default timeouts are filled in only when dbParams is given and does not already
        /// name them.
        /// </summary>
        static string CreateConnectionString(string dbServer, string dbName, int dbPort, string dbUser, string dbPassword, string dbParams = null)
        {
            var connStringBldr = new MySqlConnectionStringBuilder()
            {
                Server = dbServer,
                UserID = dbUser,
                Password = dbPassword,
                Port = (uint)dbPort,
                Database = dbName
            };
            var connectionString = connStringBldr.ConnectionString;

            if (!string.IsNullOrWhiteSpace(dbParams))
            {
                bool addClosingSemicolon = false;

                // The key check is a case-insensitive substring search on the lowercased text, so
                // only the spellings "connectiontimeout" and "defaultcommandtimeout" are found.
                var splitParams = dbParams.ToLower();
                if (!splitParams.Contains("connectiontimeout"))
                {
                    connStringBldr.ConnectionTimeout = 30;
                    addClosingSemicolon = true;
                }
                if (!splitParams.Contains("defaultcommandtimeout"))
                {
                    connStringBldr.DefaultCommandTimeout = 60;
                    addClosingSemicolon = true;
                }
                if (addClosingSemicolon) connectionString = connStringBldr.ConnectionString;
                // Example: for dbParams "SslMode=None", neither timeout is named, so the builder's
                // string is rebuilt with a 30-second connect timeout and a 60-second command
                // timeout, and ";SslMode=None" is added at the end.
                connectionString += ";" + dbParams;
            }
            return connectionString;
        }

        static string HidePassword(string connectionString)
        {
            // Replaces the value of each password= or pwd= key, quoted or running up to the next
            // ';', with five asterisks, keeping the key as written; a null input gives an empty
            // string.
            return Regex.Replace(connectionString ?? "", "(password|pwd)\\s*=\\s*(\"[^\"]*\"|'[^']*'|[^;]*)", "$1=*****", RegexOptions.IgnoreCase);
        }


        /// <summary>
        /// Passes dbParams on to the overload with an out parameter and discards the error text.
        /// </summary>
        public static bool ValidateFlowCredentials(string dbServer, string dbName, int dbPort, string dbUser, string dbPassword, string flowUserId, string flowPassword, string dbParams = null)
        {
            string errMsg;
            return ValidateFlowCredentials(dbServer, dbName, dbPort, dbUser, dbPassword, flowUserId, flowPassword, dbParams, out errMsg);
        }

        /// <summary>
        /// With no dbParams, the connection string has no timeout settings, so the connector's
        /// defaults apply.
        /// </summary>
        public static bool ValidateFlowCredentials(string dbServer, string dbName, int dbPort, string dbUser, string dbPassword, string flowUserId, string flowPassword, out string errorMsg)
        {
            string connectionString = CreateConnectionString(dbServer, dbName, dbPort, dbUser, dbPassword);
            return ValidateFlowCredentialsWithString(connectionString, flowUserId, flowPassword, out errorMsg);
        }

        public static bool ValidateFlowCredentials(string dbServer, string dbName, int dbPort, string dbUser, string dbPassword, string flowUserId, string flowPassword, string dbParams, out string errorMsg)
        {
            string connectionString = CreateConnectionString(dbServer, dbName, dbPort, dbUser, dbPassword, dbParams);
            return ValidateFlowCredentialsWithString(connectionString, flowUserId, flowPassword, out errorMsg);

        }
        /// <summary>
        /// The connection opened here belongs to this method and is disposed when the check ends.
        /// </summary>
        public static bool ValidateFlowCredentialsWithString(string connectionString, string flowUserId, string flowPassword, out string errorMsg)
        {
            bool rtn = false;
            errorMsg = "";
            try
            {
                using (MySqlConnection conn = new MySqlConnection(connectionString))
                {
                    rtn = ValidateFlowCredentials(conn, flowUserId, flowPassword, out errorMsg);
                }
            }
            catch (Exception ex)
            {
                // The message includes the connection string, with the database password hidden.
                errorMsg = ex.Message + " : [" + HidePassword(connectionString) + "]";
                return false;
            }
            return rtn;
        }

        /// <summary>
        /// Returns true only when a row with this user name exists and its stored hash matches the
        /// password. An unknown user or a wrong password returns false and leaves errorMsg empty,
        /// so errorMsg is set only when an exception occurs.
        /// </summary>
        public static bool ValidateFlowCredentials(MySqlConnection conn, string flowUserId, string flowPassword, out string errorMsg)
        {
            bool rtn = false;
            errorMsg = "";
            try
            {
                // Next, verify that the Username and Password are correct
                //*********************************************************
                using (MySqlCommand cmd = new MySqlCommand("SELECT ID, usr_password FROM sr_users WHERE usr_username=@flowUserId",conn))
                {
                    // A connection that is already open is reused as it is.
                    if (conn.State == ConnectionState.Closed)
                    {
                        conn.Open();
                    }

                    cmd.Parameters.AddWithValue("flowUserId", flowUserId);
                    using (var reader = cmd.ExecuteReader())
                    {
                        if (reader.HasRows)
                        {
                            if (reader.Read())
                            {
                                reader.GetInt32(0);
                                string storedHash = reader.GetString(1);
                                // Only the first matching row is checked.
                                return ValidatePassword(flowPassword, storedHash);
                            }
                        }
                    }

                }
            }
            catch (Exception ex)
            {
                errorMsg = $"{ex.Message} : ConnectionString used: {HidePassword(conn.ConnectionString)}";
                return false;
            }
            return rtn;
        }

        /// <summary>
        /// Any exception, including failure to fetch preferences or to parse DBPort, returns false
        /// and leaves contentGroups empty.
        /// </summary>
        public static bool GetContentGroups(string url, string userid, string password, out Dictionary<string, int> contentGroups)
        {
            contentGroups = new Dictionary<string, int>();
            try
            {
                var flowConnector = new FlowConnect(url);
                if (flowConnector != null)
                {
                    var prefList = flowConnector.GetPreferences();
                    var dbPortStr = prefList.GetValue("DBPort");
                    int dbPort = string.IsNullOrEmpty(dbPortStr) ? 3306 : Convert.ToInt32(dbPortStr);

                    return GetContentGroups(prefList.GetValue("DBLocation"), prefList.GetValue("DBName"), dbPort, prefList.GetValue("DBLogin"), prefList.GetValue("DBPassword"),  userid, password, out contentGroups);
                }
            }
            catch
            {
                return false;
            }
            return false;
        }


        public static bool GetContentGroups(string dbServer, string dbName, int dbPort, string dbUser, string dbPassword, string userid, string password, out Dictionary<string, int> contentGroups)
        {
            contentGroups = new Dictionary<string, int>();
            try
            {
                // This overload builds its own connection string, with a fixed 30-second connect
                // timeout and 60-second command timeout.
                var contentConnString = $"data source={dbServer};user id={dbUser};password={dbPassword};database={dbName};port={dbPort};Connect Timeout=30;Default Command Timeout=60";
                using (var conn = new MySqlConnection(contentConnString))
                {
                    return GetContentGroups(conn, userid, password, out contentGroups);
                }
            }
            catch
            {
                return false;
            }
        }


        public static bool GetContentGroups(string dbServer, string dbName, int dbPort, string dbUser, string dbPassword, string dbParams, string userid, string password, out Dictionary<string, int> contentGroups)
        {
            contentGroups = new Dictionary<string, int>();
            try
            {
                // The same values as the overload above, plus extra connection settings, merged by
                // CreateConnectionString.
                var contentConnString = CreateConnectionString(dbServer, dbName, dbPort, dbUser, dbPassword, dbParams);
                
                using (var conn = new MySqlConnection(contentConnString))
                {
                    return GetContentGroups(conn, userid, password, out contentGroups);
                }
            }
            catch
            {
                return false;
            }
        }



        /// <summary>
        /// Opens the connection itself, looks up the user, checks the password, then fills
        /// contentGroups with group name to ID. Every failure, including an exception, returns
        /// false.
        /// </summary>
        public static bool GetContentGroups(MySqlConnection dbConn, string userid, string password, out Dictionary<string, int> contentGroups)
        {
            contentGroups = new Dictionary<string, int>();
            try
            {
                using (MySqlCommand cmd = new MySqlCommand())
                {
                    cmd.CommandType = CommandType.Text;
                    cmd.Connection = dbConn;
                    dbConn.Open();
                    int userId = 0;
                    string storedHash=string.Empty;
                    bool isHubIdNull = false;

                    cmd.CommandText = "SELECT ID, usr_password, usr_hub FROM sr_users WHERE usr_username=@user";
                    cmd.Parameters.AddWithValue("@user", userid);


                    // First - verify that the Username and Password are correct
                    //*********************************************************
                    using (var reader = cmd.ExecuteReader())
                    {
                        if (reader.Read())
                        {
                            userId = reader.GetInt32(0);
                            storedHash = reader.GetString(1);
                            isHubIdNull = reader.IsDBNull(2);
                        }
                    }
                    
                    // A missing user leaves userId at 0; a stored ID of 0 is handled the same way.
                    if (userId == 0)
                    {
                        return false;
                    }

                    if (ValidatePassword(password, storedHash))
                    { 
                        // A null usr_hub marks a user who is not tied to one group. That user gets
                        // "Global" mapped to 0 first, followed by every group ordered by name.
                        if (isHubIdNull)
                        {
                            // Since this is a global user, let's include the "Global" content group and then the rest of the content groups afterwards
                            contentGroups.Add("Global", 0);
                            cmd.CommandText = "SELECT ID, hub_name FROM sr_users_hub ORDER BY hub_name";
                            cmd.Parameters.Clear();
                        }
                        else
                        {
                            // Any other user gets only the groups listed for their ID in the
                            // access table, ordered by name.
                            cmd.CommandText = "SELECT H.ID, H.hub_name FROM sr_users_hub H, sr_users_hub_access A WHERE A.hubID=H.ID AND A.userID=@userid ORDER BY H.hub_name";
                            cmd.Parameters.Clear();
                            cmd.Parameters.AddWithValue("@userid", userId);
                        }
                        using (var reader = cmd.ExecuteReader())
                        {
                            while (reader.Read())
                            {
                                // A group name that appears twice makes Add throw. The method then
                                // returns false and keeps the groups read so far in contentGroups.
                                contentGroups.Add(reader.GetString(1), reader.GetInt32(0));
                            }
                        }
                        return true;
                    }
                    return false;
                }
            }
            catch
            {
                return false;
            }
        }
        #endregion Flow Authoring App and other configuration apps that need to validate the user's instance of Flow from the Content.config file
    }

}
