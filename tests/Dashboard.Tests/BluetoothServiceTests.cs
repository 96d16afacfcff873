/*
 * xUnit tests that drive the Bluetooth service against a SimulatedBox through the BoxSession
 * helper, covering connecting, authenticating, Wi-Fi, OTA, reconnects, unpairing and
 * notifications. Each test makes its own session in a using, so its box and service are disposed
 * when the test ends. Tasks that wait for an event (NextConnected, NextStatus, Next) are created
 * before the action that raises it, so an event that fires during the action is still caught.
 * Outcomes are checked both through the service and box-side with Box.Read, which bypasses
 * authentication.
 */
using System.Collections.Concurrent;
using Dashboard.Shared.DataHandler;
using Dashboard.Shared.Services;
using Windows.Devices.Enumeration;
using Xunit;

namespace Dashboard.Tests
{
    public class BluetoothServiceTests
    {
        /// <summary>
        /// Sixty-four lowercase hex characters, the length of a SHA-256 digest in hex; the theory
        /// cases below break it in one way each.
        /// </summary>
        private const string GoodSha = "0123456789abcdef0123456789abcdef0123456789abcdef0123456789abcdef";

        [Fact]
        public async Task ScanAndConnect_ModernBox_PairsAuthenticatesAndRaisesDeviceConnected()
        {
            using var session = new BoxSession();
            var discovered = new ConcurrentDictionary<ulong, string>();
            session.Service.DeviceDiscovered += (address, name) => discovered[address] = name;
            var connected = session.NextConnected();

            await session.Service.StartScanAsync();
            // Discovery only comes through the DeviceDiscovered event, so the test polls until the
            // box's address has been seen before connecting to it.
            await BoxSession.WaitUntil(() => Task.FromResult(discovered.ContainsKey(session.Address)));
            await session.Service.ConnectAsync(session.Address);

            Assert.Equal(session.Address, (await connected).BluetoothAddress);
            Assert.True(session.Service.IsAuthenticated);
            Assert.Equal(BoxFirmwareMode.ModernV110011, session.Service.CurrentFirmwareMode);
            // Pairing is checked through the device id that the service holds, not through the
            // service's own state.
            var info = await DeviceInformation.CreateFromIdAsync(session.Service.currentDevice.DeviceId);
            Assert.True(info.Pairing.IsPaired);
        }

        [Fact]
        public async Task Connect_LegacyBox_ConnectsWithoutAuthentication()
        {
            using var session = new BoxSession(legacy: true);

            await session.ConnectAsync();

            Assert.Equal(BoxFirmwareMode.LegacyUnauthenticated, session.Service.CurrentFirmwareMode);
            Assert.False(session.Service.IsAuthenticated);
            Assert.NotNull(session.Service.currentDevice);
        }

        [Fact]
        public async Task Connect_BoxWithAnotherSecret_Fails()
        {
            using var session = new BoxSession(secret: "another secret");
            bool connected = false;
            session.Service.DeviceConnected += _ => connected = true;

            // The box accepts a response only if it equals the HMAC-SHA256 of its current
            // challenge keyed with the box's secret, so a differing secret must make ConnectAsync
            // throw, raise no DeviceConnected and leave currentDevice null.
            await Assert.ThrowsAnyAsync<Exception>(session.ConnectAsync);

            Assert.False(connected);
            Assert.False(session.Service.IsAuthenticated);
            Assert.Null(session.Service.currentDevice);
        }

        [Fact]
        public async Task SaveWifiSettings_ThenReadReturnsFlagsStatusAndIp()
        {
            using var session = new BoxSession();
            await session.ConnectAsync();

            await session.Service.SaveWifiSettingsAsync(true, true, "Workshop", "secret-psk");
            var wifi = await session.Service.ReadWifiSettingsAsync();

            Assert.Equal(("connected", "127.0.0.1", true, true), wifi);
            Assert.Equal("Workshop", session.Box.Read(BleUuids.WifiSsid));
        }

