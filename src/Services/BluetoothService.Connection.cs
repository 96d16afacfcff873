/*
 * Builds and tears down the BLE session with a device. ConnectToDeviceAsync blocks overlapping
 * builds with a flag and clears or waits out the previous session. Then, under the lifecycle lock,
 * it records the device identity for reconnects, discovers GATT services and characteristics, and
 * detects the firmware mode. Modern firmware is authenticated before the watchdog state is armed
 * and notifications are subscribed. Device_ConnectionStatusChanged reacts to the device's status
 * events: it skips stale devices and cleanup in progress, and completes an expected OTA reboot
 * wait. It also ignores manual disconnects and answers an unexpected drop with cleanup, a delay
 * and a reconnect request. Both methods share currentDevice, isManualDisconnect and the watchdog
 * fields guarded by watchdogLock.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using Windows.Devices.Bluetooth;
using Windows.Devices.Bluetooth.Advertisement;
using Windows.Devices.Bluetooth.GenericAttributeProfile;
using Windows.Storage.Streams;
using System.Runtime.InteropServices.WindowsRuntime;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading.Tasks;
using System.Net.NetworkInformation;
using System.Net.Sockets;

namespace Dashboard.Shared.Services
{
    public partial class BluetoothService : IDisposable
    {
        /// <summary>
        /// isReconnect picks the path. False means a user-started session: disconnect first, start
        /// a new reconnect generation and use cached discovery. True keeps the current generation,
        /// waits for cleanup to finish and forces uncached discovery.
        /// </summary>
        private async Task ConnectToDeviceAsync(BluetoothLEDevice device, bool isReconnect = false)
        {
            // This check runs before the null check, so a null device passed during a build still
            // reports the build conflict.
            if (_isConnectingOrRebuilding)
            {
                DebugPrint("ConnectToDeviceAsync failed because a connection build is already in progress.");
                throw new InvalidOperationException("Connection build already in progress.");
            }

            if (device == null) throw new ArgumentNullException(nameof(device));

            // The flag is set before the first await, so a second call made while this one is
            // suspended fails the check above. The outer finally clears it on every exit.
            _isConnectingOrRebuilding = true;

            try
            {
                DebugPrint("ConnectToDeviceAsync started.");

                // Assume not authenticated while we re-evaluate this connection.
                IsAuthenticated = false;

                DebugPrint($"Requested connection to device: {device.Name} [{device.BluetoothAddress}]");

                if (!isReconnect)
                {
                    // Releases the previous session before any new handlers or handles are
                    // created.
                    await DisconnectAsync(manual: false);
                    StartNewReconnectGeneration(); // new session started by the user
                    DebugPrint("Manual connect started a new reconnect generation.");
                }
                else
                {
                    DebugPrint("Reconnect attempt using existing reconnect generation.");
                    // A reconnect does not disconnect again. It only waits until a running cleanup
                    // has ended.
                    await WaitForCleanupToFinishAsync();
                }

                // The lock is held for the whole setup and released in the inner finally, even
                // when discovery or authentication throws.
                await _connectionLifecycleLock.WaitAsync();
                try
                {
                    // With this cleared, a later Disconnected event is treated as unexpected and
                    // leads to a reconnect request.
                    isManualDisconnect = false;
                    shouldReconnect = true; // keep the auto-reconnect loop alive for unexpected disconnects

                    // Save device identity for reconnect attempts.
                    lastConnectedAddress = device.BluetoothAddress;
                    // DeviceId and Name can be null, so empty strings keep the stored identity
                    // non-null.
                    lastConnectedDeviceId = device.DeviceId ?? string.Empty;
                    lastConnectedDeviceName = device.Name ?? string.Empty;
                    DebugPrint($"Reconnect tracking enabled. Name='{lastConnectedDeviceName}', Address={lastConnectedAddress}, DeviceId='{lastConnectedDeviceId}'");

                    currentDevice = device;

                    // Removing the handler before adding it leaves exactly one subscription when
                    // the same device object is connected again, so each event runs the handler
                    // once.
                    currentDevice.ConnectionStatusChanged -= Device_ConnectionStatusChanged;
                    currentDevice.ConnectionStatusChanged += Device_ConnectionStatusChanged;
                    DebugPrint("ConnectionStatusChanged subscribed for device: " + device.Name);

                    if (!isReconnect)
                    {
                        // Only manual connects report "Connecting". A reconnect shows no status
                        // until "Connected" below.
                        OnStatusUpdated($"Connecting to {device.Name}...");
                    }

                    DebugPrint($"Starting GATT service discovery at {DateTime.Now:HH:mm:ss.fff}. Reconnect={isReconnect}");

                    GattDeviceServicesResult servicesResult;

                    if (isReconnect)
                    {
                        // During reconnect use Uncached to force a fresh GATT discovery
                        // instead of reusing stale cached service/characteristic handles from the
                        // previous session.
                        DebugPrint("Reconnect path: using UNCACHED GATT service discovery.");
                        servicesResult = await currentDevice.GetGattServicesAsync(BluetoothCacheMode.Uncached);
                    }
                    else
                    {
                        DebugPrint("Normal/manual connection path: using CACHED GATT service discovery.");
                        servicesResult = await currentDevice.GetGattServicesAsync(BluetoothCacheMode.Cached);
                    }

                    DebugPrint($"GATT service discovery returned at {DateTime.Now:HH:mm:ss.fff}. " +
                               $"Status={servicesResult.Status}");

                    DebugPrint("GetGattServicesAsync finished. Status: " + servicesResult.Status);

                    // Any status other than Success aborts the connection. The exception passes
                    // through both finally blocks, so the lock is released and the build flag
                    // cleared. currentDevice and its event subscription stay set.
                    if (servicesResult.Status != GattCommunicationStatus.Success)
                    {
                        DebugPrint("Failed to get GATT services for " + device.Name);
                        throw new Exception($"Failed to get GATT services. Status: {servicesResult.Status}");
                    }

                    var services = servicesResult.Services;
                    // Both lists are emptied so handles from an earlier session never mix with new
                    // ones. Characteristics from every service end up in one flat list.
                    gattServices.Clear();
                    gattCharacteristics.Clear();

                    gattServices.AddRange(services);

                    DebugPrint($"Service count discovered: {gattServices.Count}");

                    // The loop runs over a snapshot copy, and each service gets up to three
                    // attempts to load its characteristics.
                    foreach (var service in gattServices.ToList())
                    {
                        DebugPrint($"Inspecting service: {service.Uuid}");

                        var characteristicsResult =
                            await GetCharacteristicsRobustAsync(service, maxAttempts: 3);

                        gattCharacteristics.AddRange(characteristicsResult.Characteristics);

                        DebugPrint(
                            $"Loaded {characteristicsResult.Characteristics.Count} characteristics from service {service.Uuid}.");
                    }

                    // Detect firmware before notification subscription/authentication.
                    await DetectFirmwareModeAsync();

                    // Connection flow:
                    // legacy -> no auth, no handshake;
                    // modern -> authenticate BEFORE notification subscription.
                    if (CurrentFirmwareMode != BoxFirmwareMode.LegacyUnauthenticated)
                    {
                        // A false result aborts the connection by throwing, so notifications are
                        // never subscribed on unauthenticated modern firmware.
                        var authOk = await AuthenticateWithRetryAsync(3, 700);

                        if (!authOk)
                        {
                            DebugPrint("Modern firmware detected, but authentication failed during connection setup.");
                            throw new Exception("BLE authentication failed during connection setup.");
                        }

                        // Version unknown: read the firmware version before timers/handlers
                        // start relying on the mode.
                        if (CurrentFirmwareMode == BoxFirmwareMode.ModernUnknownVersion)
                        {
                            // The mode becomes ModernV110011 whatever this read returns. The read
                            // result is only passed along with it.
                            var firmware = await TryReadFirmwareVersionForDetectionAsync(3, 500);
                            SetFirmwareMode(BoxFirmwareMode.ModernV110011, firmware);
                        }
                    }

                    // The first-packet state is armed before subscribing. A packet that arrives as
                    // soon as notifications start then finds awaitingFirstPacket already true.
                    lock (watchdogLock)
                    {
                        connectedAtTime = DateTime.Now;
                        awaitingFirstPacket = true;
                        pendingConnectedDevice = currentDevice;
                        lastPacketReceivedTime = DateTime.MinValue;
                    }

                    // Incoming data must be enabled before subscribing for notifications.
                    _ignoreIncomingNotifications = false;
                    DebugPrint("Incoming BLE notifications enabled before notification subscription.");

                    await SubscribeForDetectedFirmwareAsync();

                    // Test read of TEMPRES after subscription for diagnostics.
                    if (HasCharacteristic(BleUuids.TemperatureResistance))
                    {
                        // This read is only for diagnostics. Its failure is logged and swallowed
                        // so it never aborts the connection.
                        try
                        {
                            var tempresAfterSubscription = await ReadUtf8Async(BleUuids.TemperatureResistance);
                            DebugPrint($"TEMPRES test read after subscription: '{tempresAfterSubscription}'");
                        }
                        catch (Exception tempresEx)
                        {
                            DebugPrint($"TEMPRES test read failed: {tempresEx.Message}");
                        }
                    }

                    bool awaitingFirst;

                    lock (watchdogLock)
                    {
                        awaitingFirst = awaitingFirstPacket;
                    }

                    // Legacy firmware is assumed to stream. For modern firmware the expectation is
                    // synced from the device before ExpectBleDataStream is checked below.
                    if (CurrentFirmwareMode == BoxFirmwareMode.LegacyUnauthenticated)
                    {
                        DebugPrint("Connected to legacy unauthenticated firmware.");
                        ExpectBleDataStream = true;
                    }
                    else
                    {
                        DebugPrint($"Connected to modern firmware mode: {CurrentFirmwareMode}");
                        await SyncBleDataStreamExpectationFromDeviceAsync();
                    }

                    // With no stream expected, the first-packet wait is ended here. The
                    // last-packet time is set to now so the watchdog starts from a fresh
                    // timestamp.
                    if (!ExpectBleDataStream)
                    {
                        lock (watchdogLock)
                        {
                            awaitingFirstPacket = false;
                            lastPacketReceivedTime = DateTime.Now;
                        }
                        DebugPrint("Connection confirmed without waiting for packets because BLE data stream is disabled.");
                        OnStatusUpdated($"Connection confirmed. BLE streaming is disabled for {currentDevice?.Name ?? "device"}.");
                    }
                    else
                    {
                        // The flag is read again under the lock because a packet may have cleared
                        // it during the awaits above.
                        lock (watchdogLock)
                        {
                            awaitingFirst = awaitingFirstPacket;
                        }

                        if (awaitingFirst)
                        {
                            DebugPrint("Connection setup finished. Waiting for first data packet...");
                        }
                        else
                        {
                            DebugPrint("First packet already arrived before connection setup completed.");
                        }
                    }

                    DebugPrint("BLE/GATT connection successfully established for: " + device.Name);

                    OnStatusUpdated($"Connected to {device.Name}");
                    // Subscribers of DeviceConnected run while the lifecycle lock is still held.
                    DeviceConnected?.Invoke(device);

                    DebugPrint("ConnectToDeviceAsync finished GATT setup for: " + device.Name);
                }
                finally
                {
                    _connectionLifecycleLock.Release();
                }
            }
            finally
            {
                // Runs after success and failure alike, so a failed build never blocks later
                // connect attempts.
                _isConnectingOrRebuilding = false;
                DebugPrint("ConnectToDeviceAsync finished. Connection-build flag cleared.");
            }
        }

        /// <summary>
        /// Because this is async void, every exception must be caught inside it. The checks run in
        /// order: stale sender, cleanup in progress, then the status value.
        /// </summary>
        private async void Device_ConnectionStatusChanged(BluetoothLEDevice sender, object args)
        {
            // The null-conditional operators keep this log line from throwing before the null
            // check below.
            DebugPrint($"Device_ConnectionStatusChanged fired. Device: {sender?.Name}, Status: {sender?.ConnectionStatus}");

            try
            {
                if (sender == null) return;

                // Log a suppressed event from a stale device (old connection still disconnecting)
                if (!IsEventFromCurrentDevice(sender))
                {
                    DebugPrint($"Ignoring ConnectionStatusChanged from stale device: {sender.Name}");
                    return;
                }

                // Cleanup is in progress - log it
                if (_isCleaningUpConnection)
                {
                    DebugPrint("Ignoring ConnectionStatusChanged because cleanup is already in progress.");
                    return;
                }

                // Connected status - only log
                if (sender.ConnectionStatus == BluetoothConnectionStatus.Connected)
                {
                    DebugPrint($"Connected status observed for active device: {sender.Name}");
                }
                else if (sender.ConnectionStatus == BluetoothConnectionStatus.Disconnected)
                {
                    // The OTA case is checked before the manual case, and it never requests a
                    // reconnect. TrySetResult tolerates a source that is already complete, and ?.
                    // tolerates a null one.
                    if (_otaRebootExpected)
                    {
                        DebugPrint("Expected OTA reboot disconnect detected.");

                        // Cleanup runs only if nothing else is cleaning up and a device is still
                        // set, so a second DisconnectAsync is not started.
                        if (!_isCleaningUpConnection && currentDevice != null)
                        {
                            DebugPrint("Cleaning BLE resources after OTA disconnect.");
                            await DisconnectAsync(manual: false);
                        }

                        DebugPrint("BLE resources fully cleaned after OTA disconnect.");
                        _otaDisconnectTcs?.TrySetResult(true);

                        return;
                    }

                    // Manual disconnect - ignore
                    if (isManualDisconnect)
                    {
                        DebugPrint("Disconnected event ignored because disconnect was manual.");
                        return;
                    }

                    // Otherwise, it's an unexpected disconnect
                    DebugPrint("Unexpected disconnect detected for active device: " + sender.Name);

                    OnStatusUpdated(sender.Name + " disconnected");

                    // Cleanup finishes before the delay and the reconnect request, so the
                    // reconnect starts from released resources.
                    await DisconnectAsync(manual: false);

                    DebugPrint($"Waiting {ReconnectDelayMs} ms after unexpected-disconnect cleanup before reconnect.");
                    // Gives the box time to settle after cleanup before a reconnect is requested.
                    await Task.Delay(ReconnectDelayMs);

                    RequestReconnect("unexpected disconnect");
                }
            }
            catch (Exception ex)
            {
                // Only the message is logged and nothing is rethrown, so a failed cleanup or
                // reconnect request ends quietly here.
                DebugPrint("Error in connection status change handler: " + ex.Message);
            }
        }
    }
}
