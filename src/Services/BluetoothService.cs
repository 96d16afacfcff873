/*
 * Manages the Windows BLE connection to one device through a lazily created shared instance, and
 * in this part reads GATT services with retries and drives the device's over-the-air firmware
 * update and reboot commands. Each public async method here first awaits EnsureAuthenticatedAsync,
 * checks that the needed characteristics exist, and then reads or writes UTF-8 values. The
 * commands that reboot the device follow a fixed order: capture the device address and name, call
 * PrepareForExpectedOtaReboot so the coming disconnect is expected, write the action, and start a
 * reconnect that is not awaited. A failed write counts as accepted only when the device has
 * already dropped; otherwise RestoreAfterFailedOtaCommand runs and the error is rethrown.
 * InstallSelectedOtaAsync sets an expected version, which
 * VerifyExpectedOtaVersionAfterReconnectAsync compares once against the version read after
 * reconnecting and then clears.
 */
using System;
using System.Buffers.Binary;
using System.Buffers;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;

using Windows.Devices.Bluetooth;
using Windows.Devices.Bluetooth.Advertisement;
using Windows.Devices.Bluetooth.GenericAttributeProfile;
using Windows.Foundation;
using Windows.Security.Cryptography;

namespace Dashboard.Shared.Services
{
    public partial class BluetoothService : IDisposable
    {
        private BluetoothLEAdvertisementWatcher watcher;
        /// <summary>
        /// Public and mutable; the OTA methods read its address and name before a reboot, and
        /// IsEventFromCurrentDevice compares senders against it by address.
        /// </summary>
        public BluetoothLEDevice currentDevice;
        private ulong? lastConnectedAddress;

        private const int TargetedReconnectAttempts = 15;
        private const int MaxReconnectAttempts = 20;
        /// <summary>
        /// Reconnect pacing constants, in milliseconds for the delay and in attempts for the two
        /// limits.
        /// </summary>
        private const int ReconnectDelayMs = 5000;

        private System.Timers.Timer watchdogTimer;
        private BluetoothLEDevice pendingConnectedDevice;

        private const string AuthSharedSecret = "YOUR_AUTH_SHARED_SECRET";

        /// <summary>
        /// Replaced with a fresh instance by every PrepareForExpectedOtaReboot call, so each
        /// expected reboot gets its own disconnect signal.
        /// </summary>
        private TaskCompletionSource<bool> _otaDisconnectTcs;

        /// <summary>
        /// Lazy&lt;T&gt; in its default thread-safe mode runs the constructor once, on the first
        /// read of Instance; the constructor is still public, so an instance built with new is
        /// separate from Instance.
        /// </summary>
        private static readonly Lazy<BluetoothService> instance = new(() => new BluetoothService());
        public static BluetoothService Instance => instance.Value;

        /// <summary>
        /// These lists hold the GATT objects gathered for the current connection.
        /// </summary>
        private readonly List<GattDeviceService> gattServices = new();
        private readonly List<GattCharacteristic> gattCharacteristics = new();
        private readonly List<GattSession> gattSessions = new();
        public bool ExpectBleDataStream { get; set; } = true;
        public event Action<string> StatusUpdated;
        public event Action ReconnectionFailed;
        public event Action<int> LoggingTimeUpdated;
        public event Action<BluetoothLEDevice> DeviceConnected;
        public event Action ManualDisconnectCompleted;
        public static event Action<BluetoothService, ulong> ReleaseExternalDeviceReferencesRequested;
        public event Action<string> RawDataReceived;

        public BoxFirmwareMode CurrentFirmwareMode { get; private set; } = BoxFirmwareMode.Unknown;
        public string CurrentFirmwareVersion { get; private set; } = string.Empty;
        public bool IsAuthenticated { get; private set; }
        public event Action<BoxFirmwareMode> FirmwareModeDetected;
        
        private readonly object watchdogLock = new();
        
        /// <summary>
        /// Created with a count of 1 and a maximum of 1, so at most one caller can hold the
        /// connection lifecycle at a time.
        /// </summary>
        private readonly SemaphoreSlim _connectionLifecycleLock = new(1, 1);
        /// <summary>
        /// Volatile because WaitForCleanupToFinishAsync and WaitForCleanupBeforeGattOperationAsync
        /// poll it in a loop; each poll must see the latest write from another thread.
        /// </summary>
        private volatile bool _isCleaningUpConnection = false;

        /// <summary>
        /// GATT operations and authentication each get their own single-holder semaphore, so one of
        /// each can be in progress independently.
        /// </summary>
        private readonly SemaphoreSlim _gattOperationLock = new(1, 1);
        private readonly SemaphoreSlim _authenticationLock = new(1, 1);

        private volatile bool _isRebuildingGatt = false;
        private bool _isConnectingOrRebuilding = false;

