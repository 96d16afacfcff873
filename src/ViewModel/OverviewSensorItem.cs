/*
 * Bindable sensor entry: setting Temperature or Threshold raises change notifications for that
 * property and for the computed IsThresholdExceeded, so bound views re-read the alarm state.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace Dashboard.Shared.ViewModel
{
    public class OverviewSensorItem : ObservableObject
    {
        private string _name = "";
        public string Name
        {
            get => _name;
            set => SetProperty(ref _name, value);
        }
        private double _temperature;
        public double Temperature
        {
            get => _temperature;
            set
            {
                // SetProperty returns false when the value is unchanged, so the extra notification
                // fires only on a real change.
                if (SetProperty(ref _temperature, value))
                {
                    OnPropertyChanged(nameof(IsThresholdExceeded));
                }
            }
        }
        private double _threshold = 50;
        public double Threshold
        {
            get => _threshold;
            set
            {
                if (SetProperty(ref _threshold, value))
                {
                    OnPropertyChanged(nameof(IsThresholdExceeded));
                }
            }
        }
        /// <summary>
        /// NaN or infinite readings never count as exceeded; with the default threshold 50, a
        /// reading of 51 gives true, 50 gives false.
        /// </summary>
        public bool IsThresholdExceeded =>
          !double.IsNaN(Temperature) && !double.IsInfinity(Temperature) && Temperature > Threshold;
    }
}
