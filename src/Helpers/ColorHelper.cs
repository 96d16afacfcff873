using System.Windows.Media;

namespace Dashboard.Shared.Helpers
{
    public static class ColorHelper
    {
        private const double ColdTemperature = 0;
        private const double HotTemperature = 50;

        /// <summary>
        /// Blue at or below 0 °C, red at or above 50 °C, blended in between. NaN and infinite
        /// readings have no colour.
        /// </summary>
        public static Brush? TemperatureToColor(double temperature)
        {
            if (double.IsNaN(temperature) || double.IsInfinity(temperature))
                return null;

            double t = Math.Clamp((temperature - ColdTemperature) / (HotTemperature - ColdTemperature), 0, 1);
            var brush = new SolidColorBrush(Color.FromRgb((byte)(255 * t), 0, (byte)(255 * (1 - t))));
            brush.Freeze();
            return brush;
        }
    }
}