        private int _watchdogCheckRunning = 0;
        private int _currentBoxLoggingTimeSeconds = 0;
        /// <summary>
        /// Set to true by PrepareForExpectedOtaReboot, so notifications arriving while the device
        /// goes down for an OTA reboot are marked as ignorable.
        /// </summary>
        private volatile bool _ignoreIncomingNotifications = false;
        private int _reconnectRunning = 0;
        private int _otaReconnectRunning = 0;
        /// <summary>
        /// Set to true in PrepareForExpectedOtaReboot before any OTA action is written.
        /// </summary>
        private bool _otaRebootExpected = false;
        /// <summary>
        /// Empty means no post-OTA verification is pending; a non-empty value is checked after
        /// reconnecting and is then reset to empty.
        /// </summary>
        private string _expectedOtaFirmwareVersion = string.Empty;

        public bool IsLoggingEnabled { get; set; } = false;

        private string lastConnectedDeviceId = string.Empty;
        private string lastConnectedDeviceName = string.Empty;
        private bool shouldReconnect = false;
        private bool isManualDisconnect = false;
        private bool isReconnecting = false;

        private int reconnectGeneration = 0;
        private int activeReconnectGeneration = 0;

        /// <summary>
        /// DateTime.MinValue means no packet time has been recorded yet;
        /// PrepareForExpectedOtaReboot resets it to local DateTime.Now, not UtcNow.
        /// </summary>
        private DateTime lastPacketReceivedTime = DateTime.MinValue;
        /// <summary>
        /// 600 seconds, which is ten minutes.
        /// </summary>
        private readonly TimeSpan minimumWatchdogTimeout = TimeSpan.FromSeconds(600);

        private DateTime connectedAtTime = DateTime.MinValue;
        private bool awaitingFirstPacket = false;
        /// <summary>
        /// Also 600 seconds; this limit is separate from minimumWatchdogTimeout, so the two can be
        /// changed independently.
        /// </summary>
        private readonly TimeSpan firstPacketTimeout = TimeSpan.FromSeconds(600);
        private bool firstPacketWarningRaised = false;

        private readonly List<string> flexUuidPrefixes = new List<string>
        {
            "7d988040",
        };

        /// <summary>
        /// Starts the watchdog timer inside the constructor, so the timer is already running the
        /// first time Instance is read.
        /// </summary>
        public BluetoothService()
        {
            DebugPrint("BluetoothService constructor called.");
            StartWatchdogTimer();
        }

        /// <summary>
        /// Returns the first result whose Status is Success. With the default of 3 attempts, the
        /// worst case is three 12-second timeouts plus two 1-second pauses, about 38 seconds,
        /// before it throws with the last failure as the inner exception.
        /// </summary>
        private async Task<GattDeviceServicesResult> GetGattServicesRobustAsync(
            BluetoothLEDevice device,
            int maxAttempts = 3)
        {
            Exception lastException = null;

            for (int attempt = 1; attempt <= maxAttempts; attempt++)
            {
                // Attempt 1: normal, may use Windows GATT cache.
                // Attempts 2+: bypass cache.
                BluetoothCacheMode cacheMode =
                    attempt == 1
                        ? BluetoothCacheMode.Cached
                        : BluetoothCacheMode.Uncached;

                try
                {
                    DebugPrint(
                        $"Reading GATT services, attempt {attempt}/{maxAttempts}, " +
                        $"CacheMode={cacheMode}.");

                    using CancellationTokenSource timeout = new(
                        TimeSpan.FromSeconds(12));

                    IAsyncOperation<GattDeviceServicesResult> operation =
                        device.GetGattServicesAsync(cacheMode);

                    GattDeviceServicesResult result =
                        await operation.AsTask(timeout.Token);

                    DebugPrint(
                        $"GetGattServicesAsync attempt {attempt} finished. " +
                        $"Status={result.Status}");

                    if (result.Status == GattCommunicationStatus.Success)
                    {
                        return result;
                    }

                    // A completed call with a non-Success status, such as Unreachable, is turned
                    // into an exception so the final throw can report it like a thrown error.
                    lastException = new Exception(
                        $"GATT service discovery returned {result.Status}.");
                }
                catch (OperationCanceledException ex)
                {
                    lastException = ex;

                    DebugPrint(
                        $"GATT service discovery timed out on attempt " +
                        $"{attempt}/{maxAttempts}.");
                }
                catch (System.Runtime.InteropServices.COMException ex)
                {
                    lastException = ex;

                    DebugPrint(
                        $"GATT service discovery COM error on attempt " +
                        $"{attempt}/{maxAttempts}, HRESULT=0x{ex.HResult:X8}: {ex.Message}");
                }
                catch (Exception ex)
                {
                    lastException = ex;

                    DebugPrint(
                        $"GATT service discovery failed on attempt " +
                        $"{attempt}/{maxAttempts}: {ex.Message}");
                }

                // No pause follows the last attempt, so the final failure is reported without an
                // extra second of delay.
                if (attempt < maxAttempts)
                {
                    DebugPrint("Waiting before retrying GATT service discovery.");
                    await Task.Delay(1000);
                }
            }

            // If maxAttempts is 0 or less, the loop never runs and this throws at once with a null
            // inner exception.
            throw new Exception(
                "Windows could not load the Bluetooth GATT services.",
                lastException);
        }

