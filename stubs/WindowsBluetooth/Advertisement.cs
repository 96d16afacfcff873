// Stand-in for the Windows Bluetooth LE advertisement watcher (Windows.Devices.Bluetooth.Advertisement)
// for the net10.0 flavour; the real program uses the Windows SDK. Only the members the project calls.
// A started watcher reports every advertising SimulatedBox twice a second, on a thread-pool thread.
#nullable disable
using Windows.Foundation;

namespace Windows.Devices.Bluetooth.Advertisement;

public enum BluetoothLEScanningMode { Passive, Active }

public sealed class BluetoothLEAdvertisement
{
    internal BluetoothLEAdvertisement(string localName) => LocalName = localName;

    public string LocalName { get; }
}

public sealed class BluetoothLEAdvertisementReceivedEventArgs
{
    internal BluetoothLEAdvertisementReceivedEventArgs(SimulatedBox box)
    {
        BluetoothAddress = box.Address;
        Advertisement = new BluetoothLEAdvertisement(box.Name);
    }

    public ulong BluetoothAddress { get; }

    public BluetoothLEAdvertisement Advertisement { get; }
}

public sealed class BluetoothLEAdvertisementWatcher
{
    private readonly object sync = new();
    private CancellationTokenSource scanning;

    /// <summary>
    /// ScanningMode is only stored in this stub and has no effect, whereas the Windows watcher in
    /// Active mode also sends scan requests and reports the scan responses.
    /// </summary>
    public BluetoothLEScanningMode ScanningMode { get; set; }

    public event TypedEventHandler<BluetoothLEAdvertisementWatcher, BluetoothLEAdvertisementReceivedEventArgs> Received;

    public void Start()
    {
        lock (sync)
        {
            if (scanning != null)
                return;

            scanning = new CancellationTokenSource();
            _ = Task.Run(() => ScanAsync(scanning.Token));
        }
    }

    public void Stop()
    {
        lock (sync)
        {
            scanning?.Cancel();
            scanning = null;
        }
    }

    private async Task ScanAsync(CancellationToken token)
    {
        while (!token.IsCancellationRequested)
        {
            foreach (SimulatedBox box in SimulatedBox.Advertising())
            {
                if (token.IsCancellationRequested)
                    return;

                try
                {
                    Received?.Invoke(this, new BluetoothLEAdvertisementReceivedEventArgs(box));
                }
                catch (Exception ex)
                {
                    Console.WriteLine($"[BluetoothLEAdvertisementWatcher] Received handler failed: {ex.Message}");
                }
            }

            await Task.Delay(500, token).ContinueWith(_ => { }, TaskScheduler.Default);
        }
    }
}
