/*
 * Builds a MySQL connection string from separate settings and opens connections with a retry loop
 * that doubles its delay after each transient failure. The constructor validates the port and
 * assembles ConnectionString; the GetConnection methods create a connection, run it through
 * OpenConnectionAsync, and dispose it through NotOpened when every attempt fails.
 * GetConfigValueAsync uses that path to read one value from the smc_preferences table. Log
 * messages go through the Log delegate, which does nothing until a caller replaces it.
 */
using System;
using System.Data;
using System.Data.Common;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using MySqlConnector;

namespace ReaderUtils
{
	/// <summary>
	/// Provides method for retrieving a configured MySql connection.
	/// </summary>
	public class MySqlDbHelper
	{
		#region Variables

		/// <summary>
		/// Public so callers can plug in their own logger after construction; the constructor
		/// points it at LogNothing so calls to Log never hit a null delegate.
		/// </summary>
		public LogDelegate Log;
		private readonly string MySQLServer = "";
		private readonly string MySQLUserid = "";
		private readonly string MySQLPassword = "";
		private readonly uint MySQLPort;
		
		public readonly string MySQLDbName = "";

		public readonly string Name;
		public readonly string ConnectionString;

		private const string ConfigKeySql = "SELECT KeyValue FROM smc_preferences WHERE KeyName = @keyName";

		#endregion Variables

		#region Constructors

		public MySqlDbHelper(string serverName, string port, string dbName, string userid, string password, string instanceName = "", string sslMode = "", string additionalParamters = "")
		{
			this.Name = instanceName;
			this.MySQLServer = serverName;
			this.MySQLUserid = userid;
			this.MySQLPassword = password;
			this.MySQLDbName = dbName;
			this.Log = new LogDelegate(LogNothing);

			// A missing or non-numeric port throws even when the other settings are blank; a
			// negative value such as "-1" also fails the uint parse.
			if (string.IsNullOrWhiteSpace(port))
			{
				throw new ArgumentException("Port value is required.");
			}
			if (!uint.TryParse(port, out this.MySQLPort))
			{
				throw new ArgumentException($"Port value {port} is invalid.");
			}

			// When password, user id or server is blank, no connection string is built and
			// ConnectionString stays null; the database name is not checked. SourceTracking's
			// async methods test for this before connecting.
			if (IsConnectionSettingsValid())
			{
				var cb = new MySqlConnectionStringBuilder
				{
					Server = serverName,
					UserID = userid,
					Password = password,
					Database = dbName,
					Port = this.MySQLPort,
					ConnectionTimeout = 30
				};

				// The mode name must match a MySqlSslMode member, and Enum.TryParse here is
				// case-sensitive; an unmatched value leaves the builder's default mode in place.
				if (!string.IsNullOrEmpty(sslMode) && Enum.TryParse(sslMode, out MySqlSslMode sslModeEnum))
				{
					cb.SslMode = sslModeEnum;
				}

				this.ConnectionString = cb.ToString();

				// Extra parameters are appended as raw text, with a semicolon added only when
				// neither side supplies one, e.g. a string ending "Database=app" plus
				// "Pooling=false" gives "Database=app;Pooling=false".
				if (!string.IsNullOrWhiteSpace(additionalParamters))
				{
					if (!this.ConnectionString.EndsWith(";") && !additionalParamters.StartsWith(";"))
					{
						this.ConnectionString += ";";
					}
					this.ConnectionString += additionalParamters;
				}
			}
		}


		#endregion Constructors

		#region Validators

		private bool IsConnectionSettingsValid()
		{
			if (string.IsNullOrWhiteSpace(this.MySQLPassword))
			{
				return false;
			}
			if (string.IsNullOrWhiteSpace(this.MySQLUserid))
			{
				return false;
			}
			if (string.IsNullOrWhiteSpace(this.MySQLServer))
			{
				return false;
			}
			return true;
		}
		#endregion

		/// <summary>
		/// Create and open a new MySQL connection
		/// </summary>
		/// <param name="maxAttempts"></param>
		/// <param name="retryDelaySeconds"></param>
		/// <returns></returns>
		public MySqlConnection GetConnection(int maxAttempts = 5, int retryDelaySeconds = 10)
		{
			// The caller owns the returned open connection and must dispose it; on failure the new
			// connection is disposed before the exception is thrown.
			var conn = new MySqlConnection(this.ConnectionString);
			// Blocks the calling thread until all retries finish.
			if (!OpenConnectionAsync(conn, CancellationToken.None, maxAttempts, retryDelaySeconds).GetAwaiter().GetResult())
				throw NotOpened(conn, maxAttempts);
			return conn;
		}