        /// <summary>
        /// Compares Bluetooth addresses rather than object references, because a handler can get a
        /// different BluetoothLEDevice object for the same device. It returns false when either
        /// side is null, so events after currentDevice is cleared are treated as foreign.
        /// </summary>
        private bool IsEventFromCurrentDevice(BluetoothLEDevice sender)
        {
            if (sender == null || currentDevice == null)
                return false;

            return sender.BluetoothAddress == currentDevice.BluetoothAddress;
        }

        /// <summary>
        /// Polls every 200 ms with no deadline, so it waits as long as cleanup keeps the flag set.
        /// </summary>
        private async Task WaitForCleanupToFinishAsync()
        {
            while (_isCleaningUpConnection)
            {
                DebugPrint("Waiting for previous BLE cleanup to finish...");
                await Task.Delay(200);
            }
        }

        /// <summary>
        /// Unlike WaitForCleanupToFinishAsync, this gives up. With the defaults it checks about
        /// every 200 ms for at most 10 seconds, roughly 50 polls, then throws
        /// InvalidOperationException naming the operation. It returns at once when no cleanup is
        /// active.
        /// </summary>
        private async Task WaitForCleanupBeforeGattOperationAsync(
            string operationName,
            int timeoutMs = 10000,
            int delayMs = 200)
        {
            // The deadline is fixed once on entry, so the time spent in Task.Delay counts toward
            // the limit.
            DateTime deadline = DateTime.UtcNow.AddMilliseconds(timeoutMs);
            bool logged = false;

            while (_isCleaningUpConnection)
            {
                // The message is logged only on the first wait, so a long cleanup does not flood
                // the log with one line per poll.
                if (!logged)
                {
                    DebugPrint(
                        $"{operationName} is waiting because BLE cleanup is still active.");

                    logged = true;
                }

                if (DateTime.UtcNow >= deadline)
                {
                    throw new InvalidOperationException(
                        $"BLE connection is still being cleaned up. " +
                        $"Operation '{operationName}' cannot start.");
                }

                await Task.Delay(delayMs);
            }
        }

        /// <summary>
        /// A null version is stored as an empty string, so CurrentFirmwareVersion is never null.
        /// FirmwareModeDetected is raised on every call, even when the mode has not changed.
        /// </summary>
        private void SetFirmwareMode(BoxFirmwareMode mode, string version = "")
        {
            CurrentFirmwareMode = mode;
            CurrentFirmwareVersion = version ?? string.Empty;

            DebugPrint($"Firmware mode set to: {CurrentFirmwareMode}, Version='{CurrentFirmwareVersion}'");

            FirmwareModeDetected?.Invoke(CurrentFirmwareMode);
        }

        /// <summary>
        /// Returns the value as read, without trimming and without checking that the characteristic
        /// exists; the callers here trim it themselves.
        /// </summary>
        public async Task<string> ReadFirmwareVersionAsync()
        {
            await EnsureAuthenticatedAsync();
            return await ReadUtf8Async(BleUuids.FirmwareVersion);
        }

        /// <summary>
        /// All seven characteristics must be present. The allow-beta and allow-regression
        /// characteristics are not part of this check, because their read methods fall back to
        /// false when they are missing.
        /// </summary>
        public bool HasOtaCharacteristics()
        {
            return HasCharacteristic(BleUuids.HardwareVersion) &&
                   HasCharacteristic(BleUuids.FirmwareVersion) &&
                   HasCharacteristic(BleUuids.OtaStatus) &&
                   HasCharacteristic(BleUuids.OtaAction) &&
                   HasCharacteristic(BleUuids.OtaSelectedVersion) &&
                   HasCharacteristic(BleUuids.OtaSelectedSha256) &&
                   HasCharacteristic(BleUuids.OtaSelectedUrl);
        }
        /// <summary>
        /// Needs only the action characteristic, since a configuration reboot is sent by writing
        /// "check" to it.
        /// </summary>
        public bool HasConfigurationRebootSupport()
        {
            return HasCharacteristic(BleUuids.OtaAction);
        }

        public async Task<string> ReadHardwareVersionAsync()
        {
            await EnsureAuthenticatedAsync();

            if (!HasCharacteristic(BleUuids.HardwareVersion))
            {
                throw new InvalidOperationException(
                    "Hardware version characteristic is not available on this device.");
            }

            string hardware = await ReadUtf8Async(BleUuids.HardwareVersion);

            // Whitespace is trimmed and a null read becomes an empty string, so callers can
            // compare without a null check.
            hardware = hardware?.Trim() ?? string.Empty;

            DebugPrint($"Hardware version read: '{hardware}'");

            return hardware;
        }

