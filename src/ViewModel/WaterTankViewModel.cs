using Dashboard.Shared.Services;
using System.Collections.ObjectModel;

namespace Dashboard.Shared.ViewModel
{
    /// <summary>
    /// The water tank view's data: the live sensors, and UpdateView once after each update so the
    /// view rebuilds its rows.
    /// </summary>
    public class WaterTankViewModel
    {
        private readonly LiveDataUiBridgeService live;

        public event Action? UpdateView;

        public WaterTankViewModel(LiveDataUiBridgeService live)
        {
            this.live = live;
            live.SensorsUpdated += () => UpdateView?.Invoke();
        }

        public ObservableCollection<OverviewSensorItem> Sensors => live.Sensors;

        /// <summary>
        /// Lowest valid reading (NaN and infinite ones are skipped); null when there is none.
        /// </summary>
        public double? MinTemperature => ValidTemperatures().Select(t => (double?)t).Min();

        /// <summary>
        /// Highest valid reading (NaN and infinite ones are skipped); null when there is none.
        /// </summary>
        public double? MaxTemperature => ValidTemperatures().Select(t => (double?)t).Max();

        public bool IsThresholdExceeded(OverviewSensorItem sensor) => sensor.IsThresholdExceeded;

        /// <summary>
        /// The threshold of the sensor with this name; NaN when there is no such sensor.
        /// </summary>
        public double GetThreshold(string name)
            => Sensors.FirstOrDefault(sensor => sensor.Name == name)?.Threshold ?? double.NaN;

        public string GetDisplayName(OverviewSensorItem sensor) => sensor.Name;

        private IEnumerable<double> ValidTemperatures()
            => Sensors.Select(sensor => sensor.Temperature).Where(double.IsFinite);
    }
}
