/*
 * Reads and writes a device's Wi-Fi and network settings through Bluetooth LE GATT
 * characteristics, and defines plain settings containers and a version-string parser. Each of the
 * three Bluetooth operations first awaits EnsureAuthenticatedAsync, then awaits one characteristic
 * access at a time, identified by a BleUuids entry. When saving, the SSID, key and set flag are
 * written before the enable flag, so the enable step always comes last. A static semaphore is
 * shared by every instance of this partial class.
 */
using System;
using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

using Windows.Devices.Bluetooth;
using Windows.Devices.Bluetooth.Advertisement;
using Windows.Devices.Bluetooth.GenericAttributeProfile;
using Windows.Storage.Streams;

namespace Dashboard.Shared.Services;

public partial class BluetoothService : IDisposable
{
    /// <summary>
    /// Null ssid or password is written as an empty string rather than skipped, so the stored value
    /// is always overwritten.
    /// </summary>
    public async Task SaveWifiSettingsAsync(
        bool wifiSet,
        bool wifiEnabled,
        string ssid,
        string password)
    {
        await EnsureAuthenticatedAsync();

        DebugPrint("Saving Wi-Fi settings started.");

        await WriteUtf8WithRetryAsync(
            BleUuids.WifiSsid,
            ssid ?? string.Empty);

        // Pauses between writes so the characteristic writes reach the device spaced apart rather
        // than back to back.
        await Task.Delay(200);

        await WriteUtf8WithRetryAsync(
            BleUuids.WifiPsk,
            password ?? string.Empty);

        await Task.Delay(200);

        await WriteUtf8WithRetryAsync(
            BleUuids.WifiSet,
            wifiSet ? "1" : "0");

        // Enabling writes false and then true to the enable characteristic, one second apart, so
        // the device sees an off-to-on change even if Wi-Fi was already on.
        if (wifiEnabled)
        {
            // Only the SSID goes into the log; the password is never printed here.
            DebugPrint($"Wi-Fi configuration written. Restarting Wi-Fi pipeline." +
                       $"SSID='{ssid}'");

            DebugPrint(
                $"Before Wi-Fi disable: currentDevice={currentDevice?.Name ?? "null"}");

            await WriteBool01Async(
                BleUuids.WifiEn,
                false);

            DebugPrint("Wi-Fi pipeline disable write completed.");

            await Task.Delay(1000);

            DebugPrint("About to re-enable Wi-Fi pipeline.");

            await WriteBool01Async(
                BleUuids.WifiEn,
                true);

            DebugPrint(
                $"Wi-Fi pipeline enable write completed. currentDevice={currentDevice?.Name ?? "null"}");
        }
        else
        {
            DebugPrint("Wi-Fi should remain disabled after save.");

            // When Wi-Fi should stay disabled, only false is written, with no restart cycle.
            await WriteBool01Async(
                BleUuids.WifiEn,
                false);
        }

        DebugPrint("Saving Wi-Fi settings finished successfully.");
    }

    public async Task<(string status, string ip, bool wifiSet, bool wifiEnabled)> ReadWifiSettingsAsync()
    {
        await EnsureAuthenticatedAsync();

        DebugPrint("Refreshing Wi-Fi status started.");

        // The four reads run in sequence, each awaited before the next starts.
        string wifiSetRaw = await ReadUtf8Async(BleUuids.WifiSet);
        string wifiEnRaw  = await ReadUtf8Async(BleUuids.WifiEn);
        string status     = await ReadUtf8Async(BleUuids.WifiStatus);
        string ip         = await ReadUtf8Async(BleUuids.WifiIp);

        // Only "1" or "true" in any letter case counts as set; "0", "yes" or an empty string all
        // give false. The enable flag below uses the same rule.
        bool wifiSet =
            wifiSetRaw == "1" ||
            wifiSetRaw.Equals("true", StringComparison.OrdinalIgnoreCase);

        bool wifiEnabled =
            wifiEnRaw == "1" ||
            wifiEnRaw.Equals("true", StringComparison.OrdinalIgnoreCase);

        DebugPrint($"Wi-Fi status read. " +
                   $"WifiSet={wifiSet}, WifiEnabled={wifiEnabled}, " +
                   $"Status={status}, IP={ip}");

        return (status, ip, wifiSet, wifiEnabled);
    }

