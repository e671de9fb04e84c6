using System;
using System.Collections.Generic;
using System.Threading;
using System.Data;
using System.Data.Odbc;
using MySqlConnector;


namespace ReaderUtils
{
    /// <summary>
    /// Records one heartbeat row per UtilityName and Module pair in the utility_status table. Every
    /// failure is reported through errMsg and a false return, never by throwing.
    /// </summary>
    public class AgentStatus
    {
        // Formatted Connection string for the MySQL database from the raw connection string
        //"data source="ServerHostname:Port";user id=UserName;password=UserPassword;database=DatabaseName;"
        //                             + "Connect Timeout=30;Default Command Timeout=60";

        // Private member properties (should not be accessed by your project)
        // ===========================================================
        private MySqlConnection m_dbConn;
        private MySqlCommand m_dbCommand;
        /// <summary>
        /// Set only by Init, after a trial open and close. HeartBeat refuses to run while this is
        /// false, so an instance built with the default constructor can never record anything.
        /// </summary>
        private bool m_dbOK;

        //Public member properties. The client will generally need these
        //========================================================
        public string UtilityName { get; set; }
        public string ModuleName { get; set; }
        public string Version { get; set; }
        public string IpAddress { get; set; }
        public string SystemName { get; set; }
        
        /// <summary>Contains the error message text, when a member function returns an error</summary>
        public string errMsg = String.Empty;

        // Private member variables
        private string m_databaseName = String.Empty;

        //========================================================

        //Default constructor. The database must be specified or HeartBeat will fail
        //===================
        public AgentStatus()
        {
            // No connection or command is created on this path, so m_dbOK must stay false to keep
            // HeartBeat from touching a null command.
            m_dbOK = false;
        }

        /// <summary>Constructor used to specify the connection to the database</summary>
        /// <param name="MySQLServer">Database server name or IP address</param>
        /// <param name="MySQLPort"></param>
        /// <param name="DatabaseName">Name of the database where the table will be located or created</param>
        /// <param name="MySQLUserid">Userid for connecting to the database</param>
        /// <param name="MySQLPassword">Pasword for connecting to the database</param>
        public AgentStatus(string MySQLServer, int MySQLPort, string DatabaseName, string MySQLUserid, string MySQLPassword)
        {
            // Initialize Module Variables
            // ===========================================
            string connectionString = String.Format("data source={0};user id={1};password={2};database={3};port={4};Connect Timeout=30;Default Command Timeout=60",
                MySQLServer, MySQLUserid, MySQLPassword, DatabaseName, MySQLPort);
            Init(connectionString);
        }

        /// <summary>Constructor to specify a MySQL Connection string</summary>
        /// <param name="connectionString">Connection String for the MySQL database</param>
        public AgentStatus(string connectionString)
        {
            Init(connectionString);
        }

        /// <summary>Function to initialize the variables</summary>
        /// <param name="connectionString">Connection string for the MySql database</param>
        private void Init(string connectionString)
        {
            ModuleName = "Super Ticker";
            UtilityName = ReaderHelper.AppName;
            Version = ReaderHelper.AppVersion;
            IpAddress = ReaderHelper.GetFirstIPaddress();
            SystemName = System.Environment.MachineName;

            // Get the database name - we'll need it later
            OdbcConnectionStringBuilder odbcConnectBuilder = new OdbcConnectionStringBuilder();
            // The ODBC builder is used only to read the "database" key, which the
            // information_schema lookup in HeartBeat needs. If the key is absent the name stays
            // empty and that lookup counts tables in a schema named "".
            odbcConnectBuilder.ConnectionString = connectionString;
            if (odbcConnectBuilder.ContainsKey("database"))
            {
                m_databaseName = odbcConnectBuilder["database"].ToString();
            }

            try
            {
                // Create instances of the MySQL connection and command objects
                m_dbConn = new MySqlConnection(connectionString);
            }
            catch(Exception e)
            {
                // When the connection string is rejected, m_dbConn stays null. DBConnect then
                // throws on m_dbConn.State, reports the failure in errMsg, and leaves m_dbOK
                // false.
                errMsg = e.Message;
            }
            m_dbCommand = new MySqlCommand();
            if (m_dbCommand != null)
            {
                m_dbCommand.CommandType = CommandType.Text;
                m_dbCommand.Connection = m_dbConn;
            }

            // Test the connection
            if (DBConnect())
            {
                m_dbOK = true;
                // The connection is only opened here to prove the settings work. Each HeartBeat
                // opens it again and closes it when done.
                DBDisconnect();
            }
            else
            {
                // Database connection failed
                m_dbOK = false;
            }
        }

