using MySqlConnector;

namespace Tests
{
    /// <summary>
    /// The test database that run-tests.sh creates from ReaderUtils/schema.sql.
    /// </summary>
    public static class TestDb
    {
        public const string Server = "127.0.0.1";
        public const int Port = 3306;
        public const string Name = "backend_test";
        public const string User = "backend";
        public const string Password = "backend_pw";
        public const string ConnectionString = "Server=127.0.0.1;Port=3306;Database=backend_test;User ID=backend;Password=backend_pw";

        /// <summary>Password "flow-pass-1" in the V01 PBKDF2 format.</summary>
        public const string FlowPassword = "flow-pass-1";
        public const string FlowPasswordHash = "V01;10000;AQIDBAUGBwgJCgsMDQ4PEA==;vOEmQo/oIiW0etvYS0MkqKXJggc=";

        public static object Exec(string sql, params object[] nameValues)
        {
            using (var conn = new MySqlConnection(ConnectionString))
            using (var cmd = new MySqlCommand(sql, conn))
            {
                conn.Open();
                for (int i = 0; i < nameValues.Length; i += 2)
                    cmd.Parameters.AddWithValue((string)nameValues[i], nameValues[i + 1]);
                return cmd.ExecuteScalar();
            }
        }

        /// <summary>
        /// Empties the content-group tables and adds hubs North, South and East, a global user
        /// "global" and a user "hubuser" granted North and East; both have password FlowPassword.
        /// </summary>
        public static void AddFlowUsers()
        {
            Exec("DELETE FROM sr_users; DELETE FROM sr_users_hub; DELETE FROM sr_users_hub_access;");
            var north = Exec("INSERT INTO sr_users_hub (hub_name) VALUES ('North'); SELECT LAST_INSERT_ID();");
            Exec("INSERT INTO sr_users_hub (hub_name) VALUES ('South')");
            var east = Exec("INSERT INTO sr_users_hub (hub_name) VALUES ('East'); SELECT LAST_INSERT_ID();");
            Exec("INSERT INTO sr_users (usr_username, usr_password, usr_hub) VALUES ('global', @hash, NULL)", "hash", FlowPasswordHash);
            var user = Exec("INSERT INTO sr_users (usr_username, usr_password, usr_hub) VALUES ('hubuser', @hash, @hub); SELECT LAST_INSERT_ID();", "hash", FlowPasswordHash, "hub", north);
            Exec("INSERT INTO sr_users_hub_access (userID, hubID) VALUES (@user, @north), (@user, @east)", "user", user, "north", north, "east", east);
        }
    }
}
