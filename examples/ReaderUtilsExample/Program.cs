/*
 * Writes a status row for module Example through AgentStatus2, then reads back every
 * utility_status row with the same product and module names and prints each column by name. The
 * five optional arguments go straight to MySqlDbHelper in order; with fewer than five, all of them
 * are replaced by local test defaults.
 */
using System;
using MySqlConnector;
using ReaderUtils;

namespace ReaderUtilsExample
{
    /// <summary>
    /// Records this program's status in utility_status with AgentStatus2 and prints the row it wrote.
    /// Usage: ReaderUtilsExample.exe [server port database user password]
    /// </summary>
    class Program
    {
        static int Main(string[] args)
        {
            if (args.Length < 5)
                args = new[] { "127.0.0.1", "3306", "backend_test", "backend", "backend_pw" };
            var db = new MySqlDbHelper(args[0], args[1], args[2], args[3], args[4]);

            var status = new AgentStatus2(db, () => 300, "Example");
            status.UpdateStatus(true, "Example ran at " + DateTime.Now);
            // UpdateStatus keeps a failure in HasError and LastException instead of throwing, so
            // this check is where a failed write shows up.
            if (status.HasError)
            {
                Console.WriteLine("UpdateStatus failed: " + status.LastException.Message);
                return 1;
            }

            using (var conn = db.GetConnection())
            using (var cmd = new MySqlCommand("SELECT * FROM utility_status WHERE UtilityName=@name AND Module=@module", conn))
            {
                cmd.Parameters.AddWithValue("name", status.ProductName);
                cmd.Parameters.AddWithValue("module", status.ModuleName);
                using (var rdr = cmd.ExecuteReader())
                {
                    while (rdr.Read())
                    {
                        for (int i = 0; i < rdr.FieldCount; i++)
                            Console.WriteLine("{0,-12} {1}", rdr.GetName(i), rdr.GetValue(i));
                    }
                }
            }
            return 0;
        }
    }
}