        public async Task<string> ReadOtaStatusAsync()
        {
            await EnsureAuthenticatedAsync();

            if (!HasCharacteristic(BleUuids.OtaStatus))
            {
                throw new InvalidOperationException(
                    "OTA status characteristic is not available on this device.");
            }

            string status = await ReadUtf8Async(BleUuids.OtaStatus);

            status = status?.Trim() ?? string.Empty;

            DebugPrint($"OTA status read: '{status}'");

            return status;
        }

        /// <summary>
        /// A missing characteristic gives false instead of an exception, so older firmware reads as
        /// "beta not allowed". The setter below throws in the same case.
        /// </summary>
        public async Task<bool> ReadOtaAllowBetaAsync()
        {
            await EnsureAuthenticatedAsync();

            if (!HasCharacteristic(BleUuids.OtaAllowBeta))
            {
                DebugPrint("OTA allow-beta characteristic is not available. Defaulting to false.");
                return false;
            }

            string raw = await ReadUtf8Async(BleUuids.OtaAllowBeta);
            // ParseBleBoolean turns the raw text into a bool; SetOtaAllowBetaAsync writes through
            // WriteBool01Async.
            bool enabled = ParseBleBoolean(raw);

            DebugPrint($"OTA allow beta read: {enabled}");

            return enabled;
        }

        public async Task SetOtaAllowBetaAsync(bool enabled)
        {
            await EnsureAuthenticatedAsync();

            if (!HasCharacteristic(BleUuids.OtaAllowBeta))
            {
                throw new InvalidOperationException(
                    "OTA beta policy characteristic is not available on this device.");
            }

            DebugPrint($"Writing OTA allow beta = {enabled}");

            await WriteBool01Async(BleUuids.OtaAllowBeta, enabled);

            DebugPrint("OTA allow-beta policy written successfully.");
        }

        public bool HasOtaAllowBetaCharacteristic()
        {
            return HasCharacteristic(BleUuids.OtaAllowBeta);
        }

        public bool HasOtaAllowRegressionCharacteristic()
        {
            return HasCharacteristic(BleUuids.OtaAllowRegression);
        }

        /// <summary>
        /// Follows the same rule as ReadOtaAllowBetaAsync: a missing characteristic reads as false.
        /// InstallSelectedOtaAsync therefore refuses downgrades on devices without it.
        /// </summary>
        public async Task<bool> ReadOtaAllowRegressionAsync()
        {
            await EnsureAuthenticatedAsync();

            if (!HasCharacteristic(BleUuids.OtaAllowRegression))
            {
                DebugPrint("OTA allow-regression characteristic is not available. Defaulting to false.");
                return false;
            }

            string raw = await ReadUtf8Async(BleUuids.OtaAllowRegression);
            bool enabled = ParseBleBoolean(raw);

            DebugPrint($"OTA allow regression read: {enabled}");

            return enabled;
        }

        public async Task SetOtaAllowRegressionAsync(bool enabled)
        {
            await EnsureAuthenticatedAsync();

            if (!HasCharacteristic(BleUuids.OtaAllowRegression))
            {
                throw new InvalidOperationException(
                    "OTA firmware regression characteristic is not available on this device.");
            }

            DebugPrint($"Writing OTA allow regression = {enabled}");

            await WriteBool01Async(BleUuids.OtaAllowRegression, enabled);

            DebugPrint("OTA allow-regression policy written successfully.");
        }

        /// <summary>
        /// Reads five values one after another on the single connection. Each helper awaits
        /// EnsureAuthenticatedAsync again, and any read that fails stops the whole method with its
        /// exception.
        /// </summary>
        public async Task<OtaDeviceState> ReadOtaDeviceStateAsync()
        {
            await EnsureAuthenticatedAsync();

            if (!HasOtaCharacteristics())
            {
                throw new InvalidOperationException(
                    "OTA firmware update is not supported by this device.");
            }

            DebugPrint("Reading complete OTA device state.");

            string hardware = await ReadHardwareVersionAsync();
            string firmware = await ReadFirmwareVersionAsync();
            string status = await ReadOtaStatusAsync();
            bool allowBeta = await ReadOtaAllowBetaAsync();
            bool allowRegression = await ReadOtaAllowRegressionAsync();

            DebugPrint(
                $"OTA state read. " +
                $"Hardware='{hardware}', " +
                $"Firmware='{firmware}', " +
                $"Status='{status}', " +
                $"AllowBeta={allowBeta}, " +
                $"AllowRegression={allowRegression}");

            return new OtaDeviceState
            {
                HardwareVersion = hardware,
                FirmwareVersion = firmware,
                OtaStatus = status,
                AllowBeta = allowBeta,
                AllowRegression = allowRegression
            };
        }

