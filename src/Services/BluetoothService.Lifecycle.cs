using System;
using System.Linq;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

using Windows.Devices.Bluetooth;
using Windows.Devices.Bluetooth.Advertisement;
using Windows.Devices.Bluetooth.GenericAttributeProfile;
using Windows.Devices.Enumeration;
using Windows.Security.Cryptography;
using Windows.Storage.Streams;

namespace Dashboard.Shared.Services
{
    public partial class BluetoothService : IDisposable
    {
        /// <summary>
        /// Raised with address and name for every advertisement that carries a local name, on
        /// the watcher's thread.
        /// </summary>
        public event Action<ulong, string> DeviceDiscovered;

        private static void DebugPrint(string message)
        {
            Console.WriteLine($"[BluetoothService] {message}");
        }

        private void OnStatusUpdated(string status)
        {
            DebugPrint($"Status: {status}");
            StatusUpdated?.Invoke(status);
        }

        /// <summary>
        /// Starts an active advertisement watcher. Only the start runs under the global scan lock;
        /// the watcher reports until StopWatcherAsync.
        /// </summary>
        public async Task StartScanAsync()
        {
            await _globalBleScanLock.WaitAsync();
            try
            {
                await StopWatcherAsync();

                watcher = new BluetoothLEAdvertisementWatcher { ScanningMode = BluetoothLEScanningMode.Active };
                watcher.Received += Watcher_Received;

                DebugPrint("Starting BLE advertisement watcher.");
                watcher.Start();
                DebugPrint("BLE advertisement watcher started.");
                OnStatusUpdated("Scanning for devices...");
            }
            finally
            {
                _globalBleScanLock.Release();
            }
        }

        private void Watcher_Received(BluetoothLEAdvertisementWatcher sender, BluetoothLEAdvertisementReceivedEventArgs args)
        {
            string name = args.Advertisement.LocalName;
            if (string.IsNullOrEmpty(name))
                return;

            DebugPrint($"Advertisement received: Name='{name}', Address={args.BluetoothAddress}");
            DeviceDiscovered?.Invoke(args.BluetoothAddress, name);
        }

        /// <summary>
        /// Detaches and stops the watcher, if there is one. It completes synchronously.
        /// </summary>
        private Task StopWatcherAsync()
        {
            if (watcher == null)
                return Task.CompletedTask;

            DebugPrint("Stopping BLE advertisement watcher.");
            watcher.Received -= Watcher_Received;
            watcher.Stop();
            DebugPrint("BLE advertisement watcher stopped.");
            return Task.CompletedTask;
        }

        /// <summary>
        /// Stops the scan, opens the device by address, pairs it and connects. A device that was not
        /// paired before is reopened after pairing, so the connection uses the paired object. A
        /// failure leaves no device behind and is rethrown.
        /// </summary>
        public async Task ConnectAsync(ulong address)
        {
            DebugPrint($"ConnectAsync started for address {address}.");
            await StopWatcherAsync();

            BluetoothLEDevice device = await BluetoothLEDevice.FromBluetoothAddressAsync(address);
            if (device == null)
                throw new InvalidOperationException($"Bluetooth device {address} could not be opened.");
            DebugPrint($"BLE device opened: {device.Name} [{device.BluetoothAddress}]");

            try
            {
                bool wasPaired = device.DeviceInformation.Pairing.IsPaired;

                if (!await PairDeviceAsync(device))
                    throw new InvalidOperationException($"Pairing with {device.Name} failed.");

                if (!wasPaired)
                {
                    DebugPrint("Device was paired just now. Reopening it.");
                    BluetoothLEDevice paired = await ReopenPairedDeviceAsync(device);
                    device.Dispose();
                    device = paired;
                    DebugPrint("Paired device reopened.");
                }
            }
            catch
            {
                DebugPrint("Pairing or reopening failed. Disposing the opened device.");
                device.Dispose();
                throw;
            }

            try
            {
                await ConnectToDeviceAsync(device);
            }
            catch (Exception ex)
            {
                // A failed setup is torn down as a manual disconnect, so nothing reconnects to it.
                DebugPrint($"Connection setup failed: {ex.Message}. Tearing the session down.");

                if (currentDevice == device)
                    await DisconnectAsync(manual: true);
                else
                    device.Dispose();
                throw;
            }
            DebugPrint($"ConnectAsync finished for {device.Name}.");
        }

