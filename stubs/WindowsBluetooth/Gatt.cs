// Stand-in for the Windows GATT client API (Windows.Devices.Bluetooth.GenericAttributeProfile) for the
// net10.0 flavour; the real program uses the Windows SDK. Only the members the project calls; reads,
// writes and notifications go to the SimulatedBox behind the device.
#nullable disable
using System.Runtime.InteropServices.WindowsRuntime;
using System.Text;
using Dashboard.Stubs;
using Windows.Foundation;
using Windows.Storage.Streams;

namespace Windows.Devices.Bluetooth.GenericAttributeProfile;

public enum GattCommunicationStatus { Success, Unreachable, ProtocolError, AccessDenied }

[Flags]
public enum GattCharacteristicProperties : uint
{
    None = 0,
    Read = 2,
    WriteWithoutResponse = 4,
    Write = 8,
    Notify = 16
}

public enum GattClientCharacteristicConfigurationDescriptorValue { None, Notify }

public enum GattWriteOption { WriteWithResponse, WriteWithoutResponse }

public sealed class GattDeviceServicesResult
{
    internal GattDeviceServicesResult(GattCommunicationStatus status, IReadOnlyList<GattDeviceService> services) =>
        (Status, Services) = (status, services);

    public GattCommunicationStatus Status { get; }

    public IReadOnlyList<GattDeviceService> Services { get; }
}

public sealed class GattCharacteristicsResult
{
    internal GattCharacteristicsResult(GattCommunicationStatus status, IReadOnlyList<GattCharacteristic> characteristics) =>
        (Status, Characteristics) = (status, characteristics);

    public GattCommunicationStatus Status { get; }

    public IReadOnlyList<GattCharacteristic> Characteristics { get; }
}

public sealed class GattReadResult
{
    internal GattReadResult(GattCommunicationStatus status, IBuffer value) => (Status, Value) = (status, value);

    public GattCommunicationStatus Status { get; }

    public IBuffer Value { get; }
}

public sealed class GattValueChangedEventArgs
{
    internal GattValueChangedEventArgs(IBuffer characteristicValue) => CharacteristicValue = characteristicValue;

    public IBuffer CharacteristicValue { get; }
}

/// <summary>The project keeps a list of sessions but never opens one, so none is made here.</summary>
public sealed class GattSession : IDisposable
{
    private GattSession() { }

    public BluetoothDeviceId DeviceId { get; }

    public bool MaintainConnection { get; set; }

    public void Dispose() { }
}

public sealed class GattDeviceService : IDisposable
{
    private readonly BluetoothLEDevice device;
    private readonly List<GattCharacteristic> characteristics;

    /// <summary>Builds the service with its characteristics on a link; call under SimulatedBox.Sync.</summary>
    internal GattDeviceService(BluetoothLEDevice device, Guid uuid, IEnumerable<string> characteristicKeys)
    {
        this.device = device;
        Uuid = uuid;
        characteristics = characteristicKeys.Select(key => new GattCharacteristic(this, device, key)).ToList();
        device.Characteristics.AddRange(characteristics);
    }

    internal bool IsDisposed { get; private set; }

    public Guid Uuid { get; }

    /// <summary>
    /// cacheMode is ignored here; in Windows, Cached may answer from the system cache, while this
    /// stub always asks the simulated box.
    /// </summary>
    public IAsyncOperation<GattCharacteristicsResult> GetCharacteristicsAsync(BluetoothCacheMode cacheMode) =>
        Op.Run(() =>
        {
            lock (SimulatedBox.Sync)
            {
                ObjectDisposedException.ThrowIf(IsDisposed, this);
                return device.IsUp
                    ? new GattCharacteristicsResult(GattCommunicationStatus.Success, characteristics)
                    : new GattCharacteristicsResult(GattCommunicationStatus.Unreachable, []);
            }
        });

    public void Dispose()
    {
        lock (SimulatedBox.Sync)
        {
            IsDisposed = true;
            device.Characteristics.RemoveAll(characteristic => characteristics.Contains(characteristic));
        }
    }
}

public sealed class GattCharacteristic
{
    private readonly GattDeviceService service;
    private readonly BluetoothLEDevice device;

    internal GattCharacteristic(GattDeviceService service, BluetoothLEDevice device, string key)
    {
        this.service = service;
        this.device = device;
        Key = key;
        Uuid = Guid.Parse(key);
        CharacteristicProperties = device.Box.PropertiesOf(key);
    }

    internal string Key { get; }

    public Guid Uuid { get; }

    public GattCharacteristicProperties CharacteristicProperties { get; }

    public event TypedEventHandler<GattCharacteristic, GattValueChangedEventArgs> ValueChanged;

    /// <summary>
    /// cacheMode is ignored: every read goes to the box under the lock, whereas in Windows a Cached
    /// read may return the system's cached value without reaching the device.
    /// </summary>
    public IAsyncOperation<GattReadResult> ReadValueAsync(BluetoothCacheMode cacheMode) =>
        Op.Run(() =>
        {
            lock (SimulatedBox.Sync)
            {
                GattCommunicationStatus status = LinkStatus();
                string text = null;
                if (status == GattCommunicationStatus.Success)
                    status = device.Box.ClientRead(Key, out text);

                return new GattReadResult(status, text == null ? null : new ByteBuffer(Encoding.UTF8.GetBytes(text)));
            }
        });

    /// <summary>
    /// writeOption is ignored: even WriteWithoutResponse waits for the box's status here, so writes
    /// can fail with AccessDenied or Unreachable. In Windows, such a write gets no acknowledgement
    /// from the device.
    /// </summary>
    public IAsyncOperation<GattCommunicationStatus> WriteValueAsync(IBuffer value, GattWriteOption writeOption)
    {
        byte[] bytes = value.ToArray();
        return Op.Run(() =>
        {
            lock (SimulatedBox.Sync)
            {
                GattCommunicationStatus status = LinkStatus();
                return status == GattCommunicationStatus.Success
                    ? device.Box.ClientWrite(Key, Encoding.UTF8.GetString(bytes))
                    : status;
            }
        });
    }

    public IAsyncOperation<GattCommunicationStatus> WriteClientCharacteristicConfigurationDescriptorAsync(
        GattClientCharacteristicConfigurationDescriptorValue clientCharacteristicConfigurationDescriptor) =>
        Op.Run(() =>
        {
            lock (SimulatedBox.Sync)
            {
                GattCommunicationStatus status = LinkStatus();
                if (status != GattCommunicationStatus.Success)
                    return status;

                if (clientCharacteristicConfigurationDescriptor != GattClientCharacteristicConfigurationDescriptorValue.None &&
                    !CharacteristicProperties.HasFlag(GattCharacteristicProperties.Notify))
                    return GattCommunicationStatus.ProtocolError;

                status = device.Box.ClientMayUse(Key);
                if (status == GattCommunicationStatus.Success)
                    device.Cccd[Key] = clientCharacteristicConfigurationDescriptor;

                return status;
            }
        });

    /// <summary>Raised from the box's event queue, on a thread-pool thread.</summary>
    internal void RaiseValueChanged(byte[] value) =>
        ValueChanged?.Invoke(this, new GattValueChangedEventArgs(new ByteBuffer(value)));

    private GattCommunicationStatus LinkStatus()
    {
        ObjectDisposedException.ThrowIf(service.IsDisposed, service);
        return device.IsUp ? GattCommunicationStatus.Success : GattCommunicationStatus.Unreachable;
    }
}