        public async Task StageSelectedOtaReleaseAsync(
            string version,
            string sha256,
            string downloadUrl)
        {
            await EnsureAuthenticatedAsync();

            if (!HasOtaCharacteristics())
            {
                throw new InvalidOperationException(
                    "OTA firmware update is not supported by this device.");
            }

            // Inputs are normalized before validation. For example, an uppercase hash with spaces
            // around it is trimmed and lowercased, so it passes the lowercase hex check below.
            version = version?.Trim() ?? string.Empty;
            sha256 = sha256?.Trim().ToLowerInvariant() ?? string.Empty;
            downloadUrl = downloadUrl?.Trim() ?? string.Empty;

            if (string.IsNullOrWhiteSpace(version))
            {
                throw new ArgumentException(
                    "OTA version is empty.",
                    nameof(version));
            }

            if (string.IsNullOrWhiteSpace(sha256))
            {
                throw new ArgumentException(
                    "OTA SHA-256 is empty.",
                    nameof(sha256));
            }

            // A SHA-256 digest is 32 bytes, which is 64 hex characters.
            if (sha256.Length != 64)
            {
                throw new ArgumentException(
                    "OTA SHA-256 must contain 64 hexadecimal characters.",
                    nameof(sha256));
            }

            // Only 0-9 and a-f are accepted; uppercase letters were already lowercased on the line
            // that normalized the hash.
            bool sha256IsHexadecimal = sha256.All(c =>
                (c >= '0' && c <= '9') ||
                (c >= 'a' && c <= 'f'));

            if (!sha256IsHexadecimal)
            {
                throw new ArgumentException(
                    "OTA SHA-256 contains invalid characters.",
                    nameof(sha256));
            }

            if (string.IsNullOrWhiteSpace(downloadUrl))
            {
                throw new ArgumentException(
                    "OTA download URL is empty.",
                    nameof(downloadUrl));
            }

            if (!Uri.TryCreate(downloadUrl, UriKind.Absolute, out Uri otaUri))
            {
                throw new ArgumentException(
                    "OTA download URL is invalid.",
                    nameof(downloadUrl));
            }

            // Only an absolute https URL is accepted; http, ftp or a relative path such as
            // "/fw.bin" is rejected before anything is written.
            if (!string.Equals(
                    otaUri.Scheme,
                    Uri.UriSchemeHttps,
                    StringComparison.OrdinalIgnoreCase))
            {
                throw new ArgumentException(
                    "OTA download URL must use HTTPS.",
                    nameof(downloadUrl));
            }

            DebugPrint(
                $"Staging OTA release. Version='{version}', URL='{downloadUrl}'");

            // The three values are written in a fixed order with 150 ms pauses between them, and
            // all of them are written before any readback happens.
            await WriteOtaUtf8RobustAsync(
                BleUuids.OtaSelectedVersion,
                version);

            await Task.Delay(150);

            await WriteOtaUtf8RobustAsync(
                BleUuids.OtaSelectedSha256,
                sha256);

            await Task.Delay(150);

            await WriteOtaUtf8RobustAsync(
                BleUuids.OtaSelectedUrl,
                downloadUrl);

            DebugPrint(
                "OTA metadata written. Reading it back for verification.");

            // Each value is read back and normalized the same way as the input, so a difference
            // only in surrounding whitespace or hash letter case does not fail the check.
            string versionReadback = (await ReadUtf8Async(
                BleUuids.OtaSelectedVersion))?.Trim() ?? string.Empty;

            string shaReadback = (await ReadUtf8Async(
                BleUuids.OtaSelectedSha256))?.Trim().ToLowerInvariant() ?? string.Empty;

            string urlReadback = (await ReadUtf8Async(
                BleUuids.OtaSelectedUrl))?.Trim() ?? string.Empty;

            DebugPrint(
                $"OTA staging readback. Version='{versionReadback}', " +
                $"SHA='{shaReadback}', URL='{urlReadback}'");

            // Version and hash are compared ignoring case, but the URL on the next check must
            // match exactly, because paths in a URL can be case-sensitive.
            if (!string.Equals(
                    versionReadback,
                    version,
                    StringComparison.OrdinalIgnoreCase))
            {
                throw new Exception(
                    $"OTA version verification failed. " +
                    $"Expected '{version}', device stored '{versionReadback}'.");
            }

            if (!string.Equals(
                    shaReadback,
                    sha256,
                    StringComparison.OrdinalIgnoreCase))
            {
                throw new Exception(
                    "OTA SHA-256 verification failed.");
            }

            if (!string.Equals(
                    urlReadback,
                    downloadUrl,
                    StringComparison.Ordinal))
            {
                throw new Exception(
                    "OTA download URL verification failed.");
            }

            DebugPrint(
                $"OTA release {version} staged and verified successfully.");

            DebugPrint(
                "OTA metadata verified. Waiting briefly before sending install_selected.");

            // This pause happens after verification succeeds, so InstallStagedOtaReleaseAsync does
            // not start straight after the last readback.
            await Task.Delay(500);
        }