    public async Task<string> ReadNetworkCurrentIpAsync()
    {
        await EnsureAuthenticatedAsync();

        // Returns an empty string instead of attempting a read when the connected device does not
        // expose this characteristic.
        if (!HasCharacteristic(BleUuids.NetworkCurrentIp))
            return string.Empty;

        string ip = await ReadUtf8Async(BleUuids.NetworkCurrentIp);
        DebugPrint($"Current active network IP read: {ip}");
        return ip;
    }

    /// <summary>
    /// Static with a count of 1, so at most one caller across all BluetoothService instances holds
    /// it at a time.
    /// </summary>
    private static readonly SemaphoreSlim _globalBleScanLock = new SemaphoreSlim(1, 1);

    /// <summary>
    /// The string properties start out as empty strings rather than null. The same holds for the
    /// settings classes below, except the two calibration classes.
    /// </summary>
    public class OtaDeviceState
    {
        public string HardwareVersion { get; set; } = string.Empty;
        public string FirmwareVersion { get; set; } = string.Empty;
        public bool AllowBeta { get; set; }
        public bool AllowRegression { get; set; }
        public string OtaStatus { get; set; } = string.Empty;
    }

    /// <summary>
    /// Returns an empty array for null, empty or whitespace input.
    /// </summary>
    internal static int[] ExtractUnsignedVersionParts(string value)
    {
        if (string.IsNullOrWhiteSpace(value))
            return Array.Empty<int>();

        // TrimStart removes every leading v or V, so "vV1.0" becomes "1.0".
        string trimmed = value.Trim().TrimStart('v', 'V');

        // Example: "v1.2.3-beta4" becomes "1.2.3-beta4", which splits into "1", "2", "3" and
        // "beta4". Keeping only the digits gives [1, 2, 3, 4].
        return trimmed
            .Split(new[] { '.', '-', '_' }, StringSplitOptions.RemoveEmptyEntries)
            .Select(part =>
            {
                string digits = new string(part.Where(char.IsDigit).ToArray());
                // A part with no digits, such as "rc", parses to 0. So does a run of digits too
                // long for an int, because TryParse fails on overflow.
                return int.TryParse(digits, out int parsed) ? parsed : 0;
            })
            .ToArray();
    }

    private async Task RunReconnectAsync()
    {
        await TryReconnectAsync();
    }

    public class EthernetSettings
    {
        public bool EthernetSet { get; set; }
        public bool EthernetEnabled { get; set; }
        public int AddressMode { get; set; }
        public string StaticIp { get; set; } = string.Empty;
        public string SubnetMask { get; set; } = string.Empty;
        public string Gateway { get; set; } = string.Empty;
        public string DnsServer { get; set; } = string.Empty;
    }
    public class ModbusTcpSettings
    {
        public bool ModbusTcpSet { get; set; }
        public bool ModbusTcpEnabled { get; set; }
        public int Format { get; set; }
        public int FirstRegister { get; set; }
    }

    public class ModbusRtuSettings
    {
        public bool ModbusRtuEnabled { get; set; }
        public int Format { get; set; }
        public int FirstRegister { get; set; }
        public int SlaveAddress { get; set; }
        public int BaudRate { get; set; }
    }

    public class MqttSettings
    {
        public bool MqttSet { get; set; }
        public bool MqttEnabled { get; set; }
        public string BrokerUri { get; set; } = string.Empty;
        public string TopicBase { get; set; } = string.Empty;
        public string Username { get; set; } = string.Empty;
        public bool SendResistance { get; set; }
        public bool SendTemperature { get; set; }
    }

    public class StandardOutputsSettings
    {
        public bool BleEnabled { get; set; }
        public bool SerialDataEnabled { get; set; }
        public bool CloudUploadEnabled { get; set; }
    }

    public class CalibrationUploadPrepared
    {
        /// <summary>
        /// These string properties have no initializer and stay null until they are assigned.
        /// </summary>
        public string FoilId { get; set; }
        public int SensorCount { get; set; }
        public int CoeffCount { get; set; }
        public string Payload { get; set; }
    }

    public class CalibrationUploadResult
    {
        public string FoilId { get; set; }
        public string CalibrationSet { get; set; }
    }
}
