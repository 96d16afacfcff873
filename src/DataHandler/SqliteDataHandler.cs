/*
 * Stores sensors and temperature readings in a local SQLite file under the user's local
 * application data folder, using Dapper over Microsoft.Data.Sqlite. The path, file name and
 * connection string are static, so the static insert and query methods need no instance, but the
 * constructor must have run once to create the folder and both tables before a fresh database can
 * be queried. Each database method opens its own short-lived connection. Writes swallow their
 * errors, logging them or showing a dialog, while reads either return an empty list or, in
 * GetTemperatureData and GetFoilAllSensorRows, let exceptions reach the caller.
 */
using Dapper;
using Dashboard.Shared.Models;
using Dashboard.Shared.ViewModel;
using MaterialDesignThemes.Wpf;
using Microsoft.Data.Sqlite;
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

namespace Dashboard.Shared.DataHandler
{
    public class SqliteDataHandler
    {


        /// <summary>
        /// Log also writes log.txt into this folder, so log lines are silently dropped until the
        /// constructor has created it.
        /// </summary>
        public static string baseDirectory = Path.Combine( Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Altetec_Data" );
        public static string dbFile = Path.Combine( baseDirectory, "dat.db");
        public static string connectionString = $"Data Source={dbFile}";

        /// <summary>
        /// Prepares the folder and tables; any failure goes to the console and the log and is
        /// rethrown, so construction fails instead of returning a handler without tables.
        /// </summary>
        public SqliteDataHandler()
        {
            try
            {
                if (!Directory.Exists(baseDirectory))
                {
                    Directory.CreateDirectory(baseDirectory);
                    Log("Created directory: " + baseDirectory);
                }

                // Only logged, because the first connection opened in CreateTables creates the
                // file under the provider's default read/write/create mode.
                if (!File.Exists(dbFile))
                {
                    Log("Database does not exist, will be created.");
                }

                CreateTables();
                Log("Initialized database connection.");
            }
            catch (Exception ex)
            {
                Console.WriteLine($"[DB] Initialization failed: {ex}");
                Log("Failed to initialize DB: " + ex.Message);
                throw;
            }
        }

        /// <summary>
        /// Appends one timestamped line per message; every exception, including a missing folder,
        /// is caught, so logging never throws into its caller.
        /// </summary>
        public static void Log(string message)
        {
            try
            {
                File.AppendAllText(Path.Combine(baseDirectory, "log.txt"), $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] {message}\n");
            }
            catch { } // suppress logging errors
        }
        /// <summary>
        /// IF NOT EXISTS makes this safe to run on every start: existing tables and rows are left
        /// untouched, and a table with an older layout is not altered. Dapper opens the closed
        /// connection for each Execute and closes it again.
        /// </summary>
        private void CreateTables()
        {
            using (var connection = new SqliteConnection(connectionString))
            {

                string createSensorTable = @"CREATE TABLE IF NOT EXISTS Sensor (
                        DbId INTEGER PRIMARY KEY AUTOINCREMENT,
                        Name VARCHAR(255),
                        SensorNumber INTEGER
                    );";
                connection.Execute(createSensorTable);

                string createTemperatureDataTable = @"CREATE TABLE IF NOT EXISTS TemperatureData (
                        DbId INTEGER PRIMARY KEY AUTOINCREMENT,
                        FoilID VARCHAR(255),
                        SensorName VARCHAR(255),
                        Temperature REAL,
                        DateTimeInsert DATETIME
                    );";
                connection.Execute(createTemperatureDataTable);

            }
        }
        //----------------------------------------------------Method For Set----------------------------------------
        public static async Task InsertSensor(SensorBase sensor)
        {
            // Dapper reads @Name and @SensorNumber from the sensor's same-named properties; DbId
            // is left to AUTOINCREMENT.
            try
            {
                string query = @"INSERT INTO Sensor
                    (Name, SensorNumber)
                    VALUES
                    (@Name, @SensorNumber)";

                using (IDbConnection connection = new SqliteConnection(connectionString))
                {
                    connection.Execute(query, sensor);
                }
            }
            catch (Exception err)
            {
                Console.WriteLine(err.Message);

                // The error is not rethrown: it goes to the console and an error dialog opens on
                // the host named RootDialogHost, and the returned task completes only once that
                // dialog is closed.
                await DialogHost.Show(new DialogViewModel
                {
                    Prompt = "Error occurred during DB operation"
                },
                 "RootDialogHost"
                );
            }

        }
        /// <summary>
        /// Inserts one reading from four of the model's values. Errors are logged to file and
        /// console and swallowed, so an awaiting caller never sees a failure and the row is simply
        /// not stored.
        /// </summary>
        public static async Task InsertTemperatureData(GraphDataModel data)
        {
            try
            {
                using (IDbConnection connection = new SqliteConnection(connectionString))
                {
                    await connection.ExecuteAsync(@"
                    INSERT INTO TemperatureData
                    (
                        FoilID,
                        SensorName,
                        Temperature,
                        DateTimeInsert
                    )
                    VALUES
                    (
                        @FoilID,
                        @SensorName,
                        @Temperature,
                        @DateTimeInsert
                    );", new
                    {
                        data.FoilID,
                        data.SensorName,
                        data.Temperature,
                        data.DateTimeInsert
                    });
                    // Runs only after ExecuteAsync has completed, so each Inserted line marks a
                    // row that was written.
                    Log($"Inserted: " +
                  $"FoilID={data.FoilID}, " +
                  $"Sensor={data.SensorName}, " +
                  $"Temp={data.Temperature}, " +
                  $"Time={data.DateTimeInsert:yyyy-MM-dd HH:mm:ss}");
                    Console.WriteLine($"[DB] Inserted: {data.FoilID}, {data.SensorName}, {data.Temperature}, {data.DateTimeInsert:yyyy-MM-dd HH:mm:ss}");
                }
            }
            catch (Exception ex)
            {
                Log("InsertTemperatureData failed: " + ex.Message);
                Console.WriteLine("[DB] InsertTemperatureData failed: " + ex.Message);
            }

        }
        //----------------------------------------------------Method For Get---------------------------------------
        public static async Task<List<GraphDataModel>> GetTemperatureData(string foilId, string sensorName, TimeSpan? filterSpan = null, int maxPoints = 1000)
        {
            // Only DateTimeInsert and Temperature are selected, so the returned models leave
            // FoilID and SensorName unset; both are the method's own arguments.
            using (var connection = new SqliteConnection(connectionString))
            {
                // Prepare the SQL query to fetch the data
                string query = "SELECT DateTimeInsert, Temperature FROM TemperatureData WHERE FoilID = @FoilID AND SensorName = @SensorName";

                // Parameters for FoilID, SensorName
                var parameters = new DynamicParameters();
                parameters.Add("@FoilID", foilId);
                parameters.Add("@SensorName", sensorName);

                // The cutoff comes from local DateTime.Now, so it lines up with stored times only
                // when they were also written in local time. A null span returns the whole history
                // for this foil and sensor.
                if (filterSpan.HasValue)
                {
                    DateTime startTime = DateTime.Now - filterSpan.Value;
                    query += " AND DateTimeInsert >= @StartTime";
                    parameters.Add("@StartTime", startTime);
                }

                // The downsampling below relies on this ascending order: it treats the first and
                // last items as the ends of the time range and walks forward.
                query += " ORDER BY DateTimeInsert";  // Ensure the results are ordered by time

                // Execute the query with Dapper to get the filtered data
                var data = await connection.QueryAsync<GraphDataModel>(query, parameters);
                var dataList = data.ToList();

                // If there are too many data points, downsample them
                if (dataList.Count > maxPoints)
                {
                    List<GraphDataModel> downsampledDataList = new List<GraphDataModel>();
                    // The interval is in seconds. For a 1 hour span and maxPoints 1000, that is
                    // 3600 / 1000 = 3.6 s between kept points; without a span the data's own time
                    // range is divided.
                    double interval = filterSpan.HasValue ? filterSpan.Value.TotalSeconds / maxPoints : (dataList.Last().DateTimeInsert - dataList.First().DateTimeInsert).TotalSeconds / maxPoints;

                    DateTime currentTime = dataList.First().DateTimeInsert;
                    downsampledDataList.Add(dataList.First()); // Add the first point

                    // Keeps a point only when it is at least interval seconds after the last kept
                    // one. With one reading per second and interval 3.6 s, the kept times are 0,
                    // 4, 8, 12 s, because 3 s and 7 s are still short of the gap; the first row
                    // itself is never added twice since its difference is 0.
                    foreach (var dataPoint in dataList)
                    {
                        if ((dataPoint.DateTimeInsert - currentTime).TotalSeconds >= interval)
                        {
                            downsampledDataList.Add(dataPoint);
                            currentTime = dataPoint.DateTimeInsert;
                        }
                    }

                    // Add the last data point, unless the loop kept it already
                    if (downsampledDataList.Last() != dataList.Last())
                        downsampledDataList.Add(dataList.Last());

                    return downsampledDataList;
                }

                // With maxPoints rows or fewer, the full ordered list is returned unchanged.
                return dataList;
            }
        }
        /// <summary>
        /// All logged points for this foil.
        /// Temperature = -999 is kept here.
        /// </summary>
        public static async Task<List<FoilSensorRow>> GetFoilAllSensorRows(string foilId)
        {
            // Unlike GetFoilSensorRowsSince, there is no try/catch and no blank-ID check, so query
            // errors reach the caller and rows come back unfiltered, oldest first.
            using var connection = new SqliteConnection(connectionString);

            var sql = @"
                SELECT
                    DateTimeInsert,
                    SensorName,
                    Temperature
                FROM TemperatureData
                WHERE FoilID = @FoilID
                ORDER BY DateTimeInsert ASC;";

            var rows = await connection.QueryAsync<FoilSensorRow>(sql, new { FoilID = foilId });
            return rows.ToList();
        }
        public static async Task<List<FoilSensorRow>> GetFoilSensorRowsSince(string foilId, DateTime startTime)
        {
            try
            {
                // A null, empty or whitespace ID returns an empty list without opening a
                // connection.
                if (string.IsNullOrWhiteSpace(foilId))
                {
                    return new List<FoilSensorRow>();
                }

                using var connection = new SqliteConnection(connectionString);

                var sql = @"
                    SELECT
                        DateTimeInsert,
                        SensorName,
                        Temperature
                    FROM TemperatureData
                    WHERE FoilID = @FoilID
                      AND DateTimeInsert >= @StartTime
                    ORDER BY DateTimeInsert ASC;";

                var rows = await connection.QueryAsync<FoilSensorRow>(sql, new
                {
                    FoilID = foilId,
                    StartTime = startTime
                });

                // Filtering runs in memory after the query: rows with Temperature exactly -999,
                // NaN or infinity are dropped, so fewer rows can come back than matched the time
                // window.
                return rows
                    .Where(row =>
                        row.Temperature != -999 &&
                        !double.IsNaN(row.Temperature) &&
                        !double.IsInfinity(row.Temperature))
                    .ToList();
            }
            catch (Exception ex)
            {
                Log("GetFoilSensorRowsSince failed: " + ex.Message);
                Console.WriteLine("[DB] GetFoilSensorRowsSince failed: " + ex.Message);
                // Any failure becomes an empty list, which a caller cannot tell apart from a
                // period with no readings.
                return new List<FoilSensorRow>();
            }
        }
        public static async Task<List<SensorBase>> GetSensors()
        {
            try
            {
                using (IDbConnection connection = new SqliteConnection(connectionString))
                {
                    // SELECT * maps DbId, Name and SensorNumber onto SensorBase by column name, in
                    // no specified order; properties without a matching column keep their
                    // defaults.
                    var dataList = await connection.QueryAsync<SensorBase>("SELECT * FROM Sensor");
                    return dataList.ToList();
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine("Error fetching sensors: " + ex.Message);
                // Errors go only to the console, not to log.txt, and yield an empty list.
                return new List<SensorBase>();
            }
        }
    }
}