        public async Task InstallStagedOtaReleaseAsync()
        {
            await EnsureAuthenticatedAsync();

            if (!HasCharacteristic(BleUuids.OtaAction))
                throw new InvalidOperationException("OTA action characteristic is not available on this device.");

            if (currentDevice == null)
                throw new InvalidOperationException("No BLE device is connected.");

            DebugPrint("Starting installation of staged OTA release.");

            // Address and name are copied now because the device will reboot and disconnect, after
            // which currentDevice may be null or stale.
            ulong otaDeviceAddress = currentDevice.BluetoothAddress;
            string otaDeviceName = currentDevice.Name;

            DebugPrint($"Remembering OTA device identity. Name='{otaDeviceName}', Address={otaDeviceAddress}");

            // This has to run before the write: the device can reboot while the write is still
            // waiting for its response, and the disconnect must already be marked as expected.
            PrepareForExpectedOtaReboot();

            try
            {
                await WriteOtaUtf8RobustAsync(
                    BleUuids.OtaAction,
                    "install_selected");

                DebugPrint("OTA install_selected command acknowledged successfully.");
            }
            catch (Exception ex)
            {
                // An exception counts as success only if the link is gone, since a reboot can drop
                // the write response. A failure while still connected undoes the OTA preparation
                // and rethrows.
                if (currentDevice == null || currentDevice.ConnectionStatus == BluetoothConnectionStatus.Disconnected)
                {
                    DebugPrint("OTA action write lost its BLE response because the device rebooted. Treating the command as accepted. Error: " + ex.Message);
                }
                else
                {
                    DebugPrint("OTA action failed while the device was still connected: " + ex.Message);
                    RestoreAfterFailedOtaCommand();
                    throw;
                }
            }

            OnStatusUpdated("Firmware update started. Waiting for the device to restart...");
            // The reconnect is deliberately not awaited, so this method returns once the command
            // is sent while reconnection goes on in the background.
            _ = ReconnectAfterExpectedOtaRebootAsync(otaDeviceAddress, otaDeviceName, expectAppUpdate: true);
        }

        public async Task InstallSelectedOtaAsync(
            string version,
            string sha256,
            string downloadUrl)
        {
            DebugPrint($"InstallSelectedOtaAsync started for version: {version}");

            await EnsureAuthenticatedAsync();

            string currentVersion = await ReadFirmwareVersionAsync();
            version = version?.Trim() ?? string.Empty;

            DebugPrint(
                $"OTA selected install. Current='{currentVersion}', Selected='{version}'");

            // Only a strictly lower version counts as a downgrade; reinstalling the same version
            // goes ahead without the regression check.
            bool isDowngrade =
                CompareFirmwareVersionsForOta(version, currentVersion) < 0;

            if (isDowngrade)
            {
                DebugPrint(
                    $"Downgrade detected: {currentVersion} -> {version}");

                // The device's own allow-regression setting is read rather than a local value, so
                // a policy that was not saved to the device blocks the downgrade.
                bool regressionAllowed = await ReadOtaAllowRegressionAsync();

                DebugPrint(
                    $"Device allow-regression state before downgrade: {regressionAllowed}");

                if (!regressionAllowed)
                {
                    throw new InvalidOperationException(
                        "The device does not currently allow firmware downgrades. " +
                        "Enable 'Allow regression', save the OTA policy, and try again.");
                }
            }

            // Set before staging, so the reconnect after the reboot finds it set. If staging or
            // installing throws, the catch below clears it again, so no verification runs for a
            // command that never started.
            _expectedOtaFirmwareVersion = version;

            DebugPrint(
                $"OTA post-reconnect verification armed. Expected firmware='{_expectedOtaFirmwareVersion}'.");

            try
            {
                await StageSelectedOtaReleaseAsync(
                    version,
                    sha256,
                    downloadUrl);

                await InstallStagedOtaReleaseAsync();
            }
            catch
            {
                _expectedOtaFirmwareVersion = string.Empty;
                throw;
            }
        }

        /// <summary>
        /// Returns -1, 0 or 1 by comparing the extracted numeric parts in order. Array.Resize fills
        /// new slots with 0, so the shorter list is padded with zeros. For example, [1,2] and
        /// [1,2,0] compare equal, and [1,10] against [1,9] gives 1 at the second part.
        /// </summary>
        private static int CompareFirmwareVersionsForOta(
            string left,
            string right)
        {
            int[] leftParts = ExtractUnsignedVersionParts(left);
            int[] rightParts = ExtractUnsignedVersionParts(right);

            int maxLength = Math.Max(
                leftParts.Length,
                rightParts.Length);

            Array.Resize(ref leftParts, maxLength);
            Array.Resize(ref rightParts, maxLength);

            for (int i = 0; i < maxLength; i++)
            {
                if (leftParts[i] < rightParts[i])
                    return -1;

                if (leftParts[i] > rightParts[i])
                    return 1;
            }

            return 0;
        }

