using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Dashboard.Shared.Services;
using System.Collections.ObjectModel;

namespace Dashboard.Shared.ViewModel
{
    /// <summary>
    /// A box found by the scan.
    /// </summary>
    public record DeviceItem(ulong Address, string Name);

    /// <summary>
    /// The main window: the boxes found by the scan, connecting to one, the status line, and the
    /// view models of the tabs.
    /// </summary>
    public partial class MainViewModel : ObservableObject
    {
        private readonly BluetoothService bluetoothService;

        /// <summary>
        /// The service raises its events on other threads; Devices and Status are changed on the
        /// context the view model was created on.
        /// </summary>
        private readonly SynchronizationContext uiContext;

        public ObservableCollection<DeviceItem> Devices { get; } = new();

        [ObservableProperty]
        private DeviceItem? _selectedDevice;

        [ObservableProperty]
        private string _status = string.Empty;

        public LiveDataUiBridgeService Live { get; }
        public WaterTankViewModel WaterTank { get; }
        public LinePlotViewModel LinePlot { get; }

        public MainViewModel(BluetoothService bluetoothService)
        {
            this.bluetoothService = bluetoothService;
            uiContext = SynchronizationContext.Current ?? new SynchronizationContext();

            Live = new LiveDataUiBridgeService(bluetoothService);
            WaterTank = new WaterTankViewModel(Live);
            LinePlot = new LinePlotViewModel(bluetoothService, Live);

            bluetoothService.StatusUpdated += status => uiContext.Post(_ => Status = status, null);
            bluetoothService.DeviceDiscovered += (address, name) => uiContext.Post(_ => AddDevice(address, name), null);
        }

        /// <summary>
        /// A box seen again (same address) is not added twice.
        /// </summary>
        private void AddDevice(ulong address, string name)
        {
            // The lock keeps the check and the add together where posts run on several threads
            // (no UI context).
            lock (Devices)
            {
                if (Devices.Any(device => device.Address == address))
                    return;

                Devices.Add(new DeviceItem(address, name));
            }
        }

        [RelayCommand]
        private Task ScanAsync() => RunAsync(() => bluetoothService.StartScanAsync());

        [RelayCommand]
        private Task ConnectAsync()
        {
            if (SelectedDevice == null)
            {
                Status = "Choose a box to connect to.";
                return Task.CompletedTask;
            }

            ulong address = SelectedDevice.Address;
            return RunAsync(() => bluetoothService.ConnectAsync(address));
        }

        [RelayCommand]
        private Task DisconnectAsync() => RunAsync(() => bluetoothService.DisconnectAsync(manual: true));

        /// <summary>
        /// A failed command shows its message in the status line.
        /// </summary>
        private async Task RunAsync(Func<Task> action)
        {
            try
            {
                await action();
            }
            catch (Exception ex)
            {
                Status = ex.Message;
            }
        }
    }
}
