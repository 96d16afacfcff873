/*
 * Manages the GATT side of a BLE connection: subscribing to notifications for the detected
 * firmware, reopening a remembered device, unpairing, and writing OTA strings with a fallback.
 * SubscribeForDetectedFirmwareAsync walks gattCharacteristics and attaches
 * Characteristic_ValueChanged before enabling notify on each accepted characteristic.
 * ReOpenDeviceFromStoredInfoAsync uses the stored DeviceId first and the stored Bluetooth address
 * second. UnpairDeviceAsync disconnects the device first if it is currentDevice, then unpairs it,
 * reporting failures through StatusUpdated. WriteOtaUtf8RobustAsync waits out any connection
 * cleanup, then holds _gattOperationLock for the whole write.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Concurrent;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Text;
using System.Threading.Tasks;
using Windows.Devices.Bluetooth;
using Windows.Devices.Bluetooth.GenericAttributeProfile;
using Windows.Devices.Enumeration;
using Windows.Storage.Streams;

namespace Dashboard.Shared.Services
{
    public partial class BluetoothService : IDisposable
    {
        /// <summary>
        /// Subscribes each characteristic that ShouldSubscribeForCurrentFirmware accepts; a failure
        /// on one characteristic is logged and the loop moves on, so the method completes even when
        /// no subscription succeeds.
        /// </summary>
        private async Task SubscribeForDetectedFirmwareAsync()
        {
            DebugPrint($"Subscribing notify characteristics for firmware mode: {CurrentFirmwareMode}");

            foreach (var characteristic in gattCharacteristics)
            {
                bool shouldSubscribe = ShouldSubscribeForCurrentFirmware(characteristic);

                DebugPrint($"Notification candidate: UUID={characteristic.Uuid}, Properties={characteristic.CharacteristicProperties}, ShouldSubscribe={shouldSubscribe}");

                if (!shouldSubscribe)
                    continue;

                try
                {
                    // Removing before adding means a repeated call does not leave two handlers
                    // firing for one notification.
                    characteristic.ValueChanged -= Characteristic_ValueChanged;
                    characteristic.ValueChanged += Characteristic_ValueChanged;

                    DebugPrint($"ValueChanged handler attached to: {characteristic.Uuid}");

                    // The handler is attached before this write, so a notification sent right
                    // after the device enables notify has a listener.
                    var status = await characteristic.WriteClientCharacteristicConfigurationDescriptorAsync(
                        GattClientCharacteristicConfigurationDescriptorValue.Notify);

                    DebugPrint($"Notify subscription result for {characteristic.Uuid}: {status}");

                    if (status == GattCommunicationStatus.Success)
                    {
                        DebugPrint($"Successfully subscribed to notify characteristic: {characteristic.Uuid}");
                    }
                    else
                    {
                        // Detaching on a non-success status keeps the handler off characteristics
                        // whose notifications were never enabled.
                        characteristic.ValueChanged -= Characteristic_ValueChanged;
                        DebugPrint($"Failed to subscribe to {characteristic.Uuid}: {status}");
                    }
                }
                catch (Exception ex)
                {
                    // An exception is cleaned up the same way as a failed status, and the loop
                    // continues with the next characteristic.
                    characteristic.ValueChanged -= Characteristic_ValueChanged;
                    DebugPrint($"Error subscribing to {characteristic.Uuid}: {ex.Message}");
                }
            }
        }
        /// <summary>
        /// Each lookup falls through to the next when it returns null or throws; the result is null
        /// when nothing is stored or both lookups fail, so callers must handle null.
        /// </summary>
        private async Task<BluetoothLEDevice?> ReOpenDeviceFromStoredInfoAsync()
        {
            if (!string.IsNullOrWhiteSpace(lastConnectedDeviceId))
            {
                try
                {
                    DebugPrint($"Trying direct BLE reopen through DeviceId. Name='{lastConnectedDeviceName}'");

                    var reopened = await BluetoothLEDevice.FromIdAsync(lastConnectedDeviceId);

                    if (reopened != null)
                    {
                        DebugPrint(
                            $"Direct DeviceId reopen succeeded. " +
                            $"Name='{reopened.Name}', " +
                            $"Address={reopened.BluetoothAddress}, " +
                            $"WindowsStatus={reopened.ConnectionStatus}");

                        return reopened;
                    }

                    DebugPrint("FromIdAsync returned null.");
                }
                catch (Exception ex)
                {
                    DebugPrint($"Direct DeviceId reopen failed: {ex.Message}");
                }
            }

            // Reached when no DeviceId is stored, or when FromIdAsync returned null or threw.
            if (lastConnectedAddress.HasValue)
            {
                try
                {
                    DebugPrint(
                        $"Trying direct BLE reopen through address: {lastConnectedAddress.Value}");

                    var reopened = await BluetoothLEDevice.FromBluetoothAddressAsync(lastConnectedAddress.Value);

                    if (reopened != null)
                    {
                        DebugPrint(
                            $"Direct address reopen succeeded. " +
                            $"Name='{reopened.Name}', " +
                            $"Address={reopened.BluetoothAddress}, " +
                            $"WindowsStatus={reopened.ConnectionStatus}");

                        return reopened;
                    }

                    DebugPrint("FromBluetoothAddressAsync returned null.");
                }
                catch (Exception ex)
                {
                    DebugPrint($"Direct address reopen failed: {ex.Message}");
                }
            }

            return null;
        }

        /// <summary>
        /// Returns true when the device ends up unpaired, including when it was already unpaired.
        /// Returns false for a null device, a blank DeviceId, missing pairing info, any other
        /// unpair status, or an exception. Each false path reports a message through StatusUpdated.
        /// </summary>
        public async Task<bool> UnpairDeviceAsync(BluetoothLEDevice device)
        {
            if (device == null)
            {
                StatusUpdated?.Invoke("No Bluetooth device selected.");
                return false;
            }

            // The name is read outside the try block so the catch block can still use it in its
            // messages.
            string deviceName = device.Name;

            try
            {
                Console.WriteLine($"[BluetoothService] Unpair requested for: {deviceName}");

                string bleDeviceId = device.DeviceId;

                if (string.IsNullOrWhiteSpace(bleDeviceId))
                {
                    StatusUpdated?.Invoke($"Could not determine the Bluetooth ID for {deviceName}.");
                    return false;
                }

                // Pairing state comes from DeviceInformation.Pairing, so the BLE DeviceId is
                // resolved to a DeviceInformation first.
                var deviceInfo = await DeviceInformation.CreateFromIdAsync(bleDeviceId);
                if (deviceInfo == null)
                {
                    StatusUpdated?.Invoke($"Could not access pairing information for {deviceName}.");
                    return false;
                }

                var pairing = deviceInfo.Pairing;
                if (!pairing.IsPaired)
                {
                    Console.WriteLine($"[BluetoothService] {deviceName} is already unpaired.");
                    StatusUpdated?.Invoke($"{deviceName} is already unpaired.");
                    return true;
                }

                // The match uses BluetoothAddress, not object identity, so a separate
                // BluetoothLEDevice instance for the active device still triggers the disconnect.
                // Unpairing a different device leaves the current connection alone.
                if (currentDevice != null &&
                    currentDevice.BluetoothAddress == device.BluetoothAddress)
                {
                    Console.WriteLine($"[BluetoothService] Disconnecting {deviceName} before unpairing.");
                    await DisconnectAsync(true);
                    await Task.Delay(300);
                }

                Console.WriteLine($"[BluetoothService] Calling UnpairAsync for {deviceName}.");
                var unpairResult = await pairing.UnpairAsync();
                Console.WriteLine($"[BluetoothService] Unpair result for {deviceName}: {unpairResult.Status}");

                // AlreadyUnpaired also counts as success, just like the IsPaired check above.
                // Success raises no StatusUpdated message, unlike the failure paths.
                if (unpairResult.Status == DeviceUnpairingResultStatus.Unpaired ||
                    unpairResult.Status == DeviceUnpairingResultStatus.AlreadyUnpaired)
                {
                    return true;
                }

                StatusUpdated?.Invoke($"Could not unpair {deviceName}. Windows returned: {unpairResult.Status}");
                return false;
            }
            catch (Exception ex)
            {
                Console.WriteLine($"[BluetoothService] Unpair failed for {deviceName}: {ex}");
                StatusUpdated?.Invoke($"Unpair failed for {deviceName}: {ex.Message}");
                return false;
            }
        }

        /// <summary>
        /// Writes a UTF-8 string using GATT Write WITH response,
        /// then falls back to Write WITHOUT response if the first attempt fails.
        /// </summary>
        public async Task WriteOtaUtf8RobustAsync(string uuid, string value)
        {
            // Wait for any pending disconnect/cleanup before touching the GATT layer.
            await WaitForCleanupBeforeGattOperationAsync(
                $"WriteOtaUtf8RobustAsync({uuid})",
                timeoutMs: 10000,
                delayMs: 200);

            // Serialize GATT operations.
            await _gattOperationLock.WaitAsync();
            // The finally block releases the lock on every exit: the early return after attempt 1,
            // the early return after attempt 2, and every throw.
            try
            {
                // We may have waited for the lock while a cleanup was in progress.
                if (_isCleaningUpConnection)
                {
                    // The cleanup check is repeated because a cleanup can start while this call is
                    // waiting for the lock.
                    await WaitForCleanupBeforeGattOperationAsync(
                        $"WriteOtaUtf8RobustAsync({uuid}) after GATT lock",
                        timeoutMs: 10000,
                        delayMs: 200);
                }

                // A missing device throws rather than returning, so the caller sees the failure;
                // the finally block still releases the lock.
                if (currentDevice == null)
                    throw new InvalidOperationException("No BLE device is connected.");

                var ch = await GetCharacteristicByUuidAsync(uuid);
                // A null value is sent as zero bytes instead of throwing.
                var data = Encoding.UTF8.GetBytes(value ?? string.Empty);

                // Attempt 1: Write WITH response.
                try
                {
                    DebugPrint(
                        $"OTA write WITH response -> " +
                        $"UUID={uuid}, Value='{value}'");

                    // Each attempt builds its own buffer from the same byte array, because
                    // DetachBuffer hands the buffer off to the write.
                    using var writer = new DataWriter();
                    writer.WriteBytes(data);

                    var status = await ch.WriteValueAsync(
                        writer.DetachBuffer(),
                        GattWriteOption.WriteWithResponse);

                    DebugPrint(
                        $"OTA write WITH response result -> " +
                        $"UUID={uuid}, Status={status}");

                    // A non-success status falls through to attempt 2, just as an exception does.
                    if (status == GattCommunicationStatus.Success)
                        return;
                }
                catch (Exception exResp)
                {
                    DebugPrint(
                        $"OTA write WITH response failed for {uuid}: " +
                        $"{exResp.Message}");
                }

                // Short delay between attempts.
                await Task.Delay(100);

                // Attempt 2: Write WITHOUT response.
                {
                    DebugPrint(
                        $"OTA write WITHOUT response -> " +
                        $"UUID={uuid}, Value='{value}'");

                    using var writer = new DataWriter();
                    writer.WriteBytes(data);

                    // Unlike attempt 1, exceptions here are not caught and pass straight to the
                    // caller.
                    var status = await ch.WriteValueAsync(
                        writer.DetachBuffer(),
                        GattWriteOption.WriteWithoutResponse);

                    DebugPrint(
                        $"OTA write WITHOUT response result -> " +
                        $"UUID={uuid}, Status={status}");

                    if (status == GattCommunicationStatus.Success)
                        return;

                    // For example, if attempt 1 returns Unreachable and attempt 2 returns
                    // ProtocolError, the message reports only "Final status=ProtocolError"; the
                    // first status appears only in the debug log.
                    throw new Exception(
                        $"OTA write failed for {uuid}. " +
                        $"Final status={status}");
                }
            }
            finally
            {
                _gattOperationLock.Release();
            }
        }
    }
}
