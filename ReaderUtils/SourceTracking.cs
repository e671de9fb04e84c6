/*
 * Finds or creates the row in the MySQL data_source table that identifies one feed of this
 * application, keyed by the entry assembly's GUID, the SourceType name and an optional custom id.
 * The GUID and product name are read once at construction through ReaderHelper and used in every
 * query and insert. GetSourceId and GetSourceIdAsync select the ID and, when none is found, insert
 * a row and return its auto-increment ID, recording in IsNew which path ran. GetSourceListAsync
 * lists the rows already stored for a type.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using MySqlConnector;

namespace ReaderUtils
{
	public class SourceTracking
	{
		private readonly string appGuid = "";
		private readonly string appName = "";
		/// <summary>
		/// Written by both lookup methods and overwritten by each call, so IsNew describes only the
		/// most recent lookup on this instance.
		/// </summary>
		private bool isNewId;

		public bool IsNew
		{
			get
			{
				return isNewId;
			}
		}

		private readonly MySqlDbHelper db;

		/// <summary>
		/// Stored in data_type as the member name from ToString, so renaming a member stops it
		/// matching rows written under the old name.
		/// </summary>
		public enum SourceType
		{
			Weather,
			Story,
			Score,
			Event,
			Election,
			Closing,
			Finance,
			Traffic,
			Alert,
			Media,
			Program,
			Custom,
			SocialMedia,
			Poll
		}


		public SourceTracking(MySqlDbHelper dbHelper)
		{
			db = dbHelper;
			// An entry assembly without a Guid attribute gives an empty appGuid, and its rows are
			// then matched on that empty value.
			appGuid = ReaderHelper.AppGuid;
			appName = ReaderHelper.AppName;
		}

		/// <summary>
		/// Get the ID of the data source from the data_source table
		/// </summary>
		/// <param name="sourceName"></param>
		/// <param name="sourceNameAbbreviation"></param>
		/// <param name="sType">SourceType (i.e. Weather/Story/Score/Event</param>
		/// <param name="url"></param>
		/// <param name="customId"></param>
		/// <returns></returns>
		public int GetSourceId(string sourceName, string sourceNameAbbreviation, SourceType sType, string url = null, string customId = null)
		{
			if (db == null)
			{
				throw new InvalidOperationException("The database helper parameter is null so the source ID cannot be determined.");
			}

			// Uses the blocking GetConnection, so the calling thread waits through any connection
			// retries; the connection is disposed after the single lookup.
			using (var conn = db.GetConnection())
			{
				return GetSourceIdFromDatabase(conn, sourceName, sourceNameAbbreviation, sType, url, customId);
			}
		}

		private int GetSourceIdFromDatabase(MySqlConnection conn, string sourceName, string sourceNameAbbreviation, SourceType sType, string url, string customId)
		{
			int sourceId = 0;

			//Determine source_id
			var sqlGet = "SELECT `ID` FROM `data_source` WHERE `app_guid`=@appGuid AND `data_type`=@dataType {0};";
			// The customID filter is added only for a non-empty customId, e.g. "feed7" gives "...
			// AND `data_type`=@dataType AND `customID`=@customId;". With no customId the select
			// matches any row for this app and type, whatever its customID.
			var sqlCustom = string.IsNullOrEmpty(customId) ? "" : " AND `customID`=@customId";

			var sqlAdd = "INSERT INTO `data_source` (`data_type`,`name`,`short_name`,`app_guid`,`app_name`,`url`,`customID`) VALUES (@dataType, @sourceName, @shortName, @appGuid, @appName, @url, @customId);";
			using (var cmd = new MySqlCommand(string.Format(sqlGet, sqlCustom), conn))
			{
				cmd.Parameters.AddWithValue("appGuid", appGuid);
				cmd.Parameters.AddWithValue("dataType", sType.ToString());
				// Bound even when the filter is absent, because the insert below reuses this
				// command and needs @customId.
				cmd.Parameters.AddWithValue("customId", customId);
				var s = cmd.ExecuteScalar();
				if (s == null || s == DBNull.Value)
				{
					//there is not an ID, so we need to create an entry
					isNewId = true;

					// The same command runs the insert, so appGuid, dataType and customId bound
					// for the select are reused and only the remaining four values are added.
					cmd.CommandText = sqlAdd;
					cmd.Parameters.AddWithValue("sourceName", sourceName);
					cmd.Parameters.AddWithValue("shortName", sourceNameAbbreviation);
					cmd.Parameters.AddWithValue("appName", appName);
					cmd.Parameters.AddWithValue("url", url);
					cmd.ExecuteNonQuery();

					// LastInsertedId is the auto-increment ID generated by the insert just run on
					// this connection.
					sourceId = Convert.ToInt32(cmd.LastInsertedId);
				}
				else
				{
					isNewId = false;
					sourceId = Convert.ToInt32(s);
				}
			}
			return sourceId;
		}

		/// <summary>
		/// Get the ID of the data source from the data_source table
		/// </summary>
		/// <param name="sourceName"></param>
		/// <param name="sourceNameAbbreviation"></param>
		/// <param name="sType">SourceType (i.e. Weather/Story/Score/Event</param>
		/// <param name="url"></param>
		/// <param name="customId"></param>
		/// <returns></returns>
		public async Task<int> GetSourceIdAsync(string sourceName, string sourceNameAbbreviation, SourceType sType, string url = null, string customId = null)
		{
			if (db == null)
			{
				throw new InvalidOperationException("The database helper parameter is null so the source ID cannot be determined.");
			}
			// Unlike GetSourceId, this checks for a missing connection string first, which the
			// helper leaves null when its credentials or server were blank.
			if (string.IsNullOrWhiteSpace(db.ConnectionString))
			{
				throw new ArgumentException("Connection string is missing. Did you create the db helper using complete connection parameters?", "dbHelper.ConnectionString");
			}

			int sourceId = 0;

			//Determine source_id
			var sqlGet = "SELECT `ID` FROM `data_source` WHERE `app_guid`=@appGuid AND `data_type`=@dataType {0};";
			var sqlCustom = string.IsNullOrEmpty(customId) ? "" : " AND `customID`=@customId";

			var sqlAdd = "INSERT INTO `data_source` (`data_type`,`name`,`short_name`,`app_guid`,`app_name`,`url`,`customID`) VALUES (@dataType, @sourceName, @shortName, @appGuid, @appName, @url, @customId);";
			using (var conn = await db.GetConnectionAsync().ConfigureAwait(false))
			using (var cmd = new MySqlCommand(string.Format(sqlGet, sqlCustom), conn))
			{
				cmd.Parameters.AddWithValue("appGuid", appGuid);
				cmd.Parameters.AddWithValue("customId", customId);
				cmd.Parameters.AddWithValue("dataType", sType.ToString());
				var s = await cmd.ExecuteScalarAsync().ConfigureAwait(false);
				if (s == null || s == DBNull.Value)
				{
					//there is not an ID, so we need to create an entry
					isNewId = true;

					cmd.CommandText = sqlAdd;
					cmd.Parameters.AddWithValue("sourceName", sourceName);
					cmd.Parameters.AddWithValue("shortName", sourceNameAbbreviation);
					cmd.Parameters.AddWithValue("appName", appName);
					cmd.Parameters.AddWithValue("url", url);
					await cmd.ExecuteNonQueryAsync().ConfigureAwait(false);

					sourceId = Convert.ToInt32(cmd.LastInsertedId);
				}
				else
				{
					isNewId = false;
					sourceId = Convert.ToInt32(s);
				}
			}
			return sourceId;
		}


		/// <summary>
		/// Get the list of DataSource entries of the incoming data sources
		/// </summary>
		/// <param name="sType">SourceType (i.e. Weather/Story/Score/Event</param>
		/// <returns></returns>
		public async Task<List<DataSource>> GetSourceListAsync(SourceType sType)
		{
			if (db == null)
			{
				throw new InvalidOperationException("The database helper parameter is null so the source ID cannot be determined.");
			}
			if (string.IsNullOrWhiteSpace(db.ConnectionString))
			{
				throw new ArgumentException("Connection string is missing. Did you create the db helper using complete connection parameters?", "dbHelper.ConnectionString");
			}

			var results = new List<DataSource>();
			// IFNULL turns a NULL customID into an empty string so GetString on the fourth column
			// can read it.
			var sqlGet = "SELECT `ID`, `name`, `short_name`, IFNULL(`customID`, '') FROM `data_source` WHERE `app_guid`=@appGuid AND `data_type`=@dataType;";

			using (var conn = await db.GetConnectionAsync().ConfigureAwait(false))
			using (var cmd = new MySqlCommand(sqlGet, conn))
			{
				cmd.Parameters.AddWithValue("appGuid", appGuid);
				cmd.Parameters.AddWithValue("dataType", sType.ToString());
				using (var rdr = await cmd.ExecuteReaderAsync().ConfigureAwait(false))
				{
					while (await rdr.ReadAsync().ConfigureAwait(false))
					{
						DataSource ds = new DataSource
						{
							Id = rdr.GetInt32(0),
							Name = rdr.GetString(1),
							ShortName = rdr.GetString(2),
							CustomId = rdr.GetString(3)
						};
						results.Add(ds);
					}
				}
			}
			// An empty list means no sources of this type are stored for the app.
			return results;
		}
    }
}
