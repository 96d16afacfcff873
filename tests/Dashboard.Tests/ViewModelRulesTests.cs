/*
 * Checks rules the view models enforce on their own, with no box or database. Wi-Fi counts as set
 * only with a non-blank SSID, cloud upload excludes the other data modes, and a sensor's threshold
 * flag follows fixed rules and raises change notifications.
 */
using System.ComponentModel;
using Dashboard.Shared.ViewModel;
using Xunit;

namespace Dashboard.Tests
{
    public class BoxSettingsViewModelTests
    {
        [Theory]
        [InlineData("Workshop", true)]
        [InlineData("  ", false)]
        public void EnablingWifi_SetsWifiSetOnlyWithAnSsid(string ssid, bool expected)
        {
            var settings = new BoxSettingsViewModel { WifiSsid = ssid };

            settings.WifiEnabled = true;

            Assert.Equal(expected, settings.WifiSet);
        }

        [Fact]
        public void CloudUpload_OnClearsTheOtherDataModes_OffLeavesThem()
        {
            var settings = new BoxSettingsViewModel { MqttEnabled = true, ModbusTcpEnabled = true, ModbusRtuEnabled = true };

            settings.CloudUploadEnabled = true;
            Assert.False(settings.MqttEnabled || settings.ModbusTcpEnabled || settings.ModbusRtuEnabled);

            // Turning cloud upload off must not switch the other modes back off, which is what
            // this part checks.
            settings.MqttEnabled = settings.ModbusTcpEnabled = settings.ModbusRtuEnabled = true;
            settings.CloudUploadEnabled = false;
            Assert.True(settings.MqttEnabled && settings.ModbusTcpEnabled && settings.ModbusRtuEnabled);
        }
    }

    public class OverviewSensorItemTests
    {
        [Theory]
        [InlineData(50.0, false)]
        [InlineData(50.1, true)]
        [InlineData(double.NaN, false)]
        [InlineData(double.PositiveInfinity, false)]
        public void IsThresholdExceeded_OnlyStrictlyAboveForFiniteReadings(double temperature, bool expected)
        {
            // With a threshold of 50, exactly 50 is not exceeded, 50.1 is, and NaN or infinity
            // never counts.
            var sensor = new OverviewSensorItem { Threshold = 50, Temperature = temperature };

            Assert.Equal(expected, sensor.IsThresholdExceeded);
        }

        [Fact]
        public void TemperatureOrThresholdChange_NotifiesIsThresholdExceeded()
        {
            var sensor = new OverviewSensorItem();
            var changed = new List<string?>();
            sensor.PropertyChanged += (_, e) => changed.Add(e.PropertyName);

            sensor.Temperature = 60;
            sensor.Threshold = 70;

            // Each of the two setters is expected to notify IsThresholdExceeded exactly once.
            Assert.Equal(2, changed.Count(name => name == nameof(OverviewSensorItem.IsThresholdExceeded)));
        }
    }
}