        /// <summary>
        /// Accepts ConfirmOnly requests; any other kind is left unanswered, so pairing fails.
        /// </summary>
        private void CustomPairing_PairingRequested(DeviceInformationCustomPairing sender, DevicePairingRequestedEventArgs args)
        {
            DebugPrint($"Pairing requested. Kind={args.PairingKind}");

            if (args.PairingKind == DevicePairingKinds.ConfirmOnly)
            {
                args.Accept();
                DebugPrint("ConfirmOnly pairing request accepted.");
            }
            else
            {
                DebugPrint($"Pairing kind {args.PairingKind} not accepted.");
            }
        }

        private bool HasCharacteristic(string uuid)
        {
            Guid id = Guid.Parse(uuid);
            return gattCharacteristics.Any(c => c.Uuid == id);
        }

        /// <summary>
        /// Looks the characteristic up in the list loaded for this connection; throws when absent.
        /// </summary>
        private Task<GattCharacteristic> GetCharacteristicByUuidAsync(string uuid)
        {
            Guid id = Guid.Parse(uuid);
            GattCharacteristic? characteristic = gattCharacteristics.FirstOrDefault(c => c.Uuid == id);

            if (characteristic == null)
                throw new InvalidOperationException($"Characteristic {uuid} is not available on this device.");

            return Task.FromResult(characteristic);
        }

