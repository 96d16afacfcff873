/*
 * Tears down the current BLE link, and supports connecting with pairing and retried characteristic
 * discovery. DisconnectAsync holds _connectionLifecycleLock for its whole run and flags the
 * service as cleaning up. It then releases objects in this order: watcher, notification
 * subscriptions, sessions, services and finally the device. A manual call also wipes the
 * remembered device and reconnect state; a non-manual call leaves them as they were.
 * PairDeviceAsync and GetCharacteristicsRobustAsync report through DebugPrint and OnStatusUpdated,
 * and the discovery helper reads currentDevice to decide whether a failure ends its retries.
 */
using Windows.Devices.Bluetooth;
using Windows.Devices.Bluetooth.Advertisement;
using Windows.Devices.Bluetooth.GenericAttributeProfile;
using Windows.Devices.Enumeration;
using Windows.Security.Cryptography;
using Windows.Storage.Streams;
using static Dashboard.Shared.Services.LiveDataUiBridgeService;

namespace Dashboard.Shared.Services;
/// <summary>
/// Manages Bluetooth Low Energy (BLE) connections and data communication with Dashboard devices.
/// Handles device discovery, connection establishment, data streaming, and settings management.
/// </summary>
public partial class BluetoothService : IDisposable
{
    #region Dispose and Disconnect Wrapper Methods
    /// <summary>
    /// Cleans up the link and, when manual is true, also forgets the device and turns off
    /// reconnecting. Failures during teardown are reported as a status message rather than thrown.
    /// The lifecycle lock and the cleanup flag are still released in the outer finally.
    /// </summary>
    public async Task DisconnectAsync(bool manual = false)
    {
        // Taken before the try, so the outer finally only releases a lock this call actually
        // holds; a second DisconnectAsync waits here until the first one finishes.
        await _connectionLifecycleLock.WaitAsync();

        ulong? connectedAddressSnapshot = null;

        try
        {
            // Captured before the manual branch clears lastConnectedAddress, so the release
            // request below still has an address even when currentDevice is already null.
            connectedAddressSnapshot = currentDevice?.BluetoothAddress ?? lastConnectedAddress;
            _isCleaningUpConnection = true;
            // Both flags are raised before any object is touched; this method does not lower
            // _ignoreIncomingNotifications again.
            _ignoreIncomingNotifications = true;
            // On the non-manual path this stores false, and the reconnect fields and
            // last-connected identity keep their values.
            isManualDisconnect = manual;
            pendingConnectedDevice = null;
            IsAuthenticated = false;
            ExpectBleDataStream = true;

            if (manual)
            {
                _otaRebootExpected = false;

                // Manuel bağlantı kapatma durumunda PC bir daha otomatik bağlanmayı denememeli.
                shouldReconnect = false;
                isManualDisconnect = true;
                isReconnecting = false;

                // Clearing the remembered identity leaves nothing for a later reconnect attempt to
                // target.
                lastConnectedAddress = null;
                lastConnectedDeviceId = string.Empty;
                lastConnectedDeviceName = string.Empty;

                StartNewReconnectGeneration();


                // The event fires only when an address is known, either from the live device or
                // from the last connection.
                if (connectedAddressSnapshot.HasValue)
                {
                    DebugPrint(
                        $"Requesting other workspaces to release BLE references " +
                        $"for address {connectedAddressSnapshot.Value}.");

                    ReleaseExternalDeviceReferencesRequested?.Invoke(
                        this,
                        connectedAddressSnapshot.Value);

                    // A short pause after the event, before this service disposes its own objects.
                    await Task.Delay(200);
                }

                // The three watchdog fields are reset together under watchdogLock; MinValue marks
                // that no time is recorded.
                lock (watchdogLock)
                {
                    lastPacketReceivedTime = DateTime.MinValue;
                    connectedAtTime = DateTime.MinValue;
                    awaitingFirstPacket = false;
                }

                DebugPrint(
                    "Manual disconnect requested. Auto-reconnect disabled.");
            }
            else
            {
                DebugPrint(
                    "Non-manual disconnect/cleanup requested.");
            }

            DebugPrint("DisconnectAsync started.");

            try
            {
                // If this or any later step throws outside the per-item handlers, the rest of the
                // teardown is skipped and the catch below reports the error as a status.
                await StopWatcherAsync();

                DebugPrint(
                    $"Unsubscribing from {gattCharacteristics.Count} characteristics.");

                // Iterates a copy, so the await inside the loop is not broken by the list
                // changing. Each characteristic has its own try, so one failed descriptor write
                // does not stop the others. These writes run before sessions and the device are
                // closed, while the link is still open.
                foreach (GattCharacteristic characteristic in
                    gattCharacteristics.ToList())
                {
                    try
                    {
                        DebugPrint(
                            $"Unsubscribing characteristic: {characteristic.Uuid}");

                        // 1. Notify aboneliğini kes
                        characteristic.ValueChanged -= Characteristic_ValueChanged;

                        // 2. CCCD'yi sıfırla; cihaz bir daha yayın yapmasın
                        if (characteristic.CharacteristicProperties
                            .HasFlag(GattCharacteristicProperties.Notify))
                        {
                            var resetNotif = await characteristic
                                .WriteClientCharacteristicConfigurationDescriptorAsync(
                                    GattClientCharacteristicConfigurationDescriptorValue.None);

                            DebugPrint(
                                $"Notify disable result for {characteristic.Uuid}: {resetNotif}");
                        }
                    }
                    catch (Exception ex)
                    {
                        DebugPrint(
                            $"Error unsubscribing characteristic {characteristic.Uuid}: {ex.Message}");
                    }
                }

                // Cleared whatever the per-item results were, so a failed unsubscribe is dropped
                // from tracking rather than retried.
                gattCharacteristics.Clear();
                DebugPrint("Characteristic list cleared.");

                DebugPrint($"Closing {gattSessions.Count} GATT sessions.");

                // Turning off MaintainConnection before Dispose stops the session from asking the
                // system to keep the link up.
                foreach (GattSession session in gattSessions.ToList())
                {
                    try
                    {
                        // Bağlantıyı koru bayrağını kapat
                        session.MaintainConnection = false;
                        // DeviceId is read before Dispose, so the log line does not touch a
                        // disposed session.
                        var deviceId = session.DeviceId;
                        session.Dispose();

                        DebugPrint(
                            $"GattSession closed for DeviceId: {deviceId}");
                    }
                    catch (Exception ex)
                    {
                        DebugPrint($"Error closing GattSession: {ex.Message}");
                    }
                }

                gattSessions.Clear();
                DebugPrint("GattSession list cleared.");

                DebugPrint($"Disposing {gattServices.Count} services.");

                // Same copy-then-clear pattern as the characteristic loop; a service whose Dispose
                // throws is logged and still removed from the list.
                foreach (GattDeviceService service in gattServices.ToList())
                {
                    try
                    {
                        DebugPrint($"Disposing service: {service.Uuid}");
                        service.Dispose();
                    }
                    catch (Exception ex)
                    {
                        DebugPrint(
                            $"Error disposing service {service.Uuid}: {ex.Message}");
                    }
                }

                gattServices.Clear();
                DebugPrint("Service list cleared.");

                // The device is disposed last, after everything obtained from it has been
                // released.
                if (currentDevice != null)
                {
                    string deviceName = currentDevice.Name;

                    DebugPrint($"Disposing current device: {deviceName}");

                    // Detaching the status handler before Dispose keeps late status changes from
                    // this device out of Device_ConnectionStatusChanged.
                    currentDevice.ConnectionStatusChanged
                        -= Device_ConnectionStatusChanged;

                    currentDevice.Dispose();
                    currentDevice = null;

                    // BLE cihaz dispose edildikten sonra kalan GATT nesnelerini temizlemek için
                    // geri dönüştürücüyü zorla çalıştır.
                    System.GC.Collect();
                    System.GC.WaitForPendingFinalizers();
                    System.GC.Collect();
                    DebugPrint("Forced GC after BLE device dispose.");
                    // Windows BLE stack'in cihazı serbest bırakmasına zaman ver.
                    await Task.Delay(3000);

                    // Firmware mode, version text and logging time are cleared so values from the
                    // old box do not carry over; the else branch does the same when no device was
                    // held.
                    SetFirmwareMode(BoxFirmwareMode.Unknown);
                    CurrentFirmwareVersion = string.Empty;
                    _currentBoxLoggingTimeSeconds = 0;

                    // Only a manual disconnect posts a user-visible status; automatic cleanup
                    // writes only to the debug log.
                    if (manual)
                    {
                        OnStatusUpdated($"{deviceName} disconnected");
                    }

                    DebugPrint($"{deviceName} disconnected successfully.");
                }
                else
                {
                    DebugPrint("DisconnectAsync found no current device.");

                    // Yine de firmware versiyon metnini sıfırlayalım ki eski metin kalmasın
                    SetFirmwareMode(BoxFirmwareMode.Unknown);
                    CurrentFirmwareVersion = string.Empty;
                    _currentBoxLoggingTimeSeconds = 0;
                }

                // Raised only when the teardown above ran without throwing; if an error reached
                // the catch, the event is not raised.
                if (manual)
                {
                    DebugPrint("Raising ManualDisconnectCompleted event.");
                    ManualDisconnectCompleted?.Invoke();
                }
            }
            catch (Exception ex)
            {
                // The error is reported and swallowed here, so the method returns normally even
                // when cleanup stopped partway.
                DebugPrint($"Error during disconnect: {ex.Message}");
                OnStatusUpdated($"Disconnect failed: {ex.Message}");
            }
            finally
            {
                DebugPrint("DisconnectAsync finished.");
            }
        }
        finally
        {
            // Runs even after a failed teardown, so the cleanup flag is always lowered; the counts
            // logged next show whether anything was left behind.
            _isCleaningUpConnection = false;

            DebugPrint(
                $"After cleanup: " +
                $"characteristics={gattCharacteristics.Count}, " +
                $"services={gattServices.Count}, " +
                $"sessions={gattSessions.Count}, " +
                $"currentDevice={(currentDevice == null ? "null" : "not null")}");

            // Released last, after the summary log, which lets the next waiting lifecycle
            // operation start.
            _connectionLifecycleLock.Release();
        }
    }
    /// <summary>
    /// Returns true when the device is already paired, or when custom pairing ends as Paired or
    /// AlreadyPaired. Any other status, missing DeviceInformation or a thrown exception gives
    /// false. Only a null device escapes as an exception, because that check sits outside the try.
    /// </summary>
    private async Task<bool> PairDeviceAsync(BluetoothLEDevice device)
    {
        if (device == null) throw new ArgumentNullException(nameof(device));

        try
        {
            // Cihazın sisteme kayıtlı bilgisini (DeviceInformation) alıyoruz
            var deviceInfo = device.DeviceInformation;

            if (deviceInfo == null)
            {
                DebugPrint($"Could not get DeviceInformation for {device.Name}.");
                OnStatusUpdated($"Could not access pairing information for {device.Name}.");
                return false;
            }

            // Zaten eşleşmişse tekrar eşleşmeye gerek yok
            if (deviceInfo.Pairing.IsPaired)
            {
                // An already paired device returns at once, without attaching the PairingRequested
                // handler.
                DebugPrint($"Device is already paired: {device.Name}");
                return true;
            }

            DebugPrint($"Device is not paired. Starting custom pairing: {device.Name}");
            OnStatusUpdated($"Pairing with {device.Name}...");

            // Custom pairing objesini alıyoruz (Windows'un standart ekranını devre dışı bırakacağız)
            var customPairing = deviceInfo.Pairing.Custom;

            // Eşleşme ister istemez (Ekrana kod basılmasını vs. onaylamak için) event handler'ımızı ekliyoruz
            customPairing.PairingRequested += CustomPairing_PairingRequested;

            try
            {
                // Gerekli eşleşme metodları.
                var pairingKinds =
                    DevicePairingKinds.ProvidePin |
                    DevicePairingKinds.ConfirmOnly;

                DebugPrint(
                    $"Pairing capability: CanPair={deviceInfo.Pairing.CanPair}, " +
                    $"IsPaired={deviceInfo.Pairing.IsPaired}");

                // Pairing is offered only as ProvidePin or ConfirmOnly; while this await is
                // pending, the request is answered by CustomPairing_PairingRequested.
                var result = await customPairing.PairAsync(pairingKinds);

                DebugPrint($"Custom pairing result for {device.Name}: {result.Status}");

                // AlreadyPaired is treated the same as the early IsPaired return, so both outcomes
                // count as success.
                if (result.Status == DevicePairingResultStatus.Paired || result.Status == DevicePairingResultStatus.AlreadyPaired)
                {
                    OnStatusUpdated($"{device.Name} paired successfully.");
                    return true;
                }
                else
                {
                    OnStatusUpdated($"Pairing with {device.Name} failed: {result.Status}");
                    return false;
                }
            }
            finally
            {
                // İşlem bitince event'i kaldırıyoruz (Memory leak önlemi)
                customPairing.PairingRequested -= CustomPairing_PairingRequested;
            }
        }
        catch (Exception ex)
        {
            // The full exception goes to the debug log while the status shows only its message; by
            // now the finally above has already removed the handler.
            DebugPrint($"Pairing failed for {device.Name}: {ex}");
            OnStatusUpdated($"Pairing with {device.Name} failed: {ex.Message}");
            return false;
        }
    }
    /// <summary>
    /// Reads a service's characteristics with up to maxAttempts tries and 250 ms between them. It
    /// throws when every try fails or the device is found disconnected. With maxAttempts 3 the
    /// worst case is: cached read, wait, uncached read, wait, uncached read, then the final throw
    /// carrying the last error. With maxAttempts 0 or less the loop never runs and the throw has no
    /// inner exception.
    /// </summary>
    private async Task<GattCharacteristicsResult>
    GetCharacteristicsRobustAsync(
        GattDeviceService service,
        int maxAttempts)
    {
        Exception? lastError = null;

        for (int attempt = 1; attempt <= maxAttempts; attempt++)
        {
            try
            {
                // Only the first attempt accepts cached results; later attempts ask the device
                // again, so a stale cache does not repeat the same failure.
                var cacheMode = attempt == 1
                    ? BluetoothCacheMode.Cached
                    : BluetoothCacheMode.Uncached;

                DebugPrint(
                    $"Reading characteristics for service {service.Uuid}, " +
                    $"attempt {attempt}/{maxAttempts}, CacheMode={cacheMode}.");

                // BluetoothCacheMode parametresi ile GATT database önbellek kontrolü
                var result = await service.GetCharacteristicsAsync(cacheMode);

                DebugPrint(
                    $"GetCharacteristicsAsync status for service {service.Uuid}: {result.Status}");

                if (result.Status == GattCommunicationStatus.Success)
                {
                    return result;
                }

                // This exception is thrown inside the try, so the general catch below picks it up.
                // It ends the retries only when the device is null or disconnected; otherwise the
                // next attempt runs.
                if (result.Status == GattCommunicationStatus.Unreachable)
                {
                    throw new Exception($"GATT service {service.Uuid} is unreachable.");
                }

                // Other non-success statuses, such as ProtocolError or AccessDenied, are recorded
                // and retried without throwing.
                lastError = new Exception(
                    $"Characteristic discovery returned {result.Status} " +
                    $"for service {service.Uuid}.");
            }
            catch (System.Runtime.InteropServices.COMException comEx)
            {
                lastError = comEx;
                DebugPrint(
                    $"Windows GATT discovery COM exception for service {service.Uuid}, " +
                    $"attempt {attempt}/{maxAttempts}, HRESULT=0x{comEx.HResult:X8}: {comEx.Message}");

                // A COM failure is retried while the device still reports a connection; once the
                // device is gone, the error is wrapped and thrown at once, ending the loop.
                if (currentDevice == null ||
                    currentDevice.ConnectionStatus ==
                    BluetoothConnectionStatus.Disconnected)
                {
                    throw new Exception(
                        $"Device disconnected during GATT discovery for service {service.Uuid}.",
                        comEx);
                }
            }
            catch (Exception ex)
            {
                lastError = ex;

                DebugPrint(
                    $"Characteristic discovery failed for service {service.Uuid}, " +
                    $"attempt {attempt}/{maxAttempts}: {ex.Message}");

                // The bare throw keeps the original exception and stack trace when discovery
                // cannot continue.
                if (currentDevice == null ||
                    currentDevice.ConnectionStatus ==
                    BluetoothConnectionStatus.Disconnected)
                {
                    throw;
                }
            }

            // No wait follows the last attempt, so failure is reported as soon as it is known.
            if (attempt < maxAttempts)
            {
                await Task.Delay(250);
            }
        }

        // lastError holds whichever failure came last, status-based or thrown, and is kept as the
        // inner exception.
        throw new Exception(
            $"Could not load GATT characteristics for service {service.Uuid}.",
            lastError);
    }
    #endregion Dispose and Disconnect Wrapper Methods
}