        [Fact]
        public async Task ReadOtaDeviceState_ReturnsTheBoxVersionsAndPolicy()
        {
            using var session = new BoxSession();
            await session.ConnectAsync();
            // Written box-side, with no authentication and no side effects, so AllowBeta reads
            // true while AllowRegression keeps the box's stored value.
            session.Box.Write(BleUuids.OtaAllowBeta, "1");

            var state = await session.Service.ReadOtaDeviceStateAsync();

            // The expected values come from the box's stored text, so the test does not depend on
            // the table's initial strings.
            Assert.Equal(session.Box.Read(BleUuids.HardwareVersion), state.HardwareVersion);
            Assert.Equal(session.Box.Read(BleUuids.FirmwareVersion), state.FirmwareVersion);
            Assert.Equal(session.Box.Read(BleUuids.OtaStatus), state.OtaStatus);
            Assert.True(state.AllowBeta);
            Assert.False(state.AllowRegression);
        }

        [Theory]
        [InlineData("0123456789abcdef", "https://updates.example/fw.bin")]
        [InlineData("g123456789abcdef0123456789abcdef0123456789abcdef0123456789abcdef", "https://updates.example/fw.bin")]
        [InlineData(GoodSha, "http://updates.example/fw.bin")]
        public async Task StageSelectedOtaRelease_RefusesBadShaOrNonHttpsUrl(string sha256, string url)
        {
            using var session = new BoxSession();
            await session.ConnectAsync();

            await Assert.ThrowsAsync<ArgumentException>(() => session.Service.StageSelectedOtaReleaseAsync("9.0.0", sha256, url));
            // An empty staged version shows that the refused call wrote nothing to the box.
            Assert.Equal(string.Empty, session.Box.Read(BleUuids.OtaSelectedVersion));
        }

        [Fact]
        public async Task InstallSelectedOta_UpgradeReconnectsAndVerifies_DowngradeNeedsAllowRegression()
        {
            using var session = new BoxSession();
            await session.ConnectAsync();
            string upgrade = "9.1.0";

            // Installing makes the box drop its links and stay away for RebootTime, so this status
            // arrives only after the service has reconnected and checked the version.
            var verified = session.NextStatus(status => status.StartsWith("Firmware update completed successfully"));
            await session.Service.InstallSelectedOtaAsync(upgrade, GoodSha, "https://updates.example/fw.bin");

            Assert.Contains(upgrade, await verified);
            Assert.True(session.Service.IsAuthenticated);
            Assert.Equal(upgrade, session.Box.Read(BleUuids.FirmwareVersion));

            // 1.0.0 is below the installed 9.1.0; while regression is not allowed the call throws
            // and the firmware stays unchanged.
            await Assert.ThrowsAsync<InvalidOperationException>(
                () => session.Service.InstallSelectedOtaAsync("1.0.0", GoodSha, "https://updates.example/fw.bin"));
            Assert.Equal(upgrade, session.Box.Read(BleUuids.FirmwareVersion));

            // With regression allowed, the same downgrade goes through and is verified like the
            // upgrade.
            await session.Service.SetOtaAllowRegressionAsync(true);
            verified = session.NextStatus(status => status.StartsWith("Firmware update completed successfully"));
            await session.Service.InstallSelectedOtaAsync("1.0.0", GoodSha, "https://updates.example/fw.bin");
            Assert.Contains("1.0.0", await verified);
        }

        [Fact]
        public async Task UnexpectedDropLink_IsFollowedByAReconnect()
        {
            using var session = new BoxSession();
            await session.ConnectAsync();
            var reconnected = session.NextConnected();

            // DropLink disconnects every link and deauthenticates, but the box keeps advertising,
            // so the service must reconnect and authenticate again by itself.
            session.Box.DropLink();

            Assert.Equal(session.Address, (await reconnected).BluetoothAddress);
            Assert.True(session.Service.IsAuthenticated);
        }