        private async Task VerifyExpectedOtaVersionAfterReconnectAsync()
        {
            // Does nothing unless InstallSelectedOtaAsync set an expected version, so reconnects
            // after install_latest, a check or a configuration reboot skip verification.
            if (string.IsNullOrWhiteSpace(_expectedOtaFirmwareVersion))
                return;

            string expectedVersion =
                _expectedOtaFirmwareVersion.Trim();

            DebugPrint(
                $"Verifying OTA result after reconnect. Expected firmware='{expectedVersion}'.");

            try
            {
                // A short pause after reconnecting before the version is read.
                await Task.Delay(500);

                string installedVersion =
                    await ReadFirmwareVersionAsync();

                installedVersion =
                    installedVersion?.Trim() ?? string.Empty;

                DebugPrint(
                    $"OTA post-reconnect firmware verification. " +
                    $"Expected='{expectedVersion}', " +
                    $"Installed='{installedVersion}'.");

                // An empty version is reported as a failure without comparing, because a
                // comparison of an empty version could not tell a match from a mismatch.
                if (string.IsNullOrWhiteSpace(installedVersion))
                {
                    OnStatusUpdated(
                        "Firmware update verification failed. " +
                        "The device did not report its installed firmware version.");

                    return;
                }

                // The comparison is numeric rather than textual, so for example "1.2" and "1.2.0"
                // count as the same version.
                bool versionMatches =
                    CompareFirmwareVersionsForOta(
                        installedVersion,
                        expectedVersion) == 0;

                if (versionMatches)
                {
                    DebugPrint(
                        $"OTA VERIFIED SUCCESSFULLY. " +
                        $"Installed firmware='{installedVersion}'.");

                    OnStatusUpdated(
                        $"Firmware update completed successfully. " +
                        $"Installed version: {installedVersion}.");
                }
                else
                {
                    DebugPrint(
                        $"OTA VERIFICATION FAILED. " +
                        $"Expected='{expectedVersion}', " +
                        $"Installed='{installedVersion}'.");

                    OnStatusUpdated(
                        $"Firmware update did not apply. " +
                        $"Expected {expectedVersion}, " +
                        $"but the device is running {installedVersion}.");
                }
            }
            catch (Exception ex)
            {
                DebugPrint(
                    $"OTA post-reconnect verification failed: {ex}");

                OnStatusUpdated(
                    $"The device reconnected, but the firmware update " +
                    $"could not be verified: {ex.Message}");
            }
            finally
            {
                // Always cleared, whether the check succeeds, fails or throws, so each armed
                // version is checked at most once.
                _expectedOtaFirmwareVersion = string.Empty;
            }
        }

        /// <summary>
        /// Follows the same capture, prepare, write and reconnect order as
        /// InstallStagedOtaReleaseAsync, but writes "check" with WriteUtf8Async rather than the OTA
        /// write helper.
        /// </summary>
        public async Task TriggerOtaCheckAsync()
        {
            await EnsureAuthenticatedAsync();

            if (!HasCharacteristic(BleUuids.OtaAction))
                throw new InvalidOperationException("OTA action characteristic is not available on this device.");

            if (currentDevice == null)
                throw new InvalidOperationException("No BLE device is connected.");

            DebugPrint("Triggering board-side OTA check.");

            ulong otaDeviceAddress = currentDevice.BluetoothAddress;
            string otaDeviceName = currentDevice.Name;

            DebugPrint(
                $"Remembering OTA device identity. " +
                $"Name='{otaDeviceName}', Address={otaDeviceAddress}");

            PrepareForExpectedOtaReboot();

            try
            {
                await WriteUtf8Async(BleUuids.OtaAction, "check");
                DebugPrint("OTA check command acknowledged successfully.");
            }
            catch (Exception ex)
            {
                if (currentDevice == null || currentDevice.ConnectionStatus == BluetoothConnectionStatus.Disconnected)
                {
                    DebugPrint("OTA check lost its BLE response because the device rebooted. Treating the command as accepted. Error: " + ex.Message);
                }
                else
                {
                    RestoreAfterFailedOtaCommand();
                    throw;
                }
            }

            OnStatusUpdated("OTA check started. The device is restarting.");
            _ = ReconnectAfterExpectedOtaRebootAsync(otaDeviceAddress, otaDeviceName, expectAppUpdate: true);
        }