        /// <summary>
        /// "1" or "true" (any case, trimmed) is true; anything else, null included, is false.
        /// </summary>
        private static bool ParseBleBoolean(string raw)
        {
            string value = raw?.Trim() ?? string.Empty;
            return value == "1" || value.Equals("true", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Writes UTF-8 text with response, with the same cleanup waits, GATT lock and no-device
        /// check as ReadUtf8Async; a status other than Success throws. The value is not logged,
        /// since passwords and auth responses go through here.
        /// </summary>
        public async Task WriteUtf8Async(string uuid, string value)
        {
            await WaitForCleanupBeforeGattOperationAsync("WriteUtf8Async(" + uuid + ")", 10000, 200);

            await _gattOperationLock.WaitAsync();
            try
            {
                if (_isCleaningUpConnection)
                    await WaitForCleanupBeforeGattOperationAsync("WriteUtf8Async(" + uuid + ") after GATT lock", 10000, 200);

                if (currentDevice == null)
                    throw new InvalidOperationException("No BLE device is connected.");

                GattCharacteristic characteristic = await GetCharacteristicByUuidAsync(uuid);
                IBuffer buffer = CryptographicBuffer.ConvertStringToBinary(value ?? string.Empty, BinaryStringEncoding.Utf8);

                DebugPrint($"WriteUtf8Async -> UUID={uuid}, Bytes={buffer.Length}");
                GattCommunicationStatus status = await characteristic.WriteValueAsync(buffer, GattWriteOption.WriteWithResponse);
                DebugPrint($"WriteUtf8Async result -> UUID={uuid}, Status={status}");

                if (status != GattCommunicationStatus.Success)
                    throw new Exception($"Write failed for {uuid}. Status={status}");
            }
            finally
            {
                _gattOperationLock.Release();
            }
        }

        /// <summary>
        /// Up to 3 tries, 300 ms apart; the last failure is rethrown.
        /// </summary>
        private async Task WriteUtf8WithRetryAsync(string uuid, string value)
        {
            for (int attempt = 1; ; attempt++)
            {
                try
                {
                    DebugPrint($"Write attempt {attempt}/3 for {uuid}.");
                    await WriteUtf8Async(uuid, value);
                    DebugPrint($"Write attempt {attempt}/3 for {uuid} succeeded.");
                    return;
                }
                catch (Exception ex) when (attempt < 3)
                {
                    DebugPrint($"Write attempt {attempt}/3 for {uuid} failed: {ex.Message}");
                    await Task.Delay(300);
                }
            }
        }

        private Task WriteBool01Async(string uuid, bool value)
        {
            return WriteUtf8Async(uuid, value ? "1" : "0");
        }

        /// <summary>
        /// Decides from the discovered characteristics alone, reading nothing: the auth challenge
        /// characteristic marks modern firmware.
        /// </summary>
        private Task DetectFirmwareModeAsync()
        {
            DebugPrint("Detecting firmware mode.");

            SetFirmwareMode(HasCharacteristic(BleUuids.AuthChallenge)
                ? BoxFirmwareMode.ModernUnknownVersion
                : BoxFirmwareMode.LegacyUnauthenticated);

            return Task.CompletedTask;
        }

        /// <summary>
        /// Reads the firmware version (no EnsureAuthenticatedAsync), delayMs between attempts;
        /// "" when every attempt fails.
        /// </summary>
        private async Task<string> TryReadFirmwareVersionForDetectionAsync(int attempts, int delayMs)
        {
            for (int attempt = 1; attempt <= attempts; attempt++)
            {
                try
                {
                    DebugPrint($"Reading firmware version for detection, attempt {attempt}/{attempts}.");
                    string version = (await ReadUtf8Async(BleUuids.FirmwareVersion)).Trim();
                    DebugPrint($"Firmware version for detection: '{version}'");
                    return version;
                }
                catch (Exception ex)
                {
                    DebugPrint($"Firmware version read failed on attempt {attempt}/{attempts}: {ex.Message}");
                }

                if (attempt < attempts)
                    await Task.Delay(delayMs);
            }

            return string.Empty;
        }

        /// <summary>
        /// Reads the challenge, writes the lowercase hex HMAC-SHA256 of its UTF-8 text keyed with
        /// the shared secret, reads the state; "1" authenticates. It uses ReadUtf8Async and
        /// WriteUtf8Async directly, never EnsureAuthenticatedAsync.
        /// </summary>
        private async Task<bool> AuthenticateWithRetryAsync(int attempts, int delayMs)
        {
            IsAuthenticated = false;

            for (int attempt = 1; attempt <= attempts; attempt++)
            {
                try
                {
                    DebugPrint($"Authentication attempt {attempt}/{attempts}: reading challenge.");
                    string challenge = await ReadUtf8Async(BleUuids.AuthChallenge);
                    byte[] hash = HMACSHA256.HashData(Encoding.UTF8.GetBytes(AuthSharedSecret), Encoding.UTF8.GetBytes(challenge));

                    DebugPrint("Writing authentication response.");
                    await WriteUtf8Async(BleUuids.AuthResponse, Convert.ToHexStringLower(hash));

                    DebugPrint("Reading authentication state.");
                    string state = (await ReadUtf8Async(BleUuids.AuthState)).Trim();

                    if (state == "1")
                    {
                        IsAuthenticated = true;
                        DebugPrint("Authentication succeeded.");
                        return true;
                    }

                    DebugPrint($"Authentication rejected. State='{state}'");
                }
                catch (Exception ex)
                {
                    DebugPrint($"Authentication attempt {attempt}/{attempts} failed: {ex.Message}");
                }

                if (attempt < attempts)
                    await Task.Delay(delayMs);
            }

            return false;
        }

        /// <summary>
        /// Nothing for legacy firmware or once authenticated; otherwise one more authentication
        /// under the authentication lock, and a failure throws.
        /// </summary>
        private async Task EnsureAuthenticatedAsync()
        {
            if (CurrentFirmwareMode == BoxFirmwareMode.LegacyUnauthenticated || IsAuthenticated)
                return;

            await _authenticationLock.WaitAsync();
            try
            {
                if (IsAuthenticated)
                    return;

                DebugPrint("Not authenticated. Authenticating before the operation.");
                if (!await AuthenticateWithRetryAsync(1, 0))
                    throw new InvalidOperationException("BLE authentication failed.");
                DebugPrint("Authenticated before the operation.");
            }
            finally
            {
                _authenticationLock.Release();
            }
        }

        /// <summary>
        /// Notify characteristics only; on modern firmware none whose UUID starts with a
        /// flexUuidPrefixes entry.
        /// </summary>
        private bool ShouldSubscribeForCurrentFirmware(GattCharacteristic characteristic)
        {
            if (!characteristic.CharacteristicProperties.HasFlag(GattCharacteristicProperties.Notify))
                return false;

            if (CurrentFirmwareMode != BoxFirmwareMode.ModernV110011 &&
                CurrentFirmwareMode != BoxFirmwareMode.ModernUnknownVersion)
                return true;

            string uuid = characteristic.Uuid.ToString();
            return !flexUuidPrefixes.Any(prefix => uuid.StartsWith(prefix, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Every packet stamps the watchdog and ends the wait for the first packet. Temperature
        /// lines go to RawDataReceived, the logging interval to LoggingTimeUpdated. It runs on a
        /// Bluetooth thread, so nothing is thrown out of it.
        /// </summary>
        private void Characteristic_ValueChanged(GattCharacteristic sender, GattValueChangedEventArgs args)
        {
            if (_ignoreIncomingNotifications)
                return;

            try
            {
                string text = Encoding.UTF8.GetString(args.CharacteristicValue.ToArray()).Trim('\0', '\r', '\n');
                bool firstPacket;

                lock (watchdogLock)
                {
                    lastPacketReceivedTime = DateTime.Now;
                    firstPacket = awaitingFirstPacket;
                    if (firstPacket)
                    {
                        awaitingFirstPacket = false;
                        pendingConnectedDevice = null;
                        firstPacketWarningRaised = false;
                    }
                }

                DebugPrint($"Notification <- UUID={sender.Uuid}, Value='{text}', First={firstPacket}");

                if (sender.Uuid == Guid.Parse(BleUuids.Temperature))
                {
                    RawDataReceived?.Invoke(text);
                }
                else if (sender.Uuid == Guid.Parse(BleUuids.LogTime) &&
                         int.TryParse(text.Trim(), out int seconds))
                {
                    _currentBoxLoggingTimeSeconds = seconds;
                    LoggingTimeUpdated?.Invoke(seconds);
                }
            }
            catch (Exception ex)
            {
                DebugPrint($"Error handling notification from {sender.Uuid}: {ex.Message}");
            }
        }

        /// <summary>
        /// Takes the box's BLE stream flag where it has one. Without it, or when the read fails,
        /// the expectation stays.
        /// </summary>
        private async Task SyncBleDataStreamExpectationFromDeviceAsync()
        {
            if (!HasCharacteristic(BleUuids.BleDataStreamEn))
            {
                DebugPrint("No BLE stream flag on this device. Expectation kept.");
                return;
            }

            try
            {
                DebugPrint("Reading the BLE stream flag.");
                string raw = await ReadUtf8Async(BleUuids.BleDataStreamEn);
                SetBleDataStreamExpectation(ParseBleBoolean(raw), "device BLE stream flag", force: false);
            }
            catch (Exception ex)
            {
                DebugPrint($"BLE stream flag read failed: {ex.Message}");
            }
        }

        /// <summary>
        /// Without force an unchanged value is left alone. A change or a forced set restarts the
        /// watchdog's silence timing from now.
        /// </summary>
        private void SetBleDataStreamExpectation(bool expected, string reason, bool force = false)
        {
            if (!force && ExpectBleDataStream == expected)
                return;

            DebugPrint($"BLE data stream expectation {ExpectBleDataStream} -> {expected}. Reason: {reason}");
            ExpectBleDataStream = expected;

            lock (watchdogLock)
            {
                lastPacketReceivedTime = DateTime.Now;
            }
        }

        /// <summary>
        /// Checks the data stream every 30 seconds.
        /// </summary>
        private void StartWatchdogTimer()
        {
            DebugPrint("Starting watchdog timer.");
            watchdogTimer = new System.Timers.Timer(TimeSpan.FromSeconds(30).TotalMilliseconds);
            watchdogTimer.AutoReset = true;
            watchdogTimer.Elapsed += WatchdogTimer_Elapsed;
            watchdogTimer.Start();
            DebugPrint("Watchdog timer started.");
        }

        /// <summary>
        /// One check at a time; busy phases are skipped. An overdue first packet (once per
        /// connection) or a stream silent longer than max(minimumWatchdogTimeout, 3 × the box's
        /// logging interval) rebuilds the GATT session while the link is up; a down link is
        /// cleaned up and a reconnect requested. Nothing is thrown out of the handler.
        /// </summary>
        private async void WatchdogTimer_Elapsed(object? sender, System.Timers.ElapsedEventArgs e)
        {
            if (Interlocked.Exchange(ref _watchdogCheckRunning, 1) == 1)
                return;

            try
            {
                BluetoothLEDevice device = currentDevice;

                if (_isConnectingOrRebuilding || _isCleaningUpConnection || _isRebuildingGatt ||
                    isReconnecting || _otaRebootExpected || !ExpectBleDataStream)
                    return;

                string? reason = null;

                lock (watchdogLock)
                {
                    DateTime now = DateTime.Now;
                    TimeSpan silenceTimeout = TimeSpan.FromSeconds(
                        Math.Max(minimumWatchdogTimeout.TotalSeconds, 3.0 * _currentBoxLoggingTimeSeconds));

                    if (device == null)
                        firstPacketWarningRaised = false;
                    else if (awaitingFirstPacket)
                    {
                        if (!firstPacketWarningRaised && now - connectedAtTime > firstPacketTimeout)
                        {
                            firstPacketWarningRaised = true;
                            reason = "first packet overdue";
                        }
                    }
                    else if (lastPacketReceivedTime != DateTime.MinValue && now - lastPacketReceivedTime > silenceTimeout)
                        reason = $"no packet for {(now - lastPacketReceivedTime).TotalSeconds:F0} s";
                }

                if (reason == null || device == null)
                    return;

                if (device.ConnectionStatus == BluetoothConnectionStatus.Connected)
                {
                    DebugPrint($"Watchdog: {reason}. Rebuilding the GATT session.");
                    OnStatusUpdated($"No data from {device.Name}. Rebuilding the BLE session...");
                    await RebuildGattSessionAsync(device);
                    DebugPrint("Watchdog GATT rebuild finished.");
                }
                else
                {
                    DebugPrint($"Watchdog: {reason}, link down. Cleaning up before reconnect.");
                    await DisconnectAsync(manual: false);
                    RequestReconnect("watchdog: " + reason);
                }
            }
            catch (Exception ex)
            {
                DebugPrint($"Watchdog check failed: {ex.Message}");
            }
            finally
            {
                Interlocked.Exchange(ref _watchdogCheckRunning, 0);
            }
        }

        /// <summary>
        /// A running reconnect loop stops once the generation it started in has changed.
        /// </summary>
        private void StartNewReconnectGeneration()
        {
            int generation = Interlocked.Increment(ref reconnectGeneration);
            DebugPrint($"New reconnect generation: {generation}");
        }

        /// <summary>
        /// Only while auto-reconnect is on and the disconnect was not manual, and one loop at a
        /// time; the loop runs in the background.
        /// </summary>
        private void RequestReconnect(string reason)
        {
            if (!shouldReconnect || isManualDisconnect || Interlocked.CompareExchange(ref _reconnectRunning, 1, 0) != 0)
            {
                DebugPrint($"Reconnect not started ({reason}): auto-reconnect is off or already running.");
                return;
            }

            DebugPrint($"Reconnect requested: {reason}");

            _ = Task.Run(async () =>
            {
                try
                {
                    await RunReconnectAsync();
                }
                catch (Exception ex)
                {
                    DebugPrint($"Reconnect loop failed: {ex.Message}");
                }
                finally
                {
                    Interlocked.Exchange(ref _reconnectRunning, 0);
                    DebugPrint("Reconnect loop finished.");
                }
            });
        }

        /// <summary>
        /// Up to MaxReconnectAttempts, ReconnectDelayMs apart: the first TargetedReconnectAttempts
        /// reopen the stored device, the rest scan for the stored address first. A failed attempt
        /// is cleaned up before the next. ReconnectionFailed is raised when all fail.
        /// </summary>
        private async Task TryReconnectAsync()
        {
            int generation = Volatile.Read(ref reconnectGeneration);
            activeReconnectGeneration = generation;
            isReconnecting = true;
            DebugPrint($"TryReconnectAsync started. Generation={generation}, Name='{lastConnectedDeviceName}'");

            try
            {
                for (int attempt = 1; attempt <= MaxReconnectAttempts; attempt++)
                {
                    if (generation != Volatile.Read(ref reconnectGeneration))
                    {
                        DebugPrint($"Reconnect generation {generation} is stale. Stopping.");
                        return;
                    }

                    OnStatusUpdated($"Reconnecting to {lastConnectedDeviceName} ({attempt}/{MaxReconnectAttempts})...");
                    BluetoothLEDevice? device = null;

                    try
                    {
                        device = attempt <= TargetedReconnectAttempts
                            ? await ReOpenDeviceFromStoredInfoAsync()
                            : await ScanForStoredDeviceAsync();

                        if (device != null)
                        {
                            await ConnectToDeviceAsync(device, isReconnect: true);
                            DebugPrint($"Reconnect attempt {attempt} succeeded.");
                            return;
                        }

                        DebugPrint($"Reconnect attempt {attempt}: device not found.");
                    }
                    catch (Exception ex)
                    {
                        DebugPrint($"Reconnect attempt {attempt} failed: {ex.Message}");

                        if (device != null && currentDevice == device)
                            await DisconnectAsync(manual: false);
                        else
                            device?.Dispose();
                    }

                    await Task.Delay(ReconnectDelayMs);
                }

                OnStatusUpdated($"Could not reconnect to {lastConnectedDeviceName}.");
                ReconnectionFailed?.Invoke();
            }
            finally
            {
                isReconnecting = false;
            }
        }

        /// <summary>
        /// Scans up to ReconnectDelayMs for an advert from the stored address, then opens the
        /// device by address; null when no address is stored or none was seen.
        /// </summary>
        private async Task<BluetoothLEDevice?> ScanForStoredDeviceAsync()
        {
            if (!lastConnectedAddress.HasValue)
                return null;

            ulong address = lastConnectedAddress.Value;
            TaskCompletionSource<bool> seen = new(TaskCreationOptions.RunContinuationsAsynchronously);
            Action<ulong, string> onDiscovered = (found, _) => { if (found == address) seen.TrySetResult(true); };

            DeviceDiscovered += onDiscovered;
            try
            {
                DebugPrint($"Scanning for stored address {address}.");
                await StartScanAsync();
                await Task.WhenAny(seen.Task, Task.Delay(ReconnectDelayMs));
            }
            finally
            {
                DeviceDiscovered -= onDiscovered;
                await StopWatcherAsync();
            }

            DebugPrint($"Stored address {address} seen: {seen.Task.IsCompleted}");
            return seen.Task.IsCompleted ? await BluetoothLEDevice.FromBluetoothAddressAsync(address) : null;
        }

        /// <summary>
        /// One at a time. Waits up to 30 s for the reboot disconnect, then every 2 s, up to 30
        /// times, opens the box by address and connects; it stops once its reconnect generation is
        /// stale. Clears the expected-reboot flag and, for an app update, verifies the installed
        /// version. Nothing is thrown out of it.
        /// </summary>
        private async Task ReconnectAfterExpectedOtaRebootAsync(ulong address, string name, bool expectAppUpdate)
        {
            if (Interlocked.CompareExchange(ref _otaReconnectRunning, 1, 0) != 0)
            {
                DebugPrint("OTA reconnect already running. Request ignored.");
                return;
            }

            // A manual disconnect starts a new generation too.
            int generation = Volatile.Read(ref reconnectGeneration);

            try
            {
                DebugPrint($"Waiting for the OTA reboot disconnect of {name}.");
                Task disconnected = _otaDisconnectTcs?.Task ?? Task.CompletedTask;

                if (await Task.WhenAny(disconnected, Task.Delay(30000)) != disconnected)
                {
                    DebugPrint("OTA reboot disconnect not seen within 30 s. Cleaning up.");
                    await DisconnectAsync(manual: false);
                }

                bool connected = false;

                for (int attempt = 1; attempt <= 30 && !connected; attempt++)
                {
                    await Task.Delay(2000);

                    if (generation != Volatile.Read(ref reconnectGeneration))
                    {
                        DebugPrint($"OTA reconnect generation {generation} is stale. Stopping.");
                        return;
                    }

                    BluetoothLEDevice? device = null;

                    try
                    {
                        DebugPrint($"OTA reconnect attempt {attempt}/30 to {name} [{address}].");
                        device = await BluetoothLEDevice.FromBluetoothAddressAsync(address);

                        if (device != null)
                        {
                            await ConnectToDeviceAsync(device, isReconnect: true);
                            connected = true;
                            DebugPrint($"OTA reconnect attempt {attempt} succeeded.");
                        }
                    }
                    catch (Exception ex)
                    {
                        DebugPrint($"OTA reconnect attempt {attempt} failed: {ex.Message}");

                        if (device != null && currentDevice == device)
                            await DisconnectAsync(manual: false);
                        else
                            device?.Dispose();
                    }
                }

                _otaRebootExpected = false;

                if (!connected)
                {
                    OnStatusUpdated($"Could not reconnect to {name} after its restart.");
                    ReconnectionFailed?.Invoke();
                    return;
                }

                if (expectAppUpdate)
                    await VerifyExpectedOtaVersionAfterReconnectAsync();

                DebugPrint("OTA reconnect finished.");
            }
            catch (Exception ex)
            {
                DebugPrint($"OTA reconnect failed: {ex.Message}");
            }
            finally
            {
                Interlocked.Exchange(ref _otaReconnectRunning, 0);
            }
        }

        /// <summary>
        /// Undoes PrepareForExpectedOtaReboot after a command failed with the box still connected:
        /// no reboot expected, notifications and auto-reconnect on, and the stream expectation
        /// back (read again from the box on modern firmware).
        /// </summary>
        private void RestoreAfterFailedOtaCommand()
        {
            DebugPrint("Restoring BLE state after a failed OTA command.");

            _otaRebootExpected = false;
            shouldReconnect = currentDevice != null;
            _ignoreIncomingNotifications = false;
            SetBleDataStreamExpectation(expected: true, reason: "OTA command failed", force: true);

            if (CurrentFirmwareMode != BoxFirmwareMode.LegacyUnauthenticated)
                _ = SyncBleDataStreamExpectationFromDeviceAsync();

            DebugPrint("BLE state restored after the failed OTA command.");
        }

        /// <summary>
        /// Stops the watchdog timer and the watcher and releases the current device.
        /// </summary>
        public void Dispose()
        {
            DebugPrint("Dispose started.");

            watchdogTimer?.Stop();
            watchdogTimer?.Dispose();
            StopWatcherAsync().GetAwaiter().GetResult();

            if (currentDevice != null)
            {
                currentDevice.ConnectionStatusChanged -= Device_ConnectionStatusChanged;
                currentDevice.Dispose();
                currentDevice = null;
            }

            DebugPrint("Dispose finished.");
        }
    }
}
