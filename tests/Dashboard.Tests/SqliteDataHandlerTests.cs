/*
 * Exercises the static SqliteDataHandler against a new temporary database per test: table
 * creation, filtered and time-ordered reads, thinning of large results, the foil queries' handling
 * of invalid readings, and sensor round trips. Insert is the shared helper that writes one
 * temperature row.
 */
using Dapper;
using Dashboard.Shared.DataHandler;
using Dashboard.Shared.Models;
using Microsoft.Data.Sqlite;
using Xunit;

namespace Dashboard.Tests
{
    public class SqliteDataHandlerTests
    {
        private static Task Insert(string foilId, string sensorName, double temperature, DateTime time) =>
            SqliteDataHandler.InsertTemperatureData(new GraphDataModel
            {
                FoilID = foilId,
                SensorName = sensorName,
                Temperature = temperature,
                DateTimeInsert = time
            });

        [Fact]
        public void Constructor_CreatesFolderAndBothTables()
        {
            // Points the handler at a fresh folder; the test then checks that the folder exists
            // once the constructor has run.
            string folder = TestDatabase.UseNewFolder();

            new SqliteDataHandler();

            Assert.True(Directory.Exists(folder));
            using var connection = new SqliteConnection(SqliteDataHandler.connectionString);
            // Lists the tables straight from SQLite's catalog rather than through the handler.
            var tables = connection.Query<string>("SELECT name FROM sqlite_master WHERE type = 'table'").ToList();
            Assert.Contains("Sensor", tables);
            Assert.Contains("TemperatureData", tables);
        }

        [Fact]
        public async Task GetTemperatureData_ReturnsOnlyThatFoilAndSensorWithinTheSpanInTimeOrder()
        {
            TestDatabase.Create();
            DateTime now = DateTime.Now;
            await Insert("FOIL-A", "Sensor 1", 23.0, now.AddMinutes(-10));
            await Insert("FOIL-A", "Sensor 1", 22.0, now.AddMinutes(-30));
            await Insert("FOIL-A", "Sensor 1", 21.0, now.AddHours(-2));
            await Insert("FOIL-A", "Sensor 2", 30.0, now.AddMinutes(-5));
            await Insert("FOIL-B", "Sensor 1", 40.0, now.AddMinutes(-5));

            var rows = await SqliteDataHandler.GetTemperatureData("FOIL-A", "Sensor 1", TimeSpan.FromHours(1));

            // Of the five rows, only the two FOIL-A Sensor 1 readings inside the hour remain,
            // oldest first: 22.0 from thirty minutes ago, then 23.0 from ten minutes ago.
            Assert.Equal(new[] { 22.0, 23.0 }, rows.Select(row => row.Temperature));
        }

        [Fact]
        public async Task GetTemperatureData_ThinsMoreThanMaxPointsKeepingFirstAndLast()
        {
            TestDatabase.Create();
            DateTime start = DateTime.Now.AddSeconds(-60);
            // Fifty readings one second apart, valued 0 to 49, all inside the 100-second span.
            for (int i = 0; i < 50; i++)
            {
                await Insert("FOIL-A", "Sensor 1", i, start.AddSeconds(i));
            }

            var rows = await SqliteDataHandler.GetTemperatureData("FOIL-A", "Sensor 1", TimeSpan.FromSeconds(100), maxPoints: 10);

            // Thinning to about maxPoints leaves some slack in the count, but the endpoints must
            // be the oldest and the newest readings.
            Assert.InRange(rows.Count, 2, 12);
            Assert.Equal(0, rows.First().Temperature);
            Assert.Equal(49, rows.Last().Temperature);

            // Without a span the readings spread over days are thinned too.
            DateTime daysAgo = DateTime.Now.AddHours(-60);
            for (int i = 0; i < 50; i++)
            {
                // Hourly readings from sixty hours ago to eleven hours ago; the FOIL-A rows above
                // are excluded by the foil filter.
                await Insert("FOIL-B", "Sensor 1", i, daysAgo.AddHours(i));
            }

            var all = await SqliteDataHandler.GetTemperatureData("FOIL-B", "Sensor 1", maxPoints: 10);

            Assert.InRange(all.Count, 2, 12);
            Assert.Equal(49, all.Last().Temperature);
        }

        [Fact]
        public async Task FoilRows_SinceDropsInvalidReadingsAndBlankFoil_AllKeepsThem()
        {
            TestDatabase.Create();
            DateTime now = DateTime.Now;
            await Insert("FOIL-A", "Sensor 1", 21.5, now.AddMinutes(-2));
            await Insert("FOIL-A", "Sensor 2", -999, now.AddMinutes(-2));
            await Insert("FOIL-A", "Sensor 3", double.PositiveInfinity, now.AddMinutes(-2));
            // A valid reading three hours old, which the all-rows query keeps and the one-hour
            // since query drops.
            await Insert("FOIL-A", "Sensor 1", 20.0, now.AddHours(-3));

            var since = await SqliteDataHandler.GetFoilSensorRowsSince("FOIL-A", now.AddHours(-1));
            var all = await SqliteDataHandler.GetFoilAllSensorRows("FOIL-A");

            Assert.Equal(new[] { 21.5 }, since.Select(row => row.Temperature));
            // A foil id of only whitespace yields no rows.
            Assert.Empty(await SqliteDataHandler.GetFoilSensorRowsSince(" ", now.AddHours(-1)));
            // All four rows come back, including the -999 and infinite readings.
            Assert.Equal(4, all.Count);
            Assert.Contains(all, row => row.Temperature == -999);
        }

        [Fact]
        public async Task InsertSensor_ThenGetSensorsReturnsThemWithTheirNumbers()
        {
            TestDatabase.Create();

            await SqliteDataHandler.InsertSensor(new SensorBase { Name = "Sensor 1", SensorNumber = 1 });
            await SqliteDataHandler.InsertSensor(new SensorBase { Name = "Sensor 2", SensorNumber = 2 });

            var sensors = await SqliteDataHandler.GetSensors();
            // The comparison is ordered, so the sensors are expected in insertion order with their
            // numbers.
            Assert.Equal(new[] { ("Sensor 1", 1), ("Sensor 2", 2) }, sensors.Select(s => (s.Name, s.SensorNumber)));
        }
    }
}
