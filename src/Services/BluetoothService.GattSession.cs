/*
 * Reads UTF-8 text from BLE characteristics and rebuilds or reopens a device's GATT state through
 * the Windows Bluetooth APIs. ReadUtf8Async waits out any connection cleanup, then runs under
 * _gattOperationLock so it is serialized with other code taking that lock. RebuildGattSessionAsync
 * holds _connectionLifecycleLock while it turns off notifications, disposes sessions and services,
 * rediscovers services and characteristics, detects firmware, resubscribes and resets watchdog
 * fields before raising DeviceConnected. ReopenPairedDeviceAsync obtains a fresh BluetoothLEDevice
 * from the old one's DeviceId, trying up to three times.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using Windows.Devices.Bluetooth;
using Windows.Devices.Bluetooth.GenericAttributeProfile;
using Windows.Storage.Streams;

namespace Dashboard.Shared.Services
{
    public partial class BluetoothService : IDisposable
    {
        public async Task<string> ReadUtf8Async(string uuid)
        {
            // Waiting before taking the lock keeps a queued read from holding _gattOperationLock
            // while a cleanup is underway.
            await WaitForCleanupBeforeGattOperationAsync("ReadUtf8Async(" + uuid + ")", 10000, 200);

            await _gattOperationLock.WaitAsync();
            try
            {
                // Cleanup may have started while this call was queued on the lock, so it waits
                // again while holding it.
                if (_isCleaningUpConnection)
                {
                    await WaitForCleanupBeforeGattOperationAsync("ReadUtf8Async(" + uuid + ") after GATT lock", 10000, 200);
                }

                if (currentDevice == null)
                {
                    throw new InvalidOperationException("No BLE device is connected.");
                }

                GattCharacteristic characteristic = await GetCharacteristicByUuidAsync(uuid);
                // Uncached makes Windows read the value from the device instead of returning a
                // previously cached value.
                GattReadResult readResult = await characteristic.ReadValueAsync(BluetoothCacheMode.Uncached);
                if (readResult.Status != GattCommunicationStatus.Success)
                {
                    throw new Exception($"Read failed for {uuid}. Status={readResult.Status}");
                }

                using (DataReader reader = DataReader.FromBuffer(readResult.Value))
                {
                    byte[] bytes = new byte[readResult.Value.Length];
                    reader.ReadBytes(bytes);
                    // Trim removes NUL, CR and LF from both ends, so bytes for "v1.2\0\0" yield
                    // "v1.2".
                    string value = Encoding.UTF8.GetString(bytes).Trim('\0', '\r', '\n');
                    DebugPrint($"ReadUtf8Async <- UUID={uuid}, Value='{value}'");
                    return value;
                }
            }
            finally
            {
                // Releasing in finally keeps a throw, such as no device or a failed read, from
                // leaving the lock held and blocking later operations.
                _gattOperationLock.Release();
            }
        }

        private async Task RebuildGattSessionAsync(BluetoothLEDevice device)
        {
            if (device == null)
            {
                return;
            }

            // The flag is checked before the lifecycle lock, so a call made during a rebuild
            // returns at once instead of queuing a second rebuild.
            if (_isRebuildingGatt)
            {
                DebugPrint("RebuildGattSessionAsync skipped because rebuild is already in progress.");
                return;
            }

            await _connectionLifecycleLock.WaitAsync();
            try
            {
                _isRebuildingGatt = true;
                DebugPrint("RebuildGattSessionAsync started for device: " + device.Name);

                // Iterating a copy lets the list be cleared afterwards; each failure is logged and
                // skipped so one characteristic cannot stop the teardown.
                foreach (GattCharacteristic characteristic in gattCharacteristics.ToList())
                {
                    try
                    {
                        characteristic.ValueChanged -= Characteristic_ValueChanged;
                        if (characteristic.CharacteristicProperties.HasFlag(GattCharacteristicProperties.Notify))
                        {
                            // Writing None to the client configuration descriptor turns
                            // notifications off on the device side before the objects are dropped.
                            await characteristic.WriteClientCharacteristicConfigurationDescriptorAsync(GattClientCharacteristicConfigurationDescriptorValue.None);
                        }
                    }
                    catch (Exception ex)
                    {
                        DebugPrint($"Error clearing notify during GATT rebuild for {characteristic.Uuid}: {ex.Message}");
                    }
                }
                gattCharacteristics.Clear();

                foreach (GattSession session in gattSessions.ToList())
                {
                    try
                    {
                        // MaintainConnection is turned off before Dispose so the session stops
                        // asking Windows to keep the link open.
                        session.MaintainConnection = false;
                        session.Dispose();
                    }
                    catch (Exception ex)
                    {
                        DebugPrint("Error disposing GATT session during rebuild: " + ex.Message);
                    }
                }
                gattSessions.Clear();

                foreach (GattDeviceService service in gattServices.ToList())
                {
                    try
                    {
                        service.Dispose();
                    }
                    catch (Exception ex)
                    {
                        DebugPrint($"Error disposing service during rebuild {service.Uuid}: {ex.Message}");
                    }
                }
                gattServices.Clear();

                // currentDevice must be set here because discovery below calls through it.
                currentDevice = device;
                pendingConnectedDevice = device;

                GattDeviceServicesResult servicesResult = await currentDevice.GetGattServicesAsync(BluetoothCacheMode.Cached);
                DebugPrint($"RebuildGattSessionAsync GetGattServicesAsync status: {servicesResult.Status}");
                if (servicesResult.Status != GattCommunicationStatus.Success)
                {
                    // The throw leaves all three lists empty; the finally block still clears the
                    // flag and releases the lock.
                    throw new Exception($"Failed to rebuild GATT services. Status: {servicesResult.Status}");
                }

                gattServices.AddRange(servicesResult.Services);

                foreach (GattDeviceService service in gattServices.ToList())
                {
                    // Each service is queried through GetCharacteristicsRobustAsync with 3 passed
                    // in, and every returned characteristic is appended to one flat list.
                    GattCharacteristicsResult characteristicsResult = await GetCharacteristicsRobustAsync(service, 3);
                    gattCharacteristics.AddRange(characteristicsResult.Characteristics);
                    DebugPrint($"Rebuild loaded {characteristicsResult.Characteristics.Count} characteristics from service {service.Uuid}.");
                }

                // Firmware detection runs only after all characteristics are loaded and before
                // subscribing, which uses the detected mode.
                await DetectFirmwareModeAsync();

                // Notifications are re-enabled before subscribing so packets arriving right after
                // subscription are not ignored.
                _ignoreIncomingNotifications = false;
                DebugPrint("Incoming BLE notifications enabled before rebuilt GATT subscription.");

                await SubscribeForDetectedFirmwareAsync();

                // Under watchdogLock, MinValue and awaitingFirstPacket mark that no packet has
                // arrived since connectedAtTime.
                lock (watchdogLock)
                {
                    lastPacketReceivedTime = DateTime.MinValue;
                    connectedAtTime = DateTime.Now;
                    awaitingFirstPacket = true;
                    pendingConnectedDevice = currentDevice;
                }

                // A 500 ms pause comes before the connected status and event are raised.
                await Task.Delay(500);

                DebugPrint("RebuildGattSessionAsync completed for device: " + device.Name);
                OnStatusUpdated("Connected to " + device.Name);
                DeviceConnected?.Invoke(device);
            }
            finally
            {
                // Clearing the flag in finally lets a later rebuild run even if this one threw.
                _isRebuildingGatt = false;
                _connectionLifecycleLock.Release();
            }
        }

        /// <summary>
        /// Returns a new device object for the same DeviceId, or throws when the id is blank or all
        /// three reopen attempts fail.
        /// </summary>
        private async Task<BluetoothLEDevice> ReopenPairedDeviceAsync(BluetoothLEDevice oldDevice)
        {
            if (oldDevice == null)
            {
                throw new ArgumentNullException(nameof(oldDevice));
            }

            string deviceId = oldDevice.DeviceId;
            string deviceName = oldDevice.Name;
            DebugPrint("Refreshing paired BLE device through DeviceId: " + deviceName);

            if (string.IsNullOrWhiteSpace(deviceId))
            {
                throw new Exception("Windows did not provide a DeviceId for " + deviceName + ".");
            }

            // A one-second pause comes before the first reopen attempt.
            await Task.Delay(1000);

            Exception lastError = null;
            // Delays total 1000 + 2 × 750 = 2500 ms in the worst case, plus FromIdAsync time; a
            // null result retries without recording an error.
            for (int attempt = 1; attempt <= 3; attempt++)
            {
                try
                {
                    DebugPrint($"Reopening paired BLE device from DeviceId, " + $"attempt {attempt}/3.");
                    DebugPrint($"Calling FromIdAsync at {DateTime.Now:HH:mm:ss.fff}");
                    BluetoothLEDevice device = await BluetoothLEDevice.FromIdAsync(deviceId);
                    DebugPrint($"FromIdAsync returned at {DateTime.Now:HH:mm:ss.fff}");

                    if (device != null)
                    {
                        DebugPrint($"Paired BLE device reopened successfully. " + $"Name={device.Name}, " + $"Address={device.BluetoothAddress}, " + $"ConnectionStatus={device.ConnectionStatus}");
                        return device;
                    }

                    DebugPrint($"FromIdAsync returned null on attempt {attempt}/3.");
                }
                catch (Exception ex)
                {
                    lastError = ex;
                    DebugPrint($"FromIdAsync failed on attempt {attempt}/3: {ex.Message}");
                }

                if (attempt < 3)
                {
                    await Task.Delay(750);
                }
            }

            // lastError holds the most recent thrown exception, or null if every attempt returned
            // null without throwing.
            throw new Exception("Windows paired " + deviceName + ", but the paired BLE device could not be reopened through its DeviceId.", lastError);
        }
    }
}