        /// <summary>
        /// Sends the same "check" action as TriggerOtaCheckAsync; the difference is the status text
        /// and expectAppUpdate: false for the reconnect.
        /// </summary>
        public async Task TriggerConfigurationRebootAsync()
        {
            await EnsureAuthenticatedAsync();

            if (!HasCharacteristic(BleUuids.OtaAction))
            {
                throw new InvalidOperationException(
                    "Reboot action characteristic is not available on this device.");
            }

            if (currentDevice == null)
            {
                throw new InvalidOperationException(
                    "No BLE device is connected.");
            }

            DebugPrint(
                "Triggering configuration reboot using OtaAction='check'.");

            // The device identity is captured before the write because the reboot may disconnect
            // the device while the write is still in progress.
            ulong deviceAddress = currentDevice.BluetoothAddress;
            string deviceName = currentDevice.Name;

            PrepareForExpectedOtaReboot();

            try
            {
                await WriteUtf8Async(BleUuids.OtaAction, "check");

                DebugPrint(
                    "Configuration reboot command acknowledged successfully.");
            }
            catch (Exception ex)
            {
                if (currentDevice == null ||
                    currentDevice.ConnectionStatus == BluetoothConnectionStatus.Disconnected)
                {
                    DebugPrint(
                        "Configuration reboot response was lost because the device already rebooted. " +
                        "Treating the command as accepted. Error: " + ex.Message);
                }
                else
                {
                    RestoreAfterFailedOtaCommand();
                    throw;
                }
            }

            OnStatusUpdated("Configuration saved. The device is restarting...");

            _ = ReconnectAfterExpectedOtaRebootAsync(
                deviceAddress,
                deviceName,
                expectAppUpdate: false);
        }

        /// <summary>
        /// Sends install_latest, so no version is staged and no expected version is set; the
        /// reconnect therefore does no version check.
        /// </summary>
        public async Task InstallLatestOtaAsync()
        {
            await EnsureAuthenticatedAsync();

            if (!HasCharacteristic(BleUuids.OtaAction))
            {
                throw new InvalidOperationException("OTA action characteristic is not available on this device.");
            }

            if (currentDevice == null)
            {
                throw new InvalidOperationException("No BLE device is connected.");
            }

            DebugPrint("Starting install_latest OTA command.");

            ulong otaDeviceAddress = currentDevice.BluetoothAddress;
            string otaDeviceName = currentDevice.Name;

            DebugPrint($"Remembering OTA device identity. Name='{otaDeviceName}', Address={otaDeviceAddress}");

            PrepareForExpectedOtaReboot();

            try
            {
                await WriteUtf8Async(BleUuids.OtaAction, "install_latest");
                DebugPrint("OTA install_latest command acknowledged successfully.");
            }
            catch (Exception ex)
            {
                if (currentDevice == null || currentDevice.ConnectionStatus == BluetoothConnectionStatus.Disconnected)
                {
                    DebugPrint("OTA install_latest lost its BLE response because the device rebooted. Treating the command as accepted. Error: " + ex.Message);
                }
                else
                {
                    RestoreAfterFailedOtaCommand();
                    throw;
                }
            }

            OnStatusUpdated("Firmware update started. Waiting for the device to restart...");
            _ = ReconnectAfterExpectedOtaRebootAsync(otaDeviceAddress, otaDeviceName, expectAppUpdate: true);
        }

        /// <summary>
        /// Clearing does not reboot the device, so there is no reboot preparation or reconnect
        /// here. It uses WriteUtf8WithRetryAsync instead of the OTA write helper.
        /// </summary>
        public async Task ClearSelectedOtaAsync()
        {
            await EnsureAuthenticatedAsync();

            if (!HasCharacteristic(BleUuids.OtaAction))
            {
                throw new InvalidOperationException("OTA action characteristic is not available on this device.");
            }

            DebugPrint("Clearing staged OTA release.");

            await WriteUtf8WithRetryAsync(BleUuids.OtaAction, "clear_selected");

            DebugPrint("Staged OTA release cleared.");
        }

        /// <summary>
        /// Sets the service up for a disconnect that is wanted. The reconnect flags are cleared so
        /// the normal reconnect path stays idle, and a new disconnect signal is created. Incoming
        /// data is marked as ignored and no longer expected, and the watchdog state is reset.
        /// </summary>
        private void PrepareForExpectedOtaReboot()
        {
            DebugPrint("Preparing BLE state for expected OTA reboot.");

            shouldReconnect = false;
            isManualDisconnect = false;
            isReconnecting = false;

            _otaRebootExpected = true;

            // Arm the expected-disconnect gate so that Device_ConnectionStatusChanged
            // unambiguously recognizes the real disconnect when it fires.
            _otaDisconnectTcs =
                new TaskCompletionSource<bool>(
                    TaskCreationOptions.RunContinuationsAsynchronously);

            // Called only after the three reconnect flags are cleared and the OTA reboot is marked
            // as expected.
            StartNewReconnectGeneration();

            _ignoreIncomingNotifications = true;

            SetBleDataStreamExpectation(
                expected: false,
                reason: "OTA reboot expected",
                force: true);

            // These three fields are changed together under watchdogLock. Resetting
            // lastPacketReceivedTime to now starts the silence timing over from the moment the
            // reboot was requested.
            lock (watchdogLock)
            {
                awaitingFirstPacket = false;
                pendingConnectedDevice = null;
                lastPacketReceivedTime = DateTime.Now;
            }

            DebugPrint("OTA reboot marked as expected. Waiting for the real BLE disconnect.");
        }
    }
}
