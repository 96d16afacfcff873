// Stand-in for the Windows Bluetooth LE API (Windows.Devices.Bluetooth) for the net10.0 flavour;
// the real program uses the Windows SDK. Only the members the project calls. A device object is
// one link to a SimulatedBox (SimulatedBox.cs); it is Connected when opened.
#nullable disable
using Dashboard.Stubs;
using Windows.Devices.Bluetooth.GenericAttributeProfile;
using Windows.Devices.Enumeration;
using Windows.Foundation;

namespace Windows.Devices.Bluetooth;

public enum BluetoothCacheMode { Cached, Uncached }

public enum BluetoothConnectionStatus { Disconnected, Connected }

public sealed class BluetoothDeviceId
{
    private BluetoothDeviceId(string id) => Id = id;

    public string Id { get; }
}

public sealed class BluetoothLEDevice : IDisposable
{
    private BluetoothConnectionStatus status = BluetoothConnectionStatus.Connected;
    private bool disposed;

    internal BluetoothLEDevice(SimulatedBox box) => Box = box;

    internal SimulatedBox Box { get; }

    /// <summary>This link's client characteristic configuration, per characteristic.</summary>
    internal Dictionary<string, GattClientCharacteristicConfigurationDescriptorValue> Cccd { get; } = new();

    /// <summary>The characteristic objects handed out on this link whose service is not disposed.</summary>
    internal List<GattCharacteristic> Characteristics { get; } = new();

    /// <summary>Whether GATT can be used; call under SimulatedBox.Sync.</summary>
    internal bool IsUp => !disposed && status == BluetoothConnectionStatus.Connected;

    /// <summary>Null when no box with that address advertises.</summary>
    public static IAsyncOperation<BluetoothLEDevice> FromBluetoothAddressAsync(ulong bluetoothAddress) =>
        Op.Run(() => SimulatedBox.Find(box => box.Address == bluetoothAddress)?.Open());

    /// <summary>Null when no box with that id advertises.</summary>
    public static IAsyncOperation<BluetoothLEDevice> FromIdAsync(string deviceId) =>
        Op.Run(() => SimulatedBox.Find(box => box.DeviceId == deviceId)?.Open());

    public ulong BluetoothAddress => Box.Address;

    public string Name => Box.Name;

    public string DeviceId => Box.DeviceId;

    public DeviceInformation DeviceInformation => new(Box);

    public BluetoothConnectionStatus ConnectionStatus
    {
        get { lock (SimulatedBox.Sync) return status; }
    }

    public event TypedEventHandler<BluetoothLEDevice, object> ConnectionStatusChanged;

    public IAsyncOperation<GattDeviceServicesResult> GetGattServicesAsync(BluetoothCacheMode cacheMode) =>
        Op.Run(() =>
        {
            lock (SimulatedBox.Sync)
            {
                ObjectDisposedException.ThrowIf(disposed, this);
                if (!IsUp)
                    return new GattDeviceServicesResult(GattCommunicationStatus.Unreachable, []);

                return new GattDeviceServicesResult(GattCommunicationStatus.Success, Box.ServiceTable()
                    .Select(service => new GattDeviceService(this, service.Key, service.Value))
                    .ToList());
            }
        });

    /// <summary>The box dropped the link; call under SimulatedBox.Sync. The event follows on the box's queue.</summary>
    internal void Drop()
    {
        status = BluetoothConnectionStatus.Disconnected;
        Cccd.Clear();
        Box.Post(() => ConnectionStatusChanged?.Invoke(this, null));
    }

    public void Dispose()
    {
        lock (SimulatedBox.Sync)
        {
            if (disposed)
                return;

            disposed = true;
            status = BluetoothConnectionStatus.Disconnected;
            Box.Close(this);
        }
    }
}