        [Fact]
        public async Task ManualDisconnect_RaisesCompletedAndDoesNotReconnect()
        {
            using var session = new BoxSession();
            await session.ConnectAsync();
            bool reconnected = false;
            session.Service.DeviceConnected += _ => reconnected = true;
            var completed = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
            session.Service.ManualDisconnectCompleted += () => completed.TrySetResult();

            await session.Service.DisconnectAsync(manual: true);
            await completed.Task.WaitAsync(BoxSession.Timeout);
            // The box still advertises after this drop, so any reconnect could happen; the
            // one-second wait gives it time to show.
            session.Box.DropLink();
            await Task.Delay(1000);

            Assert.Null(session.Service.currentDevice);
            Assert.False(reconnected);
        }

        [Fact]
        public async Task ManualDisconnect_AfterConfigurationReboot_StopsTheRebootReconnect()
        {
            using var session = new BoxSession();
            await session.ConnectAsync();
            bool reconnected = false;
            session.Service.DeviceConnected += _ => reconnected = true;

            await session.Service.TriggerConfigurationRebootAsync();
            // The reboot drops the link; the manual disconnect is issued only once the service has
            // lost the device, and the four-second wait gives a pending reconnect time to happen.
            await BoxSession.WaitUntil(() => Task.FromResult(session.Service.currentDevice == null));
            await session.Service.DisconnectAsync(manual: true);
            await Task.Delay(4000);

            Assert.False(reconnected);
        }

        [Fact]
        public async Task UnpairDevice_UnpairsTheBox()
        {
            using var session = new BoxSession();
            await session.ConnectAsync();
            // The id is saved first so that pairing can be checked after unpairing, whatever
            // becomes of currentDevice.
            string deviceId = session.Service.currentDevice.DeviceId;

            Assert.True(await session.Service.UnpairDeviceAsync(session.Service.currentDevice));

            Assert.False((await DeviceInformation.CreateFromIdAsync(deviceId)).Pairing.IsPaired);
        }

        [Fact]
        public async Task TemperatureLine_ReachesTheBridgeAndWithLoggingTheDatabase()
        {
            TestDatabase.Create();
            using var session = new BoxSession();
            var bridge = new LiveDataUiBridgeService(session.Service);
            session.Service.IsLoggingEnabled = true;
            await session.ConnectAsync();
            string foilId = session.Box.Read(BleUuids.CalibrationFoilId);
            // Readings are logged under the foil id, so the test waits until the bridge holds the
            // box's id before sending one.
            await BoxSession.WaitUntil(() => Task.FromResult(bridge.FoilId == foilId));
            // No unsubscribe is given, so this handler stays attached to the bridge.
            var updated = BoxSession.Next<object?>(h => bridge.SensorsUpdated += () => h(null), _ => { });

            // Notify reaches only links whose CCCD is set to Notify, so this also shows that the
            // service subscribed while connecting. The three values give Sensor 1 to 3, and -999
            // must show as NaN in the bridge yet be stored as -999.
            session.Box.Notify(BleUuids.Temperature, "21.5;22.75;-999");

            await updated;
            Assert.Equal(new[] { "Sensor 1", "Sensor 2", "Sensor 3" }, bridge.Sensors.Select(s => s.Name));
            Assert.Equal(22.75, bridge.Sensors[1].Temperature);
            Assert.True(double.IsNaN(bridge.Sensors[2].Temperature));
            // Logging happens after SensorsUpdated, so the database is polled rather than read
            // once.
            await BoxSession.WaitUntil(async () => (await SqliteDataHandler.GetTemperatureData(foilId, "Sensor 3")).Count == 1);
            Assert.Equal(-999, (await SqliteDataHandler.GetTemperatureData(foilId, "Sensor 3"))[0].Temperature);
            Assert.Equal(3, (await SqliteDataHandler.GetSensors()).Count);
        }

        [Fact]
        public async Task LogTimeNotification_RaisesLoggingTimeUpdated()
        {
            using var session = new BoxSession();
            await session.ConnectAsync();
            var logTime = BoxSession.Next<int>(h => session.Service.LoggingTimeUpdated += h, h => session.Service.LoggingTimeUpdated -= h);

            // The text "30" must arrive as the integer 30 through LoggingTimeUpdated.
            session.Box.Notify(BleUuids.LogTime, "30");

            Assert.Equal(30, await logTime);
        }
    }
}