        /// <summary>Member function to add an entry to the data file, and delete old entries</summary>
        /// <param name="ok">True if the system is OK, false if there are issues</param>
        /// <param name="message">A message to go along wit</param>
        /// <returns>True on success, false on Failure</returns>
        public bool HeartBeat(bool ok, string message, int minutes)
        {
            
            // Exit the function if we don't have database information to record the heartbeat
            if (m_dbOK == false)
            {
                // This overwrites any connection error that Init stored, so a caller sees only
                // this message.
                errMsg = "Database not setup";
                return false;
            }

            MySqlDataReader myReader = null;
            string sStatus;

            if (ok == true)
                sStatus = "G";
            else
                sStatus = "R";

            // Every exit from this block closes the connection. The catch and the return paths
            // disconnect explicitly, and the final return does so as well.
            try
            {
                if (DBConnect())
                {
                    // First - check to see if the UeStatus Table exists. If not, create it.
                    // ==========================================================
                    m_dbCommand.CommandText = String.Format("SELECT count(*) FROM information_schema.tables WHERE table_schema = '{0}' AND table_name = 'utility_status'", MySqlConnector.MySqlHelper.EscapeString(m_databaseName));
                    myReader = m_dbCommand.ExecuteReader();

                    // A count(*) query always returns exactly one row. When the schema check finds
                    // zero tables, HeartBeat fails without creating the table.
                    if (myReader.HasRows)
                    {
                        myReader.Read();
                        int count = myReader.GetInt32(0);
                        myReader.Close();
                        if (count == 0)
                        {
                            errMsg = "Invalid database schema";
                            DBDisconnect();
                            return false;
                        }
                    }
                    else
                    {
                        myReader.Close();
                    }

                    //Get the UeStatus ID for our particular application and system
                    m_dbCommand.CommandText = "SELECT id FROM utility_status WHERE UtilityName = @utilityName AND Module = @module";
                    m_dbCommand.Parameters.Clear();
                    m_dbCommand.Parameters.AddWithValue("utilityName", UtilityName);
                    m_dbCommand.Parameters.AddWithValue("module", ModuleName);
                    myReader = m_dbCommand.ExecuteReader();
                    if (myReader.HasRows)
                    {
                        myReader.Read();

                        int myId = myReader.GetInt32(0);

                        // Check if there are more than one row, and save the ids of any extras
                        List<int> idList = new List<int>();
                        // Rows after the first are duplicates for the same utility and module.
                        // Their ids are collected here and the rows are deleted once the reader is
                        // closed, so only the first row returned is kept.
                        while (myReader.Read())
                        {
                            if (myReader.IsDBNull(0) == false)
                            {
                                idList.Add(myReader.GetInt32(0));
                            }
                        }
                        if (myReader.IsClosed == false)
                        {
                            // The reader has to be closed before the same connection can run the
                            // DELETE and UPDATE statements.
                            myReader.Close();
                        }
                        // Delete any additional rows, if other than our row to update
                        foreach (int other in idList)
                        {
                            // The id comes from an integer column, so formatting it into the SQL
                            // text cannot change the statement.
                            m_dbCommand.CommandText = String.Format("DELETE FROM utility_status WHERE id = {0}", other);
                            m_dbCommand.ExecuteNonQuery();
                        }

                        // Update our record with the new data
                        m_dbCommand.CommandText = "UPDATE utility_status SET StatusDetail=@statusDetail, Status=@status, StatusTime=CURRENT_TIMESTAMP, NextRunTime=CURRENT_TIMESTAMP+INTERVAL @interval MINUTE, Version=@ver, SystemIP=@sysIP, SystemName=@sysName WHERE id=@id";
                        m_dbCommand.Parameters.Clear();
                        m_dbCommand.Parameters.AddWithValue("statusDetail", message);
                        m_dbCommand.Parameters.AddWithValue("status", sStatus);
                        m_dbCommand.Parameters.AddWithValue("ver", Version);
                        m_dbCommand.Parameters.AddWithValue("sysIP", IpAddress);
                        // The machine name is read fresh here rather than taken from SystemName,
                        // so changing that property has no effect on what is stored.
                        m_dbCommand.Parameters.AddWithValue("sysName", System.Environment.MachineName);
                        m_dbCommand.Parameters.AddWithValue("id", myId);
                        m_dbCommand.Parameters.AddWithValue("interval", minutes);
                        m_dbCommand.ExecuteNonQuery();
                    }
                    else
                    {
                        // The table has no content. Add a row with our initial values
                        myReader.Close();

                        m_dbCommand.CommandText = "INSERT INTO utility_status " +
                            "(Module,  UtilityName, Status, StatusDetail, Version, SystemIP, SystemName, NextRunTime) VALUES " +
                            "(@module, @utilityName, @status, @statusDetail, @ver, @sysIP, @sysName, CURRENT_TIMESTAMP+INTERVAL @interval MINUTE)";
                        m_dbCommand.Parameters.Clear();
                        m_dbCommand.Parameters.AddWithValue("module", ModuleName);
                        m_dbCommand.Parameters.AddWithValue("utilityName", UtilityName);
                        m_dbCommand.Parameters.AddWithValue("status", sStatus);
                        m_dbCommand.Parameters.AddWithValue("statusDetail", message);

                        m_dbCommand.Parameters.AddWithValue("ver", Version);
                        m_dbCommand.Parameters.AddWithValue("sysIP", IpAddress);
                        m_dbCommand.Parameters.AddWithValue("sysName", System.Environment.MachineName);
                        m_dbCommand.Parameters.AddWithValue("interval", minutes);
                        m_dbCommand.ExecuteNonQuery();
                        
                    }
                }
                else
                {
                    // DBConnect has put the reason in errMsg
                    return false;
                }
            }
            catch (Exception e)
            {
                // There was an exception - trap it
                //Close the reader, if appropriate
                if(myReader != null)
                {
                    // Closing the reader first lets DBDisconnect close the connection cleanly.
                    if (myReader.IsClosed == false)
                    {
                        myReader.Close();
                    }
                }
                errMsg = e.Message;
                DBDisconnect();
                return false;
            }
            finally
            {
                //Always close the reader, if necessary
                myReader?.Dispose();
            }

            DBDisconnect();
            return true;
        }



        /// <summary>Private function to Connect the local MySQL instance</summary>
        private bool DBConnect()
        {
            try
            {
                // An open connection is reused instead of being opened a second time.
                if (m_dbConn.State != ConnectionState.Open)
                {
                    m_dbConn.Open();
                }
            }
            catch (Exception e)
            {
                errMsg = "Error connecting to the database: " + e.Message;
                return false;
            }
            return true;
        }

        /// <summary>Private function to cleanly disconnect from the local MySQL instance</summary>
        private bool DBDisconnect()
        {
            try
            {
                if (m_dbConn != null)
                {
                    m_dbConn.Close();
                }

            }
            catch (Exception e)
            {
                errMsg = "Error disconnecting to the database: " + e.Message;
                return false;
            }
            return true;
        }


    } // End class definition
}