		/// <summary>
		/// Create and open a new MySQL connection.
		/// </summary>
		public async Task<MySqlConnection> GetConnectionAsync(int maxAttempts = 5, int retryDelaySeconds = 10)
		{
			var conn = new MySqlConnection(this.ConnectionString);
			if (!await OpenConnectionAsync(conn, CancellationToken.None, maxAttempts, retryDelaySeconds).ConfigureAwait(false))
				throw NotOpened(conn, maxAttempts);
			return conn;
		}
		/// <summary>
		/// Same as the overload above, but the token can stop the wait between attempts or the open
		/// itself, which surfaces as an OperationCanceledException rather than the
		/// InvalidOperationException.
		/// </summary>
		public async Task<MySqlConnection> GetConnectionAsync(CancellationToken cancellationToken, int maxAttempts = 5, int retryDelaySeconds = 10)
		{
			var conn = new MySqlConnection(this.ConnectionString);
			if (!await OpenConnectionAsync(conn, cancellationToken, maxAttempts, retryDelaySeconds).ConfigureAwait(false))
				throw NotOpened(conn, maxAttempts);
			return conn;
		}

		/// <summary>
		/// Returns the exception rather than throwing it so each caller throws it in place; the
		/// connection is disposed first so it is not left open.
		/// </summary>
		private Exception NotOpened(MySqlConnection conn, int maxAttempts)
		{
			conn.Dispose();
			return new InvalidOperationException($"Could not open a connection to {this.MySQLServer} in {maxAttempts} attempts.");
		}

		/// <summary>
		/// Open a connection which will inclue appropriate retry/backoff logic
		/// </summary>
		/// <param name="conn"></param>
		/// <param name="cancellationToken"></param>
		/// <returns></returns>
		public async Task<bool> OpenConnectionAsync(MySqlConnection conn, CancellationToken cancellationToken, int maxAttempts = 5, int retryDelaySeconds = 10)
		{
			// A null connection returns false instead of throwing.
			if (conn == null)
			{
				return false;
			}

			// A broken connection is closed first so OpenAsync starts from a closed state.
			if (conn.State == ConnectionState.Broken)
			{
				Log(LogLevel.Warning, $"Connection state was broken. Attempting to close and re-open.");
				await conn.CloseAsync().ConfigureAwait(false);
			}

			Log(LogLevel.Debug, $"Opening database connection with max attempts of {maxAttempts} and a retry delay of {retryDelaySeconds}");
			var attempts = 1;

			// The first attempt opens at once; each later one waits and then doubles the delay.
			// With the defaults of 5 attempts and 10 seconds the waits are 10, 20, 40 and 80
			// seconds, 150 in total. If maxAttempts is zero or less the loop never runs and the
			// result only reflects the connection's current state.
			while (attempts <= maxAttempts)
			{
					try
					{
						cancellationToken.ThrowIfCancellationRequested();
						if (attempts != 1)
						{
							Log(LogLevel.Warning, $"Data connection attempt #{attempts}");
							await Task.Delay(TimeSpan.FromSeconds(retryDelaySeconds), cancellationToken).ConfigureAwait(false);
							retryDelaySeconds *= 2;
						}
						await conn.OpenAsync(cancellationToken).ConfigureAwait(false);
						break;
					}
					catch (MySqlException ex)
					{
						// Only transient MySQL errors are retried; any other MySqlException, and
						// any other exception type including cancellation, leaves the method at
						// once.
						if (!ex.IsTransient)
						{
							throw;
						}
						cancellationToken.ThrowIfCancellationRequested();
						Log(LogLevel.Error, $"Data connection error for #{attempts}", ex);
					}

					attempts++;
			}			
			// False here means every attempt failed with a transient error.
			return conn != null && conn.State == ConnectionState.Open;
		}

		private void LogNothing(LogLevel loglevel, string message, System.Exception ex = null)
		{
			// No logging here
		}

		/// <summary>
		/// Returns the first column of the first row in the result set returned by the query.
		/// Additional columns and rows are ignored.
		/// </summary>
		/// <param name="keyName"></param>
		/// <param name="defaultValue"></param>
		/// <returns></returns>
		public async Task<String> GetConfigValueAsync(string keyName, String defaultValue)
		{ 
			return await GetConfigValueAsync(keyName, defaultValue, CancellationToken.None).ConfigureAwait(false);
		}

		/// <summary>
		/// Returns the first column of the first row in the result set returned by the query. 
		/// Additional columns and rows are ignored.
		/// </summary>
		/// <param name="keyName"></param>
		/// <param name="defaultValue"></param>
		/// <param name="cancellationToken"></param>
		/// <returns></returns>
		public async Task<String> GetConfigValueAsync(string keyName, String defaultValue, CancellationToken cancellationToken)
		{
			// The default is returned only when the query yields no row; a NULL KeyValue comes
			// back from ExecuteScalar as DBNull, which Convert.ToString turns into an empty
			// string.
			string result = defaultValue;
			var mysqlParams = new MySqlParameter[]
			{
				new MySqlParameter("keyName",keyName)
			};

			// Each call opens and disposes its own connection with the default retry settings, so
			// a lookup while the server is down can wait through all retries before failing.
			using (var conn = await GetConnectionAsync(cancellationToken).ConfigureAwait(false))
			using (var cmd = new MySqlCommand(ConfigKeySql, conn))
			{
				cmd.Parameters.AddRange(mysqlParams);
				var cfv = await cmd.ExecuteScalarAsync(cancellationToken).ConfigureAwait(false);
				if (cfv != null)
				{
					result = Convert.ToString(cfv);
				}
			}
			return result;
		}

		public delegate void LogDelegate(LogLevel loglevel, string message, System.Exception ex = null);
	}
}
