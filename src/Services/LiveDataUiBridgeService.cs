using System.Collections.ObjectModel;
using System.Globalization;
using Dashboard.Shared.DataHandler;
using Dashboard.Shared.Models;
using Dashboard.Shared.ViewModel;
using Windows.Devices.Bluetooth;

namespace Dashboard.Shared.Services
{
    /// <summary>
    /// Carries the box's live temperature lines to the screens and, while logging is on, to the
    /// database. A line holds one value per sensor in sensor order, separated by ';', with an
    /// invariant decimal point and -999 for a sensor without a reading.
    /// </summary>
    public class LiveDataUiBridgeService
    {
        private const double NoReading = -999;

        private readonly BluetoothService bluetoothService;

        /// <summary>
        /// Collections are changed on the context the bridge was created on, so bound views are
        /// only touched from their own thread.
        /// </summary>
        private readonly SynchronizationContext uiContext;

        public ObservableCollection<OverviewSensorItem> Sensors { get; } = new();
        public ObservableCollection<ModbusTemperatureItem> ModbusTemperatures { get; } = new();

        /// <summary>
        /// The connected box's calibration foil id, or its device name when it has none.
        /// </summary>
        public string FoilId { get; private set; } = string.Empty;

        public event Action? SensorsUpdated;

        public LiveDataUiBridgeService(BluetoothService bluetoothService)
        {
            this.bluetoothService = bluetoothService;
            uiContext = SynchronizationContext.Current ?? new SynchronizationContext();

            bluetoothService.RawDataReceived += BluetoothService_RawDataReceived;
            bluetoothService.DeviceConnected += BluetoothService_DeviceConnected;
        }

        private async void BluetoothService_DeviceConnected(BluetoothLEDevice device)
        {
            string foilId = string.Empty;
            try
            {
                foilId = (await bluetoothService.ReadUtf8Async(BleUuids.CalibrationFoilId)).Trim();
            }
            catch (Exception ex)
            {
                Console.WriteLine($"[LiveData] Foil id read failed: {ex.Message}");
            }

            FoilId = string.IsNullOrWhiteSpace(foilId) ? device.Name : foilId;
            Console.WriteLine($"[LiveData] Foil id: {FoilId}");
        }

        private void BluetoothService_RawDataReceived(string line)
        {
            string[] parts = line.Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
            double[] values = parts
                .Select(part => double.TryParse(part, NumberStyles.Float, CultureInfo.InvariantCulture, out double value) ? value : double.NaN)
                .ToArray();

            // The lock runs the updates one at a time where posts run on several threads (no UI
            // context).
            uiContext.Post(_ => { lock (Sensors) ShowValues(parts, values); }, null);

            if (bluetoothService.IsLoggingEnabled)
            {
                _ = LogValuesAsync(FoilId, values);
            }
        }

        private void ShowValues(string[] parts, double[] values)
        {
            while (Sensors.Count > values.Length)
            {
                Sensors.RemoveAt(Sensors.Count - 1);
            }

            ModbusTemperatures.Clear();

            for (int i = 0; i < values.Length; i++)
            {
                if (i == Sensors.Count)
                {
                    Sensors.Add(new OverviewSensorItem { Name = SensorName(i) });
                }

                Sensors[i].Temperature = values[i] == NoReading ? double.NaN : values[i];

                ModbusTemperatures.Add(new ModbusTemperatureItem
                {
                    SensorNumber = i + 1,
                    Temperature = values[i],
                    RawRegisters = parts[i]
                });
            }

            SensorsUpdated?.Invoke();
        }

        /// <summary>
        /// Stores every value as received, -999 included, and first adds any sensor that the
        /// Sensor table does not hold yet.
        /// </summary>
        private static async Task LogValuesAsync(string foilId, double[] values)
        {
            DateTime now = DateTime.Now;
            List<SensorBase> knownSensors = await SqliteDataHandler.GetSensors();

            for (int i = 0; i < values.Length; i++)
            {
                if (double.IsNaN(values[i]))
                    continue;

                string sensorName = SensorName(i);
                if (!knownSensors.Any(sensor => sensor.Name == sensorName))
                {
                    await SqliteDataHandler.InsertSensor(new SensorBase { Name = sensorName, SensorNumber = i + 1 });
                }

                await SqliteDataHandler.InsertTemperatureData(new GraphDataModel
                {
                    FoilID = foilId,
                    SensorName = sensorName,
                    Temperature = values[i],
                    DateTimeInsert = now
                });
            }
        }

        private static string SensorName(int index) => $"Sensor {index + 1}";
    }
}
