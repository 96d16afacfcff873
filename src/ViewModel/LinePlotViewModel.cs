using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Dashboard.Shared.DataHandler;
using Dashboard.Shared.Services;
using LiveChartsCore;
using LiveChartsCore.Defaults;
using LiveChartsCore.Kernel.Sketches;
using LiveChartsCore.SkiaSharpView;
using System.Collections.ObjectModel;

namespace Dashboard.Shared.ViewModel
{
    /// <summary>
    /// A time span the plot can show; Span null shows everything logged.
    /// </summary>
    public record TimeSpanOption(string Label, TimeSpan? Span);

    /// <summary>
    /// The logged temperatures of one sensor of the connected foil over a chosen time span, and
    /// logging on or off.
    /// </summary>
    public partial class LinePlotViewModel : ObservableObject
    {
        private const double NoReading = -999;

        private readonly BluetoothService bluetoothService;
        private readonly LiveDataUiBridgeService live;

        public ObservableCollection<string> SensorNames { get; } = new();

        [ObservableProperty]
        private string? _selectedSensor;

        public IReadOnlyList<TimeSpanOption> TimeSpans { get; } =
        [
            new("Last hour", TimeSpan.FromHours(1)),
            new("Last day", TimeSpan.FromDays(1)),
            new("Last week", TimeSpan.FromDays(7)),
            new("All", null)
        ];

        [ObservableProperty]
        private TimeSpanOption? _selectedTimeSpan;

        [ObservableProperty]
        private ISeries[] _series = [];

        public ICartesianAxis[] XAxes { get; } =
        [
            new DateTimeAxis(TimeSpan.FromSeconds(1), date => date.ToString("dd.MM. HH:mm"))
        ];

        public LinePlotViewModel(BluetoothService bluetoothService, LiveDataUiBridgeService live)
        {
            this.bluetoothService = bluetoothService;
            this.live = live;
            SelectedTimeSpan = TimeSpans[0];
            _ = RefreshAsync();
        }

        /// <summary>
        /// The service's logging switch: while on, the live values are stored in the database.
        /// </summary>
        public bool IsLoggingEnabled
        {
            get => bluetoothService.IsLoggingEnabled;
            set
            {
                if (bluetoothService.IsLoggingEnabled == value)
                    return;

                bluetoothService.IsLoggingEnabled = value;
                OnPropertyChanged();
            }
        }

        partial void OnSelectedSensorChanged(string? value) => _ = LoadDataAsync();

        partial void OnSelectedTimeSpanChanged(TimeSpanOption? value) => _ = LoadDataAsync();

        /// <summary>
        /// Adds the sensors logged since the last refresh (the first one becomes selected when none
        /// is) and reloads the plot.
        /// </summary>
        [RelayCommand]
        public async Task RefreshAsync()
        {
            foreach (var sensor in await SqliteDataHandler.GetSensors())
            {
                if (!SensorNames.Contains(sensor.Name))
                    SensorNames.Add(sensor.Name);
            }

            if (SelectedSensor == null && SensorNames.Count > 0)
                SelectedSensor = SensorNames[0];   // loads the plot through OnSelectedSensorChanged
            else
                await LoadDataAsync();
        }

        /// <summary>
        /// Plots the selected sensor's readings of the connected foil over the selected span;
        /// readings stored as -999 (no reading) are left out.
        /// </summary>
        public async Task LoadDataAsync()
        {
            string? sensor = SelectedSensor;
            if (sensor == null)
            {
                Series = [];
                return;
            }

            DateTimePoint[] points;
            try
            {
                var data = await SqliteDataHandler.GetTemperatureData(live.FoilId, sensor, SelectedTimeSpan?.Span);
                points = data
                    .Where(row => row.Temperature != NoReading && double.IsFinite(row.Temperature))
                    .Select(row => new DateTimePoint(row.DateTimeInsert, row.Temperature))
                    .ToArray();
            }
            catch (Exception ex)
            {
                Console.WriteLine($"[LinePlot] Loading {sensor} failed: {ex.Message}");
                points = [];
            }

            Series = [new LineSeries<DateTimePoint> { Name = sensor, Values = points, GeometrySize = 0 }];
        }
    }
}
