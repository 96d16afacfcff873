/*
 * Drives the view models against a connected simulated box, and for the plot a fresh temporary
 * database, then checks what each model exposes after live notifications, stored readings,
 * scanning and connecting. Each test owns a BoxSession and waits through its timeout-bounded
 * helpers rather than fixed delays.
 */
using Dashboard.Shared.DataHandler;
using Dashboard.Shared.Models;
using Dashboard.Shared.Services;
using Dashboard.Shared.ViewModel;
using LiveChartsCore.Defaults;
using Xunit;

namespace Dashboard.Tests
{
    public class ProgramViewModelTests
    {
        [Fact]
        public async Task LiveLine_UpdatesWaterTankMinMaxThresholdAndRaisesUpdateViewOnce()
        {
            using var session = new BoxSession();
            var waterTank = new WaterTankViewModel(new LiveDataUiBridgeService(session.Service));
            int updates = 0;
            // Completes on the first UpdateView; the count is checked afterwards to show that one
            // notification produced exactly one update.
            var updated = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
            waterTank.UpdateView += () => { updates++; updated.TrySetResult(); };
            await session.ConnectAsync();

            // Four readings in sensor order. The test expects the -999 entry to be left out of the
            // minimum, giving a min of 18.25 and a max of 55, and expects only Sensor 2's 55 to
            // exceed its threshold of 50.
            session.Box.Notify(BleUuids.Temperature, "21.5;55;-999;18.25");
            await updated.Task.WaitAsync(BoxSession.Timeout);

            Assert.Equal(1, updates);
            Assert.Equal(18.25, waterTank.MinTemperature);
            Assert.Equal(55, waterTank.MaxTemperature);
            Assert.Equal(new[] { false, true, false, false }, waterTank.Sensors.Select(waterTank.IsThresholdExceeded));
            Assert.Equal(50, waterTank.GetThreshold("Sensor 2"));
        }

        [Fact]
        public async Task LinePlot_ShowsTheChosenSensorsLoggedReadingsWithinTheChosenSpan()
        {
            TestDatabase.Create();
            using var session = new BoxSession();
            var live = new LiveDataUiBridgeService(session.Service);
            await session.ConnectAsync();
            string foilId = session.Box.Read(BleUuids.CalibrationFoilId);
            // Rows are stored only after the bridge has picked up the box's foil id, so the plot,
            // which is given that bridge, queries the id the rows carry.
            await BoxSession.WaitUntil(() => Task.FromResult(live.FoilId == foilId));
            DateTime now = DateTime.Now;
            // Of these three rows, only Sensor 1's reading from ten minutes ago lies within the
            // one-hour span. The five-hour-old reading and Sensor 2's are expected to be filtered
            // out, leaving 23.5.
            foreach (var (sensor, temperature, time) in new[] { ("Sensor 1", 23.5, now.AddMinutes(-10)), ("Sensor 1", 19.0, now.AddHours(-5)), ("Sensor 2", 30.0, now.AddMinutes(-5)) })
            {
                await SqliteDataHandler.InsertTemperatureData(new GraphDataModel { FoilID = foilId, SensorName = sensor, Temperature = temperature, DateTimeInsert = time });
            }

            var plot = new LinePlotViewModel(session.Service, live) { SelectedSensor = "Sensor 1" };
            plot.SelectedTimeSpan = plot.TimeSpans.First(span => span.Span == TimeSpan.FromHours(1));
            await plot.LoadDataAsync();

            var points = Assert.Single(plot.Series).Values!.Cast<DateTimePoint>();
            Assert.Equal(new double?[] { 23.5 }, points.Select(point => point.Value));
        }

        [Fact]
        public async Task Main_ScanListsTheBoxAndConnectSetsTheServiceStatus()
        {
            using var session = new BoxSession();
            var main = new MainViewModel(session.Service);

            await main.ScanCommand.ExecuteAsync(null);
            // Scan results arrive over time, so the test polls until the box's address appears
            // before choosing it.
            await BoxSession.WaitUntil(() => Task.FromResult(main.Devices.Any(device => device.Address == session.Address)));
            main.SelectedDevice = main.Devices.First(device => device.Address == session.Address);
            await main.ConnectCommand.ExecuteAsync(null);

            await BoxSession.WaitUntil(() => Task.FromResult(main.Status == $"Connected to {session.Box.Name}"));
        }

        [Fact]
        public async Task Main_ConnectWithNoBoxChosen_SaysSoInTheStatus()
        {
            using var session = new BoxSession();
            var main = new MainViewModel(session.Service);

            await main.ConnectCommand.ExecuteAsync(null);

            Assert.Contains("Choose a box", main.Status);
            // Connecting without a selection must leave the service with no current device.
            Assert.Null(session.Service.currentDevice);
        }
    }
}
